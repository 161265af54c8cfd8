using Microsoft.Win32;

namespace DiskLens.App.Services;

public sealed class WindowsFolderPickerService : IFolderPickerService
{
    public string? PickFolder(string initialFolder)
    {
        var dialog = new OpenFolderDialog { InitialDirectory = initialFolder, Multiselect = false };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }
}
