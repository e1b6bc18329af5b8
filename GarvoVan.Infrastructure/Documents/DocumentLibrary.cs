/*
 * Forwards every IDocumentIndex call to an index built by the factory for the currently selected
 * folder. Select builds a new index and swaps it in atomically, so each call sees either the old
 * index or the new one. Calls already under way finish on the index they started with.
 */
using GarvoVan.Domain.Documents;

namespace GarvoVan.Infrastructure.Documents;

public sealed class DocumentLibrary : IDocumentIndex
{
    private readonly Func<string, IDocumentIndex> _create; private IDocumentIndex _current;
    public DocumentLibrary(string folder, Func<string, IDocumentIndex> create) { _create = create; _current = _create(folder); }
    /// <summary>
    /// The factory runs before the swap, so if it throws the current index stays in place.
    /// </summary>
    public void Select(string folder) => Interlocked.Exchange(ref _current, _create(folder));
    public Task<DocumentIndexStatus> GetStatus(CancellationToken token = default, Func<Task>? onIndexing = null) => Volatile.Read(ref _current).GetStatus(token, onIndexing);
    public Task<DocumentIndexStatus> Refresh(CancellationToken token = default) => Volatile.Read(ref _current).Refresh(token);
    public Task<IReadOnlyList<DocumentSource>> Search(string query, CancellationToken token = default) => Volatile.Read(ref _current).Search(query, token);
}
