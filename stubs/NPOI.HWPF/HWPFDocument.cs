// PLACEHOLDER: to be replaced by the HWPF stand-in.
using Range = NPOI.HWPF.UserModel.Range;

namespace NPOI.HWPF
{
    public class HWPFDocument
    {
        public HWPFDocument(Stream stream) => throw new NotImplementedException();
        public Range GetRange() => throw new NotImplementedException();
        public Range GetHeaderStoryRange() => throw new NotImplementedException();
        public Range GetFootnoteRange() => throw new NotImplementedException();
        public Range GetEndnoteRange() => throw new NotImplementedException();
        public Range GetMainTextboxRange() => throw new NotImplementedException();
        public void Close() { }
    }
}

namespace NPOI.HWPF.UserModel
{
    public class Range
    {
        public int StartOffset => 0;
        public int EndOffset => 0;
        public int NumParagraphs => 0;
        public Paragraph GetParagraph(int index) => throw new NotImplementedException();
    }

    public class Paragraph
    {
        public int NumCharacterRuns => 0;
        public CharacterRun GetCharacterRun(int index) => throw new NotImplementedException();
    }

    public class CharacterRun
    {
        public string Text => "";
        public bool IsMarkedDeleted() => false;
        public bool IsVanished() => false;
    }
}

namespace NPOI.HWPF.Extractor
{
    public class WordExtractor
    {
        public static string StripFields(string text) => text;
    }
}
