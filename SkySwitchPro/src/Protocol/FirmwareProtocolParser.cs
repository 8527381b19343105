/*
 * Turns the firmware's text answers into model objects. Each Parse method first checks the
 * expected leading word, then splits the rest into keys matched without regard to case, with
 * trimmed values. Typed fields are read through small helpers in the invariant culture.
 * ParseFullStatus splits an ALL: answer at '|' and hands each section to the matching parser.
 * Malformed input surfaces as FormatException from the prefix check, from a field without '=' or
 * from an unparsable number, and as OverflowException from a number too large for its type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SkySwitchPro.Models;

namespace SkySwitchPro.Protocol;

/// <summary>
/// Parses the firmware's answer lines: "WORD:payload", the payload a comma-separated list of
/// KEY=value pairs (INFO, HW and SN carry plain values). A missing key or an empty value reads
/// as null, or false for a plain flag.
/// </summary>
public sealed class FirmwareProtocolParser : IProtocolParser
{
    public SystemStatus ParseSystemStatus(string response)
    {
        var values = ParseKeyValues(response, "SYS:");
        return new SystemStatus
        {
            UptimeSeconds = ReadLong(values, "UP"),
            SupplyVoltage = ReadDouble(values, "VIN")
        };
    }

    /// <summary>
    /// PWR=1 is On and PWR=0 is Off; any other number or a missing key gives Unknown, but a
    /// non-numeric value throws from int.Parse.
    /// </summary>
    public MountStatus ParseMountStatus(string response)
    {
        var values = ParseKeyValues(response, "MNT:");
        return new MountStatus
        {
            PowerState = ReadInt(values, "PWR") switch
            {
                1 => MountPowerState.On,
                0 => MountPowerState.Off,
                _ => MountPowerState.Unknown
            }
        };
    }

    public WeatherData ParseWeatherData(string response)
    {
        var values = ParseKeyValues(response, "WX:");
        return new WeatherData
        {
            Temperature = ReadDouble(values, "T"),
            Pressure = ReadDouble(values, "P"),
            Humidity = ReadDouble(values, "H")
        };
    }

    /// <summary>
    /// Timestamp is the time of parsing on this machine, not a device time. USRC is compared with
    /// case, so "rmc" or any other text maps to None.
    /// </summary>
    public GpsData ParseGpsData(string response)
    {
        var values = ParseKeyValues(response, "GPS:");
        return new GpsData
        {
            GpsOk = ReadBool(values, "OK"),
            GpsValid = ReadBool(values, "VALID"),
            GpsBatOk = ReadBool(values, "BAT"),
            Latitude = ReadDouble(values, "LAT"),
            Longitude = ReadDouble(values, "LON"),
            Elevation = ReadDouble(values, "ALT"),
            Satellites = ReadInt(values, "SAT"),
            Hdop = ReadDouble(values, "HDOP"),
            Vdop = ReadDouble(values, "VDOP"),
            SatellitesVisible = ReadInt(values, "VIS"),
            Fix3D = ReadBool(values, "FIX3D"),
            Snr = ReadInt(values, "SNR"),
            AgeSeconds = ReadInt(values, "AGE"),
            UtcOk = ReadBool(values, "UTC"),
            UtcHms = ReadUInt(values, "HMS"),
            UtcDate = ReadUInt(values, "DATE"),
            UtcAgeSeconds = ReadInt(values, "UAGE"),
            UtcAgeMilliseconds = ReadInt(values, "UAGEMS"),
            UtcSource = Read(values, "USRC") switch
            {
                "RMC" => UtcSource.RMC,
                "GGA" => UtcSource.GGA,
                _ => UtcSource.None
            },
            UtcDateOk = ReadBool(values, "DOK"),
            UtcDateAgeSeconds = ReadInt(values, "DAGE"),
            Timestamp = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Values here are positional, not KEY=value: "INFO:X,2,1.4" gives model X, protocol 2 and
    /// firmware 1.4, and "INFO:X" leaves both versions null.
    /// </summary>
    public DeviceInfo ParseDeviceInfo(string response)
    {
        var parts = StripPrefix(response, "INFO:").Split(',');
        return new DeviceInfo
        {
            Model = parts[0].Trim(),
            ProtocolVersion = parts.Length > 1 && parts[1].Length > 0 ? parts[1].Trim() : null,
            FirmwareVersion = parts.Length > 2 && parts[2].Length > 0 ? parts[2].Trim() : null
        };
    }

    public string ParseHardwareModel(string response) => StripPrefix(response, "HW:").Trim();

    public string ParseSerialNumber(string response) => StripPrefix(response, "SN:").Trim();

    /// <summary>
    /// Sections are dispatched by their own prefix, so their order does not matter; a repeated
    /// section overwrites the earlier one. An empty "ALL:" yields one empty part, which throws.
    /// </summary>
    public FullDeviceStatus ParseFullStatus(string response)
    {
        var status = new FullDeviceStatus();
        foreach (var part in StripPrefix(response, "ALL:").Split('|'))
        {
            if (part.StartsWith("SYS:", StringComparison.Ordinal)) status.System = ParseSystemStatus(part);
            else if (part.StartsWith("MNT:", StringComparison.Ordinal)) status.Mount = ParseMountStatus(part);
            else if (part.StartsWith("WX:", StringComparison.Ordinal)) status.Weather = ParseWeatherData(part);
            else if (part.StartsWith("GPS:", StringComparison.Ordinal)) status.Gps = ParseGpsData(part);
            else throw new FormatException($"Unknown section in full status: '{part}'");
        }
        return status;
    }

    /// <summary>
    /// The check is ordinal and case-sensitive; a null response also yields FormatException.
    /// </summary>
    private static string StripPrefix(string response, string prefix)
    {
        if (response is null || !response.StartsWith(prefix, StringComparison.Ordinal))
            throw new FormatException($"Expected a '{prefix}' answer but got '{response}'");
        return response[prefix.Length..];
    }

    /// <summary>
    /// Empty entries from doubled or trailing commas are skipped; a pair with no '=' or with '='
    /// first throws. Because keys ignore case, "SYS:UP=5,up=7" keeps UP=7.
    /// </summary>
    private static Dictionary<string, string> ParseKeyValues(string response, string prefix)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in StripPrefix(response, prefix).Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            if (eq <= 0)
                throw new FormatException($"Malformed field '{pair}' in '{response}'");
            values[pair[..eq].Trim()] = pair[(eq + 1)..].Trim();
        }
        return values;
    }

    /// <summary>
    /// An empty value counts as missing.
    /// </summary>
    private static string? Read(Dictionary<string, string> values, string key) =>
        values.TryGetValue(key, out var value) && value.Length > 0 ? value : null;

    /// <summary>
    /// Only the exact text "1" is true; "0", "yes", empty or missing are false.
    /// </summary>
    private static bool ReadBool(Dictionary<string, string> values, string key) => Read(values, key) == "1";

    /// <summary>
    /// NumberStyles.Float accepts a sign, a decimal point and an exponent, such as -12.5 or 1e3,
    /// but no thousands separator.
    /// </summary>
    private static double? ReadDouble(Dictionary<string, string> values, string key) =>
        Read(values, key) is { } v ? double.Parse(v, NumberStyles.Float, CultureInfo.InvariantCulture) : null;

    private static int? ReadInt(Dictionary<string, string> values, string key) =>
        Read(values, key) is { } v ? int.Parse(v, NumberStyles.Integer, CultureInfo.InvariantCulture) : null;

    private static long? ReadLong(Dictionary<string, string> values, string key) =>
        Read(values, key) is { } v ? long.Parse(v, NumberStyles.Integer, CultureInfo.InvariantCulture) : null;

    /// <summary>
    /// NumberStyles.None allows digits only: "123456" parses, but "+123456" throws.
    /// </summary>
    private static uint? ReadUInt(Dictionary<string, string> values, string key) =>
        Read(values, key) is { } v ? uint.Parse(v, NumberStyles.None, CultureInfo.InvariantCulture) : null;
}
