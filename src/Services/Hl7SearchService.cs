/*
 * Finds nodes in a parsed Hl7Document in two ways. A query that matches the address pattern
 * selects exact fields or components by segment name, occurrence, field number and optional
 * component number. That result list has no size limit. Any other query is a case-insensitive
 * substring search over segment and field texts, capped at 500 results. Results carry the segment
 * index, offset and length, and those values come straight from the parsed nodes.
 */
using HL7MllpTool.Models;
using System.Text.RegularExpressions;

namespace HL7MllpTool.Services;

public sealed class Hl7SearchService
{
    /// <summary>
    /// Matches forms such as "PID-3", "pid[2]-5" and "PID-5.1"; repetitions and subcomponents
    /// cannot be addressed.
    /// </summary>
    private static readonly Regex AddressRegex = new(@"^(?<segment>[A-Za-z0-9]{3})(?:\[(?<occurrence>[0-9]+)\])?-(?<field>[0-9]+)(?:\.(?<component>[0-9]+))?$", RegexOptions.Compiled);

    public IList<Hl7SearchResult> Search(Hl7Document document, string query)
    {
        var results = new List<Hl7SearchResult>();
        if (document is null || string.IsNullOrWhiteSpace(query)) return results;

        string trimmed = query.Trim();
        Match match = AddressRegex.Match(trimmed);
        if (match.Success)
        {
            string segmentName = match.Groups["segment"].Value.ToUpperInvariant();
            // A missing occurrence or component becomes 0, meaning any occurrence or the whole
            // field. A digit string too large for int also becomes 0, and so does "[0]".
            int occurrence = ParseOptionalInt(match.Groups["occurrence"].Value);
            int fieldNumber = ParseOptionalInt(match.Groups["field"].Value);
            int componentNumber = ParseOptionalInt(match.Groups["component"].Value);

            foreach (var segment in document.Segments.Where(s => string.Equals(s.Name, segmentName, StringComparison.OrdinalIgnoreCase)))
            {
                if (occurrence > 0 && segment.Occurrence != occurrence) continue;
                var field = segment.Fields.FirstOrDefault(f => f.Number == fieldNumber);
                if (field is null) continue;
                // Each repetition that has the component gives its own result. "[Rep. n]" is
                // appended only when the field has more than one repetition.
                if (componentNumber > 0)
                {
                    foreach (var repetition in field.Repetitions)
                    {
                        var component = repetition.Components.FirstOrDefault(c => c.Index == componentNumber);
                        if (component is not null)
                            results.Add(new Hl7SearchResult
                            {
                                Address = component.DisplayAddress + (field.Repetitions.Count > 1 ? $" [Rep. {repetition.Index}]" : string.Empty),
                                Name = component.Name,
                                Value = component.Value,
                                SegmentIndex = segment.Index,
                                StartInSegment = component.StartInSegment,
                                Length = component.Length,
                                Field = field,
                                Component = component
                            });
                    }
                }
                else
                {
                    results.Add(ToResult(field));
                }
            }
            return results;
        }

        foreach (var segment in document.Segments)
        {
            // A segment is added when its address, display name or raw text matches. Its fields
            // are then checked separately, so one hit can yield both a segment result and field
            // results.
            if (Contains(segment.DisplayAddress, trimmed) || Contains(segment.DisplayName, trimmed) || Contains(segment.RawText, trimmed))
                results.Add(new Hl7SearchResult { Address = segment.DisplayAddress, Name = segment.DisplayName, Value = segment.RawText, SegmentIndex = segment.Index, StartInSegment = 0, Length = Math.Min(3, segment.RawText.Length) });
            foreach (var field in segment.Fields)
            {
                if (Contains(field.DisplayAddress, trimmed) || Contains(field.Name, trimmed) || Contains(field.Value, trimmed))
                    results.Add(ToResult(field));
            }
        }
        // The cap applies after all matches are collected, so segment order decides which results
        // are kept.
        return results.Take(500).ToList();
    }

    /// <summary>
    /// The data type is appended in parentheses only when it is not blank.
    /// </summary>
    private static Hl7SearchResult ToResult(Hl7Field field) => new()
    {
        Address = field.DisplayAddress,
        Name = string.IsNullOrWhiteSpace(field.DataType) ? field.Name : field.Name + " (" + field.DataType + ")",
        Value = field.Value,
        SegmentIndex = field.Segment.Index,
        StartInSegment = field.StartInSegment,
        Length = field.Length,
        Field = field
    };

    /// <summary>
    /// Null or empty values never match.
    /// </summary>
    private static bool Contains(string value, string query) => !string.IsNullOrEmpty(value) && value.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;

    private static int ParseOptionalInt(string value) => int.TryParse(value, out int result) ? result : 0;
}
