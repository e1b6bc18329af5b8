/*
 * Builds an in-memory keyword index over the supported files in a folder tree and answers text
 * queries from it, optionally blending in a semantic ranking. A refresh reads each file within
 * byte, file-count and character limits, extracts its text (reusing a disk cache when one is
 * configured), splits every section into overlapping chunks and publishes them with a status
 * report as one immutable snapshot. Searches lazily build that snapshot on first use and score
 * chunks by term matches. ApplyFileChange, refreshes and lazy builds all share one lock, and any
 * file change clears the snapshot so the next read rebuilds it.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using GarvoVan.Domain.Documents;

namespace GarvoVan.Infrastructure.Documents;

public sealed class LocalDocumentIndex : IDocumentIndex
{
    private string _folder;
    private SemanticSearch? _semantic;
    private bool _exposeFolder;
    /// <summary>
    /// Null when no cache path was given; every cache step is then skipped and files are always
    /// extracted.
    /// </summary>
    private readonly DocumentExtractionCache? _cache;
    private readonly OcrOptions _ocrOptions;
    /// <summary>
    /// Russian and English function words plus common request words, dropped from both queries and
    /// chunk text before matching.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(
        ("и в во на с со к ко о об от по за из у а но или для это как что ли то кто где мне мы наш наша наши " +
        "который найти найди документ документы связанных связанные связано разрешает можно делать пожалуйста " +
        "расскажи the a an is are of to in and for").Split(' '));

    public const int MaxFileBytes = 20 * 1024 * 1024;
    public const int MaxTotalBytes = 128 * 1024 * 1024;
    public const int MaxFiles = 500;
    /// <summary>
    /// Serializes refreshes with file changes so a change never interleaves with a half-built
    /// index.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    /// <summary>
    /// Null means the index must be rebuilt; it is published and read with Volatile so readers see
    /// a complete snapshot without taking the lock.
    /// </summary>
    private Snapshot? _snapshot;

    public LocalDocumentIndex(string folder, OcrOptions? ocrOptions = null, string? cachePath = null,
        SemanticSearch? semantic = null, bool exposeFolder = true)
    {
        _folder = folder;
        _semantic = semantic;
        _exposeFolder = exposeFolder;
        _cache = cachePath is null ? null : new DocumentExtractionCache(cachePath, _folder, ocrOptions ?? new OcrOptions());
        _ocrOptions = ocrOptions ?? new OcrOptions();
    }

    public static bool SupportsFile(string name) => DocumentTextExtractor.Supports(Path.GetExtension(name).ToLowerInvariant());

    public async Task ApplyFileChange(Action change, CancellationToken cancellationToken)
    {
        // The change runs under the refresh lock, and the snapshot is cleared afterwards so later
        // searches rebuild from the changed folder.
        await _refreshLock.WaitAsync(cancellationToken);
        try
        {
            change();
            Volatile.Write(ref _snapshot, null);
        }
        finally { _refreshLock.Release(); }
    }

    public async Task<DocumentIndexStatus> GetStatus(CancellationToken cancellationToken = default, Func<Task>? onIndexing = null) =>
        (await GetSnapshot(cancellationToken, onIndexing)).Status;

    private async Task<Snapshot> GetSnapshot(CancellationToken cancellationToken, Func<Task>? onIndexing = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var snapshot = Volatile.Read(in _snapshot);
        if (snapshot is not null) return snapshot;
        if (onIndexing is not null) await onIndexing();
        // Passing true makes a caller that waited on the lock reuse a snapshot another caller
        // built meanwhile.
        await RefreshCore(true, cancellationToken);
        // A file change applied since the refresh cleared the snapshot again, so it is rebuilt.
        return Volatile.Read(in _snapshot) ?? await GetSnapshot(cancellationToken);
    }

    /// <summary>
    /// Unlike the lazy path, this always rebuilds even when a snapshot already exists.
    /// </summary>
    public Task<DocumentIndexStatus> Refresh(CancellationToken cancellationToken = default) => RefreshCore(false, cancellationToken);

    private async Task<DocumentIndexStatus> RefreshCore(bool initializeOnly, CancellationToken cancellationToken)
    {
        await _refreshLock.WaitAsync(cancellationToken);
        try
        {
            if (initializeOnly && Volatile.Read(in _snapshot) is { } current) return current.Status;
            var chunks = new List<Chunk>();
            var activeFiles = new HashSet<string>(StringComparer.Ordinal);
            var ocrBudget = new OcrBudget(_ocrOptions);

            var documents = new List<IndexedDocument>();
            var issues = new List<IndexIssue>();
            long totalBytes = 0;
            int totalCharacters = 0;
            int fileCount = 0;

            if (!Directory.Exists(_folder))
                throw new DirectoryNotFoundException("Папка документов не найдена.");
            // Only the root is checked here; reparse points below it are skipped by
            // AttributesToSkip.
            var rootAttributes = File.GetAttributes(_folder);
            if ((rootAttributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Папка документов не должна быть символической ссылкой.");
            // Because IgnoreInaccessible is false, errors raised while enumerating directories
            // escape the per-file handlers and abort the whole refresh.
            var enumeration = new EnumerationOptions
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible = false,
                AttributesToSkip = FileAttributes.ReparsePoint,
                MaxRecursionDepth = 10
            };
            foreach (var path in Directory.EnumerateFiles(_folder, "*", enumeration))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The slash-separated relative path is the key used for cache entries, results and
                // pruning.
                var name = Path.GetRelativePath(_folder, path).Replace('\\', '/');
                // ".gitkeep" is skipped only at the root, while Office lock files starting with
                // "~$" are skipped at any depth; neither counts toward MaxFiles.
                if (name is ".gitkeep" || Path.GetFileName(path).StartsWith("~$")) continue;
                // Unsupported files still count, so the 501st counted file stops the scan with one
                // summary issue.
                if (fileCount++ >= MaxFiles)
                {
                    issues.Add(new IndexIssue("…", $"Обработаны первые {MaxFiles} файлов. Разделите папку на меньшие наборы."));
                    break;
                }
                var ext = Path.GetExtension(path).ToLowerInvariant();
                if (!DocumentTextExtractor.Supports(ext))
                {
                    issues.Add(new IndexIssue(name, "Формат не поддерживается. Используйте .pdf, .doc, .docx, .rtf, .odt, .txt или .md."));
                    continue;
                }
                try
                {
                    await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    if (stream.Length > MaxFileBytes || totalBytes + stream.Length > MaxTotalBytes)
                    {
                        issues.Add(new IndexIssue(name, "Превышен лимит: 20 МБ на файл или 128 МБ на индекс."));
                    }
                    else
                    {
                        // Asks for one byte more than the reported length to detect a file that
                        // grew after opening; for a 1,000-byte file with nothing indexed yet the
                        // limit is 1,001, and reading all 1,001 bytes flags it. The value stays
                        // below 20 MB + 2, so the int cast cannot overflow.
                        var loadLimit = (int)Math.Min(stream.Length + 1, Math.Min((long)MaxFileBytes + 1, MaxTotalBytes - totalBytes + 1));
                        var bytes = new byte[loadLimit];
                        var length = await stream.ReadAtLeastAsync(bytes, bytes.Length, throwOnEndOfStream: false, cancellationToken);
                        if (length == bytes.Length || length > MaxFileBytes || totalBytes + length > MaxTotalBytes)
                        {
                            issues.Add(new IndexIssue(name, "Файл изменился во время чтения или превышен лимит размера. Повторите обновление."));
                            continue;
                        }
                        var content = bytes[..length];
                        var fingerprint = _cache?.Fingerprint(content, ext);
                        // A cache hit must match both the name and a fingerprint of the current
                        // bytes and extension.
                        var extracted = fingerprint is null ? null : _cache!.Read(name, fingerprint);
                        if (extracted is null)
                        {
                            extracted = await DocumentTextExtractor.Extract(content, ext, _ocrOptions, ocrBudget, cancellationToken);
                            // Checked before writing so that extraction finished after
                            // cancellation is not stored in the cache.
                            cancellationToken.ThrowIfCancellationRequested();
                            if (fingerprint is not null) _cache!.Write(name, fingerprint, extracted);
                        }
                        var fileCharacters = extracted.Sections.Sum(s => s.Text.Length);
                        if (totalCharacters + fileCharacters > 16_000_000)
                        {
                            issues.Add(new IndexIssue(name, "Превышен лимит индекса: 16 млн символов извлечённого текста."));
                            continue;
                        }
                        var fileChunks = extracted.Sections.SelectMany(section => Split(name, section)).ToArray();
                        if (fileChunks.Length == 0)
                        {
                            issues.Add(new IndexIssue(name, "Файл не содержит текста."));
                            continue;
                        }
                        // Totals grow only for files that produced chunks, so rejected or empty
                        // files do not use up the byte or character budget.
                        totalBytes += length;
                        totalCharacters += fileCharacters;
                        chunks.AddRange(fileChunks);
                        documents.Add(new IndexedDocument(name, fileChunks.Length));
                        activeFiles.Add(name);
                        issues.AddRange(extracted.Warnings.Select(warning => new IndexIssue(name, warning)));
                    }
                }
                catch (DocumentExtractionException error) { issues.Add(new IndexIssue(name, error.Message)); }
                catch (IOException) { issues.Add(new IndexIssue(name, "Не удалось прочитать файл. Проверьте доступ и повторите обновление.")); }
                catch (UnauthorizedAccessException) { issues.Add(new IndexIssue(name, "Нет доступа к файлу.")); }
            }
            // A failure that SemanticSearch.Unavailable accepts becomes an issue; any other
            // exception fails the refresh and leaves the previous snapshot in place.
            if (_semantic is not null)
                try { await _semantic.Prepare(chunks.Select(c => c.Text).ToArray(), cancellationToken); }
                catch (Exception error) when (SemanticSearch.Unavailable(error, cancellationToken))
                {
                    issues.Add(new IndexIssue(nameof(SemanticSearch), "Смысловой поиск недоступен. Проверьте Ollama и загрузите модель поиска; поиск по словам продолжает работать."));
                }

            var status = new DocumentIndexStatus(
                DateTimeOffset.UtcNow,
                documents.OrderBy(d => d.FileName).ToArray(),
                issues.ToArray(),
                chunks.Count,
                _exposeFolder ? Path.GetFullPath(_folder) : null);
            // Checked before pruning so a cancelled refresh neither removes cache entries nor
            // publishes a partial index.
            cancellationToken.ThrowIfCancellationRequested();
            // Only files indexed in this pass are kept, so entries for deleted, rejected or empty
            // files are dropped.
            _cache?.Prune(activeFiles);
            Volatile.Write(ref _snapshot, new Snapshot(status, chunks.ToArray()));
            return status;
        }
        finally { _refreshLock.Release(); }
    }

    public async Task<IReadOnlyList<DocumentSource>> Search(string query, CancellationToken cancellationToken = default)
    {
        var snapshot = await GetSnapshot(cancellationToken);
        var terms = Tokens(query);
        if (terms.Count == 0) return [];
        // Counts how many chunks contain each query term, the document frequency used in the score
        // below.
        var frequencies = terms.ToDictionary(t => t, t => snapshot.Chunks.Count(c => c.Terms.Contains(t)));
        // Each matched term adds log(1 + (N+1)/(df+1)); with 9 chunks, a term found in 1 chunk
        // adds log 6 ≈ 1.79 and one found in all 9 adds log 2 ≈ 0.69. Match count ranks first, and
        // ContentMatches then favours hits in the text over hits from the file name alone.
        var hits = snapshot.Chunks
            .Select(chunk => { cancellationToken.ThrowIfCancellationRequested(); return (
                Chunk: chunk,
                Score: terms.Where(chunk.Terms.Contains).Sum(t =>
                    Math.Log(1 + (snapshot.Chunks.Length + 1d) / (frequencies[t] + 1))),
                Matches: terms.Count(chunk.Terms.Contains),
                ContentMatches: terms.Count(Tokens(chunk.Text).Contains)
            ); })
            .Where(c => c.Matches > 0)
            .OrderByDescending(c => c.Matches)
            .ThenByDescending(c => c.Score)
            .ThenByDescending(c => c.ContentMatches)
            .ThenBy(c => c.Chunk.FileName)
            .ThenBy(c => c.Chunk.PageNumber)
            .ThenBy(c => c.Chunk.StartLine)
            .ToArray();
        var selected = hits.Select(hit => hit.Chunk).ToArray();
        if (_semantic is not null)
        {
            try
            {
                // Rank returns positions into snapshot.Chunks, which index the array directly
                // below.
                var semanticOrder = await _semantic.Rank(snapshot.Chunks.Select(c => c.Text).ToArray(), query, cancellationToken);
                var fused = new Dictionary<Chunk, double>();
                // Reciprocal rank fusion with constant 60: first place in one list gives 1/61, so
                // a chunk first in both lists scores 2/61. Chunks found only semantically also
                // enter the result.
                for (var position = 0; position < selected.Length; position++) fused[selected[position]] = 1d / (60 + position + 1);
                for (var position = 0; position < semanticOrder.Length; position++)
                {
                    var item = snapshot.Chunks[semanticOrder[position]];
                    fused[item] = fused.GetValueOrDefault(item) + 1d / (60 + position + 1);
                }
                // Picks query tokens containing a digit, such as "form-27", and builds
                // case-insensitive whole-token matchers; chunks containing more of them sort ahead
                // of the fused score.
                var identifiers = Regex.Matches(query, @"\b(?=[\p{L}\p{N}._-]*\p{N})[\p{L}\p{N}]+(?:[-._][\p{L}\p{N}]+)*\b")
                    .Select(m => new Regex("(?<![\\p{L}\\p{N}])" + Regex.Escape(m.Value) + "(?![\\p{L}\\p{N}])", RegexOptions.IgnoreCase))
                    .ToArray();
                selected = fused.OrderByDescending(pair => identifiers.Count(id => id.IsMatch(pair.Key.Text)))
                    .ThenByDescending(pair => pair.Value).Select(pair => pair.Key).ToArray();
            }
            catch (Exception error) when (SemanticSearch.Unavailable(error, cancellationToken)) { }
        }
        // Numbers each hit by its position within its file and takes the best five by that
        // position, interleaving files; A1, A2, B1, A3, C1 becomes A1, B1, C1, A2, A3.
        return selected
            .GroupBy(hit => hit.FileName)
            .SelectMany(group => group.Select((hit, position) => new { hit, position }))
            .OrderBy(item => item.position).Take(5)
            .Select(item => item.hit)
            .Select((hit, i) => new DocumentSource(i + 1, hit.FileName, hit.StartLine, hit.EndLine, hit.Text, hit.LocationKind, hit.PageNumber, hit.Section, hit.IsOcr))
            .ToArray();
    }

    /// <summary>
    /// Lowercases, maps ё to е, keeps alphanumeric runs longer than one character that are not stop
    /// words, and cuts all-Cyrillic words longer than six letters to six, so "документации" becomes
    /// "докуме".
    /// </summary>
    private static HashSet<string> Tokens(string text) =>
        Regex.Matches(text.ToLowerInvariant().Replace('ё', 'е'), @"[\p{L}\p{N}]+")
            .Select(m => m.Value).Where(t => t.Length > 1 && !StopWords.Contains(t))
            // Deliberately conservative: help common Russian inflections on both
            // queries and documents without a lossy morphological analyzer.
            .Select(t => t.Length > 6 && t.All(c => c is >= 'а' and <= 'я') ? t[..6] : t)
            .ToHashSet();

    /// <summary>
    /// Cuts a section into chunks of at most 1,400 characters that overlap by about 200, each
    /// tagged with 1-based start and end lines.
    /// </summary>
    private static IEnumerable<Chunk> Split(string name, TextSection section)
    {
        const int size = 1400, overlap = 200;
        var text = section.Text.Replace("\r\n", "\n").Replace('\r', '\n');
        var lineStarts = new List<int> { 0 };
        for (var index = 0; index < text.Length; index++) if (text[index] == '\n') lineStarts.Add(index + 1);
        int LineAt(int offset)
        {
            var position = lineStarts.BinarySearch(offset);
            return position < 0 ? ~position : position + 1;
        }
        var offsetCursor = 0;
        while (offsetCursor < text.Length)
        {
            while (offsetCursor < text.Length && char.IsWhiteSpace(text[offsetCursor])) offsetCursor++;
            if (offsetCursor == text.Length) break;
            var end = Math.Min(offsetCursor + size, text.Length);
            if (end < text.Length)
            {
                // Backs up to whitespace so a word is not cut unless the window holds one unbroken
                // run.
                var boundary = end;
                while (boundary > offsetCursor && !char.IsWhiteSpace(text[boundary])) boundary--;
                if (boundary > offsetCursor) end = boundary;
                // Prefers ending after a newline or a sentence mark followed by whitespace, but
                // only past 700 characters in, so chunks do not become too short.
                for (var index = end - 1; index > offsetCursor + 700; index--)
                    if (text[index] == '\n' ||
                        text[index] is '.' or '!' or '?' && index + 1 < text.Length && char.IsWhiteSpace(text[index + 1]))
                    {
                        end = index + 1;
                        break;
                    }
            }
            var contentEnd = end;
            while (contentEnd > offsetCursor && char.IsWhiteSpace(text[contentEnd - 1])) contentEnd--;
            var content = text[offsetCursor..contentEnd];
            // Terms include the file name's tokens so a query naming a file matches its chunks.
            yield return new Chunk(name, LineAt(offsetCursor), LineAt(Math.Max(offsetCursor, contentEnd - 1)), content,
                Tokens(name + " " + content), section.LocationKind, section.PageNumber, section.Section,
                section.IsOcr);
            if (end == text.Length) break;
            // Starts about 200 characters before the end, at least one past the current start so
            // the loop always advances, then moves forward to a word start without passing end.
            var nextStart = Math.Max(offsetCursor + 1, end - overlap);
            while (nextStart < end && !char.IsWhiteSpace(text[nextStart - 1])) nextStart++;
            offsetCursor = nextStart;
        }
    }

    /// <summary>
    /// Terms holds the tokens of the file name plus the chunk text, the set that keyword matching
    /// tests against.
    /// </summary>
    private sealed record Chunk(string FileName, int StartLine, int EndLine, string Text, HashSet<string> Terms, string LocationKind,
        int? PageNumber, string? Section, bool IsOcr);
    /// <summary>
    /// Pairs the published status with the chunk array that searches read without locking.
    /// </summary>
    private sealed record Snapshot(DocumentIndexStatus Status, Chunk[] Chunks);
}
