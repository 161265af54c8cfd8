/*
 * Runs one disk-analysis pass over a scanned tree. Candidate records are built from the root and
 * filtered by excluded paths. Each record is then answered by the first source that can handle it:
 * a local protection rule, reusable local memory, shared knowledge, or a budgeted model request.
 * All answers go into one concurrent dictionary keyed by ordinal path, and the pending list
 * shrinks after each stage, so later stages only see what earlier ones left. An optional
 * confirmation callback can stop the run before any model call. Only results produced by the model
 * are saved to memory and contributed to shared knowledge.
 */
using System.Collections.Concurrent;
using DiskLens.Core.Models;
using DiskLens.Core.Networking;
using DiskLens.Core.SharedKnowledge;

namespace DiskLens.Core.Ai;

/// <summary>
/// One analysis run: candidates, local rule protection, memory reuse, shared reuse, confirmation,
/// budgeted model requests, deletion policy, memory save and shared contribution. Protected
/// locations are never sent to a model.
/// </summary>
public sealed class AiAnalysisService
{
    /// <summary>
    /// Limits simultaneous provider calls through the semaphore created for each run. Split and
    /// retried batches compete for the same two slots.
    /// </summary>
    private const int MaxConcurrentRequests = 2;
    /// <summary>
    /// Caps how many shared-missing paths are carried into the report. The cap is applied again
    /// each time the list is extended.
    /// </summary>
    private const int MaxReportedSharedMissingPaths = 24;
    private readonly IReadOnlyList<IAiProvider> _providers;
    private readonly AiCandidateBuilder _candidateBuilder;
    private readonly AiBatchPlanner _batchPlanner;
    private readonly IAiAnalysisMemoryStore _memoryStore;
    /// <summary>
    /// When null, shared lookup and contribution are skipped entirely, and the run resolves
    /// everything from rules, memory and the model.
    /// </summary>
    private readonly ISharedKnowledgePipeline? _sharedKnowledge;

    public AiAnalysisService(
        IEnumerable<IAiProvider> providers,
        AiCandidateBuilder candidateBuilder,
        AiBatchPlanner batchPlanner,
        INetworkAvailability? networkAvailability = null,
        IAiAnalysisMemoryStore? analysisMemoryStore = null,
        ISharedKnowledgePipeline? sharedKnowledge = null)
    {
        // Materialized once. Each run picks the provider whose kind matches the options with
        // First, which throws if no provider of that kind was supplied.
        _providers = providers.ToArray();
        _candidateBuilder = candidateBuilder;
        _batchPlanner = batchPlanner;
        // Missing collaborators are replaced with shared default instances, so later code never
        // needs to null-check these two members.
        NetworkAvailability = networkAvailability ?? SystemNetworkAvailability.Instance;
        _memoryStore = analysisMemoryStore ?? NoOpAiAnalysisMemoryStore.Instance;
        _sharedKnowledge = sharedKnowledge;
    }

    /// <summary>
    /// Exposed so that failure classification in SendAsync and outside callers consult the same
    /// availability source.
    /// </summary>
    public INetworkAvailability NetworkAvailability { get; }

