namespace GarvoVan.Domain.Chats;

using Documents;
using Infrastructure;
using LLMChat;
using LLMChat.Ollama;
using Services;

/// <summary>
/// Summary of a saved chat.
/// </summary>
public record ChatSummary(Guid Id,string Title, bool UseDocuments, bool Archived, int Version, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt, OllamaModelType ModelType);


/// <summary>
/// A chat and its exchanges.
/// </summary>
public record ChatConversation(ChatSummary Chat, IReadOnlyList<ChatExchange> Exchanges);

/// <summary>
/// A user prompt to send to a chat.
/// </summary>
public record SendChatMessage(Guid RequestId,string Content, int ExpectedVersion,bool Retry=false);

/// <summary>
/// A message persisted and ready for generation.
/// </summary>
public record StartedExchange(ChatConversation Conversation,bool ShouldGenerate);
