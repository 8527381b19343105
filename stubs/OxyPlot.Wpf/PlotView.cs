// Stand-in for the OxyPlot.Wpf package (not served on this machine): a plain control that maps
// http://oxyplot.org/wpf to a PlotView with a Model property so the app's XAML builds and binds.
// It renders nothing; on Windows the app references the real OxyPlot.Wpf 2.2.0 instead.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    public class PlotView : Control
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
            nameof(Model), typeof(PlotModel), typeof(PlotView), new PropertyMetadata(null));

        public PlotModel? Model
        {
            get => (PlotModel?)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }
    }
}
