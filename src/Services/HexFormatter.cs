using System.Text;

namespace HL7MllpTool.Services;

public static class HexFormatter
{
    /// <summary>
    /// Formatiert die tatsächlich über MLLP gesendeten bzw. empfangenen Bytes wie bei Hercules:
    /// Offset, 16 Hexadezimalbytes in Gruppen zu je acht Bytes, anschließend ASCII ohne Trenner.
    /// </summary>
    public static string FormatMllpFrame(string hl7Message, Encoding encoding)
    {
        if (string.IsNullOrWhiteSpace(hl7Message))
            return string.Empty;

        return Format(MllpProtocol.Frame(hl7Message, encoding));
    }

    public static string Format(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0)
            return string.Empty;

        var builder = new StringBuilder();
        // Each line covers 16 bytes; for 20 bytes there are lines at offsets 00000000 and
        // 00000010, and the second one shows 4 bytes.
        for (var offset = 0; offset < bytes.Length; offset += 16)
        {
            builder.Append(offset.ToString("X8"));
            builder.Append("  ");

            var count = Math.Min(16, bytes.Length - offset);
            // The hex column is always padded to 16 slots so that the ASCII column lines up on a
            // short last line.
            for (var index = 0; index < 16; index++)
            {
                if (index < count)
                    builder.Append(bytes[offset + index].ToString("X2"));
                else
                    builder.Append("  ");

                // Genau auf der Achtergrenze werden zwei Leerzeichen ausgegeben.
                builder.Append(index == 7 ? "  " : " ");
            }

            builder.Append(" |");
            for (var index = 0; index < count; index++)
            {
                var value = bytes[offset + index];
                // Only printable ASCII 32..126 is shown; control bytes such as the frame bytes and
                // CR appear as '.'.
                builder.Append(value is >= 32 and <= 126 ? (char)value : '.');
            }
            builder.Append('|');
            builder.AppendLine();
        }

        return builder.ToString();
    }
}
