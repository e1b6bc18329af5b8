// A stand-in for the Ollama model server. Ollama and its models cannot be had here, so this plain
// program answers the parts of Ollama's HTTP API that GarvoVan calls (/api/tags, /api/chat,
// /api/embed, /api/pull) in Ollama's own request and reply shapes, computing every reply from the
// request it gets: a chat answer restates the last user message and cites the first search result
// found in the system prompt; an embedding counts the text's words. Options:
//   --urls http://127.0.0.1:PORT    loopback address to listen on (default Ollama's 127.0.0.1:11434)
//   --models phi4-mini,qwen3:0.6b   models it holds from the start
//   --models-path FOLDER            Ollama's models folder: manifests/registry.ollama.ai/library/<name>/<tag>
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GarvoVan.Stubs.Ollama;

public static class OllamaStandIn
{
    /// <summary>Writes text as UTF-8 the way Ollama does, not as \u escapes.</summary>
    private static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Builds the stand-in from the command line; it listens once started.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var urls = builder.Configuration["urls"] ?? "http://127.0.0.1:11434";
        // Only loopback addresses are accepted, so the stand-in is never reachable from outside.
        if (!urls.Split(';').All(url => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsLoopback))
            throw new ArgumentException($"Only a loopback address may be given: {urls}");
        builder.WebHost.UseUrls(urls);
        var app = builder.Build();
        var models = new ModelStore(builder.Configuration["models"], builder.Configuration["models-path"]);

