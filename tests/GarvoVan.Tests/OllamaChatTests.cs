/*
 * Tests chat answering against an OllamaStub started in each test, through the API's message,
 * stream, OllamaChat, model-list and session endpoints. It also tests OllamaInfrastructure
 * directly, using a handler that returns fixed replies. Send posts a message together with the
 * chat's current version. With path "/stream" the reply is one JSON frame per line, which Send
 * joins into a single array. The expected answers quote the prompt and earlier exchanges as
 * OllamaStub replies with them.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using GarvoVan.Domain.LLMChat;
using GarvoVan.Infrastructure.LLMs;
using Xunit;

namespace GarvoVan.Tests;

public class OllamaChatTests
{
    /// <summary>
    /// Semantic search is switched off, so document chats in these tests use word search only.
    /// </summary>
    private static ApiHost Api(string ollama) => new(ollama, new Dictionary<string, string?> { ["Documents:Semantic:Enabled"] = "false" });

    private static async Task<JsonElement> Create(ApiHost api, bool useDocuments)
    {
        var response = await api.Client.PostAsJsonAsync("/api/chats", new { useDocuments, modelType = 0 });
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("chat");
    }

    private static async Task<JsonElement> Send(ApiHost api, JsonElement chat, string content, Guid? requestId = null, bool retry = false, string path = "")
    {
        var response = await api.Client.PostAsJsonAsync($"/api/chats/{chat.GetProperty("id")}/messages{path}",
            new { requestId = requestId ?? Guid.NewGuid(), content, expectedVersion = chat.GetProperty("version").GetInt32(), retry });
        response.EnsureSuccessStatusCode();
        // Splitting the streamed body on newlines, dropping blank lines and wrapping the rest in
        // brackets turns the frames into one JSON array.
        return path == "" ? await response.Content.ReadFromJsonAsync<JsonElement>() : JsonSerializer.Deserialize<JsonElement>("[" + string.Join(",", (await response.Content.ReadAsStringAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries)) + "]");
    }

    /// <summary>
    /// Returns the newest exchange; an empty exchanges array would make the index -1 and throw.
    /// </summary>
    private static JsonElement Last(JsonElement conversation) => conversation.GetProperty("exchanges")[conversation.GetProperty("exchanges").GetArrayLength() - 1];

    [Fact]
    public async Task ChatAnswersWithEarlierExchangeAsContextAndStreamsDeltas()
    {
        await using var ollama = await OllamaStub.Start("phi4-mini");
        await using var api = Api(ollama.Url);
        var first = await Send(api, await Create(api, false), "Как дела?");
        Assert.Contains("«Как дела?»", Last(first).GetProperty("response").GetString());

        // The second send passes the chat returned by the first, so it carries the raised version.
        var second = await Send(api, first.GetProperty("chat"), "Что нового?");
        Assert.Contains("Ранее вы спрашивали: «Как дела?»", Last(second).GetProperty("response").GetString());

        var frames = await Send(api, second.GetProperty("chat"), "Расскажи ещё", path: "/stream");
        var types = frames.EnumerateArray().Select(frame => frame.GetProperty("type").GetString()).ToList();
        // More than one delta frame shows the answer arrived in pieces; the final completed frame
        // carries the whole conversation.
        Assert.True(types.Count(type => type == "delta") > 1);
        Assert.Equal("completed", types[^1]);
        Assert.StartsWith("Вы спросили: «Расскажи ещё»", Last(frames[types.Count - 1].GetProperty("conversation")).GetProperty("response").GetString());
    }

    [Fact]
    public async Task ChatWithDocumentsReportsStagesAndCitesTheFoundDocument()
    {
        await using var ollama = await OllamaStub.Start("phi4-mini");
        await using var api = Api(ollama.Url);
        // The file is written after the host starts; the stage frames show that the send indexes
        // the folder before searching.
        await File.WriteAllTextAsync(Path.Combine(api.Documents, "склад.txt"), "Пароль от склада: зебра сорок два.");
        var frames = await Send(api, await Create(api, true), "Какой пароль от склада?", path: "/stream");

        var stages = frames.EnumerateArray().Where(frame => frame.GetProperty("type").GetString() == "stage").Select(frame => frame.GetProperty("stage").GetString());
        // Stages arrive in this order before the answer, and the answer cites the file name
        // followed by its source number.
        Assert.Equal(["indexing", "searching", "retrieved"], stages);
        Assert.Contains("склад.txt [1]", Last(frames[frames.GetArrayLength() - 1].GetProperty("conversation")).GetProperty("response").GetString());
    }

    [Fact]
    public async Task OllamaChatAnswersAPromptWithImageRefusesAnEmptyOneAndModelsAreListed()
    {
        await using var ollama = await OllamaStub.Start("phi4-mini");
        await using var api = Api(ollama.Url);
        // The attachment is sent as base64 image data, and OllamaStub's answer reports how many
        // images it received.
        var answer = await api.Client.PostAsJsonAsync("/api/OllamaChat", new { prompt = "Что на фото?", modelType = 0, attachment = new { type = 0, base64 = "AAE=" } });
        Assert.Contains("Изображений получено: 1", (await answer.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("value").GetProperty("response").GetString());

        var empty = await api.Client.PostAsJsonAsync("/api/OllamaChat", new { prompt = " ", modelType = 0 });
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        // The model list is the three model types by number, and the desktop session has no user.
        Assert.Equal("[0,1,2]", await api.Client.GetStringAsync("/api/chat-models"));
        Assert.Equal("{\"mode\":\"desktop\",\"user\":null}", await api.Client.GetStringAsync("/api/session"));
    }

    [Fact]
    public async Task MessageFailedWhileOllamaIsDownCompletesOnRetry()
    {
        await using var ollama = await OllamaStub.Start("phi4-mini");
        await using var api = Api(ollama.Url);
        var chat = await Create(api, false);
        // Ollama stops after the chat exists, so the send still returns success but stores a
        // failed exchange whose error names Ollama.
        await ollama.Stop();
        var requestId = Guid.NewGuid();
        var failed = await Send(api, chat, "Привет", requestId);
        Assert.Equal("failed", Last(failed).GetProperty("status").GetString());
        Assert.Contains("Ollama", Last(failed).GetProperty("error").GetString());

        // A new OllamaStub comes up at the same URL; the retry reuses the request id and the
        // version returned with the failure.
        await using var again = await OllamaStub.Start("phi4-mini", url: ollama.Url);
        var retried = await Send(api, failed.GetProperty("chat"), "Привет", requestId, retry: true);
        Assert.Equal("completed", Last(retried).GetProperty("status").GetString());
    }

    /// <summary>
    /// An error field or a non-success status gives OllamaError; unparsable or unfinished output
    /// gives InvalidResponse; a null body connects for real to the default address and gives
    /// OllamaUnavailable.
    /// </summary>
    [Theory]
    [InlineData("{\"error\":\"out of memory\"}", HttpStatusCode.OK, "OllamaError")]
    [InlineData("", HttpStatusCode.NotFound, "OllamaError")]
    [InlineData("not json", HttpStatusCode.OK, "InvalidResponse")]
    [InlineData("{\"message\":{\"role\":\"assistant\",\"content\":\"Обры\"},\"done\":false}", HttpStatusCode.OK, "InvalidResponse")]
    [InlineData(null, HttpStatusCode.OK, "OllamaUnavailable")]
    public async Task ClientTurnsOllamaFaultsIntoFailures(string? body, HttpStatusCode status, string code)
    {
        // The progress callback does nothing; only the final result's error code is checked.
        var result = await new OllamaInfrastructure(new Canned(body, status)).ProcessPrompt(new UserChatRequest { Prompt = "Привет" }, onProgress: _ => Task.CompletedTask);
        Assert.Equal(code, result.Error?.Code);
    }

    [Fact]
    public async Task CheckModelNeedsAChatModelInstalled()
    {
        await using var other = await OllamaStub.Start("llava");
        // A server offering only llava fails the check, so the check does not pass for just any
        // installed model; phi4-mini passes.
        Assert.False((await new OllamaInfrastructure(new Canned(null, url: other.Url)).CheckModel()).IsSuccess);
        await using var phi = await OllamaStub.Start("phi4-mini");
        Assert.True((await new OllamaInfrastructure(new Canned(null, url: phi.Url)).CheckModel()).IsSuccess);
    }

    /// <summary>Clients answering with the given reply, or, without one, talking to url for real.</summary>
    private sealed class Canned(string? body, HttpStatusCode status = HttpStatusCode.OK, string url = "http://127.0.0.1:9") : HttpMessageHandler, IHttpClientFactory
    {
        /// <summary>
        /// Every request gets the same status and body, whatever its path; CreateClient uses this
        /// handler only when a body is set.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body!) });

        /// <summary>
        /// The client name is ignored; each call returns a new client whose BaseAddress is url.
        /// </summary>
        public HttpClient CreateClient(string name) => new(body is null ? new SocketsHttpHandler() : this) { BaseAddress = new(url) };
    }
}
