namespace DiskLens.App.Services;

public interface IFileLocationService
{
    /// <summary>
    /// Shows a directory, or a file selected in its folder, in the system file browser.
    /// </summary>
    Task OpenLocationAsync(string path, bool isDirectory, CancellationToken cancellationToken = default);
}
