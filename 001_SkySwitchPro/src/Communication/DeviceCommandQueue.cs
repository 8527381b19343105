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
