namespace GarvoVan.Domain.Chats;

using Documents;
using LLMChat.Ollama;

/// <summary>
/// Persists chats and their ordered exchanges.
/// </summary>
public interface IChatRepository
{
    /// <summary>
    /// Lists chats by archived state.
    /// </summary>
    IReadOnlyList<ChatSummary> List(bool archived);
    /// <summary>
    /// Retrieves a chat.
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
    /// Renames or archives a chat.
    /// </summary>
    ChatConversation Update(Guid id, int expectedVersion, string? title, bool? archived, OllamaModelType? modelType = null);
    /// <summary>
    /// Starts a generation.
    /// </summary>
    StartedExchange Begin(Guid chatId, SendChatMessage message);
    /// <summary>
    /// Stores partial generation output.
    /// </summary>
    void Checkpoint(Guid chatId, Guid requestId, int attemptVersion, string response, IReadOnlyList<DocumentSource> sources);
    /// <summary>
    /// Marks a generation complete or failed.
    /// </summary>
    void Finish(Guid chatId, Guid requestId, int attemptVersion, string response, IReadOnlyList<DocumentSource> sources, string? error = null, bool interrupted = false);
}
