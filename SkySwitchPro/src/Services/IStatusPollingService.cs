/*
 * Declares repeated status polling at a settable Interval, publishing each FullDeviceStatus,
 * polling errors and instability flags, and keeping LastStatus.
 */
using System;
using SkySwitchPro.Models;

namespace SkySwitchPro.Services;

public interface IStatusPollingService
{
    event EventHandler<FullDeviceStatus>? StatusUpdated;
    event EventHandler<Exception>? PollingError;
    event EventHandler<bool>? CommunicationUnstable;

    TimeSpan Interval { get; set; }
    bool IsRunning { get; }
    FullDeviceStatus? LastStatus { get; }

    void Start();
    void Stop();
}
