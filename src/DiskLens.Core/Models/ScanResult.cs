namespace DiskLens.Core.Models;

public sealed record ScanResult(
    FileSystemNode Root,
    int FilesScanned,
    int DirectoriesScanned,
    long BytesDiscovered,
    TimeSpan Duration)
{
    public int ScanIssueCount { get; init; }

    public IReadOnlyList<ScanReadIssue> Issues { get; init; } = Array.Empty<ScanReadIssue>();

    public int SkippedReparsePointCount { get; init; }

    public long LogicalBytesDiscovered { get; init; }

    public int EstimatedStorageItemCount { get; init; }

    public int SkippedDuplicateTargetCount { get; init; }

    public bool BackupReadEnabled { get; init; }

    public int? BackupReadFailureCode { get; init; }

    /// <summary>
    /// A scan is partial when some entries could not be read; skipped reparse points alone do not
    /// make it partial.
    /// </summary>
    public bool IsPartial => ScanIssueCount > 0;
}
