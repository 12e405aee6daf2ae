/*
 * Reads the running assembly's informational version, falls back to the assembly version and then
 * to "0.0.0", and cuts the text at the first '+', so "1.4.2+abc" is returned as "1.4.2".
 */
using System;
using System.Reflection;
using System.Windows;

namespace HL7MllpTool.Dialogs;

public partial class AboutDialog : Window
{
    private static string GetApplicationVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

        if (informationalVersion == null)
        {
            informationalVersion = assembly.GetName().Version?.ToString() ?? "0.0.0";
        }

        var plusIndex = informationalVersion.IndexOf('+');

        return plusIndex >= 0
            ? informationalVersion.Substring(0, plusIndex)
            : informationalVersion;
    }
}
