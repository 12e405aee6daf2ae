/*
 * Validates a parsed HL7 v2 document and collects findings as issues with a severity, category and
 * address. Validate first reads the version and message type from MSH-12 and MSH-9. It then checks
 * each field's value against its data type. Next it picks a built-in structure for ACK, ADT,
 * ORU^R01 or ORM^O01 and checks segment counts, order and required fields against it. Finally it
 * applies the segment and field rules of an optional custom profile. Every check reports through
 * Add into the result, and the finished list is also appended to the document's own issues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HL7MllpTool.Models;
using System.Globalization;
using System.Text.RegularExpressions;

namespace HL7MllpTool.Services;

public sealed class Hl7ValidationService
{
    /// <summary>
    /// Matched case-insensitively; this set only decides VersionRecognized and the warning, and an
    /// unknown version is still validated with the generic rules.
    /// </summary>
    private static readonly HashSet<string> KnownVersions = new(StringComparer.OrdinalIgnoreCase)
    { "2.1", "2.2", "2.3", "2.3.1", "2.4", "2.5", "2.5.1", "2.6", "2.7", "2.7.1", "2.8", "2.8.1", "2.8.2", "2.9", "2.9.1" };
    /// <summary>
    /// Digits are required on both sides of the decimal point, so "1." and ".5" fail, while "-3.25"
    /// passes.
    /// </summary>
    private static readonly Regex NumericRegex = new("^[+-]?[0-9]+(?:\\.[0-9]+)?$", RegexOptions.Compiled);
    private static readonly Regex IntegerRegex = new("^[+-]?[0-9]+$", RegexOptions.Compiled);
    /// <summary>
    /// The year is required and month and day are optional, giving YYYY, YYYYMM or YYYYMMDD; any
    /// other digit count fails, e.g. "20240".
    /// </summary>
    private static readonly Regex DateRegex = new("^(?<y>[0-9]{4})(?<m>[0-9]{2})?(?<d>[0-9]{2})?$", RegexOptions.Compiled);
    /// <summary>
    /// The fraction is matched even without seconds, e.g. "1230.5"; ValidateTime rejects that case
    /// afterwards.
    /// </summary>
    private static readonly Regex TimeRegex = new("^(?<h>[0-9]{2})(?<m>[0-9]{2})?(?<s>[0-9]{2})?(?:\\.(?<f>[0-9]{1,4}))?$", RegexOptions.Compiled);
    /// <summary>
    /// The date is taken greedily, so "2024013112" splits into date "20240131" and time "12";
    /// "20240131123045.12+0100" gives date, time "123045.12" and zone "+0100".
    /// </summary>
    private static readonly Regex DateTimeRegex = new("^(?<date>[0-9]{4}(?:[0-9]{2}(?:[0-9]{2})?)?)(?<time>[0-9]{2}(?:[0-9]{2}(?:[0-9]{2}(?:\\.[0-9]{1,4})?)?)?)?(?<zone>[+-][0-9]{4})?$", RegexOptions.Compiled);
    /// <summary>
    /// Allows an optional comparator (&lt;, &gt;, &lt;=, &gt;=, =, ~), a number, an optional
    /// "^number" and then any further "^..." tail, e.g. "&gt;=5" or "10^20".
    /// </summary>
    private static readonly Regex StructuredNumericRegex = new("^(?:[<>]=?|=|~)?[+-]?[0-9]+(?:\\.[0-9]+)?(?:\\^[+-]?[0-9]+(?:\\.[0-9]+)?)?(?:\\^.*)?$", RegexOptions.Compiled);
    /// <summary>
    /// Names are upper-cased by NormalizeSegment before this test, so it rejects wrong length and
    /// other characters rather than lower case.
    /// </summary>
    private static readonly Regex SegmentNameRegex = new("^[A-Z0-9]{3}$", RegexOptions.Compiled);

    /// <summary>
    /// Merged with the chosen definition's constraints only when a built-in definition exists; a
    /// maximum of 1 flags any repeated MSH-9 to MSH-12.
    /// </summary>
    private static readonly FieldConstraint[] GenericFieldConstraints =
    {
        F("MSH", 9, true, 1, "Message Type"),
        F("MSH", 10, true, 1, "Message Control ID"),
        F("MSH", 11, true, 1, "Processing ID"),
        F("MSH", 12, true, 1, "Version ID")
    };

    /// <summary>
    /// A null document gives an empty result. Metadata must be extracted before the version,
    /// structure and profile checks, because they all read the result's Hl7Version and MessageType.
    /// </summary>
    public Hl7ValidationResult Validate(Hl7Document document, Hl7ValidationProfile? customProfile)
    {
        var result = new Hl7ValidationResult();
        if (document is null) return result;

        ExtractMessageMetadata(document, result);
        result.VersionRecognized = KnownVersions.Contains(result.Hl7Version);

        if (string.IsNullOrWhiteSpace(result.Hl7Version))
            Add(result, document, Hl7IssueSeverity.Error, "Version", "MSH-12", "Die HL7-Version kann nicht bestimmt werden.", FindSegment(document, "MSH"), FindField(document, "MSH", 12));
        else if (!result.VersionRecognized)
            Add(result, document, Hl7IssueSeverity.Warning, "Version", "MSH-12", $"HL7-Version '{result.Hl7Version}' ist dem Validator nicht als Standardversion bekannt. Generische Regeln werden trotzdem angewendet.", FindSegment(document, "MSH"), FindField(document, "MSH", 12));

        // Runs before the data-type pass so that names and data types set by the profile are
        // already on the fields when ValidateKnownFieldDataTypes reads field.DataType.
        if (customProfile is not null) ApplyProfileMetadata(document, customProfile);
        ValidateKnownFieldDataTypes(document, result);

        var standard = GetStandardDefinition(result.MessageType);
        if (standard is not null)
        {
            result.StandardDefinition = $"{standard.Name}{(string.IsNullOrWhiteSpace(result.Hl7Version) ? string.Empty : " / HL7 " + result.Hl7Version)}";
            // For ACK this yields "MSH[1..1] → MSA[1..1] → ERR[0..*]"; a negative MaxOccurs is
            // shown as "*".
            result.ExpectedStructure = string.Join(" → ", standard.SegmentRules.Select(r => $"{r.SegmentName}[{r.MinOccurs}..{(r.MaxOccurs < 0 ? "*" : r.MaxOccurs.ToString())}]"));
            // Unknown segments are always allowed against the built-in structures, so extra
            // segments are reported only by a profile that forbids them.
            ValidateSegmentRules(document, result, standard.SegmentRules, standard.EnforceOrder, true, "Struktur");
            ValidateStandardFieldRules(document, result, standard);
        }
        else
        {
            result.StandardDefinition = "Generische HL7-v2-Prüfung";
            result.ExpectedStructure = "MSH[1..1] (keine detaillierte Strukturdefinition für diesen MSH-9-Typ hinterlegt)";
            // Only an informational note; the data-type checks already ran and the profile checks
            // below still run.
            if (!string.IsNullOrWhiteSpace(result.MessageType))
                Add(result, document, Hl7IssueSeverity.Info, "Struktur", "MSH-9", $"Für '{result.MessageType}' ist in dieser Version noch keine detaillierte Standard-Nachrichtenstruktur hinterlegt. Datentyp- und Profilregeln werden weiterhin geprüft.", FindSegment(document, "MSH"), FindField(document, "MSH", 9));
        }

        if (customProfile is not null)
        {
            result.CustomProfile = customProfile.Name;
            ValidateProfileApplicability(document, result, customProfile);
            ValidateSegmentRules(document, result, customProfile.SegmentRules, customProfile.EnforceSegmentOrder, customProfile.AllowUnknownSegments, "Profil");
            ValidateProfileFields(document, result, customProfile);
        }
        else result.CustomProfile = "—";

        // Nothing here clears earlier entries in document.Issues; the returned result holds the
        // same issue objects.
        foreach (var issue in result.Issues) document.Issues.Add(issue);
        return result;
    }

    /// <summary>
    /// Writes segment display names and field names and data types from the profile into the
    /// document, matching segment names case-insensitively after trimming and upper-casing. Null
    /// rule lists count as empty. Segment rules without a name or display name are skipped, and
    /// field rules change only the first field with the given number in each matching segment.
    /// </summary>
    public void ApplyProfileMetadata(Hl7Document document, Hl7ValidationProfile profile)
    {
        if (document is null || profile is null) return;
        foreach (var rule in profile.SegmentRules ?? Enumerable.Empty<Hl7SegmentRule>())
        {
            var name = NormalizeSegment(rule.SegmentName);
            if (string.IsNullOrEmpty(name) || string.IsNullOrWhiteSpace(rule.DisplayName)) continue;
            foreach (var segment in document.Segments.Where(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
                segment.DisplayName = rule.DisplayName;
        }
        foreach (var rule in profile.FieldRules ?? Enumerable.Empty<Hl7FieldRule>())
        {
            var name = NormalizeSegment(rule.SegmentName);
            foreach (var segment in document.Segments.Where(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                var field = segment.Fields.FirstOrDefault(f => f.Number == rule.FieldNumber);
                if (field is null) continue;
                if (!string.IsNullOrWhiteSpace(rule.Name)) field.Name = rule.Name;
                if (!string.IsNullOrWhiteSpace(rule.DataType)) field.DataType = rule.DataType.ToUpperInvariant();
            }
        }
    }

    /// <summary>
    /// A null profile matches anything, and a blank pattern becomes "*" inside WildcardMatch, so it
    /// matches too.
    /// </summary>
    public bool ProfileMatches(Hl7ValidationProfile? profile, string version, string messageType)
    {
        if (profile is null) return true;
        return WildcardMatch(version, profile.Hl7VersionPattern) && WildcardMatch(messageType, profile.MessageTypePattern);
    }

    /// <summary>
    /// MSH-12 "2.5.1^x" gives Hl7Version "2.5.1". MSH-9 "ADT^A01^ADT_A01" gives MessageType
    /// "ADT^A01" and MessageStructure "ADT_A01", while "ACK" alone gives "ACK". If MSH-9 is missing
    /// or blank, type and structure are not set here.
    /// </summary>
    private static void ExtractMessageMetadata(Hl7Document document, Hl7ValidationResult result)
    {
        var version = FindField(document, "MSH", 12);
        result.Hl7Version = FirstComponent(version, document.ComponentSeparator);

        var msgType = FindField(document, "MSH", 9);
        if (msgType is null || string.IsNullOrWhiteSpace(msgType.Value)) return;
        var parts = msgType.Value.Split(document.ComponentSeparator);
        var type = parts.Length > 0 ? parts[0].Trim() : string.Empty;
        var evt = parts.Length > 1 ? parts[1].Trim() : string.Empty;
        result.MessageStructure = parts.Length > 2 ? parts[2].Trim() : string.Empty;
        // Joined with a literal '^' whatever the document's component separator is, because that
        // is the form GetStandardDefinition and profile patterns compare against.
        result.MessageType = string.IsNullOrWhiteSpace(evt) ? type : $"{type}^{evt}";
    }

    /// <summary>
    /// Checks every field of every segment against its current DataType. The exception is OBX-5,
    /// whose type is taken from the trimmed, upper-cased value of OBX-2 in the same segment; e.g.
    /// OBX-2 "nm" checks OBX-5 as NM.
    /// </summary>
    private static void ValidateKnownFieldDataTypes(Hl7Document document, Hl7ValidationResult result)
    {
        foreach (var segment in document.Segments)
        {
            foreach (var field in segment.Fields)
            {
                var dataType = field.DataType;
                if (segment.Name == "OBX" && field.Number == 5)
                {
                    var valueType = segment.Fields.FirstOrDefault(f => f.Number == 2);
                    if (valueType is not null && !string.IsNullOrWhiteSpace(valueType.Value))
                        dataType = valueType.Value.Trim().ToUpperInvariant();
                }
                ValidateFieldDataType(document, result, field, dataType, "Datentyp");
            }
        }
    }

    /// <summary>
    /// Each constraint applies to every segment whose name equals it exactly. A missing or blank
    /// required field raises an error. A field with more repetitions than MaxRepetitions raises
    /// another, and a negative maximum means unlimited; a missing field skips the repetition check.
    /// </summary>
    private static void ValidateStandardFieldRules(Hl7Document document, Hl7ValidationResult result, StandardDefinition definition)
    {
        foreach (var rule in GenericFieldConstraints.Concat(definition.FieldConstraints))
        {
            foreach (var segment in document.Segments.Where(s => s.Name == rule.SegmentName))
            {
                var field = segment.Fields.FirstOrDefault(f => f.Number == rule.FieldNumber);
                if (rule.Required && (field is null || string.IsNullOrWhiteSpace(field.Value)))
                    Add(result, document, Hl7IssueSeverity.Error, "Pflichtfeld", $"{rule.SegmentName}-{rule.FieldNumber}", $"{(string.IsNullOrWhiteSpace(rule.Name) ? "Pflichtfeld" : rule.Name)} ist leer oder fehlt.", segment, field);
                if (field is not null && rule.MaxRepetitions >= 0 && field.Repetitions.Count > rule.MaxRepetitions)
                    Add(result, document, Hl7IssueSeverity.Error, "Kardinalität", field.DisplayAddress, $"Das Feld darf höchstens {rule.MaxRepetitions} Wiederholung(en) enthalten; gefunden: {field.Repetitions.Count}.", segment, field);
            }
        }
    }

    /// <summary>
    /// A mismatch only warns; the profile's rules are still applied afterwards.
    /// </summary>
    private static void ValidateProfileApplicability(Hl7Document document, Hl7ValidationResult result, Hl7ValidationProfile profile)
    {
        if (!WildcardMatch(result.Hl7Version, profile.Hl7VersionPattern))
            Add(result, document, Hl7IssueSeverity.Warning, "Profil", "MSH-12", $"Das ausgewählte Profil '{profile.Name}' erwartet HL7-Version '{profile.Hl7VersionPattern}', die Nachricht enthält '{result.Hl7Version}'.", FindSegment(document, "MSH"), FindField(document, "MSH", 12));
        if (!WildcardMatch(result.MessageType, profile.MessageTypePattern))
            Add(result, document, Hl7IssueSeverity.Warning, "Profil", "MSH-9", $"Das ausgewählte Profil '{profile.Name}' erwartet Nachrichtentyp '{profile.MessageTypePattern}', die Nachricht enthält '{result.MessageType}'.", FindSegment(document, "MSH"), FindField(document, "MSH", 9));
    }

    /// <summary>
    /// Shared by the built-in structures and custom profiles. Rules that are null or have a blank
    /// name are dropped, and an empty rule list skips every check including unknown segments and
    /// order. Each rule is checked separately, so two rules for the same segment are both
    /// evaluated.
    /// </summary>
    private static void ValidateSegmentRules(Hl7Document document, Hl7ValidationResult result, IEnumerable<Hl7SegmentRule> rules, bool enforceOrder, bool allowUnknownSegments, string category)
    {
        var ruleList = (rules ?? Enumerable.Empty<Hl7SegmentRule>()).Where(r => r is not null && !string.IsNullOrWhiteSpace(r.SegmentName)).ToList();
        if (ruleList.Count == 0) return;

        for (var i = 0; i < ruleList.Count; i++)
        {
            var rule = ruleList[i];
            var name = NormalizeSegment(rule.SegmentName);
            if (!SegmentNameRegex.IsMatch(name))
            {
                Add(result, document, Hl7IssueSeverity.Error, "Profildefinition", name, $"Ungültiger Segmentname im Validierungsprofil: '{name}'. Erwartet werden drei Großbuchstaben/Ziffern.");
                continue;
            }
            // Counted case-insensitively; a negative MinOccurs is treated as 0 and a negative
            // MaxOccurs as unlimited.
            int actual = document.Segments.Count(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            int min = Math.Max(0, rule.MinOccurs);
            int max = rule.MaxOccurs;
            // Points at the first occurrence, or at no segment when none exists, which Add records
            // as segment index -1.
            if (actual < min)
                Add(result, document, Hl7IssueSeverity.Error, category, name, $"Segment {name} hat Kardinalität {min}..{(max < 0 ? "*" : max.ToString())}; gefunden: {actual}.", FindSegment(document, name));
            // One issue for each occurrence past the maximum; with max 1 and three PID segments,
            // the second and third are flagged.
            if (max >= 0 && actual > max)
                foreach (var extra in document.Segments.Where(s => s.Name == name).Skip(max))
                    Add(result, document, Hl7IssueSeverity.Error, "Kardinalität", extra.DisplayAddress, $"Segment {name} darf höchstens {max}-mal vorkommen; gefunden: {actual}.", extra);
        }

        // Flags every segment whose name matches no rule name, ignoring case.
        if (!allowUnknownSegments)
        {
            var allowed = new HashSet<string>(ruleList.Select(r => NormalizeSegment(r.SegmentName)), StringComparer.OrdinalIgnoreCase);
            foreach (var segment in document.Segments.Where(s => !allowed.Contains(s.Name)))
                Add(result, document, Hl7IssueSeverity.Error, category, segment.DisplayAddress, $"Segment {segment.Name} ist im ausgewählten Validierungsprofil nicht erlaubt.", segment);
        }

        // Each name ranks by its first position in the rule list, and segments without a rule are
        // ignored. previous holds the highest rank seen so far, and a lower rank is flagged
        // without lowering it; for ACK, MSH, ERR, MSA flags MSA because rank 1 < 2. Repeats of the
        // same segment share a rank and pass.
        if (enforceOrder)
        {
            var order = ruleList.Select((rule, index) => new { Name = NormalizeSegment(rule.SegmentName), Index = index })
                .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Min(x => x.Index), StringComparer.OrdinalIgnoreCase);
            int previous = -1;
            foreach (var segment in document.Segments)
            {
                if (!order.TryGetValue(segment.Name, out int rank)) continue;
                if (rank < previous) Add(result, document, Hl7IssueSeverity.Error, "Reihenfolge", segment.DisplayAddress, $"Segment {segment.Name} steht nicht an der im Profil vorgesehenen Position.", segment);
                else previous = rank;
            }
        }
    }

    /// <summary>
    /// Rules with a blank segment name or a field number below 1 are skipped silently, and a
    /// malformed name is reported as a profile definition error. A missing required field stops
    /// further checks for that segment, and an empty field skips them. MaxLength counts the whole
    /// field value, not each repetition, and a MaxLength of 0 or less disables the length check.
    /// </summary>
    private static void ValidateProfileFields(Hl7Document document, Hl7ValidationResult result, Hl7ValidationProfile profile)
    {
        foreach (var rule in profile.FieldRules ?? Enumerable.Empty<Hl7FieldRule>())
        {
            var segmentName = NormalizeSegment(rule.SegmentName);
            if (string.IsNullOrWhiteSpace(segmentName) || rule.FieldNumber < 1) continue;
            if (!SegmentNameRegex.IsMatch(segmentName))
            {
                Add(result, document, Hl7IssueSeverity.Error, "Profildefinition", rule.Address, $"Ungültiger Segmentname in der Feldregel: '{segmentName}'.");
                continue;
            }
            foreach (var segment in document.Segments.Where(s => s.Name == segmentName))
            {
                var field = segment.Fields.FirstOrDefault(f => f.Number == rule.FieldNumber);
                // Built from the segment address so the issue has an address even when the field
                // does not exist.
                string address = segment.DisplayAddress + "-" + rule.FieldNumber;
                if (rule.Required && (field is null || string.IsNullOrWhiteSpace(field.Value)))
                {
                    Add(result, document, Hl7IssueSeverity.Error, "Profil", address, $"{(string.IsNullOrWhiteSpace(rule.Name) ? address : rule.Name)} ist laut Profil ein Pflichtfeld.", segment, field);
                    continue;
                }
                if (field is null || string.IsNullOrEmpty(field.Value)) continue;
                if (rule.MaxRepetitions >= 0 && field.Repetitions.Count > rule.MaxRepetitions)
                    Add(result, document, Hl7IssueSeverity.Error, "Kardinalität", field.DisplayAddress, $"Profil erlaubt höchstens {rule.MaxRepetitions} Wiederholung(en); gefunden: {field.Repetitions.Count}.", segment, field);
                if (rule.MaxLength > 0 && field.Value.Length > rule.MaxLength)
                    Add(result, document, Hl7IssueSeverity.Error, "Länge", field.DisplayAddress, $"Profil erlaubt maximal {rule.MaxLength} Zeichen; gefunden: {field.Value.Length}.", segment, field);
                ValidateFieldDataType(document, result, field, rule.DataType, "Profil-Datentyp");
            }
        }
    }

    /// <summary>
    /// Returns early for a missing or blank field or data type. Free-text and coded types such as
    /// ST, TX, FT, ID and IS are not checked. Each non-empty repetition is checked separately and
    /// gets its own issue. Only VID and PT are reduced to their first component first.
    /// </summary>
    private static void ValidateFieldDataType(Hl7Document document, Hl7ValidationResult result, Hl7Field? field, string dataType, string category)
    {
        if (field is null || string.IsNullOrWhiteSpace(field.Value) || string.IsNullOrWhiteSpace(dataType)) return;
        var type = dataType.Trim().ToUpperInvariant();
        if (type is "VARIES" or "VAR" or "ST" or "TX" or "FT" or "ID" or "IS") return;
        foreach (var repetition in field.Repetitions)
        {
            var value = repetition.Value ?? string.Empty;
            if (string.IsNullOrEmpty(value)) continue;
            var component = IsCompositeType(type) ? FirstComponent(value, document.ComponentSeparator) : value;
            var reason = ValidatePrimitive(type, component);
            if (reason is not null)
                Add(result, document, Hl7IssueSeverity.Error, category, field.DisplayAddress, $"Wert '{Shorten(value, 60)}' ist für Datentyp {type} ungültig: {reason}", field.Segment, field);
        }
    }

    /// <summary>
    /// Returns null when the value is valid or the type has no check here, and otherwise a German
    /// reason.
    /// </summary>
    private static string? ValidatePrimitive(string type, string value)
    {
        switch (type)
        {
            case "DTM":
            case "TS":
                return ValidateDateTime(value);
            case "DT":
                return ValidateDate(value);
            case "TM":
                return ValidateTime(value);
            case "NM":
                if (!NumericRegex.IsMatch(value)) return "erwartet wird eine HL7-Zahl mit Punkt als Dezimaltrennzeichen";
                // Catches values that pass the pattern but exceed the decimal range, such as a
                // 40-digit number.
                return decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out _) ? null : "Zahl liegt außerhalb des unterstützten Wertebereichs";
            case "SI":
                return IntegerRegex.IsMatch(value) ? null : "erwartet wird eine ganze Zahl";
            case "SN":
                return StructuredNumericRegex.IsMatch(value) ? null : "ungültiges Structured-Numeric-Format";
            default:
                return null;
        }
    }

    /// <summary>
    /// Month and day default to 1 only so DaysInMonth can be called. "0000" fails the year range,
    /// and "20240230" fails because February 2024 has 29 days.
    /// </summary>
    private static string? ValidateDate(string value)
    {
        var match = DateRegex.Match(value ?? string.Empty);
        if (!match.Success) return "erwartet wird YYYY, YYYYMM oder YYYYMMDD";
        int y = Int(match, "y"), m = Has(match, "m") ? Int(match, "m") : 1, d = Has(match, "d") ? Int(match, "d") : 1;
        if (y < 1 || y > 9999) return "Jahr außerhalb 0001..9999";
        if (Has(match, "m") && (m < 1 || m > 12)) return "Monat außerhalb 01..12";
        if (Has(match, "d"))
        {
            if (!Has(match, "m")) return "Tag ohne Monat ist nicht zulässig";
            if (d < 1 || d > DateTime.DaysInMonth(y, m)) return "ungültiger Kalendertag";
        }
        return null;
    }

    /// <summary>
    /// Each part is checked against its own upper bound, so "2400" fails on the hour and "1260" on
    /// the minute. A fraction is accepted only after seconds.
    /// </summary>
    private static string? ValidateTime(string value)
    {
        var match = TimeRegex.Match(value ?? string.Empty);
        if (!match.Success) return "erwartet wird HH, HHMM, HHMMSS oder HHMMSS.SSSS";
        int h = Int(match, "h"), mi = Has(match, "m") ? Int(match, "m") : 0, s = Has(match, "s") ? Int(match, "s") : 0;
        if (Has(match, "f") && !Has(match, "s")) return "Nachkommastellen sind nur bei Sekundenpräzision zulässig";
        if (h > 23) return "Stunde außerhalb 00..23";
        if (mi > 59) return "Minute außerhalb 00..59";
        if (s > 59) return "Sekunde außerhalb 00..59";
        return null;
    }

    /// <summary>
    /// The date part goes through ValidateDate, and a time needs a full YYYYMMDD date, so
    /// "202401011200" passes and "2024011200" splits into date "202401" and time "1200" and fails.
    /// The zone's hours may be at most 14 and its minutes at most 59, so "+1500" fails.
    /// </summary>
    private static string? ValidateDateTime(string value)
    {
        var match = DateTimeRegex.Match(value ?? string.Empty);
        if (!match.Success) return "ungültige DTM-Grundsyntax";
        var date = match.Groups["date"].Value; var time = match.Groups["time"].Value;
        var dateResult = ValidateDate(date); if (dateResult is not null) return dateResult;
        if (!string.IsNullOrEmpty(time))
        {
            if (date.Length < 8) return "Uhrzeit setzt ein vollständiges Datum YYYYMMDD voraus";
            var timeResult = ValidateTime(time); if (timeResult is not null) return timeResult;
        }
        var zone = match.Groups["zone"].Value;
        if (!string.IsNullOrEmpty(zone))
        {
            // The pattern guarantees four digits after the sign, so both parses succeed.
            int h = int.Parse(zone.Substring(1, 2), CultureInfo.InvariantCulture), mi = int.Parse(zone.Substring(3, 2), CultureInfo.InvariantCulture);
            if (h > 14 || mi > 59) return "ungültiger UTC-Offset";
        }
        return null;
    }

    /// <summary>
    /// Only these two types are reduced to their first component before checking.
    /// </summary>
    private static bool IsCompositeType(string type) => new[] { "VID", "PT" }.Contains(type, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used only for groups the pattern has already limited to digits.
    /// </summary>
    private static int Int(Match match, string group) => int.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture);
    /// <summary>
    /// True only when the group took part in the match and captured text.
    /// </summary>
    private static bool Has(Match match, string group) => match.Groups[group].Success && match.Groups[group].Value.Length > 0;

    /// <summary>
    /// Without a segment, SegmentIndex is -1. The highlight length is the field length, at least 1,
    /// or otherwise up to three characters of the segment text (its name), or 0 when neither
    /// exists.
    /// </summary>
    private static void Add(Hl7ValidationResult result, Hl7Document document, Hl7IssueSeverity severity, string category, string address, string message, Hl7Segment? segment = null, Hl7Field? field = null)
    {
        result.Issues.Add(new Hl7ValidationIssue
        {
            Severity = severity,
            Category = category,
            Address = address ?? string.Empty,
            Message = message ?? string.Empty,
            SegmentIndex = segment?.Index ?? -1,
            StartInSegment = field?.StartInSegment ?? 0,
            Length = field is not null ? Math.Max(1, field.Length) : Math.Min(3, segment?.RawText.Length ?? 0)
        });
    }

    /// <summary>
    /// Returns the first segment with the name, ignoring case, or null.
    /// </summary>
    private static Hl7Segment? FindSegment(Hl7Document document, string name) => document.Segments.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Looks only at the first segment with that name.
    /// </summary>
    private static Hl7Field? FindField(Hl7Document document, string segment, int number) => FindSegment(document, segment)?.Fields.FirstOrDefault(f => f.Number == number);
    private static string FirstComponent(Hl7Field? field, char separator) => field is null ? string.Empty : FirstComponent(field.Value, separator);
    /// <summary>
    /// Without a separator the whole value is returned; the result is trimmed either way.
    /// </summary>
    private static string FirstComponent(string? value, char separator)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        int index = value.IndexOf(separator);
        return (index < 0 ? value : value.Substring(0, index)).Trim();
    }
    private static string NormalizeSegment(string? name) => (name ?? string.Empty).Trim().ToUpperInvariant();
    /// <summary>
    /// Keeps max - 1 characters plus an ellipsis, so a 70-character value with max 60 becomes 59
    /// characters and "…".
    /// </summary>
    private static string Shorten(string? value, int max) => !string.IsNullOrEmpty(value) && value.Length > max ? value.Substring(0, max - 1) + "…" : value ?? string.Empty;
    /// <summary>
    /// Whole-string, case-insensitive match where "*" is any run and "?" is one character, and all
    /// else is literal, including '^'. A blank pattern becomes "*". "2.5*" matches "2.5" and
    /// "2.5.1", and "ADT^A0?" matches "ADT^A01".
    /// </summary>
    internal static bool WildcardMatch(string value, string pattern)
    {
        var normalized = string.IsNullOrWhiteSpace(pattern) ? "*" : pattern.Trim();
        var regex = "^" + Regex.Escape(normalized).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        return Regex.IsMatch(value ?? string.Empty, regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Any type starting with "ACK" uses the ACK definition, and any "ADT^..." uses ADT with its
    /// event. ORU and ORM must match exactly, and a bare "ADT" gets no definition.
    /// </summary>
    private static StandardDefinition? GetStandardDefinition(string messageType)
    {
        var type = (messageType ?? string.Empty).ToUpperInvariant();
        if (type.StartsWith("ACK", StringComparison.Ordinal)) return AckDefinition();
        if (type.StartsWith("ADT^", StringComparison.Ordinal)) return AdtDefinition(type);
        if (type == "ORU^R01") return OruDefinition();
        if (type == "ORM^O01") return OrmDefinition();
        return null;
    }

    /// <summary>
    /// Order is enforced: MSH, MSA and then any number of ERR, with MSA-1 and MSA-2 required once
    /// each.
    /// </summary>
    private static StandardDefinition AckDefinition() => new("ACK", true,
        Rules(R("MSH", 1, 1), R("MSA", 1, 1), R("ERR", 0, -1)),
        F("MSA", 1, true, 1, "Acknowledgment Code"), F("MSA", 2, true, 1, "Message Control ID"));
    private static StandardDefinition AdtDefinition(string messageType)
    {
        // "ADT^A01" gives "A01", and in that case PV1 becomes required exactly once. Events
        // outside the list, such as A04, allow zero or one PV1.
        var evt = messageType.Contains("^") ? messageType.Split('^')[1] : string.Empty;
        bool inpatient = new[] { "A01", "A02", "A03", "A05", "A06", "A07", "A11", "A12", "A13", "A14", "A16" }.Contains(evt);
        // Order is enforced. PID-3 and PID-5 are required with unlimited repetitions.
        return new StandardDefinition("ADT^" + evt, true,
            Rules(R("MSH", 1, 1), R("EVN", 0, 1), R("PID", 1, 1), R("PD1", 0, 1), R("NK1", 0, -1), R("PV1", inpatient ? 1 : 0, 1), R("PV2", 0, 1), R("AL1", 0, -1), R("DG1", 0, -1), R("OBX", 0, -1)),
            F("PID", 3, true, -1, "Patient Identifier List"), F("PID", 5, true, -1, "Patient Name"));
    }
    /// <summary>
    /// Order is not enforced; at least one OBR is required, and OBR-4 is required without
    /// repetition.
    /// </summary>
    private static StandardDefinition OruDefinition() => new("ORU^R01", false,
        Rules(R("MSH", 1, 1), R("SFT", 0, -1), R("PID", 0, 1), R("PD1", 0, 1), R("PV1", 0, 1), R("PV2", 0, 1), R("ORC", 0, -1), R("OBR", 1, -1), R("NTE", 0, -1), R("OBX", 0, -1)),
        F("OBR", 4, true, 1, "Universal Service Identifier"));
    /// <summary>
    /// Order is not enforced; at least one ORC is required, and ORC-1 is required without
    /// repetition.
    /// </summary>
    private static StandardDefinition OrmDefinition() => new("ORM^O01", false,
        Rules(R("MSH", 1, 1), R("PID", 0, 1), R("PD1", 0, 1), R("PV1", 0, 1), R("PV2", 0, 1), R("ORC", 1, -1), R("OBR", 0, -1), R("NTE", 0, -1), R("DG1", 0, -1), R("OBX", 0, -1)),
        F("ORC", 1, true, 1, "Order Control"));

    private static IEnumerable<Hl7SegmentRule> Rules(params Hl7SegmentRule[] rules) => rules;
    /// <summary>
    /// A max of -1 marks an unbounded count.
    /// </summary>
    private static Hl7SegmentRule R(string name, int min, int max) => new() { SegmentName = name, MinOccurs = min, MaxOccurs = max };
    /// <summary>
    /// A maxRep of -1 disables the repetition limit.
    /// </summary>
    private static FieldConstraint F(string segment, int field, bool required, int maxRep, string name) => new(segment, field, required, maxRep, name);

    /// <summary>
    /// Copies the rules into lists when built.
    /// </summary>
    private sealed class StandardDefinition
    {
        public StandardDefinition(string name, bool enforceOrder, IEnumerable<Hl7SegmentRule> segmentRules, params FieldConstraint[] fieldConstraints)
        {
            Name = name; EnforceOrder = enforceOrder; SegmentRules = segmentRules.ToList(); FieldConstraints = fieldConstraints.ToList();
        }
        public string Name { get; }
        public bool EnforceOrder { get; }
        public IList<Hl7SegmentRule> SegmentRules { get; }
        public IList<FieldConstraint> FieldConstraints { get; }
    }

    private sealed class FieldConstraint
    {
        public FieldConstraint(string segmentName, int fieldNumber, bool required, int maxRepetitions, string name)
        { SegmentName = segmentName; FieldNumber = fieldNumber; Required = required; MaxRepetitions = maxRepetitions; Name = name; }
        public string SegmentName { get; }
        public int FieldNumber { get; }
        public bool Required { get; }
        public int MaxRepetitions { get; }
        public string Name { get; }
    }
}
