/*
 * One extracted block of text with its location kind, optional page, section label and OCR flag.
 */
namespace GarvoVan.Infrastructure.Documents;

internal sealed record TextSection(string Text, string LocationKind = "line", int? PageNumber = null,
    string? Section = null, bool IsOcr = false);
