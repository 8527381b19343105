/*
 * Owns one serial port at a time and turns it into a request/answer channel plus a stream of raw
 * lines. ConnectAsync opens the port from the saved settings and starts a background read thread
 * bound to that port object. SendCommandAsync, serialized by a semaphore, publishes a pending
 * prefix and completion source, and the read thread's OnLine fulfils them. ClosePort is the
 * teardown used by reconnect, disconnect, dispose and a lost link; it sets the closing flag and
 * fails any pending answer before closing the port.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SkySwitchPro.Settings;

namespace SkySwitchPro.Communication;

/// <summary>
/// The device's serial link on System.IO.Ports. Commands go out ended by CR; a read loop splits
/// the answers at LF, raises every line and completes the pending command with the line that
/// starts with its expected prefix or with "ERR:".
/// </summary>
public sealed class SerialDeviceConnection : IDeviceConnection, IDisposable
{
    /// <summary>
    /// Consecutive failed commands (timeouts, IO or invalid-operation errors) are counted against
    /// this; any successful answer resets the count.
    /// </summary>
    private const int CriticalErrorThreshold = 5;
    private const string ErrorPrefix = "ERR:";

    private readonly ISettingsService _settingsService;
    private readonly ILogger<SerialDeviceConnection> _logger;
    /// <summary>
    /// Allows one SendCommandAsync at a time, because there is a single pending-answer slot.
    /// </summary>
    private readonly SemaphoreSlim _commandLock = new(1, 1);
    /// <summary>
    /// Guards _pendingPrefix and _pendingAnswer, which the caller's thread sets and clears while
    /// the read thread reads and completes them.
    /// </summary>
    private readonly object _pendingSync = new();
    private SerialPort? _port;
    private Thread? _readThread;
    /// <summary>
    /// Set by ClosePort before the port is closed, so the read loop stops and treats its final
    /// exception as deliberate; volatile because the read thread polls it.
    /// </summary>
    private volatile bool _closing;
    private string? _pendingPrefix;
    private TaskCompletionSource<string>? _pendingAnswer;
    /// <summary>
    /// Accessed through Interlocked because the failure count and the success reset can run on
    /// different threads.
    /// </summary>
    private int _consecutiveFailures;

    public SerialDeviceConnection(ISettingsService settingsService, ILogger<SerialDeviceConnection> logger)
    {
        _settingsService = settingsService;
        _logger = logger;
    }

    public event EventHandler<bool>? ConnectionStatusChanged;
    public event EventHandler? CriticalErrorThresholdReached;
    public event EventHandler<string>? ConnectionLost;
    public event EventHandler<string>? LineReceived;

    /// <summary>
    /// Reports false during teardown even while the port object still reports open.
    /// </summary>
    public bool IsConnected => _port?.IsOpen == true && !_closing;
    public string PortName { get; private set; } = string.Empty;
    public int BaudRate { get; private set; }

    public string[] GetAvailablePorts() => SerialPort.GetPortNames();

    public Task ConnectAsync(string portName, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(portName))
            throw new ArgumentException("Port name must not be empty.", nameof(portName));

        // A reconnect ends the old port and its read thread first; ClosePort itself raises no
        // event.
        ClosePort();

        var settings = _settingsService.Current.SerialPort;
        // Enum.Parse ignores case here, so "none" gives Parity.None; text that is not an enum name
        // throws before any port is opened.
        var port = new SerialPort(portName, settings.BaudRate, Enum.Parse<Parity>(settings.Parity, true),
            settings.DataBits, Enum.Parse<StopBits>(settings.StopBits, true))
        {
            ReadTimeout = settings.ReadTimeout,
            WriteTimeout = settings.WriteTimeout,
            Encoding = Encoding.ASCII
        };
        port.Open();
        // Discards bytes received before the read loop starts, so they are not read as answers.
        port.DiscardInBuffer();

        // Reset only after Open succeeded; if Open throws, the earlier ClosePort has left _port
        // null.
        _closing = false;
        _consecutiveFailures = 0;
        _port = port;
        PortName = portName;
        BaudRate = settings.BaudRate;
        // The thread captures this port instance, so after a reconnect the old loop can tell by
        // reference that it no longer owns _port.
        _readThread = new Thread(() => ReadLoop(port)) { IsBackground = true, Name = "SerialDeviceConnection read loop" };
        _readThread.Start();

        _logger.LogInformation("Serial port {Port} opened at {Baud} baud", portName, settings.BaudRate);
        ConnectionStatusChanged?.Invoke(this, true);
        return Task.CompletedTask;
    }

    public Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        // Captured before ClosePort nulls _port, so the closed event fires only when a port was
        // held.
        var wasOpen = _port is not null;
        ClosePort();
        if (wasOpen)
        {
            _logger.LogInformation("Serial port {Port} closed", PortName);
            ConnectionStatusChanged?.Invoke(this, false);
        }
        return Task.CompletedTask;
    }

    public async Task<string> SendCommandAsync(string command, string? expectedPrefix = null, CancellationToken cancellationToken = default)
    {
        // Cancellation while waiting for the lock throws before anything is sent.
        await _commandLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var port = _port;
            if (port is null || !IsConnected)
                throw new InvalidOperationException("Device is not connected.");

            // Keeps the awaiting caller from resuming on the read thread while OnLine still holds
            // _pendingSync.
            var answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The slot is published before the write, so an answer that arrives right after the
            // write can still be matched.
            lock (_pendingSync)
            {
                _pendingPrefix = expectedPrefix;
                _pendingAnswer = answer;
            }

            try
            {
                Write(port, command);
                // The port's ReadTimeout is also the answer deadline; with 1000 ms and no matching
                // line, WaitAsync throws TimeoutException. An answer failed by ClosePort surfaces
                // here as IOException.
                var line = await answer.Task.WaitAsync(TimeSpan.FromMilliseconds(port.ReadTimeout), cancellationToken).ConfigureAwait(false);
                Interlocked.Exchange(ref _consecutiveFailures, 0);
                return line;
            }
            catch (TimeoutException)
            {
                RecordFailure();
                throw new TimeoutException($"No answer to '{command}' within {port.ReadTimeout} ms.");
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException)
            {
                // Cancellation is not counted as a failure; only these exceptions and timeouts
                // are.
                RecordFailure();
                throw;
            }
            finally
            {
                // Cleared on every exit, so a late answer is no longer matched to this command and
                // only reaches LineReceived.
                lock (_pendingSync)
                {
                    _pendingPrefix = null;
                    _pendingAnswer = null;
                }
            }
        }
        finally
        {
            _commandLock.Release();
        }
    }

    /// <summary>
    /// Writes without the command lock, without awaiting an answer and without failure counting.
    /// </summary>
    public Task SendAsync(string command, CancellationToken cancellationToken = default)
    {
        var port = _port ?? throw new InvalidOperationException("Device is not connected.");
        Write(port, command);
        return Task.CompletedTask;
    }

    private static void Write(SerialPort port, string command) => port.Write(command + "\r");

    private void RecordFailure()
    {
        // The fifth consecutive failure brings the count to 5, raises the event once and restarts
        // at 0, so the tenth raises it again.
        if (Interlocked.Increment(ref _consecutiveFailures) < CriticalErrorThreshold)
            return;
        Interlocked.Exchange(ref _consecutiveFailures, 0);
        _logger.LogWarning("{Count} device commands failed in a row", CriticalErrorThreshold);
        CriticalErrorThresholdReached?.Invoke(this, EventArgs.Empty);
    }

    private void ReadLoop(SerialPort port)
    {
        // Each byte is cast straight to a char, which matches the ASCII encoding.
        var buffer = new byte[256];
        var line = new StringBuilder();
        try
        {
            while (!_closing)
            {
                int read;
                try
                {
                    // A timeout here only means no data yet; the loop goes round and rechecks
                    // _closing.
                    read = port.BaseStream.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }

                // A zero-byte read is treated as a lost link and handled by the catch below.
                if (read == 0)
                    throw new IOException("The serial port reported end of stream.");

                for (int i = 0; i < read; i++)
                {
                    var c = (char)buffer[i];
                    // CR is dropped wherever it appears, so CRLF and LF endings yield the same
                    // line; a trailing partial line waits for its LF.
                    if (c == '\n')
                    {
                        OnLine(line.ToString());
                        line.Clear();
                    }
                    else if (c != '\r')
                    {
                        line.Append(c);
                    }
                }
            }
        }
        catch (Exception ex) when (!_closing && ReferenceEquals(port, _port))
        {
            // Reached only when no close was requested and this loop's port is still the current
            // one; a loop from a replaced port falls to the quiet catch.
            _logger.LogWarning(ex, "Serial connection on {Port} lost", PortName);
            ClosePort();
            ConnectionLost?.Invoke(this, ex.Message);
            ConnectionStatusChanged?.Invoke(this, false);
        }
        catch (Exception ex)
        {
            // The port was closed on purpose; the read that it cut short ends the loop.
            _logger.LogDebug(ex, "Serial read loop ended");
        }
    }

    /// <summary>
    /// Runs on the read thread for each complete line. With prefix "GPS:", a "SYS:..." line is
    /// skipped and "ERR:5" completes the command; a null prefix takes the next line.
    /// </summary>
    private void OnLine(string line)
    {
        lock (_pendingSync)
        {
            if (_pendingAnswer is not null
                && (_pendingPrefix is null
                    || line.StartsWith(_pendingPrefix, StringComparison.Ordinal)
                    || line.StartsWith(ErrorPrefix, StringComparison.Ordinal)))
            {
                _pendingAnswer.TrySetResult(line);
                // Cleared so later lines cannot answer the same command.
                _pendingAnswer = null;
            }
        }

        // Every line, matched or not, is raised here, outside the lock.
        LineReceived?.Invoke(this, line);
    }

    private void ClosePort()
    {
        // Repeated calls return here once _port is null.
        var port = _port;
        if (port is null)
            return;

        // The flag is set and _port cleared before Close, so the read that Close cuts short is
        // taken as deliberate, not as a lost link.
        _closing = true;
        _port = null;
        // Fails the waiting command at once instead of leaving it to its timeout.
        lock (_pendingSync)
            _pendingAnswer?.TrySetException(new IOException("The serial port was closed."));
        // Close errors are only logged, so teardown always reaches Dispose.
        try
        {
            port.Close();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Closing serial port failed");
        }
        port.Dispose();
    }

    public void Dispose() => ClosePort();
}
