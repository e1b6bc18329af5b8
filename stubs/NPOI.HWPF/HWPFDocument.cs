// A stand-in for NPOI's HWPF (Word 97-2003 binary documents), written from its callers and the
// Word binary file format description: the OLE2 container is opened with NPOI's POIFS, then the
// FIB, the piece table and the character property pages are read.
using System.Buffers.Binary;
using System.Text;
using NPOI.HWPF.UserModel;
using NPOI.POIFS.FileSystem;
using Range = NPOI.HWPF.UserModel.Range;

namespace NPOI.HWPF
{
    /// <summary>Reads a whole Word binary document into its text and character properties.</summary>
    public class HWPFDocument
    {
        /// <summary>Bytes 0x80-0x9F of 8-bit pieces; every other byte is the same code point.</summary>
        private const string Compressed80 =
            "\u0080\u0081\u201A\u0192\u201E\u2026\u2020\u2021\u02C6\u2030\u0160\u2039\u0152\u008D\u008E\u008F" +
            "\u0090\u2018\u2019\u201C\u201D\u2022\u2013\u2014\u02DC\u2122\u0161\u203A\u0153\u009D\u009E\u0178";
        private const int Deleted = 1, Vanished = 2;

        private readonly string _text;
        // Per character position: the index of its CHPX run (-1 for none) and that run's flags.
        private readonly int[] _run;
        private readonly int[] _flags;
        // Character counts of the stories, in file order: main, footnote, header, annotation,
        // endnote, textbox, header textbox.
        private readonly int[] _stories = new int[7];

        public HWPFDocument(Stream stream)
        {
            var fs = new POIFSFileSystem(stream);
            var word = ReadEntry(fs, "WordDocument");
            // wIdent must be 0xA5EC; Word 6 and 95 files (nFib below 0xC0) have another layout,
            // and an encrypted file has no readable text.
            if (BinaryPrimitives.ReadUInt16LittleEndian(word) != 0xA5EC || BinaryPrimitives.ReadUInt16LittleEndian(word.AsSpan(2)) < 0xC0)
                throw new InvalidDataException("Not a Word 97-2003 document");
            var flags = BinaryPrimitives.ReadUInt16LittleEndian(word.AsSpan(0x0A));
            if ((flags & 0x0100) != 0) throw new InvalidDataException("Encrypted document");
            var table = ReadEntry(fs, (flags & 0x0200) != 0 ? "1Table" : "0Table");
            fs.Close();

            // FibBase is 32 bytes, then csw and FibRgW, cslw and FibRgLw, cbRgFcLcb and the fc/lcb pairs.
            var lw = 34 + 2 * BinaryPrimitives.ReadUInt16LittleEndian(word.AsSpan(32));
            var fcLcb = lw + 2 + 4 * BinaryPrimitives.ReadUInt16LittleEndian(word.AsSpan(lw)) + 2;
            int Long(int index) => BinaryPrimitives.ReadInt32LittleEndian(word.AsSpan(lw + 2 + 4 * index));
            int Pair(int index) => BinaryPrimitives.ReadInt32LittleEndian(word.AsSpan(fcLcb + 4 * index));
            // ccpText, ccpFtn, ccpHdd, then ccpAtn, ccpEdn, ccpTxbx, ccpHdrTxbx after the unused ccpMcr.
            var counts = new[] { 3, 4, 5, 7, 8, 9, 10 };
            for (var i = 0; i < 7; i++) _stories[i] = Long(counts[i]);

            var (text, fcs) = ReadPieces(word, table, Pair(66), Pair(67));
            _text = text;
            var runs = ReadChpxRuns(word, table, Pair(24), Pair(25));
            var starts = runs.Select(r => r.Start).ToArray();
            _run = new int[fcs.Length];
            for (var cp = 0; cp < fcs.Length; cp++)
            {
                // Runs are in offset order, so the last one starting at or before fc holds it.
                var at = Array.BinarySearch(starts, fcs[cp]);
                if (at < 0) at = ~at - 1;
                _run[cp] = at >= 0 && fcs[cp] < runs[at].End ? at : -1;
            }
            _flags = runs.Select(r => r.Flags).ToArray();
        }

