/*
 * Turns raw HL7 v2 text into a tree of segments, fields, repetitions and components, and records
 * problems as issues on the returned document instead of stopping. Parse first normalizes the text
 * with Hl7Parser.Normalize and takes the separators from MSH-1 and MSH-2. It then walks each
 * carriage-return-delimited segment, tracking where that segment starts in the normalized text.
 * For each segment it runs envelope checks, field splitting and escape checks, in that order.
 * After the last segment it marks repeated segment names and checks the header fields of the first
 * MSH. Issue and part positions are offsets into the segment's raw text, and the segment index
 * says which segment.
 */
using System.Text.RegularExpressions;
using HL7MllpTool.Models;

namespace HL7MllpTool.Services;

public sealed class Hl7DocumentParser
{
    /// <summary>
    /// Segment names must be exactly three uppercase ASCII letters or digits, so "pid" or "PI"
    /// fail.
    /// </summary>
    private static readonly Regex SegmentNameRegex = new("^[A-Z0-9]{3}$", RegexOptions.Compiled);
    /// <summary>
    /// Accepts "2." followed by digits and an optional third numeric part: "2.5" and "2.8.2" match,
    /// while "2" and "3.0" do not.
    /// </summary>
    private static readonly Regex VersionRegex = new("^2\\.[0-9]+(?:\\.[0-9]+)?$", RegexOptions.Compiled);
    /// <summary>
    /// The year is required; month, day, hour, minute and second may follow only in that order, two
    /// digits each. A 1–4 digit fraction is allowed only after the seconds, and an optional ±HHMM
    /// offset may close the value. A 14-digit value with ".5" and "+0100" matches, but a 5-digit
    /// value fails because the month needs two digits.
    /// </summary>
    private static readonly Regex Hl7DateTimeRegex = new("^[0-9]{4}(?:[0-9]{2}(?:[0-9]{2}(?:[0-9]{2}(?:[0-9]{2}(?:[0-9]{2}(?:\\.[0-9]{1,4})?)?)?)?)?)?(?:[+-][0-9]{4})?$", RegexOptions.Compiled);

