/*
 * Tests chat storage through the HTTP endpoints of an ApiHost and directly on a
 * SqliteChatRepository over a temporary database. Every write names an expected version that must
 * equal the chat's current one. Each accepted Update or Finish raises the version by one, and the
 * tests track these numbers by hand. Sending a message takes two steps: Begin records a pending
 * exchange keyed by a request id and says whether to generate, then Finish stores the answer or an
 * error. A repeated request id returns the stored state, and only the newest failed exchange may
 * be retried.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using GarvoVan.Domain.Chats;
using GarvoVan.Domain.LLMChat.Ollama;
using GarvoVan.Infrastructure.Chats;
using Xunit;

namespace GarvoVan.Tests;

public sealed class ChatTests
{
    [Fact]
    public async Task ChatsAreCreatedListedRenamedArchivedAndDeletedThroughTheApi()
    {
        await using var api = new ApiHost();
        var created = await api.Client.PostAsJsonAsync("/api/chats", new { useDocuments = false, modelType = 1 });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var chat = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("chat");
        var id = chat.GetProperty("id").GetString();
        Assert.Equal(1, chat.GetProperty("modelType").GetInt32());

        var active = await api.Client.GetFromJsonAsync<JsonElement>("/api/chats");
        Assert.Equal(id, Assert.Single(active.EnumerateArray()).GetProperty("id").GetString());
        var got = await api.Client.GetFromJsonAsync<JsonElement>($"/api/chats/{id}");
        // A new chat starts with this fixed title; the repository test shows the first message
        // replacing it.
        Assert.Equal("Новый чат", got.GetProperty("chat").GetProperty("title").GetString());

        // The new chat is at version 0, the rename moves it to 1 and the archive moves it to 2.
        // The title is trimmed before it is stored.
        var renamed = await Patch(api, id, new { expectedVersion = 0, title = "  План  " });
        Assert.Equal("План", renamed.GetProperty("title").GetString());
        var archived = await Patch(api, id, new { expectedVersion = 1, archived = true });
        Assert.True(archived.GetProperty("archived").GetBoolean());
        // Archived chats leave the default list and appear only when archived=true is asked for.
        Assert.Empty((await api.Client.GetFromJsonAsync<JsonElement>("/api/chats")).EnumerateArray());
        Assert.Single((await api.Client.GetFromJsonAsync<JsonElement>("/api/chats?archived=true")).EnumerateArray());

        // A blank title is refused with 400 even at the right version, so the chat stays at
        // version 2 for the deletes below.
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Client.PatchAsJsonAsync($"/api/chats/{id}", new { expectedVersion = 2, title = " " })).StatusCode);
        // Delete takes its expected version from the query string; the stale 0 gets 409 and leaves
        // the chat in place.
        Assert.Equal(HttpStatusCode.Conflict, (await api.Client.DeleteAsync($"/api/chats/{id}?expectedVersion=0")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await api.Client.DeleteAsync($"/api/chats/{id}?expectedVersion=2")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client.GetAsync($"/api/chats/{id}")).StatusCode);
    }

    /// <summary>
    /// Fails the test on any non-success status and returns the updated chat object from the
    /// response.
    /// </summary>
    private static async Task<JsonElement> Patch(ApiHost api, string? id, object body)
    {
        var response = await api.Client.PatchAsJsonAsync($"/api/chats/{id}", body);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("chat");
    }

    [Fact]
    public void RepositoryRefusesStaleVersionsAndKeepsRepeatedRequests()
    {
        var repository = Repository(out var root);
        try
        {
            var chat = repository.Create(false, OllamaModelType.Phi4Mini).Chat;
            // A version one ahead of the stored one is refused with Conflict, just as a stale one
            // is.
            Assert.Equal(ChatError.Conflict, Assert.Throws<ChatException>(() => repository.Update(chat.Id, chat.Version + 1, "x", null)).Code);

            var request = Guid.NewGuid();
            // A new request id stores a pending exchange, asks the caller to generate, and titles
            // the chat after the message.
            var started = repository.Begin(chat.Id, new SendChatMessage(request, "Вопрос", chat.Version));
            Assert.True(started.ShouldGenerate);
            Assert.Equal("Вопрос", started.Conversation.Chat.Title);
            // The same request again, even from a stale tab, returns the stored state without a new attempt.
            var repeated = repository.Begin(chat.Id, new SendChatMessage(request, "Вопрос", chat.Version));
            Assert.False(repeated.ShouldGenerate);
            Assert.Single(repeated.Conversation.Exchanges);
            // The same request id with different content is a conflict rather than a repeat, so
            // repeats match on both.
            Assert.Equal(ChatError.Conflict, Assert.Throws<ChatException>(() => repository.Begin(chat.Id, new SendChatMessage(request, "Другое", chat.Version))).Code);

            // The version returned by Begin identifies this attempt; Finish must present it.
            var attempt = started.Conversation.Chat.Version;
            repository.Finish(chat.Id, request, attempt, "Ответ", []);
            // A writer still holding the finished attempt's version matches no row.
            Assert.Equal(ChatError.Conflict, Assert.Throws<ChatException>(() => repository.Checkpoint(chat.Id, request, attempt, "поздно", [])).Code);
            var exchange = Assert.Single(repository.Get(chat.Id)!.Exchanges);
            // The late Checkpoint changed nothing: the exchange keeps the completed status and the
            // answer from Finish.
            Assert.Equal(("completed", "Ответ"), (exchange.Status, exchange.Response));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void OnlyTheNewestFailedExchangeIsRetriedAndArchivedChatsKeepTheirModel()
    {
        var repository = Repository(out var root);
        try
        {
            var chat = repository.Create(true, OllamaModelType.Phi4Mini).Chat;
            var first = Guid.NewGuid();
            // Two failed sends in a row; each Fail returns the version after its Finish, ready for
            // the next Begin.
            var version = Fail(repository, chat.Id, first, "Первый", chat.Version);
            var second = Guid.NewGuid();
            version = Fail(repository, chat.Id, second, "Второй", version);

            // The first failure is no longer the newest, so retrying it is a conflict.
            Assert.Equal(ChatError.Conflict, Assert.Throws<ChatException>(() => repository.Begin(chat.Id, new SendChatMessage(first, "Первый", version, true))).Code);
            // Retrying a request id the chat has never seen is NotFound rather than a new message.
            Assert.Equal(ChatError.NotFound, Assert.Throws<ChatException>(() => repository.Begin(chat.Id, new SendChatMessage(Guid.NewGuid(), "Новый", version, true))).Code);
            var retried = repository.Begin(chat.Id, new SendChatMessage(second, "Второй", version, true));
            Assert.True(retried.ShouldGenerate);
            // The retry resets the second exchange to pending in place, beside the older failure,
            // and appends no third exchange.
            Assert.Equal(["failed", "pending"], retried.Conversation.Exchanges.Select(e => e.Status));
            repository.Finish(chat.Id, second, retried.Conversation.Chat.Version, "Готово", []);

            // Finish raised the version by one, so the archive update expects the retried version
            // plus one.
            var archived = repository.Update(chat.Id, retried.Conversation.Chat.Version + 1, null, true).Chat;
            // An archived chat refuses a model change with Conflict but still accepts a rename at
            // the same version.
            Assert.Equal(ChatError.Conflict, Assert.Throws<ChatException>(() => repository.Update(chat.Id, archived.Version, null, null, OllamaModelType.Qwen3Small)).Code);
            Assert.Equal("Переименован", repository.Update(chat.Id, archived.Version, "Переименован", null).Chat.Title);
        }
        finally { Directory.Delete(root, true); }
    }

    /// <summary>
    /// Begins a send and finishes it with an empty answer and an error text, then returns the
    /// chat's version after that Finish.
    /// </summary>
    private static int Fail(IChatRepository repository, Guid chat, Guid request, string content, int version)
    {
        var attempt = repository.Begin(chat, new SendChatMessage(request, content, version)).Conversation.Chat.Version;
        repository.Finish(chat, request, attempt, "", [], "Ошибка");
        return attempt + 1;
    }

    /// <summary>
    /// Initialize runs on the fresh database before the repository is handed out; the caller
    /// deletes root when done.
    /// </summary>
    private static IChatRepository Repository(out string root)
    {
        root = Directory.CreateTempSubdirectory("garvovan-chats-").FullName;
        var database = new ChatDatabase(Path.Combine(root, "data", "chats.db"));
        database.Initialize();
        return new SqliteChatRepository(database);
    }
}
