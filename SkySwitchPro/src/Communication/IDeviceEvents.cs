using System;

namespace SkySwitchPro.Communication;

/// <summary>
/// Connection state and raw device traffic for the serial link.
/// </summary>
public interface IDeviceEvents
{
    /// <summary>Raised when connection status changes</summary>
    event EventHandler<bool> ConnectionStatusChanged;

    /// <summary>Raised when too many critical errors occur</summary>
    event EventHandler CriticalErrorThresholdReached;

    /// <summary>Raised when the connection is lost (with reason)</summary>
    event EventHandler<string> ConnectionLost;

    /// <summary>
    /// Raised for every line received from the device.
    /// </summary>
    event EventHandler<string> LineReceived;

    /// <summary>Gets whether a serial connection is currently open.</summary>
    bool IsConnected { get; }
    /// <summary>Gets the serial port name of the connection.</summary>
    string PortName { get; }
    /// <summary>Gets the baud rate of the connection.</summary>
    int BaudRate { get; }
}
