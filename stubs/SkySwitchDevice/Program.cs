// Stand-in for the SkySwitch serial device (CH340 USB adapter, AVR firmware), which is not here.
// It speaks the device's line protocol (as the app's FirmwareProtocolParser reads it) on standard
// input and output from its own simulated state, and switches to an STK500 v1 bootloader when a
// command starts with the sync bytes 0x30 0x20, so avrdude's "arduino" programmer can write and
// verify.
// Run it behind socat so the app opens it as a serial port:
//   socat pty,raw,echo=0,link=/tmp/skyswitch EXEC:"dotnet SkySwitchDevice.dll"
using System.Globalization;
using System.Text;

var device = new SimulatedDevice();
var input = Console.OpenStandardInput();
var output = Console.OpenStandardOutput();
var pending = new List<byte>();
var chunk = new byte[4096];
int read;
while ((read = input.Read(chunk, 0, chunk.Length)) > 0)
{
    pending.AddRange(chunk.AsSpan(0, read).ToArray());
    byte[]? reply;
    while ((reply = device.Process(pending)) is not null)
    {
        output.Write(reply);
        output.Flush();
    }
}

internal sealed class SimulatedDevice
{
    private const byte Eop = 0x20, InSync = 0x14, Ok = 0x10, NoSync = 0x15;
    private static readonly byte[] Signature = [0x1E, 0x95, 0x0F];

    private readonly DateTime _startedUtc = DateTime.UtcNow;
    private readonly byte[] _flash = Enumerable.Repeat((byte)0xFF, 32 * 1024).ToArray();
    private readonly byte[] _eeprom = Enumerable.Repeat((byte)0xFF, 1024).ToArray();
    private bool _mountPowerOn = true;
    private bool _darkMode;
    private bool _bootloader;
    private int _address;

    /// <summary>Consumes one whole command from <paramref name="pending"/> and returns its reply; null when none is complete yet.</summary>
    public byte[]? Process(List<byte> pending)
    {
        while (pending.Count > 0)
        {
            if (!_bootloader && pending[0] == 0x30)
            {
                if (pending.Count < 2)
                    return null;
                _bootloader = pending[1] == Eop;
            }

            if (_bootloader)
                return ProcessBootloader(pending);

            var end = pending.IndexOf((byte)'\r');
            if (end < 0)
                return null;
            var line = Encoding.ASCII.GetString(pending.GetRange(0, end).ToArray()).Trim('\n', ' ');
            pending.RemoveRange(0, end + 1);
            if (line.Length > 0)
                return Encoding.ASCII.GetBytes(Answer(line) + "\n");
        }
        return null;
    }

    private string Answer(string command)
    {
        var parts = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var argument = parts.Length > 1 ? parts[1] : null;
        return parts[0] switch
        {
            "INFO" => "INFO:SKYSWITCH,1,0.1.0",
            "HW" => "HW:SKYSWITCH PRO V2",
            "SN" => "SN:SSP2-000123",
            "SYS" => "SYS:" + SystemPayload(),
            "MNT" => "MNT:" + MountPayload(),
            "WX" => "WX:" + WeatherPayload(),
            "GPS" => "GPS:" + GpsPayload(),
            "ALL" => $"ALL:SYS:{SystemPayload()}|MNT:{MountPayload()}|WX:{WeatherPayload()}|GPS:{GpsPayload()}",
            "PULSE" when int.TryParse(argument, NumberStyles.None, CultureInfo.InvariantCulture, out var ms) && ms > 0 => Pulse(),
            "DARK" when argument is "0" or "1" => SetDark(argument == "1"),
            "PULSE" or "DARK" => "ERR:bad argument",
            _ => "ERR:unknown command"
        };
    }

    private string Pulse()
    {
        // The pulse presses the mount's power button, which toggles its power.
        _mountPowerOn = !_mountPowerOn;
        return "PULSE:OK";
    }

    private string SetDark(bool on)
    {
        _darkMode = on;
        return "DARK:OK";
    }

    private string SystemPayload() =>
        FormattableString.Invariant($"UP={(long)(DateTime.UtcNow - _startedUtc).TotalSeconds},VIN=12.2");

    private string MountPayload() => _mountPowerOn ? "PWR=1" : "PWR=0";

    private static string WeatherPayload() => "T=11.5,P=954.2,H=62.0";

    private static string GpsPayload()
    {
        // UTC comes from the machine's clock; UAGEMS says how long ago the reported second began.
        var now = DateTime.UtcNow;
        return "OK=1,VALID=1,BAT=1,LAT=48.137154,LON=11.576124,ALT=519.6,SAT=9,HDOP=0.9,VDOP=1.3,VIS=14,FIX3D=1,SNR=38,AGE=1,"
               + FormattableString.Invariant($"UTC=1,HMS={now:HHmmss},DATE={now:yyMMdd},UAGE=0,UAGEMS={now.Millisecond},USRC=RMC,DOK=1,DAGE=0");
    }

    /// <summary>STK500 v1: each command ends with 0x20 and is answered 0x14 [data] 0x10.</summary>
    private byte[]? ProcessBootloader(List<byte> pending)
    {
        var length = CommandLength(pending);
        if (length is null || pending.Count < length)
            return null;

        var command = pending.GetRange(0, length.Value).ToArray();
        pending.RemoveRange(0, length.Value);
        if (command[^1] != Eop)
            return [NoSync];

        byte[] data = [];
        switch (command[0])
        {
            case 0x41: // get parameter: hardware 2, software 4.4, anything else 3
                data = [command[1] switch { 0x80 => 2, 0x81 => 4, 0x82 => 4, _ => 3 }];
                break;
            case 0x51: // leave programming mode: back to the line protocol
                _bootloader = false;
                break;
            case 0x55: // load address (words for flash, bytes for EEPROM; the memory type decides later)
                _address = command[1] | command[2] << 8;
                break;
            case 0x56: // universal SPI command: fuses and lock bits read as 0
                data = [0x00];
                break;
            case 0x64: // program page
                command.AsSpan(4, (command[1] << 8) | command[2]).CopyTo(Memory(command[3]).AsSpan(Offset(command[3])));
                break;
            case 0x74: // read page
                data = Memory(command[3]).AsSpan(Offset(command[3]), (command[1] << 8) | command[2]).ToArray();
                break;
            case 0x75: // read signature
                data = Signature;
                break;
        }

        return [InSync, .. data, Ok];
    }

    private byte[] Memory(byte type) => type == (byte)'E' ? _eeprom : _flash;

    private int Offset(byte type) => type == (byte)'E' ? _address : _address * 2;

    private static int? CommandLength(List<byte> pending) => pending[0] switch
    {
        0x41 => 3,
        0x40 => 4,
        0x42 => 22,
        0x45 => pending.Count < 2 ? null : pending[1] + 2,
        0x55 => 4,
        0x56 => 6,
        0x64 => pending.Count < 3 ? null : 5 + ((pending[1] << 8) | pending[2]),
        0x74 => 5,
        _ => 2
    };
}
