/*
 * Shows the platform's modal file, folder and input dialogs and returns the chosen value, or null
 * when the user cancels.
 */
using System.Diagnostics;
using System.Globalization;
using Microsoft.Win32;
using SkySwitchPro.Views;

namespace SkySwitchPro.Services;

/// <summary>
/// <see cref="IDialogService"/> with the Microsoft.Win32 file and folder dialogs.
/// </summary>
public sealed class WpfDialogService : IDialogService
{
    public string? ShowSaveFile(SaveFileDialogOptions options)
    {
        // A null title or filter becomes an empty string before it reaches the dialog.
        var dialog = new SaveFileDialog { Title = options.Title ?? string.Empty, Filter = options.Filter ?? string.Empty };
        // ShowDialog returns a nullable bool, and only true counts as a choice.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? ShowOpenFile(OpenFileDialogOptions options)
    {
        var dialog = new OpenFileDialog { Title = options.Title ?? string.Empty, Filter = options.Filter ?? string.Empty };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? ShowOpenFolder(OpenFolderDialogOptions options)
    {
        var dialog = new OpenFolderDialog { Title = options.Title ?? string.Empty };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    public double? AskDouble(string prompt, double currentValue)
    {
        // The value is shown and read back in invariant culture, so the decimal point is the same
        // on every locale.
        var dialog = new InputDialog(prompt, currentValue.ToString(CultureInfo.InvariantCulture));
        // Both Cancel and text that does not parse give null.
        return dialog.ShowDialog() == true
               && double.TryParse(dialog.ResponseText, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    public bool ShowConfirmation(string message, string title, bool isDestructive = false) =>
        AppMessageBox.Confirm(message, title, isDestructive);

    /// <summary>
    /// Shell execute lets the system open the path with its default handler instead of starting it
    /// as a program.
    /// </summary>
    public void OpenFolder(string path) =>
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
}
