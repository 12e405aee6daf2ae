using System.Collections.Generic;
using System.Linq;

namespace HL7MllpTool.Models
{
    /// <summary>
    /// A parsed HL7 message: its segments, the separators from MSH-1 and MSH-2 and the syntax
    /// issues found while parsing.
    /// </summary>
    public sealed class Hl7Document
    {
        public IList<Hl7Segment> Segments { get; } = new List<Hl7Segment>();

        public IList<Hl7ValidationIssue> Issues { get; } = new List<Hl7ValidationIssue>();

        /// <summary>
        /// HL7 defaults; the parser overwrites them from MSH-1 and MSH-2.
        /// </summary>
        public char FieldSeparator { get; set; } = '|';

        public char ComponentSeparator { get; set; } = '^';

        public char RepetitionSeparator { get; set; } = '~';

        public char EscapeCharacter { get; set; } = '\\';

        public char SubcomponentSeparator { get; set; } = '&';

        public string NormalizedText { get; set; } = string.Empty;

        public int ErrorCount => Issues.Count(i => i.Severity == Hl7IssueSeverity.Error);

        public int WarningCount => Issues.Count(i => i.Severity == Hl7IssueSeverity.Warning);
    }
}
