namespace HL7MllpTool.Models
{
    /// <summary>
    /// One component of a field repetition.
    /// </summary>
    public sealed class Hl7Component
    {
        public Hl7Repetition Repetition { get; set; } = null!;

        /// <summary>
        /// 1-based position within the repetition.
        /// </summary>
        public int Index { get; set; }

        public string Name { get; set; } = string.Empty;

        public string Value { get; set; } = string.Empty;

        /// <summary>
        /// Character offset relative to the segment start, not the whole message.
        /// </summary>
        public int StartInSegment { get; set; }

        public int Length { get; set; }

        public Hl7Field Field => Repetition.Field!;

        /// <summary>
        /// For example "PID-5.1".
        /// </summary>
        public string DisplayAddress => $"{Field.DisplayAddress}.{Index}";
    }
}
