using System.IO;

namespace DiskLens.App.Services.SharedKnowledge;

public sealed partial class SharedObservationIdentityStore
{
    /// <summary>
    /// The fingerprint extractor's rule: slashes become backslashes, the path is made absolute and
    /// trailing separators are trimmed except on a drive root. Applying it twice changes nothing.
    /// </summary>
    internal static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "<invalid-path>";
        try
        {
            var normalized = Path.GetFullPath(path.Replace('/', '\\'));
            return normalized.Length > 3 ? normalized.TrimEnd('\\') : normalized;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException
                                          or IOException)
        {
            return "<invalid-path>";
        }
    }
}
