/*
 * One search hit: a display address and name, the matched value, and its segment and character
 * span, with the field and optional component it came from.
 */
namespace HL7MllpTool.Models
{
    public sealed class Hl7SearchResult
    {
        public string Address { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Value { get; set; } = string.Empty;

        public int SegmentIndex { get; set; }

        public int StartInSegment { get; set; }

        public int Length { get; set; }

        public Hl7Field? Field { get; set; }

        public Hl7Component? Component { get; set; }
    }
}
