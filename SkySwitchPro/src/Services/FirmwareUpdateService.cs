/*
 * Declares the firmware update contract: UpdateAsync takes a package zip path and a serial port
 * name, reports progress and raises OutputReceived with text, while the stage enum runs from
 * package validation through flashing to Completed, Failed or Cancelled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SkySwitchPro.Services;

public enum FirmwareUpdateStage
{
    Idle,
    ValidatingPackage,
    ExtractingPackage,
    LocatingFirmware,
    VerifyingChecksum,
    ReadingMetadata,
    LocatingAvrdude,
    Flashing,
    CleaningUp,
    Completed,
    Failed,
    Cancelled
}

public interface IFirmwareUpdateService
{
    event EventHandler<string>? OutputReceived;

    Task<FirmwareUpdateResult> UpdateAsync(
        string packageZipPath,
        string portName,
        IProgress<FirmwareUpdateProgress>? progress,
        CancellationToken cancellationToken = default);
}
