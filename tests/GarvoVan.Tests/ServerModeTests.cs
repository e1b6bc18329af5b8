/*
 * Drives server mode end to end through ServerHost: sign-in and request-origin checks, lockout
 * after repeated wrong passwords, administration of members and queue settings, per-member
 * isolation of documents and chats, and the per-user work limit. Every test builds its own host
 * with its own data folder, and the administrator is always created through the console users
 * command, never over HTTP. The small helpers reduce replies to status codes so each assertion
 * reads as a single expected code.
 */
using System.IO.Pipelines;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using GarvoVan.Api;
using GarvoVan.Api.Server;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static System.Net.HttpStatusCode;

namespace GarvoVan.Tests;

/// <summary>
/// Server mode's jobs behind the licence check. Shares the xunit collection of ServerCommandsTests,
/// which also swaps the console, so the two never run at once.
/// </summary>
[Collection("Test collection for GarvoVan.Tests.ServerCommandsTests")]
public sealed class ServerModeTests
{
    const string AdminPassword = "admin-password-1", MemberPassword = "member-password-1";

    /// <summary>Makes the administrator with the users command, the password on standard input.</summary>
    static async Task<HttpClient> SignInAdministrator(ServerHost server)
    {
        // The reader is swapped for the command's password prompt and restored in finally, so a
        // failing command cannot leave the console redirected for later tests.
        var input = Console.In;
        Console.SetIn(new StringReader(AdminPassword + "\n"));
        try { Assert.Equal(0, Program.RunServerCommand(["users", "add", "admin", "--admin"], server.Data)); }
        finally { Console.SetIn(input); }
        return server.Client(await server.Login("admin", AdminPassword));
    }

    static async Task<HttpStatusCode> Code(Task<HttpResponseMessage> reply) => (await reply).StatusCode;

    static Task<HttpStatusCode> Post(HttpClient client, string url, object body) => Code(client.PostAsJsonAsync(url, body));

    static Task<HttpStatusCode> Put(HttpClient client, string url, object body) => Code(client.PutAsJsonAsync(url, body));

    /// <summary>
    /// The defaults allow two jobs at once and one per user. Every field is always sent, because a
    /// body missing fields is refused.
    /// </summary>
    static object Queue(int maxParallel = 2, int maxPerUser = 1) =>
        new { maxParallel, maxWaiting = 4, maxPerUser, maxWaitSeconds = 30, maxRunSeconds = 60 };

    [Fact]
    public async Task AdministratorSignsInSeesItselfAndSignsOut()
    {
        await using var server = new ServerHost();
        var admin = await SignInAdministrator(server);
        // Without the app's own header, or from another origin, a POST is refused.
        var login = new { username = "admin", password = AdminPassword };
        // The raw test client lacks the app's request header, so the login is refused before any
        // password check.
        Assert.Equal(Forbidden, await Code(server.App.GetTestClient().PostAsJsonAsync("/api/session/login", login)));
        var foreign = new HttpRequestMessage(HttpMethod.Post, "/api/session/login")
            { Content = JsonContent.Create(login), Headers = { { "Origin", "http://example.com" } } };
        // This client carries the header, so the refusal here comes from the foreign Origin alone.
        Assert.Equal(Forbidden, await Code(server.Client().SendAsync(foreign)));

        Assert.Contains("\"username\":\"admin\",\"isAdmin\":true", await admin.GetStringAsync("/api/session"));
        Assert.Equal(OK, await Code(admin.PostAsync("/api/session/logout", null)));
        // The same cookie is still sent after logout, so 401 shows that the session ended on the
        // server and not merely in the client.
        Assert.Equal(Unauthorized, await Code(admin.GetAsync("/api/admin/users")));
        Assert.Contains("\"user\":null", await admin.GetStringAsync("/api/session"));
    }

