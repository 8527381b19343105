/*
 * Binds the configuration screen to its ConfigViewModel and limits the mount host field to digits
 * and dots, both when typed and when pasted. MainWindow calls FocusTcpHostField after startup.
 */
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using SkySwitchPro.ViewModels;

namespace SkySwitchPro.Views
{
    public partial class ConfigView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Allows only numeric characters and dots
        /// </summary>
        private static readonly Regex _allowedIpChars = new(@"^[0-9.]+$", RegexOptions.Compiled);
        public ConfigView(ConfigViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        /// <summary>
        /// Focus the IP text field and select its content — called by MainWindow after startup.
        /// </summary>
        public void FocusTcpHostField()
        {
            TxtMountTcpHost.Focus();
            TxtMountTcpHost.SelectAll();
        }

        private void IpTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Each typed chunk is tested whole, and setting Handled swallows it, so a letter or
            // colon never reaches the box.
            e.Handled = !_allowedIpChars.IsMatch(e.Text);
        }

        private void IpTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string? pasted = e.DataObject.GetData(typeof(string)) as string;
                // One disallowed character, such as a trailing newline copied with an address,
                // cancels the entire paste instead of filtering it.
                if (pasted is null || !_allowedIpChars.IsMatch(pasted))
                    e.CancelCommand();
            }
            else
            {
                e.CancelCommand();
            }
        }
    }
}
