/*
 * Option sets for save-file, open-file and open-folder dialogs, each with an optional title and
 * filter fixed at initialization.
 */
namespace SkySwitchPro.Services;

public sealed class SaveFileDialogOptions
{
    public string? Title { get; init; }
    public string? Filter { get; init; }
}

public sealed class OpenFileDialogOptions
{
    public string? Title { get; init; }
    public string? Filter { get; init; }
}

public sealed class OpenFolderDialogOptions
{
    public string? Title { get; init; }
    public string? Filter { get; init; }
}