        public Range GetRange() => Story(0);
        public Range GetHeaderStoryRange() => Story(2);
        public Range GetFootnoteRange() => Story(1);
        public Range GetEndnoteRange() => Story(4);
        public Range GetMainTextboxRange() => Story(5);

        /// <summary>Everything is read by the constructor, so there is nothing left to close.</summary>
        public void Close() { }

        /// <summary>
        /// The story's range starts after all earlier stories; a story the file lacks is empty.
        /// Paragraphs end after each \r, runs where the CHPX run changes.
        /// </summary>
        private Range Story(int index)
        {
            var start = Math.Min(_stories.Take(index).Sum(), _text.Length);
            var end = Math.Min(start + _stories[index], _text.Length);
            var paragraphs = new List<Paragraph>();
            var runs = new List<CharacterRun>();
            var from = start;
            for (var cp = start; cp < end; cp++)
            {
                var last = cp + 1 == end || _text[cp] == '\r';
                if (!last && _run[cp + 1] == _run[cp]) continue;
                var flags = _run[cp] < 0 ? 0 : _flags[_run[cp]];
                runs.Add(new CharacterRun(_text[from..(cp + 1)], (flags & Deleted) != 0, (flags & Vanished) != 0));
                from = cp + 1;
                if (!last) continue;
                paragraphs.Add(new Paragraph(runs));
                runs = new List<CharacterRun>();
            }
            return new Range(start, end, paragraphs);
        }

        private static byte[] ReadEntry(POIFSFileSystem fs, string name)
        {
            using var input = fs.CreateDocumentInputStream(name);
            var bytes = new byte[input.Available()];
            input.ReadFully(bytes);
            return bytes;
        }

        /// <summary>
        /// Reads the text from the CLX's piece table, skipping its Prc entries, and gives each
        /// character's offset in the WordDocument stream.
        /// </summary>
        private static (string Text, int[] Fcs) ReadPieces(byte[] word, byte[] table, int fcClx, int lcbClx)
        {
            var clx = table.AsSpan(fcClx, lcbClx);
            while (clx[0] == 0x01) clx = clx[(3 + BinaryPrimitives.ReadInt16LittleEndian(clx[1..]))..];
            if (clx[0] != 0x02) throw new InvalidDataException("No piece table");
            var plc = clx.Slice(5, BinaryPrimitives.ReadInt32LittleEndian(clx[1..]));
            var count = (plc.Length - 4) / 12;
            var text = new StringBuilder();
            var fcs = new List<int>();
            for (var i = 0; i < count; i++)
            {
                var cp = BinaryPrimitives.ReadInt32LittleEndian(plc[(4 * i)..]);
                var length = BinaryPrimitives.ReadInt32LittleEndian(plc[(4 * i + 4)..]) - cp;
                var fc = BinaryPrimitives.ReadInt32LittleEndian(plc[(4 * (count + 1) + 8 * i + 2)..]);
                // An 8-bit piece sits at half its fc with the compressed bit cleared; a UTF-16 one
                // at its fc.
                if ((fc & 0x40000000) != 0)
                {
                    var offset = (fc & ~0x40000000) / 2;
                    foreach (var b in word.AsSpan(offset, length))
                        text.Append(b is >= 0x80 and <= 0x9F ? Compressed80[b - 0x80] : (char)b);
                    for (var c = 0; c < length; c++) fcs.Add(offset + c);
                }
                else
                {
                    text.Append(Encoding.Unicode.GetString(word, fc, 2 * length));
                    for (var c = 0; c < length; c++) fcs.Add(fc + 2 * c);
                }
            }
            return (text.ToString(), fcs.ToArray());
        }

