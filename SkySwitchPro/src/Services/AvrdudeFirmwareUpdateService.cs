/*
 * Runs a firmware update as a fixed sequence of stages. It checks that the zip opens, extracts it
 * into a fresh temporary folder and requires exactly one .hex file. It then compares that file's
 * SHA-256 with the first token of the matching .sha256 file, reads the version and MCU from
 * manifest.json, finds avrdude and runs it against the serial port. Each stage is reported to the
 * optional progress sink before it starts, and expected failures go through Failed, which logs,
 * reports the Failed stage and returns a failed result instead of throwing. The temporary folder
 * is removed in the finally block whatever the outcome.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace SkySwitchPro.Services;

/// <summary>
/// Flashes a firmware package (a zip with one Intel HEX file, its .sha256 and manifest.json)
/// with avrdude through the device's bootloader on the serial port.
/// </summary>
public sealed partial class AvrdudeFirmwareUpdateService : IFirmwareUpdateService
{
    /// <summary>
    /// Looked up only at the root of the extracted folder, unlike the .hex file, which may sit in
    /// any subfolder.
    /// </summary>
    private const string ManifestFileName = "manifest.json";
    /// <summary>
    /// Used when the manifest has no mcu string or only a blank one; passed to avrdude's -p option.
    /// </summary>
    private const string DefaultMcu = "atmega328p";

    private readonly ILogger<AvrdudeFirmwareUpdateService> _logger;

    public AvrdudeFirmwareUpdateService(ILogger<AvrdudeFirmwareUpdateService> logger) => _logger = logger;

    /// <summary>
    /// Raised for each non-null line avrdude writes to stdout or stderr, from the process's output
    /// callbacks, so handlers may run on a thread other than the caller's.
    /// </summary>
    public event EventHandler<string>? OutputReceived;

    public async Task<FirmwareUpdateResult> UpdateAsync(
        string packageZipPath,
        string portName,
        IProgress<FirmwareUpdateProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        // A GUID-named folder per call keeps separate updates from sharing files;
        // ExtractToDirectory creates it and the finally block deletes it.
        var tempFolder = Path.Combine(Path.GetTempPath(), "SkySwitchPro-firmware-" + Guid.NewGuid().ToString("N"));
        try
        {
            Report(progress, FirmwareUpdateStage.ValidatingPackage, "Validating firmware package...");
            if (!File.Exists(packageZipPath))
                return Failed(progress, $"Firmware package not found: {packageZipPath}");
            // Opening and at once disposing the archive only checks that it parses as a zip, so a
            // corrupt package gets its own message before anything is extracted.
            try
            {
                using var zip = ZipFile.OpenRead(packageZipPath);
            }
            catch (InvalidDataException)
            {
                return Failed(progress, "The firmware package is not a valid zip file");
            }

            // Cancellation is checked between stages only; extraction and hashing run to the end
            // once started.
            cancellationToken.ThrowIfCancellationRequested();
            Report(progress, FirmwareUpdateStage.ExtractingPackage, "Extracting firmware package...");
            ZipFile.ExtractToDirectory(packageZipPath, tempFolder);

            Report(progress, FirmwareUpdateStage.LocatingFirmware, "Locating firmware image...");
            // Searched recursively, so a nested hex file is found, but two anywhere also fail: a
            // zip with app.hex and boot.hex reports "found 2".
            var hexFiles = Directory.GetFiles(tempFolder, "*.hex", SearchOption.AllDirectories);
            if (hexFiles.Length != 1)
                return Failed(progress, $"The package must hold exactly one .hex file, found {hexFiles.Length}");
            var hexPath = hexFiles[0];

            cancellationToken.ThrowIfCancellationRequested();
            Report(progress, FirmwareUpdateStage.VerifyingChecksum, "Verifying checksum...");
            // The checksum must sit beside the hex under the same name plus .sha256, e.g.
            // fw/app.hex needs fw/app.hex.sha256.
            var checksumPath = hexPath + ".sha256";
            if (!File.Exists(checksumPath))
                return Failed(progress, $"Checksum file {Path.GetFileName(checksumPath)} is missing");
            // Splitting on whitespace and taking the first token accepts both a bare hash and a
            // "hash  filename" line; an empty file gives an empty string that never matches.
            var expected = File.ReadAllText(checksumPath).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
            // Convert.ToHexString produces uppercase hex, hence the case-insensitive comparison.
            var actual = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(hexPath)));
            if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
                return Failed(progress, "Firmware checksum does not match");

            Report(progress, FirmwareUpdateStage.ReadingMetadata, "Reading package metadata...");
            var (version, mcu, manifestError) = ReadManifest(Path.Combine(tempFolder, ManifestFileName));
            if (manifestError is not null)
                return Failed(progress, manifestError);

            cancellationToken.ThrowIfCancellationRequested();
            Report(progress, FirmwareUpdateStage.LocatingAvrdude, "Locating avrdude...");
            var avrdude = LocateAvrdude();
            if (avrdude is null)
                return Failed(progress, "avrdude was not found beside the application or on PATH");

            // Percent 0 marks the start of flashing; later percentages come from avrdude's own
            // output lines.
            Report(progress, FirmwareUpdateStage.Flashing, $"Flashing firmware {version}...", 0);
            // mcu is not null here because ReadManifest always returns one, falling back to
            // DefaultMcu, whenever its Error is null.
            var exitCode = await RunAvrdudeAsync(avrdude, mcu!, portName, hexPath, progress, cancellationToken).ConfigureAwait(false);
            if (exitCode != 0)
                return Failed(progress, $"avrdude failed with exit code {exitCode}");

            Report(progress, FirmwareUpdateStage.CleaningUp, "Cleaning up...");
            // Deleting here lets the folder be gone before Completed is reported; the call in
            // finally then finds nothing to delete.
            DeleteFolder(tempFolder);
            Report(progress, FirmwareUpdateStage.Completed, $"Firmware {version} flashed", 100);
            return new FirmwareUpdateResult { Success = true, FirmwareVersion = version };
        }
        catch (OperationCanceledException)
        {
            // Reports Cancelled and rethrows so the caller still sees the cancellation; finally
            // still removes the temporary folder.
            Report(progress, FirmwareUpdateStage.Cancelled, "Firmware update cancelled");
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // File-system and archive errors, such as a full disk during extraction, become a
            // failed result carrying the exception's message.
            return Failed(progress, ex.Message);
        }
        finally
        {
            DeleteFolder(tempFolder);
        }
    }

    /// <summary>
    /// Returns either an error with both values null, or a non-blank version with an MCU that is
    /// never blank. A version that is missing, not a JSON string or blank is an error, while a
    /// missing mcu falls back to DefaultMcu: {"version":"1.2"} gives ("1.2", DefaultMcu, null).
    /// </summary>
    private static (string? Version, string? Mcu, string? Error) ReadManifest(string manifestPath)
    {
        if (!File.Exists(manifestPath))
            return (null, null, $"{ManifestFileName} is missing from the package");
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(manifestPath));
            var root = document.RootElement;
            var version = root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            if (string.IsNullOrWhiteSpace(version))
                return (null, null, $"{ManifestFileName} has no version");
            var mcu = root.TryGetProperty("mcu", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
            return (version, string.IsNullOrWhiteSpace(mcu) ? DefaultMcu : mcu, null);
        }
        catch (JsonException ex)
        {
            return (null, null, $"{ManifestFileName} is not valid JSON: {ex.Message}");
        }
    }

    private static string? LocateAvrdude()
    {
        // On Windows only the .exe name is tried; elsewhere the plain name is tried first, then
        // the .exe.
        string[] names = OperatingSystem.IsWindows() ? ["avrdude.exe"] : ["avrdude", "avrdude.exe"];
        // Search order is the application folder, its avrdude subfolder, then each PATH entry in
        // turn; every name is tried in one folder before the next, and the first existing file
        // wins.
        var folders = new[] { AppContext.BaseDirectory, Path.Combine(AppContext.BaseDirectory, "avrdude") }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        return folders.SelectMany(folder => names.Select(name => Path.Combine(folder, name))).FirstOrDefault(File.Exists);
    }

    private async Task<int> RunAvrdudeAsync(string avrdude, string mcu, string portName, string hexPath,
        IProgress<FirmwareUpdateProgress>? progress, CancellationToken cancellationToken)
    {
        // Output is redirected so lines can be read as they arrive, which requires UseShellExecute
        // to be false.
        var startInfo = new ProcessStartInfo(avrdude)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // ArgumentList passes each argument on its own, so a hex path with spaces needs no
        // quoting. The programmer is arduino at 115200 baud, -D skips the chip erase, and the :i
        // suffix marks the file as Intel HEX.
        foreach (var argument in new[] { "-c", "arduino", "-p", mcu, "-P", portName, "-b", "115200", "-D", "-U", $"flash:w:{hexPath}:i" })
            startInfo.ArgumentList.Add(argument);

        using var process = new Process { StartInfo = startInfo };
        // Both streams feed this one handler so progress is caught whichever stream carries it; a
        // null Data marks the end of a stream and is ignored.
        DataReceivedEventHandler onLine = (_, e) =>
        {
            if (e.Data is null)
                return;
            OutputReceived?.Invoke(this, e.Data);
            // The first 1–3 digit number before '%' becomes the percent, clamped by Math.Min, so a
            // match of 250 reports 100; the trimmed line is the message.
            var percent = PercentPattern().Match(e.Data);
            if (percent.Success)
                Report(progress, FirmwareUpdateStage.Flashing, e.Data.Trim(), Math.Min(100, int.Parse(percent.Groups[1].Value)));
        };
        process.OutputDataReceived += onLine;
        process.ErrorDataReceived += onLine;

        _logger.LogInformation("Running {Avrdude} {Arguments}", avrdude, string.Join(' ', startInfo.ArgumentList));
        process.Start();
        // Reading must begin after Start; without it the redirected pipes could fill and stall
        // avrdude.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        try
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try
            {
                // On cancellation the whole process tree is killed and awaited without a token so
                // the port is free before the exception travels on; Kill throws
                // InvalidOperationException if the process already ended.
                process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (InvalidOperationException)
            {
                // It exited on its own meanwhile.
            }
            throw;
        }

        // A nonzero exit code is turned into a failed result by UpdateAsync.
        return process.ExitCode;
    }

    /// <summary>
    /// Logs, reports the Failed stage and builds the failed result in one place so every failure
    /// path reports the same way.
    /// </summary>
    private FirmwareUpdateResult Failed(IProgress<FirmwareUpdateProgress>? progress, string message)
    {
        _logger.LogError("Firmware update failed: {Message}", message);
        Report(progress, FirmwareUpdateStage.Failed, message);
        return FirmwareUpdateResult.Fail(message);
    }

    /// <summary>
    /// With a null progress sink nothing is reported.
    /// </summary>
    private static void Report(IProgress<FirmwareUpdateProgress>? progress, FirmwareUpdateStage stage, string message, int? percent = null) =>
        progress?.Report(new FirmwareUpdateProgress(stage, message, percent));

    /// <summary>
    /// Deletion errors are only logged, so cleanup in finally cannot replace the update's result or
    /// exception.
    /// </summary>
    private void DeleteFolder(string folder)
    {
        try
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Temporary folder {Folder} could not be removed", folder);
        }
    }

    /// <summary>
    /// Matches digits directly followed by '%', e.g. "| 45%" captures 45.
    /// </summary>
    [GeneratedRegex(@"(\d{1,3})%")]
    private static partial Regex PercentPattern();
}
