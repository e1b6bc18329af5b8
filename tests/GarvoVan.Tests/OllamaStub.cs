using GarvoVan.Stubs.Ollama;
using Microsoft.AspNetCore.Builder;

namespace GarvoVan.Tests;

/// <summary>
/// The Ollama stand-in (stubs/Ollama) listening on a loopback port, e.g.
/// <c>await using var ollama = await OllamaStub.Start("phi4-mini");</c>, then pass <see cref="Url"/>
/// to <see cref="ApiHost"/>. Models are comma-separated; a models folder and a fixed url are optional
/// (a stopped stand-in can be started again on its old url).
/// </summary>
internal sealed class OllamaStub : IAsyncDisposable
{
    private readonly WebApplication _app;
    private bool _stopped;

    private OllamaStub(WebApplication app) => (_app, Url) = (app, app.Urls.First());

    public string Url { get; }

    public static async Task<OllamaStub> Start(string models = "", string? modelsPath = null, string url = "http://127.0.0.1:0")
    {
        var args = new List<string> { "--urls", url, "--models", models };
        if (modelsPath is not null) args.AddRange(["--models-path", modelsPath]);
        var app = OllamaStandIn.Build([.. args]);
        await app.StartAsync();
        return new OllamaStub(app);
    }

    /// <summary>Stops listening; Url stays readable.</summary>
    public async Task Stop()
    {
        if (_stopped) return;
        _stopped = true;
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    public ValueTask DisposeAsync() => new(Stop());
}
