using System.Collections.Generic;

namespace HL7MllpTool.Models
{
    /// <summary>
    /// A parsed segment of an HL7 message with all of its fields.
    /// </summary>
    public sealed class Hl7Segment
    {
        /// <summary>
        /// Zero-based index of the segment within the message.
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// The segment name (e.g. "OBX").
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Human-readable description of the segment.
        /// </summary>
        public string DisplayName { get; set; } = string.Empty;

        /// <summary>
        /// 1-based occurrence number of this segment name within the message.
        /// </summary>
        public int Occurrence { get; set; }

        /// <summary>
        /// Indicates whether the message contains more than one occurrence of this segment name.
        /// </summary>
        public bool HasMultipleOccurrences { get; set; }

        /// <summary>
        /// Adds the occurrence only when the name repeats, e.g. "OBX[2]", but a lone "PID" stays
        /// "PID".
        /// </summary>
        public string DisplayAddress =>
            HasMultipleOccurrences ? $"{Name}[{Occurrence}]" : Name;

        /// <summary>
        /// Absolute character offset of the segment within the full message.
        /// </summary>
        public int StartIndex { get; set; }

        /// <summary>
        /// Raw segment text.
        /// </summary>
        public string RawText { get; set; } = string.Empty;

        /// <summary>
        /// The fields of the segment.
        /// </summary>
        public IList<Hl7Field> Fields { get; } = new List<Hl7Field>();

        /// <summary>
        /// Used as the list text, e.g. "OBX[2] — Observation".
        /// </summary>
        public override string ToString() => $"{DisplayAddress} — {DisplayName}";
    }
}
