namespace DiskLens.Core.Scanning;

/// <summary>
/// Links (name-surrogate reparse points such as symbolic links and junctions) are skipped; other
/// reparse files, such as cloud placeholders or deduplicated files, are measured.
/// </summary>
public static class WindowsReparsePointClassifier
{
    private const uint NameSurrogateBit = 0x20000000;

    public static bool ShouldSkipFile(FileInfo file) => file.LinkTarget is not null;

    /// <summary>
    /// An unknown tag is treated as a link, since it cannot be shown not to be one.
    /// </summary>
    public static bool ShouldSkipReparseTag(uint? tag) => tag is not { } value || (value & NameSurrogateBit) != 0;
}
