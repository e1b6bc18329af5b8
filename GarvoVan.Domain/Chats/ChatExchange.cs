namespace GarvoVan.Domain.Chats;

using Documents;

/// <summary>
/// A prompt, its streamed response, and its document sources.
/// </summary>
public record ChatExchange(Guid Id, string Content, string Status, string? Response, IReadOnlyList<DocumentSource> Sources, string? Error, DateTimeOffset CreatedAt);
