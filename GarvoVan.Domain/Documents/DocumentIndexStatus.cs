/*
 * Snapshot of a document index: indexed files, per-file problems and total chunks.
 */
namespace GarvoVan.Domain.Documents;

public record DocumentIndexStatus(
    DateTimeOffset UpdatedAt,
    IReadOnlyList<IndexedDocument> Documents,
    IReadOnlyList<IndexIssue> Issues,
    int ChunkCount,
    string? Folder = null);
