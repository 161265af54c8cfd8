/*
 * Resolves scanned candidates against a shared-experience service and queues qualifying local AI
 * conclusions for upload, both gated by a consent snapshot. ResolveAsync first relabels every
 * candidate to the path-purpose scope and turns it into a fingerprint, using the service's path
 * index when it is complete and full extraction otherwise. It groups candidates by fingerprint key
 * and queries the groups in batches; whatever stays unmatched is retried as this installation's
 * own observation. ContributeAsync filters results by origin, evidence, confidence and conclusion,
 * then builds one contribution per fingerprint plus an "-own" copy tied to the local observation
 * identity. It enqueues them in the outbox under the snapshot and flushes.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using DiskLens.Core.Models;
using DiskLens.Core.Networking;

namespace DiskLens.Core.SharedKnowledge;

public sealed record SharedConsentState(
    long Epoch,
    bool Enabled,
    string? AgreementVersion,
    bool ShareHistory,
    string? PolicyRevision);

/// <summary>
/// Mirrors SharedConsentState field for field, with ExpectedEpoch in place of Epoch.
/// </summary>
public sealed record SharedConsentUpdate(
    long ExpectedEpoch,
    bool Enabled,
    string? AgreementVersion,
    bool ShareHistory,
    string? PolicyRevision);

/// <summary>
/// Looks scanned items up in the shared-experience service and queues the user's own AI
/// conclusions for upload, always under the current consent.
/// </summary>
public sealed class SharedKnowledgeService(
    ISharedExperienceClient client,
    ISharedConsentSource consent,
    SharedFingerprintExtractor extractor,
    ISharedContributionOutbox outbox,
    ISharedObservationIdentityProvider? observations = null,
    INetworkAvailability? networkAvailability = null,
    TimeProvider? time = null) : ISharedKnowledgePipeline
{
    /// <summary>
    /// Each query call carries at most 25 fingerprints; for example, 60 distinct keys become three
    /// calls of 25, 25 and 10.
    /// </summary>
    private const int QueryBatchSize = 25;
    /// <summary>
    /// Used only at the end of resolution, to classify the last recorded error as offline or not.
    /// </summary>
    private readonly INetworkAvailability _network = networkAvailability ?? SystemNetworkAvailability.Instance;
    /// <summary>
    /// Clock for the expiry check on returned entries and for the analysis time of results that
    /// carry none.
    /// </summary>
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    /// <summary>
    /// Passes the consent source's task through without awaiting it; the ! only suppresses the
    /// nullability mismatch between the two task types.
    /// </summary>
    public Task<SharedConsentSnapshot?> CaptureConsentAsync(CancellationToken cancellationToken = default)
        => consent.GetSnapshotAsync(cancellationToken)!;

    /// <summary>
    /// Runs without progress reporting, with the cached path index and without a reanalysis
    /// callback.
    /// </summary>
    public Task<SharedResolutionBatch> ResolveAsync(
        IReadOnlyList<AiCandidateRecord> candidates, CancellationToken cancellationToken = default)
        => ResolveAsync(candidates, null, false, null, cancellationToken);

    /// <summary>
    /// Entries the service no longer holds as active are not applied; their paths go to
    /// reportedForReanalysis so the caller can analyse them again.
    /// </summary>
    public async Task<SharedResolutionBatch> ResolveAsync(
        IReadOnlyList<AiCandidateRecord> candidates,
        Action<SharedLookupStage, SharedResolutionProgress>? progress,
        bool forceRefreshPathIndex,
        Func<string, CancellationToken, Task>? reportedForReanalysis,
        CancellationToken cancellationToken = default)
    {
        // Consent is read once: its Installation and Epoch go with every query, and its
        // ExcludedPaths with every extraction.
        var snapshot = await consent.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        // Nothing is contacted and no progress is reported when sharing is not allowed or the list
        // is empty.
        if (!snapshot.CanShare || candidates.Count == 0) return SharedResolutionBatch.Empty;
        // The service holds what folders are for, so every candidate is looked up by its purpose.
        candidates = AsPurpose(candidates);
        // These counters are captured and changed by the local functions Report, QueryAsync and
        // ApplyAsync below.
        int processed = 0, matched = 0, failed = 0, skipped = 0;
        // Reports the counters as they stand at the moment of the call, always against the full
        // candidate count as total.
        void Report(SharedLookupStage stage)
            => progress?.Invoke(stage, new SharedResolutionProgress(processed, candidates.Count, matched, failed));
        Report(SharedLookupStage.Preparing);
        // One lookup extractor serves both index matching and the own-observation pass.
        var lookup = await extractor.CreateLookupExtractorAsync(cancellationToken).ConfigureAwait(false);
        Report(SharedLookupStage.LoadingIndex);
        SharedPathIndex? index = null;
        Exception? lastError = null;
        // Cancellation propagates; any other failure is kept in lastError, which later decides
        // whether the batch is reported as offline.
        try
        {
            index = forceRefreshPathIndex
                ? await client.RefreshSharedPathIndexAsync(cancellationToken).ConfigureAwait(false)
                : await client.GetSharedPathIndexAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Without the index every candidate is extracted in full and queried.
            lastError = exception;
        }
        Report(SharedLookupStage.Matching);
        var exclusions = snapshot.ExcludedPaths;
        var pending = new Dictionary<string, (SharedFingerprint Fingerprint, List<AiCandidateRecord> Candidates)>(StringComparer.Ordinal);
        // Collects paths that end without a usable answer; it is returned as MissingPaths.
        var missing = new List<string>();
        foreach (var candidate in candidates)
        {
            SharedFingerprint? fingerprint;
            // Only a complete index is trusted to say that a candidate has no entry.
            if (index is { IsComplete: true })
            {
                var (found, needsFallback) = await lookup.ExtractForLookupAsync(
                    candidate, exclusions, index, cancellationToken).ConfigureAwait(false);
                fingerprint = needsFallback
                    ? await lookup.ExtractAsync(candidate, exclusions, cancellationToken).ConfigureAwait(false)
                    : found;
                // The index ruled the candidate out, so no query is made: excluded paths count as
                // skipped and every other path counts as missing.
                if (!needsFallback && found is null)
                {
                    if (SharedFingerprintExtractor.IsExcluded(candidate.Path, exclusions)) skipped++;
                    else missing.Add(candidate.Path);
                    continue;
                }
            }
            else
            {
                fingerprint = await lookup.ExtractAsync(candidate, exclusions, cancellationToken).ConfigureAwait(false);
            }
            // Candidates without a reusable fingerprint are skipped and are not reported as
            // missing.
            if (fingerprint is null || !SharedFingerprintProtocol.CanReuse(fingerprint))
            {
                skipped++;
                continue;
            }
            // The first candidate's fingerprint stands for the whole group, so paths sharing a key
            // are queried once and answered together.
            if (!pending.TryGetValue(fingerprint.Key, out var group))
                pending[fingerprint.Key] = group = (fingerprint, []);
            group.Candidates.Add(candidate);
        }
        // Everything not waiting for a query counts as processed; for example, 10 candidates with
        // 5 still in pending groups give processed = 5.
        processed = candidates.Count - pending.Values.Sum(group => group.Candidates.Count);
        Report(SharedLookupStage.Matching);

        // Results are keyed by path without regard to case, so two candidates differing only in
        // case end with one result.
        var results = new Dictionary<string, AiAnalysisResult>(StringComparer.OrdinalIgnoreCase);
        var unmatched = new List<AiCandidateRecord>();
        foreach (var batch in pending.Values.Chunk(QueryBatchSize))
        {
            // A null answer means the batch failed and its candidates were already counted as
            // failed; they go to neither unmatched nor missing.
            var answered = await QueryAsync(batch, own: false).ConfigureAwait(false);
            if (answered is null) continue;
            foreach (var (fingerprint, group) in batch)
            {
                // Entries are applied even when inactive or expired; ApplyAsync decides between a
                // result and the missing list.
                if (answered.TryGetValue(fingerprint.Key, out var entry)) await ApplyAsync(entry, group).ConfigureAwait(false);
                else unmatched.AddRange(group);
            }
        }

        // Conclusions this installation contributed itself come back from its own observations.
        var own = new Dictionary<string, (SharedFingerprint Fingerprint, List<AiCandidateRecord> Candidates)>(StringComparer.Ordinal);
        foreach (var candidate in unmatched)
        {
            // Without an observation provider or identity, the candidate goes straight to missing.
            var observation = await CreateObservationAsync(lookup, candidate, exclusions, cancellationToken).ConfigureAwait(false);
            if (observation is null)
            {
                missing.Add(candidate.Path);
                continue;
            }
            if (!own.TryGetValue(observation.Key, out var group)) own[observation.Key] = group = (observation, []);
            group.Candidates.Add(candidate);
        }
        // This second pass asks for the installation's own observations, so a miss here is final
        // and goes to missing.
        foreach (var batch in own.Values.Chunk(QueryBatchSize))
        {
            var answered = await QueryAsync(batch, own: true).ConfigureAwait(false);
            if (answered is null) continue;
            foreach (var (fingerprint, group) in batch)
            {
                if (answered.TryGetValue(fingerprint.Key, out var entry)) await ApplyAsync(entry, group).ConfigureAwait(false);
                else missing.AddRange(group.Select(candidate => candidate.Path));
            }
        }
        // Every candidate has now been skipped, answered, failed or listed as missing.
        processed = candidates.Count;
        Report(SharedLookupStage.Completed);
        // The latest recorded error, from the index load or from any batch, decides whether the
        // service is treated as offline.
        var offline = lastError is not null && NetworkFailureClassifier.IsOffline(lastError, _network);
        // The fourth argument is true only when some lookups failed and none matched;
        // NetworkUnavailable needs a failed batch, so an index failure alone never sets it.
        return new SharedResolutionBatch(results, matched, skipped, failed > 0 && matched == 0)
        {
            FailedCount = failed,
            NetworkUnavailable = failed > 0 && offline,
            MissingPaths = missing
        };

        // Picks the endpoint by own and maps each matched key that has an entry to that entry;
        // when a key repeats, the first entry is kept.
        async Task<Dictionary<string, SharedExperienceEntry>?> QueryAsync(
            (SharedFingerprint Fingerprint, List<AiCandidateRecord> Candidates)[] batch, bool own)
        {
            var fingerprints = batch.Select(item => item.Fingerprint).ToArray();
            try
            {
                var response = own
                    ? await client.QueryOwnObservationsAsync(snapshot.Installation, snapshot.Epoch, fingerprints, cancellationToken).ConfigureAwait(false)
                    : await client.QueryAsync(snapshot.Installation, snapshot.Epoch, fingerprints, cancellationToken).ConfigureAwait(false);
                return response.Items
                    .Where(item => item is { Matched: true, Entry: not null })
                    .GroupBy(item => item.Key, StringComparer.Ordinal)
                    .ToDictionary(group => group.Key, group => group.First().Entry!, StringComparer.Ordinal);
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                // On failure every candidate in the batch counts as failed and processed, progress
                // is reported and null is returned.
                lastError = exception;
                var count = batch.Sum(item => item.Candidates.Count);
                failed += count;
                processed += count;
                Report(SharedLookupStage.Matching);
                return null;
            }
        }

        // Inactive or expired entries send the whole group to missing; only an inactive status
        // calls the reanalysis callback, once per path.
        async Task ApplyAsync(SharedExperienceEntry entry, List<AiCandidateRecord> group)
        {
            processed += group.Count;
            // An active entry whose ExpiresAt equals the current time already counts as expired.
            if (entry.Status != "active" || entry.ExpiresAt <= _time.GetUtcNow())
            {
                missing.AddRange(group.Select(candidate => candidate.Path));
                if (reportedForReanalysis is not null && entry.Status != "active")
                    foreach (var candidate in group)
                        await reportedForReanalysis(candidate.Path, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                foreach (var candidate in group)
                {
                    results[candidate.Path] = ToResult(candidate, entry);
                    matched++;
                }
            }
            Report(SharedLookupStage.Matching);
        }
    }

    public async Task<SharedContributionReceipt> ContributeAsync(
        IReadOnlyList<AiCandidateRecord> candidates,
        IReadOnlyList<AiAnalysisResult> results,
        SharedAnalysisProvenance provenance,
        bool historical = false,
        CancellationToken cancellationToken = default)
    {
        // Prefers the consent captured when the analysis started and reads the current consent
        // only when none was captured.
        var snapshot = provenance.ConsentAtAnalysisStart
            ?? await consent.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        // && binds tighter than ||, so the call is refused when sharing is off, or when the
        // results are historical and history is not shared.
        if (!snapshot.CanShare || historical && !snapshot.ShareHistory)
            return new SharedContributionReceipt(0, results.Count, snapshot.Epoch);
        // Candidates get the same purpose scope as during resolution; when a path repeats,
        // ignoring case, the first candidate is used.
        var byPath = AsPurpose(candidates)
            .GroupBy(candidate => candidate.Path, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // Read once, so every result without OriginalAnalyzedAt gets the same timestamp.
        var now = _time.GetUtcNow();
        var items = new List<SharedQueuedContribution>();
        var observed = new List<(AiCandidateRecord Candidate, SharedContribution Contribution, DateTimeOffset AnalyzedAt)>();
        foreach (var result in results)
        {
            // Drops results with no candidate, fallback or evidence-limited results, answers that
            // came from shared experience or the local policy guard, and anything below Medium
            // confidence.
            if (!byPath.TryGetValue(result.Path, out var candidate)
                || result.LooksLikeFallback() || result.IsAnalysisEvidenceLimited
                || result.Origin is AiAnalysisResultOrigin.SharedExperience or AiAnalysisResultOrigin.LocalPolicyGuard
                || result.EffectiveConfidenceLevel is not (AiConfidenceLevel.Medium or AiConfidenceLevel.High))
                continue;
            var purpose = AiPurposeCategory.Normalize(result.PurposeCategory);
            // Every action not listed here is sent as "Review".
            var action = result.SuggestedAction switch
            {
                SuggestedAction.RecycleCandidate => "RecycleCandidate",
                SuggestedAction.Keep => "Keep",
                SuggestedAction.DoNotDelete => "DoNotDelete",
                _ => "Review"
            };
            if (!SharedFingerprintProtocol.ValidConclusion(purpose, action)) continue;
            // Uses full extraction from the injected extractor rather than the index-based lookup
            // extractor.
            var fingerprint = await extractor.ExtractAsync(candidate, snapshot.ExcludedPaths, cancellationToken).ConfigureAwait(false);
            if (fingerprint is null || !SharedFingerprintProtocol.CanReuse(fingerprint)) continue;
            var analyzedAt = result.OriginalAnalyzedAt ?? now;
            // The kind is "historical-ai" or "fresh-ai", depending on the historical flag.
            var contribution = new SharedContribution(
                AnalysisId(result.OriginalAnalysisId, candidate.Path, fingerprint.Key, analyzedAt),
                fingerprint.SoftwareId, fingerprint.VersionMajor, fingerprint.RoleId, fingerprint.Shape,
                purpose, action, historical ? "historical-ai" : "fresh-ai",
                provenance.ProviderClass, provenance.ModelFamily, provenance.DefaultPrompt, provenance.SharedContext,
                result.EffectiveConfidenceLevel.ToString());
            // Texts travel only when they pass the shared rules and name nothing of the local path.
            if (SharedPurposeText.IsValidPair(result.ShortPurpose, result.Reason)
                && !SharedPurposeText.ContainsPrivatePathContext(result.ShortPurpose, result.Reason, candidate.Path))
            {
                // English texts are considered only after the primary pair has been accepted.
                contribution = contribution with { ShortPurpose = result.ShortPurpose, Reason = result.Reason };
                if (SharedPurposeText.IsValidEnglishPair(result.ShortPurposeEn, result.ReasonEn)
                    && !SharedPurposeText.ContainsPrivatePathContext(result.ShortPurposeEn, result.ReasonEn, candidate.Path))
                    contribution = contribution with { ShortPurposeEn = result.ShortPurposeEn, ReasonEn = result.ReasonEn };
            }
            items.Add(new SharedQueuedContribution(contribution, analyzedAt));
            observed.Add((candidate, contribution, analyzedAt));
        }
        // Each conclusion is also kept as this installation's own observation of the local path.
        if (observations is not null && observed.Count > 0)
        {
            // Makes sure an identity exists for each valid local path before any observation is
            // built; the returned identity is not used here.
            foreach (var (candidate, _, _) in observed)
                if (SharedFingerprintExtractor.ValidLocalPath(candidate.Path))
                    await observations.GetOrCreateAsync(SharedFingerprintExtractor.Normalize(candidate.Path), cancellationToken).ConfigureAwait(false);
            var lookup = await extractor.CreateLookupExtractorAsync(cancellationToken).ConfigureAwait(false);
            foreach (var (candidate, contribution, analyzedAt) in observed)
            {
                var observation = await CreateObservationAsync(lookup, candidate, snapshot.ExcludedPaths, cancellationToken).ConfigureAwait(false);
                if (observation is not null)
                    items.Add(new SharedQueuedContribution(contribution with
                    {
                        AnalysisId = contribution.AnalysisId[..Math.Min(contribution.AnalysisId.Length, 76)] + "-own",
                        SoftwareId = observation.SoftwareId, VersionMajor = observation.VersionMajor,
                        RoleId = observation.RoleId, Shape = observation.Shape
                    }, analyzedAt));
            }
        }
        // When nothing qualified, the outbox is not touched.
        if (items.Count == 0) return new SharedContributionReceipt(0, results.Count, snapshot.Epoch);
        await outbox.EnqueueAsync(snapshot, items, cancellationToken).ConfigureAwait(false);
        // The receipt returned to the caller comes from the flush, not from the enqueue.
        return await outbox.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The path's role form carrying its local observation identity; null when the path has none.
    /// </summary>
    private async Task<SharedFingerprint?> CreateObservationAsync(SharedFingerprintExtractor lookup,
        AiCandidateRecord candidate, IReadOnlyList<string> exclusions, CancellationToken cancellationToken)
    {
        // Without a provider there is no own observation, so resolution sends every unmatched
        // candidate to missing.
        if (observations is null) return null;
        var role = await lookup.ExtractLegacyOwnObservationAsync(candidate, exclusions, cancellationToken).ConfigureAwait(false);
        if (role is null) return null;
        var identity = await observations.GetOrCreateAsync(SharedFingerprintExtractor.Normalize(candidate.Path), cancellationToken).ConfigureAwait(false);
        // An empty identity is treated like a missing one.
        if (identity.Length == 0) return null;
        // Swaps the shape for a per-path form; for example, a directory with identity "abc" gets
        // "purpose3-observation-directory-abc".
        var observation = role with
        {
            Shape = "purpose3-observation-" + (candidate.IsDirectory ? "directory" : "file") + "-" + identity
        };
        // The built fingerprint must still pass the protocol's own-observation check, otherwise
        // null is returned.
        return SharedFingerprintProtocol.IsOwnObservation(observation) ? observation : null;
    }

    /// <summary>
    /// Returns a new array of copies with the path-purpose scope; the caller's list is left
    /// unchanged.
    /// </summary>
    private static IReadOnlyList<AiCandidateRecord> AsPurpose(IReadOnlyList<AiCandidateRecord> candidates)
        => candidates.Select(candidate => candidate with { AnalysisEvidenceScope = AiAnalysisEvidenceScope.PathPurpose }).ToArray();

    /// <summary>
    /// Keeps an original id of 8 to 76 letters, digits, '_' or '-'. Otherwise it hashes the
    /// upper-cased path, the key and the UTC ticks, joined by newlines, with SHA-256 and takes the
    /// first 32 lowercase hex characters. Upper-casing makes the hash ignore path case, as the
    /// byPath lookup does.
    /// </summary>
    private static string AnalysisId(string? original, string path, string key, DateTimeOffset analyzedAt)
        => original is { } id && System.Text.RegularExpressions.Regex.IsMatch(id, "^[A-Za-z0-9_-]{8,76}$")
            ? id
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                path.ToUpperInvariant() + "\n" + key + "\n" + analyzedAt.UtcTicks))).ToLowerInvariant()[..32];

    private static AiAnalysisResult ToResult(AiCandidateRecord candidate, SharedExperienceEntry entry)
    {
        // Prefers the entry's DisplayTexts and otherwise builds them from its individual text
        // fields.
        var texts = entry.DisplayTexts
            ?? new SharedPurposeDisplayTexts(entry.ShortPurpose, entry.Reason, entry.ShortPurposeEn, entry.ReasonEn);
        // An unparseable level becomes Unknown and therefore a confidence of 0; an unparseable
        // action becomes Review and therefore Review risk.
        var level = Enum.TryParse<AiConfidenceLevel>(entry.ConfidenceLevel, out var parsed) ? parsed : AiConfidenceLevel.Unknown;
        var action = Enum.TryParse<SuggestedAction>(entry.Action, out var suggested) ? suggested : SuggestedAction.Review;
        return new AiAnalysisResult(
            candidate.Path,
            action switch
            {
                SuggestedAction.RecycleCandidate => RiskLevel.Low,
                SuggestedAction.DoNotDelete => RiskLevel.High,
                _ => RiskLevel.Review
            },
            action,
            texts.Reason.Length > 0 ? texts.Reason : entry.Explanation,
            level switch { AiConfidenceLevel.High => 0.9, AiConfidenceLevel.Medium => 0.7, AiConfidenceLevel.Low => 0.4, _ => 0 })
        {
            // Numeric confidence is derived from the level (for example, Medium gives 0.7), so it
            // is marked as not explicit.
            ShortPurpose = texts.ShortPurpose,
            ShortPurposeEn = texts.ShortPurposeEn,
            ReasonEn = texts.ReasonEn,
            Origin = AiAnalysisResultOrigin.SharedExperience,
            ConfidenceLevel = level,
            HasExplicitNumericConfidence = false,
            PurposeCategory = AiPurposeCategory.Normalize(entry.Purpose),
            AnalysisEvidenceScope = candidate.AnalysisEvidenceScope,
            SharedEntry = new SharedExperienceMetadata(entry.Key, entry.SoftwareLabel, entry.RoleLabel, entry.Purpose,
                entry.Conditions, entry.RuleVersion, entry.Revision, entry.UpdatedAt, entry.ExpiresAt, entry.Explanation)
            {
                ConfidenceLevel = entry.ConfidenceLevel,
                IsOwnObservation = entry.IsOwnObservation,
                DisplayTexts = texts
            }
        };
    }
}
