/*
 * Tracks the pause after a pulse. Start loads the configured seconds and starts a one-second
 * timer, each Tick takes one off and stops the timer at zero, and Stop clears the count at once.
 * State changes happen under _sync, and Changed is raised after the lock is released.
 */
using System;
using System.Threading;
using SkySwitchPro.Settings;

namespace SkySwitchPro.Services;

/// <summary>
/// Counts Device.PulseCooldownSeconds down once a second after a pulse, raising Changed at
/// every step.
/// </summary>
public sealed class PulseCooldownService : IPulseCooldownService, IDisposable
{
    private readonly ISettingsService _settingsService;
    private readonly object _sync = new();
    private Timer? _timer;
    private int _remaining;

    public PulseCooldownService(ISettingsService settingsService) => _settingsService = settingsService;

    public int Remaining { get { lock (_sync) return _remaining; } }
    public bool IsCoolingDown => Remaining > 0;
    public event EventHandler? Changed;

    public void Start()
    {
        lock (_sync)
        {
            _timer?.Dispose();
            // A negative setting counts as 0, and 0 starts no timer, though Changed still fires
            // once.
            _remaining = Math.Max(0, _settingsService.Current.Device.PulseCooldownSeconds);
            _timer = _remaining > 0 ? new Timer(_ => Tick(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1)) : null;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Stop()
    {
        lock (_sync)
        {
            _timer?.Dispose();
            _timer = null;
            _remaining = 0;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Tick()
    {
        lock (_sync)
        {
            // Ignores a callback already queued when Stop or the last tick ran. Example: a setting
            // of 3 raises Changed with 3 at Start, then with 2, 1 and 0.
            if (_remaining <= 0)
                return;
            if (--_remaining == 0)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose() => _timer?.Dispose();
}
