using System.Reflection;
using System.Windows;

namespace HL7MllpTool.Dialogs
{
    public partial class AboutDialog : Window
    {
        public AboutDialog()
        {
            InitializeComponent();

            Assembly assembly = Assembly.GetExecutingAssembly();

            // Semantic 2.0 stellt den SDK-Hashwert nach '+' bereit.
            AssemblyInformationalVersionAttribute? informational = assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            AssemblyCopyrightAttribute? copyright = assembly
                .GetCustomAttribute<AssemblyCopyrightAttribute>();

            // Uses a fixed fallback version when the assembly has no informational version.
            string version = informational?.InformationalVersion ?? "0.7.5";
            // Strips the build suffix, e.g. "1.2.3+abc" becomes "1.2.3".
            int sourceSeparator = version.IndexOf('+');
            if (sourceSeparator >= 0)
            {
                version = version[..sourceSeparator];
            }

            VersionTextBlock.Text = $"Version {version}";
            CopyrightTextBlock.Text = copyright?.Copyright ?? "Copyright © 2026 by Jana Beispiel";
            RuntimeTextBlock.Text = $"{".NET " + System.Environment.Version} · WPF · Windows";
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
