/*
 * Contracts for sharing knowledge: consent snapshots, lookups keyed by normalized local paths,
 * fingerprint extraction from candidate records with exclusions, and an outbox that queues
 * contributions under a consent snapshot, flushes them for a receipt, counts pending items and
 * synchronizes consent.
 */
using DiskLens.Core.Models;

namespace DiskLens.Core.SharedKnowledge;

public interface ISharedConsentSource
{
    Task<SharedConsentSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default);
}

public interface ISharedObservationLookupSnapshot
    : ISharedObservationIdentityProvider
{
    bool ContainsPath(string normalizedLocalPath);
}

public interface ISoftwareIdentityLookupSnapshot : ISoftwareIdentityResolver
{
    bool MayResolvePath(string normalizedLocalPath);
}

public interface ISharedFingerprintExtractor
{
    /// <summary>
    /// The nullable result lets an implementation return no fingerprint for a candidate.
    /// </summary>
    Task<SharedFingerprint?> ExtractAsync(
        AiCandidateRecord candidate,
        IReadOnlyList<string> exclusions,
        CancellationToken cancellationToken = default);
}

public interface ISharedContributionOutbox
{
    Task EnqueueAsync(
        SharedConsentSnapshot consent,
        IReadOnlyList<SharedQueuedContribution> items,
        CancellationToken cancellationToken = default);

    Task<SharedContributionReceipt> FlushAsync(
        CancellationToken cancellationToken = default);

    Task<int> PendingCountAsync(
        CancellationToken cancellationToken = default);

    Task SynchronizeConsentAsync(
        CancellationToken cancellationToken = default);
}
