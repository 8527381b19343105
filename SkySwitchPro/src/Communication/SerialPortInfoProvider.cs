using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace SkySwitchPro.Communication;

/// <summary>
/// Finds the serial port names of CH340 USB adapters (USB VID_1A86&amp;PID_7523)
/// in the Windows registry.
/// </summary>
public sealed class SerialPortInfoProvider : ISerialPortInfoProvider
{
    /// <summary>
    /// Registry subkey name under the USB enum root; it must match the VID/PID key exactly as
    /// Windows writes it, or no CH340 ports are found.
    /// </summary>
    private const string Ch340HardwareId = @"VID_1A86&PID_7523";
    private const string UsbEnumKeyPath = @"SYSTEM\CurrentControlSet\Enum\USB";

    private readonly ILogger<SerialPortInfoProvider> _logger;

    public SerialPortInfoProvider(ILogger<SerialPortInfoProvider> logger)
    {
        // A null logger fails here at construction rather than later inside the registry catch
        // blocks.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Enumerates USB serial port instances matching the CH340 hardware ID
    /// (VID_1A86&amp;PID_7523) and returns the COM port name of each one,
    /// read from the instance's PortName value. Returns an empty set on any
    /// registry access failure or when no USB enumeration data is present;
    /// callers use the result to prioritise ports.
    /// </summary>
    public IReadOnlyCollection<string> GetCh340PortNames()
    {
        // COM names compare case-insensitively, so "COM3" and "com3" from two instances collapse
        // to one entry.
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);

        try
        {
            using RegistryKey? usb = Registry.LocalMachine.OpenSubKey(UsbEnumKeyPath);
            // A missing USB key is treated as "no CH340 ports", not as an error.
            if (usb is null)
            {
                _logger.LogDebug("USB enumeration registry key not found; skipping CH340 prioritisation");
                return names;
            }

            using RegistryKey? ch340Devices = usb.OpenSubKey(Ch340HardwareId);
            if (ch340Devices is null)
            {
                return names;
            }

            string[] instanceIds = ch340Devices.GetSubKeyNames();
            foreach (string instanceId in instanceIds)
            {
                // Each instance is read in its own try so one unreadable entry does not discard
                // ports already found.
                try
                {
                    using RegistryKey? device = ch340Devices.OpenSubKey(instanceId);
                    using RegistryKey? deviceParams = device?.OpenSubKey("Device Parameters");
                    // Instances without Device Parameters or with a blank PortName are skipped
                    // silently.
                    if (deviceParams?.GetValue("PortName") is string port && !string.IsNullOrWhiteSpace(port))
                    {
                        names.Add(port);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to read CH340 instance {Instance}", instanceId);
                }
            }

            if (names.Count > 0)
            {
                _logger.LogDebug("CH340 ports detected for prioritisation: {Ports}", string.Join(", ", names));
            }
        }
        catch (Exception ex)
        {
            // Any failure yields the names gathered so far, possibly none; this method never
            // throws.
            _logger.LogDebug(ex, "Failed to enumerate CH340 ports from registry");
        }

        return names;
    }
}
