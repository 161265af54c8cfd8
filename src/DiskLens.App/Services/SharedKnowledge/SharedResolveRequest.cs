using DiskLens.Core.Models;
using DiskLens.Core.Scanning;
using DiskLens.Core.SharedKnowledge;

namespace DiskLens.App.Services.SharedKnowledge;

/// <summary>
/// One lookup of the folders under Root. The other members describe the client that asks; the
/// service matches on fingerprints alone.
/// </summary>
public sealed record SharedResolveRequest(
    FileSystemNode Root,
    DirectoryScanner Scanner,
    string AppVersion,
    IReadOnlyList<string> RuleHashes,
    string AiConfigurationFingerprint,
    string Language,
    int SchemaVersion);

public static class SharedExperienceLookup
{
    /// <summary>
    /// Resolves every folder and file under the request's root; priorityPath and what lies under
    /// it go first.
    /// </summary>
    public static Task<SharedResolutionBatch> ResolveAsync(
        this SharedKnowledgeService service,
        SharedResolveRequest request,
        IProgress<SharedLookupProgress>? progress,
        CancellationToken cancellationToken,
        Func<string, CancellationToken, Task>? reportedForReanalysis,
        string? priorityPath = null,
        bool forceRefreshPathIndex = false)
    {
        var candidates = SharedLookupCandidateBuilder.Build(request.Root, cancellationToken);
        if (priorityPath is not null)
            candidates = candidates
                .OrderBy(candidate => SharedFingerprintExtractor.IsSameOrDescendant(candidate.Path, priorityPath) ? 0 : 1)
                .ToArray();
        return service.ResolveAsync(candidates,
            progress is null ? null : (stage, value) => progress.Report(
                new SharedLookupProgress(stage, value.Processed, value.Total, value.Matched, value.Failed)),
            forceRefreshPathIndex, reportedForReanalysis, cancellationToken);
    }
}
