using System;
using System.Windows;
using SkySwitchPro.Models;
using SkySwitchPro.Services;
using SkySwitchPro.Settings;
using SkySwitchPro.ViewModels;
using SkySwitchPro.Views;

namespace SkySwitchPro
{
    public partial class MainWindow : Window
    {
        private readonly INavigationService _navigationService;
        private readonly MainWindowViewModel _viewModel;
        private readonly ISettingsService _settingsService;

        public MainWindow(INavigationService navigationService, MainWindowViewModel viewModel, ISettingsService settingsService)
        {
            InitializeComponent();

            _navigationService = navigationService;
            _viewModel = viewModel;
            _settingsService = settingsService;
            DataContext = _viewModel;

            _navigationService.ViewChanged += OnViewChanged;

            // Start with the Config view; switch to Status only if the mount settings look valid
            _navigationService.NavigateTo(AppView.Config);
            // Tags mark the active menu button; they are strings "True"/"False", not booleans, so
            // any style trigger must compare against those exact strings.
            BtnConfig.Tag = "True";
            BtnStatus.Tag = "False";

            // Capture the window height once the layout has settled, and lock it.
            ContentRendered += OnFirstContentRendered;
        }

        private void OnFirstContentRendered(object? sender, EventArgs e)
        {
            // Unsubscribe first so the height lock and the configuration check run only on the
            // first render.
            ContentRendered -= OnFirstContentRendered;

            // Lock height: read the rendered height and freeze it
            SizeToContent = SizeToContent.Manual;
            // With SizeToContent switched to Manual, the height measured from content is kept, so
            // later views cannot resize the window vertically.
            Height = ActualHeight;

            // Check whether the mount TCP connection has been configured
            MountConnectionSettings conn = _settingsService.Current.MountConnection;
            // Port must be 1 to 65535; a blank or whitespace host fails the check, but a host is
            // not validated as an address here.
            bool connectionOk = !string.IsNullOrWhiteSpace(conn.TcpHost)
                                && conn.TcpPort > 0
                                && conn.TcpPort <= 65535;

            if (!connectionOk)
            {
                MessageBox.Show(this,
                    "Mount TCP connection has not been configured yet.\n" +
                    "Please configure the mount IP address and port in the Config tab.",
                    "Configuration required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Stay on Config tab and put cursor in the IP field
                BtnConfig.Tag = "True";
                BtnStatus.Tag = "False";
                // Navigating again replaces the current view, so focus must be deferred until the
                // new ConfigView is laid out.
                _navigationService.NavigateTo(AppView.Config);

                // Defer focus until after the view is rendered
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
                {
                    // Focus is set only if the current view is still the ConfigView when the
                    // deferred call runs.
                    if (_navigationService.CurrentView is ConfigView cv)
                        cv.FocusTcpHostField();
                });
            }
            else
            {
                // Config is complete — switch to Status view
                _navigationService.NavigateTo(AppView.Status);
                BtnStatus.Tag = "True";
                BtnConfig.Tag = "False";
            }
        }

        private void Menu_Click(object sender, RoutedEventArgs e)
        {
            // Only Button senders are handled; each button's x:Name selects the view, so renaming
            // a button in XAML breaks navigation.
            if (sender is not System.Windows.Controls.Button btn) return;

            // Update tags for all menu buttons
            BtnStatus.Tag = "False";
            BtnConfig.Tag = "False";
            BtnCharts.Tag = "False";
            BtnAbout.Tag = "False";

            // Set the active tag on the clicked button
            btn.Tag = "True";

            // Navigate to the selected view
            switch (btn.Name)
            {
                case "BtnStatus":
                    _navigationService.NavigateTo(AppView.Status);
                    break;
                case "BtnConfig":
                    _navigationService.NavigateTo(AppView.Config);
                    break;
                case "BtnCharts":
                    _navigationService.NavigateTo(AppView.Charts);
                    break;
                case "BtnAbout":
                    _navigationService.NavigateTo(AppView.About);
                    break;
            }
        }

        /// <summary>
        /// Fired by the navigation service after CurrentView changes; the view object itself
        /// becomes the content.
        /// </summary>
        private void OnViewChanged(object? sender, AppView e)
        {
            // Set content directly (not via an intermediary ViewModel)
            ContentHost.Content = _navigationService.CurrentView;
        }

        protected override void OnClosed(EventArgs e)
        {
            _navigationService.ViewChanged -= OnViewChanged;

            // Explicitly dispose the current view's DataContext if present
            if (ContentHost.Content is System.Windows.FrameworkElement fe && fe.DataContext is IDisposable disposableVm)
            {
                // Only the view shown at close is disposed; views navigated away from earlier are
                // not touched here. Exceptions are swallowed so shutdown continues.
                try { disposableVm.Dispose(); } catch { }
            }

            try
            {
                // Also dispose main view model
                _viewModel.Dispose();
            }
            catch { }

            // Called last so both view models are disposed before base close handling.
            base.OnClosed(e);
        }
    }
}
