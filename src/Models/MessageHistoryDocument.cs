/*
 * Root object of the stored history file: a format version, "1" by default, and the entries.
 */
using System.Collections.Generic;

namespace HL7MllpTool.Models
{
    public class MessageHistoryDocument
    {
        public string FormatVersion { get; set; } = "1";

        public List<MessageHistoryEntry> Entries { get; set; } = new();
    }
}
