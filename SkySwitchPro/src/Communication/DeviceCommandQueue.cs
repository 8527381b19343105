using System.Threading;
using System.Threading.Tasks;

namespace SkySwitchPro.Communication;

/// <summary>
/// Indicates the urgency of a device command.
/// <see cref="High"/> commands represent user actions or time-critical
/// operations (such as pulse or sync) and may be executed ahead of queued
/// <see cref="Low"/> commands.
/// </summary>
public enum CommandPriority
{
    /// <summary>Low-priority commands (for example background polling).</summary>
    Low = 0,
    /// <summary>High-priority commands such as explicit user actions or
    /// time-critical operations. High priority commands may be executed
    /// ahead of queued <see cref="Low"/> priority commands.</summary>
    High = 1
}

/// <summary>
/// Represents a serialized queue of device commands.
/// </summary>
public interface IDeviceCommandQueue
{
    /// <summary>
    /// Enqueues the specified command and waits until it has been executed
    /// or an error occurs. Returns the device response or error information.
    /// </summary>
    /// <param name="command">the command to send (without terminating CR)</param>
    /// <param name="priority">execution priority indicating urgency</param>
    /// <param name="cancellationToken"></param>
    Task<CommandResult> EnqueueAsync(string command, CommandPriority priority = CommandPriority.High, CancellationToken cancellationToken = default);

    /// <summary>
    /// Enqueue a command that participates in the polling cycle.
    /// </summary>
    Task<CommandResult> EnqueuePollAsync(string command, CancellationToken cancellationToken = default);

    /// <summary>
    /// Aborts any pending commands in the queue (useful when disconnecting).
    /// </summary>
    /// <param name="reason">optional reason message</param>
    void AbortPending(string reason);
}

/// <summary>
/// Sends one command at a time through <see cref="IDeviceCommandChannel"/>; waiting
/// <see cref="CommandPriority.High"/> commands go before <see cref="CommandPriority.Low"/> ones.
/// </summary>
public sealed class DeviceCommandQueue : IDeviceCommandQueue
{
    private const string ErrorPrefix = "ERR:";

    private readonly IDeviceCommandChannel _channel;
    private readonly object _sync = new();
    private readonly Queue<Entry> _high = new();
    private readonly Queue<Entry> _low = new();
    private bool _pumping;

    public DeviceCommandQueue(IDeviceCommandChannel channel) => _channel = channel;

    public Task<CommandResult> EnqueueAsync(string command, CommandPriority priority = CommandPriority.High, CancellationToken cancellationToken = default)
    {
        var entry = new Entry(command, cancellationToken);
        entry.Registration = cancellationToken.Register(() => entry.Completion.TrySetCanceled(cancellationToken));
        bool startPump;
        lock (_sync)
        {
            (priority == CommandPriority.High ? _high : _low).Enqueue(entry);
            startPump = !_pumping;
            _pumping = true;
        }

        if (startPump)
            _ = Task.Run(PumpAsync);
        return entry.Completion.Task;
    }

    public Task<CommandResult> EnqueuePollAsync(string command, CancellationToken cancellationToken = default) =>
        EnqueueAsync(command, CommandPriority.Low, cancellationToken);

    public void AbortPending(string reason)
    {
        Entry[] waiting;
        lock (_sync)
        {
            waiting = [.. _high, .. _low];
            _high.Clear();
            _low.Clear();
        }

        foreach (var entry in waiting)
            entry.Complete(CommandResult.Fail(reason));
    }

    private async Task PumpAsync()
    {
        while (true)
        {
            Entry? entry;
            lock (_sync)
            {
                if (!_high.TryDequeue(out entry) && !_low.TryDequeue(out entry))
                {
                    _pumping = false;
                    return;
                }
            }

            if (entry.Completion.Task.IsCompleted)
                continue;

            CommandResult result;
            try
            {
                var response = await _channel.SendCommandAsync(entry.Command, ExpectedPrefix(entry.Command), entry.CancellationToken).ConfigureAwait(false);
                result = response.StartsWith(ErrorPrefix, StringComparison.Ordinal)
                    ? CommandResult.Fail(response[ErrorPrefix.Length..], response)
                    : CommandResult.Ok(response);
            }
            catch (OperationCanceledException) when (entry.CancellationToken.IsCancellationRequested)
            {
                entry.Completion.TrySetCanceled(entry.CancellationToken);
                entry.Registration.Dispose();
                continue;
            }
            catch (Exception ex)
            {
                result = CommandResult.Fail(ex.Message);
            }

            entry.Complete(result);
        }
    }

    /// <summary>The answer starts with the command's first word and a colon: "PULSE 2000" expects "PULSE:".</summary>
    private static string ExpectedPrefix(string command)
    {
        var space = command.IndexOf(' ');
        return (space < 0 ? command : command[..space]) + ":";
    }

    private sealed class Entry
    {
        public Entry(string command, CancellationToken cancellationToken)
        {
            Command = command;
            CancellationToken = cancellationToken;
        }

        public string Command { get; }
        public CancellationToken CancellationToken { get; }
        public CancellationTokenRegistration Registration { get; set; }
        public TaskCompletionSource<CommandResult> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public void Complete(CommandResult result)
        {
            Completion.TrySetResult(result);
            Registration.Dispose();
        }
    }
}