    /// <summary>
    /// Reads local memory only: no network, no writes. Results carry the cache origin.
    /// </summary>
    public async Task<IReadOnlyList<AiAnalysisResult>> LoadReusableLocalResultsAsync(
        FileSystemNode root,
        ScanSessionOptions options,
        AiProviderOptions provider,
        CancellationToken cancellationToken)
    {
        // The threshold is already in bytes here and is floored at 1, while
        // AnalyzePlannedNodesAsync converts from megabytes. Both must produce the same value for
        // entries to match, because the threshold is part of each entry's analysis context.
        var thresholdBytes = Math.Max(1L, options.AnalysisThresholdBytes);
        var records = BuildCandidates(root, options, thresholdBytes);
        // Memory is keyed by the analysis memory root when one is set, and by the scan root
        // otherwise. This is the same key used when saving.
        var entries = await _memoryStore
            .LoadEntriesAsync(options.AnalysisMemoryRootPath ?? options.RootPath, cancellationToken)
            .ConfigureAwait(false);
        // The fingerprint is derived from the token-saving mode and is stored with each entry, so
        // entries saved under the other mode do not match.
        var fingerprint = AiPromptFactory.CreateSystemPromptFingerprint(options.UseTokenSavingMode);
        var now = DateTimeOffset.UtcNow;
        // Reuse returns null on a miss and OfType drops those nulls, so the list holds only hits
        // and may be empty.
        return records
            .Select(record => Reuse(record, entries, provider, options, thresholdBytes, fingerprint, now))
            .OfType<AiAnalysisResult>()
            .ToArray();
    }

