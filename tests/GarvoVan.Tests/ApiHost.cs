/*
 * Runs the API through Program.Build on an in-memory test server and exposes Client for requests.
 * The documents folder, chat database and Ollama address are all placed under a fresh temporary
 * Root. Disposing stops the app, then deletes Root, ignoring an IOException so that a folder which
 * cannot be removed does not fail the test.
 */
using GarvoVan.Api;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;

namespace GarvoVan.Tests;

/// <summary>The real desktop-mode API in-process, over a temporary data folder.</summary>
internal sealed class ApiHost : IAsyncDisposable
{
    public readonly string Root = Directory.CreateTempSubdirectory("garvovan-").FullName;
    public readonly WebApplication App;
    public readonly HttpClient Client;

    public ApiHost(string ollama = "http://127.0.0.1:9", IDictionary<string, string?>? settings = null)
    {
        var overrides = new Dictionary<string, string?>
        {
            ["Documents:Path"] = Directory.CreateDirectory(Path.Combine(Root, "documents")).FullName,
            ["ChatStorage:DatabasePath"] = Path.Combine(Root, "data", "chats.db"),
            ["OllamaLocalAPI:BaseAPI"] = ollama,
        };
        // Caller settings are applied last, so they may replace any of the three values above.
        foreach (var (key, value) in settings ?? new Dictionary<string, string?>()) overrides[key] = value;
        App = Program.Build(new WebApplicationOptions { ContentRootPath = Root, ApplicationName = typeof(Program).Assembly.GetName().Name }, overrides, null, b => b.WebHost.UseTestServer());
        App.StartAsync().GetAwaiter().GetResult();
        Client = App.GetTestClient();
    }

    public string Documents => Path.Combine(Root, "documents");

    public async ValueTask DisposeAsync()
    {
        await App.DisposeAsync();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
