/*
 * Collects the outcome of validating one message: the detected version, type, structure, the
 * definition and profile texts, and the issue list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HL7MllpTool.Models
{
    public sealed class Hl7ValidationResult
    {
        public bool VersionRecognized { get; set; }

        public string Hl7Version { get; set; } = string.Empty;

        public string MessageType { get; set; } = string.Empty;

        public string MessageStructure { get; set; } = string.Empty;

        public string StandardDefinition { get; set; } = string.Empty;

        public string ExpectedStructure { get; set; } = string.Empty;

        public string CustomProfile { get; set; } = string.Empty;

        public IList<Hl7ValidationIssue> Issues { get; } = new List<Hl7ValidationIssue>();

        /// <summary>
        /// Recounted from Issues on every read, so it always matches the current list.
        /// </summary>
        public int ErrorCount => Issues.Count(i => i.Severity == Hl7IssueSeverity.Error);

        public int WarningCount => Issues.Count(i => i.Severity == Hl7IssueSeverity.Warning);

        /// <summary>
        /// Only errors decide validity: 0 errors with 3 warnings still gives true.
        /// </summary>
        public bool IsValid => ErrorCount == 0;
    }

    public enum Hl7IssueSeverity
    {
        Info,
        Warning,
        Error
    }
}
