/*
 * Turns RTF, legacy binary Word and OpenDocument text bytes into ExtractedText, and throws once
 * the text passes DocumentTextExtractor.MaxTextCharacters. RTF goes through ConvertRtf into one
 * plain section. Word input that starts with an RTF signature is sent to the RTF reader; other
 * Word input is walked story by story with NPOI. ODT input is unzipped, its content.xml is parsed,
 * and its paragraphs are flattened into one section. Cancellation is checked between paragraphs,
 * runs and nodes, and every result carries an empty warning list.
 */
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using NPOI.HWPF;
using NPOI.HWPF.Extractor;
using Range = NPOI.HWPF.UserModel.Range;
using ReasonableRTF;

namespace GarvoVan.Infrastructure.Documents;

/// <summary>
/// Reads RTF, legacy Word and OpenDocument text into sections, enforcing the same
/// character limit as DocumentTextExtractor.
/// </summary>
internal static class AdditionalDocumentReaders
{
    /// <summary>
    /// OpenDocument office and text XML namespaces, combined with local names to match ODT
    /// elements.
    /// </summary>
    private static readonly XNamespace Office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    private static readonly XNamespace Text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";

    /// <summary>
    /// Runs once, before any reader is used, so that code-page encodings other than the few built
    /// into .NET can be resolved by library code that asks for them.
    /// </summary>
    static AdditionalDocumentReaders() =>
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public static ExtractedText ReadRtf(byte[] bytes, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The bytes must begin with the literal "{\rtf". Empty or short input fails this test and
        // throws.
        if (!bytes.AsSpan().StartsWith("{\\rtf"u8))
            throw new InvalidDataException("Invalid RTF signature");
        var result = ConvertRtf.ToText(bytes);
        token.ThrowIfCancellationRequested();
        // Any non-default converter error is treated as malformed input and throws instead of
        // returning partial text.
        if (result.Error != default)
            throw new InvalidDataException("Invalid RTF content");
        return Plain(result.Text);
    }

    public static ExtractedText ReadDoc(byte[] bytes, CancellationToken token)
    {
        // A file with the .doc type that is really RTF is handled as RTF.
        if (bytes.AsSpan().StartsWith("{\\rtf"u8)) return ReadRtf(bytes, token);
        token.ThrowIfCancellationRequested();
        using var stream = new MemoryStream(bytes, false);
        var document = new HWPFDocument(stream);
        try
        {
            var sections = new List<TextSection>();
            // One running count is shared by every story range, so the limit applies to the whole
            // document rather than to each story.
            long total = 0;
            void AddRange(Range range, string? section)
            {
                // Empty story ranges add nothing and produce no section.
                if (range.EndOffset <= range.StartOffset) return;
                var body = new StringBuilder();
                for (int p = 0; p < range.NumParagraphs; p++)
                {
                    token.ThrowIfCancellationRequested();
                    var paragraph = range.GetParagraph(p);
                    var raw = new StringBuilder();
                    for (int r = 0; r < paragraph.NumCharacterRuns; r++)
                    {
                        token.ThrowIfCancellationRequested();
                        var run = paragraph.GetCharacterRun(r);
                        // Runs marked as deleted or hidden are skipped and do not count toward the
                        // limit.
                        if (run.IsMarkedDeleted() || run.IsVanished()) continue;
                        // The count is checked before appending, so the builder never grows past
                        // the limit.
                        total += run.Text.Length;
                        CheckLength(total);
                        raw.Append(run.Text);
                    }
                    var cleaned = WordExtractor.StripFields(raw.ToString())
                        .Replace('\u0007', '\t').Replace('\u000B', ' ').TrimEnd('\r', '\n');
                    // One character is counted for each line terminator. For example, a paragraph
                    // with runs of 3 and 4 characters adds 8 to total.
                    total++; CheckLength(total);
                    body.AppendLine(cleaned);
                }
                // Stories that hold only whitespace produce no section.
                if (!string.IsNullOrWhiteSpace(body.ToString())) sections.Add(new(body.ToString(), "paragraph", Section: section));
            }
            // Sections come out in this fixed order: main text, headers, footnotes, endnotes, text
            // boxes.
            AddRange(document.GetRange(), "Основной текст");
            AddRange(document.GetHeaderStoryRange(), "Колонтитулы");
            AddRange(document.GetFootnoteRange(), "Сноски");
            AddRange(document.GetEndnoteRange(), "Концевые сноски");
            AddRange(document.GetMainTextboxRange(), "Текстовые блоки");
            return new(sections, Array.Empty<string>());
        }
        finally
        {
            // The document is closed in finally, so it is released even when the length check or
            // cancellation throws.
            document.Close();
        }
    }

