// PLACEHOLDER: to be replaced by semantic search.
namespace GarvoVan.Infrastructure.Documents;

public sealed class SemanticOptions
{
    public bool Enabled { get; set; } = true;
}

public sealed class SemanticSearch(HttpClient client, string vectorsPath, SemanticOptions options, bool takeOwnership = true) : IDisposable
{
    public bool CanInstallModel => takeOwnership;
    public Task Install(CancellationToken token) => throw new NotImplementedException();
    public Task Prepare(string[] texts, CancellationToken token) => throw new NotImplementedException();
    public Task<int[]> Rank(string[] texts, string query, CancellationToken token) => throw new NotImplementedException();
    public static bool Unavailable(Exception error, CancellationToken token) => false;
    public void Dispose() { if (takeOwnership) client.Dispose(); }
}
