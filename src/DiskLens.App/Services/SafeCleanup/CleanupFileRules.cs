using System.IO;

namespace DiskLens.App.Services.SafeCleanup;

/// <summary>
/// Chooses the filter for a location by its file kind. Original locations use their rule's own
/// filter; Chromium locations accept only the cache file shapes that rule knows.
/// </summary>
internal static class CleanupFileRules
{
    /// <summary>Chromium keeps its cache files in these folders below the cache directory.</summary>
    private static readonly string[] ChromiumCacheFolders = ["Cache_Data", "js", "wasm"];

    internal static bool AllowsChildDirectory(CleanupLocation location, string path)
    {
        if (!IsBelow(location.Directory, path)) return false;
        return location.FileKind switch
        {
            CleanupFileKind.Original => location.Rule.AllowsSubfolder(location.Directory, path),
            // A review-only location such as Service Worker\CacheStorage is only measured, so its
            // per-origin folders count too.
            CleanupFileKind.Chromium when location.ReviewOnly => true,
            // index-dir in the cache directory or in one of its cache folders, which sit directly
            // below it.
            CleanupFileKind.Chromium => Path.GetFileName(path) == "index-dir"
                ? ChromiumCacheDirectories(location.Directory).Contains(Path.GetDirectoryName(path))
                : Path.GetDirectoryName(path) == location.Directory && ChromiumCacheFolders.Contains(Path.GetFileName(path)),
            _ => true
        };
    }

    internal static bool AllowsFile(CleanupLocation location, string path)
    {
        if (!IsBelow(location.Directory, path)) return false;
        var name = Path.GetFileName(path);
        return location.FileKind switch
        {
            CleanupFileKind.Original => location.Rule.AllowsFile(location.Directory, path),
            CleanupFileKind.Chromium => ChromiumCacheDirectories(location.Directory)
                .Any(directory => CleanupRule.IsEdgeCacheFile(directory, path, name)),
            CleanupFileKind.UpdatePackage => Path.GetExtension(name).ToLowerInvariant() is ".exe" or ".msi" or ".msix" or ".zip" or ".7z" or ".nupkg",
            // Caches, GPU driver caches, logs, temporary files and error reports are written anew
            // as a whole; retention keeps the recent ones.
            _ => true
        };
    }

    /// <summary>
    /// At least the rule's own period. Logs and temporary files keep a week, update packages and
    /// error reports two weeks, so work in progress and recent reports stay.
    /// </summary>
    internal static int RetentionDays(CleanupLocation location) => Math.Max(location.Rule.RetentionDays, location.FileKind switch
    {
        CleanupFileKind.Logs or CleanupFileKind.Temp => 7,
        CleanupFileKind.UpdatePackage or CleanupFileKind.ErrorReport => 14,
        _ => 0
    });

    private static IEnumerable<string> ChromiumCacheDirectories(string directory) =>
        ChromiumCacheFolders.Select(folder => Path.Combine(directory, folder)).Prepend(directory);

    /// <summary>
    /// Canonical full paths strictly below the directory; a colon after the drive letter would name
    /// an alternate data stream.
    /// </summary>
    private static bool IsBelow(string directory, string path) =>
        path.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(Path.GetFullPath(path), path, StringComparison.Ordinal) &&
        !path.AsSpan(2).Contains(':');
}
