// PLACEHOLDER: to be replaced by the OCR classes.
namespace GarvoVan.Infrastructure.Documents;

public sealed class OcrOptions
{
    public string PdfToPpmPath { get; set; } = "pdftoppm";
    public string TesseractPath { get; set; } = "tesseract";
}

internal sealed class OcrBudget(OcrOptions options);

internal sealed class PdfOcrSession(byte[] pdf, OcrOptions options, OcrBudget budget) : IDisposable
{
    public Task<string> ReadPage(int pageNumber, CancellationToken token) => throw new NotImplementedException();
    public void Dispose() { }
}

internal sealed class OcrException(string message) : Exception(message);
