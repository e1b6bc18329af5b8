using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace GarvoVan.Infrastructure.Documents;

/// <summary>The "Documents:Ocr" settings; bare tool names are looked up on PATH.</summary>
public sealed class OcrOptions
{
    public string PdfToPpmPath { get; set; } = "pdftoppm";
    public string TesseractPath { get; set; } = "tesseract";
    /// <summary>Resolution at which a page is rendered for recognition.</summary>
    public int Dpi { get; set; } = 300;
    /// <summary>Longest time one page may take, rendering and recognition together.</summary>
    public int PageTimeoutSeconds { get; set; } = 120;
    /// <summary>Total recognition time one index refresh may spend.</summary>
    public int RefreshTimeSeconds { get; set; } = 600;
}

/// <summary>Bounds the recognition time of one index refresh, so a folder of scans cannot stall it.</summary>
internal sealed class OcrBudget(OcrOptions options)
{
    private readonly Stopwatch _spent = new();

    /// <summary>
    /// Runs one page's work within the page timeout or the time left, whichever is shorter; a
    /// spent budget refuses the page, and the work's time is added to the spent time.
    /// </summary>
    public async Task<T> Run<T>(Func<CancellationToken, Task<T>> work, CancellationToken token)
    {
        var left = TimeSpan.FromSeconds(options.RefreshTimeSeconds) - _spent.Elapsed;
        if (left <= TimeSpan.Zero)
            throw new OcrException("Исчерпан лимит времени OCR на одно обновление индекса. Повторите обновление или увеличьте Documents:Ocr:RefreshTimeSeconds.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(Math.Min(options.PageTimeoutSeconds, left.TotalSeconds)));
        _spent.Start();
        try { return await work(timeout.Token); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new OcrException("Распознавание страницы заняло слишком много времени и было остановлено.");
        }
        finally { _spent.Stop(); }
    }
}

/// <summary>
/// Recognises pages of one PDF with pdftoppm and tesseract. Construction touches nothing; the PDF
/// is written to a temporary folder on the first page read, and the folder is removed on dispose.
/// </summary>
internal sealed class PdfOcrSession(byte[] pdf, OcrOptions options, OcrBudget budget) : IDisposable
{
    private string? _folder;

    public Task<string> ReadPage(int pageNumber, CancellationToken token) => budget.Run(async cancel =>
    {
        if (_folder is null)
        {
            var folder = Directory.CreateTempSubdirectory("garvovan-ocr-").FullName;
            _folder = folder;
            await File.WriteAllBytesAsync(Path.Combine(folder, "document.pdf"), pdf, cancel);
        }
        var page = pageNumber.ToString();
        var image = Path.Combine(_folder, "page-" + page);
        await Run(options.PdfToPpmPath, cancel, "-r", options.Dpi.ToString(), "-f", page, "-l", page, "-png", "-singlefile",
            Path.Combine(_folder, "document.pdf"), image);
        return await Run(options.TesseractPath, cancel, image + ".png", "stdout", "-l", "rus+eng");
    }, token);

    /// <summary>Runs a tool without a shell and returns its output; cancellation kills it.</summary>
    private static async Task<string> Run(string tool, CancellationToken token, params string[] arguments)
    {
        var info = new ProcessStartInfo(tool)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = new Process { StartInfo = info };
        try { process.Start(); }
        catch (Win32Exception)
        {
            throw new OcrException($"Программа OCR {Path.GetFileName(tool)} не найдена. Установите её или укажите путь в настройках Documents:Ocr.");
        }
        // Both streams are drained so a chatty tool cannot block on a full pipe.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        try { await process.WaitForExitAsync(token); }
        catch (OperationCanceledException) { process.Kill(entireProcessTree: true); throw; }
        await errors;
        if (process.ExitCode != 0)
            throw new OcrException($"Программа OCR {Path.GetFileName(tool)} завершилась с ошибкой (код {process.ExitCode}).");
        return await output;
    }

    public void Dispose()
    {
        try { if (_folder is not null) Directory.Delete(_folder, recursive: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>An OCR tool is missing, fails or runs too long, or the refresh's OCR time is spent.</summary>
internal sealed class OcrException(string message) : Exception(message);
