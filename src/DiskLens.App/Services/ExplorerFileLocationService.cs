/*
 * Opens Windows Explorer at a path. A directory opens to show its contents, and a file opens its
 * parent folder with the file selected. The path is wrapped in quotes, and cancellation is checked
 * only before launching.
 */
using System.Diagnostics;

namespace DiskLens.App.Services;

public sealed class ExplorerFileLocationService : IFileLocationService
{
    public Task OpenLocationAsync(string path, bool isDirectory, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (isDirectory)
        {
            var processStartInfo = new ProcessStartInfo("explorer.exe", $"\"{path}\"")
            {
                UseShellExecute = true
            };
            Process.Start(processStartInfo);
        }
        else
        {
            var processStartInfo = new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"")
            {
                UseShellExecute = true
            };
            Process.Start(processStartInfo);
        }

        return Task.CompletedTask;
    }
}
