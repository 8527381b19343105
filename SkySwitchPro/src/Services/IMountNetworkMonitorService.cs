using System;
using SkySwitchPro.Models;

namespace SkySwitchPro.Services;

public interface IMountNetworkMonitorService
{
    event EventHandler<MountNetworkStatusChangedEventArgs>? StatusChanged;

    MountNetworkStatus CurrentStatus { get; }
    bool IsRunning { get; }
    /// <summary>
    /// IsActive is separate from IsRunning; a running monitor need not be actively probing.
    /// </summary>
    bool IsActive { get; }

    /// <summary>
    /// Tells the monitor whether the connected device is a v2 board.
    /// </summary>
    void SetDeviceIsV2(bool isV2Device);

    /// <summary>
    /// Records that an operation just completed against the mount.
    /// </summary>
    void NotifyPulse();
}
