/*
 * Exposes chat listing, creation, update, deletion and messaging over HTTP, passing each request
 * to IChatService. Stream hands a callback to the same Send call the plain endpoint uses. Each
 * update the service reports becomes one JSON line that is written and flushed at once, and a
 * final line carries the finished conversation. Both message endpoints carry ServerWork, which is
 * what ServerWorkQueue looks for when deciding to admit them.
 */
using GarvoVan.Domain.Chats;
using GarvoVan.Domain.LLMChat.Ollama;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;
using GarvoVan.Api.Server;
using GarvoVan.Domain.LLMChat;
using GarvoVan.Domain.Documents;
using System.Linq;

namespace GarvoVan.Api.Controllers;

public sealed record CreateChatRequest (bool UseDocuments = true, OllamaModelType ModelType = OllamaModelType.Phi4Mini);
/// <summary>
/// Title is capped at 120 characters and ExpectedVersion must be non-negative; under ApiController
/// a violation answers 400 before Update runs.
/// </summary>
public sealed record UpdateChatRequest (
    [System.ComponentModel.DataAnnotations.Range (0, int.MaxValue)] int ExpectedVersion,
    [System.ComponentModel.DataAnnotations.StringLength (120)] string? Title, bool? Archived, OllamaModelType? ModelType = null);

[ApiController]
[Route ("api/chats")]
[TypeFilter (typeof (ChatExceptionFilter))]
public sealed class ChatsController (IChatService chats, ILogger<ChatsController> logger) : ControllerBase
{
    [HttpGet]
    public IActionResult List ([FromQuery] bool archived = false) => Ok (chats.List (archived));

    [HttpPost]
    public IActionResult Create (CreateChatRequest request)
    {
        var result = chats.Create (request.UseDocuments, request.ModelType);
        return CreatedAtAction (nameof (Get), new { id = result.Chat.Id }, result);
    }

    [HttpGet ("{id:guid}")]
    public IActionResult Get (Guid id) => Ok (chats.Get (id));

    [HttpDelete ("{id:guid}")]
    public IActionResult Delete (Guid id, [FromQuery, System.ComponentModel.DataAnnotations.Required, System.ComponentModel.DataAnnotations.Range (0, int.MaxValue)] int? expectedVersion)
    {
        // ApiController validates Required and Range before the action runs, so a missing
        // expectedVersion never reaches this Value access.
        chats.Delete (id, expectedVersion!.Value);
        return NoContent ();
    }

    [HttpPatch ("{id:guid}")]
    public IActionResult Update (Guid id, UpdateChatRequest request) =>
        Ok (chats.Update (id, request.ExpectedVersion, request.Title, request.Archived, request.ModelType));

    [HttpPost ("{id:guid}/messages")]
    [ServerWork]
    public async Task<IActionResult> Send (Guid id, SendChatMessage request, CancellationToken cancellationToken)
    {
        return Ok (await chats.Send (id, request, cancellationToken));
    }

    [HttpPost ("{id:guid}/messages/stream")]
    [ServerWork]
    public async Task Stream (Guid id, SendChatMessage request, CancellationToken cancellationToken)
    {
        // Headers are set only before the first frame, because they can no longer change once the
        // body has started.
        async Task Write (object frame)
        {
            if (!Response.HasStarted) {
                Response.ContentType = "application/x-ndjson; charset=utf-8";
                // Never allow a browser/proxy response cache.
                Response.Headers.CacheControl = "no-store, no-transform";
                // Asks a buffering reverse proxy such as nginx to pass data straight through.
                // Together with disabling the server's own buffering, each flushed frame leaves at
                // once.
                Response.Headers["X-Accel-Buffering"] = "no";
                HttpContext.Features.Get<IHttpResponseBodyFeature> ()?.DisableBuffering ();
            }
            // Each frame is one web-style (camelCase) JSON object ending in a newline, so a client
            // can parse the stream line by line.
            await Response.WriteAsync (JsonSerializer.Serialize (frame, JsonSerializerOptions.Web) + "\n", cancellationToken);
            await Response.Body.FlushAsync (cancellationToken);
        }
        try {
            // Sources reduce to counts and distinct file names. For example, sources from a.pdf,
            // a.pdf and b.pdf give sourceCount 3, distinctDocuments 2 and sourceFiles [a.pdf,
            // b.pdf], and null sources count as empty.
            var result = await chats.Send (id, request, cancellationToken, update => update.Type switch {
                "delta" => Write (new { type = "delta", text = update.Text }),
                "sources" => Write (new {
                    type = "stage",
                    stage = "retrieved",
                    sourceCount = (update.Sources ?? Array.Empty<DocumentSource> ()).Count,
                    distinctDocuments = (update.Sources ?? Array.Empty<DocumentSource> ())
                        .Select (static source => source.FileName).Distinct (StringComparer.Ordinal).Count (),
                    sourceFiles = (update.Sources ?? Array.Empty<DocumentSource> ())
                        .Select (static source => source.FileName).Distinct (StringComparer.Ordinal).ToArray ()
                }),
                // Never forward raw prompt snippets from custom tools.
                _ => Write (new { type = "stage", stage = update.Type })
            });
            await Write (new { type = "completed", conversation = result });
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (IOException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception error) when (Response.HasStarted) {
            // Client cancellation ends the stream silently. Failures after the first frame can't
            // change the status code, so they are logged and reported in-band. A failure before
            // any frame matches none of these clauses and propagates out of the action.
            logger.LogError (error, "Chat stream failed for {ChatId}", id);
            if (cancellationToken.IsCancellationRequested)
                return;
            // Only a ChatException's message reaches the client; any other error gets a fixed
            // generic text.
            var message = error is ChatException exception ? exception.Message : "Не удалось завершить генерацию. Повторите запрос.";
            try {
                await Write (new { type = "error", message });
            }
            catch (IOException) {
            } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            }
        }
    }
}
