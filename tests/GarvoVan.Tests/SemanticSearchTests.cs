/*
 * Tests SemanticSearch's ranking of document chunks, both behind the API with
 * Documents:Semantic:Enabled on or off and directly over a vector file. When enabled, the model is
 * installed through POST /api/documents/semantic-model. Search then ranks d.txt second although it
 * shares no search word with Query. When disabled, or when Ollama cannot be reached, word search
 * returns only a.txt. Vectors are kept in a SQLite file at the given path and reused by a later
 * instance.
 */
using System.Net;
using System.Net.Http.Json;
using GarvoVan.Domain.Documents;
using GarvoVan.Infrastructure.Documents;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GarvoVan.Tests;

public class SemanticSearchTests
{
    // "документы" and "для" are stop words of the index, so d.txt shares no search word with the
    // query, while the stand-in's word vectors still bring it close.
    private const string Query = "документы для аренды";

    /// <summary>
    /// Only a.txt holds a word of Query that the index keeps; b.txt and c.txt are unrelated to it.
    /// </summary>
    private static void Write(string folder)
    {
        File.WriteAllText(Path.Combine(folder, "a.txt"), "Договор аренды склада подписан весной.");
        File.WriteAllText(Path.Combine(folder, "b.txt"), "Меню столовой на пятницу.");
        File.WriteAllText(Path.Combine(folder, "c.txt"), "Отчёт о погоде за неделю.");
        File.WriteAllText(Path.Combine(folder, "d.txt"), "Все документы для проверки лежат в архиве.");
    }

    /// <summary>
    /// Queries IDocumentIndex from the host's services, bypassing HTTP, and keeps the file names in
    /// rank order.
    /// </summary>
    private static async Task<string[]> Search(ApiHost host) =>
        (await host.App.Services.GetRequiredService<IDocumentIndex>().Search(Query)).Select(s => s.FileName).ToArray();

    [Theory]
    [InlineData(true, HttpStatusCode.OK)]
    [InlineData(false, HttpStatusCode.Forbidden)]
    public async Task InstalledModelRanksChunksByMeaningOnlyWhenEnabled(bool enabled, HttpStatusCode install)
    {
        await using var ollama = await OllamaStub.Start("phi4-mini");
        await using var host = new ApiHost(ollama.Url, new Dictionary<string, string?> { ["Documents:Semantic:Enabled"] = enabled.ToString() });
        Write(host.Documents);
        var before = await host.Client.GetFromJsonAsync<DocumentIndexStatus>("/api/documents");
        // Before installation, enabled semantic search appears as an issue named after
        // SemanticSearch; when disabled there is no such issue.
        Assert.Equal(enabled, before!.Issues.Any(i => i.FileName == nameof(SemanticSearch)));

        // Installing the model is refused with 403 when the feature is disabled.
        var response = await host.Client.PostAsync("/api/documents/semantic-model", null);

        Assert.Equal(install, response.StatusCode);
        // OllamaStub's tags list holds the model under its ":latest" tag only when installation
        // was allowed.
        var tags = await new HttpClient().GetStringAsync(ollama.Url + "/api/tags");
        Assert.Equal(enabled, tags.Contains(SemanticSearch.Model + ":latest"));
        if (enabled)
        {
            var status = await response.Content.ReadFromJsonAsync<DocumentIndexStatus>();
            // After installation the response is a fresh index status with all four files indexed
            // and the earlier issue gone.
            Assert.Equal(4, status!.Documents.Count);
            Assert.Empty(status.Issues);
        }
        var names = await Search(host);
        // When enabled, the top two results are a.txt and then d.txt, and the rest go unchecked;
        // when disabled, a.txt is the only result.
        Assert.Equal(enabled ? new[] { "a.txt", "d.txt" } : new[] { "a.txt" }, enabled ? names[..2] : names);
    }

    [Fact]
    public async Task UnreachableOllamaFallsBackToWordSearch()
    {
        await using var host = new ApiHost();
        Write(host.Documents);

        // With ApiHost's default Ollama address, a refresh still indexes all four files and
        // reports semantic search as its single issue.
        var status = await (await host.Client.PostAsync("/api/documents/refresh", null)).Content.ReadFromJsonAsync<DocumentIndexStatus>();

        Assert.Equal(4, status!.Documents.Count);
        Assert.StartsWith("Смысловой поиск недоступен", Assert.Single(status.Issues).Reason);
        Assert.Equal(["a.txt"], await Search(host));
        // With Ollama unreachable, installing the model returns 503 instead of 403.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await host.Client.PostAsync("/api/documents/semantic-model", null)).StatusCode);
    }

    [Fact]
    public async Task StoredVectorsAreReusedAndFailuresAreUnavailableUnlessCancelled()
    {
        await using var ollama = await OllamaStub.Start(SemanticSearch.Model);
        var folder = Directory.CreateTempSubdirectory("garvovan-").FullName;
        var path = Path.Combine(folder, "index.db.vectors");
        string[] texts = ["Меню столовой", "документы для проверки", "Договор аренды склада"];
        using (var online = new SemanticSearch(new HttpClient { BaseAddress = new Uri(ollama.Url) }, path, new SemanticOptions()))
        {
            await online.Prepare(texts, default);
            // Rank returns indexes into texts, best first: the second text, then the third, then
            // the first.
            Assert.Equal(new[] { 1, 2, 0 }, await online.Rank(texts, Query, default));
        }
        using var offline = new SemanticSearch(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9") }, path, new SemanticOptions());

        // Stored texts need no request; a new one does.
        await offline.Prepare(texts, default);
        var unreachable = await Assert.ThrowsAsync<HttpRequestException>(() => offline.Prepare(["новый текст"], default));
        // Overwriting the file with plain text makes it an invalid SQLite database, so opening it
        // throws SqliteException.
        File.WriteAllText(path, "not a database, just some text long enough to fill a header........");
        var corrupt = await Assert.ThrowsAsync<SqliteException>(() => offline.Prepare(texts, default));

        // Network and database errors, and a TaskCanceledException with an uncancelled token,
        // count as unavailable. A cancellation whose token was cancelled and an unrelated
        // exception do not.
        Assert.True(SemanticSearch.Unavailable(unreachable, default));
        Assert.True(SemanticSearch.Unavailable(corrupt, default));
        Assert.True(SemanticSearch.Unavailable(new TaskCanceledException(), default));
        Assert.False(SemanticSearch.Unavailable(new TaskCanceledException(), new CancellationToken(true)));
        Assert.False(SemanticSearch.Unavailable(new InvalidOperationException(), default));
        Directory.Delete(folder, true);
    }
}
