/*
 * Persists HL7 validation profiles as one XML document under the user's local application data
 * folder, and imports or exports single profiles as standalone XML files. Load reads the current
 * file and a file at a legacy location, then merges them without duplicates. When the legacy file
 * held profiles, Load writes the merged result back to the current file. Every path in and out
 * passes profiles through NormalizeProfile, which fills blank identity fields and clamps rule
 * values in place, so callers see their own objects altered.
 */
using System.IO;
using System.Xml.Serialization;
using HL7MllpTool.Models;

namespace HL7MllpTool.Services;

public sealed class Hl7ValidationProfileService
{
    /// <summary>
    /// Only the current path is ever written. The legacy path is only read by Load.
    /// </summary>
    private readonly string _profilesPath;
    private readonly string _legacyProfilesPath;

    public Hl7ValidationProfileService()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _profilesPath = Path.Combine(localAppData, "HL7MllpTool", "validation-profiles.xml");
        _legacyProfilesPath = Path.Combine(localAppData, "MI.Tools.MllpTool", "validation-profiles.xml");
    }

    public IList<Hl7ValidationProfile> Load()
    {
        try
        {
            // Any exception while reading or deserializing the current file reaches the outer
            // catch and yields an empty list, even when the legacy file is readable.
            var profiles = LoadDocument(_profilesPath);
            IList<Hl7ValidationProfile> legacyProfiles;
            try
            {
                legacyProfiles = LoadDocument(_legacyProfilesPath);
            }
            catch
            {
                // an unreadable legacy file must not hide the current profiles
                legacyProfiles = new List<Hl7ValidationProfile>();
            }

            if (profiles.Count == 0 && legacyProfiles.Count == 0)
            {
                return new List<Hl7ValidationProfile>();
            }

            // Current profiles are added first, so when a legacy profile duplicates one of them,
            // the current copy is kept.
            var merged = new List<Hl7ValidationProfile>();
            foreach (var profile in profiles)
            {
                AddUniqueProfile(merged, profile);
            }

            foreach (var profile in legacyProfiles)
            {
                AddUniqueProfile(merged, profile);
            }

            // Writing the merged list into the current file migrates legacy profiles. The legacy
            // file is left in place, and duplicates are filtered out again on the next load, which
            // also retries a migration whose save failed.
            if (legacyProfiles.Count > 0)
            {
                try
                {
                    Save(merged);
                }
                catch
                {
                    // the merged profiles are still shown when the file cannot be written
                }
            }

            return merged;
        }
        catch
        {
            // invalid XML should not break UI, startup is resilient
        }

        return new List<Hl7ValidationProfile>();
    }

    private static IList<Hl7ValidationProfile> LoadDocument(string path)
    {
        if (!File.Exists(path))
        {
            return new List<Hl7ValidationProfile>();
        }

        var serializer = new XmlSerializer(typeof(Hl7ValidationProfileDocument));
        using var stream = File.OpenRead(path);
        // ToList forces the lazy Normalize pass to run here, so profiles are normalized and null
        // entries dropped before the list is returned.
        return Normalize(((Hl7ValidationProfileDocument?)serializer.Deserialize(stream))?.Profiles).ToList();
    }

    private static void AddUniqueProfile(ICollection<Hl7ValidationProfile> target, Hl7ValidationProfile? profile)
    {
        if (profile is null)
        {
            return;
        }

        // A profile counts as a duplicate when its Id matches, or when its Name, version pattern
        // and message type pattern all match, all ignoring case (&& binds tighter than ||).
        // Normalizing first means blank fields compare as their defaults. For example, two unnamed
        // profiles with blank patterns both get the default name and "*", so they collide even
        // though each gets a different new Id.
        NormalizeProfile(profile);
        if (!target.Any(existing => string.Equals(existing.Id, profile.Id, StringComparison.OrdinalIgnoreCase) || string.Equals(existing.Name, profile.Name, StringComparison.OrdinalIgnoreCase) && string.Equals(existing.Hl7VersionPattern, profile.Hl7VersionPattern, StringComparison.OrdinalIgnoreCase) && string.Equals(existing.MessageTypePattern, profile.MessageTypePattern, StringComparison.OrdinalIgnoreCase)))
        {
            target.Add(profile);
        }
    }

    /// <summary>
    /// Creates the folder if needed and overwrites the whole file. Null entries are dropped, and
    /// the remaining profiles are normalized in place as they are written.
    /// </summary>
    public void Save(IEnumerable<Hl7ValidationProfile> profiles)
    {
        var directory = Path.GetDirectoryName(_profilesPath)!;
        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var document = new Hl7ValidationProfileDocument();
        foreach (var profile in Normalize(profiles))
        {
            document.Profiles.Add(profile);
        }

        var serializer = new XmlSerializer(typeof(Hl7ValidationProfileDocument));
        using var stream = File.Create(_profilesPath);
        serializer.Serialize(stream, document);
    }

    public Hl7ValidationProfile Import(string fileName)
    {
        var serializer = new XmlSerializer(typeof(Hl7ValidationProfile));
        using var stream = File.OpenRead(fileName);
        // Reads a single profile, not the list document that Save writes. The profile ends up with
        // a fresh Id when the file carries none.
        var profile = (Hl7ValidationProfile)serializer.Deserialize(stream)!;
        NormalizeProfile(profile);
        if (string.IsNullOrWhiteSpace(profile.Id))
        {
            profile.Id = Guid.NewGuid().ToString("N");
        }

        return profile;
    }

    public void Export(Hl7ValidationProfile profile, string fileName)
    {
        // Normalizing before serializing also changes the caller's profile object.
        NormalizeProfile(profile);
        var serializer = new XmlSerializer(typeof(Hl7ValidationProfile));
        using var stream = File.Create(fileName);
        serializer.Serialize(stream, profile);
    }

    /// <summary>
    /// Lazily skips null entries and normalizes each profile only when it is enumerated. A null
    /// sequence yields nothing.
    /// </summary>
    private static IEnumerable<Hl7ValidationProfile> Normalize(IEnumerable<Hl7ValidationProfile>? profiles)
    {
        foreach (var profile in profiles ?? Enumerable.Empty<Hl7ValidationProfile>())
        {
            if (profile is null)
            {
                continue;
            }

            NormalizeProfile(profile);
            yield return profile;
        }
    }

    private static void NormalizeProfile(Hl7ValidationProfile profile)
    {
        if (profile is null)
        {
            return;
        }

        // A blank Id gets a 32-character hex GUID (format "N"), a blank Name gets a fixed default
        // name, and blank patterns become "*".
        if (string.IsNullOrWhiteSpace(profile.Id))
        {
            profile.Id = Guid.NewGuid().ToString("N");
        }

        if (string.IsNullOrWhiteSpace(profile.Name))
        {
            profile.Name = "Unbenanntes Profil";
        }

        if (string.IsNullOrWhiteSpace(profile.Hl7VersionPattern))
        {
            profile.Hl7VersionPattern = "*";
        }

        if (string.IsNullOrWhiteSpace(profile.MessageTypePattern))
        {
            profile.MessageTypePattern = "*";
        }

        profile.SegmentRules ??= new System.Collections.ObjectModel.ObservableCollection<Hl7SegmentRule>();
        profile.FieldRules ??= new System.Collections.ObjectModel.ObservableCollection<Hl7FieldRule>();

        // Segment rule clamping, for example: MinOccurs -2 with MaxOccurs 1 becomes 0 and 1, and
        // MinOccurs 3 with MaxOccurs 1 becomes 3 and 3. MaxOccurs -7 becomes -1, and a MaxOccurs
        // of -1 is left alone by the below-minimum adjustment.
        foreach (var rule in profile.SegmentRules)
        {
            rule.SegmentName = (rule.SegmentName ?? string.Empty).Trim().ToUpperInvariant();
            rule.MinOccurs = Math.Max(0, rule.MinOccurs);
            if (rule.MaxOccurs < -1)
            {
                rule.MaxOccurs = -1;
            }

            if (rule.MaxOccurs >= 0 && rule.MaxOccurs < rule.MinOccurs)
            {
                rule.MaxOccurs = rule.MinOccurs;
            }
        }

        // Field rules get a FieldNumber of at least 1 and a MaxLength of at least 0.
        // MaxRepetitions below -1 becomes -1 and 0 becomes 1, so -4 gives -1, 0 gives 1 and 5
        // stays 5.
        foreach (var rule in profile.FieldRules)
        {
            rule.SegmentName = (rule.SegmentName ?? string.Empty).Trim().ToUpperInvariant();
            rule.FieldNumber = Math.Max(1, rule.FieldNumber);
            rule.DataType = (rule.DataType ?? string.Empty).Trim().ToUpperInvariant();
            rule.MaxLength = Math.Max(0, rule.MaxLength);
            if (rule.MaxRepetitions < -1)
            {
                rule.MaxRepetitions = -1;
            }

            if (rule.MaxRepetitions == 0)
            {
                rule.MaxRepetitions = 1;
            }
        }
    }
}
