/*
 * Removes transport framing and unifies line endings so HL7 text can be split on CR.
 * ParseMessageInfo uses this to read summary values from the first MSH segment and throws
 * FormatException when there is none or it is too short. It splits the whole segment on MSH-1, so
 * array index n holds MSH-(n+1).
 */
using HL7MllpTool.Models;

namespace HL7MllpTool.Services;

public static class Hl7Parser
{
    /// <summary>
    /// Removes leading BOMs, one leading 0x0B start byte, and a trailing 0x1C or 0x1C+CR end
    /// marker. It then turns every line ending into CR, trims CR and LF at both ends and appends
    /// exactly one CR. Null yields an empty string without a CR.
    /// </summary>
    public static string Normalize(string message)
    {
        if (message is null) return string.Empty;
        string normalized = message.TrimStart('\uFEFF');
        if (normalized.Length > 0 && normalized[0] == '\u000B') normalized = normalized[1..];
        if (normalized.EndsWith("\u001C\r", StringComparison.Ordinal))
            normalized = normalized[..^2];
        else if (normalized.EndsWith("\u001C", StringComparison.Ordinal))
            normalized = normalized[..^1];

        // The three steps keep CRLF from becoming two separators: "A\r\nB\rC\n" becomes
        // "A\nB\rC\n", then "A\nB\nC\n", then "A\rB\rC\r".
        normalized = normalized.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r");
        normalized = normalized.Trim('\r', '\n');
        return normalized + "\r";
    }

    public static Hl7MessageInfo ParseMessageInfo(string message)
    {
        string normalized = Normalize(message);
        // Takes the first line that starts with MSH, even if other lines come before it.
        string firstSegment = normalized.Split('\r', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(s => s.StartsWith("MSH", StringComparison.Ordinal)) ?? string.Empty;
        if (string.IsNullOrEmpty(firstSegment) || firstSegment.Length < 4)
            throw new FormatException("Die HL7-Nachricht enthält kein gültiges MSH-Segment.");

        char fieldSeparator = firstSegment[3];
        // fields[0] is "MSH", fields[1] is MSH-2 and fields[8] is MSH-9.
        string[] fields = firstSegment.Split(fieldSeparator);

        // At least ten entries are required, which means the segment must reach MSH-10.
        if (fields.Length < 10)
            throw new FormatException("Das MSH-Segment enthält zu wenige Felder.");

        string encoding = GetField(fields, 1, @"^~\&");
        char componentSeparator = encoding.Length > 0 ? encoding[0] : '^';
        string[] typeParts = GetField(fields, 8).Split(componentSeparator);

        return new Hl7MessageInfo
        {
            FieldSeparator = fieldSeparator.ToString(),
            EncodingCharacters = encoding,
            SendingApplication = GetField(fields, 2),
            SendingFacility = GetField(fields, 3),
            ReceivingApplication = GetField(fields, 4),
            ReceivingFacility = GetField(fields, 5),
            MessageTimestamp = GetField(fields, 6),
            MessageType = typeParts.Length > 0 ? typeParts[0] : string.Empty,
            TriggerEvent = typeParts.Length > 1 ? typeParts[1] : string.Empty,
            MessageControlId = GetField(fields, 9),
            ProcessingId = GetField(fields, 10, "P"),
            Version = GetField(fields, 11, "2.5")
        };
    }

    /// <summary>
    /// An index outside the array or an empty field returns the default, which is how the fallbacks
    /// above apply.
    /// </summary>
    private static string GetField(string[] fields, int index, string defaultValue = "")
    {
        if (index < 0 || index >= fields.Length || string.IsNullOrEmpty(fields[index])) return defaultValue;
        return fields[index];
    }
}
