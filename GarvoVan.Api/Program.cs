/*
 * Builds and runs the GarvoVan web host, or runs a license or users subcommand and exits without
 * starting it. Build reads configuration and, when ServerSecurity.Configure reports server mode,
 * registers a work queue, per-account workspaces and authorization; otherwise it registers one
 * shared document library and chat database under local paths. Both modes share the Ollama HTTP
 * clients, chat repository and chat service. In server mode the admin, document and model
 * endpoints are mapped, and the chat model list comes from Ollama's /api/tags rather than from the
 * full enum.
 */
using System.Net.Http.Json;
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
using Microsoft.AspNetCore.Http.Timeouts;

namespace GarvoVan.Api;

public class Program
{
    public static void Main(string[] args)
    {
        // A non-null result means a subcommand ran, so its code becomes the process exit code and
        // the host is never built.
        int? exitCode = RunServerCommand(args);
        if (exitCode is not null)
        {
            Environment.ExitCode = exitCode.Value;
            return;
        }

        Build(new WebApplicationOptions { Args = args }).Run();
    }

    // Subcommands run and exit before any host or model discovery starts.
    public static int? RunServerCommand(
        string[] args,
        string? serverDataPath = null) => args.FirstOrDefault() switch
    {
        "license" => ServerLicense.Run(args, serverDataPath).GetAwaiter().GetResult(),
        "users" => ServerUserCommands.Run(args, serverDataPath),
        _ => null
    };

