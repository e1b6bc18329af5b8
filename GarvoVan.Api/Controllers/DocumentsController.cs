/*
 * Serves HTTP endpoints under api/documents that report the document index status, rebuild the
 * index, and install a semantic-search model. Each action hands off to the injected index or
 * semantic search and turns chosen failures into 503 problem responses, while other exceptions
 * propagate. Install refreshes the index only after the model install finishes.
 */
using GarvoVan.Api.Server;
using GarvoVan.Domain.Documents;
using GarvoVan.Infrastructure.Documents;
using Microsoft.AspNetCore.Mvc;

namespace GarvoVan.Api.Controllers;

[ApiController]
[Route("api/documents")]
public class DocumentsController: ControllerBase {

	private IDocumentIndex index;
	/// <summary>
	/// Nullable because semantic search may not be registered; only Install reads it.
	/// </summary>
	private SemanticSearch? semantic;

	public DocumentsController(IDocumentIndex index, SemanticSearch? semantic) {
		this.index = index;
		this.semantic = semantic;
	}

	[HttpGet]
	[ServerWork]
	public async Task<IActionResult> Status(CancellationToken cancellationToken) {
		try {
			return Ok(await index.GetStatus(cancellationToken));
		} catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
			return Problem(
				"Не удалось прочитать папку документов. Проверьте Documents:Path и права доступа.",
				statusCode: StatusCodes.Status503ServiceUnavailable);
		}
	}

	[HttpPost("semantic-model")]
	public async Task<IActionResult> Install(CancellationToken cancellationToken) {
		// Returns 403 both when semantic search is not registered and when it does not allow
		// installing a model.
		if (semantic is null || !semantic.CanInstallModel) {
			return StatusCode(StatusCodes.Status403Forbidden);
		}

		try {
			await semantic.Install(cancellationToken);
			// Refresh runs only after a successful install, so the returned status is computed
			// with the model in place.
			return Ok(await index.Refresh(cancellationToken));
		} catch (Exception exception) when (SemanticSearch.Unavailable(exception, cancellationToken)) {
			return Problem(
				"Не удалось загрузить модель поиска. Проверьте Ollama и подключение к интернету.",
				statusCode: StatusCodes.Status503ServiceUnavailable);
		}
	}

	[HttpPost("refresh")]
	[ServerWork]
	public async Task<IActionResult> Refresh(CancellationToken cancellationToken) {
		try {
			return Ok(await index.Refresh(cancellationToken));
		} catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
			return Problem(
				"Не удалось обновить индекс. Проверьте папку документов. Предыдущий индекс сохранён.",
				statusCode: StatusCodes.Status503ServiceUnavailable);
		}
	}
}
