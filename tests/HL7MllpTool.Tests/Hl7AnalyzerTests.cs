/*
 * Drives the HL7 parser, validation service, search service and editor against small in-memory
 * messages. The messages are mostly the shared AdtA01 sample, which MllpTests and StorageTests
 * also reuse. Each test parses text into an Hl7Document and asserts on segment, field, repetition
 * and component objects, their display addresses, and their character offsets. Validation and
 * search results are checked by category and address rather than by full message text.
 */
using HL7MllpTool.Models;
using HL7MllpTool.Services;

namespace HL7MllpTool.Tests;

public class Hl7AnalyzerTests
{
    /// <summary>
    /// CRLF segment endings test normalization. PID-3 carries two repetitions separated by '~', and
    /// the two OBX segments have value types NM and ST, which the validation and search tests rely
    /// on.
    /// </summary>
    internal const string AdtA01 =
        "MSH|^~\\&|SENDAPP|SENDFAC|RECVAPP|RECVFAC|20240101120000||ADT^A01|MSG00001|P|2.5\r\n" +
        "EVN|A01|20240101120000\r\n" +
        "PID|1||12345^^^HOSP^MR~67890^^^HOSP^PI||Mustermann^Max||19800101|M\r\n" +
        "PV1|1|I\r\n" +
        "OBX|1|NM|GLU||105|mg/dl\r\n" +
        "OBX|2|ST|NOTE||Text\r\n";

    private static Hl7Document Parse(string message) => new Hl7DocumentParser().Parse(message);

    /// <summary>
    /// Picks the segment by name and its 1-based occurrence, then the field by number. First throws
    /// when either is absent, which fails the test.
    /// </summary>
    private static Hl7Field Field(Hl7Document document, string segment, int number, int occurrence = 1) =>
        document.Segments.First(s => s.Name == segment && s.Occurrence == occurrence).Fields.First(f => f.Number == number);

    [Fact]
    public void Parse_AdtA01_GivesSegmentsFieldsRepetitionsAndComponentsWithOffsets()
    {
        Hl7Document document = Parse(AdtA01);

        Assert.Empty(document.Issues);
        Assert.Equal(new[] { "MSH", "EVN", "PID", "PV1", "OBX", "OBX" }, document.Segments.Select(s => s.Name));
        // A segment that occurs once has a plain address, while repeated OBX segments get an [n]
        // index.
        Assert.Equal(new[] { "PID", "OBX[1]", "OBX[2]" }, document.Segments.Skip(2).Where(s => s.Name != "PV1").Select(s => s.DisplayAddress));
        Hl7Segment pid = document.Segments[2];
        // Segment StartIndex is measured in NormalizedText, where CRLF has already been reduced,
        // not in the original input string.
        Assert.Equal(document.NormalizedText.IndexOf("PID|", StringComparison.Ordinal), pid.StartIndex);

        Hl7Field name = Field(document, "PID", 5);
        Assert.Equal("PID-5", name.DisplayAddress);
        Assert.Equal("Patient Name", name.Name);
        Assert.Equal("Mustermann^Max", name.Value);
        // Field, repetition and component offsets are relative to the segment's RawText, not to
        // the whole document.
        Assert.Equal(pid.RawText.IndexOf("Mustermann", StringComparison.Ordinal), name.StartInSegment);
        Hl7Component given = name.Repetitions[0].Components[1];
        Assert.Equal(("PID-5.2", "Max", "Given Name"), (given.DisplayAddress, given.Value, given.Name));
        Assert.Equal(pid.RawText.IndexOf("Max", StringComparison.Ordinal), given.StartInSegment);

        Hl7Field identifiers = Field(document, "PID", 3);
        Assert.Equal(2, identifiers.Repetitions.Count);
        Assert.Equal(pid.RawText.IndexOf("67890", StringComparison.Ordinal), identifiers.Repetitions[1].StartInSegment);
        Assert.Equal("OBX[2]-5", Field(document, "OBX", 5, occurrence: 2).DisplayAddress);

        Hl7Field msh1 = Field(document, "MSH", 1);
        // MSH-1 is the field separator character itself, which the parser reports as a synthetic
        // field; the encoding characters then follow as MSH-2.
        Assert.True(msh1.IsSynthetic);
        Assert.Equal("^~\\&", Field(document, "MSH", 2).Value);
        Assert.Equal("ADT^A01", Field(document, "MSH", 9).Value);
    }

    [Fact]
    public void Parse_TakesSeparatorsFromMsh2()
    {
        // MSH-2 "$~\&" makes '$' the component separator, so PID-5 "Doe$John" splits into two
        // components.
        Hl7Document document = Parse("MSH|$~\\&|A|B|C|D|20240101||ADT$A01|1|P|2.5\rPID|1||1||Doe$John");

        Assert.Equal('$', document.ComponentSeparator);
        Assert.Equal('~', document.RepetitionSeparator);
        Assert.Equal("John", Field(document, "PID", 5).Repetitions[0].Components[1].Value);
    }

