namespace DiskLens.Core.Scanning;

/// <summary>
/// ReadSubtree asks for the entry's whole subtree to be read again, not only the entry itself.
/// </summary>
public sealed record DirectoryEntryChange(string Path, bool ReadSubtree);

public sealed record DirectoryChangeBatch(
    IReadOnlyList<DirectoryEntryChange> Entries,
    bool NeedsCurrentDirectoryCheck);