    /// <summary>
    /// Overrides are added after the host callback, so they come after every earlier configuration
    /// source and win over them. A supplied installedModels replaces the full enum list for the
    /// local model endpoint.
    /// </summary>
    public static WebApplication Build(
        WebApplicationOptions options,
        IDictionary<string, string?>? overrides = null,
        Func<OllamaModelType[]>? installedModels = null,
        Action<WebApplicationBuilder>? configureHost = null)
    {
        var builder = WebApplication.CreateBuilder(options);
        configureHost?.Invoke(builder);
        if (overrides is not null)
            builder.Configuration.AddInMemoryCollection(overrides);
        // The licence check reads Server:Enabled directly, before ServerSecurity.Configure decides
        // the mode used everywhere below.
        if (builder.Configuration.GetValue<bool>("Server:Enabled"))
            // A missing, expired, or tampered licence refuses startup
            // before the server accepts an account or document.
            new ServerLicense(
                    ServerSecurity.DataPath(
                        builder.Environment, builder.Configuration))
                .RequireValid();
        var server = ServerSecurity.Configure(builder);
        if (server)
        {
            builder.Services.AddSingleton<ServerWorkQueue>();
            builder.Services.AddRequestTimeouts();
            // Queued server work may run for its configured duration.
            builder.Services.AddOptions<RequestTimeoutOptions>()
                .Configure<ServerWorkQueue>((timeouts, queue) => timeouts.DefaultPolicy =
                    new()
                    {
                        Timeout = TimeSpan.FromSeconds(
                            queue.Status().Settings.MaxRunSeconds)
                    });
        }
        // A missing base address stops startup here, before any client is registered.
        var ollamaLocalApiUrl = builder.Configuration["OllamaLocalAPI:BaseAPI"]
            ?? throw new Exception("OllamaLocalAPI:BaseURL в appsettings.json не указан или указан некорректно");
        builder.Services.AddHttpClient("OllamaLocalAPI", client =>
        {
            client.BaseAddress = new Uri(ollamaLocalApiUrl);
            // Local model runs may wait minutes for the first token; the server
            // adapter owns request cancellation instead of a shorter HTTP timeout.
            client.Timeout = server ? Timeout.InfiniteTimeSpan : TimeSpan.FromMinutes(5);
        }).UseSocketsHttpHandler((handler, _) =>
            handler.MaxResponseDrainSize = 0);
        builder.Services.AddScoped<IOllamaInfrastructure, OllamaInfrastructure>();
        builder.Services.AddScoped<IOllamaService, OllamaService>();

        // Missing Documents:Ocr or Documents:Semantic sections fall back to default option objects
        // instead of null.
        var ocrOptions = builder.Configuration.GetSection("Documents:Ocr")
            .Get<OcrOptions>() ?? new OcrOptions();
        var semanticOptions = builder.Configuration
            .GetSection("Documents:Semantic").Get<SemanticOptions>()
            ?? new SemanticOptions();
        // One options instance is shared by every workspace and by the local semantic search.
        builder.Services.AddSingleton(semanticOptions);
        // Embeddings may spend minutes in a cold local model before the first successful index write.
        builder.Services.AddHttpClient("SemanticSearch", client =>
        {
            client.BaseAddress = new Uri(ollamaLocalApiUrl);
            client.Timeout = TimeSpan.FromMinutes(30);
        });
        if (server)
        {
            // Every account's workspace lives in a folder under users in the server data path,
            // named from the account id in N format.
            var accounts = Path.Combine(
                ServerSecurity.DataPath(builder.Environment, builder.Configuration),
                "users");
            builder.Services.AddHttpContextAccessor();
            builder.Services.AddSingleton(sp => new ServerWorkspaces(id =>
                new(Path.Combine(accounts, id.ToString("N")), ocrOptions, semanticOptions,
                    sp.GetRequiredService<IHttpClientFactory>()
                        .CreateClient("SemanticSearch"))));
            // The lease is scoped, so the database, index and semantic search resolved below in
            // one request all come from the same account workspace. It needs a current
            // HttpContext, so these services only resolve inside a request.
            builder.Services.AddScoped(sp => sp.GetRequiredService<ServerWorkspaces>()
                .Acquire(sp.GetRequiredService<IHttpContextAccessor>().HttpContext!.User));
            builder.Services.AddScoped(sp =>
                sp.GetRequiredService<WorkspaceLease>().Workspace.Database);
            builder.Services.AddScoped<IDocumentIndex>(sp =>
                sp.GetRequiredService<WorkspaceLease>().Workspace.Index);
            builder.Services.AddScoped(sp =>
                sp.GetRequiredService<WorkspaceLease>().Workspace.Semantic);
        }
        else
        {
            // Relative paths resolve against the content root; with a root of /app, the default
            // ../data/chats.db becomes /data/chats.db, the index defaults to
            // /data/document-index.db and vectors go to /data/document-index.db.vectors.
            var documentsFolder = Path.GetFullPath(
                builder.Configuration["Documents:Path"] ?? "../documents",
                builder.Environment.ContentRootPath);
            var databasePath = Path.GetFullPath(
                builder.Configuration["ChatStorage:DatabasePath"] ?? "../data/chats.db",
                builder.Environment.ContentRootPath);
            var indexPath = Path.GetFullPath(
                builder.Configuration["Documents:CachePath"] ?? Path.Combine(
                    Path.GetDirectoryName(databasePath)!, "document-index.db"),
                builder.Environment.ContentRootPath);

            builder.Services.AddSingleton(sp => new SemanticSearch(
                sp.GetRequiredService<IHttpClientFactory>().CreateClient("SemanticSearch"),
                indexPath + ".vectors", semanticOptions));
            builder.Services.AddSingleton(sp => new DocumentLibrary(documentsFolder,
                folder => new LocalDocumentIndex(folder, ocrOptions, indexPath,
                    semanticOptions.Enabled ? sp.GetRequiredService<SemanticSearch>() : null)));
            builder.Services.AddSingleton<IDocumentIndex>(sp =>
                sp.GetRequiredService<DocumentLibrary>());
            // The local database is created and initialized once at build time and shared by every
            // request.
            var database = new ChatDatabase(databasePath);
            database.Initialize();
            builder.Services.AddSingleton(database);
        }
        // The repository is scoped in both modes and takes whichever ChatDatabase the branch above
        // registered.
        builder.Services.AddScoped<IChatRepository, SqliteChatRepository>();
        // The method group defers enumeration until the delegate is called, and the delegate
        // itself is registered as a singleton.
        var availableModels = installedModels ?? Enum.GetValues<OllamaModelType>;
        builder.Services.AddSingleton(availableModels);
        builder.Services.AddScoped<IChatService, ChatService>();
        builder.Services.AddControllers();
        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddSwaggerGen();
        var app = builder.Build();
        // Swagger is exposed only in local mode.
        if (!server)
        {
            app.UseSwagger();
            app.UseSwaggerUI();
        }
        app.UseRouting();
        ServerSecurity.UseServerSecurity(app, server);
        if (server)
        {
            // Only server-work routes wait in the queue; other requests keep
            // the host's normal limits and never share an account workspace.
            var work = app.Services.GetRequiredService<ServerWorkQueue>();
            app.Use(work.Invoke);
            // This predicate reads endpoint metadata, which exists only because UseRouting ran
            // earlier; a request timeout applies only to endpoints marked ServerWork.
            app.UseWhen(
                context => context.GetEndpoint()?.Metadata
                    .GetMetadata<ServerWorkAttribute>() is not null,
                work => work.UseRequestTimeouts());
        }
        var endpoints = app.MapControllers();
        if (server)
        {
            // Every controller requires a signed-in account in server mode.
            endpoints.RequireAuthorization();
            app.MapServerDocuments();
            // Account administration and queue control are rights of the
            // reserved administrator account, not of any signed-in account.
            var administration = app.MapGroup("/api/admin")
                .RequireAuthorization(ServerSecurity.AdminPolicy);
            administration.MapAdminUsers();
            administration.MapGet("/queue", (ServerWorkQueue queue) => queue.Status());
            administration.MapPut("/queue", UpdateQueue);
        }
        // Ollama's /api/tags lists what the server has pulled; only those
        // models can be chosen for a chat.
        if (server)
            app.MapGet("/api/chat-models", ListServerModels).RequireAuthorization();
        else
            app.MapGet("/api/chat-models", availableModels);
        // Static files and default pages are served only when a web root folder exists.
        if (Directory.Exists(app.Environment.WebRootPath))
        {
            app.UseDefaultFiles();
            app.UseStaticFiles();
        }
        return app;
    }