    /// <summary>
    /// Returns results in candidate order. Declining the confirmation throws
    /// OperationCanceledException. Cancelling during model requests throws
    /// AiAnalysisCanceledException carrying the partial results and the budget report.
    /// </summary>
    public async Task<AiAnalysisReport> AnalyzePlannedNodesAsync(
        FileSystemNode root,
        AiProviderOptions options,
        long analysisThresholdMb,
        IProgress<AiAnalysisProgress>? progress,
        CancellationToken cancellationToken,
        SharedConsentSnapshot? sharedConsent,
        ScanSessionOptions scanOptions,
        Func<AiAnalysisSubmissionPreview, CancellationToken, Task<bool>>? confirmSubmission = null)
    {
        // Example: 0 or a negative value becomes 1 MB, giving 1,048,576 bytes; 50 gives
        // 52,428,800. The arithmetic is done in long.
        var thresholdBytes = Math.Max(1L, analysisThresholdMb) * 1024L * 1024L;
        var tokenSaving = scanOptions.UseTokenSavingMode;
        var memoryRoot = scanOptions.AnalysisMemoryRootPath ?? scanOptions.RootPath;
        var tracker = new AiAnalysisProgressTracker(progress);
        var records = BuildCandidates(root, scanOptions, thresholdBytes);
        tracker.SetTotal(records.Count);
        tracker.Report(AiAnalysisStage.RestoringKnowledge, $"共 {records.Count} 个候选项目，正在检查已有分析。");
        // One budget session governs every request in this run, including split batches and
        // retries. Its fingerprint is also used for memory matching and saving.
        var budget = new AiTokenBudgetSession(scanOptions.MaxAiAnalysisTokens, tokenSaving);
        // Batch tasks write to this concurrently. A later write for the same path replaces the
        // earlier one, which is how fallbacks and retries settle an item.
        var results = new ConcurrentDictionary<string, AiAnalysisResult>(StringComparer.Ordinal);
        // Only a versioned store opens a session tied to the snapshot generation. With any other
        // store the session stays null and saving takes the plain path.
        var session = _memoryStore is IVersionedAiAnalysisMemoryStore versioned
            ? await versioned.BeginSessionAsync(memoryRoot, scanOptions.AnalysisSnapshotGeneration, cancellationToken).ConfigureAwait(false)
            : null;

        var pending = new List<AiCandidateRecord>();
        foreach (var record in records)
        {
            // Protected records never enter pending, so no later stage, including the model, ever
            // receives them.
            if (record.IsProtectedLocation) results[record.Path] = CreateProtectedResult(record.Path);
            else pending.Add(record);
        }

        // Taken before any other stage writes to results, so this equals the number of protected
        // records.
        var protectedCount = results.Count;
        var cacheCount = 0;
        // Bypass skips memory and shared reads only. Model results are still saved at the end of
        // the run.
        if (!scanOptions.BypassAnalysisMemory && pending.Count > 0)
        {
            var entries = await _memoryStore.LoadEntriesAsync(memoryRoot, cancellationToken).ConfigureAwait(false);
            var now = DateTimeOffset.UtcNow;
            // ToList forces the filter to run now, so the writes to results and cacheCount happen
            // exactly once.
            pending = pending.Where(record =>
            {
                if (Reuse(record, entries, options, scanOptions, thresholdBytes, budget.SystemPromptFingerprint, now) is not { } reused) return true;
                results[record.Path] = reused;
                cacheCount++;
                return false;
            }).ToList();
        }

        var sharedCount = 0;
        var sharedSkipped = 0;
        IReadOnlyList<string> sharedMissing = [];
        string? sharedWarning = null;
        var networkUnavailable = false;
        SharedConsentSnapshot? consent = null;
        if (_sharedKnowledge is not null)
        {
            try
            {
                // A snapshot passed in by the caller takes precedence. Otherwise consent is
                // captured here and reused later to decide whether to contribute.
                consent = sharedConsent ?? await _sharedKnowledge.CaptureConsentAsync(cancellationToken).ConfigureAwait(false);
                if (consent is { CanShare: true } && !scanOptions.BypassAnalysisMemory && pending.Count > 0)
                {
                    var shared = new Dictionary<string, AiAnalysisResult>(StringComparer.Ordinal);
                    var toResolve = pending;
                    // Earlier lookup results are reused only if they were taken under an equal
                    // consent snapshot. Paths already known to be missing are not requested again.
                    if (scanOptions.SharedLookupReuse is { } reuse && Equals(reuse.Consent, consent))
                    {
                        foreach (var (path, result) in reuse.ResultsByPath) shared[path] = result;
                        toResolve = pending.Where(record => !shared.ContainsKey(record.Path) && !reuse.MissingPaths.Contains(record.Path)).ToList();
                        // Example: if 30 pending paths are in the reused missing set, only the
                        // first 24 in pending order are reported.
                        sharedMissing = pending.Select(record => record.Path).Where(reuse.MissingPaths.Contains).Take(MaxReportedSharedMissingPaths).ToArray();
                    }

                    if (toResolve.Count > 0)
                    {
                        var resolution = await _sharedKnowledge.ResolveAsync(toResolve, cancellationToken).ConfigureAwait(false);
                        foreach (var (path, result) in resolution.ResultsByPath) shared[path] = result;
                        sharedSkipped = resolution.SkippedCount;
                        // Reused missing paths come first and newly missing ones follow; the
                        // combined list is cut back to 24.
                        sharedMissing = sharedMissing.Concat(resolution.MissingPaths).Take(MaxReportedSharedMissingPaths).ToArray();
                        networkUnavailable = resolution.NetworkUnavailable;
                        // An unavailable shared service only produces a warning, and the affected
                        // items continue on to the model.
                        if (resolution.Unavailable) sharedWarning = "共享经验暂时不可用，本次继续使用 AI 分析。";
                    }

                    pending = pending.Where(record =>
                    {
                        // Shared results that look like fallbacks are ignored, so those items stay
                        // pending for the model.
                        if (!shared.TryGetValue(record.Path, out var result) || result.LooksLikeFallback()) return true;
                        results[record.Path] = result;
                        sharedCount++;
                        return false;
                    }).ToList();
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Every failure except cancellation becomes a warning. Pending is reassigned only
                // at the end of the try block, so an earlier failure leaves every remaining item
                // headed for the model.
                sharedWarning = $"共享经验读取失败：{exception.Message}";
            }
        }

        // The tracker is told about rule, memory and shared answers before any request, so
        // progress counts start from them.
        tracker.IncludeResults(results.Values);
        var preview = new AiAnalysisSubmissionPreview(root.Path, pending, cacheCount, sharedCount, protectedCount)
        {
            UnreadableCount = pending.Count(record => record.HasIncompleteScan || record.HasUnreadItem),
            ProviderConfigured = options.IsConfigured
        };
        // Declining throws before any model request and before any save, so nothing from this run
        // is stored or contributed.
        if (confirmSubmission is not null && !await confirmSubmission(preview, cancellationToken).ConfigureAwait(false))
        {
            throw new OperationCanceledException("AI 分析未确认提交。", cancellationToken);
        }

        // ToDictionary requires distinct candidate paths. Saving and contribution look up every
        // model result path here.
        var recordsByPath = records.ToDictionary(record => record.Path, StringComparer.Ordinal);
        // Marks paths the model actually answered in this run. Only these are saved and
        // contributed; rule, memory, shared and fallback results are never marked.
        var modelPaths = new ConcurrentDictionary<string, bool>(StringComparer.Ordinal);
        // Without a configured provider, pending items get no entry in results at all.
        if (pending.Count > 0 && options.IsConfigured)
        {
            // Every call passes through the tracker's observer and the budget wrapper, so splits
            // and retries are counted and budgeted too.
            var provider = new BudgetedAiProvider(
                tracker.Observe(_providers.First(candidate => candidate.Kind == options.Kind)),
                budget);
            // Example: a MaxAiBatchSize of 0 becomes 1. With MaxAiChunkTokens of 100, each batch
            // is limited to max(256, 100) × batchSize, which is 256 tokens per record.
            var batchSize = Math.Clamp(scanOptions.MaxAiBatchSize, 1, AiOutputTokenAllowance.MaximumRecordsPerRequest);
            var batches = _batchPlanner.CreateBatches(
                pending, Math.Max(256, scanOptions.MaxAiChunkTokens) * batchSize, scanOptions.MaxAiBatchSize, tokenSaving);
            using var slots = new SemaphoreSlim(MaxConcurrentRequests);

            // A record that already carries a non-fallback analysis from the tree keeps it as a
            // stale reuse with the failure reason; any other record gets a plain fallback. Either
            // way every failed item ends up with a result, and the tracker counts it.
            void Fail(IEnumerable<AiCandidateRecord> failed, string reason)
            {
                var fallbacks = failed.Select(record => record.Structure.Analysis is { } previous && !previous.LooksLikeFallback()
                    ? AiAnalysisResult.CreateStaleReuse(record.Path, previous, reason)
                    : AiAnalysisResult.CreateFallback(record.Path, reason)).ToArray();
                foreach (var fallback in fallbacks) results[fallback.Path] = fallback;
                tracker.ResultsReceived(fallbacks);
            }

            // A recursive sender. Each call holds a slot only for its own provider call and
            // releases it before splitting or retrying, so nested sends never wait on a slot their
            // caller still holds.
            async Task SendAsync(AiBatch batch, bool isRetry, int queuedRetries = 0)
            {
                tracker.IsRetry = isRetry;
                // This check only drives the progress message; WaitAsync below does the real
                // waiting.
                if (slots.CurrentCount == 0)
                {
                    tracker.Report(AiAnalysisStage.AwaitingAiConcurrencyLimit, $"等待空闲请求槽位 · {batch.Records.Count} 项。");
                }

                IReadOnlyList<AiAnalysisResult>? returned = null;
                Exception? failure = null;
                await slots.WaitAsync(cancellationToken).ConfigureAwait(false);
                // queuedRetries is nonzero only for retry sends. Once a slot is held, their count
                // is moved out of the queued tally.
                tracker.DequeueRetry(queuedRetries);
                try
                {
                    // Once the budget has stopped, no further reservation is asked for, so the
                    // report keeps the first refused request's required tokens.
                    if (budget.IsStopped) throw new AiTokenBudgetExceededException();
                    returned = await provider.AnalyzeAsync(batch, options, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // Exceptions are caught only while the run is not cancelled. Under
                    // cancellation they propagate to the handler around WhenAll.
                    failure = exception;
                }
                finally
                {
                    slots.Release();
                }

                // An oversized multi-record batch is halved first. Example: 5 records become
                // batches of 2 and 3, each sent recursively with the same retry flag.
                if (failure is AiPayloadTooLargeException && batch.Records.Count > 1)
                {
                    var half = batch.Records.Count / 2;
                    await Task.WhenAll(
                        SendAsync(Split(batch, batch.Records.Take(half).ToArray()), isRetry),
                        SendAsync(Split(batch, batch.Records.Skip(half).ToArray()), isRetry)).ConfigureAwait(false);
                    return;
                }

                // A single record that is still too large gets one compact-payload attempt, unless
                // the batch is already compact or in token-saving mode. After that it takes the
                // failure path below.
                if (failure is AiPayloadTooLargeException && !batch.UseCompactPayload && !batch.UseTokenSavingMode)
                {
                    await SendAsync(batch with { UseCompactPayload = true }, isRetry).ConfigureAwait(false);
                    return;
                }

                if (failure is not null)
                {
                    // Only HTTP exceptions that the classifier judges to be offline set this flag,
                    // and once set it stays set for the rest of the run.
                    networkUnavailable |= failure is HttpRequestException && NetworkFailureClassifier.IsOffline(failure, NetworkAvailability);
                    // Budget refusals use the session's fixed stop reason, so all refused items
                    // share one message.
                    Fail(batch.Records, failure is AiTokenBudgetExceededException ? AiTokenBudgetSession.StoppedReason : failure.Message);
                    return;
                }

                // Returned results are matched back to records by ordinal path.
                var requested = batch.Records.ToDictionary(record => record.Path, StringComparer.Ordinal);
                var accepted = new Dictionary<string, AiAnalysisResult>(StringComparer.Ordinal);
                var unexpected = 0;
                var duplicates = 0;
                // returned is always set when failure is null: the call either completed, or the
                // catch recorded a failure, or the exception propagated under cancellation.
                foreach (var result in returned!)
                {
                    // Results for paths that were not requested, and repeats of a path, are
                    // counted and dropped; the first occurrence wins. Each accepted result takes
                    // the record's evidence scope and then goes through the deletion policy with
                    // the record's protection flag.
                    if (!requested.TryGetValue(result.Path, out var record)) unexpected++;
                    else if (accepted.ContainsKey(result.Path)) duplicates++;
                    else accepted[result.Path] = AiDeletionAdvicePolicy.Constrain(
                        result with
                        {
                            AnalysisEvidenceScope = record.AnalysisEvidenceScope,
                            IsScopeLimited = record.HasLimitedAnalysisEvidence
                        },
                        record.IsProtectedLocation);
                }

                var missing = batch.Records.Where(record => !accepted.ContainsKey(record.Path)).ToArray();
                // Unexpected, duplicate and missing counts are merged into a single diagnostics
                // report to the budget session.
                budget.ReportResponseDiagnostics(AiResponseDiagnostics.ForIssue(AiResponseIssue.UnexpectedPath, unexpected)
                    .Merge(AiResponseDiagnostics.ForIssue(AiResponseIssue.DuplicatePath, duplicates))
                    .Merge(AiResponseDiagnostics.ForIssue(AiResponseIssue.MissingResult, missing.Length)));
                foreach (var (path, result) in accepted)
                {
                    results[path] = result;
                    modelPaths[path] = true;
                }

                // Retry answers are counted as recoveries rather than first-pass results.
                if (isRetry) tracker.RecoveryResultsReceived(accepted.Values);
                else tracker.ResultsReceived(accepted.Values);
                if (missing.Length == 0) return;
                // Missing items get exactly one retry as a new batch. Whatever the retry still
                // leaves missing becomes a fallback.
                if (isRetry)
                {
                    Fail(missing, "模型重试后仍未返回该项结果。");
                    return;
                }

                tracker.QueueRetry(missing.Length);
                // The retry batch recomputes its token estimate for the missing subset and keeps
                // the parent's format flags.
                await SendAsync(Split(batch, missing), isRetry: true, missing.Length).ConfigureAwait(false);
            }

            try
            {
                // All top-level batches start together; the semaphore, not this call, limits how
                // many run at once.
                await Task.WhenAll(batches.Select(batch => SendAsync(batch, isRetry: false))).ConfigureAwait(false);
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                // On cancellation the partial results are still constrained and ordered. Their
                // model-produced subset is saved before the cancellation exception is raised.
                var partial = Constrained(records, results);
                // The save passes CancellationToken.None internally, so it can complete even
                // though the run's token is already cancelled.
                await SaveMemoryAsync(memoryRoot, session, partial.Where(result => modelPaths.ContainsKey(result.Path)), recordsByPath, options, scanOptions, thresholdBytes, budget.SystemPromptFingerprint).ConfigureAwait(false);
                tracker.Report(AiAnalysisStage.Cancelled, "AI 分析已取消，已完成的结果已保留。");
                throw new AiAnalysisCanceledException(partial, cancellationToken) { TokenBudget = budget.Report };
            }
        }

        // Applies the ancestor constraint and candidate ordering to every result, whatever its
        // origin.
        var ordered = Constrained(records, results);
        var modelResults = ordered.Where(result => modelPaths.ContainsKey(result.Path)).ToArray();
        tracker.Report(AiAnalysisStage.Merging, "正在保存分析结果。");
        var persistenceWarning = await SaveMemoryAsync(memoryRoot, session, modelResults, recordsByPath, options, scanOptions, thresholdBytes, budget.SystemPromptFingerprint).ConfigureAwait(false);
        // Contribution requires a shared pipeline, consent that allowed sharing, and at least one
        // model result.
        if (_sharedKnowledge is not null && consent is { CanShare: true } && modelResults.Length > 0)
        {
            tracker.Report(AiAnalysisStage.PublishingKnowledge, "正在上传云端经验。");
            try
            {
                // Each model result is paired with its candidate record through recordsByPath, and
                // both arrays keep the same order.
                await _sharedKnowledge.ContributeAsync(
                    modelResults.Select(result => recordsByPath[result.Path]).ToArray(),
                    modelResults,
                    CreateProvenance(options, consent, budget.SystemPromptFingerprint),
                    cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // An upload failure only sets a warning; the report is still returned.
                sharedWarning = $"共享经验上传失败：{exception.Message}";
            }
        }

        var report = new AiAnalysisReport(ordered, budget.Report)
        {
            RetryRequestCount = tracker.RetryRequestCount,
            RetriedCandidateCount = tracker.RetriedCandidateCount,
            RecoveredCandidateCount = tracker.RecoveredCandidateCount,
            QueuedRetryCount = tracker.QueuedRetryCount,
            ActiveRequestCount = tracker.ActiveRequestCount,
            NetworkUnavailable = networkUnavailable,
            SharedKnowledgeWarning = sharedWarning,
            PersistenceWarning = persistenceWarning,
            SharedSkippedItems = sharedSkipped,
            SharedMissingPaths = sharedMissing,
            TotalCandidates = records.Count,
            SubmittedCandidateCount = tracker.SubmittedCandidateCount
        };
        var summary = AiAnalysisSummary.FromResults(ordered);
        // Stage precedence: a budget stop outranks unfinished or unsubmitted items, which in turn
        // outrank plain completion.
        tracker.Report(
            report.TokenBudget.StoppedForBudget ? AiAnalysisStage.BudgetStopped
            : report.UnfinishedCandidateCount > 0 || report.UnsubmittedCandidateCount > 0 ? AiAnalysisStage.CompletedWithKnownLimitations
            : AiAnalysisStage.Completed,
            summary.FormatStatusMessage(false));
        return report;
    }

    /// <summary>
    /// Results in candidate order after the ancestor constraint, for a finished or a canceled run.
    /// </summary>
    private static AiAnalysisResult[] Constrained(IReadOnlyList<AiCandidateRecord> records, IDictionary<string, AiAnalysisResult> results)
    {
        // Copies into a fresh dictionary, so the ancestor constraint rewrites entries without
        // touching the shared results map.
        var final = new Dictionary<string, AiAnalysisResult>(results, StringComparer.Ordinal);
        AiDeletionAdvicePolicy.ConstrainAncestors(final);
        // Candidates with no result are left out. IsDirectory always comes from the record,
        // overriding whatever the result carried.
        return records.Where(record => final.ContainsKey(record.Path))
            .Select(record => final[record.Path] with { IsDirectory = record.IsDirectory }).ToArray();
    }

    private IReadOnlyList<AiCandidateRecord> BuildCandidates(FileSystemNode root, ScanSessionOptions options, long thresholdBytes)
    {
        var records = _candidateBuilder.BuildCandidates(
            root, thresholdBytes, options.MaxAiChunkTokens, options.UseTokenSavingMode, options.IncludedAnalysisPaths);
        // An exclusion list that is null or empty returns the builder's list unchanged. Otherwise
        // any record at or under an excluded path is dropped.
        return options.ExcludedAnalysisPaths is not { Count: > 0 } excluded
            ? records
            : records.Where(record => !excluded.Any(path => IsAtOrUnder(record.Path, path))).ToArray();
    }

    /// <summary>
    /// A case-insensitive prefix test on a separator boundary. Example: the root C:\Temp\ trims to
    /// C:\Temp, so C:\Temp\a matches, while C:\Temp2 does not because the next character is not a
    /// separator.
    /// </summary>
    private static bool IsAtOrUnder(string path, string root)
    {
        var trimmed = root.TrimEnd('\\', '/');
        return path.Equals(trimmed, StringComparison.OrdinalIgnoreCase)
               || (path.StartsWith(trimmed, StringComparison.OrdinalIgnoreCase) && path.Length > trimmed.Length && path[trimmed.Length] is '\\' or '/');
    }

    /// <summary>
    /// A hit requires the path, directory kind, case-insensitive signature, usability at the given
    /// time, and the full analysis context to match: provider kind, endpoint, model, fingerprint,
    /// token mode, threshold, chunk tokens, reasoning effort and temperature. Any mismatch returns
    /// null.
    /// </summary>
    private static AiAnalysisResult? Reuse(
        AiCandidateRecord record,
        IReadOnlyDictionary<string, AiAnalysisMemoryEntry> entries,
        AiProviderOptions provider,
        ScanSessionOptions options,
        long thresholdBytes,
        string fingerprint,
        DateTimeOffset now) =>
        entries.TryGetValue(record.Path, out var entry)
        && entry.IsDirectory == record.IsDirectory
        && string.Equals(entry.Signature, record.Signature, StringComparison.OrdinalIgnoreCase)
        && entry.IsUsableAt(now)
        && entry.MatchesAnalysisContext(provider.Kind, provider.Endpoint, provider.Model, fingerprint,
            options.UseTokenSavingMode, thresholdBytes, options.MaxAiChunkTokens, provider.ReasoningEffort, provider.Temperature)
            ? entry.Result with { Origin = AiAnalysisResultOrigin.CacheReused, IsDirectory = entry.IsDirectory }
            : null;

    /// <summary>
    /// Built entirely locally with a fixed high-confidence DoNotDelete verdict. Its rule origin
    /// keeps it out of modelPaths, so it is never saved or contributed.
    /// </summary>
    private static AiAnalysisResult CreateProtectedResult(string path) =>
        new(path, RiskLevel.Protected, SuggestedAction.DoNotDelete, "系统或受保护位置，仅在本地判断，不发送给模型。", 1)
        {
            Origin = AiAnalysisResultOrigin.ProtectedByRule,
            ConfidenceLevel = AiConfidenceLevel.High,
            ShortPurpose = "受保护位置",
            ShortPurposeEn = "Protected location",
            ReasonEn = "A system or protected location, judged locally and not sent to a model."
        };

    /// <summary>
    /// Only model results are stored. A failed save leaves a warning and never fails the run.
    /// </summary>
    private async Task<string?> SaveMemoryAsync(
        string memoryRoot,
        AiAnalysisMemorySession? session,
        IEnumerable<AiAnalysisResult> modelResults,
        IReadOnlyDictionary<string, AiCandidateRecord> records,
        AiProviderOptions options,
        ScanSessionOptions scanOptions,
        long thresholdBytes,
        string fingerprint)
    {
        // A single timestamp is shared by every entry in this save.
        var now = DateTimeOffset.UtcNow;
        // Fallback-looking results are dropped. The stored chunk-token value is floored at 256,
        // and the generation comes from the session when one exists.
        var entries = modelResults.Where(result => !result.LooksLikeFallback()).Select(result => new AiAnalysisMemoryEntry(
            result.Path,
            records[result.Path].IsDirectory,
            records[result.Path].Signature,
            result,
            now,
            options.Kind,
            options.Endpoint,
            options.Model,
            fingerprint,
            scanOptions.UseTokenSavingMode,
            thresholdBytes,
            Math.Max(256, scanOptions.MaxAiChunkTokens),
            options.ReasoningEffort,
            options.Temperature,
            session?.SnapshotGeneration ?? scanOptions.AnalysisSnapshotGeneration)).ToArray();
        // With nothing to store, the store is not called and no warning is returned.
        if (entries.Length == 0) return null;
        try
        {
            // CancellationToken.None lets the save finish even after the run was cancelled, which
            // the cancel path relies on.
            if (session is not null && _memoryStore is IVersionedAiAnalysisMemoryStore versioned)
                await versioned.SaveSessionEntriesAsync(memoryRoot, entries, session, CancellationToken.None).ConfigureAwait(false);
            else
                await _memoryStore.SaveEntriesAsync(memoryRoot, entries, CancellationToken.None).ConfigureAwait(false);
            return null;
        }
        catch (Exception exception)
        {
            // Any exception, including cancellation, becomes a warning string instead of failing
            // the run.
            return $"AI 结果本地保存失败：{exception.Message}";
        }
    }

    /// <summary>
    /// Keeps the parent's token-saving and compact flags but re-estimates tokens for the given
    /// subset.
    /// </summary>
    private static AiBatch Split(AiBatch batch, IReadOnlyList<AiCandidateRecord> records) => new(
        records,
        AiPromptFactory.EstimateBatchTokens(records, batch.UseTokenSavingMode),
        batch.UseTokenSavingMode,
        batch.UseCompactPayload);

    /// <summary>
    /// A parse failure or a host other than the two recognized official API hosts gives the origin
    /// "custom". The family is taken from the provider kind first, then from the host or a
    /// lowercase model prefix. Example: an OpenAI-compatible provider at a self-hosted endpoint
    /// with the model "GPT-4o" gives custom and openai.
    /// </summary>
    public static SharedAnalysisProvenance CreateProvenance(AiProviderOptions options, SharedConsentSnapshot consent, string fingerprint)
    {
        var host = Uri.TryCreate(options.Endpoint.Trim(), UriKind.Absolute, out var uri) ? uri.Host.ToLowerInvariant() : string.Empty;
        var model = options.Model.Trim().ToLowerInvariant();
        var family = options.Kind == AiProviderKind.Ollama ? "ollama"
            : host == "api.deepseek.com" || model.StartsWith("deepseek", StringComparison.Ordinal) ? "deepseek"
            : host == "api.openai.com" || model.StartsWith("gpt", StringComparison.Ordinal) ? "openai"
            : "other";
        return new SharedAnalysisProvenance(
            host is "api.deepseek.com" or "api.openai.com" ? "official" : "custom",
            family,
            DefaultPrompt: true)
        {
            ConsentAtAnalysisStart = consent,
            PromptFingerprint = fingerprint
        };
    }
}
