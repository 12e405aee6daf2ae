/*
 * Shows a modal message window in place of the standard WPF message box, returning a
 * MessageBoxResult the same way. The constructor is private, so callers always go through Show.
 * Show builds the dialog, sets the caption, text, icon and buttons, blocks in ShowDialog, and then
 * reads back the result stored in _result. Every button and the Escape key end in CloseWithResult.
 * That method records the result and sets DialogResult, which closes the modal window.
 */
using System.Windows;
using System.Windows.Input;

namespace HL7MllpTool.Dialogs
{
    public partial class AppMessageBox : Window
    {
        /// <summary>
        /// Stays at the enum default, MessageBoxResult.None, when the window is closed without a
        /// button or Escape, for example from the title bar.
        /// </summary>
        private MessageBoxResult _result;

        private AppMessageBox(string message, string caption, MessageBoxButton buttons, MessageBoxImage image)
        {
            InitializeComponent();

            // A null or whitespace caption falls back to "HL7 MLLP Tool"; a null message becomes
            // empty text.
            Title = string.IsNullOrWhiteSpace(caption) ? "HL7 MLLP Tool" : caption;
            MessageTextBlock.Text = message ?? string.Empty;
            ConfigureIcon(image);
            ConfigureButtons(buttons);
        }

        public static MessageBoxResult Show(
            Window? owner,
            string message,
            string caption,
            MessageBoxButton buttons,
            MessageBoxImage image)
        {
            AppMessageBox dialog = new AppMessageBox(message, caption, buttons, image);
            if (owner != null)
            {
                dialog.Owner = owner;
            }

            // Blocks until CloseWithResult or another close ends the dialog; only then is _result
            // final.
            dialog.ShowDialog();
            return dialog._result;
        }

        public static MessageBoxResult Show(Window? owner, string message, string caption)
        {
            return Show(owner, message, caption, MessageBoxButton.OK, MessageBoxImage.None);
        }

        private void ConfigureIcon(MessageBoxImage image)
        {
            // Picks a glyph for Warning, Error and Question; every other image value, None
            // included, gets the default glyph.
            switch (image)
            {
                case MessageBoxImage.Warning:
                    MessageIconTextBlock.Text = "\uE7BA";
                    break;
                case MessageBoxImage.Error:
                    MessageIconTextBlock.Text = "\uEA39";
                    break;
                case MessageBoxImage.Question:
                    MessageIconTextBlock.Text = "\uE897";
                    break;
                default:
                    MessageIconTextBlock.Text = "\uE946";
                    break;
            }
        }

        /// <summary>
        /// Only the buttons for the chosen combination are made visible here. The same value also
        /// selects which button responds to Enter (IsDefault) and which to Escape (IsCancel). With
        /// plain OK, one button takes both roles.
        /// </summary>
        private void ConfigureButtons(MessageBoxButton buttons)
        {
            switch (buttons)
            {
                case MessageBoxButton.OK:
                    OkButton.Visibility = Visibility.Visible;
                    OkButton.IsDefault = true;
                    OkButton.IsCancel = true;
                    break;

                case MessageBoxButton.OKCancel:
                    OkButton.Visibility = Visibility.Visible;
                    CancelButton.Visibility = Visibility.Visible;
                    OkButton.IsDefault = true;
                    CancelButton.IsCancel = true;
                    break;

                case MessageBoxButton.YesNo:
                    YesButton.Visibility = Visibility.Visible;
                    NoButton.Visibility = Visibility.Visible;
                    YesButton.IsDefault = true;
                    NoButton.IsCancel = true;
                    break;

                case MessageBoxButton.YesNoCancel:
                    YesButton.Visibility = Visibility.Visible;
                    NoButton.Visibility = Visibility.Visible;
                    CancelButton.Visibility = Visibility.Visible;
                    YesButton.IsDefault = true;
                    CancelButton.IsCancel = true;
                    break;
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            CloseWithResult(MessageBoxResult.OK);
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            CloseWithResult(MessageBoxResult.Yes);
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            CloseWithResult(MessageBoxResult.No);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            CloseWithResult(MessageBoxResult.Cancel);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape picks the most cautious visible answer. Cancel wins if shown, then No, then
            // OK. For example, YesNo yields No and YesNoCancel yields Cancel.
            if (e.Key != Key.Escape)
            {
                return;
            }

            if (CancelButton.Visibility == Visibility.Visible)
            {
                CloseWithResult(MessageBoxResult.Cancel);
            }
            else if (NoButton.Visibility == Visibility.Visible)
            {
                CloseWithResult(MessageBoxResult.No);
            }
            else
            {
                CloseWithResult(MessageBoxResult.OK);
            }
        }

        private void CloseWithResult(MessageBoxResult result)
        {
            _result = result;
            // In WPF, setting DialogResult on a window opened with ShowDialog closes it. OK and
            // Yes map to true, No and Cancel to false. The exact choice is kept separately in
            // _result.
            DialogResult = result == MessageBoxResult.OK || result == MessageBoxResult.Yes;
        }
    }
}
