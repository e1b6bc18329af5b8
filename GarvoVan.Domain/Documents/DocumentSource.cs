/*
 * Numbered excerpt citation; the defaults describe a line range with no page, section or OCR.
 */
namespace GarvoVan.Domain.Documents;

public record DocumentSource(
    int Number,
    string FileName,
    int StartLine,
    int EndLine,
    string Excerpt,
    string LocationKind = "line",
    int? PageNumber = null,
    string? Section = null,
    bool IsOcr = false);
