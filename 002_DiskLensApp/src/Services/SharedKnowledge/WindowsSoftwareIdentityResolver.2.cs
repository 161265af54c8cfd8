using System.IO;
using System.Text.RegularExpressions;

namespace DiskLens.App.Services.SharedKnowledge;

public sealed partial class WindowsSoftwareIdentityResolver
{
    /// <summary>
    /// A fully qualified drive-letter path none of whose existing levels is a reparse point; a
    /// missing level is safe, an unreadable one is not.
    /// </summary>
    private static bool SafePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Regex.IsMatch(path, @"^[A-Za-z]:[\\/]")
            || path[2..].Contains(':') || path.Any(char.IsControl))
            return false;
        try
        {
            var current = Path.GetFullPath(path.Replace('/', '\\'));
            var level = current[..3];
            foreach (var part in current[3..].Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                level = Path.Combine(level, part);
                try
                {
                    if (File.GetAttributes(level).HasFlag(FileAttributes.ReparsePoint)) return false;
                }
                catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
                {
                }
            }
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                          or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }
}
