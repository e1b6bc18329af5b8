/*
 * Checks that LocalDocumentIndex indexes txt, md, rtf, doc, docx, odt and pdf files and that a
 * search word finds exactly the one file holding it. A file that cannot be read is reported in
 * Issues, and the documents already indexed stay. The RTF, ODT and DOC readers are also called
 * directly through AdditionalDocumentReaders to pin how they split text into lines and sections.
 * The docx and pdf inputs are built in memory with the Open XML SDK and PdfPig, and the ODT as a
 * zip holding content.xml alone.
 */
using System.IO.Compression;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using GarvoVan.Infrastructure.Documents;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace GarvoVan.Tests;

/// <summary>
/// Indexing of every supported format. Fixtures/legacy-word.doc was saved by LibreOffice as Word 97:
/// main text "ворсинка", footnote "кувшинка", a deleted tracked change "перепёлка", hidden text
/// "невидимка" and a HYPERLINK field whose result is "якорь".
/// </summary>
public class DocumentFormatsTests
{
    private static readonly byte[] LegacyWord = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Fixtures", "legacy-word.doc"));

    /// <summary>
    /// The text is given only as escapes under a declared code page and as Unicode escapes, each
    /// followed by a "?" fallback character. The "&amp;amp;" is plain RTF text and must come
    /// through literally.
    /// </summary>
    private static readonly byte[] CyrillicRtf = Encoding.ASCII.GetBytes(
        @"{\rtf1\ansi\ansicpg1251{\fonttbl{\f0 Arial;}}\pard\'cf\'f0\'e8\'e2\'e5\'f2 &amp;\par\pard \u1071?\u1073?\u1083?\u1086?\u1082?\u1086?\par}");

    /// <summary>
    /// Wraps an XML fragment in content.xml with the office, text and draw namespaces; no mimetype
    /// or manifest entry is written.
    /// </summary>
    private static byte[] Odt(string text)
    {
        using var odt = new MemoryStream();
        using (var zip = new ZipArchive(odt, ZipArchiveMode.Create))
        using (var content = new StreamWriter(zip.CreateEntry("content.xml").Open()))
            content.Write("<office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" " +
                "xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\" xmlns:draw=\"urn:oasis:names:tc:opendocument:xmlns:drawing:1.0\">" +
                "<office:body><office:text>" + text + "</office:text></office:body></office:document-content>");
        // ToArray runs only after the archive is disposed, because the zip's central directory is
        // written on disposal.
        return odt.ToArray();
    }

    [Fact]
    public async Task EveryFormatIsIndexedAndSearchableAndBrokenFilesBecomeIssues()
    {
        var root = Directory.CreateTempSubdirectory("garvovan-formats-").FullName;
        var folder = Directory.CreateDirectory(Path.Combine(root, "documents")).FullName;
        void Write(string name, byte[] bytes) => File.WriteAllBytes(Path.Combine(folder, name), bytes);
        Write("a.txt", Encoding.UTF8.GetBytes("plain apricot"));
        Write("b.md", Encoding.UTF8.GetBytes("# Notes\nmarkdown blueberry"));
        Write("c.rtf", CyrillicRtf);
        Write("d.doc", LegacyWord);
        using (var docx = new MemoryStream())
        {
            // The package is disposed before ToArray below, so its parts are flushed into the
            // stream first.
            using (var word = WordprocessingDocument.Create(docx, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
                word.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text("openxml cherry")))));
            Write("e.docx", docx.ToArray());
        }
        Write("f.odt", Odt("<text:p>opendocument damson</text:p>"));
        var pdf = new PdfDocumentBuilder();
        pdf.AddPage(595, 842).AddText("textlayer elderberry", 12, new PdfPoint(50, 700), pdf.AddStandard14Font(Standard14Font.Helvetica));
        Write("g.pdf", pdf.Build());
        var index = new LocalDocumentIndex(folder, new OcrOptions(), Path.Combine(root, "cache.db"), null);

        var status = await index.Refresh();

        Assert.Empty(status.Issues);
        Assert.Equal(["a.txt", "b.md", "c.rtf", "d.doc", "e.docx", "f.odt", "g.pdf"], status.Documents.Select(d => d.FileName));
        // Each word must match exactly one document, and the footnote word of d.doc is found just
        // as its main text is.
        foreach (var (word, file) in new[] { ("apricot", "a.txt"), ("blueberry", "b.md"), ("яблоко", "c.rtf"), ("ворсинка", "d.doc"),
            ("кувшинка", "d.doc"), ("cherry", "e.docx"), ("damson", "f.odt"), ("elderberry", "g.pdf") })
            Assert.Equal(file, Assert.Single(await index.Search(word)).FileName);
        // The deleted tracked change and the hidden text of the .doc fixture must not be indexed.
        Assert.Empty(await index.Search("перепёлка"));
        Assert.Empty(await index.Search("невидимка"));

        // Two broken files join the good set. The second refresh keeps all seven documents and
        // reports each bad file as an issue whose reason names its format.
        Write("broken.doc", Encoding.ASCII.GetBytes("not a word document"));
        // The RTF breaks off inside unclosed groups, and the reader refuses it instead of indexing
        // part of it.
        Write("broken.rtf", Encoding.ASCII.GetBytes(@"{\rtf1\ansi\pard cut {\b short"));
        status = await index.Refresh();

        Assert.Equal(7, status.Documents.Count);
        Assert.Collection(status.Issues.OrderBy(i => i.FileName),
            doc => Assert.StartsWith("Не удалось прочитать DOC", doc.Reason),
            rtf => Assert.StartsWith("Не удалось прочитать RTF", rtf.Reason));
    }

    [Fact]
    public void RtfCyrillicBecomesOneLinePerParagraph()
    {
        var text = Assert.Single(AdditionalDocumentReaders.ReadRtf(CyrillicRtf, default).Sections).Text;

        // Every paragraph ends with "\n", including the last one.
        Assert.Equal("Привет &amp;\nЯблоко\n", text);
    }

    [Fact]
    public void OdtParagraphInATextBoxIsReadOnceAsItsOwnLine()
    {
        var odt = Odt("<text:p>outer <draw:frame><draw:text-box><text:p>inner</text:p></draw:text-box></draw:frame>end</text:p>");

        // The text box's paragraph is lifted out of its frame: the outer paragraph reads "outer
        // end" and the inner one follows once as its own line.
        Assert.Equal("outer end\ninner\n", Assert.Single(AdditionalDocumentReaders.ReadOdt(odt, default).Sections).Text);
    }

    [Fact]
    public void DocKeepsFootnotesApartAndFieldResultsWithoutTheirCodes()
    {
        // DOC output is split into named sections, and the main text and the footnotes are each
        // looked up by section name.
        var sections = AdditionalDocumentReaders.ReadDoc(LegacyWord, default).Sections;

        var main = Assert.Single(sections, s => s.Section == "Основной текст").Text;
        Assert.Contains("ворсинка", main);
        Assert.Contains("якорь", main);
        // Only the field's result is kept; the field code word must not reach the main text.
        Assert.DoesNotContain("HYPERLINK", main);
        Assert.Contains("кувшинка", Assert.Single(sections, s => s.Section == "Сноски").Text);
    }
}
