/*
 * Declares the dialogs the app uses: save-file, open-file and open-folder pickers returning a
 * nullable path, a number prompt, a confirmation, and opening a folder.
 */
using Microsoft.Win32;

namespace SkySwitchPro.Services;

public interface IDialogService
{
    string? ShowSaveFile(SaveFileDialogOptions options);
    string? ShowOpenFile(OpenFileDialogOptions options);
    string? ShowOpenFolder(OpenFolderDialogOptions options);
    double? AskDouble(string prompt, double currentValue);
    bool ShowConfirmation(string message, string title, bool isDestructive = false);

    void OpenFolder(string path);
}
