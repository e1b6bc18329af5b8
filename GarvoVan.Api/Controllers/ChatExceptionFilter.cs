/*
 * Maps chat exceptions to problem-details responses, with the status chosen by error code; other
 * exceptions pass through, and only 503 cases are logged.
 */
using GarvoVan.Domain.Chats;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace GarvoVan.Api.Controllers;

public sealed class ChatExceptionFilter: IExceptionFilter {

	private ILogger<ChatExceptionFilter> log;

	public ChatExceptionFilter(ILogger<ChatExceptionFilter> logger) {
		log = logger;
	}

	public void OnException(ExceptionContext context) {
		// Leaving the result unset lets non-chat exceptions reach other handlers.
		if (context.Exception is not ChatException chat) {
			return;
		}

		// Any unlisted code falls through to 503.
		int status = chat.Code switch {
			ChatError.NotFound => StatusCodes.Status404NotFound,
			ChatError.Conflict => StatusCodes.Status409Conflict,
			ChatError.InvalidRequest => StatusCodes.Status400BadRequest,
			_ => StatusCodes.Status503ServiceUnavailable,
		};

		if (status == StatusCodes.Status503ServiceUnavailable) {
			log.LogError(chat, "Chat storage operation failed");
		}

		context.Result = new ObjectResult(new ProblemDetails {
			Status = status,
			Title = chat.Code.ToString(),
			Detail = chat.Message,
		}) { StatusCode = status };
		// Without this flag the exception would still propagate.
		context.ExceptionHandled = true;
	}
}
