/*
 * Prompt window that shows the given text and preselects the default value so it can be typed
 * over. OK sets DialogResult true, and ResponseText reads the box's current text.
 */
using System.Windows;

namespace SkySwitchPro.Views
{
    public partial class InputDialog : Window
    {
        public string ResponseText => InputTextBox.Text;

        public InputDialog(string prompt, string defaultValue = "")
        {
            InitializeComponent();
            
            PromptText.Text = prompt;
            InputTextBox.Text = defaultValue;
            InputTextBox.Focus();
            InputTextBox.SelectAll();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
