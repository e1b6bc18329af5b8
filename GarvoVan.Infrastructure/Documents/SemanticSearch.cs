using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace GarvoVan.Infrastructure.Documents;

/// <summary>Bound from Documents:Semantic.</summary>
public sealed class SemanticOptions
{
    /// <summary>On by default, since the desktop installer downloads the search model.</summary>
    public bool Enabled { get; set; } = true;
}

/// <summary>
/// Ranks chunk texts by the cosine of their Ollama embeddings to the query's. Vectors are kept in a
/// SQLite file keyed by a hash of the model and the text, so unchanged texts are not embedded again.
/// </summary>
public sealed class SemanticSearch(HttpClient client, string vectorsPath, SemanticOptions options, bool takeOwnership = true) : IDisposable
{
    /// <summary>Multilingual, so Russian documents and queries embed well.</summary>
    public const string Model = "embeddinggemma";
    private const int BatchSize = 32;

    /// <summary>
    /// Only the owner of its client (the desktop singleton) may pull the model while semantic search
    /// is enabled; a server account's workspace borrows the shared client and must not make the
    /// server download models.
    /// </summary>
    public bool CanInstallModel => takeOwnership && options.Enabled;

    /// <summary>Pulls the model through Ollama; an error status throws.</summary>
    public async Task Install(CancellationToken token)
    {
        using var response = await client.PostAsJsonAsync("/api/pull", new { model = Model, stream = false }, token);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>Embeds and stores every text that has no stored vector yet.</summary>
    public Task Prepare(string[] texts, CancellationToken token) => Vectors(texts, token);

    /// <summary>
    /// Returns the positions of all texts, most similar to the query first; equal scores keep their
    /// order.
    /// </summary>
    public async Task<int[]> Rank(string[] texts, string query, CancellationToken token)
    {
        var vectors = await Vectors(texts, token);
        var target = (await Embed([query], token))[0];
        return Enumerable.Range(0, texts.Length).OrderByDescending(i => Cosine(vectors[i], target)).ToArray();
    }

    /// <summary>
    /// True for a failure of the model service or the vector file while the caller has not
    /// cancelled, so the caller falls back to word search. A cancellation without the caller's
    /// token is the client's time-out.
    /// </summary>
    public static bool Unavailable(Exception error, CancellationToken token) => !token.IsCancellationRequested
        && error is HttpRequestException or OperationCanceledException or JsonException or IOException or SqliteException or InvalidDataException;

    public void Dispose() { if (takeOwnership) client.Dispose(); }

    private async Task<float[][]> Vectors(string[] texts, CancellationToken token)
    {
        var keys = texts.Select(text => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Model + "\n" + text)))).ToArray();
        var vectors = new float[texts.Length][];
        using (var connection = Open())
        using (var select = connection.CreateCommand())
        {
            select.CommandText = "SELECT vector FROM vectors WHERE key=$key";
            var key = select.Parameters.Add("$key", SqliteType.Text);
            for (var i = 0; i < texts.Length; i++)
            {
                key.Value = keys[i];
                if (select.ExecuteScalar() is byte[] blob) vectors[i] = ToVector(blob);
            }
        }
        // Repeated texts are embedded once; each batch is stored as soon as it arrives, so an
        // interrupted run keeps what it got.
        var missing = Enumerable.Range(0, texts.Length).Where(i => vectors[i] is null).GroupBy(i => keys[i]).ToArray();
        foreach (var batch in missing.Chunk(BatchSize))
        {
            var embedded = await Embed(batch.Select(group => texts[group.First()]).ToArray(), token);
            using var connection = Open();
            using var transaction = connection.BeginTransaction();
            using var insert = connection.CreateCommand();
            insert.CommandText = "INSERT OR REPLACE INTO vectors VALUES($key,$vector)";
            var key = insert.Parameters.Add("$key", SqliteType.Text);
            var vector = insert.Parameters.Add("$vector", SqliteType.Blob);
            for (var b = 0; b < batch.Length; b++)
            {
                key.Value = batch[b].Key;
                vector.Value = ToBlob(embedded[b]);
                insert.ExecuteNonQuery();
                foreach (var i in batch[b]) vectors[i] = embedded[b];
            }
            transaction.Commit();
        }
        return vectors;
    }

    /// <summary>A reply without one vector per input throws JsonException.</summary>
    private async Task<float[][]> Embed(string[] input, CancellationToken token)
    {
        using var response = await client.PostAsJsonAsync("/api/embed", new { model = Model, input }, token);
        response.EnsureSuccessStatusCode();
        var reply = await response.Content.ReadFromJsonAsync<EmbedReply>(token);
        return reply?.Embeddings is { } embeddings && embeddings.Length == input.Length && embeddings.All(e => e is { Length: > 0 })
            ? embeddings : throw new JsonException("Ollama вернула неполный ответ /api/embed.");
    }

    private SqliteConnection Open()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(vectorsPath))!);
        // Without pooling, disposing the connection closes the file after each call.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = vectorsPath, Pooling = false }.ToString());
        try
        {
            connection.Open();
            using var create = connection.CreateCommand();
            create.CommandText = "CREATE TABLE IF NOT EXISTS vectors(key TEXT PRIMARY KEY, vector BLOB NOT NULL)";
            create.ExecuteNonQuery();
            return connection;
        }
        catch { connection.Dispose(); throw; }
    }

    private static byte[] ToBlob(float[] vector) => System.Runtime.InteropServices.MemoryMarshal.AsBytes(vector.AsSpan()).ToArray();

    /// <summary>A stored vector whose length is not whole floats throws InvalidDataException.</summary>
    private static float[] ToVector(byte[] blob) => blob.Length > 0 && blob.Length % sizeof(float) == 0
        ? System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(blob).ToArray()
        : throw new InvalidDataException("Файл векторов повреждён.");

    /// <summary>Vectors of another length or of zero length score 0.</summary>
    private static double Cosine(float[] a, float[] b)
    {
        if (a.Length != b.Length) return 0;
        double dot = 0, left = 0, right = 0;
        for (var i = 0; i < a.Length; i++) { dot += a[i] * b[i]; left += a[i] * a[i]; right += b[i] * b[i]; }
        return left == 0 || right == 0 ? 0 : dot / Math.Sqrt(left * right);
    }

    private sealed class EmbedReply
    {
        public float[][]? Embeddings { get; set; }
    }
}
