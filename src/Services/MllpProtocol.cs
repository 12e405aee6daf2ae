using System.Text;

namespace HL7MllpTool.Services;

/// <summary>
/// MLLP envelope: 0x0B, the message with one CR after each segment, 0x1C, 0x0D.
/// </summary>
public static class MllpProtocol
{
    private const byte StartBlock = 0x0B;
    private const byte EndBlock = 0x1C;
    private const byte CarriageReturn = 0x0D;

    /// <summary>
    /// The bytes that go on the wire for one message in the given encoding.
    /// </summary>
    public static byte[] Frame(string message, Encoding encoding)
    {
        byte[] payload = encoding.GetBytes(Hl7Parser.Normalize(message));
        var frame = new byte[payload.Length + 3];
        frame[0] = StartBlock;
        Buffer.BlockCopy(payload, 0, frame, 1, payload.Length);
        frame[^2] = EndBlock;
        frame[^1] = CarriageReturn;
        return frame;
    }

    /// <summary>
    /// The same frame as readable text, one segment a line, e.g. "&lt;VT&gt;MSH|...&lt;CR&gt;" and a last line
    /// "&lt;FS&gt;&lt;CR&gt;".
    /// </summary>
    public static string ToVisibleFrame(string message)
    {
        var builder = new StringBuilder("<VT>");
        foreach (string segment in Hl7Parser.Normalize(message).TrimEnd('\r').Split('\r'))
        {
            builder.Append(segment).Append("<CR>").Append(Environment.NewLine);
        }

        return builder.Append("<FS><CR>").ToString();
    }
}
