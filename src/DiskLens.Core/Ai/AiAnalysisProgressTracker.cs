/*
 * Accumulates progress counters for a batched AI analysis run and pushes snapshots to an optional
 * IProgress sink. Callers set the total. Each provider call wrapped by Observe then records its
 * request start and finish, while result batches are merged by path so per-origin counts stay
 * consistent when a path's result is replaced. Fresh and retry channels share one tracker, and an
 * AsyncLocal flag tells them apart per async flow. All counters are guarded by a single lock that
 * nested calls re-enter.
 */
using DiskLens.Core.Models;

namespace DiskLens.Core.Ai;

internal sealed class AiAnalysisProgressTracker
{
    private readonly IProgress<AiAnalysisProgress>? _progress;
    private readonly object _gate = new();
    /// <summary>
    /// Flows with the async execution context, so a retry flow that sets IsRetry does not change
    /// what a concurrently running fresh flow sees.
    /// </summary>
    private readonly AsyncLocal<bool> _retryContext = new();
    /// <summary>
    /// Latest result per path, compared ordinally; its Count is the processed total shown in every
    /// report.
    /// </summary>
    private readonly Dictionary<string, AiAnalysisResult> _results = new(StringComparer.Ordinal);
    private int _total;
    private int _requests;
    /// <summary>
    /// Size of the most recently started batch in either channel, unlike the two per-channel sizes
    /// below, which are reset to zero when their request finishes.
    /// </summary>
    private int _batchSize;
    private int _analyzed;
    private int _cached;
    private int _protected;
    private int _incomplete;
    private int _shared;
    /// <summary>
    /// Sets, so a path submitted, retried or recovered several times is counted once in each.
    /// </summary>
    private readonly HashSet<string> _submittedPaths = new(StringComparer.Ordinal);
    private readonly HashSet<string> _retriedPaths = new(StringComparer.Ordinal);
    private readonly HashSet<string> _recoveredPaths = new(StringComparer.Ordinal);
    private int _retryRequests;
    private int _queuedRetryCount;
    private int _activeRequests;
    private int _freshActiveBatchSize;
    private int _retryActiveBatchSize;

    public AiAnalysisProgressTracker(IProgress<AiAnalysisProgress>? progress)
    {
        _progress = progress;
    }

    public int TotalCandidates
    {
        get
        {
            lock (_gate)
            {
                return _total;
            }
        }
    }

    public int SubmittedCandidateCount
    {
        get
        {
            lock (_gate)
            {
                return _submittedPaths.Count;
            }
        }
    }

    public int RetryRequestCount
    {
        get
        {
            lock (_gate)
            {
                return _retryRequests;
            }
        }
    }

    public int RetriedCandidateCount
    {
        get
        {
            lock (_gate)
            {
                return _retriedPaths.Count;
            }
        }
    }

    public int RecoveredCandidateCount
    {
        get
        {
            lock (_gate)
            {
                return _recoveredPaths.Count;
            }
        }
    }

    public int QueuedRetryCount
    {
        get
        {
            lock (_gate)
            {
                return _queuedRetryCount;
            }
        }
    }

    public int ActiveRequestCount
    {
        get
        {
            lock (_gate)
            {
                return _activeRequests;
            }
        }
    }

    /// <summary>
    /// Not locked, because the value belongs to the current async flow rather than to shared
    /// tracker state.
    /// </summary>
    public bool IsRetry
    {
        get => _retryContext.Value;
        set => _retryContext.Value = value;
    }

    public void SetTotal(int total)
    {
        lock (_gate)
        {
            _total = total;
        }
    }

    public void QueueRetry(int count)
    {
        lock (_gate)
        {
            _queuedRetryCount += count;
        }
    }

    public void DequeueRetry(int count)
    {
        lock (_gate)
        {
            // Clamped at zero, so dequeuing more than was queued cannot make the count negative.
            _queuedRetryCount = Math.Max(0, _queuedRetryCount - count);
        }
    }

    /// <summary>
    /// Merges by path. A replaced result first has its contribution subtracted, so a path counted
    /// as incomplete and later AI analyzed moves from _incomplete to _analyzed instead of being
    /// counted in both.
    /// </summary>
    public void IncludeResults(IEnumerable<AiAnalysisResult> results)
    {
        lock (_gate)
        {
            foreach (var result in results)
            {
                if (_results.TryGetValue(result.Path, out var existing))
                {
                    // An equal result leaves every counter untouched.
                    if (existing == result)
                    {
                        continue;
                    }

                    AdjustCounts(existing, delta: -1);
                }

                _results[result.Path] = result;
                AdjustCounts(result, delta: 1);
            }
        }
    }

    public void RequestStarted(IReadOnlyList<AiCandidateRecord> records)
    {
        lock (_gate)
        {
            foreach (var record in records)
            {
                _submittedPaths.Add(record.Path);
                // Retried paths also stay in _submittedPaths, so the submitted count covers both
                // channels.
                if (IsRetry)
                {
                    _retriedPaths.Add(record.Path);
                }
            }

            var batchCount = records.Count;
            // _requests counts both channels, and the fresh request number is derived from it; for
            // example, 5 requests with 2 retries makes this the 3rd fresh request.
            _requests++;
            if (IsRetry)
            {
                _retryRequests++;
            }

            _activeRequests++;
            _batchSize = batchCount;
            if (IsRetry)
            {
                _retryActiveBatchSize = batchCount;
            }
            else
            {
                _freshActiveBatchSize = batchCount;
            }
            Report(
                IsRetry ? AiAnalysisStage.Retrying : AiAnalysisStage.Analyzing,
                IsRetry
                    ? $"重试通道第 {_retryRequests} 次请求 · {batchCount} 项，等待模型返回。"
                    : $"新项目通道第 {_requests - _retryRequests} 次请求 · {batchCount} 项，模型正在分析。",
                isWaitingForResponse: true);
        }
    }

