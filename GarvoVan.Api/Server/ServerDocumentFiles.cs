/*
 * Serves authorized endpoints under /api/documents that list, delete and upload files in the
 * caller's workspace document folder. Every handler holds the workspace's UploadGate while it
 * reads the folder and changes it, so existence and limit checks cannot race with another change
 * in the same workspace. Deletes and moves run inside Index.ApplyFileChange. An upload is first
 * written to a uniquely named file in Staging and then moved into Documents.
 */
using System.Text;
using GarvoVan.Infrastructure.Documents;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;

namespace GarvoVan.Api.Server;

/// <summary>Document file operations: listing, uploading and removing.</summary>
internal static class ServerDocumentFiles
{
    /// <summary>Largest accepted request body.</summary>
    private const int MaxBody = LocalDocumentIndex.MaxFileBytes + 65536;

    internal static void MapServerDocuments(this WebApplication app)
    {
        var documents = app.MapGroup("/api/documents").RequireAuthorization();
        documents.MapGet("/files", ListFiles);
        documents.MapDelete("/files", RemoveFile);
        // MaxBody is 65536 bytes above the single-file cap checked in UploadFile.
        documents.MapPost("/upload", UploadFile).WithMetadata(new RequestSizeLimitAttribute(MaxBody));
    }

    /// <summary>
    /// Lists only the top level of Documents and skips reparse points. With IgnoreInaccessible
    /// false, access errors throw instead of dropping entries. Results are sorted by ordinal name.
    /// </summary>
    private static DocumentFile[] Files(UserWorkspace workspace) =>
        new DirectoryInfo(workspace.Documents).EnumerateFiles("*", new EnumerationOptions
        {
            AttributesToSkip = FileAttributes.ReparsePoint,
            IgnoreInaccessible = false,
        }).Select(file => new DocumentFile(file.Name, file.Length))
            .OrderBy(file => file.FileName, StringComparer.Ordinal)
            .ToArray();

    private static async Task<IResult> ListFiles([FromServices] WorkspaceLease lease, CancellationToken token)
    {
        var workspace = lease.Workspace;
        // The gate is awaited before try, so a cancelled wait throws without calling Release on a
        // semaphore it never took.
        await workspace.UploadGate.WaitAsync(token);
        try { return Results.Ok(Files(workspace)); }
        finally { workspace.UploadGate.Release(); }
    }

    /// <summary>Accepts only names that address one supported file and stay inside the document root.</summary>
    private static bool ValidName(string name)
    {
        // The character and byte caps differ: 130 two-byte UTF-8 characters are under 180
        // characters but 260 bytes, so they are rejected.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 180 || Encoding.UTF8.GetByteCount(name) > 240
            || name != name.Trim() || name.StartsWith('.') || name.StartsWith("~$") || name.EndsWith('.')
            || name.Any(c => char.IsControl(c) || "<>:\"/\\|?*".Contains(c))
            || !LocalDocumentIndex.SupportsFile(name))
            return false;
        // The stem is the text before the first dot, trimmed and upper-cased, so "aux .notes.pdf"
        // gives "AUX". These are reserved Windows device names.
        var stem = name.Split('.')[0].TrimEnd().ToUpperInvariant();
        if (stem is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$")
            return false;
        // Rejects four-letter stems such as "COM1", "LPT0" or "COM²", but allows "COMX".
        return stem.Length != 4 || stem[..3] is not ("LPT" or "COM") || !"0123456789¹²³".Contains(stem[3]);
    }

    private static async Task<IResult> RemoveFile(string name, [FromServices] WorkspaceLease lease, CancellationToken token)
    {
        if (!ValidName(name))
            return Results.BadRequest();
        var workspace = lease.Workspace;
        await workspace.UploadGate.WaitAsync(token);
        try
        {
            // This existence check is exact and case-sensitive, whereas the upload conflict check
            // ignores case.
            if (!Files(workspace).Any(f => f.FileName.Equals(name, StringComparison.Ordinal)))
                return Results.NotFound();
            await workspace.Index.ApplyFileChange(() => File.Delete(Path.Combine(workspace.Documents, name)), token);
            return Results.NoContent();
        }
        finally { workspace.UploadGate.Release(); }
    }

    private static async Task<IResult> UploadFile(HttpRequest request, [FromServices] WorkspaceLease lease, CancellationToken token)
    {
        // HasFormContentType also accepts URL-encoded forms, so the second test limits uploads to
        // multipart.
        if (!request.HasFormContentType || !request.ContentType!.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
            return Results.StatusCode(StatusCodes.Status415UnsupportedMediaType);
        // A missing Content-Length makes this comparison false. Such bodies are then bounded by
        // MultipartBodyLengthLimit during ReadFormAsync.
        if (request.ContentLength > MaxBody)
            return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
        var workspace = lease.Workspace;
        await workspace.UploadGate.WaitAsync(token);
        try
        {
            // Malformed or oversized multipart data throws InvalidDataException, which the outer
            // catch turns into 400.
            var form = await request.ReadFormAsync(new FormOptions { MultipartBodyLengthLimit = MaxBody, ValueCountLimit = 1, ValueLengthLimit = 1024 }, token);
            // The form must hold exactly one non-empty file under the field "file", with a valid
            // name.
            if (form.Files.Count != 1 || form.Files["file"] is not { Length: > 0 } posted || !ValidName(posted.FileName))
                return Results.BadRequest();
            var current = Files(workspace);
            // Ignores case, so "Report.pdf" conflicts with an existing "report.pdf".
            if (current.Any(f => f.FileName.Equals(posted.FileName, StringComparison.OrdinalIgnoreCase)))
                return Results.Conflict();
            // The index's limits: bytes per file, number of files (one more is refused), and
            // bytes in total including this upload.
            if (posted.Length > LocalDocumentIndex.MaxFileBytes || current.Length >= LocalDocumentIndex.MaxFiles || current.Sum(f => f.Bytes) + posted.Length > LocalDocumentIndex.MaxTotalBytes)
                return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
            // The random name opened with CreateNew cannot overwrite another staged upload. The
            // finally block deletes the staged file after a failure. After a successful move, the
            // staged path no longer exists.
            var staged = Path.Combine(workspace.Staging, $"{Guid.NewGuid():N}.part");
            try
            {
                // The stream is closed before the move, so the completed file is not still held
                // open.
                await using (var output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                    await posted.CopyToAsync(output, token);
                await workspace.Index.ApplyFileChange(() => File.Move(staged, Path.Combine(workspace.Documents, posted.FileName)), token);
                return Results.Json(new { file = posted.FileName }, statusCode: StatusCodes.Status201Created);
            }
            finally { File.Delete(staged); }
        }
        catch (InvalidDataException) { return Results.BadRequest(); }
        finally { workspace.UploadGate.Release(); }
    }

    private sealed record DocumentFile(string FileName, long Bytes);
}
