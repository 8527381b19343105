using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SkySwitchPro.Communication;
using SkySwitchPro.Models;
using SkySwitchPro.MountProtocol;
using SkySwitchPro.Protocol;
using SkySwitchPro.Services;
using SkySwitchPro.Settings;
using AppMessageBox = SkySwitchPro.Services.AppMessageBox;

namespace SkySwitchPro.ViewModels;

public enum MountTcpUiState
{
    NotConfigured,
    NotTested,
    Connecting,
    Connected,
    NotReachable
}

/// <summary>
/// Switching covers a pulse whose resulting power state is not known in advance.
/// </summary>
internal enum PulseDirection { None, TurningOn, TurningOff, Switching }