    [Fact]
    public void Parse_BrokenMessage_ReportsSyntaxIssues()
    {
        Assert.Contains(Parse("  ").Issues, i => i.Severity == Hl7IssueSeverity.Error && i.Message.Contains("leer"));

        // The first segment is not MSH, and "ab" at index 1 is not a valid segment name, so both
        // errors are expected.
        Hl7Document document = Parse("EVN|A01\rab|x");
        Assert.Contains(document.Issues, i => i.Address == "MSH" && i.Severity == Hl7IssueSeverity.Error);
        Assert.Contains(document.Issues, i => i.SegmentIndex == 1 && i.Message.Contains("Segmentname"));

        // MSH-9 (message type) and MSH-10 (control id) are empty. The count is a lower bound
        // because further issues may also be reported.
        Hl7Document noType = Parse("MSH|^~\\&|A|B|C|D|20240101||||P|2.5");
        Assert.Contains(noType.Issues, i => i.Address == "MSH-9" && i.Severity == Hl7IssueSeverity.Error);
        Assert.Contains(noType.Issues, i => i.Address == "MSH-10" && i.Severity == Hl7IssueSeverity.Error);
        Assert.True(noType.ErrorCount >= 2);
    }

    [Fact]
    public void Validate_Standard_ChecksStructureRequiredFieldsAndDataTypes()
    {
        var service = new Hl7ValidationService();
        Hl7ValidationResult valid = service.Validate(Parse(AdtA01), null);
        Assert.True(valid.IsValid);
        Assert.Equal("ADT^A01", valid.MessageType);
        Assert.StartsWith("ADT^A01", valid.StandardDefinition);

        // Empties PID-5 and puts text into the first OBX value field, whose OBX-2 is NM.
        Hl7Document missingName = Parse(AdtA01.Replace("Mustermann^Max", string.Empty).Replace("|105|", "|hoch|"));
        Hl7ValidationResult result = service.Validate(missingName, null);
        Assert.False(result.IsValid);
        Assert.Contains(result.Issues, i => i.Category == "Pflichtfeld" && i.Address == "PID-5");
        // OBX-2 "NM" makes OBX-5 a number.
        Assert.Contains(result.Issues, i => i.Category == "Datentyp" && i.Address == "OBX[1]-5");
        // Expects the document's ErrorCount to match the validation result's ErrorCount once
        // Validate has run.
        Assert.Equal(result.ErrorCount, missingName.ErrorCount);
    }

    [Fact]
    public void Validate_TypeWithoutStructureDefinition_FallsBackToGenericCheck()
    {
        // SIU^S12 has no structure definition, so the generic check runs, the message stays valid,
        // and an Info issue at MSH-9 notes the fallback.
        Hl7ValidationResult result = new Hl7ValidationService().Validate(Parse("MSH|^~\\&|A|B|C|D|20240101||SIU^S12|1|P|2.5\rSCH|1"), null);

        Assert.True(result.IsValid);
        Assert.Equal("Generische HL7-v2-Prüfung", result.StandardDefinition);
        Assert.Contains(result.Issues, i => i.Severity == Hl7IssueSeverity.Info && i.Category == "Struktur" && i.Address == "MSH-9");
    }