        /// <summary>
        /// Reads the character runs of every CHPX FKP page named in PlcBteChpx, in stream offset
        /// order, each with the deleted-revision and hidden flags of its grpprl.
        /// </summary>
        private static List<(int Start, int End, int Flags)> ReadChpxRuns(byte[] word, byte[] table, int fc, int lcb)
        {
            var runs = new List<(int, int, int)>();
            var pages = (lcb - 4) / 8;
            for (var p = 0; p < pages; p++)
            {
                var pn = BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(fc + 4 * (pages + 1) + 4 * p)) & 0x3FFFFF;
                var page = word.AsSpan(pn * 512, 512);
                var crun = page[511];
                for (var r = 0; r < crun; r++)
                {
                    var offset = 2 * page[4 * (crun + 1) + r];
                    var flags = offset == 0 ? 0 : SprmFlags(page.Slice(offset + 1, page[offset]));
                    runs.Add((BinaryPrimitives.ReadInt32LittleEndian(page[(4 * r)..]),
                        BinaryPrimitives.ReadInt32LittleEndian(page[(4 * r + 4)..]), flags));
                }
            }
            return runs;
        }

        /// <summary>
        /// sprmCFRMarkDel (0x0800) and sprmCFVanish (0x083C) are toggles: 1 or 0x81 turn them on,
        /// 0 or 0x80 off. Operand sizes follow spra in the sprm's top three bits.
        /// </summary>
        private static int SprmFlags(ReadOnlySpan<byte> grpprl)
        {
            var flags = 0;
            for (var i = 0; i + 2 < grpprl.Length;)
            {
                var sprm = BinaryPrimitives.ReadUInt16LittleEndian(grpprl[i..]);
                i += 2;
                var on = (grpprl[i] & 1) != 0;
                if (sprm == 0x0800) flags = on ? flags | Deleted : flags & ~Deleted;
                if (sprm == 0x083C) flags = on ? flags | Vanished : flags & ~Vanished;
                i += (sprm >> 13) switch { 0 or 1 => 1, 2 or 4 or 5 => 2, 3 => 4, 7 => 3, _ => 1 + grpprl[i] };
            }
            return flags;
        }
    }
}

namespace NPOI.HWPF.UserModel
{
    /// <summary>A span of character positions of one story, split into paragraphs.</summary>
    public class Range
    {
        private readonly List<Paragraph> _paragraphs;

        internal Range(int start, int end, List<Paragraph> paragraphs)
        {
            StartOffset = start;
            EndOffset = end;
            _paragraphs = paragraphs;
        }

        public int StartOffset { get; }
        public int EndOffset { get; }
        public int NumParagraphs => _paragraphs.Count;
        public Paragraph GetParagraph(int index) => _paragraphs[index];
    }

    /// <summary>A paragraph's runs; the last one ends with the \r paragraph mark.</summary>
    public class Paragraph
    {
        private readonly List<CharacterRun> _runs;

        internal Paragraph(List<CharacterRun> runs) => _runs = runs;

        public int NumCharacterRuns => _runs.Count;
        public CharacterRun GetCharacterRun(int index) => _runs[index];
    }

    /// <summary>Text of one formatting run with its deleted-revision and hidden marks.</summary>
    public class CharacterRun
    {
        private readonly bool _deleted, _vanished;

        internal CharacterRun(string text, bool deleted, bool vanished)
        {
            Text = text;
            _deleted = deleted;
            _vanished = vanished;
        }

        public string Text { get; }
        public bool IsMarkedDeleted() => _deleted;
        public bool IsVanished() => _vanished;
    }
}

namespace NPOI.HWPF.Extractor
{
    public class WordExtractor
    {
        /// <summary>
        /// Keeps each field's result and drops its code: \x13 code \x14 result \x15, nested fields
        /// too. A field without \x14 is dropped up to its \x15.
        /// </summary>
        public static string StripFields(string text)
        {
            var output = new StringBuilder();
            // One entry per open field: true while its code part is being read.
            var open = new Stack<bool>();
            foreach (var c in text)
            {
                if (c == '\u0013') open.Push(true);
                else if (c == '\u0014') { if (open.Count > 0) { open.Pop(); open.Push(false); } }
                else if (c == '\u0015') open.TryPop(out _);
                else if (!open.Contains(true)) output.Append(c);
            }
            return output.ToString();
        }
    }
}
