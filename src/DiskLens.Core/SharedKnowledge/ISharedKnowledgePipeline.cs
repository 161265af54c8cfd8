/*
 * Defines the contract for resolving candidate records against shared analysis results and
 * contributing local results back, with records for progress and batch outcomes. A resolve call
 * returns results keyed by path plus counts.
 */
using DiskLens.Core.Models;

namespace DiskLens.Core.SharedKnowledge;

public sealed record SharedResolutionProgress(
    int Processed,
    int Total,
    int Matched,
    int Failed,
    bool IsRetry = false);

public sealed record SharedResolutionBatch(
    IReadOnlyDictionary<string, AiAnalysisResult> ResultsByPath,
    int MatchedCount,
    int SkippedCount,
    bool Unavailable)
{
    /// <summary>
    /// An empty batch with no results, zero counts and Unavailable false. Its init-only extras keep
    /// their defaults.
    /// </summary>
    public static SharedResolutionBatch Empty { get; } =
        new(new Dictionary<string, AiAnalysisResult>(), 0, 0, false);

    /// <summary>
    /// These init-only extras sit outside the positional constructor. Unless set with an
    /// initializer, they stay false, zero and an empty list.
    /// </summary>
    public bool NetworkUnavailable { get; init; }
    public int FailedCount { get; init; }
    public IReadOnlyList<string> MissingPaths { get; init; } = [];
}

public interface ISharedKnowledgePipeline
{
    Task<SharedResolutionBatch> ResolveAsync(
        IReadOnlyList<AiCandidateRecord> candidates,
        CancellationToken cancellationToken = default);

    Task<SharedContributionReceipt> ContributeAsync(
        IReadOnlyList<AiCandidateRecord> candidates,
        IReadOnlyList<AiAnalysisResult> results,
        SharedAnalysisProvenance provenance,
        bool historical = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Implementers that don't override this inherit a completed task holding null rather than a
    /// snapshot.
    /// </summary>
    Task<SharedConsentSnapshot?> CaptureConsentAsync(
        CancellationToken cancellationToken = default) => Task.FromResult<SharedConsentSnapshot?>(null);
}
