/*
 * Turns an uploaded file's bytes into text sections plus non-fatal warnings for the user, choosing
 * a reader by extension. Extract sends PDF, DOCX, DOC, RTF and ODT to their readers and decodes
 * anything else as strict UTF-8. Apart from cancellation and out-of-memory, it turns every failure
 * into a DocumentExtractionException with a readable message. PDF pages without a usable text
 * layer go through one OCR session per document, limited by an OcrBudget. DOCX body, headers,
 * footers and notes become named sections. PDF, DOCX and plain-text reading check a running
 * character total against MaxTextCharacters, so oversized output fails as soon as it passes the
 * limit.
 */
using System.Buffers;
using System.IO.Compression;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace GarvoVan.Infrastructure.Documents;

/// <summary>
/// Sections carry the searchable text; Warnings are notes shown to the user that do not fail the
/// file, such as pages OCR could not read.
/// </summary>
internal sealed record ExtractedText(
    IReadOnlyList<TextSection> Sections,
    IReadOnlyList<string> Warnings);

/// <summary>Позволяет показать пользователю понятную причину отказа конкретного файла.</summary>
internal sealed class DocumentExtractionException(string message) : Exception(message);

internal static class DocumentTextExtractor
{
    /// <summary>Лимит на извлечённый текст одного файла: ~2 млн. символов.</summary>
    public const int MaxTextCharacters = 2_000_000;

    /// <summary>
    /// The match is case-sensitive, so callers must pass a lowercase extension with its leading
    /// dot. Extract itself treats every extension it does not name, ".txt" and ".md" included, as
    /// plain UTF-8 text.
    /// </summary>
    public static bool Supports(string extension) => extension is ".txt" or ".pdf" or ".doc" or ".rtf" or ".odt" or ".md" or ".docx";

