/*
 * Tests a firmware update run from the About page, and the stage at which each kind of broken
 * package fails. Packages are built as zip files in TestHost.ConfigHome from maps of name to text,
 * with SHA-256 hashes in upper-case hex. Progress is collected through SyncProgress, so every
 * reported stage is in the list when UpdateAsync returns.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using SkySwitchPro.Communication;
using SkySwitchPro.Services;
using SkySwitchPro.ViewModels;
using Xunit;

namespace SkySwitchPro.Tests;

public class FirmwareTests
{
    private const string Hex = ":10000000000102030405060708090A0B0C0D0E0F78\n:10001000101112131415161718191A1B1C1D1E1F68\n:00000001FF\n";

    [Fact]
    public async Task AboutPageFlashesAPackageAndReconnectsTheDevice()
    {
        using var device = new DeviceStandIn();
        await using var provider = TestHost.Build();
        var deviceService = provider.Get<IDeviceService>();
        await deviceService.ConnectAsync(device.PortPath);
        // The hash file uses the layout "hash, two spaces, file name", and the manifest gives the
        // version that the status text repeats.
        var package = MakePackage(new() { ["firmware.hex"] = Hex, ["firmware.hex.sha256"] = Sha256(Hex) + "  firmware.hex\n", ["manifest.json"] = "{ \"version\": \"0.2.0\", \"mcu\": \"atmega328p\" }" });
        var dialogs = new ConfirmingDialogs(package);
        var viewModel = new AboutViewModel(deviceService, provider.Get<IDeviceEvents>(), provider.Get<IFirmwareUpdateService>(),
            new InlineDispatcher(), dialogs, NullLogger<AboutViewModel>.Instance);

        // Picks the package through the dialog service; the update then starts without being
        // awaited.
        viewModel.SetFirmwarePathCommand.Execute(null);
        var update = viewModel.UpdateFirmwareCommand.ExecuteAsync(null);
        // The user asks to cancel, and the update ends while the confirmation is open.
        dialogs.BeforeAnswer = () => update.Wait();
        // BeforeAnswer is set only now, so the cancel's confirmation blocks until the update task
        // finishes. Task.Run keeps that blocking wait off the test's own thread, and the update
        // must still report success.
        await Task.Run(() => viewModel.CancelFirmwareUpdateCommand.Execute(null));
        await update;

        Assert.Equal("Firmware 0.2.0 updated successfully!", viewModel.FirmwareUpdateStatus);
        Assert.Equal(100, viewModel.FirmwareUpdateProgressPercent);
        Assert.Contains("bytes of flash verified", viewModel.FirmwareUpdateLog);
        // After flashing, the device is connected again and answers INFO.
        Assert.True(provider.Get<IDeviceEvents>().IsConnected);
        Assert.Equal("SKYSWITCH", (await deviceService.GetDeviceInfoAsync()).Model);
    }

    [Fact]
    public async Task ABrokenPackageFailsAtItsStage()
    {
        var service = new AvrdudeFirmwareUpdateService(NullLogger<AvrdudeFirmwareUpdateService>.Instance);
        var notZip = Path.Combine(TestHost.ConfigHome, "not-a-zip.zip");
        File.WriteAllText(notZip, "plain text");
        // Each case stops at a different check: a missing file or a non-zip at validation, no hex
        // at locating, a hash of other text at the checksum, and a manifest without a version at
        // metadata.
        var cases = new (string Package, FirmwareUpdateStage Stage)[]
        {
            (notZip + ".missing", FirmwareUpdateStage.ValidatingPackage),
            (notZip, FirmwareUpdateStage.ValidatingPackage),
            (MakePackage(new() { ["manifest.json"] = "{ \"version\": \"0.2.0\" }" }), FirmwareUpdateStage.LocatingFirmware),
            (MakePackage(new() { ["fw.hex"] = Hex, ["fw.hex.sha256"] = Sha256("other"), ["manifest.json"] = "{}" }), FirmwareUpdateStage.VerifyingChecksum),
            (MakePackage(new() { ["fw.hex"] = Hex, ["fw.hex.sha256"] = Sha256(Hex), ["manifest.json"] = "{ \"mcu\": \"atmega328p\" }" }), FirmwareUpdateStage.ReadingMetadata),
        };

        foreach (var (package, stage) in cases)
        {
            var stages = new List<FirmwareUpdateProgress>();
            var result = await service.UpdateAsync(package, "/dev/null", new SyncProgress(stages.Add));

            Assert.False(result.Success);
            Assert.False(string.IsNullOrEmpty(result.ErrorMessage));
            // The last report is Failed, and the one before it names the stage that failed.
            Assert.Equal(FirmwareUpdateStage.Failed, stages[^1].Stage);
            Assert.Equal(stage, stages[^2].Stage);
        }
    }

    /// <summary>
    /// Produces upper-case hex, as Convert.ToHexString yields.
    /// </summary>
    private static string Sha256(string text) => Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(text)));

    private static string MakePackage(Dictionary<string, string> files)
    {
        // A fresh GUID name keeps the packages of different cases and tests apart.
        var path = Path.Combine(TestHost.ConfigHome, $"package-{Guid.NewGuid():N}.zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, content) in files)
        {
            // Each writer is disposed before the next entry and the archive when the method
            // returns, so the zip is complete for the caller.
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(content);
        }
        return path;
    }

    /// <summary>
    /// Calls the callback synchronously, unlike Progress&lt;T&gt;, which posts its reports and
    /// could add them after UpdateAsync returns.
    /// </summary>
    private sealed class SyncProgress(Action<FirmwareUpdateProgress> report) : IProgress<FirmwareUpdateProgress>
    {
        public void Report(FirmwareUpdateProgress value) => report(value);
    }

    /// <summary>
    /// The user picks <paramref name="package"/> and confirms every question, once
    /// <see cref="BeforeAnswer"/> has run.
    /// </summary>
    private sealed class ConfirmingDialogs(string package) : IDialogService
    {
        public Action BeforeAnswer { get; set; } = () => { };
        public string? ShowOpenFile(OpenFileDialogOptions options) => package;
        public bool ShowConfirmation(string message, string title, bool isDestructive = false)
        {
            BeforeAnswer();
            return true;
        }
        public string? ShowSaveFile(SaveFileDialogOptions options) => null;
        public string? ShowOpenFolder(OpenFolderDialogOptions options) => null;
        public double? AskDouble(string prompt, double currentValue) => null;
        public void OpenFolder(string path) { }
    }
}
