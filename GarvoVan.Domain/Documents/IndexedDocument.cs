/*
 * Records how many chunks one file contributed to the index.
 */
namespace GarvoVan.Domain.Documents;

public record IndexedDocument(string FileName, int ChunkCount);
