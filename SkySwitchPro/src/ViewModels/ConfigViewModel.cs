using CommunityToolkit.Mvvm.ComponentModel;
using SkySwitchPro.Settings;

namespace SkySwitchPro.ViewModels;

/// <summary>
/// The mount's TCP host, saved to settings whenever the view hands a new value over.
/// </summary>
public partial class ConfigViewModel : BaseViewModel
{
    private readonly ISettingsService _settingsService;

    [ObservableProperty]
    private string _mountTcpHost;

    public ConfigViewModel(ISettingsService settingsService)
    {
        _settingsService = settingsService;
        _mountTcpHost = settingsService.Current.MountConnection.TcpHost;
    }

    partial void OnMountTcpHostChanged(string value)
    {
        var settings = _settingsService.Current;
        settings.MountConnection.TcpHost = value.Trim();
        _ = _settingsService.SaveAsync(settings);
    }
}
