/*
 * Checks a chat request's shape, passes it to the Ollama service, and returns the service result
 * as 200 on success or 502 on failure.
 */
using GarvoVan.Api.Server;
using GarvoVan.Domain.LLMChat;
using GarvoVan.Domain.LLMChat.Ollama;
using GarvoVan.Domain.Services;
using GarvoVan.Tools.Result;
using Microsoft.AspNetCore.Mvc;

namespace GarvoVan.Api.Controllers;

[ApiController]
[Route("api/[controller]")]
public class OllamaChatController: ControllerBase {

	private readonly IOllamaService _ollamaService;

	public OllamaChatController(IOllamaService ollamaService) {
		_ollamaService = ollamaService;
	}

	[HttpPost]
	[ServerWork]
	public async Task<ActionResult<Result<OllamaChatResponse>>> SendPromptToLLM([FromBody] UserChatRequest request, CancellationToken cancellationToken) {
		// A request is rejected with 400 if its model type is undefined or its message list is
		// null or over 100 long. It is also rejected if it has no messages and a blank prompt, or
		// if its history has null or blank entries or ends on a non-"user" role. For example, 3
		// messages ending with "assistant" get 400.
		if (!Enum.IsDefined(request.ModelType) || request.Messages == null || request.Messages.Count > 100 ||
				(request.Messages.Count == 0 && string.IsNullOrWhiteSpace(request.Prompt)) ||
				(request.Messages.Count > 0 && (request.Messages.Any(m => m == null || string.IsNullOrWhiteSpace(m.Content)) ||
				 request.Messages[request.Messages.Count - 1].Role != "user"))) {
			return BadRequest(Result<OllamaChatResponse>.Failure("Отправьте сообщение пользователя. Максимум — 100 сообщений в диалоге.", "InvalidRequest"));
		}

		Result<OllamaChatResponse> result = await _ollamaService.ProcessPrompt(request, cancellationToken);

		return result.IsSuccess ? Ok(result) : StatusCode(StatusCodes.Status502BadGateway, result);
	}
}