    public static ExtractedText ReadOdt(byte[] bytes, CancellationToken token)
    {
        using var archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
        // Rejects more than 10000 entries, or declared uncompressed sizes summing past 64 MiB,
        // before any entry is read.
        if (archive.Entries.Count > 10000 || archive.Entries.Sum(e => e.Length) > 64L * 1024 * 1024)
            throw new DocumentExtractionException("Распакованный документ слишком большой (лимит 64 МБ). Разделите документ.");
        using var stream = (archive.GetEntry("content.xml") ?? throw new InvalidDataException("Missing ODT content")).Open();
        // Prohibiting DTDs and setting no resolver keeps entities from being expanded or fetched.
        // Parsing stops after 8,000,000 characters.
        using var xml = XmlReader.Create(stream, new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
            MaxCharactersInDocument = 8_000_000 });
        // Expects the root, then office:body, then office:text, and throws if any of them is
        // missing.
        var body = XDocument.Load(xml).Root?.Element(Office + "body")?.Element(Office + "text")
            ?? throw new InvalidDataException("Missing ODT body");
        var output = new StringBuilder();
        void AppendChecked(string value)
        {
            // Checks the combined length before appending, so output never passes the limit.
            CheckLength((long)output.Length + value.Length);
            output.Append(value);
        }
        // Tracked-change regions and annotations are excluded both as ancestors of a paragraph and
        // as inline elements.
        bool Ignored(XElement element) => element.Name == Text + "tracked-changes" || element.Name == Office + "annotation";
        // Descendants also yields nested paragraphs, so each one is visited on its own here.
        foreach (var paragraph in body.Descendants().Where(e => e.Name == Text + "p" || e.Name == Text + "h"))
        {
            token.ThrowIfCancellationRequested();
            if (paragraph.Ancestors().Any(Ignored)) continue;
            // Children are pushed in reverse so that popping yields document order. An explicit
            // stack avoids recursion on deeply nested spans.
            var stack = new Stack<XNode>(paragraph.Nodes().Reverse());
            while (stack.TryPop(out var node))
            {
                token.ThrowIfCancellationRequested();
                // Line breaks inside text nodes become spaces, so only paragraph ends produce
                // "\n".
                if (node is XText text) AppendChecked(text.Value.Replace('\r', ' ').Replace('\n', ' '));
                else if (node is XElement e && !Ignored(e))
                {
                    // Note bodies and paragraphs nested in frames or text boxes are not spliced
                    // into the sentence here, but their own paragraphs are still reached by the
                    // outer loop.
                    if (e.Name == Text + "note" || e.Name == Text + "p" || e.Name == Text + "h") continue;
                    if (e.Name == Text + "s")
                    {
                        // A missing c attribute means one space; c="3" appends three spaces. A
                        // count below 1 or above the limit throws.
                        var count = (int?)e.Attribute(Text + "c") ?? 1;
                        if (count is < 1 or > DocumentTextExtractor.MaxTextCharacters) throw new InvalidDataException("Invalid ODT whitespace count");
                        CheckLength((long)output.Length + count);
                        AppendChecked(new string(' ', count));
                    }
                    else if (e.Name == Text + "tab") AppendChecked("\t");
                    else if (e.Name == Text + "line-break") AppendChecked(" ");
                    else foreach (var child in e.Nodes().Reverse()) stack.Push(child);
                }
            }
            // Every paragraph, even an empty one, ends with a newline.
            AppendChecked("\n");
        }
        return new(new[] { new TextSection(output.ToString(), "paragraph", Section: "Основной текст") }, Array.Empty<string>());
    }

    private static ExtractedText Plain(string text)
    {
        // The length is checked before normalizing. "\r\n" is replaced first so that it becomes
        // one "\n" rather than two, and the section keeps the default "line" location kind.
        CheckLength(text.Length);
        return new(new[] { new TextSection(text.Replace("\r\n", "\n").Replace('\r', '\n')) }, Array.Empty<string>());
    }

    private static void CheckLength(long length)
    {
        // Exactly MaxTextCharacters is allowed; one more throws.
        if (length > DocumentTextExtractor.MaxTextCharacters)
            throw new DocumentExtractionException("Извлечённый текст превышает 2 млн символов. Разделите документ.");
    }
}
