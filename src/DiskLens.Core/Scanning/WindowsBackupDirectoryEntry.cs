namespace DiskLens.Core.Scanning;

/// <summary>
/// One entry as the backup-semantics reader lists it: ReparseTag is set only for reparse points.
/// </summary>
public sealed record WindowsBackupDirectoryEntry(
    string Name,
    FileAttributes Attributes,
    uint? ReparseTag,
    long LogicalSizeBytes,
    DateTimeOffset? CreatedAt,
    DateTimeOffset? ModifiedAt);