    [Fact]
    public async Task EightWrongPasswordsInARowLockTheAccount()
    {
        await using var server = new ServerHost();
        new ServerAccounts(server.Data).Add("member", MemberPassword);
        for (var i = 0; i < 7; i++) Assert.Null(await server.Login("member", "wrong-password"));
        // Seven failures leave the account open, and a sign-in starts the count anew.
        Assert.NotNull(await server.Login("member", MemberPassword));
        for (var i = 0; i < 8; i++) Assert.Null(await server.Login("member", "wrong-password"));
        Assert.Null(await server.Login("member", MemberPassword));
    }

    [Fact]
    public async Task AdministratorManagesMembersAndTheQueue()
    {
        await using var server = new ServerHost();
        var admin = await SignInAdministrator(server);
        var created = await admin.PostAsJsonAsync("/api/admin/users", new { username = "member", password = MemberPassword });
        Assert.Equal(Created, created.StatusCode);
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
        // Differs from "member" only by case, so the conflict shows that usernames are compared
        // ignoring case.
        Assert.Equal(Conflict, await Post(admin, "/api/admin/users", new { username = "MEMBER", password = MemberPassword }));
        Assert.Equal(BadRequest, await Post(admin, "/api/admin/users", new { username = "short", password = "short" }));
        var member = server.Client(await server.Login("member", MemberPassword));
        // Signed in but not an administrator, so the answer is 403, not 401.
        Assert.Equal(Forbidden, await Code(member.GetAsync("/api/admin/users")));

        // Disabling ends the member's session and refuses its sign-in until it is enabled again.
        Assert.Equal(NoContent, await Put(admin, $"/api/admin/users/{id}/enabled", new { enabled = false }));
        // The member's earlier cookie stops working at once, not only at its next sign-in.
        Assert.Equal(Unauthorized, await Code(member.GetAsync("/api/chats")));
        Assert.Null(await server.Login("member", MemberPassword));
        Assert.Contains($"\"id\":\"{id}\",\"username\":\"member\",\"enabled\":false", await admin.GetStringAsync("/api/admin/users"));
        Assert.Equal(NoContent, await Put(admin, $"/api/admin/users/{id}/enabled", new { enabled = true }));
        Assert.NotNull(await server.Login("member", MemberPassword));
        Assert.Equal(NoContent, await Put(admin, $"/api/admin/users/{id}/password", new { password = "member-password-2" }));
        Assert.Null(await server.Login("member", MemberPassword));
        Assert.NotNull(await server.Login("member", "member-password-2"));
        // The administrator account is changed only from the console.
        var self = (await admin.GetFromJsonAsync<JsonElement>("/api/session")).GetProperty("user").GetProperty("id").GetString();
        // The administrator is refused even on its own account, since that account is changed only
        // from the console.
        Assert.Equal(Forbidden, await Put(admin, $"/api/admin/users/{self}/enabled", new { enabled = false }));

        // 3 is the queue's own default before any PUT; the next PUT lowers it to 1.
        Assert.Contains("\"maxPerUser\":3", await admin.GetStringAsync("/api/admin/queue"));
        Assert.Equal(OK, await Put(admin, "/api/admin/queue", Queue()));
        Assert.Contains("\"maxParallel\":2", await admin.GetStringAsync("/api/admin/queue"));
        Assert.Equal(BadRequest, await Put(admin, "/api/admin/queue", Queue(maxParallel: 0)));
        Assert.Equal(BadRequest, await Put(admin, "/api/admin/queue", new { maxParallel = 2 }));
    }

