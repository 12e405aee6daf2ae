/*
 * One segment's allowed occurrence range in a validation profile.
 */
namespace HL7MllpTool.Models
{
    public sealed class Hl7SegmentRule
    {
        public string SegmentName { get; set; } = string.Empty;

        public string DisplayName { get; set; } = string.Empty;

        public int MinOccurs { get; set; }

        public int MaxOccurs { get; set; } = -1;

        /// <summary>
        /// A negative MaxOccurs means unbounded. With the defaults this gives "0..*"; MinOccurs 1
        /// and MaxOccurs 1 gives "1..1".
        /// </summary>
        public string Cardinality => $"{MinOccurs}..{(MaxOccurs < 0 ? "*" : MaxOccurs.ToString())}";

        /// <summary>
        /// Returns a new instance with all four properties copied, so editing the copy leaves the
        /// source unchanged.
        /// </summary>
        public Hl7SegmentRule Clone() => new()
        {
            SegmentName = SegmentName,
            DisplayName = DisplayName,
            MinOccurs = MinOccurs,
            MaxOccurs = MaxOccurs
        };
    }
}
