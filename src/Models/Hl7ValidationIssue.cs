/*
 * One validation finding, with its severity, category, address, message text and the segment span
 * it refers to.
 */
namespace HL7MllpTool.Models
{
    public sealed class Hl7ValidationIssue
    {
        public Hl7IssueSeverity Severity { get; set; }

        /// <summary>
        /// Error maps to "Fehler" and Warning to "Warnung"; Info and any other value show "Info".
        /// </summary>
        public string SeverityText => Severity switch
        {
            Hl7IssueSeverity.Warning => "Warnung",
            Hl7IssueSeverity.Error => "Fehler",
            _ => "Info"
        };

        public string Category { get; set; } = "Syntax";

        public string Address { get; set; } = string.Empty;

        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// The default -1 points at no segment, since segment indexes are zero-based.
        /// </summary>
        public int SegmentIndex { get; set; } = -1;

        public int StartInSegment { get; set; }

        public int Length { get; set; }
    }
}
