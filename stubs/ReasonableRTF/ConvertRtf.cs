// A stand-in for the ReasonableRTF library, written from its callers and the RTF format
// description: RtfPipe parses the RTF into HTML, which is turned here into plain text.
using System.Net;
using System.Text.RegularExpressions;

namespace ReasonableRTF;

public enum RtfError { None, InvalidRtf }

public readonly record struct RtfResult(string Text, RtfError Error);

public static class ConvertRtf
{
    /// <summary>
    /// Converts RTF bytes to plain text, one line per paragraph, with entities decoded. Malformed
    /// RTF gives an InvalidRtf result instead of an exception.
    /// </summary>
    public static RtfResult ToText(byte[] bytes)
    {
        string html;
        try
        {
            if (!Balanced(bytes)) return new("", RtfError.InvalidRtf);
            html = RtfPipe.Rtf.ToHtml(new MemoryStream(bytes, false));
        }
        catch (Exception)
        {
            return new("", RtfError.InvalidRtf);
        }
        // A break that only ends a paragraph (RtfPipe fills empty paragraphs with one) is dropped;
        // other breaks and paragraph ends become line breaks, table cells tabs, other tags go.
        var text = Regex.Replace(html, @"<br\s*/?>(?=(</\w+>)*</p>)", "", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"<br\s*/?>|</(p|li|h\d|tr)>", "\n", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"</t[dh]>", "\t", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, "<[^>]*>", "");
        return new(WebUtility.HtmlDecode(text).Replace('\u00A0', ' '), RtfError.None);
    }

    /// <summary>
    /// Every group opened must be closed, ignoring escaped braces, so a truncated file is
    /// malformed; RtfPipe itself rejects extra closing braces and text after the last one.
    /// </summary>
    private static bool Balanced(byte[] bytes)
    {
        var depth = 0;
        for (var i = 0; i < bytes.Length; i++)
        {
            if (bytes[i] == '\\') i++;
            else if (bytes[i] == '{') depth++;
            else if (bytes[i] == '}') depth--;
        }
        return depth == 0;
    }
}
