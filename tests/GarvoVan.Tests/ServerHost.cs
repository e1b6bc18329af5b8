/*
 * Stands up the server's HTTP pipeline on an in-memory test server for tests, with its own
 * temporary data folder and a configurable Ollama address. The constructor wires configuration,
 * security, the work queue, per-user workspaces and the endpoints, then starts the app. Each
 * request's workspace-bound services come from a lease acquired for the signed-in user, so
 * accounts never share a database or index. Tests then use Client and Login to act as a browser
 * session, and DisposeAsync stops the app before deleting the folder.
 */
using System.Net.Http.Json;
using GarvoVan.Api;
using GarvoVan.Api.Server;
using GarvoVan.Domain.Chats;
using GarvoVan.Domain.Documents;
using GarvoVan.Domain.Infrastructure;
using GarvoVan.Domain.LLMChat.Ollama;
using GarvoVan.Domain.Services;
using GarvoVan.Infrastructure.Chats;
using GarvoVan.Infrastructure.Documents;
using GarvoVan.Infrastructure.LLMs;
using GarvoVan.Service.Chats;
using GarvoVan.Service.LLMs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Timeouts;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GarvoVan.Tests;

/// <summary>
/// The server pieces joined as Program.Build joins them after ServerLicense.RequireValid, which
/// refuses every start here.
/// </summary>
internal sealed class ServerHost : IAsyncDisposable
{
    /// <summary>
    /// Made when the field initialises, before the constructor body runs, so the folder already
    /// exists when it is placed into configuration and the workspace paths.
    /// </summary>
    public readonly string Data = Directory.CreateTempSubdirectory("garvovan-server-").FullName;
    public readonly WebApplication App;

    public ServerHost(string ollama = "http://127.0.0.1:9")
    {
        // Named after the API program, so its controllers are found as they are when it runs.
        var builder = WebApplication.CreateBuilder(
            new WebApplicationOptions { ApplicationName = typeof(Program).Assembly.GetName().Name });
        // Swaps Kestrel for the in-memory test server, which GetTestClient later talks to without
        // opening a socket.
        builder.WebHost.UseTestServer();
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Server:Enabled"] = "true", ["Server:PublicOrigin"] = "http://localhost",
            ["Server:DataPath"] = Data, ["OllamaLocalAPI:BaseAPI"] = ollama,
        });
        ServerSecurity.Configure(builder);
        var services = builder.Services.AddSingleton<ServerWorkQueue>().AddRequestTimeouts();
        // The default request timeout is read from the queue's run limit when these options are
        // first built.
        services.AddOptions<RequestTimeoutOptions>().Configure<ServerWorkQueue>((by, queue) =>
            by.DefaultPolicy = new() { Timeout = TimeSpan.FromSeconds(queue.Status().Settings.MaxRunSeconds) });
        services.AddHttpClient("OllamaLocalAPI", client => client.BaseAddress = new Uri(ollama));
        services.AddHttpClient("SemanticSearch", client => client.BaseAddress = new Uri(ollama));
        var semantic = new SemanticOptions();
        // Each account's workspace lives under Data/users/ followed by the user id in "N" form,
        // which is 32 hex digits without hyphens.
        services.AddSingleton(semantic).AddHttpContextAccessor()
            .AddSingleton(sp => new ServerWorkspaces(id => new(Path.Combine(Data, "users", id.ToString("N")),
                new OcrOptions(), semantic, sp.GetRequiredService<IHttpClientFactory>().CreateClient("SemanticSearch"))))
            .AddScoped(sp => sp.GetRequiredService<ServerWorkspaces>()
                .Acquire(sp.GetRequiredService<IHttpContextAccessor>().HttpContext!.User))
            .AddScoped(sp => sp.GetRequiredService<WorkspaceLease>().Workspace.Database)
            .AddScoped<IDocumentIndex>(sp => sp.GetRequiredService<WorkspaceLease>().Workspace.Index)
            .AddScoped(sp => sp.GetRequiredService<WorkspaceLease>().Workspace.Semantic)
            .AddScoped<IOllamaInfrastructure, OllamaInfrastructure>().AddScoped<IOllamaService, OllamaService>()
            .AddScoped<IChatRepository, SqliteChatRepository>().AddScoped<IChatService, ChatService>()
            .AddSingleton<Func<OllamaModelType[]>>(Enum.GetValues<OllamaModelType>).AddControllers();
        App = builder.Build();
        // Routing must come first, because GetEndpoint in the UseWhen predicate below is only
        // filled in once routing has run.
        App.UseRouting();
        ServerSecurity.UseServerSecurity(App, true);
        App.Use(App.Services.GetRequiredService<ServerWorkQueue>().Invoke);
        // Only endpoints marked with ServerWorkAttribute get request timeouts; every other
        // endpoint runs without one.
        App.UseWhen(context => context.GetEndpoint()?.Metadata.GetMetadata<ServerWorkAttribute>() is not null,
            work => work.UseRequestTimeouts());
        App.MapControllers().RequireAuthorization();
        App.MapServerDocuments();
        var administration = App.MapGroup("/api/admin").RequireAuthorization("ServerAdministrator");
        administration.MapAdminUsers();
        administration.MapGet("/queue", (ServerWorkQueue queue) => queue.Status());
        administration.MapPut("/queue", Program.UpdateQueue);
        App.MapGet("/api/chat-models", Program.ListServerModels).RequireAuthorization();
        // Blocks on start because a constructor cannot await.
        App.StartAsync().GetAwaiter().GetResult();
    }

    /// <summary>A client that marks its requests as the app's own, with the given session cookie.</summary>
    public HttpClient Client(string? cookie = null)
    {
        var client = App.GetTestClient();
        // The tests show that a POST lacking this header is refused with 403.
        client.DefaultRequestHeaders.Add("X-GarvoVan-Request", "1");
        // The cookie is fixed on the client, so it keeps being sent even after the server ends
        // that session.
        if (cookie is not null) client.DefaultRequestHeaders.Add("Cookie", cookie);
        return client;
    }

    /// <summary>Signs in and returns the session cookie, or null when the login is refused.</summary>
    public async Task<string?> Login(string username, string password)
    {
        using var reply = await Client().PostAsJsonAsync("/api/session/login", new { username, password });
        // Keeps only the name=value part before the first ';', so "sid=abc; path=/; httponly"
        // becomes "sid=abc". Single throws if the reply sets more than one cookie.
        return reply.IsSuccessStatusCode ? reply.Headers.GetValues("Set-Cookie").Single().Split(';')[0] : null;
    }

    public async ValueTask DisposeAsync()
    {
        await App.DisposeAsync();
        // Only IOException is swallowed, so a folder still held open does not fail the test.
        try { Directory.Delete(Data, true); } catch (IOException) { }
    }
}
