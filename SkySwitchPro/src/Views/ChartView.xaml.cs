/*
 * Shows the charts screen, with the injected ChartViewModel set as DataContext for its bindings.
 */
using System.Windows.Controls;
using SkySwitchPro.ViewModels;

namespace SkySwitchPro.Views
{
    public partial class ChartView : UserControl
    {
        public ChartView(ChartViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