    public Hl7Document Parse(string message)
    {
        var document = new Hl7Document();
        if (string.IsNullOrWhiteSpace(message))
        {
            // Segment index -1 marks an issue that belongs to the whole message rather than to one
            // segment.
            document.Issues.Add(Issue(Hl7IssueSeverity.Error, string.Empty, "Die HL7-Nachricht ist leer.", -1, 0, 0));
            return document;
        }

        string normalized = Hl7Parser.Normalize(message);
        document.NormalizedText = normalized;
        // Normalize appends one trailing CR, and TrimEnd removes it so Split does not yield a
        // final empty entry. Empty entries between segments remain and are reported in the loop
        // below.
        string[] segmentTexts = normalized.TrimEnd('\r').Split('\r');

        // Split never returns an empty array, so this catches text that is empty after
        // normalization. An example is input made only of framing characters, which passes the
        // whitespace check but normalizes to a bare CR.
        if (segmentTexts.Length == 0 || string.IsNullOrEmpty(segmentTexts[0]))
        {
            document.Issues.Add(Issue(Hl7IssueSeverity.Error, string.Empty, "Es wurde kein HL7-Segment gefunden.", -1, 0, 0));
            return document;
        }

        string firstSegment = segmentTexts[0];
        // Parsing continues after this error; without an MSH header the separators keep whatever
        // values a new Hl7Document starts with.
        if (!firstSegment.StartsWith("MSH", StringComparison.Ordinal))
            document.Issues.Add(Issue(Hl7IssueSeverity.Error, "MSH", "Die Nachricht muss mit einem MSH-Segment beginnen.", 0, 0, Math.Min(3, firstSegment.Length)));

        // MSH-1 is the single character right after "MSH", and every later split depends on it.
        if (firstSegment.StartsWith("MSH", StringComparison.Ordinal) && firstSegment.Length >= 4)
            document.FieldSeparator = firstSegment[3];

        // For "MSH|^~\&|APP" this yields "^~\&".
        string msh2 = ExtractMsh2(firstSegment, document.FieldSeparator);
        if (!string.IsNullOrEmpty(msh2))
        {
            // The characters are taken by position: component, repetition, escape, subcomponent. A
            // shorter MSH-2 leaves the remaining separators unchanged, and a fifth (truncation)
            // character is not used here.
            if (msh2.Length >= 1) document.ComponentSeparator = msh2[0];
            if (msh2.Length >= 2) document.RepetitionSeparator = msh2[1];
            if (msh2.Length >= 3) document.EscapeCharacter = msh2[2];
            if (msh2.Length >= 4) document.SubcomponentSeparator = msh2[3];
        }

        // This has to run after the separators are assigned, because it compares the values now
        // stored on the document.
        ValidateSeparators(document, firstSegment, msh2);

        // Counting ignores case so that "PID" and "pid" share one occurrence sequence, which
        // matches the grouping done after the loop.
        var segmentCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // This is the start of the current segment in the normalized text. Each segment advances
        // it by its length plus one separator, and an empty entry advances it by one.
        int offset = 0;
        for (int i = 0; i < segmentTexts.Length; i++)
        {
            string raw = segmentTexts[i];
            if (string.IsNullOrEmpty(raw))
            {
                // Empty entries come from consecutive CRs. They create no segment, so segment
                // indexes stay contiguous.
                document.Issues.Add(Issue(Hl7IssueSeverity.Warning, string.Empty, "Leeres Segment / zusätzliche Segmenttrennung gefunden.", -1, 0, 0));
                offset++;
                continue;
            }

            // A name shorter than three characters is kept whole, and ValidateSegmentEnvelope then
            // reports it.
            string name = raw.Length >= 3 ? raw[..3] : raw;
            // Occurrence is 1-based per name: the second PID gets 2. This is the number the search
            // addresses such as "PID[2]-3" match against.
            if (!segmentCounts.TryGetValue(name, out int occurrence)) occurrence = 0;
            occurrence++;
            segmentCounts[name] = occurrence;

            var segment = new Hl7Segment
            {
                Index = document.Segments.Count,
                Occurrence = occurrence,
                Name = name,
                DisplayName = Hl7Definitions.GetSegmentName(name),
                RawText = raw,
                StartIndex = offset
            };
            document.Segments.Add(segment);

            // ValidateFieldSyntax reads segment.Fields, so it must follow ParseFields.
            ValidateSegmentEnvelope(document, segment);
            ParseFields(document, segment);
            ValidateFieldSyntax(document, segment);

            // The +1 accounts for the CR removed by Split.
            offset += raw.Length + 1; // Segment separator
        }

        // The flag is set on every member of a repeated name, including the first occurrence.
        foreach (var group in document.Segments.GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
        {
            if (group.Count() > 1)
                foreach (var segment in group) segment.HasMultipleOccurrences = true;
        }

        // Runs once after the loop because detecting extra MSH segments needs the complete segment
        // list.
        ValidateMsh(document);
        return document;
    }

    /// <summary>
    /// Produces display text without reporting issues: lines are split on CR, trailing spaces and
    /// tabs are cut, blank lines are dropped, and the result ends in one CR. "A  \n\nB\n" becomes
    /// "A\rB\r"; blank input gives an empty string with no CR.
    /// </summary>
    public string NormalizeForEditor(string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return string.Empty;
        IEnumerable<string> lines = Hl7Parser.Normalize(message)
            .Split('\r', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.TrimEnd(' ', '\t'))
            .Where(s => s.Length > 0);
        return string.Join("\r", lines) + "\r";
    }

    /// <summary>
    /// Needs at least five characters, so "MSH|" yields an empty string. Otherwise it returns the
    /// text from index 4 up to the next field separator, or to the end when no separator follows.
    /// </summary>
    private static string ExtractMsh2(string firstSegment, char fieldSeparator)
    {
        if (string.IsNullOrEmpty(firstSegment) || firstSegment.Length < 5 || !firstSegment.StartsWith("MSH", StringComparison.Ordinal)) return string.Empty;
        int second = firstSegment.IndexOf(fieldSeparator, 4);
        return second >= 0 ? firstSegment.Substring(4, second - 4) : firstSegment.Substring(4);
    }

    private static void ValidateSeparators(Hl7Document document, string firstSegment, string msh2)
    {
        if (!firstSegment.StartsWith("MSH", StringComparison.Ordinal) || firstSegment.Length < 4)
            return;
        // A letter, digit or line break cannot serve as the field separator.
        if (char.IsLetterOrDigit(document.FieldSeparator) || document.FieldSeparator == '\r' || document.FieldSeparator == '\n')
            document.Issues.Add(Issue(Hl7IssueSeverity.Error, "MSH-1", "MSH-1 enthält einen ungültigen Feldseparator.", 0, 3, 1));
        // A missing MSH-2 still gets a highlight one character long.
        if (msh2.Length < 4 || msh2.Length > 5)
            document.Issues.Add(Issue(Hl7IssueSeverity.Error, "MSH-2", "MSH-2 muss vier Encoding-Zeichen enthalten; bei neueren HL7-v2-Versionen kann optional ein fünftes Truncation-Zeichen vorhanden sein.", 0, 4, Math.Max(1, msh2.Length)));
        char[] separators = [document.FieldSeparator, document.ComponentSeparator, document.RepetitionSeparator, document.EscapeCharacter, document.SubcomponentSeparator];
        // Any two equal characters trigger this, e.g. "MSH|^^\&" has component and repetition both
        // '^'. The highlight starts at MSH-1 and covers up to six characters, so it never passes
        // the end of the segment.
        if (separators.Distinct().Count() != separators.Length)
            document.Issues.Add(Issue(Hl7IssueSeverity.Error, "MSH-1/MSH-2", "Feld-, Komponenten-, Wiederholungs-, Escape- und Subkomponenten-Separator müssen unterschiedlich sein.", 0, 3, Math.Min(firstSegment.Length - 3, 6)));
    }


    /// <summary>
    /// Checks that the name matches the pattern, that the field separator follows the name, and
    /// that no control characters appear. CR cannot occur here after splitting, and tab is allowed.
    /// Each control character gets its own warning at its position.
    /// </summary>
    private static void ValidateSegmentEnvelope(Hl7Document document, Hl7Segment segment)
    {
        if (segment.Name.Length != 3 || !SegmentNameRegex.IsMatch(segment.Name))
            document.Issues.Add(Issue(Hl7IssueSeverity.Error, segment.DisplayAddress, "Segmentname muss aus drei Großbuchstaben/Ziffern bestehen.", segment.Index, 0, Math.Min(3, segment.RawText.Length)));

        // A segment of exactly three characters, such as a bare "PID", skips this check and gets
        // no fields.
        if (segment.RawText.Length > 3 && segment.RawText[3] != document.FieldSeparator)
            document.Issues.Add(Issue(Hl7IssueSeverity.Error, segment.DisplayAddress, "Nach dem Segmentnamen wird der in MSH-1 definierte Feldseparator erwartet.", segment.Index, 3, 1));

        for (int i = 0; i < segment.RawText.Length; i++)
        {
            char c = segment.RawText[i];
            if (c < 0x20 && c != '\t')
                document.Issues.Add(Issue(Hl7IssueSeverity.Warning, segment.DisplayAddress, $"Unzulässiges Steuerzeichen 0x{(int)c:X2} innerhalb des Segments.", segment.Index, i, 1));
        }
    }

    /// <summary>
    /// In MSH the separator itself is MSH-1, so it becomes a synthetic field at offset 3 with
    /// length 1, and delimited parsing from offset 4 starts at MSH-2. Other segments start at field
    /// 1: "PID|1||X" gives fields 1="1" at 4, 2="" at 6 and 3="X" at 7.
    /// </summary>
    private static void ParseFields(Hl7Document document, Hl7Segment segment)
    {
        if (segment.RawText.Length < 4) return;

        if (string.Equals(segment.Name, "MSH", StringComparison.Ordinal))
        {
            AddField(document, segment, 1, document.FieldSeparator.ToString(), 3, 1, synthetic: true);
            ParseDelimitedFields(document, segment, valueStart: 4, firstFieldNumber: 2);
            return;
        }

        ParseDelimitedFields(document, segment, valueStart: 4, firstFieldNumber: 1);
    }

    private static void ParseDelimitedFields(Hl7Document document, Hl7Segment segment, int valueStart, int firstFieldNumber)
    {
        int start = valueStart;
        int number = firstFieldNumber;
        // The loop runs up to and including Length, so the last field is emitted even without a
        // trailing separator. A trailing separator adds one final empty field.
        for (int i = valueStart; i <= segment.RawText.Length; i++)
        {
            if (i == segment.RawText.Length || segment.RawText[i] == document.FieldSeparator)
            {
                int length = i - start;
                string value = length <= 0 ? string.Empty : segment.RawText[start..i];
                AddField(document, segment, number, value, start, length, false);
                number++;
                start = i + 1;
            }
        }
    }
    /// <summary>
    /// Looks up the name and data type for the field's segment and number, attaches the field to
    /// the segment, and builds its repetitions and components. Subcomponents are not split here.
    /// </summary>
    private static void AddField(Hl7Document document, Hl7Segment segment, int number, string value, int start, int length, bool synthetic)
    {
        var definition = Hl7Definitions.GetFieldDefinition(segment.Name, number);
        var field = new Hl7Field
        {
            Segment = segment,
            Number = number,
            Name = definition.Name,
            DataType = definition.DataType,
            Value = value ?? string.Empty,
            StartInSegment = start,
            Length = length,
            IsSynthetic = synthetic
        };
        segment.Fields.Add(field);

        // MSH-1 and MSH-2 consist of separator characters, so splitting them on those same
        // characters would break them apart. They get one repetition and one component holding the
        // raw value.
        if (synthetic || (segment.Name == "MSH" && number == 2))
        {
            var repetition = new Hl7Repetition { Field = field, Index = 1, Value = field.Value, StartInSegment = start, Length = length };
            repetition.Components.Add(new Hl7Component { Repetition = repetition, Index = 1, Name = Hl7Definitions.GetComponentName(segment.Name, number, 1), Value = field.Value, StartInSegment = start, Length = length });
            field.Repetitions.Add(repetition);
            return;
        }

        // Repetition offsets are the field start plus the token start, and component offsets add
        // to the repetition start, so every offset is relative to the segment. For a field "A^B~C"
        // at 10, repetition 1 "A^B" has components at 10 and 12, and repetition 2 "C" starts at
        // 14.
        var repeatedValues = SplitWithOffsets(field.Value, document.RepetitionSeparator);
        for (int repIndex = 0; repIndex < repeatedValues.Count; repIndex++)
        {
            var repToken = repeatedValues[repIndex];
            var repetition = new Hl7Repetition
            {
                Field = field,
                Index = repIndex + 1,
                Value = repToken.Value,
                StartInSegment = start + repToken.Start,
                Length = repToken.Length
            };
            field.Repetitions.Add(repetition);

            var components = SplitWithOffsets(repetition.Value, document.ComponentSeparator);
            for (int compIndex = 0; compIndex < components.Count; compIndex++)
            {
                var compToken = components[compIndex];
                repetition.Components.Add(new Hl7Component
                {
                    Repetition = repetition,
                    Index = compIndex + 1,
                    Name = Hl7Definitions.GetComponentName(segment.Name, number, compIndex + 1),
                    Value = compToken.Value,
                    StartInSegment = repetition.StartInSegment + compToken.Start,
                    Length = compToken.Length
                });
            }
        }
    }

    /// <summary>
    /// With n separators this returns n+1 tokens, and an empty or null input yields one empty token
    /// at 0. Every field therefore has at least one repetition and one component.
    /// </summary>
    private static List<Token> SplitWithOffsets(string value, char separator)
    {
        var result = new List<Token>();
        string current = value ?? string.Empty;
        int start = 0;
        for (int i = 0; i <= current.Length; i++)
        {
            if (i == current.Length || current[i] == separator)
            {
                int length = i - start;
                result.Add(new Token(start, length, length == 0 ? string.Empty : current[start..i]));
                start = i + 1;
            }
        }
        return result;
    }

    private static void ValidateFieldSyntax(Hl7Document document, Hl7Segment segment)
    {
        foreach (var field in segment.Fields)
        {
            // MSH-2 contains the escape character by definition, so counting there would always be
            // misleading.
            if (segment.Name == "MSH" && field.Number == 2) continue;
            // Escape sequences such as \F\ use the escape character in pairs, so an odd count
            // suggests an unclosed sequence. An even count is not proof that all sequences are
            // well formed.
            if (document.EscapeCharacter != '\0' && field.Value.Count(c => c == document.EscapeCharacter) % 2 != 0)
                document.Issues.Add(Issue(Hl7IssueSeverity.Warning, field.DisplayAddress, "Die Anzahl der Escape-Zeichen ist ungerade. Eine HL7-Escape-Sequenz könnte unvollständig sein.", segment.Index, field.StartInSegment, Math.Max(1, field.Length)));
        }
    }

    private static void ValidateMsh(Hl7Document document)
    {
        // Only the first MSH is checked. Missing MSH-9 to MSH-12 count as errors, while format
        // problems are warnings.
        var msh = document.Segments.Where(s => s.Name == "MSH").ToList();
        if (msh.Count == 0) return;
        if (msh.Count > 1)
            foreach (var segment in msh.Skip(1)) document.Issues.Add(Issue(Hl7IssueSeverity.Error, segment.DisplayAddress, "Eine HL7-Nachricht darf nur ein MSH-Segment enthalten.", segment.Index, 0, 3));
        var first = msh[0];
        Require(document, first, 9, "Nachrichtentyp (MSH-9) fehlt.");
        Require(document, first, 10, "Message Control ID (MSH-10) fehlt.");
        Require(document, first, 11, "Processing ID (MSH-11) fehlt.");
        Require(document, first, 12, "HL7-Version (MSH-12) fehlt.");
        var timestamp = FindField(first, 7);
        // A missing or blank MSH-7 gets a warning; otherwise the value is matched against the DTM
        // pattern above.
        if (timestamp is null || string.IsNullOrWhiteSpace(timestamp.Value))
            document.Issues.Add(Issue(Hl7IssueSeverity.Warning, "MSH-7", "Date/Time of Message (MSH-7) ist leer.", first.Index, timestamp?.StartInSegment ?? 0, timestamp?.Length ?? 0));
        else if (!Hl7DateTimeRegex.IsMatch(timestamp.Value))
            document.Issues.Add(Issue(Hl7IssueSeverity.Warning, "MSH-7", "MSH-7 entspricht nicht der erwarteten HL7-DTM-Grundsyntax.", first.Index, timestamp.StartInSegment, Math.Max(1, timestamp.Length)));
        var messageType = FindField(first, 9);
        // "ADT" alone warns, while "ADT^A01" passes because it contains the component separator.
        if (messageType is not null && !string.IsNullOrWhiteSpace(messageType.Value) && !messageType.Value.Contains(document.ComponentSeparator))
            document.Issues.Add(Issue(Hl7IssueSeverity.Warning, "MSH-9", "MSH-9 enthält keinen Trigger Event (z. B. ADT^A01).", first.Index, messageType.StartInSegment, Math.Max(1, messageType.Length)));
        var controlId = FindField(first, 10);
        // An empty control ID is left to Require; this only catches embedded whitespace.
        if (controlId is not null && controlId.Value.Any(char.IsWhiteSpace))
            document.Issues.Add(Issue(Hl7IssueSeverity.Warning, "MSH-10", "MSH-10 enthält Leerraum; Message Control IDs sollten ohne Leerzeichen übertragen werden.", first.Index, controlId.StartInSegment, Math.Max(1, controlId.Length)));
        var processingId = FindField(first, 11);
        if (processingId is not null && !string.IsNullOrWhiteSpace(processingId.Value))
        {
            // Only the first component is compared, ignoring case, so "p" and "P^T" both pass as
            // "P".
            string processingValue = processingId.Value.Split(document.ComponentSeparator)[0];
            if (!new[] { "P", "T", "D" }.Contains(processingValue, StringComparer.OrdinalIgnoreCase))
                document.Issues.Add(Issue(Hl7IssueSeverity.Warning, "MSH-11", "Unbekannte Processing ID. Üblich sind P (Production), T (Training) oder D (Debugging).", first.Index, processingId.StartInSegment, Math.Max(1, processingId.Length)));
        }
        var version = FindField(first, 12);
        if (version is not null && !string.IsNullOrWhiteSpace(version.Value))
        {
            // "2.5^DEU" is checked as "2.5".
            string v = version.Value.Split(document.ComponentSeparator)[0];
            if (!VersionRegex.IsMatch(v))
                document.Issues.Add(Issue(Hl7IssueSeverity.Warning, "MSH-12", "MSH-12 sieht nicht wie eine HL7-v2-Version aus (z. B. 2.3, 2.5 oder 2.8.2).", first.Index, version.StartInSegment, Math.Max(1, version.Length)));
        }
    }

    /// <summary>
    /// A field that does not exist is highlighted with length 0 at the end of the raw text. A field
    /// that exists but is blank is highlighted at its own start with length at least 1.
    /// </summary>
    private static void Require(Hl7Document document, Hl7Segment msh, int number, string message)
    {
        Hl7Field? field = FindField(msh, number);
        if (field is null || string.IsNullOrWhiteSpace(field.Value))
            document.Issues.Add(Issue(Hl7IssueSeverity.Error, $"MSH-{number}", message, msh.Index, field?.StartInSegment ?? msh.RawText.Length, field is null ? 0 : Math.Max(1, field.Length)));
    }

    private static Hl7Field? FindField(Hl7Segment segment, int number) => segment.Fields.FirstOrDefault(f => f.Number == number);

    /// <summary>
    /// Start and length are clamped to zero or more and null texts become empty. The segment index
    /// is not clamped, so -1 still marks message-level issues.
    /// </summary>
    private static Hl7ValidationIssue Issue(Hl7IssueSeverity severity, string address, string message, int segmentIndex, int start, int length) => new()
    {
        Severity = severity,
        Address = address ?? string.Empty,
        Message = message ?? string.Empty,
        SegmentIndex = segmentIndex,
        StartInSegment = Math.Max(0, start),
        Length = Math.Max(0, length)
    };

    /// <summary>
    /// Holds one split token's start, length and text, with the offsets measured in the string that
    /// was split.
    /// </summary>
    private sealed class Token
    {
        public Token(int start, int length, string value)
        {
            Start = start;
            Length = length;
            Value = value;
        }

        public int Start { get; }
        public int Length { get; }
        public string Value { get; }
    }
}