    /// <summary>
    /// Takes the channel as an argument instead of reading IsRetry, so the batch size cleared is
    /// the one for the channel the request started in.
    /// </summary>
    public void RequestFinished(bool isRetry)
    {
        lock (_gate)
        {
            // Clamped so an unmatched finish cannot drive the active count below zero.
            _activeRequests = Math.Max(0, _activeRequests - 1);
            if (isRetry)
            {
                _retryActiveBatchSize = 0;
            }
            else
            {
                _freshActiveBatchSize = 0;
            }
        }
    }

    public void ResultsReceived(IEnumerable<AiAnalysisResult> results)
    {
        lock (_gate)
        {
            // The lock is re-entrant for the owning thread, so IncludeResults and Report can take
            // _gate again here without deadlocking.
            IncludeResults(results);
            Report(
                IsRetry ? AiAnalysisStage.Retrying : AiAnalysisStage.Analyzing,
                $"已处理 {_results.Count} / {_total} 项，重试 {_retryRequests} 次请求，已补回 {_recoveredPaths.Count} 项。");
        }
    }

    public void RecoveryResultsReceived(IEnumerable<AiAnalysisResult> results)
    {
        // Materialized once because the sequence is walked twice: once to mark recoveries and
        // again in ResultsReceived.
        var materialized = results.ToArray();
        lock (_gate)
        {
            foreach (var result in materialized)
            {
                // Only results that do not look like fallbacks count as recovered; fallback ones
                // are still merged and counted as incomplete.
                if (!result.LooksLikeFallback())
                {
                    _recoveredPaths.Add(result.Path);
                }
            }
            ResultsReceived(materialized);
        }
    }

    public void Report(AiAnalysisStage stage, string message, bool isWaitingForResponse = false)
    {
        // With no sink, nothing is built or locked.
        if (_progress is null)
        {
            return;
        }

        lock (_gate)
        {
            // IsWaitingForResponse stays true while any request is active, even when the caller
            // passes false.
            _progress.Report(new AiAnalysisProgress(
                Stage: stage,
                TotalCandidates: _total,
                ProcessedCandidates: _results.Count,
                AiAnalyzedCount: _analyzed,
                CacheReusedCount: _cached,
                ProtectedCount: _protected,
                IncompleteCount: _incomplete,
                RequestCount: _requests,
                CurrentBatchSize: _batchSize,
                IsRetry: IsRetry,
                IsWaitingForResponse: isWaitingForResponse || _activeRequests > 0,
                Message: message,
                SharedExperienceCount: _shared)
            {
                RetryRequestCount = _retryRequests,
                RetriedCandidateCount = _retriedPaths.Count,
                RecoveredCandidateCount = _recoveredPaths.Count,
                QueuedRetryCount = _queuedRetryCount,
                ActiveRequestCount = _activeRequests,
                FreshActiveBatchSize = _freshActiveBatchSize,
                RetryActiveBatchSize = _retryActiveBatchSize
            });
        }
    }

    /// <summary>
    /// A fallback-looking result counts as incomplete whatever its origin, as does any origin not
    /// listed below. A delta of -1 undoes the earlier +1 for the same result.
    /// </summary>
    private void AdjustCounts(AiAnalysisResult result, int delta)
    {
        if (result.LooksLikeFallback())
        {
            _incomplete += delta;
            return;
        }

        switch (result.Origin)
        {
            case AiAnalysisResultOrigin.AiAnalyzed:
                _analyzed += delta;
                break;
            case AiAnalysisResultOrigin.CacheReused:
                _cached += delta;
                break;
            case AiAnalysisResultOrigin.ProtectedByRule:
                _protected += delta;
                break;
            case AiAnalysisResultOrigin.SharedExperience:
                _shared += delta;
                break;
            default:
                _incomplete += delta;
                break;
        }
    }

    /// <summary>
    /// Returns a wrapper that records each AnalyzeAsync call on this tracker and otherwise forwards
    /// to the given provider.
    /// </summary>
    public IAiProvider Observe(IAiProvider provider)
    {
        return new ProgressProvider(provider, this);
    }

    private sealed class ProgressProvider(
        IAiProvider provider,
        AiAnalysisProgressTracker progressTracker) : IAiProvider
    {
        public AiProviderKind Kind => provider.Kind;

        public async Task<IReadOnlyList<AiAnalysisResult>> AnalyzeAsync(
            AiBatch batch,
            AiProviderOptions options,
            CancellationToken cancellationToken = default)
        {
            // Checked before RequestStarted so that a call which is already cancelled is never
            // counted as a request.
            cancellationToken.ThrowIfCancellationRequested();
            // Captured before the await so RequestFinished clears the same channel's batch size
            // that RequestStarted set.
            var isRetry = progressTracker.IsRetry;
            progressTracker.RequestStarted(batch.Records);
            try
            {
                return await provider
                    .AnalyzeAsync(batch, options, cancellationToken)
                    .ConfigureAwait(false);
            }
            finally
            {
                // Runs in finally so a failed or cancelled provider call still decrements the
                // active request count.
                progressTracker.RequestFinished(isRetry);
            }
        }
    }
}