    public static async Task<ExtractedText> Extract(
        byte[] bytes,
        string extension,
        OcrOptions ocrOptions,
        OcrBudget ocrBudget,
        CancellationToken cancellationToken)
    {
        try
        {
            return extension switch
            {
                ".pdf" => await ReadPdf(bytes, ocrOptions, ocrBudget, cancellationToken),
                ".docx" => ReadWord(bytes, cancellationToken),
                ".doc" => AdditionalDocumentReaders.ReadDoc(bytes, cancellationToken),
                ".rtf" => AdditionalDocumentReaders.ReadRtf(bytes, cancellationToken),
                ".odt" => AdditionalDocumentReaders.ReadOdt(bytes, cancellationToken),
                _ => ReadPlainText(bytes)
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown untouched, so the caller sees it as a stop and not as a
            // broken file.
            throw;
        }
        // Свои отказы, включая предупреждения вложенных OCR/DOCX-парсеров, не заменяются
        // общим сообщением: пользователь должен увидеть точную причину.
        catch (DocumentExtractionException)
        {
            throw;
        }
        catch (DecoderFallbackException)
        {
            // The only source of this exception here is strict UTF-8 decoding in ReadPlainText,
            // including the NUL-byte case that throws it on purpose.
            throw new DocumentExtractionException("Не удалось прочитать текст. Сохраните файл в UTF-8.");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Пользователю не показываются внутренние детали графа OpenXML/PDF, которые не несут пользы.
            throw new DocumentExtractionException(extension switch
            {
                ".pdf" => "Не удалось прочитать PDF: файл повреждён или защищён паролем. Сохраните доступную копию без пароля.",
                ".doc" or ".rtf" or ".odt" => $"Не удалось прочитать {extension[1..].ToUpperInvariant()}: файл повреждён, зашифрован или имеет неподдерживаемую версию формата. Сохраните доступную копию без пароля.",
                _ => "Не удалось прочитать DOCX: файл повреждён или зашифрован. Откройте его в Word и сохраните копию .docx без пароля."
            });
        }
    }

    /// <summary>Строгое декодирование UTF-8: некорректные байты приводят к отказу файла.</summary>
    private static ExtractedText ReadPlainText(byte[] bytes)
    {
        // throwOnInvalidBytes makes any malformed sequence throw DecoderFallbackException.
        // GetString keeps a leading byte-order mark, so the next line trims U+FEFF from the start
        // only.
        var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
        var text = encoding.GetString(bytes).TrimStart('\uFEFF');
        // NUL-байт в тексте индексация немедленно отбросит; отказываем файлу, не откладывая ошибку до индексации.
        if (text.Contains('\0'))
            throw new DecoderFallbackException();

        CheckTextLimit(text.Length);
        // The whole file becomes one "line" section with no page, no part name and no OCR flag.
        return new ExtractedText([new TextSection(text, "line", null, null, false)], []);
    }

    private static async Task<ExtractedText> ReadPdf(
        byte[] bytes,
        OcrOptions ocrOptions,
        OcrBudget ocrBudget,
        CancellationToken cancellationToken)
    {
        // The page limit is checked right after opening, before any OCR work starts.
        using var document = UglyToad.PdfPig.PdfDocument.Open(bytes);
        if (document.NumberOfPages > 500)
            throw new DocumentExtractionException("В PDF больше 500 страниц. Разделите его на несколько файлов.");

        var sections = new List<TextSection>();
        var emptyPages = new List<int>();
        var warnings = new List<string>();
        // One OCR session serves every page of this document and is disposed when reading ends, so
        // the budget is shared across pages.
        using var ocr = new PdfOcrSession(bytes, ocrOptions, ocrBudget);
        var total = 0;

        for (var pageNumber = 1; pageNumber <= document.NumberOfPages; pageNumber++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var page = document.GetPage(pageNumber);
            var text = ContentOrderTextExtractor.GetText(page);
            // Example: a page with 30 letters or digits and one image goes to OCR. The same page
            // without images keeps its text layer.
            var isOcr = false;
            // Если текстового слоя нет, либо страница несёт картинки, а в текстовом слое
            // почти нет букв и цифр, текстовый слой заменяет OCR.
            if (string.IsNullOrWhiteSpace(text) ||
                (text.Count(char.IsLetterOrDigit) < 40 && page.NumberOfImages > 0))
            {
                try
                {
                    // Recognized text replaces the layer only when it is not blank. Otherwise the
                    // original text, possibly a few characters, stays, and a warning is still
                    // added.
                    var recognized = await ocr.ReadPage(pageNumber, cancellationToken);
                    if (!string.IsNullOrWhiteSpace(recognized))
                    {
                        text = recognized;
                        isOcr = true;
                    }
                    else
                        warnings.Add($"Страница {pageNumber}: OCR не распознало текст (пустая страница или нечёткий скан).");
                }
                // Сбой движка не равен отказу индексации: остальные страницы всё равно полезны.
                catch (OcrException exception)
                {
                    // The cap of 20 applies only to engine failures; warnings about blank OCR
                    // results are not capped.
                    if (warnings.Count < 20) warnings.Add($"Страница {pageNumber}: {exception.Message}");
                }
            }

            // The total runs across all pages, so the limit covers the whole document, and the
            // check runs after each page is added.
            total += text.Length;
            CheckTextLimit(total);
            // Whitespace-only pages give no section and are only listed in the closing warning.
            if (string.IsNullOrWhiteSpace(text))
                emptyPages.Add(pageNumber);
            else
                sections.Add(new TextSection(text, "line", pageNumber, null, isOcr));
        }

        // The first warning, usually the OCR reason for an early page, is added to the message to
        // explain the failure.
        if (sections.Count == 0)
            throw new DocumentExtractionException(
                "В PDF не удалось извлечь текст. " +
                (warnings.FirstOrDefault() ?? "Проверьте качество скана и настройки OCR."));
        // At most 20 page numbers are listed. With 25 empty pages, pages up to the twentieth are
        // shown, followed by "…".
        if (emptyPages.Count > 0)
            warnings.Add(
                "Страницы без извлечённого текста: " +
                string.Join(", ", emptyPages.Take(20)) + (emptyPages.Count > 20 ? "…" : "") +
                ". Они не участвуют в поиске.");
        return new ExtractedText(sections, warnings);
    }

    /// <summary>
    /// DOCX читается напрямую из OpenXML, без промежуточных разборщиков.
    /// </summary>
    private static ExtractedText ReadWord(byte[] bytes, CancellationToken cancellationToken)
    {
        // This pre-check reads only the ZIP directory: entry count and the sum of declared
        // uncompressed sizes, before OpenXML parses anything. The archive is disposed and the
        // document is reopened from a fresh stream.
        using (var archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read))
        {
            if (archive.Entries.Count > 10_000 || archive.Entries.Sum(e => e.Length) > 64L * 1024 * 1024)
                throw new DocumentExtractionException("Распакованный DOCX слишком большой (лимит 64 МБ). Разделите документ.");
        }

        using var stream = new MemoryStream(bytes);
        // MaxCharactersInPart caps each XML part separately; the combined text is capped by the
        // running total below.
        using var wordDocument = WordprocessingDocument.Open(
            stream,
            isEditable: false,
            new OpenSettings { MaxCharactersInPart = 8_000_000L });
        var main = wordDocument.MainDocumentPart;
        if (main?.Document?.Body is null)
            throw new DocumentExtractionException("В DOCX отсутствует основная часть документа.");

        var sections = new List<TextSection>();
        // Общий счётчик по всем частям документа: предел проверяется для суммарного текста.
        var total = 0;
        // The local function shares sections, total and the token with ReadWord. A missing part
        // arrives as null and is skipped.
        void AddPart(OpenXmlElement? root, string name)
        {
            if (root is null) return;
            var paragraphs = new List<string>();
            foreach (var paragraph in root.Descendants<Paragraph>())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var builder = new StringBuilder();
                // Elements whose nearest paragraph is a nested one are skipped, since that
                // paragraph is visited on its own. Text inside deleted or moved-from
                // tracked-change runs is also skipped.
                foreach (var element in paragraph.Descendants())
                {
                    // Вложенные таблицы, текстбоксы и комментарии открывают собственные абзацы;
                    // без этой проверки их текст попадал бы и в родительский абзац.
                    if (element.Ancestors<Paragraph>().FirstOrDefault() != paragraph ||
                        element.Ancestors<DeletedRun>().Any() || element.Ancestors<MoveFromRun>().Any())
                        continue;
                    if (element is Text text)
                        builder.Append(text.Text);
                    else if (element is TabChar or Break or CarriageReturn)
                        builder.Append(' ');
                }
                // Line breaks inside a paragraph become spaces, so '\n' stays the only paragraph
                // separator in the joined section.
                var paragraphText = builder.ToString().Replace('\r', ' ').Replace('\n', ' ');
                // The extra 1 counts the '\n' used when joining. Three 10-character paragraphs add
                // 33.
                total += paragraphText.Length + 1;
                CheckTextLimit(total);
                paragraphs.Add(paragraphText);
            }
            // A part with only blank paragraphs gives no section, but their length has already
            // been added to total.
            if (paragraphs.Any(p => !string.IsNullOrWhiteSpace(p)))
                sections.Add(new TextSection(string.Join('\n', paragraphs), "paragraph", null, name, false));
        }

        AddPart(main.Document.Body, "Основной текст");
        // Headers and footers are each numbered from 1 in part order.
        var index = 0;
        foreach (var part in main.HeaderParts) AddPart(part.Header, $"Верхний колонтитул {++index}");
        index = 0;
        foreach (var part in main.FooterParts) AddPart(part.Footer, $"Нижний колонтитул {++index}");
        AddPart(main.FootnotesPart?.Footnotes, "Сноски");
        AddPart(main.EndnotesPart?.Endnotes, "Концевые сноски");

        if (sections.Count == 0)
            throw new DocumentExtractionException("В DOCX нет извлекаемого текста. Текст на изображениях требует распознавания (OCR).");
        // DOCX reading never produces warnings.
        return new ExtractedText(sections, []);
    }

    /// <summary>
    /// The comparison is strict, so exactly 2,000,000 characters still passes.
    /// </summary>
    private static void CheckTextLimit(int characters)
    {
        if (characters > MaxTextCharacters)
            throw new DocumentExtractionException("Извлечённый текст превышает 2 млн символов. Разделите документ.");
    }
}