    /// <summary>
    /// Invalid settings give 400, a null result from TryConfigure gives 409, and only accepted
    /// settings are logged with the administrator's name and returned with the new status.
    /// </summary>
    internal static IResult UpdateQueue(
        ServerQueueSettings settings,
        ServerWorkQueue queue,
        HttpContext context,
        ILogger<ServerWorkQueue> logger)
    {
        if (!settings.Valid) return Results.BadRequest();
        var status = queue.TryConfigure(settings);
        if (status is null) return Results.Conflict();
        logger.LogInformation(
            "Administrator {Username} saved server queue settings {Settings}",
            context.User.Identity?.Name, settings);
        return Results.Ok(status);
    }

    /// <summary>
    /// Returns only the enum models Ollama reports as pulled, or 503 when Ollama cannot be reached,
    /// times out or returns unreadable JSON.
    /// </summary>
    internal static async Task<IResult> ListServerModels(
        IHttpClientFactory clients, CancellationToken cancel)
    {
        using var client = clients.CreateClient("OllamaLocalAPI");
        try
        {
            // This ten-second limit applies to this client instance only, replacing the registered
            // timeout so the model list fails fast.
            client.Timeout = TimeSpan.FromSeconds(10);
            var tags = await client.GetFromJsonAsync<ModelTags>("/api/tags", cancel);
            // A null reply or null model array gives an empty set and so an empty list; names are
            // compared case-sensitively.
            var pulled = (tags?.Models ?? []).Select(model => model.Name).ToHashSet(StringComparer.Ordinal);
            // Ollama names untagged installs explicitly as latest in /api/tags while
            // the API names of the chat models are bare.
            return Results.Ok(Enum.GetValues<OllamaModelType>().Where(model =>
            {
                var name = model.GetApiName();
                // A model whose API name is x matches x or x:latest, but not a different tag such
                // as x:8b.
                return pulled.Contains(name) || pulled.Contains(name + ":latest");
            }));
        }
        catch (Exception ex) when (!cancel.IsCancellationRequested &&
                                   ex is HttpRequestException or OperationCanceledException
                                       or System.Text.Json.JsonException)
        {
            return Results.Problem(
                statusCode: StatusCodes.Status503ServiceUnavailable,
                title: "Model service unavailable");
        }
    }

    // Only the model names are read; the remaining /api/tags fields are ignored.
    private sealed record ModelTags(ModelTag[] Models);
    private sealed record ModelTag(string Name);
}
