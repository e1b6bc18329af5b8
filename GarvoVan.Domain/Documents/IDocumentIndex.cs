namespace GarvoVan.Domain.Documents;

using Services;

/// <summary>
/// Ensures the local document index exists and exposes it through RAG search.
/// </summary>
public interface IDocumentIndex
{
    /// <summary>
    /// Gets the status of the document index.
    /// </summary>
    Task<DocumentIndexStatus> GetStatus(CancellationToken cancellationToken = default, Func<Task>? onIndexing = null);
    /// <summary>
    /// Rebuilds the docs db so that it shows changes
    /// </summary>
    Task<DocumentIndexStatus> Refresh(CancellationToken cancellationToken = default);
    /// <summary>
    /// Searches the db
    /// </summary>
    Task<IReadOnlyList<DocumentSource>> Search(string query, CancellationToken cancellationToken = default);
}
