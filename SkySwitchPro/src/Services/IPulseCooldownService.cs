/*
 * Declares a cooldown with a remaining count, a Changed event, Start and Stop.
 */
using System;

namespace SkySwitchPro.Services;

public interface IPulseCooldownService
{
    int Remaining { get; }
    bool IsCoolingDown { get; }
    event EventHandler? Changed;
    void Start();
    void Stop();
}
