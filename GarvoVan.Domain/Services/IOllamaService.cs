/*
 * Service contract for processing a chat prompt with progress callbacks and checking the model.
 */
using GarvoVan.Domain.LLMChat;
using GarvoVan.Domain.LLMChat.Ollama;
using GarvoVan.Tools.Result;

namespace GarvoVan.Domain.Services;

/// <summary>
/// Unlike IOllamaInfrastructure, ProcessPrompt here takes no system prompt.
/// </summary>
public interface IOllamaService { Task<Result<OllamaChatResponse>> ProcessPrompt(UserChatRequest request, CancellationToken cancellationToken = default, Func<ChatGenerationEvent, Task>? onProgress = null); Task<Result> CheckModel(); }
