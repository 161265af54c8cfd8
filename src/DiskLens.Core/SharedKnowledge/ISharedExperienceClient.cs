/*
 * Declares the calls a client for shared knowledge offers: registering an installation, reading
 * and changing consent, querying and contributing fingerprints, listing and withdrawing
 * contributions, and sending feedback. Most calls take a SharedInstallation, the type
 * RegisterAsync returns, together with an epoch number, while SubmitContributionsAsync takes both
 * from the current consent instead. The later members have default bodies, so an implementation
 * may leave out path indexes, announcements and own-observation queries. Those defaults return
 * null or empty results, and every overload with retryTransientFailure ignores the flag.
 */
namespace DiskLens.Core.SharedKnowledge;

public interface ISharedExperienceClient
{
    Task<SharedInstallation> RegisterAsync(
        CancellationToken cancellationToken = default);
    Task<SharedConsentState> GetConsentAsync(
        SharedInstallation installation,
        CancellationToken cancellationToken = default);
    Task<SharedConsentState> UpdateConsentAsync(
        SharedInstallation installation,
        SharedConsentUpdate update,
        CancellationToken cancellationToken = default);
    Task<SharedQueryResponse> QueryAsync(
        SharedInstallation installation,
        long epoch,
        IReadOnlyList<SharedFingerprint> items,
        CancellationToken cancellationToken = default);
    Task<SharedContributionReceipt> ContributeAsync(
        SharedInstallation installation,
        long epoch,
        IReadOnlyList<SharedContribution> items,
        CancellationToken cancellationToken = default);
    Task<SharedContributionList> ListContributionsAsync(
        SharedInstallation installation,
        CancellationToken cancellationToken = default);
    Task<SharedWithdrawalReceipt> WithdrawAsync(
        SharedInstallation installation,
        long epoch,
        string? contributionId = null,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Sends queued items under the installation and epoch of the current consent.
    /// </summary>
    Task<SharedContributionReceipt> SubmitContributionsAsync(
        IReadOnlyList<SharedQueuedContribution> items,
        CancellationToken cancellationToken = default);
    Task FeedbackAsync(
        SharedInstallation installation,
        long epoch,
        string key,
        string reason,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The default drops retryTransientFailure and calls the four-argument overload, so the flag
    /// changes nothing unless an implementation overrides this overload.
    /// </summary>
    Task<SharedQueryResponse> QueryAsync(
        SharedInstallation installation,
        long epoch,
        IReadOnlyList<SharedFingerprint> items,
        CancellationToken cancellationToken,
        bool retryTransientFailure) =>
        QueryAsync(installation, epoch, items, cancellationToken);

    /// <summary>
    /// A null result means no path index is available, and callers have to handle it because this
    /// is what the default returns.
    /// </summary>
    Task<SharedPathIndex?> GetSharedPathIndexAsync(
        CancellationToken cancellationToken = default) =>
        Task.FromResult<SharedPathIndex?>(null);

    /// <summary>
    /// Without an override, a refresh is the same call as a plain get and does nothing more.
    /// </summary>
    Task<SharedPathIndex?> RefreshSharedPathIndexAsync(
        CancellationToken cancellationToken = default) =>
        GetSharedPathIndexAsync(cancellationToken);

    /// <summary>
    /// The flag is ignored here, and the call goes to the overload that takes only the token.
    /// </summary>
    Task<SharedPathIndex?> GetSharedPathIndexAsync(
        CancellationToken cancellationToken,
        bool retryTransientFailure) =>
        GetSharedPathIndexAsync(cancellationToken);

    /// <summary>
    /// The flag is ignored here as well, so without overrides this reaches GetSharedPathIndexAsync
    /// and returns null.
    /// </summary>
    Task<SharedPathIndex?> RefreshSharedPathIndexAsync(
        CancellationToken cancellationToken,
        bool retryTransientFailure) =>
        RefreshSharedPathIndexAsync(cancellationToken);

    /// <summary>
    /// The default returns the shared Empty feed, which has schema version 1 and no items and so
    /// passes IsValid.
    /// </summary>
    Task<SharedAnnouncementFeed> GetAnnouncementsAsync(
        CancellationToken cancellationToken = default) =>
        Task.FromResult(SharedAnnouncementFeed.Empty);

    /// <summary>
    /// The default reports no matches: a response whose item list is empty.
    /// </summary>
    Task<SharedQueryResponse> QueryOwnObservationsAsync(
        SharedInstallation installation,
        long epoch,
        IReadOnlyList<SharedFingerprint> items,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(new SharedQueryResponse(
            Array.Empty<SharedQueryItem>()));
}
