namespace GarvoVan.Domain.Chats;

using Documents;
using Infrastructure;
using LLMChat;
using LLMChat.Ollama;
using Services;

/// <summary>
/// Owns chat records, document search, and generation.
/// </summary>
public interface IChatService
{
    /// <summary>
    /// Lists chats.
    /// </summary>
    IReadOnlyList<ChatSummary> List(bool archived);
    /// <summary>
    /// Gets a chat.
    /// </summary>
    ChatConversation Get(Guid id);
    /// <summary>
    /// Creates a chat.
    /// </summary>
    ChatConversation Create(bool useDocuments, OllamaModelType modelType);
    /// <summary>
    /// Deletes a chat.
    /// </summary>
    void Delete(Guid id, int expectedVersion);
    /// <summary>
    /// Updates a chat.
    /// </summary>
    ChatConversation Update(Guid id, int expectedVersion, string? title, bool? archived, OllamaModelType? modelType = null);
    /// <summary>
    /// Persists and generates a reply.
    /// </summary>
    Task<ChatConversation> Send(Guid chatId, SendChatMessage message, CancellationToken cancellationToken, Func<ChatGenerationEvent, Task>? onProgress = null);
}
