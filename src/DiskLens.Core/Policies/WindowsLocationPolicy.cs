namespace DiskLens.Core.Policies;

/// <summary>
/// Path and attribute rules for Windows system locations. Paths are parsed as Windows paths
/// (drive letter or UNC share) or rooted Unix paths, so the rules run on any OS.
/// </summary>
public sealed class WindowsLocationPolicy : ILocationPolicy
{
    private static readonly HashSet<string> ProtectedTopFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Windows",
        "Program Files",
        "Program Files (x86)",
        "ProgramData",
        "System Volume Information",
        "$Recycle.Bin",
        "Recovery",
        "Boot",
    };

    private static readonly HashSet<string> ProtectedTopFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "pagefile.sys",
        "hiberfil.sys",
        "swapfile.sys",
        "bootmgr",
    };

    public LocationAssessment AssessPath(string path, bool isDirectory, FileAttributes attributes) =>
        new(IsProtectedLocation(path), GetRiskTags(path, isDirectory, attributes));

    /// <summary>
    /// Volume roots, the system folders directly under a volume root and everything inside them,
    /// and the paging and hibernation files are protected.
    /// </summary>
    public bool IsProtectedLocation(string path)
    {
        var segments = SplitBelowRoot(path, out var rooted);
        if (!rooted)
        {
            return false;
        }

        if (segments.Count == 0)
        {
            return true;
        }

        return ProtectedTopFolders.Contains(segments[0])
               || (segments.Count == 1 && ProtectedTopFiles.Contains(segments[0]));
    }

    public IReadOnlyList<string> GetRiskTags(string path, bool isDirectory, FileAttributes attributes)
    {
        var tags = new List<string>();
        if (IsProtectedLocation(path))
        {
            tags.Add("protected-location");
        }

        if ((attributes & FileAttributes.System) != 0)
        {
            tags.Add("system");
        }

        if ((attributes & FileAttributes.Hidden) != 0)
        {
            tags.Add("hidden");
        }

        if ((attributes & FileAttributes.ReparsePoint) != 0)
        {
            tags.Add("reparse-point");
        }

        return tags;
    }

    public static bool IsVolumeRoot(string path) => SplitBelowRoot(path, out var rooted).Count == 0 && rooted;

    /// <summary>
    /// Returns the path's segments below its volume root: "C:\Windows\System32" gives
    /// [Windows, System32], "\\server\share\a" gives [a] and "/" gives none.
    /// </summary>
    private static List<string> SplitBelowRoot(string path, out bool rooted)
    {
        var segments = path.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries).ToList();
        if (path.Length >= 2 && char.IsAsciiLetter(path[0]) && path[1] == ':')
        {
            rooted = true;
            segments[0] = segments[0][2..];
            if (segments[0].Length == 0)
            {
                segments.RemoveAt(0);
            }
        }
        else if (path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            rooted = segments.Count >= 2;
            segments.RemoveRange(0, Math.Min(2, segments.Count));
        }
        else
        {
            rooted = path.StartsWith('/');
        }

        return segments;
    }
}
