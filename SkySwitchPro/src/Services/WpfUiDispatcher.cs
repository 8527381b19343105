/*
 * Runs actions on the WPF UI thread.
 */
using System;
using System.Windows;

namespace SkySwitchPro.Services;

/// <summary>
/// <see cref="IUiDispatcher"/> on the WPF application's dispatcher.
/// </summary>
public sealed class WpfUiDispatcher : IUiDispatcher
{
    /// <summary>
    /// Read from Application.Current on every call rather than cached.
    /// </summary>
    private static System.Windows.Threading.Dispatcher Dispatcher => Application.Current.Dispatcher;

    public bool CheckAccess() => Dispatcher.CheckAccess();

    public void Invoke(Action action) => Dispatcher.Invoke(action);

    public void BeginInvoke(Action action) => Dispatcher.BeginInvoke(action);

    /// <summary>
    /// Same as BeginInvoke: it queues the action and returns without waiting, while Invoke blocks
    /// until the action has run.
    /// </summary>
    public void Post(Action action) => Dispatcher.BeginInvoke(action);
}
