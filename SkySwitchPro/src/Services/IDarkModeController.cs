/*
 * Declares the dark mode switch: ApplyAsync returns a bool, and IsApplying reports an apply in
 * progress.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace SkySwitchPro.Services;

public interface IDarkModeController
{
    bool IsApplying { get; }
    Task<bool> ApplyAsync(bool darkMode, CancellationToken cancellationToken = default);
}
