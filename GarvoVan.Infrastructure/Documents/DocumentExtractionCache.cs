/*
 * Caches extracted text in a SQLite table keyed by the resolved folder root and the document name,
 * and returns a cached row only when its stored fingerprint matches. The fingerprint hashes the
 * file bytes and, separately, the extension plus a settings string. That string holds the OCR
 * options, TESSDATA_PREFIX, the parser assembly versions and file stamps of the OCR tools and
 * traineddata files, so a change to any of these misses the cache. Read, Write and Prune each open
 * their own connection and create the table if needed. Expected SQLite, IO and access errors (and
 * JSON errors on read) become a miss or a no-op.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using GarvoVan.Infrastructure;
using Microsoft.Data.Sqlite;
using UglyToad.PdfPig;
using DocumentFormat.OpenXml.Packaging;
using NPOI.HWPF;

namespace GarvoVan.Infrastructure.Documents;

internal sealed class DocumentExtractionCache
{
    /// <summary>
    /// _root is a full path, so one folder reached through different relative paths shares rows.
    /// _settings is computed once per instance.
    /// </summary>
    private readonly string _path; private readonly string _root; private readonly string _settings;
    public DocumentExtractionCache(string path, string folder, OcrOptions options)
    {
        _path = path;
        _root = Path.GetFullPath(folder);
        // Raising the Version constant changes every fingerprint and so invalidates all earlier
        // rows.
        _settings = JsonSerializer.Serialize(new { Version = 3, options, Language = Environment.GetEnvironmentVariable("TESSDATA_PREFIX"),
            PdfPig = typeof(PdfDocument).Assembly.GetName().Version?.ToString(), OpenXml = typeof(WordprocessingDocument).Assembly.GetName().Version?.ToString(),
            Npoi = typeof(HWPFDocument).Assembly.GetName().Version?.ToString(),
            Rtf = typeof(ReasonableRTF.ConvertRtf).Assembly.GetName().Version?.ToString(),
            Tesseract = ToolStamp(options.TesseractPath), Poppler = ToolStamp(options.PdfToPpmPath), Languages = LanguageStamp() });
    }
    private static string ToolStamp(string tool)
    {
        // A rooted path is tried as it is. Otherwise each PATH directory is tried with the name
        // and with name.exe. For "tesseract" and PATH "/a:/b", the candidates are /a/tesseract,
        // /a/tesseract.exe, /b/tesseract, /b/tesseract.exe.
        var candidates = Path.IsPathRooted(tool) ? new[] { tool }
            : (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
                .SelectMany(dir => new[] { Path.Combine(dir, tool), Path.Combine(dir, tool + ".exe") });
        foreach (var candidate in candidates)
        {
            var stamp = FileStamp(candidate);
            if (stamp != null) return stamp;
        }
        // When no candidate exists, the bare tool string becomes the stamp.
        return tool;
    }
    private static string? FileStamp(string path)
    {
        // Full path, size and last-write ticks, so replacing or moving the file changes the stamp.
        try { var info = new FileInfo(path); return info.Exists ? $"{info.FullName}:{info.Length}:{info.LastWriteTimeUtc.Ticks}" : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }
    private static string LanguageStamp()
    {
        var prefix = Environment.GetEnvironmentVariable("TESSDATA_PREFIX");
        // An unset or absent prefix gives the fixed stamp "default".
        if (string.IsNullOrEmpty(prefix) || !Directory.Exists(prefix)) return "default";
        try
        {
            // Ordinal sorting keeps the joined stamp stable whatever order the file system
            // enumerates in.
            return string.Join("|", Directory.EnumerateFiles(prefix, "*.traineddata", SearchOption.AllDirectories)
                .Order(StringComparer.Ordinal).Select(FileStamp));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return "unavailable"; }
    }
    /// <summary>
    /// Two hex SHA-256 hashes joined by ':'. The first depends only on the content, the second only
    /// on the extension and the settings.
    /// </summary>
    public string Fingerprint(byte[] bytes, string extension) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))
        + ":" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(extension + _settings)));
    private SqliteConnection Open()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        // With pooling off, disposing the connection closes it fully instead of keeping a pooled
        // handle.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _path, Pooling = false }.ToString());
        // The primary key (root, name) allows one row per document per folder. The connection is
        // disposed if setup fails.
        try { connection.Open(); using var c = connection.CreateCommand(); c.CommandText =
            "CREATE TABLE IF NOT EXISTS document_extractions(root TEXT NOT NULL, name TEXT NOT NULL, fingerprint TEXT NOT NULL, payload TEXT NOT NULL, PRIMARY KEY(root,name));"; c.ExecuteNonQuery(); return connection; }
        catch { connection.Dispose(); throw; }
    }
    public ExtractedText? Read(string name, string fingerprint)
    {
        try
        {
            using var c = Open(); using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT payload FROM document_extractions WHERE root=$root AND name=$name AND fingerprint=$fingerprint";
            cmd.Parameters.AddWithValue("$root", _root); cmd.Parameters.AddWithValue("$name", name); cmd.Parameters.AddWithValue("$fingerprint", fingerprint);
            // No matching row, or a non-string value, is a miss.
            if (cmd.ExecuteScalar() is not string json) return null;
            var result = JsonSerializer.Deserialize<ExtractedText?>(json);
            // Rows with null sections or texts, any warnings, or total text above the limit are
            // treated as misses.
            return result?.Sections is { } && result.Warnings is { Count: 0 } && result.Sections.All(s => s is not null && s.Text is not null)
                && result.Sections.Sum(s => (long)s.Text.Length) <= DocumentTextExtractor.MaxTextCharacters ? result : null;
        }
        catch (Exception e) when (e is SqliteException or IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
    public void Write(string name, string fingerprint, ExtractedText result)
    {
        // Results with warnings are never cached.
        if (result.Warnings.Count > 0) return;
        try
        {
            using var c = Open(); using var cmd = c.CreateCommand();
            // Replaces any earlier row for the same root and name, whatever its fingerprint.
            cmd.CommandText = "INSERT OR REPLACE INTO document_extractions VALUES($root,$name,$fingerprint,$payload)";
            cmd.Parameters.AddWithValue("$root", _root); cmd.Parameters.AddWithValue("$name", name); cmd.Parameters.AddWithValue("$fingerprint", fingerprint);
            cmd.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(result)); cmd.ExecuteNonQuery();
        }
        catch (Exception e) when (e is SqliteException or IOException or UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Deletes this root's rows whose name is not in active, leaving other roots untouched. Stale
    /// names are gathered first and deleted in one transaction.
    /// </summary>
    public void Prune(IReadOnlySet<string> active)
    {
        try
        {
            using var c = Open(); using var transaction = c.BeginTransaction(); using var cmd = c.CreateCommand(); cmd.Transaction = transaction;
            cmd.CommandText = "SELECT name FROM document_extractions WHERE root=$root"; cmd.Parameters.AddWithValue("$root", _root);
            var stale = new List<string>();
            // The reader is disposed before any delete runs on the same connection.
            using (var r = cmd.ExecuteReader())
                while (r.Read()) if (!active.Contains(r.GetString(0))) stale.Add(r.GetString(0));
            foreach (var name in stale)
            {
                using var d = c.CreateCommand(); d.Transaction = transaction;
                d.CommandText = "DELETE FROM document_extractions WHERE root=$root AND name=$name";
                d.Parameters.AddWithValue("$root", _root); d.Parameters.AddWithValue("$name", name); d.ExecuteNonQuery();
            }
            transaction.Commit();
        } catch (Exception e) when (e is SqliteException or IOException or UnauthorizedAccessException) { }
    }
}
