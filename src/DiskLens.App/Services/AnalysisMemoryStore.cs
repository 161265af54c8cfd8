/*
 * Stores AI analysis memory entries in one JSON file under the app data directory, grouped by
 * scanned root path, and serves loads, saves, compare-and-set updates, clears and statistics from
 * it. Each public operation takes the process-wide StorageGate, reads the whole document, changes
 * it in memory and, where something changed, rewrites the whole file through WriteDocumentAsync.
 * WriteDocumentAsync trims the document to its entry and byte limits and replaces the file through
 * a temp file. A document epoch and a per-root generation form a session token: BeginSessionAsync
 * hands it out, and session saves are dropped once either value has moved. Tombstones record
 * removed analyses so that older copies of the same result cannot be saved back.
 */
using System.IO;
using System.Text.Json;
using DiskLens.Core.Ai;
using DiskLens.Core.Models;

namespace DiskLens.App.Services;

public sealed partial class AnalysisMemoryStore : IVersionedAiAnalysisMemoryStore
{
    /// <summary>
    /// Caps the entries kept across all roots, and is also used as the cap on the number of roots
    /// and on tombstones per root.
    /// </summary>
    public const int MaximumEntries = 20_000;
    /// <summary>
    /// Upper bound on the serialized document; WriteDocumentAsync drops entries with the oldest
    /// AnalyzedAt until the bytes fit.
    /// </summary>
    public const int MaximumBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Cap on the serialized list of tombstones across all roots; removals that would exceed it are
    /// skipped, and those entries stay stored.
    /// </summary>
    private const int MaximumTombstoneBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Static, so every instance in the process serializes its read-modify-write cycles on the same
    /// file; it does not coordinate with other processes.
    /// </summary>
    private static readonly SemaphoreSlim StorageGate = new(1, 1);
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };
    private static long _nextRecoveryEpoch = DateTimeOffset.UtcNow.UtcTicks;
    private readonly string _storagePath;

    public AnalysisMemoryStore()
    {
        _storagePath = Path.Combine(AppDataDirectory.GetPath(), "analysis-memory.json");
    }

    /// <summary>
    /// Returns the single best usable entry for each path under one root; the result is empty when
    /// the root is unknown.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, AiAnalysisMemoryEntry>> LoadEntriesAsync(
        string rootPath,
        CancellationToken cancellationToken = default)
    {
        await StorageGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await LoadDocumentAsync(cancellationToken).ConfigureAwait(false);
        // Expired entries are filtered out before grouping, so they never win; Newest reduces
        // duplicates for a path and may merge completion or remediation state from older copies.
        return document.Roots
            .Where(root => root.RootPath == rootPath)
            .SelectMany(root => root.Entries)
            .Where(entry => entry.IsUsableAt(DateTimeOffset.UtcNow))
            .GroupBy(entry => entry.Path, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => Newest(group), StringComparer.Ordinal);
        }
        finally
        {
            StorageGate.Release();
        }
    }

    /// <summary>
    /// Issues a session token for a root, raising and persisting the root generation first when the
    /// new value is higher.
    /// </summary>
    public async Task<AiAnalysisMemorySession> BeginSessionAsync(
        string rootPath,
        long snapshotGeneration,
        CancellationToken cancellationToken = default)
    {
        await StorageGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await LoadDocumentAsync(cancellationToken).ConfigureAwait(false);
            var root = document.Roots.FirstOrDefault(item => item.RootPath == rootPath)
                       ?? new AnalysisMemoryRoot(rootPath, Array.Empty<AiAnalysisMemoryEntry>(), 0);
            // Example: with a stored generation of 5, snapshotGeneration 0 yields the current UTC
            // ticks, far above 6; snapshotGeneration 3 yields a token of 3 and writes nothing, so
            // session saves using it fail the match in SaveAsync.
            var generation = snapshotGeneration > 0
                ? snapshotGeneration
                : Math.Max(DateTimeOffset.UtcNow.UtcTicks, root.Generation + 1);
            if (generation > root.Generation)
            {
                var updatedRoots = document.Roots.Where(item => item.RootPath != rootPath).ToList();
                updatedRoots.Add(root with { Generation = generation });
                await WriteDocumentAsync(document with { Roots = updatedRoots }, cancellationToken).ConfigureAwait(false);
            }

            // The epoch is the one read before any write; ClearAsync raises the epoch and a later
            // BeginSessionAsync raises the generation, and either change makes SaveAsync ignore
            // this token.
            return new AiAnalysisMemorySession(document.Epoch, generation);
        }
        finally
        {
            StorageGate.Release();
        }
    }

    /// <summary>
    /// Saves with no session check, so the write happens whatever the epoch or generation is.
    /// </summary>
    public Task SaveEntriesAsync(
        string rootPath,
        IReadOnlyCollection<AiAnalysisMemoryEntry> entries,
        CancellationToken cancellationToken = default)
        => SaveAsync(rootPath, entries, null, cancellationToken);

    public Task SaveSessionEntriesAsync(
        string rootPath,
        IReadOnlyCollection<AiAnalysisMemoryEntry> entries,
        AiAnalysisMemorySession session,
        CancellationToken cancellationToken = default)
        => SaveAsync(rootPath, entries, session, cancellationToken);

    /// <summary>
    /// Merges incoming entries with the root's stored ones, keeping one entry per path, and
    /// rewrites the file.
    /// </summary>
    private async Task SaveAsync(
        string rootPath,
        IReadOnlyCollection<AiAnalysisMemoryEntry> entries,
        AiAnalysisMemorySession? session,
        CancellationToken cancellationToken)
    {
        await StorageGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await LoadDocumentAsync(cancellationToken).ConfigureAwait(false);
            var root = document.Roots.FirstOrDefault(item => item.RootPath == rootPath)
                       ?? new AnalysisMemoryRoot(rootPath, Array.Empty<AiAnalysisMemoryEntry>(), 0);
            // A stale token returns without writing or signalling, so the caller's entries are
            // silently discarded.
            if (session is not null && (session.Epoch != document.Epoch || session.SnapshotGeneration != root.Generation))
            {
                return;
            }

            var now = DateTimeOffset.UtcNow;
            // Only unexpired tombstones count; the key is path, original analysis id and original
            // analysis time, matching what WasRemoved builds.
            var tombstones = ActiveTombstones(root.RemovedAnalyses, now).Select(entry =>
                    (entry.Path, entry.OriginalAnalysisId, entry.OriginalAnalyzedAt))
                .ToHashSet<(string, string, DateTimeOffset)>();
        // Incoming entries are listed first, but Newest orders by generation and then AnalyzedAt,
        // so list position does not decide the winner; null, expired and tombstoned entries are
        // dropped before grouping.
        var updated = entries.Concat(root.Entries)
            .Where(entry => entry is not null && entry.IsUsableAt(DateTimeOffset.UtcNow) && !WasRemoved(entry, tombstones))
            .GroupBy(entry => entry.Path, StringComparer.Ordinal)
            .Select(Newest)
            .ToArray();

        var roots = document.Roots.Where(item => item.RootPath != rootPath).ToList();
        // The `with` copy keeps the root's Generation and RemovedAnalyses unchanged.
        roots.Add(root with { Entries = updated });
        await WriteDocumentAsync(document with { Roots = roots }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            StorageGate.Release();
        }
    }

    /// <summary>
    /// Compare-and-set: an entry is marked as having completed its shared contribution only if the
    /// stored copy still equals the caller's snapshot; the method returns how many entries changed.
    /// </summary>
    public async Task<int> MarkContributionsCompletedIfUnchangedAsync(
        string rootPath,
        IReadOnlyCollection<AiAnalysisMemoryEntry> expectedEntries,
        CancellationToken cancellationToken = default)
    {
        if (expectedEntries.Count == 0)
        {
            return 0;
        }

        await StorageGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await LoadDocumentAsync(cancellationToken).ConfigureAwait(false);
            var root = document.Roots.FirstOrDefault(item => item.RootPath == rootPath);
            if (root is null)
            {
                return 0;
            }

            // ToDictionary throws if a stored root holds two entries for one path; SaveAsync
            // groups by path, so roots it writes hold one entry per path.
            var retained = root.Entries.ToDictionary(entry => entry.Path, StringComparer.Ordinal);
            int count = 0;
            foreach (var expected in expectedEntries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Skips entries that are not pending, are already completed, or are no longer
                // stored under their path.
                if (!expected.SharedContributionPending || expected.SharedContributionCompleted ||
                    !retained.TryGetValue(expected.Path, out var current))
                {
                    continue;
                }

                // Equality means identical serialized JSON of the whole entry, so a change to any
                // field makes the stored copy count as changed.
                if (!JsonSerializer.SerializeToUtf8Bytes(current, SerializerOptions)
                        .AsSpan()
                        .SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(expected, SerializerOptions)))
                {
                    continue;
                }

                var currentWithoutPending = current with
                {
                    SharedContributionPending = false,
                    SharedContributionCompleted = true
                };
                retained[expected.Path] = currentWithoutPending;
                count++;
            }

            // Nothing matched, so the file is left untouched.
            if (count == 0)
            {
                return 0;
            }

            var updatedRoots = document.Roots.Select(item => item.RootPath == rootPath
                    ? root with { Entries = retained.Values.ToArray() }
                    : item)
                .ToArray();
            await WriteDocumentAsync(document with { Roots = updatedRoots }, cancellationToken).ConfigureAwait(false);
            return count;
        }
        finally
        {
            StorageGate.Release();
        }
    }

    /// <summary>
    /// Compare-and-set removal: drops stored entries equal to the caller's copies and records a
    /// tombstone for each, returning how many were removed.
    /// </summary>
    public async Task<int> RemoveEntriesIfUnchangedAsync(
        string rootPath,
        IReadOnlyCollection<AiAnalysisMemoryEntry> expectedEntries,
        CancellationToken cancellationToken = default)
    {
        await StorageGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await LoadDocumentAsync(cancellationToken).ConfigureAwait(false);
            var root = document.Roots.FirstOrDefault(item => item.RootPath == rootPath);
            if (root is null || expectedEntries.Count == 0)
            {
                return 0;
            }

            var now = DateTimeOffset.UtcNow;
            var removed = ActiveTombstones(root.RemovedAnalyses, now).ToList();
            // allRemoved covers the tombstones of every root, so the count and byte caps apply to
            // the file total; removed holds only this root's list, which is written back.
            var allRemoved = document.Roots
                .SelectMany(item => ActiveTombstones(item.RemovedAnalyses, now))
                .ToList();
            var retained = root.Entries.ToDictionary(entry => entry.Path, StringComparer.Ordinal);
            int count = 0;
            foreach (var expected in expectedEntries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Without an original analysis id no tombstone key can be built, so such entries
                // are never removed here.
                if (expected is null ||
                    string.IsNullOrWhiteSpace(expected.Result?.OriginalAnalysisId) ||
                    !retained.TryGetValue(expected.Path, out var current))
                {
                    continue;
                }

                if (!JsonSerializer.SerializeToUtf8Bytes(current, SerializerOptions)
                        .AsSpan()
                        .SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(expected, SerializerOptions)))
                {
                    continue;
                }

                // The original time falls back to AnalyzedAt, the same fallback WasRemoved uses,
                // so later saves of this analysis match the tombstone.
                var tombstone = new AnalysisMemoryTombstone(
                    expected.Path,
                    expected.Result!.OriginalAnalysisId!,
                    expected.Result.OriginalAnalyzedAt ?? expected.AnalyzedAt,
                    now);
                if (allRemoved.Count >= MaximumEntries) continue;
                allRemoved.Add(tombstone);
                // The whole list is reserialized after each addition; a tombstone that pushes it
                // past 8 MiB is taken back, and its entry stays stored.
                if (JsonSerializer.SerializeToUtf8Bytes(allRemoved, SerializerOptions).Length > MaximumTombstoneBytes)
                {
                    allRemoved.RemoveAt(allRemoved.Count - 1);
                    continue;
                }

                removed.Add(tombstone);
                retained.Remove(expected.Path);
                count++;
            }

            if (count == 0)
            {
                return 0;
            }

            var updatedRoots = document.Roots.Select(item => item.RootPath == rootPath
                    ? root with { Entries = retained.Values.ToArray(), RemovedAnalyses = removed }
                    : item)
                .ToArray();
            await WriteDocumentAsync(document with { Version = 3, Roots = updatedRoots }, cancellationToken)
                .ConfigureAwait(false);
            return count;
        }
        finally
        {
            StorageGate.Release();
        }
    }

    /// <summary>
    /// Keeps tombstones with a nonblank path and id whose original time lies within MaximumAge of
    /// now and is not in the future, one per key. Example: two tombstones with the same key removed
    /// at t1 and t2 &gt; t1 collapse to the t2 one; the survivors are then sorted most recent first
    /// and capped at MaximumEntries.
    /// </summary>
    private static AnalysisMemoryTombstone[] ActiveTombstones(
        IReadOnlyList<AnalysisMemoryTombstone>? entries,
        DateTimeOffset now)
        => (entries ?? Array.Empty<AnalysisMemoryTombstone>()).Where(entry => entry is not null &&
                      !string.IsNullOrWhiteSpace(entry.Path) &&
                      !string.IsNullOrWhiteSpace(entry.OriginalAnalysisId) &&
                      entry.OriginalAnalyzedAt > now - AiAnalysisMemoryEntry.MaximumAge &&
                      entry.OriginalAnalyzedAt <= now)
            .GroupBy(entry => (entry.Path, entry.OriginalAnalysisId, entry.OriginalAnalyzedAt))
            .Select(group => group.OrderByDescending(entry => entry.RemovedAt).First())
            .OrderByDescending(entry => entry.RemovedAt)
            .Take(MaximumEntries)
            .ToArray();

    /// <summary>
    /// Entries without an original analysis id are never treated as removed.
    /// </summary>
    private static bool WasRemoved(
        AiAnalysisMemoryEntry entry,
        IReadOnlySet<(string Path, string OriginalAnalysisId, DateTimeOffset OriginalAnalyzedAt)> tombstones)
    {
        return !string.IsNullOrWhiteSpace(entry.Result.OriginalAnalysisId) &&
               tombstones.Contains((entry.Path, entry.Result.OriginalAnalysisId!, entry.Result.OriginalAnalyzedAt ?? entry.AnalyzedAt));
    }

    public async Task ClearAsync(string? rootPath = null, CancellationToken cancellationToken = default)
    {
        await StorageGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await LoadDocumentAsync(cancellationToken).ConfigureAwait(false);
            // A null rootPath drops every root; otherwise only the matching root goes. checked
            // makes an epoch at long.MaxValue throw OverflowException instead of wrapping.
            var roots = rootPath is null
                ? Array.Empty<AnalysisMemoryRoot>()
                : document.Roots.Where(root => root.RootPath != rootPath).ToArray();
            // Advance the epoch so a pre-clear writer cannot publish after a
            // racing multi-root reset sees no selected document root.
            await WriteDocumentAsync(new AnalysisMemoryDocument(2, roots, checked(document.Epoch + 1)), cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            StorageGate.Release();
        }
    }

    /// <summary>
    /// Rewrites the document unchanged, so WriteDocumentAsync's trimming of expired entries, stale
    /// tombstones and size limits takes effect.
    /// </summary>
    public async Task PruneAsync(CancellationToken cancellationToken = default)
    {
        await StorageGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await LoadDocumentAsync(cancellationToken).ConfigureAwait(false);
            await WriteDocumentAsync(document, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            StorageGate.Release();
        }
    }

    public async Task<AnalysisMemoryStatistics> GetStatisticsAsync(CancellationToken cancellationToken = default)
    {
        await StorageGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await LoadDocumentAsync(cancellationToken).ConfigureAwait(false);
            // The count comes from the loaded document before any trimming, while the size is that
            // of the file on disk, or 0 if there is none.
            var size = File.Exists(_storagePath) ? new FileInfo(_storagePath).Length : 0L;
            return new AnalysisMemoryStatistics(document.Roots.Sum(root => root.Entries.Count), size);
        }
        finally
        {
            StorageGate.Release();
        }
    }

    /// <summary>
    /// Picks the winner among entries for one path: highest SnapshotGeneration first, ties broken
    /// by latest AnalyzedAt. The caller guarantees a non-empty group, so indexing [0] is safe here.
    /// </summary>
    private static AiAnalysisMemoryEntry Newest(IEnumerable<AiAnalysisMemoryEntry> entries)
    {
        var orderedEntries = entries.OrderByDescending(entry => entry.SnapshotGeneration)
            .ThenByDescending(entry => entry.AnalyzedAt)
            .ToArray();
        var newest = orderedEntries[0];
        // A pending winner is promoted to completed when another copy of the same original
        // analysis, with the same consent fingerprint and the same result ignoring Origin, was
        // already completed.
        if (newest.SharedContributionPending &&
            newest.SharedContributionConsentFingerprint is not null &&
            orderedEntries.Any(entry =>
                entry.SharedContributionCompleted &&
                entry.SharedContributionConsentFingerprint == newest.SharedContributionConsentFingerprint &&
                SameOriginalAnalysis(newest, entry) &&
                SameContributionResult(newest.Result, entry.Result)))
        {
            newest = newest with { SharedContributionPending = false, SharedContributionCompleted = true };
        }

        // A winner suggesting a remediation command takes a verified state from any copy of the
        // same analysis marked verified at High or Critical risk, including that copy's risk
        // level.
        if (newest.Result.SuggestedAction != SuggestedAction.RunRemediationCommand) return newest;
        var verified = orderedEntries
            .FirstOrDefault(entry => entry.Result.SuggestedAction == SuggestedAction.MarkRemediationVerified &&
                                     entry.Result.RiskLevel is RiskLevel.High or RiskLevel.Critical &&
                                     SameOriginalAnalysis(newest, entry));
        return verified is null
            ? newest
            : newest with { Result = newest.Result with
            {
                SuggestedAction = SuggestedAction.MarkRemediationVerified,
                RiskLevel = verified.Result.RiskLevel
            } };
    }

    /// <summary>
    /// Two entries count as the same analysis only when the first has a nonblank id and both share
    /// the id, original time, directory flag, signature (case-insensitive), evidence scope and full
    /// analysis context.
    /// </summary>
    private static bool SameOriginalAnalysis(AiAnalysisMemoryEntry first, AiAnalysisMemoryEntry second)
    {
        return !string.IsNullOrWhiteSpace(first.Result.OriginalAnalysisId) &&
               string.Equals(first.Result.OriginalAnalysisId, second.Result.OriginalAnalysisId, StringComparison.Ordinal) &&
               first.Result.OriginalAnalyzedAt == second.Result.OriginalAnalyzedAt &&
               first.IsDirectory == second.IsDirectory &&
               string.Equals(first.Signature, second.Signature, StringComparison.OrdinalIgnoreCase) &&
               first.Result.AnalysisEvidenceScope == second.Result.AnalysisEvidenceScope &&
               first.MatchesAnalysisContext(
                    second.ProviderKind,
                    second.Endpoint,
                    second.Model,
                    second.PromptFingerprint,
                    second.UseTokenSavingMode,
                    second.AnalysisThresholdBytes,
                    second.MaxAiChunkTokens,
                    second.ReasoningEffort,
                    second.Temperature);
    }

    /// <summary>
    /// Compares the results as serialized JSON with Origin reset on both, so results that differ
    /// only in origin count as equal.
    /// </summary>
    private static bool SameContributionResult(AiAnalysisResult first, AiAnalysisResult second)
    {
        var firstBytes = JsonSerializer.SerializeToUtf8Bytes(first with { Origin = AiAnalysisResultOrigin.Unspecified }, SerializerOptions);
        return firstBytes.AsSpan().SequenceEqual(
            JsonSerializer.SerializeToUtf8Bytes(second with { Origin = AiAnalysisResultOrigin.Unspecified }, SerializerOptions));
    }

    /// <summary>
    /// Writes the document in version 3 format, keeping the epoch, after enforcing the caps.
    /// </summary>
    private async Task WriteDocumentAsync(
        AnalysisMemoryDocument document,
        CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        // Roots are kept in descending generation order, capped at MaximumEntries;
        // lower-generation roots beyond the cap are dropped.
        var roots = document.Roots
            .OrderByDescending(root => root.Generation)
            .Take(MaximumEntries)
            .ToArray();
        // Usable entries from all roots, newest AnalyzedAt first, capped at MaximumEntries in
        // total.
        var candidates = roots.SelectMany(root => root.Entries
                .Where(entry => entry.IsUsableAt(now))
                .Select(entry => (root.RootPath, Entry: entry)))
            .OrderByDescending(item => item.Entry.AnalyzedAt)
            .Take(MaximumEntries)
            .ToArray();
        // Builds a document that keeps only the first count candidates; roots left with no entries
        // are still written with empty lists and their active tombstones.
        AnalysisMemoryDocument Serialize(int count)
        {
            var selected = candidates.Take(count).ToLookup(item => item.RootPath, StringComparer.Ordinal);
            return new AnalysisMemoryDocument(3, roots.Select(root => root with
            {
                Entries = selected[root.RootPath].Select(item => item.Entry).ToArray(),
                RemovedAnalyses = ActiveTombstones(root.RemovedAnalyses, now)
            }).ToArray(), document.Epoch);
        }

        var current = Serialize(candidates.Length);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(current, SerializerOptions);
        if (bytes.Length > MaximumBytes)
        {
            // Binary search for the largest count that fits. Example with 10 candidates: middle is
            // 5, and if that fits, low becomes 5 and the next middle is 8; rounding the midpoint
            // up guarantees progress when low = high - 1.
            int low = 0, high = candidates.Length;
            while (low < high)
            {
                int middle = low + (high - low + 1) / 2;
                if (JsonSerializer.SerializeToUtf8Bytes(Serialize(middle), SerializerOptions).Length <= MaximumBytes)
                {
                    low = middle;
                }
                else
                {
                    high = middle - 1;
                }
            }

            current = Serialize(low);
            bytes = JsonSerializer.SerializeToUtf8Bytes(current, SerializerOptions);
            // Even zero entries can exceed the limit through roots and tombstones, so roots are
            // halved, keeping the highest generations because of the earlier ordering.
            while (bytes.Length > MaximumBytes && current.Roots.Count > 0)
            {
                current = current with { Roots = current.Roots.Take(current.Roots.Count / 2).ToArray() };
                bytes = JsonSerializer.SerializeToUtf8Bytes(current, SerializerOptions);
            }
        }

        Directory.CreateDirectory(Path.GetDirectoryName(_storagePath)!);
        // A unique temp name together with CreateNew ensures this write never reuses another file;
        // the original file stays intact until the move.
        var tempPath = $"{_storagePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var stream = new FileStream(
                    tempPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    4096,
                    useAsync: true))
            {
                await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Replaces the store in one move; if anything fails first, the finally block deletes
            // the temp file and the previous store remains.
            File.Move(tempPath, _storagePath, overwrite: true);
        }
        finally
        {
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
    }

    /// <summary>
    /// Root document: Version, the per-root lists and the Epoch that ClearAsync raises to
    /// invalidate sessions.
    /// </summary>
    private sealed record AnalysisMemoryDocument(
        int Version,
        IReadOnlyList<AnalysisMemoryRoot> Roots,
        long Epoch = 0)
    {
        public static AnalysisMemoryDocument Empty { get; } = new(2, Array.Empty<AnalysisMemoryRoot>());
    }

    /// <summary>
    /// Per-root state: its entries, the generation that session tokens must match, and tombstones,
    /// which may be absent.
    /// </summary>
    private sealed record AnalysisMemoryRoot(
        string RootPath,
        IReadOnlyList<AiAnalysisMemoryEntry> Entries,
        long Generation = 0,
        IReadOnlyList<AnalysisMemoryTombstone>? RemovedAnalyses = null);

    /// <summary>
    /// Removal marker keyed by path, original id and original time; RemovedAt decides which
    /// duplicate survives and the order used for capping.
    /// </summary>
    private sealed record AnalysisMemoryTombstone(
        string Path,
        string OriginalAnalysisId,
        DateTimeOffset OriginalAnalyzedAt,
        DateTimeOffset RemovedAt);
}
