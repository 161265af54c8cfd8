using System.IO;

namespace DiskLens.App.Services.SafeCleanup;

internal static partial class CustomCleanupTarget
{
    /// <summary>
    /// Like the built-in scan, only ready, fixed NTFS drives, whose handles and file ids the removal
    /// checks rely on.
    /// </summary>
    private static bool IsSupportedVolume(string volume)
    {
        try
        {
            var drive = new DriveInfo(volume);
            return drive.IsReady && drive.DriveType == DriveType.Fixed &&
                   string.Equals(drive.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }
}
