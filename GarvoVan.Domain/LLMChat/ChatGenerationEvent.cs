/*
 * One generation event: a type string with optional text or cited sources.
 */
using GarvoVan.Domain.Documents;

namespace GarvoVan.Domain.LLMChat;

public sealed record ChatGenerationEvent(
    string Type,
    string? Text = null,
    IReadOnlyList<DocumentSource>? Sources = null);