    [Fact]
    public async Task MembersUploadIndexChatAboutAndDeleteTheirOwnDocuments()
    {
        await using var ollama = await OllamaStub.Start("phi4-mini," + GarvoVan.Infrastructure.Documents.SemanticSearch.Model);
        await using var server = new ServerHost(ollama.Url);
        var accounts = new ServerAccounts(server.Data);
        accounts.Add("first", MemberPassword);
        accounts.Add("second", MemberPassword);
        var first = server.Client(await server.Login("first", MemberPassword));
        var upload = new MultipartFormDataContent { { new StringContent("Пропуск выдаёт охрана."), "file", "pass.txt" } };
        Assert.Equal(Created, await Code(first.PostAsync("/api/documents/upload", upload)));
        // 41 is the UTF-8 size of the uploaded text: 19 Cyrillic letters at 2 bytes each give 38,
        // plus two spaces and a full stop.
        Assert.Equal("[{\"fileName\":\"pass.txt\",\"bytes\":41}]", await first.GetStringAsync("/api/documents/files"));
        var status = await first.GetStringAsync("/api/documents");
        Assert.Contains("\"documents\":[{\"fileName\":\"pass.txt\"", status);
        // The server never shows where an account's files lie.
        Assert.Contains("\"folder\":null", status);
        // The chat model list comes back as enum numbers, so "[0]" is a single model.
        Assert.Equal("[0]", await first.GetStringAsync("/api/chat-models"));

        var chat = await (await first.PostAsJsonAsync("/api/chats", new { useDocuments = true })).Content.ReadFromJsonAsync<JsonElement>();
        var id = chat.GetProperty("chat").GetProperty("id").GetString();
        var reply = await first.PostAsJsonAsync($"/api/chats/{id}/messages", new { requestId = Guid.NewGuid(), content = "Кто выдаёт пропуск?", expectedVersion = 0 });
        Assert.Equal(OK, reply.StatusCode);
        var exchange = (await reply.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("exchanges")[0];
        // The answer cites the uploaded file by name, which shows that document search reached
        // this member's index.
        Assert.Contains("Согласно документу pass.txt", exchange.GetProperty("response").GetString());

        // A second member sees none of the first one's files, index or chats.
        var second = server.Client(await server.Login("second", MemberPassword));
        Assert.Equal("[]", await second.GetStringAsync("/api/documents/files"));
        Assert.Contains("\"documents\":[]", await second.GetStringAsync("/api/documents"));
        Assert.Equal("[]", await second.GetStringAsync("/api/chats"));
        // Another member's chat answers 404, not 403, so its existence is not revealed.
        Assert.Equal(NotFound, await Code(second.GetAsync($"/api/chats/{id}")));
        // Deleting another member's file by the same name also finds nothing, since names resolve
        // inside the caller's own workspace.
        Assert.Equal(NotFound, await Code(second.DeleteAsync("/api/documents/files?name=pass.txt")));

        Assert.Equal(NoContent, await Code(first.DeleteAsync("/api/documents/files?name=pass.txt")));
        Assert.Equal("[]", await first.GetStringAsync("/api/documents/files"));
        Assert.Contains("\"documents\":[]", await first.GetStringAsync("/api/documents"));
    }

    [Fact]
    public async Task ServerWorkBeyondMaxPerUserIsRefusedAndSettingsWaitForIt()
    {
        await using var server = new ServerHost();
        var admin = await SignInAdministrator(server);
        Assert.Equal(OK, await Put(admin, "/api/admin/queue", Queue()));
        // A message whose body has not arrived yet holds the account's only slot.
        var body = new Pipe();
        var held = admin.PostAsync($"/api/chats/{Guid.NewGuid()}/messages",
            new StreamContent(body.Reader.AsStream()) { Headers = { { "Content-Type", "application/json" } } });
        // Polls for up to 100 × 50 ms, about 5 seconds, until the queue reports the held request
        // as active.
        for (var i = 0; i < 100 && server.App.Services.GetRequiredService<ServerWorkQueue>().Status().Active == 0; i++)
            await Task.Delay(50);
        var message = new { requestId = Guid.NewGuid(), content = "hi", expectedVersion = 0 };
        // With maxPerUser at 1 and the slot taken, a second message from the same account gets
        // 429.
        Assert.Equal(TooManyRequests, await Post(admin, $"/api/chats/{Guid.NewGuid()}/messages", message));
        // Queue settings cannot change while work is running, so this PUT gets 409 rather than
        // applying.
        Assert.Equal(Conflict, await Put(admin, "/api/admin/queue", Queue(maxPerUser: 2)));

        await body.Writer.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(message, JsonSerializerOptions.Web));
        await body.Writer.CompleteAsync();
        // Once its body arrives, the held request runs and answers 404 because its chat id was
        // made up, which frees the slot.
        Assert.Equal(NotFound, await Code(held));
    }
}