        app.MapGet("/api/tags", () => Results.Json(new
        {
            models = models.List().Select(name => new
            {
                name,
                model = name,
                modified_at = DateTimeOffset.UtcNow,
                size = Size(name),
                digest = Digest(name),
                details = new { format = "gguf", family = name.Split(':')[0] }
            })
        }));
        app.MapPost("/api/chat", context => Handle<ChatRequest>(context, request =>
            models.Has(request.Model) ? Chat(request, context) : ModelNotFound(request.Model, context)));
        app.MapPost("/api/embed", context => Handle<EmbedRequest>(context, request => models.Has(request.Model)
            ? context.Response.WriteAsJsonAsync(new { model = request.Model, embeddings = Inputs(request.Input).Select(Embed) })
            : ModelNotFound(request.Model, context)));
        app.MapPost("/api/pull", context => Handle<PullRequest>(context, request => Pull(models, request, context)));
        return app;
    }

    /// <summary>Reads the JSON body whatever its content type, as Ollama does; bad JSON gets 400.</summary>
    private static async Task Handle<T>(HttpContext context, Func<T, Task> handle)
    {
        var (request, error) = (default(T), "missing request body");
        try { request = await JsonSerializer.DeserializeAsync<T>(context.Request.Body, JsonSerializerOptions.Web); }
        catch (JsonException exception) { error = exception.Message; }
        if (request is not null)
        {
            await handle(request);
            return;
        }
        context.Response.StatusCode = 400;
        await context.Response.WriteAsJsonAsync(new { error });
    }

    private static Task ModelNotFound(string? model, HttpContext context)
    {
        context.Response.StatusCode = 404;
        return context.Response.WriteAsJsonAsync(new { error = $"model \"{model}\" not found, try pulling it first" });
    }

    /// <summary>Answers streamed (Ollama's default) as NDJSON pieces, or as one object.</summary>
    private static async Task Chat(ChatRequest request, HttpContext context)
    {
        var answer = Answer(request.Messages ?? []);
        if (request.Stream == false)
        {
            await context.Response.WriteAsJsonAsync(new
            {
                model = request.Model, created_at = DateTimeOffset.UtcNow,
                message = new { role = "assistant", content = answer }, done = true, done_reason = "stop"
            });
            return;
        }
        context.Response.ContentType = "application/x-ndjson";
        foreach (Match piece in Regex.Matches(answer, @"\S+\s*"))
            await Line(context, new
            {
                model = request.Model, created_at = DateTimeOffset.UtcNow,
                message = new { role = "assistant", content = piece.Value }, done = false
            });
        await Line(context, new
        {
            model = request.Model, created_at = DateTimeOffset.UtcNow,
            message = new { role = "assistant", content = "" }, done = true, done_reason = "stop"
        });
    }

    /// <summary>
    /// Restates the last user message, names the user message before it (so the context is seen),
    /// counts attached images and cites the first search result found in the system prompt as [1].
    /// </summary>
    private static string Answer(ChatMessage[] messages)
    {
        var users = messages.Where(message => message.Role == "user").ToArray();
        if (users.Length == 0) return "";
        var answer = new StringBuilder($"Вы спросили: «{users[^1].Content}».");
        if (users.Length > 1) answer.Append($" Ранее вы спрашивали: «{users[^2].Content}».");
        if (users[^1].Images is { Length: > 0 } images) answer.Append($" Изображений получено: {images.Length}.");
        if (Sources(messages.FirstOrDefault(message => message.Role == "system")?.Content) is [var first, ..])
            answer.Append($" Согласно документу {first.FileName} [1]: {first.Excerpt}");
        return answer.ToString();
    }

    /// <summary>
    /// The search results JSON array that follows the instructions in the system prompt; the
    /// instructions' own "[1]" marks do not parse as the whole rest of the prompt.
    /// </summary>
    private static List<Source> Sources(string? system)
    {
        for (var at = system?.IndexOf('[') ?? -1; at >= 0; at = system!.IndexOf('[', at + 1))
            try { return JsonSerializer.Deserialize<List<Source>>(system![at..], JsonSerializerOptions.Web) ?? []; }
            catch (JsonException) { }
        return [];
    }

    private static IEnumerable<string> Inputs(JsonElement input) => input.ValueKind switch
    {
        JsonValueKind.String => [input.GetString()!],
        JsonValueKind.Array => input.EnumerateArray().Select(item => item.GetString() ?? ""),
        _ => []
    };

    /// <summary>
    /// Lowercase words hashed (FNV-1a, stable across runs) into 256 counts, scaled to unit length,
    /// so texts sharing words get close vectors.
    /// </summary>
    private static float[] Embed(string text)
    {
        var vector = new float[256];
        foreach (Match word in Regex.Matches(text.ToLowerInvariant(), @"\w+"))
        {
            var hash = 2166136261;
            foreach (var c in word.Value) hash = (hash ^ c) * 16777619;
            vector[hash % 256]++;
        }
        var length = MathF.Sqrt(vector.Sum(value => value * value));
        return length == 0 ? vector : vector.Select(value => value / length).ToArray();
    }

    /// <summary>Adds the model (writing its manifest), reporting progress the way Ollama does.</summary>
    private static async Task Pull(ModelStore models, PullRequest request, HttpContext context)
    {
        var name = request.Model ?? request.Name;
        if (string.IsNullOrWhiteSpace(name))
        {
            context.Response.StatusCode = 400;
            await context.Response.WriteAsJsonAsync(new { error = "model is required" });
            return;
        }
        if (request.Stream == false)
        {
            models.Add(name);
            await context.Response.WriteAsJsonAsync(new { status = "success" });
            return;
        }
        context.Response.ContentType = "application/x-ndjson";
        await Line(context, new { status = "pulling manifest" });
        var (digest, total) = (Digest(name), Size(name));
        for (var completed = 0L; completed <= total; completed += total / 4)
            await Line(context, new { status = $"pulling {digest[7..19]}", digest, total, completed });
        await Line(context, new { status = "verifying sha256 digest" });
        await Line(context, new { status = "writing manifest" });
        models.Add(name);
        await Line(context, new { status = "success" });
    }

    private static async Task Line(HttpContext context, object value)
    {
        await context.Response.WriteAsync(JsonSerializer.Serialize(value, Json) + "\n");
        await context.Response.Body.FlushAsync();
    }

    private static string Digest(string name) => "sha256:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(name)));
    private static long Size(string name) => 1_000_000L * (name.Length + 1);

    private sealed record ChatRequest(string? Model, ChatMessage[]? Messages, bool? Stream);
    private sealed record ChatMessage(string? Role, string? Content, string[]? Images);
    private sealed record Source(int Number, string FileName, string? Excerpt);
    private sealed record EmbedRequest(string? Model, JsonElement Input);
    private sealed record PullRequest(string? Model, string? Name, bool? Stream);

    /// <summary>
    /// The models held: those given at start, those pulled, and those whose manifests lie in the
    /// models folder (read on every call, so models copied in later count too).
    /// </summary>
    private sealed class ModelStore(string? names, string? folder)
    {
        private readonly HashSet<string> _names = (names ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(Full).ToHashSet();
        private string? Library => folder is null ? null : Path.Combine(folder, "manifests", "registry.ollama.ai", "library");

        public IReadOnlyList<string> List()
        {
            lock (_names)
            {
                var found = Library is { } library && Directory.Exists(library)
                    ? Directory.EnumerateFiles(library, "*", SearchOption.AllDirectories)
                        .Select(file => Path.GetFileName(Path.GetDirectoryName(file)) + ":" + Path.GetFileName(file))
                    : [];
                return _names.Union(found).Order(StringComparer.Ordinal).ToList();
            }
        }

        public bool Has(string? name) => name is not null && List().Contains(Full(name));

        public void Add(string name)
        {
            lock (_names)
            {
                _names.Add(Full(name));
                if (Library is null) return;
                var (model, tag) = (Full(name).Split(':')[0], Full(name).Split(':')[1]);
                var manifest = Path.Combine(Library, model, tag);
                Directory.CreateDirectory(Path.GetDirectoryName(manifest)!);
                File.WriteAllText(manifest, JsonSerializer.Serialize(new
                {
                    schemaVersion = 2,
                    mediaType = "application/vnd.docker.distribution.manifest.v2+json",
                    layers = new[] { new { mediaType = "application/vnd.ollama.image.model", digest = Digest(Full(name)), size = Size(Full(name)) } }
                }, Json));
            }
        }

        /// <summary>Ollama names an untagged model name:latest.</summary>
        private static string Full(string name) => name.Contains(':') ? name : name + ":latest";
    }
}
