namespace DiskLens.Core.Models;

using System.Collections.Generic;

/// <summary>
/// The default threshold, 512L * 1024 * 1024, is 536,870,912 bytes (512 MiB). Record equality
/// compares the path sets by reference, not by content.
/// </summary>
public sealed record ScanSessionOptions(
    string RootPath,
    long AnalysisThresholdBytes = 512L * 1024 * 1024,
    bool ExcludeSystemProtected = true,
    bool FollowReparsePoints = false,
    bool IncludeIntermediateTreeSnapshots = false,
    bool UseTokenSavingMode = false,
    int MaxAiChunkTokens = 2400,
    int MaxAiBatchSize = 20,
    int ProgressReportInterval = 128,
    int TreeSnapshotIntervalMilliseconds = 250,
    int MaxAiAnalysisTokens = 100000,
    string? AnalysisMemoryRootPath = null,
    long AnalysisSnapshotGeneration = 0,
    IReadOnlySet<string>? ExcludedAnalysisPaths = null,
    bool BypassAnalysisMemory = false)
{
    /// <summary>
    /// Not a constructor parameter, so it is set with an object initializer.
    /// </summary>
    public IReadOnlySet<string>? IncludedAnalysisPaths { get; init; }
    public AiSharedLookupReuse? SharedLookupReuse { get; init; }

    /// <summary>
    /// A path is included unless an included set is given without it, or the excluded set holds
    /// it. Both sets are matched with their own comparers.
    /// </summary>
    public bool IsPathIncluded(string path, bool isDirectory) =>
        (IncludedAnalysisPaths is null || IncludedAnalysisPaths.Contains(path))
        && ExcludedAnalysisPaths?.Contains(path) != true;
}
