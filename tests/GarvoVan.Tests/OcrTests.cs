/*
 * Runs OCR over a one-page scanned PDF, both through LocalDocumentIndex and directly through
 * PdfOcrSession. The tests cover a successful read, a tesseract path that does not exist, and a
 * time budget shared between sessions. Options come from in-memory configuration, so each test
 * changes OCR behaviour just by supplying keys.
 */
using GarvoVan.Infrastructure.Documents;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace GarvoVan.Tests;

/// <summary>OCR of scanned PDF pages: Fixtures/ocr-scan.pdf is one page holding only an image of printed words.</summary>
public class OcrTests
{
    private static readonly byte[] Scan = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Fixtures", "ocr-scan.pdf"));

    /// <summary>Indexes the scan as Program does, with options bound from "Documents:Ocr".</summary>
    private static LocalDocumentIndex Index(Dictionary<string, string?> settings)
    {
        var root = Directory.CreateTempSubdirectory("garvovan-ocr-test-").FullName;
        var folder = Directory.CreateDirectory(Path.Combine(root, "documents")).FullName;
        File.WriteAllBytes(Path.Combine(folder, "scan.pdf"), Scan);
        var options = new ConfigurationBuilder().AddInMemoryCollection(settings).Build()
            .GetSection("Documents:Ocr").Get<OcrOptions>() ?? new OcrOptions();
        return new LocalDocumentIndex(folder, options, Path.Combine(root, "cache.db"), null);
    }

    [Fact]
    public async Task ScannedPageIsSearchableAndMarkedOcr()
    {
        var index = Index([]);
        var status = await index.Refresh();

        Assert.Equal("scan.pdf", Assert.Single(status.Documents).FileName);
        // A Cyrillic word from the scan finds it; the source is marked as OCR on page 1, and its
        // excerpt also holds a Latin word from that page.
        var source = Assert.Single(await index.Search("поставки"));
        Assert.True(source.IsOcr);
        Assert.Equal(1, source.PageNumber);
        Assert.Contains("Invoice", source.Excerpt);
    }

    [Fact]
    public async Task MissingTesseractBecomesTheFilesIssue()
    {
        // A tesseract path that does not exist turns the file into an issue, and no document is
        // indexed.
        var index = Index(new() { ["Documents:Ocr:TesseractPath"] = "/nonexistent/tesseract" });
        var status = await index.Refresh();

        Assert.Empty(status.Documents);
        var issue = Assert.Single(status.Issues);
        Assert.Equal("scan.pdf", issue.FileName);
        Assert.Contains("Программа OCR tesseract не найдена", issue.Reason);
    }

    [Fact]
    public async Task PageRunningPastTheBudgetIsStoppedAndLaterPagesAreRefused()
    {
        // A stand-in renderer that never finishes: the 1-second refresh budget must stop it.
        var tool = Path.Combine(Directory.CreateTempSubdirectory("garvovan-ocr-tool-").FullName, "pdftoppm");
        // exec sleep 60 keeps the process running far beyond the one-second budget.
        File.WriteAllText(tool, "#!/bin/sh\nexec sleep 60\n");
        // Setting Unix file modes requires a Unix host, so this test only runs there.
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var options = new OcrOptions { PdfToPpmPath = tool, RefreshTimeSeconds = 1 };
        // Both sessions draw on this one budget, so the time used by the first counts against the
        // second.
        var budget = new OcrBudget(options);
        using var first = new PdfOcrSession(Scan, options, budget);
        using var second = new PdfOcrSession(Scan, options, budget);

        var stopped = await Assert.ThrowsAsync<OcrException>(() => first.ReadPage(1, CancellationToken.None));
        Assert.Contains("слишком много времени", stopped.Message);
        // Once the budget is spent, the second session is refused before rendering, with its own
        // message.
        var refused = await Assert.ThrowsAsync<OcrException>(() => second.ReadPage(1, CancellationToken.None));
        Assert.Contains("Исчерпан лимит времени OCR", refused.Message);
    }
}
