using CommunityToolkit.Mvvm.ComponentModel;

namespace SkySwitchPro.ViewModels;

/// <summary>
/// Base class for ViewModels
/// </summary>
public abstract partial class BaseViewModel : ObservableObject
{
    /// <summary>
    /// Set by derived view models around long operations, such as a firmware flash.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _busyMessage;
}
