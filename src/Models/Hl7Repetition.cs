/*
 * One repetition of a field. It holds the repetition's text, its start and length within the
 * segment text, a link back to its field, and its own component list.
 */
using System;
using System.Collections.Generic;

namespace HL7MllpTool.Models
{
    public sealed class Hl7Repetition
    {
        public Hl7Field? Field { get; set; }

        public int Index { get; set; }

        public string Value { get; set; } = string.Empty;

        public int StartInSegment { get; set; }

        public int Length { get; set; }

        public IList<Hl7Component> Components { get; } = new List<Hl7Component>();
    }
}
