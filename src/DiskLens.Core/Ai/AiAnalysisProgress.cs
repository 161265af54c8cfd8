/*
 * Immutable snapshot of an AI analysis run's progress: its stage, candidate counts split by how
 * each was handled, request and retry activity, and a message. Derived properties give a bounded
 * completion fraction and whether the stage ends the run.
 */
namespace DiskLens.Core.Ai;

using DiskLens.Core.Models;

public sealed record AiAnalysisProgress(
    AiAnalysisStage Stage,
    int TotalCandidates,
    int ProcessedCandidates,
    int AiAnalyzedCount,
    int CacheReusedCount,
    int ProtectedCount,
    int IncompleteCount,
    int RequestCount,
    int CurrentBatchSize,
    bool IsRetry,
    bool IsWaitingForResponse,
    string Message,
    int SharedExperienceCount = 0)
{
    public int RetryRequestCount { get; init; }

    public int RetriedCandidateCount { get; init; }

    public int RecoveredCandidateCount { get; init; }

    public int QueuedRetryCount { get; init; }

    public int ActiveRequestCount { get; init; }

    public int FreshActiveBatchSize { get; init; }

    public int RetryActiveBatchSize { get; init; }

    /// <summary>
    /// A total of zero or less yields 0 instead of dividing by zero, and the clamp caps the value
    /// at 1 when processed exceeds total, e.g. 12 of 10 gives 1.
    /// </summary>
    public double Fraction => TotalCandidates <= 0
        ? 0
        : Math.Clamp((double)ProcessedCandidates / TotalCandidates, 0, 1);

    /// <summary>
    /// Only these four stages are final; every other stage counts as still running.
    /// </summary>
    public bool IsTerminal => Stage is AiAnalysisStage.Completed
        or AiAnalysisStage.Canceled
        or AiAnalysisStage.UnsafeHigher
        or AiAnalysisStage.Failed;
}
