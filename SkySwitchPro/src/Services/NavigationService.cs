/*
 * Switches the window's current view: NavigateTo maps an AppView to a view taken from the service
 * provider, stores it with the enum value, logs the switch and notifies subscribers.
 */
using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace SkySwitchPro.Services;

/// <summary>
/// Each member selects one view type in NavigateTo; any other value is rejected there.
/// </summary>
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

/// <summary>
/// Resolves each view from the service provider and raises ViewChanged after the switch.
/// </summary>
public sealed class NavigationService : INavigationService
{
    private readonly IServiceProvider _services;
    private readonly ILogger<NavigationService> _logger;

    public NavigationService(IServiceProvider services, ILogger<NavigationService> logger)
    {
        _services = services;
        _logger = logger;
    }

    public System.Windows.Controls.UserControl? CurrentView { get; private set; }
    public AppView? CurrentAppView { get; private set; }
    public event EventHandler<AppView>? ViewChanged;

    public void NavigateTo(AppView view)
    {
        // Resolution comes first, so a missing registration or an undefined enum value throws
        // before anything changes, leaving CurrentView, CurrentAppView and listeners untouched.
        CurrentView = view switch
        {
            AppView.Status => _services.GetRequiredService<Views.StatusView>(),
            AppView.Config => _services.GetRequiredService<Views.ConfigView>(),
            AppView.Charts => _services.GetRequiredService<Views.ChartView>(),
            AppView.About => _services.GetRequiredService<Views.AboutView>(),
            _ => throw new ArgumentOutOfRangeException(nameof(view), view, null)
        };
        CurrentAppView = view;
        _logger.LogDebug("Navigated to {View}", view);
        // Raised last, after both properties hold the new view; it fires on every call, even when
        // the view is already current.
        ViewChanged?.Invoke(this, view);
    }
}
