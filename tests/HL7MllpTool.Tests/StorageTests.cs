/*
 * Round-trips the settings, validation profiles and message history through their services on
 * disk. On Linux, XDG_DATA_HOME is redirected to a fresh temporary folder per test, so each
 * service writes under "HL7MllpTool" there. Each test saves or exports, loads with a new service
 * instance to avoid cached state, then corrupts or blocks the files to check that loading falls
 * back instead of throwing.
 */
using System.Reflection;
using HL7MllpTool.Models;
using HL7MllpTool.Services;

namespace HL7MllpTool.Tests;

/// <summary>
/// Points LocalApplicationData (XDG_DATA_HOME on Linux) at a temporary folder for each test.
/// </summary>
[Collection("LocalApplicationData")]
public sealed class StorageTests : IDisposable
{
    /// <summary>
    /// Captured at construction so Dispose can restore it. Restoring null removes the variable
    /// again.
    /// </summary>
    private readonly string? _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own empty folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("hl7mllptool-tests-").FullName;

    public StorageTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void Settings_RoundTripAndDefaultsForMissingOrUnreadableFile()
    {
        var service = new SettingsService();
        AppSettings defaults = service.Load();
        // No settings file exists yet, so Load returns the defaults.
        Assert.Equal(("localhost", 2575, 2576, 300, "AA", true), (defaults.SenderHost, defaults.ListenerPort, defaults.ProxyListenPort, defaults.ManualAckTimeoutSeconds, defaults.AckCode, defaults.AutoAck));

        var settings = new AppSettings { SenderHost = "hl7.example", SenderPort = 3000, AutoAck = false, AckCode = "AE", SelectedValidationProfileId = "abc" };
        settings.RecentSenderTargets.Add(new MllpTargetHistoryItem { Host = "hl7.example", Port = 3000 });
        settings.AckRules.Add(new AckRule { IsEnabled = true, MessagePattern = "ORU^*", AckCode = "AR", DelayMilliseconds = 50 });
        service.Save(settings);

        AppSettings loaded = new SettingsService().Load();
        Assert.Equal(("hl7.example", 3000, false, "AE", "abc"), (loaded.SenderHost, loaded.SenderPort, loaded.AutoAck, loaded.AckCode, loaded.SelectedValidationProfileId));
        Assert.Equal("hl7.example:3000", Assert.Single(loaded.RecentSenderTargets).DisplayText);
        AckRule rule = Assert.Single(loaded.AckRules);
        Assert.Equal((true, "ORU^*", "AR", 50), (rule.IsEnabled, rule.MessagePattern, rule.AckCode, rule.DelayMilliseconds));

        // A truncated XML file makes Load fall back to defaults, so the port returns to 2575.
        File.WriteAllText(Path.Combine(_folder, "HL7MllpTool", "settings.xml"), "<AppSettings><SenderPort>kaputt");
        Assert.Equal(2575, new SettingsService().Load().SenderPort);
    }

    [Fact]
    public void Profiles_SaveLoadExportImport()
    {
        var service = new Hl7ValidationProfileService();
        Assert.Empty(service.Load());
        var profile = new Hl7ValidationProfile { Name = "Labor", MessageTypePattern = "ORU^R01", AllowUnknownSegments = false };
        // The lowercase "obr", lowercase "nm" and MaxRepetitions 0 are written as given. The
        // asserts below expect them normalized to "OBR", "NM" and 1 after loading.
        profile.SegmentRules.Add(new Hl7SegmentRule { SegmentName = "obr", MinOccurs = 1 });
        profile.FieldRules.Add(new Hl7FieldRule { SegmentName = "OBX", FieldNumber = 5, DataType = "nm", Required = true, MaxRepetitions = 0 });

        service.Save(new[] { profile });
        Hl7ValidationProfile loaded = Assert.Single(new Hl7ValidationProfileService().Load());
        Assert.Equal((profile.Id, "Labor", "ORU^R01", false), (loaded.Id, loaded.Name, loaded.MessageTypePattern, loaded.AllowUnknownSegments));
        Assert.Equal("OBR", Assert.Single(loaded.SegmentRules).SegmentName);
        Hl7FieldRule rule = Assert.Single(loaded.FieldRules);
        Assert.Equal(("OBX-5", "NM", true, 1), (rule.Address, rule.DataType, rule.Required, rule.MaxRepetitions));

        string file = Path.Combine(_folder, "labor.hl7profile.xml");
        service.Export(loaded, file);
        Hl7ValidationProfile imported = service.Import(file);
        // Import keeps the exported profile's Id.
        Assert.Equal((loaded.Id, "Labor", 1, 1), (imported.Id, imported.Name, imported.SegmentRuleCount, imported.FieldRuleCount));

        // A legacy file with invalid XML keeps the current profiles; a failed migration save keeps the legacy ones.
        string current = Path.Combine(_folder, "HL7MllpTool", "validation-profiles.xml");
        // Reflection reads the private legacy path, so the test can place a file there.
        string legacy = (string)typeof(Hl7ValidationProfileService).GetField("_legacyProfilesPath", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(service)!;
        Directory.CreateDirectory(Path.GetDirectoryName(legacy)!);
        File.WriteAllText(legacy, "<kaputt");
        Assert.Equal("Labor", Assert.Single(new Hl7ValidationProfileService().Load()).Name);
        File.Move(current, legacy, overwrite: true);
        // A directory at the current file's path makes writing the current file fail.
        Directory.CreateDirectory(current);
        Assert.Equal("Labor", Assert.Single(new Hl7ValidationProfileService().Load()).Name);
    }

    [Fact]
    public void History_ExportImportRoundTrip()
    {
        var entry = new MessageHistoryEntry
        {
            Timestamp = new DateTime(2024, 1, 1, 12, 0, 0),
            Direction = "Gesendet",
            Host = "localhost",
            Port = 2575,
            MessageType = "ADT^A01",
            ControlId = "MSG00001",
            RawMessage = Hl7Parser.Normalize(Hl7AnalyzerTests.AdtA01),
            AckCode = "AA",
            DurationMilliseconds = 12.6
        };
        string file = Path.Combine(_folder, "history.xml");
        var service = new HistoryService();

        service.Export(file, new[] { entry });
        MessageHistoryEntry imported = Assert.Single(service.Import(file));

        // 12.6 ms is shown rounded as "13 ms".
        Assert.Equal((entry.Id, entry.Timestamp, "ADT^A01", "AA", "13 ms"), (imported.Id, imported.Timestamp, imported.MessageType, imported.AckCode, imported.DisplayDuration));
        // XML reads the segment CRs back as line feeds; every consumer normalizes them again.
        Assert.Equal(entry.RawMessage, Hl7Parser.Normalize(imported.RawMessage!));
    }
}
