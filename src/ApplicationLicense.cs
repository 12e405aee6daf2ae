using System.Reflection;

namespace HL7MllpTool;

/// <summary>
/// Licence and copyright lines of the About dialog.
/// </summary>
public static class ApplicationLicense
{
    public const string LicenceIndication = "Alle Rechte vorbehalten";

    /// <summary>
    /// The assembly's copyright attribute, or the fixed text when it is missing.
    /// </summary>
    public static string Copyright =>
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "Copyright © 2026 by Jana Beispiel";
}
