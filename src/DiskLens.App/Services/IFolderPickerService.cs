namespace DiskLens.App.Services;

public interface IFolderPickerService
{
    /// <summary>Shows a modal folder picker; null or blank means the user cancelled.</summary>
    string? PickFolder(string initialFolder);
}
