namespace GarvoVan.Domain.Infrastructure;

using LLMChat;
using LLMChat.Ollama;
using Tools.Result;

/// <summary>
/// Low-level Ollama client used by the domain service.
/// </summary>
public interface IOllamaInfrastructure
{
    /// <summary>
    /// Processes a streaming prompt.
    /// </summary>
    Task<Result<OllamaChatResponse>> ProcessPrompt(UserChatRequest request, CancellationToken cancellationToken = default, string? systemPrompt = null, Func<ChatGenerationEvent, Task>? onProgress = null);
    /// <summary>
    /// Checks that the local model is available.
    /// </summary>
    Task<Result> CheckModel();
}
