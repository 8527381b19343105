/*
 * Shows the app version and the connected device's firmware version, hardware model and serial
 * number, and runs a firmware update from a package the user picks. The constructor subscribes to
 * connection-status and firmware-output events and starts a device-info load, and each reconnect
 * triggers a fresh load. The update command asks for confirmation, clears the previous progress
 * and log, and stores a linked cancellation source in a field so the cancel command can reach it;
 * the finally block clears that field again. Progress reports and output lines are posted through
 * _uiDispatcher before they change bound properties, and output lines go into a log that keeps
 * only the most recent lines. Dispose unsubscribes from both events.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using SkySwitchPro.Communication;
using SkySwitchPro.Models;
using SkySwitchPro.Services;

namespace SkySwitchPro.ViewModels;

/// <summary>
/// ViewModel for About page
/// </summary>
public partial class AboutViewModel : BaseViewModel, IDisposable
{
    /// <summary>
    /// Upper bound on the lines kept in _logBuffer. Once it is reached, AppendLog drops the oldest
    /// line before adding each new one.
    /// </summary>
    private const int MaxLogLines = 500;

    private readonly IDeviceService _deviceService;
    private readonly IDeviceEvents _deviceConnection;
    private readonly IFirmwareUpdateService _firmwareUpdateService;
    private readonly IUiDispatcher _uiDispatcher;
    private readonly IDialogService _dialogService;
    private readonly ILogger<AboutViewModel> _logger;
    /// <summary>
    /// Set only while UpdateFirmwareAsync is running and null otherwise. CancelFirmwareUpdate uses
    /// the null check to tell whether an update is in progress.
    /// </summary>
    private CancellationTokenSource? _firmwareUpdateCts;
    private readonly StringBuilder _logBuffer = new();
    /// <summary>
    /// Number of lines in _logBuffer, kept in step by AppendLog and ResetFirmwareUpdateState so the
    /// trim check does not have to scan the text.
    /// </summary>
    private int _logLineCount;

    // Device Information
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditFirmwareControls))]
    private bool _isConnected;

    [ObservableProperty]
    private string _softwareVersionText = AppVersion.Current;

    [ObservableProperty]
    private string _firmwareVersionText = "--";

    [ObservableProperty]
    private string _hardwareModelText = "--";

    [ObservableProperty]
    private string _serialNumberText = "--";

    // Firmware Update
    [ObservableProperty]
    private string? _firmwarePackagePath;

    [ObservableProperty]
    private string? _firmwareUpdateStatus;

    [ObservableProperty]
    private int _firmwareUpdateProgressPercent;

    [ObservableProperty]
    private string _firmwareUpdateLog = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditFirmwareControls))]
    private bool _isFirmwareUpdateInProgress;

    /// <summary>
    /// Both source properties carry NotifyPropertyChangedFor with this name, so bindings re-read it
    /// when either one changes. For example, a connected device with no update running gives true.
    /// </summary>
    public bool CanEditFirmwareControls => IsConnected && !IsFirmwareUpdateInProgress;

    public AboutViewModel(
        IDeviceService deviceService,
        IDeviceEvents deviceConnection,
        IFirmwareUpdateService firmwareUpdateService,
        IUiDispatcher uiDispatcher,
        IDialogService dialogService,
        ILogger<AboutViewModel> logger)
    {
        _deviceService = deviceService;
        _deviceConnection = deviceConnection;
        _firmwareUpdateService = firmwareUpdateService;
        _uiDispatcher = uiDispatcher;
        _dialogService = dialogService;
        _logger = logger;

        _deviceConnection.ConnectionStatusChanged += OnConnectionStatusChanged;
        _firmwareUpdateService.OutputReceived += OnFirmwareOutputReceived;

        // Reads the current status because the event only reports later changes.
        IsConnected = _deviceConnection.IsConnected;
        // Fire-and-forget. LoadDeviceInfoAsync catches and logs every exception, so the discarded
        // task never ends faulted.
        _ = LoadDeviceInfoAsync();
    }

    /// <summary>
    /// A disconnect leaves the last device fields on screen; they are reloaded only when the device
    /// reconnects.
    /// </summary>
    private void OnConnectionStatusChanged(object? sender, bool isConnected)
    {
        IsConnected = isConnected;
        if (isConnected)
        {
            _ = LoadDeviceInfoAsync();
        }
    }

    /// <summary>
    /// Refresh device information
    /// </summary>
    private async Task LoadDeviceInfoAsync()
    {
        // The three queries run one after another. An exception in any of them skips the rest,
        // keeps the values already set and is only logged. Null results show as "--", but a null
        // info object leaves FirmwareVersionText unchanged.
        try
        {
            var info = await _deviceService.GetDeviceInfoAsync();
            if (info != null)
            {
                FirmwareVersionText = info.FirmwareVersion ?? "--";
            }

            var hardwareModel = await _deviceService.GetHardwareModelAsync();
            HardwareModelText = hardwareModel ?? "--";

            var serialNumber = await _deviceService.GetSerialNumberAsync();
            SerialNumberText = serialNumber ?? "--";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load device info");
        }
    }

    /// <summary>
    /// Select firmware package
    /// </summary>
    [RelayCommand]
    private void SetFirmwarePath()
    {
        var path = _dialogService.ShowOpenFile(new OpenFileDialogOptions
        {
            Title = "Select firmware package",
            Filter = "Firmware packages (*.zip)|*.zip|All files (*.*)|*.*"
        });

        // Null means the dialog was dismissed, so the previously selected path stays.
        if (path is null)
        {
            return;
        }

        FirmwarePackagePath = path;
        _logger.LogInformation("Selected firmware package: {Path}", FirmwarePackagePath);
    }

    /// <summary>
    /// Update firmware
    /// </summary>
    [RelayCommand]
    private async Task UpdateFirmwareAsync(CancellationToken cancellationToken = default)
    {
        // Only a null or empty path is rejected here; the path is not checked any further before
        // the update starts.
        if (string.IsNullOrEmpty(FirmwarePackagePath))
        {
            FirmwareUpdateStatus = "Please select a firmware package first";
            return;
        }

        // Require explicit confirmation before flashing — the device disconnects
        // mid-update and cancel/power-loss can brick the controller.
        if (_dialogService.ShowConfirmation(
                "Firmware update will disconnect the device and may take up to a minute.\n\n" +
                "Do NOT unplug the device during the update.\n" +
                "Cancelling mid-flash may leave the firmware corrupted.\n\n" +
                "Continue?",
                "Confirm firmware update",
                isDestructive: true) != true)
        {
            return;
        }

        // Clears the log and the percentage so output from an earlier run does not mix with the
        // new one.
        ResetFirmwareUpdateState();
        // The linked source lets either the command's own token or CancelFirmwareUpdate stop the
        // update through the single token ct.
        _firmwareUpdateCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var ct = _firmwareUpdateCts.Token;

        try
        {
            IsBusy = true;
            IsFirmwareUpdateInProgress = true;
            BusyMessage = "Updating firmware...";
            FirmwareUpdateStatus = "Starting firmware update...";

            var progress = new Progress<FirmwareUpdateProgress>(OnFirmwareProgress);

            // A result with Success false is reported without throwing. Cancellation arrives as
            // OperationCanceledException and is reported apart from other exceptions.
            var result = await _deviceService.UpdateFirmwareAsync(FirmwarePackagePath, progress, ct);
            if (result.Success)
            {
                FirmwareUpdateStatus = string.IsNullOrWhiteSpace(result.FirmwareVersion)
                    ? "Firmware updated successfully!"
                    : $"Firmware {result.FirmwareVersion} updated successfully!";
                // Forced to 100 on success, whatever percentage was last reported.
                FirmwareUpdateProgressPercent = 100;
                _logger.LogInformation("Firmware update completed");
            }
            else
            {
                FirmwareUpdateStatus = $"Update failed: {result.ErrorMessage}";
                _logger.LogError("Firmware update failed: {Error}", result.ErrorMessage);
            }
        }
        catch (OperationCanceledException)
        {
            FirmwareUpdateStatus = "Firmware update cancelled.";
            _logger.LogWarning("Firmware update cancelled by user");
        }
        catch (Exception ex)
        {
            FirmwareUpdateStatus = $"Update failed: {ex.Message}";
            _logger.LogError(ex, "Firmware update failed");
        }
        finally
        {
            // Runs for every outcome, so the busy flags clear and CanEditFirmwareControls becomes
            // true again if the device is still connected. Disposing and nulling the source turns
            // any later cancel request into a no-op.
            IsBusy = false;
            IsFirmwareUpdateInProgress = false;
            BusyMessage = null;
            _firmwareUpdateCts?.Dispose();
            _firmwareUpdateCts = null;
        }
    }

    /// <summary>
    /// Cancel ongoing firmware update. Prompts for confirmation because cancelling
    /// while flashing may leave the firmware corrupted.
    /// </summary>
    [RelayCommand]
    private void CancelFirmwareUpdate()
    {
        if (_firmwareUpdateCts == null)
        {
            return;
        }

        // The null check happens before this dialog. If the update finishes while the dialog is
        // open, the field may be null by the time Cancel runs below, which then does nothing.
        if (_dialogService.ShowConfirmation(
                "Cancelling now may leave the device firmware corrupted.\n\nCancel anyway?",
                "Cancel firmware update",
                isDestructive: true) != true)
        {
            return;
        }

        try
        {
            // The field is read again with ?. because it may have been cleared while the dialog
            // was open. The catch covers the window where the source is already disposed but the
            // field has not yet been set to null.
            _firmwareUpdateCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Already disposed
        }
    }

    /// <summary>
    /// Worked example: a report with Percent 40 sets 40 in any stage. A report with no Percent and
    /// a stage such as Validating shows its message and drops the bar to 0.
    /// </summary>
    private void OnFirmwareProgress(FirmwareUpdateProgress p) =>
        _uiDispatcher.Post(() =>
        {
            FirmwareUpdateStatus = p.Message;
            if (p.Percent.HasValue)
            {
                FirmwareUpdateProgressPercent = p.Percent.Value;
            }
            else if (p.Stage != FirmwareUpdateStage.Flashing
                     && p.Stage != FirmwareUpdateStage.Completed)
            {
                // Reset for stages without a percent; the value is kept during
                // Flashing and Completed so the final 100% state survives.
                FirmwareUpdateProgressPercent = 0;
            }
        });

    private void OnFirmwareOutputReceived(object? sender, string line) =>
        _uiDispatcher.Post(() => AppendLog(line));

    private void AppendLog(string line)
    {
        if (_logLineCount >= MaxLogLines)
        {
            // Trim oldest line
            var content = _logBuffer.ToString();
            // With 500 lines buffered, the text up to and including the first '\n' is removed and
            // the count falls to 499. The new line then brings it back to 500. If no '\n' is
            // found, nothing is trimmed and the count is left unchanged.
            var firstNewline = content.IndexOf('\n');
            if (firstNewline >= 0)
            {
                _logBuffer.Remove(0, firstNewline + 1);
                _logLineCount--;
            }
        }

        _logBuffer.AppendLine(line);
        _logLineCount++;
        // The whole buffer is copied into the bound property on every append, so the view always
        // shows the complete trimmed log.
        FirmwareUpdateLog = _logBuffer.ToString();
    }

    private void ResetFirmwareUpdateState()
    {
        _logBuffer.Clear();
        _logLineCount = 0;
        FirmwareUpdateLog = string.Empty;
        FirmwareUpdateProgressPercent = 0;
    }

    /// <summary>
    /// Open log folder in Explorer
    /// </summary>
    [RelayCommand]
    private void OpenLogFolder()
    {
        try
        {
            // The folder is opened through the dialog service. Any failure is only logged and is
            // not shown to the user.
            var logDir = App.LogDirectory;
            _dialogService.OpenFolder(logDir);
            _logger.LogInformation("Opened log folder: {Path}", logDir);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open log folder");
        }
    }

    public void Dispose()
    {
        _deviceConnection.ConnectionStatusChanged -= OnConnectionStatusChanged;
        _firmwareUpdateService.OutputReceived -= OnFirmwareOutputReceived;
        // The source is disposed without being cancelled, and the field keeps its reference.
        _firmwareUpdateCts?.Dispose();
    }
}
