// Stand-in for a 10Micron mount's TCP command port, which is not here. It listens on 127.0.0.1
// (port from the first argument, 3490 by default; 0 picks a free one) and answers the commands
// that TenMicronTcpClient sends from its own state: a clock kept as an offset from the machine's
// clock (:SUDT sets it to the whole second sent, :NUtim moves it by the milliseconds sent), the
// site, temperature and pressure last set. It prints "LISTENING <port>" once it accepts.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

// Accepts TCP clients forever and serves each on its own task, all sharing one SimulatedMount
// whose lock keeps concurrent commands from interleaving their state changes. Characters build up
// across reads until a '#' closes a command, which is answered and written back straight away; an
// IOException ends that client's session quietly.
var port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 3490;
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"LISTENING {((IPEndPoint)listener.LocalEndpoint).Port}");
Console.Out.Flush();

var mount = new SimulatedMount();
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => ServeAsync(client, mount));
}

static async Task ServeAsync(TcpClient client, SimulatedMount mount)
{
    using (client)
    {
        var stream = client.GetStream();
        var command = new StringBuilder();
        var buffer = new byte[1024];
        try
        {
            int read;
            while ((read = await stream.ReadAsync(buffer)) > 0)
            {
                foreach (var c in Encoding.ASCII.GetString(buffer, 0, read))
                {
                    command.Append(c);
                    if (c != '#')
                        continue;
                    var reply = mount.Answer(command.ToString());
                    command.Clear();
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(reply));
                }
            }
        }
        catch (IOException)
        {
            // The client went away.
        }
    }
}

internal sealed class SimulatedMount
{
    private static readonly DateTime J2000 = new(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    private readonly object _sync = new();
    private TimeSpan _clockOffset = TimeSpan.FromMinutes(-3);
    private string _latitude = "+00*00:00";
    private string _longitude = "+000*00:00";
    private double _elevation;
    private double _temperature = 10.0;
    private double _pressure = 1013.0;

    private DateTime Now => DateTime.UtcNow + _clockOffset;

    /// <summary>One command from ':' to '#'; set commands answer '1' or '0', queries end with '#'.</summary>
    public string Answer(string command)
    {
        var start = command.IndexOf(':');
        var body = start < 0 ? command : command[(start + 1)..^1];
        lock (_sync)
        {
            if (body == "GVN") return "3.1.2#";
            if (body == "GJD1") return ((Now - J2000).TotalDays + 2451545.0).ToString("F8", CultureInfo.InvariantCulture) + "#";
            if (body == "GUDT") return Now.ToString("MM:dd:yy,HH:mm", CultureInfo.InvariantCulture) + "." + Now.Second / 6 + "#";
            if (body == "Gt") return _latitude + "#";
            if (body == "Gg") return _longitude + "#";
            if (body == "Gev") return Signed(_elevation, "0000.0") + "#";
            if (body == "GRTMP") return Signed(_temperature, "000.0") + "#";
            if (body == "GRPRS") return _pressure.ToString("0000.0", CultureInfo.InvariantCulture) + "#";
            if (body.StartsWith("SUDT", StringComparison.Ordinal))
                return Set(DateTime.TryParseExact(body[4..], "yyyy-MM-dd,HH:mm:ss", CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var utc), () => _clockOffset = utc - DateTime.UtcNow);
            if (body.StartsWith("SJD", StringComparison.Ordinal))
                return Set(TryNumber(body[3..], out var jd), () => _clockOffset = J2000.AddDays(jd - 2451545.0) - DateTime.UtcNow);
            if (body.StartsWith("NUtim", StringComparison.Ordinal))
                return (TryNumber(body[5..], out var ms) && Math.Abs(ms) <= 999 ? Apply(() => _clockOffset += TimeSpan.FromMilliseconds(ms)) : "0") + "#";
            if (body.StartsWith("St", StringComparison.Ordinal))
                return Set(IsDms(body[2..], 2), () => _latitude = body[2..]);
            if (body.StartsWith("Sg", StringComparison.Ordinal))
                return Set(IsDms(body[2..], 3), () => _longitude = body[2..]);
            if (body.StartsWith("Sev", StringComparison.Ordinal))
                return Set(TryNumber(body[3..], out var elevation), () => _elevation = elevation);
            if (body.StartsWith("SRTMP", StringComparison.Ordinal))
                return Set(TryNumber(body[5..], out var temperature), () => _temperature = temperature);
            if (body.StartsWith("SRPRS", StringComparison.Ordinal))
                return Set(TryNumber(body[5..], out var pressure), () => _pressure = pressure);
            return "0";
        }
    }

    private static string Set(bool valid, Action apply) => valid ? Apply(apply) : "0";

    private static string Apply(Action apply)
    {
        apply();
        return "1";
    }

    private static bool TryNumber(string text, out double value) =>
        double.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value);

    /// <summary>sDD*MM:SS (latitude) or sDDD*MM:SS (longitude).</summary>
    private static bool IsDms(string text, int degreeDigits) =>
        text.Length == degreeDigits + 7 && text[0] is '+' or '-' && text[degreeDigits + 1] == '*' && text[degreeDigits + 4] == ':';

    private static string Signed(double value, string format) =>
        (value < 0 ? "-" : "+") + Math.Abs(value).ToString(format, CultureInfo.InvariantCulture);
}
