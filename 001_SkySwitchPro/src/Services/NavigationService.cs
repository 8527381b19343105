using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace SkySwitchPro.Services;

public enum AppView
{
    Status,
    Config,
    Charts,
    About
}

public interface INavigationService
{
    System.Windows.Controls.UserControl? CurrentView { get; }
    AppView? CurrentAppView { get; }
    event EventHandler<AppView>? ViewChanged;
    /// <summary>
    /// Raises ViewChanged after the switch.
    /// </summary>
    void NavigateTo(AppView view);
}
