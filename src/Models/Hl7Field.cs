using System.Collections.Generic;

namespace HL7MllpTool.Models
{
    /// <summary>
    /// One field of a segment with its repetitions and its position within the segment text.
    /// </summary>
    public sealed class Hl7Field
    {
        public Hl7Segment Segment { get; set; } = null!;

        public int Number { get; set; }

        /// <summary>
        /// Name and data type come from the definitions and may be overwritten by a profile.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        public string DataType { get; set; } = string.Empty;

        public string Value { get; set; } = string.Empty;

        /// <summary>
        /// Character offset relative to the segment start, not the whole message.
        /// </summary>
        public int StartInSegment { get; set; }

        public int Length { get; set; }

        /// <summary>
        /// True for MSH-1, which is the separator itself rather than delimited text.
        /// </summary>
        public bool IsSynthetic { get; set; }

        public IList<Hl7Repetition> Repetitions { get; } = new List<Hl7Repetition>();

        /// <summary>
        /// For example "PID-5" or "OBX[2]-5".
        /// </summary>
        public string DisplayAddress => $"{Segment?.DisplayAddress}-{Number}";
    }
}
