using System.IO;
using System.Xml.Serialization;
using HL7MllpTool.Models;

namespace HL7MllpTool.Services;

/// <summary>
/// Stores the settings as settings.xml next to the validation profiles.
/// </summary>
public sealed class SettingsService
{
    private readonly string _settingsPath;

    public SettingsService()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _settingsPath = Path.Combine(localAppData, "HL7MllpTool", "settings.xml");
    }

    /// <summary>
    /// A missing or unreadable file gives the defaults, so start-up does not break.
    /// </summary>
    public AppSettings Load()
    {
        try
        {
            if (File.Exists(_settingsPath))
            {
                var serializer = new XmlSerializer(typeof(AppSettings));
                using var stream = File.OpenRead(_settingsPath);
                if (serializer.Deserialize(stream) is AppSettings settings)
                {
                    return settings;
                }
            }
        }
        catch
        {
            // invalid XML should not break UI, startup is resilient
        }

        return new AppSettings();
    }

    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        var serializer = new XmlSerializer(typeof(AppSettings));
        using var stream = File.Create(_settingsPath);
        serializer.Serialize(stream, settings);
    }
}
