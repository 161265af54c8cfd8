namespace DiskLens.App.Services.SafeCleanup;

/// <summary>Progress as the number of handled paths out of the total.</summary>
internal sealed record CleanupProgress(int Handled, int Total);

/// <summary>Processed bytes on one volume.</summary>
internal sealed record CleanupVolumeChange(string Volume, long Bytes);

/// <summary>Outcome of a cleanup run.</summary>
internal sealed record CleanupResult(
    CleanupMode Mode,
    IReadOnlyList<string> ProcessedPaths,
    IReadOnlyList<string> AffectedPaths,
    long ProcessedBytes,
    IReadOnlyList<CleanupVolumeChange> VolumeChanges,
    IReadOnlyList<CleanupIssue> Issues,
    int UnstartedCount,
    bool Stopped,
    bool IncludesCustomItems);
