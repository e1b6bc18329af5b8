// PLACEHOLDER: to be replaced by the ReasonableRTF stand-in.
namespace ReasonableRTF;

public enum RtfError { None, InvalidRtf }

public readonly record struct RtfResult(string Text, RtfError Error);

public static class ConvertRtf
{
    public static RtfResult ToText(byte[] bytes) => throw new NotImplementedException();
}
