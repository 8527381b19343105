using System.Windows;

namespace SkySwitchPro.Services;

/// <summary>
/// The app's message boxes, owned by the main window when it is open.
/// </summary>
public static class AppMessageBox
{
    public static bool Confirm(string message, string title, bool isDestructive)
    {
        var icon = isDestructive ? MessageBoxImage.Warning : MessageBoxImage.Question;
        var owner = Application.Current?.MainWindow;
        var answer = owner is null
            ? MessageBox.Show(message, title, MessageBoxButton.YesNo, icon, MessageBoxResult.No)
            : MessageBox.Show(owner, message, title, MessageBoxButton.YesNo, icon, MessageBoxResult.No);
        return answer == MessageBoxResult.Yes;
    }
}
