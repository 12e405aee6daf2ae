/*
 * Edits an already parsed HL7 message. ReplaceFieldValue swaps one field's text by splicing the
 * segment's raw text at the parsed field position, leaving the rest of the segment as it was.
 * BuildValueFromComponentRows turns editor rows back into one field value, which is usually then
 * passed to ReplaceFieldValue as newValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HL7MllpTool.Models;

namespace HL7MllpTool.Services
{
    /// <summary>
    /// Bearbeitet ein bereits geparstes HL7-Dokument, ohne die ursprünglichen Segment- und
    /// Fieldmengen neu zu formatieren. Dadurch bleiben unbefüllte Felder und Escape-Zeichen erhalten.
    /// </summary>
    public static class Hl7DocumentEditor
    {
        public static string ReplaceFieldValue(Hl7Document document, Hl7Field field, string newValue)
        {
            if (document == null) throw new ArgumentNullException("document");
            if (field == null || field.Segment == null) throw new ArgumentNullException("field");
            // A synthetic MSH-1 holds the field separator itself, so it has no raw text that could
            // be spliced.
            if (field.IsSynthetic && field.Segment.Name == "MSH" && field.Number == 1)
                throw new InvalidOperationException("MSH-1 kann im strukturierten Editor nicht direkt geändert werden, da der Feldseparator in der gesamten Nachricht ersetzt werden müsste.");

            // Works on a copy of each segment's raw text, so the document object itself is not
            // changed.
            var segmentRows = document.Segments.Select(s => s.RawText).ToArray();
            // A stale field from an earlier parse may point past the current segment list, so its
            // index is checked first.
            if (field.Segment.Index < 0 || field.Segment.Index >= segmentRows.Length)
                throw new InvalidOperationException("Das ausgewählte Feld gehört nicht mehr zur aktuellen Nachricht.");

            string rawSegment = segmentRows[field.Segment.Index];
            // Start and length must fall inside the raw segment, or the Substring calls below
            // would throw.
            if (field.StartInSegment < 0 || field.StartInSegment + field.Length > rawSegment.Length)
                throw new InvalidOperationException("Die Position des ausgewählten Feldes ist ungültig.");

            string replacement = newValue ?? string.Empty;
            // Example: the raw segment "PID|1||123" holds a field at start 7 with length 3. The
            // value "456" gives "PID|1||456". A null value removes the field content.
            segmentRows[field.Segment.Index] = rawSegment.Substring(0, field.StartInSegment) +
                                               replacement +
                                               rawSegment.Substring(field.StartInSegment + field.Length);

            // Segments are joined with carriage returns, and the message ends with one.
            return string.Join("\r", segmentRows) + "\r";
        }

        /// <summary>
        /// Erzeugt einen Feldwert aus den sichtbaren Componentzeilen in Komponenten- und Wiederholungsreihenfolge.
        /// </summary>
        public static string BuildValueFromComponentRows(IEnumerable<Hl7ComponentEditorRow> rows, char componentSeparator, char repetitionSeparator)
        {
            if (rows == null) return string.Empty;
            // Sorts by repetition, then component. Because the sort is stable, a later row with
            // the same repetition and component overwrites an earlier one below.
            var materialized = rows.OrderBy(r => r.Repetition).ThenBy(r => r.Component).ToList();
            if (materialized.Count == 0) return string.Empty;

            // Repetition numbers below 1 are treated as repetition 1.
            var repetitions = materialized
                .GroupBy(r => Math.Max(1, r.Repetition))
                .OrderBy(g => g.Key)
                .ToList();

            var builder = new List<string>();
            foreach (var repetition in repetitions)
            {
                // Missing repetitions become empty slots, so repetitions 1 and 3 give "a~~c".
                while (builder.Count < repetition.Key - 1) builder.Add(string.Empty);
                // The array is as long as the highest component number, with numbers below 1
                // treated as 1. Empty positions stay null, and string.Join writes null as empty.
                // Rows (1, "A") and (3, "C") therefore give "A^^C".
                var values = new string[repetition.Max(r => Math.Max(1, r.Component))];
                foreach (var row in repetition)
                    values[Math.Max(1, row.Component) - 1] = row.Value ?? string.Empty;
                builder.Add(string.Join(componentSeparator.ToString(), values));
            }
            // Repetitions are joined with the repetition separator. For example, "A^B" and "C"
            // give "A^B~C".
            return string.Join(repetitionSeparator.ToString(), builder);
        }
    }
}
