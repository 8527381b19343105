/*
 * Contract for an asynchronous telescope choice that yields an AscomChooserResult.
 */
using System.Threading;
using System.Threading.Tasks;
using SkySwitchPro.Models;

namespace SkySwitchPro.Services
{
    public interface IAscomChooserService
    {
        /// <summary>
        /// currentProgId may be null; the token defaults to none.
        /// </summary>
        Task<AscomChooserResult> ChooseTelescopeAsync(string? currentProgId, CancellationToken cancellationToken = default);
    }
}