    [Fact]
    public void Validate_CustomProfile_ChecksCardinalityOrderUnknownSegmentsAndFieldRules()
    {
        // The profile's ordering and strictness flags are set here, and the rules below are each
        // chosen to trigger one issue.
        var profile = new Hl7ValidationProfile { Name = "Test", EnforceSegmentOrder = true, AllowUnknownSegments = false };
        profile.SegmentRules.Add(new Hl7SegmentRule { SegmentName = "MSH", MinOccurs = 1, MaxOccurs = 1 });
        profile.SegmentRules.Add(new Hl7SegmentRule { SegmentName = "PID", MinOccurs = 1, MaxOccurs = 1 });
        profile.SegmentRules.Add(new Hl7SegmentRule { SegmentName = "PV1", MinOccurs = 0, MaxOccurs = 1 });
        // ZZZ is required but absent from the message, so "gefunden: 0" is reported.
        profile.SegmentRules.Add(new Hl7SegmentRule { SegmentName = "ZZZ", MinOccurs = 1, MaxOccurs = 1 });
        profile.FieldRules.Add(new Hl7FieldRule { SegmentName = "PID", FieldNumber = 2, Name = "Interne ID", Required = true });
        // "12345^^^HOSP^MR" is 15 characters, above the limit of 10.
        profile.FieldRules.Add(new Hl7FieldRule { SegmentName = "PID", FieldNumber = 3, MaxLength = 10 });
        // "20241301" has month 13, so it fails the DT profile data type.
        profile.FieldRules.Add(new Hl7FieldRule { SegmentName = "PID", FieldNumber = 7, DataType = "DT" });
        // "M~F" has two repetitions against a maximum of 1, and "M" is not numeric.
        profile.FieldRules.Add(new Hl7FieldRule { SegmentName = "PID", FieldNumber = 8, Name = "Geschlecht", MaxRepetitions = 1, DataType = "NM" });
        Hl7Document document = Parse(
            "MSH|^~\\&|A|B|C|D|20240101||ADT^A01|1|P|2.5\rPV1|1|I\rPID|1||12345^^^HOSP^MR||Muster^Max||20241301|M~F\rOBX|1|ST|X||y");

        Hl7ValidationResult result = new Hl7ValidationService().Validate(document, profile);

        Assert.Equal("Test", result.CustomProfile);
        Assert.Contains(result.Issues, i => i.Category == "Profil" && i.Address == "ZZZ" && i.Message.Contains("gefunden: 0"));
        Assert.Contains(result.Issues, i => i.Category == "Reihenfolge" && i.Address == "PID");
        Assert.Contains(result.Issues, i => i.Category == "Profil" && i.Address == "OBX" && i.Message.Contains("nicht erlaubt"));
        Assert.Contains(result.Issues, i => i.Category == "Profil" && i.Address == "PID-2" && i.Message.StartsWith("Interne ID"));
        Assert.Contains(result.Issues, i => i.Category == "Länge" && i.Address == "PID-3");
        Assert.Contains(result.Issues, i => i.Category == "Profil-Datentyp" && i.Address == "PID-7");
        Assert.Contains(result.Issues, i => i.Category == "Kardinalität" && i.Address == "PID-8");
        Assert.Contains(result.Issues, i => i.Category == "Datentyp" && i.Address == "PID-8" && i.Message.Contains("NM"));
        // A profile field rule's Name replaces the field's display name in the parsed document.
        Assert.Equal("Geschlecht", Field(document, "PID", 8).Name);
        // MSH and PV1 are within their cardinalities, so no issue is addressed to them.
        Assert.DoesNotContain(result.Issues, i => i.Address is "MSH" or "PV1");
    }

    [Fact]
    public void Search_FindsByAddressAndByFreeText()
    {
        Hl7Document document = Parse(AdtA01);
        var search = new Hl7SearchService();

        // Address search ignores case, so "pid-5.1" finds PID-5.1 and returns the component
        // object.
        Hl7SearchResult component = Assert.Single(search.Search(document, "pid-5.1"));
        Assert.Equal(("PID-5.1", "Mustermann"), (component.Address, component.Value));
        Assert.NotNull(component.Component);

        Hl7SearchResult field = Assert.Single(search.Search(document, "OBX[2]-5"));
        // SegmentIndex is zero-based over all segments: MSH 0, EVN 1, PID 2, PV1 3, OBX 4, OBX 5.
        Assert.Equal(("OBX[2]-5", "Text", 5), (field.Address, field.Value, field.SegmentIndex));

        // A component address on a repeated field yields one hit per repetition, labelled [Rep.
        // n].
        Assert.Equal(new[] { "PID-3.1 [Rep. 1]", "PID-3.1 [Rep. 2]" }, search.Search(document, "PID-3.1").Select(r => r.Address));

        IList<Hl7SearchResult> text = search.Search(document, "mustermann");
        // Free-text search ignores case and reports the segment and the field holding the text,
        // but not the component.
        Assert.Equal(new[] { "PID", "PID-5" }, text.Select(r => r.Address));
    }

    [Fact]
    public void Editor_ReplacesOneFieldAndBuildsValuesFromComponentRows()
    {
        Hl7Document document = Parse(AdtA01);

        string updated = Hl7DocumentEditor.ReplaceFieldValue(document, Field(document, "PID", 5), "Muster^Erika");

        // The editor returns the whole normalized text with only PID-5 changed.
        Assert.Equal(Hl7Parser.Normalize(AdtA01).Replace("Mustermann^Max", "Muster^Erika"), updated);
        // The synthetic MSH-1 cannot be replaced.
        Assert.Throws<InvalidOperationException>(() => Hl7DocumentEditor.ReplaceFieldValue(document, Field(document, "MSH", 1), "#"));

        // Rows are deliberately unordered. The builder places each value by its repetition and
        // component numbers.
        var rows = new[]
        {
            new Hl7ComponentEditorRow { Repetition = 2, Component = 1, Value = "x" },
            new Hl7ComponentEditorRow { Repetition = 1, Component = 3, Value = "c" },
            new Hl7ComponentEditorRow { Repetition = 1, Component = 1, Value = "a" }
        };
        // Component 2 has no row and stays empty, giving "a^^c", and repetition 2 appends "~x".
        Assert.Equal("a^^c~x", Hl7DocumentEditor.BuildValueFromComponentRows(rows, '^', '~'));
        rows[0].Repetition = 3;
        // With the row moved to repetition 3, the empty repetition 2 stays in place as an extra
        // '~'.
        Assert.Equal("a^^c~~x", Hl7DocumentEditor.BuildValueFromComponentRows(rows, '^', '~'));
    }
}
