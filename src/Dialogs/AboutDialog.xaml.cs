using System.Windows;

namespace HL7MllpTool.Dialogs
{
    public partial class AboutDialog : Window
    {
        public AboutDialog()
        {
            // Must run before the assignments below, because it creates the named text blocks they
            // write to.
            InitializeComponent();

            VersionTextBlock.Text = $"Version {GetApplicationVersion()}";
            CopyrightTextBlock.Text = $"Lizenz: {ApplicationLicense.LicenceIndication}\n{ApplicationLicense.Copyright}";
            RuntimeTextBlock.Text = $".NET {System.Environment.Version} · WPF · Windows";
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
