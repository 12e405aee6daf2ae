/*
 * Saves a list of history entries to an XML file and reads it back, with MessageHistoryDocument as
 * the single root that XmlSerializer writes and reads.
 */
using System.Xml.Serialization;
using HL7MllpTool.Models;

namespace HL7MllpTool.Services;

public class HistoryService
{
    public void Export(string fileName, IEnumerable<MessageHistoryEntry> entries)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            throw new ArgumentException("Ein Dateiname ist erforderlich.", nameof(fileName));

        // A null entries argument is exported as an empty list rather than failing.
        var document = new MessageHistoryDocument { Entries = entries == null ? new List<MessageHistoryEntry>() : entries.ToList() };
        var serializer = new XmlSerializer(typeof(MessageHistoryDocument));
        // File.Create overwrites an existing file of the same name.
        using var stream = File.Create(fileName);
        serializer.Serialize(stream, document);
    }

    public IList<MessageHistoryEntry> Import(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            throw new ArgumentException("Ein Dateiname ist erforderlich.", nameof(fileName));

        var serializer = new XmlSerializer(typeof(MessageHistoryDocument));
        using var stream = File.OpenRead(fileName);
        // If the root is of another type, the 'as' cast yields null.
        var document = serializer.Deserialize(stream) as MessageHistoryDocument;
        // A null document or a null Entries property comes back as an empty list, so callers don't
        // need a null check.
        return document?.Entries ?? new List<MessageHistoryEntry>();
    }
}
