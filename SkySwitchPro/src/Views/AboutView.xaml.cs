/*
 * Shows the About screen, with the injected AboutViewModel set as DataContext for its bindings.
 */
using System.Windows.Controls;
using SkySwitchPro.ViewModels;

namespace SkySwitchPro.Views
{
    public partial class AboutView : UserControl
    {
        public AboutView(AboutViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
