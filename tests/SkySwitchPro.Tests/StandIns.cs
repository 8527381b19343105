using System.Diagnostics;

namespace SkySwitchPro.Tests;

/// <summary>The device stand-in behind socat on a pseudo-terminal, opened as a serial port.</summary>
public sealed class DeviceStandIn : IDisposable
{
    private Process? _socat;

    public DeviceStandIn(string? path = null)
    {
        PortPath = path ?? Path.Combine(Path.GetTempPath(), $"skyswitch-{Guid.NewGuid():N}");
        Start();
    }

    public string PortPath { get; }

    public void Start()
    {
        var device = Path.Combine(AppContext.BaseDirectory, "SkySwitchDevice.dll");
        _socat = Process.Start(new ProcessStartInfo("socat",
            $"pty,raw,echo=0,link={PortPath} EXEC:\"dotnet {device}\"") { UseShellExecute = false })!;
        var watch = Stopwatch.StartNew();
        while (!File.Exists(PortPath) && watch.Elapsed < TimeSpan.FromSeconds(5))
            Thread.Sleep(20);
    }

    /// <summary>Stops (SIGSTOP) and resumes (SIGCONT) the device process, which then answers late.</summary>
    public void Pause() => Signal("STOP");
    public void Resume() => Signal("CONT");

    private void Signal(string signal) =>
        Process.Start("pkill", $"-{signal} -f {Path.GetFileName(PortPath)}")!.WaitForExit();

    public void Stop()
    {
        _socat?.Kill(entireProcessTree: true);
        _socat?.WaitForExit();
        _socat = null;
        File.Delete(PortPath);
    }

    public void Dispose() => Stop();
}

/// <summary>The mount stand-in on 127.0.0.1 at a free port.</summary>
public sealed class MountStandIn : IDisposable
{
    private readonly Process _process;

    public MountStandIn()
    {
        var mount = Path.Combine(AppContext.BaseDirectory, "TenMicronMount.dll");
        _process = Process.Start(new ProcessStartInfo("dotnet", $"{mount} 0") { RedirectStandardOutput = true, UseShellExecute = false })!;
        Port = int.Parse(_process.StandardOutput.ReadLine()!.Split(' ')[1]);
    }

    public int Port { get; }
    public string ConnectionId => $"127.0.0.1:{Port}";

    /// <summary>
    /// Stops (SIGSTOP) and resumes (SIGCONT) the mount process, which then answers late. The stop
    /// takes effect a moment after kill returns, so Pause waits for it.
    /// </summary>
    public void Pause()
    {
        Process.Start("kill", $"-STOP {_process.Id}")!.WaitForExit();
        while (!File.ReadAllText($"/proc/{_process.Id}/stat").Contains(") T "))
            Thread.Sleep(5);
    }

    public void Resume() => Process.Start("kill", $"-CONT {_process.Id}")!.WaitForExit();

    public async Task<MountProtocol.TenMicronTcpClient> ConnectAsync()
    {
        var client = new MountProtocol.TenMicronTcpClient("127.0.0.1", Port);
        await client.ConnectAsync();
        return client;
    }

    /// <summary>The stand-in's clock minus this machine's, from the sample with the shortest round trip.</summary>
    public async Task<double> ClockOffsetMsAsync()
    {
        await using var client = await ConnectAsync();
        var best = (RttMs: double.MaxValue, OffsetMs: 0.0);
        for (int i = 0; i < 5; i++)
        {
            var before = DateTime.UtcNow;
            var mountUtc = Services.TcpMountSyncService.JulianDateToUtc(await client.GetJulianDateAsync());
            var after = DateTime.UtcNow;
            if ((after - before).TotalMilliseconds < best.RttMs)
                best = ((after - before).TotalMilliseconds, (mountUtc - (before + (after - before) / 2)).TotalMilliseconds);
        }
        return best.OffsetMs;
    }

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
    }
}
