/*
 * Runs the optional lookup of shared cloud experience, either for the whole scan or for one
 * region, and builds the footer and selected-item text that report lookup, upload, AI analysis and
 * scan progress. RunSharedExperienceLookupAsync checks the busy flags, refreshes consent and
 * cancels any earlier lookup. It then resolves on a worker thread and publishes results only while
 * its own CancellationTokenSource is still the one held in _sharedLookupCancellation. The fields
 * _sharedLookupIncomplete, _sharedLookupStopped, _sharedLookupProgress and
 * IsLoadingSharedExperience drive the computed footer properties, and the Notify methods raise
 * change events for the properties derived from them. When a full-scan lookup cannot run, it falls
 * back to restoring local history.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using DiskLens.Core.Ai;
using DiskLens.Core.Models;
using DiskLens.Core.Scanning;
using DiskLens.Core.SharedKnowledge;
using DiskLens.App.Models;
using DiskLens.App.Infrastructure;
using DiskLens.App.Localization;
using DiskLens.App.Services.SharedKnowledge;

namespace DiskLens.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// When currentRegionOnly is true, only one node is matched: either requestedScopePath or the
    /// current refresh target. Otherwise the whole scan root is matched. Every early exit of a
    /// full-scan lookup after the first checks awaits RestoreLocalHistoryAfterScanAsync, so the
    /// view still gets local results. Region lookups simply return. forceRefreshPathIndex is passed
    /// unchanged to the resolver.
    /// </summary>
    private async Task RunSharedExperienceLookupAsync(
        bool currentRegionOnly,
        string? requestedScopePath,
        bool forceRefreshPathIndex)
    {
        // Another operation owns the view, or there is nothing scanned, so the method leaves
        // without cancelling anything or restoring history.
        if (_isDisposed || ScanRoot is null || IsScanning || IsAnalyzing || IsRefreshing || IsReanalysisSelectionMode)
            return;
        // A region lookup with no explicit path falls back to the refresh target. If that is also
        // null, there is nothing to match.
        if (currentRegionOnly && requestedScopePath is null)
            requestedScopePath = GetRefreshTarget()?.Path;
        if (currentRegionOnly && requestedScopePath is null)
            return;
        ConsumePendingSharedConsentLookup();

        // The runtime is captured once. Later ReferenceEquals checks against SharedRuntime detect
        // that it was replaced while an await was pending.
        var runtime = SharedRuntime;
        if (runtime is null)
        {
            if (!currentRegionOnly) await RestoreLocalHistoryAfterScanAsync();
            return;
        }

        // Read the current preference even when offline or interrupted, so pressing
        // retry after reconnecting uses the user's latest choice rather than the
        // preference captured when the lookup was first attempted.
        await RefreshSharedConsentAsync();
        // The consent refresh awaited, so a scan, analysis, refresh or reanalysis selection may
        // have started meanwhile. The busy flags are checked again.
        if (_isDisposed || IsScanning || IsAnalyzing || IsRefreshing || IsReanalysisSelectionMode)
        {
            if (!currentRegionOnly) await RestoreLocalHistoryAfterScanAsync();
            return;
        }

        // ScanRoot is read again after the await. A different runtime means this lookup belongs to
        // a session that is no longer current.
        var snapshot = ScanRoot;
        if (snapshot is null || !ReferenceEquals(runtime, SharedRuntime))
        {
            if (!currentRegionOnly) await RestoreLocalHistoryAfterScanAsync();
            return;
        }

        // This uses the consent value just refreshed. Without permission to share, only local
        // history is shown.
        var consent = _sharedConsent;
        if (consent is null || !consent.CanShare)
        {
            if (!currentRegionOnly) await RestoreLocalHistoryAfterScanAsync();
            return;
        }

        // In region mode the node is looked up again in the current index. A null result means the
        // directory has left the scan results, so the running lookup is cancelled and a status
        // message is shown. In full-scan mode lookupRoot is the non-null snapshot, so this branch
        // is only reached for regions.
        var lookupRoot = currentRegionOnly
            ? _scanNodeIndex.FindNode(requestedScopePath)
            : snapshot;
        if (lookupRoot is null)
        {
            CancelSharedLookup();
            StatusText = L.T("要匹配的目录已不在扫描结果中。");
            return;
        }

        ConsumePendingSharedConsentLookup();

        // CancelSharedLookup clears _sharedLookupScopePath and resets the progress to Preparing,
        // so it must run before the new scope is recorded.
        CancelSharedLookup();
        _sharedLookupScopePath = currentRegionOnly ? lookupRoot.Path : null;
        var lookupPhase = currentRegionOnly ? "Region" : "FullScan";
        // Offline check before any token is created. The lookup is marked incomplete so the footer
        // shows a warning with the retry hint instead of a spinner.
        if (DiskLens.Core.Networking.NetworkFailureClassifier.IsNetworkUnavailable(
                runtime.Endpoint.AbsoluteUri,
                runtime.NetworkAvailability))
        {
            MarkSharedLookupIncomplete();
            RecordSharedLookupEvent(runtime, lookupPhase, "Offline");
            await ShowOfflineSharedLookupNoticeAsync();
            if (!currentRegionOnly)
                await RestoreLocalHistoryAfterScanAsync();
            return;
        }

        // The source is stored in _sharedLookupCancellation so that the progress callback,
        // IsSharedLookupCurrent and the finally block can tell whether this lookup is still the
        // newest one. The using disposes it only after the finally block has run.
        using var cancellation = new CancellationTokenSource();
        _sharedLookupCancellation = cancellation;
        IsLoadingSharedExperience = true;
        RecordSharedLookupEvent(runtime, lookupPhase, "Started");
        // Automatic refresh is stopped while the lookup runs. The finally block resumes pending
        // directory changes afterwards.
        _automaticRefreshCancellation?.Cancel();
        SetSharedSummary(() => L.T("正在匹配云端经验库，无需配置 API…"));
        NotifySharedLookupSummary();
        // Set only once a final state has been published. If the finally block finds it still
        // false and the lookup is current, it reports Interrupted.
        var lookupSettled = false;
        try
        {
            // Progress reports are dropped once this lookup is cancelled, superseded by a newer
            // token, or the shared runtime is gone. This keeps a stale resolver from overwriting
            // the progress of a newer lookup.
            var progress = new Progress<SharedLookupProgress>(value =>
            {
                if (!cancellation.IsCancellationRequested &&
                    ReferenceEquals(_sharedLookupCancellation, cancellation) &&
                    SharedRuntime is not null)
                {
                    SetSharedLookupProgress(value);
                }
            });
            // Local memory entries are loaded for the scan root path, even in region mode. They
            // are handed to ApplySharedLookupResultAsync with the resolution.
            var capturedLocalEntries = await runtime.Memory
                .LoadEntriesAsync(snapshot.Path, cancellation.Token);
            // Task.Run keeps the resolution off the calling thread. The selected node's path is
            // passed as priorityPath, and the same token cancels both the task and the resolver.
            var resolution = await Task.Run(() =>
                runtime.Experience.ResolveAsync(
                    new SharedResolveRequest(
                        lookupRoot,
                        _scanner,
                        CurrentSharedLookupClient.AppVersion,
                        CurrentSharedLookupClient.RuleHashes,
                        CurrentSharedLookupClient.AiConfigurationFingerprint,
                        CurrentSharedLookupClient.Language,
                        SharedKnowledgeRuntime.ExperienceSchemaVersion),
                    progress,
                    cancellation.Token,
                    QueuedSharedReportForReanalysisAsync,
                    priorityPath: _selectedNode?.Path,
                    forceRefreshPathIndex: forceRefreshPathIndex),
                cancellation.Token);

            // If the apply step returns false, or the lookup stops being current, the method
            // returns without settling. The finally block then marks it Interrupted only if it is
            // still current.
            if (!IsSharedLookupCurrent(cancellation)) return;
            if (!await ApplySharedLookupResultAsync(
                    snapshot,
                    consent,
                    resolution,
                    capturedLocalEntries,
                    _sharedLookupScopePath,
                    cancellation.Token) ||
                !IsSharedLookupCurrent(cancellation))
                return;
            // The lookup counts as incomplete when the service was unavailable or any item failed.
            // For example, 40 matched and 2 failed leaves it incomplete, so the footer shows the
            // warning icon and the retry hint.
            _sharedLookupIncomplete = resolution.Unavailable || resolution.FailedCount > 0;
            // A region switch may use a different eligibility denominator. Pin
            // the completed slice instead of temporarily reusing bytes captured
            // for the previous slice and showing a contradictory ratio.
            SetSharedLookupProgress(_sharedLookupProgress with
            {
                Stage = SharedLookupStage.Completed,
                Matched = resolution.MatchedCount,
                Failed = resolution.FailedCount
            });
            // Marked settled before logging and the offline notice, so that a failure in those
            // steps does not also report Interrupted.
            lookupSettled = true;
            RecordSharedLookupEvent(runtime, lookupPhase, _sharedLookupIncomplete ? "Incomplete" : "Completed");
            // A resolution that reports the network as unavailable still keeps its partial
            // results, but the offline notice is shown too.
            if (resolution.NetworkUnavailable) await ShowOfflineSharedLookupNoticeAsync();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // A newer scan/reanalysis superseded this lookup; leave progress state
            // to that operation rather than reporting an ordinary failure.
        }
        catch (Exception error)
        {
            // Only the current lookup may report an error. A superseded one fails silently.
            if (IsSharedLookupCurrent(cancellation))
            {
                if (DiskLens.Core.Networking.NetworkFailureClassifier.IsOffline(
                    error, runtime.NetworkAvailability))
                {
                    // Pinning the settled offline snapshot avoids a spinner/footer
                    // state that can never be completed or retried.
                    lookupSettled = true;
                    MarkSharedLookupIncomplete();
                    RecordSharedLookupEvent(runtime, lookupPhase, "Offline");
                    await ShowOfflineSharedLookupNoticeAsync();
                }
                else
                {
                    HandleSharedLookupFailure(error, "Failed");
                }
            }
        }
        finally
        {
            // Cleanup runs only while this lookup still owns the field. A newer lookup that
            // replaced the source owns the loading flag and the progress state.
            if (ReferenceEquals(_sharedLookupCancellation, cancellation))
            {
                if (!lookupSettled && IsSharedLookupCurrent(cancellation)) HandleSharedLookupFailure(null, "Interrupted");
                _sharedLookupCancellation = null;
                IsLoadingSharedExperience = false;
                // A full-scan lookup restores local history here only if nothing else has started
                // and the runtime has not changed.
                if (!currentRegionOnly && !_isDisposed &&
                    ReferenceEquals(runtime, SharedRuntime) &&
                    !IsAnalyzing && !IsScanning && !IsRefreshing && !IsReanalysisSelectionMode)
                {
                    await RestoreLocalHistoryAfterScanAsync();
                }
                // Directory changes held back during the lookup are replayed only when automatic
                // refresh is on and not busy.
                if (_automaticRefreshActive && !AutomaticRefreshBusy)
                    _directoryChangeMonitor?.ResumePending();
            }
        }
    }

    /// <summary>
    /// Stage Completed together with the incomplete flag produces the footer warning state. stopped
    /// switches the headline to the stopped wording.
    /// </summary>
    private void MarkSharedLookupIncomplete(bool stopped = false)
    {
        _sharedLookupIncomplete = true;
        _sharedLookupStopped = stopped;
        SetSharedLookupProgress(_sharedLookupProgress with
        {
            Stage = SharedLookupStage.Completed
        });
        NotifySharedRematchState();
    }

    private void NotifySharedLookupSummary()
    {
        OnPropertyChanged(nameof(SharedExperienceSummaryText));
        OnPropertyChanged(nameof(HasSharedExperienceSummary));
    }

    /// <summary>
    /// The field is cleared before Cancel is called. The cancelled lookup's progress callback and
    /// finally block then see they are no longer current and leave the reset state alone. Cancel
    /// runs last, after the flags and progress are reset.
    /// </summary>
    private void CancelSharedLookup()
    {
        var cancellation = _sharedLookupCancellation;
        _sharedLookupCancellation = null;
        _sharedLookupIncomplete = false;
        _sharedLookupStopped = false;
        _sharedLookupScopePath = null;
        IsLoadingSharedExperience = false;
        NotifySharedRematchState();
        SetSharedLookupProgress(new SharedLookupProgress(SharedLookupStage.Preparing, 0, 0, 0, 0));
        cancellation?.Cancel();
    }

    /// <summary>
    /// Connection events may arrive on any thread and are marshalled to the UI. They only hide the
    /// offline alert and log which state was kept. They never cancel or restart a lookup, so
    /// results that are already shown survive reconnects.
    /// </summary>
    private void SharedRuntime_OnConnectionChanged(
        object? sender,
        EventArgs e)
    {
        if (sender is not SharedKnowledgeRuntime runtime) return;

        PostSharedConnectionChange(() =>
        {
            if (_isDisposed ||
                !ReferenceEquals(runtime, SharedRuntime) ||
                _sharedConsent is not { CanShare: true })
                return;

            IsOfflineAlertVisible = false;

            // A connectivity event must not discard otherwise good results.
            RecordSharedLookupEvent(runtime, "NetworkChange",
                _sharedLookupIncomplete ? "AwaitingManualRetry" : _isPreparingSharedLookup || IsLoadingSharedExperience ? "KeptActiveRead" : "KeptCompletedResults");
        });
    }

    /// <summary>
    /// A log entry with zero durations, written to the runtime's storage directory.
    /// </summary>
    private static void RecordSharedLookupEvent(SharedKnowledgeRuntime runtime, string phase, string outcome)
    {
        SharedConnectionDiagnosticLog.Record(
            runtime.Store.StorageDirectory,
            new SharedRequestDiagnostic("Lookup", phase, outcome, null, TimeSpan.Zero, TimeSpan.Zero));
    }

    /// <summary>
    /// The WPF dispatcher is preferred. Nothing runs once it is shutting down, and the action runs
    /// inline when already on its thread. With no Application, the action is posted to
    /// _sharedOutboxUiContext when called from another context. If that context is null or already
    /// current, the action runs inline.
    /// </summary>
    private void PostSharedConnectionChange(Action apply)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null)
        {
            if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished) return;
            if (dispatcher.CheckAccess()) apply();
            else dispatcher.BeginInvoke(apply);
            return;
        }

        var context = _sharedOutboxUiContext;
        if (context is not null && !ReferenceEquals(SynchronizationContext.Current, context))
            context.Post(_ => apply(), null);
        else apply();
    }

    /// <summary>
    /// Upload status may replace the scan or analysis text only when no scan is running or queued
    /// and no refresh is running. During analysis it may do so only while analysis is waiting on
    /// the AI concurrency limit.
    /// </summary>
    private bool CanPresentSharedUpload =>
        !IsScanning && !IsScanQueued && !IsRefreshing &&
        (!IsAnalyzing ||
         _analysisProgress?.Stage == AiAnalysisStage.AwaitingAiConcurrencyLimit);

    private bool HasFooterSharedUpload =>
        _sharedUploadStatus.Stage != SharedUploadStage.Idle && !HasFooterOfflineStatus;

    /// <summary>
    /// Also true when StatusText equals the localized offline message. Offline status then takes
    /// precedence over the upload footer.
    /// </summary>
    private bool HasFooterOfflineStatus =>
        IsOfflineAlertVisible || StatusText == L.T("未联网，请联网后重试");

    public bool IsFooterCloudActivityVisible =>
        IsLoadingSharedExperience || _sharedLookupIncomplete;

    /// <summary>
    /// The warning state is shown only after loading has stopped and the lookup was left
    /// incomplete.
    /// </summary>
    public bool IsFooterCloudActivityWarning =>
        !IsLoadingSharedExperience && _sharedLookupIncomplete;

    public string FooterCloudActivityIcon => IsFooterCloudActivityWarning ? "!" : "↓";

    /// <summary>
    /// Order: loading, then stopped, then incomplete. The last fallback is reached only when
    /// neither flag is set, and in that case the footer is hidden.
    /// </summary>
    public string FooterCloudActivityHeadlineText => IsLoadingSharedExperience
        ? L.T("正在加载云端经验")
        : _sharedLookupStopped
            ? L.T("云端经验匹配已停止")
            : _sharedLookupIncomplete
                ? L.T("云端经验加载未完成")
                : L.T("正在加载云端经验");

    /// <summary>
    /// While loading, the stage line comes first. Once an incomplete lookup has stopped loading,
    /// the retry hint is appended. When neither flag is set the text is empty.
    /// </summary>
    public string FooterCloudActivityDetailText
    {
        get
        {
            if (!IsLoadingSharedExperience && !_sharedLookupIncomplete)
                return string.Empty;

            return $"{(IsLoadingSharedExperience ? SharedLookupStageText + Environment.NewLine : string.Empty)}{SharedLookupProgressDetailText}{(_sharedLookupIncomplete && !IsLoadingSharedExperience ? Environment.NewLine + L.T("点击「重试匹配」重新匹配，已显示的结果会保留。") : string.Empty)}";
        }
    }

    public double FooterCloudActivityProgressValue => SharedLookupProgressValue;

    /// <summary>
    /// A total of zero or less means the denominator is still unknown. The percentage is floored,
    /// so 99.7 shows as 99% and not as a premature 100%.
    /// </summary>
    public string FooterCloudActivityProgressText
    {
        get
        {
            if (_sharedLookupProgress.Total <= 0) return L.T("加载进度：总量尚未确定");
            return !_sharedLookupIncomplete && _sharedLookupProgress.Failed <= 0
                ? L.F($"加载进度 {Math.Floor(SharedLookupProgressValue):0}%")
                : L.F($"已处理 {Math.Floor(SharedLookupProgressValue):0}% · 尚未完整读取");
        }
    }

    /// <summary>
    /// Priority order: offline status, then the AI outcome, then upload status when it can be
    /// presented, and finally the scan headline.
    /// </summary>
    public string FooterStatusHeadlineText
    {
        get
        {
            if (HasFooterOfflineStatus) return ScanStatusHeadlineText;
            if (HasFooterAiOutcome)
                return _aiOutcomeStage switch
                {
                    AiAnalysisStage.BudgetExhausted => L.T("AI 分析未完成（预算不足）"),
                    AiAnalysisStage.Cancelled => L.T("AI 分析已取消"),
                    AiAnalysisStage.Failed => _aiOutcomeReport is null
                        ? L.T("AI 分析未完成")
                        : L.T("AI 分析部分完成"),
                    _ => L.T("AI 分析完成")
                };
            if (HasFooterSharedUpload && CanPresentSharedUpload)
                return _sharedUploadStatus.Stage switch
                {
                    SharedUploadStage.Pending => L.T("云端经验待上传"),
                    SharedUploadStage.Uploading => L.T("正在上传云端经验"),
                    SharedUploadStage.Completed => L.T("云端经验上传完成"),
                    SharedUploadStage.Failed => L.T("云端经验上传失败"),
                    SharedUploadStage.Paused => L.T("云端经验上传已暂停"),
                    _ => ScanStatusHeadlineText
                };
            return ScanStatusHeadlineText;
        }
    }

    public string FooterStatusDetailText
    {
        get
        {
            if (HasFooterOfflineStatus) return StatusText;
            // The upload notice and the analysis text are built separately and then merged below.
            var uploadNotice = HasFooterSharedUpload
                ? RenderSharedUploadNotice(_sharedUploadStatus)
                : string.Empty;
            var analysisNotice = HasFooterAiOutcome
                ? RenderFooterAiOutcome()
                : IsAnalyzing
                    ? $"{AiPhaseText} · {AiCandidateProgressText} · {AiElapsedText} · {AiProgressDetailText}"
                    : StatusText;
            if (uploadNotice.Length == 0) return analysisNotice;
            // When an AI outcome is shown, or the upload cannot take over the footer, both texts
            // are joined with a separator. Otherwise the upload notice replaces the analysis text.
            return (HasFooterAiOutcome || !CanPresentSharedUpload)
                ? $"{analysisNotice} · {uploadNotice}"
                : uploadNotice;
        }
    }

    /// <summary>
    /// Newlines are flattened to spaces because the footer shows the outcome on a single line.
    /// </summary>
    private string RenderFooterAiOutcome()
    {
        var text = _aiOutcomeReport is not null
            ? RenderAiAnalysisOutcome(_aiOutcomeReport, false)
            : _aiOutcomeStage switch
            {
                AiAnalysisStage.Cancelled => L.T("分析已取消。已完成结果已保留，未完成项目可再次分析。"),
                AiAnalysisStage.BudgetExhausted when _usageReport is not null =>
                    RenderBudgetStopReason(_usageReport),
                _ => L.T("分析未完成。已完成结果已保留，未完成项目可再次分析。")
            };
        return text.Replace('\n', ' ');
    }

    /// <summary>
    /// A null status gives a null Stage and falls to the empty arm. The order of the arms matters:
    /// exhausted retries come before a scheduled retry, and both come before the generic Failed
    /// arm. The clamp shows the next attempt number, so 0 retries used shows 1/3 and 5 used shows
    /// 3/3.
    /// </summary>
    private static string RenderSharedUploadNotice(SharedUploadStatus status) => status?.Stage switch
    {
        SharedUploadStage.Failed when status.AutomaticRetriesExhausted =>
            L.F($"云端经验上传已重试 3 次，仍有 {status.Pending} 项待上传，自动重试已停止。分析结果和待上传内容已保存在本机。"),
        SharedUploadStage.Failed when status.NextRetryAt is not null =>
            L.F($"云端经验上传失败，待上传 {status.Pending} 项已存本机，等待后台重试（第 {Math.Clamp(status.AutomaticRetriesUsed + 1, 1, 3)}/3 次，间隔 1 分钟）。"),
        SharedUploadStage.Uploading when status.AutomaticRetriesUsed > 0 =>
            L.F($"正在后台重试上传云端经验（第 {status.AutomaticRetriesUsed}/3 次）：已确认 {status.Confirmed} / {status.Total} 项，剩余 {status.Pending} 项。"),
        SharedUploadStage.Uploading =>
            L.F($"正在上传云端经验：已确认 {status.Confirmed} / {status.Total} 项，剩余 {status.Pending} 项。"),
        SharedUploadStage.Pending =>
            L.F($"云端经验待上传 {status.Pending} 项。待上传内容已存本机队列。"),
        SharedUploadStage.Completed =>
            L.F($"云端经验上传完成：服务器已接收 {status.Accepted} 项，跳过 {status.Skipped} 项。"),
        SharedUploadStage.Paused =>
            L.T("云端经验上传已暂停。已完成的分析结果仍可查看。") +
            (status.Pending > 0 ? L.F($" 待上传 {status.Pending} 项。") : string.Empty),
        SharedUploadStage.Failed => string.IsNullOrWhiteSpace(status.Error)
            ? L.F($"云端经验上传未完成，待上传 {status.Pending} 项已保存在本机。")
            : L.T(status.Error) + (status.Pending > 0
                ? L.F($" 待上传 {status.Pending} 项。")
                : string.Empty),
        _ => string.Empty
    };

    /// <summary>
    /// A property name of null means all properties changed, so the whole footer is refreshed. A
    /// scan that is starting clears the last AI outcome first.
    /// </summary>
    private void SharedUploadFooter_OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(IsScanning) && IsScanning)
            ClearAiOutcome();
        if (e.PropertyName is null or nameof(StatusText) or nameof(IsScanning) or nameof(ScanStatusHeadlineText) or
            nameof(AiPhaseText) or nameof(IsAnalyzing) or nameof(AiProgressDetailText) or
            nameof(AiCandidateProgressText) or nameof(AiElapsedText) or
            nameof(IsOfflineAlertVisible) or nameof(IsScanQueued) or nameof(IsRefreshing) or
            nameof(IsLoadingSharedExperience))
        {
            NotifySharedUploadFooter();
        }
    }

    private void NotifySharedUploadFooter()
    {
        OnPropertyChanged(nameof(FooterStatusHeadlineText));
        OnPropertyChanged(nameof(FooterStatusDetailText));
        OnPropertyChanged(nameof(IsFooterCloudActivityVisible));
        OnPropertyChanged(nameof(IsFooterCloudActivityWarning));
        OnPropertyChanged(nameof(FooterCloudActivityIcon));
        OnPropertyChanged(nameof(FooterCloudActivityHeadlineText));
        OnPropertyChanged(nameof(FooterCloudActivityDetailText));
        OnPropertyChanged(nameof(FooterCloudActivityProgressValue));
        OnPropertyChanged(nameof(FooterCloudActivityProgressText));
    }

    /// <summary>
    /// A result that looks like a fallback is treated as no result. In that case the text falls
    /// back to the missing-shared message or to empty.
    /// </summary>
    public string SelectedAiStatusText
    {
        get
        {
            if (SelectedVisibleAnalysis is { } result && !result.LooksLikeFallback())
                return result.Origin switch
                {
                    AiAnalysisResultOrigin.SharedCloud => L.T("匹配到的云端分析经验"),
                    AiAnalysisResultOrigin.NewAi => L.T("您的AI分析结论"),
                    AiAnalysisResultOrigin.LocalHistory => L.T("本地保存的经验"),
                    _ => string.Empty
                };
            return HasSelectedSharedMissing ? L.T("未匹配到云端分析经验") : string.Empty;
        }
    }

    public bool HasSelectedAiAction =>
        SelectedVisibleAnalysis is { } analysis && !analysis.LooksLikeFallback();

    public string SelectedAiActionText => HasSelectedAiAction
        ? (SelectedVisibleAnalysis!.SuggestedAction == SuggestedAction.ConsiderDelete
            ? L.T("可以考虑删")
            : L.T("不建议删"))
        : string.Empty;

    public bool SelectedAiActionIsConsiderDelete =>
        HasSelectedAiAction && SelectedVisibleAnalysis!.SuggestedAction == SuggestedAction.ConsiderDelete;

    public bool HasSelectedAiReason => !string.IsNullOrWhiteSpace(SelectedAiReasonText);

    /// <summary>
    /// Thresholds of zero or below count as 1 MB. With AnalysisThresholdMb 200 the limit is
    /// 209,715,200 bytes. The scan root is never reported as below the threshold, and neither is a
    /// node that already has a visible analysis.
    /// </summary>
    public bool IsSelectedBelowAnalysisThreshold
    {
        get =>
            SelectedNode is { } node &&
            VisibleAnalysisFor(node) is null &&
            !string.Equals(node.Path, ScanRoot?.Path, StringComparison.OrdinalIgnoreCase) &&
            node.SizeBytes < Math.Max(1, AnalysisThresholdMb) * 1024L * 1024L;
    }

    /// <summary>
    /// Order: a visible result, or its retry prompt when it looks like a fallback; then empty when
    /// the shared entry is missing; then hints based on the selection, the threshold and whether
    /// analysis is running.
    /// </summary>
    public string SelectedAiReasonText
    {
        get
        {
            if (SelectedVisibleAnalysis is { } result)
            {
                return result.LooksLikeFallback() ? L.T("分析未完成，请重试") : L.Reason(result);
            }
            if (HasSelectedSharedMissing) return string.Empty;

            return SelectedNode is null
                ? L.T("单击文件块查看用途与建议。")
                : (IsSelectedBelowAnalysisThreshold
                    ? L.T("本项未达到分析阈值")
                    : IsAnalyzing ? L.T("正在分析") : L.T("尚无分析结论"));
        }
    }

    /// <summary>
    /// The ReferenceEquals check rejects an item that has the same path but belongs to a node from
    /// an earlier scan tree.
    /// </summary>
    private AnalysisListItem? FindSelectedAnalysisItem(FileSystemNode? node)
    {
        return node is not null &&
               VisibleAnalysisFor(node) is not null &&
               _analysisItemIndex.TryGetValue(node.Path, out var item) &&
               ReferenceEquals(item.Node, node)
            ? item
            : null;
    }

    /// <summary>
    /// A later item with a duplicate path overwrites the earlier one in the index.
    /// SelectedAnalysisItem is raised only when the resolved item actually changed.
    /// </summary>
    private void RebuildAnalysisSelectionIndex()
    {
        _analysisItemIndex.Clear();
        foreach (var item in AnalysisItems)
            _analysisItemIndex[item.Path] = item;

        var selectedAnalysisItem = FindSelectedAnalysisItem(SelectedNode);
        if (!ReferenceEquals(_selectedAnalysisItem, selectedAnalysisItem))
        {
            _selectedAnalysisItem = selectedAnalysisItem;
            OnPropertyChanged(nameof(SelectedAnalysisItem));
        }
        NotifySelectedAiCard();
    }

    /// <summary>
    /// Every property derived from the selected analysis is raised together, and the report
    /// command's availability is refreshed as well.
    /// </summary>
    private void NotifySelectedAiCard()
    {
        OnPropertyChanged(nameof(SelectedAiStatusText));
        OnPropertyChanged(nameof(HasSelectedAiAction));
        OnPropertyChanged(nameof(SelectedAiActionText));
        OnPropertyChanged(nameof(SelectedAiActionIsConsiderDelete));
        OnPropertyChanged(nameof(SelectedAiReasonText));
        OnPropertyChanged(nameof(HasSelectedAiReason));
        OnPropertyChanged(nameof(SelectedAiOriginText));
        OnPropertyChanged(nameof(SelectedAiOriginIcon));
        OnPropertyChanged(nameof(HasSelectedAiOriginBadge));
        OnPropertyChanged(nameof(SelectedAiConfidenceText));
        OnPropertyChanged(nameof(IsSelectedSharedExperience));
        OnPropertyChanged(nameof(SelectedSharedExplanation));
        OnPropertyChanged(nameof(HasSelectedSharedMissing));
        OnPropertyChanged(nameof(SelectedSharedMissingText));
        ReportSharedExperienceCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Both sidebar properties share one field. Details is its complement, and setting Details to
    /// false does nothing.
    /// </summary>
    public bool IsAiSidebarSelected
    {
        get => _isAiSidebarSelected;
        set
        {
            if (SetProperty(ref _isAiSidebarSelected, value))
                OnPropertyChanged(nameof(IsDetailsSidebarSelected));
        }
    }

    public bool IsDetailsSidebarSelected
    {
        get => !_isAiSidebarSelected;
        set { if (value) IsAiSidebarSelected = false; }
    }

    public ScanWorkspaceViewModel? Workspace { get; private set; }
    public bool IsHomeWorkspace => _isHomeWorkspace;
    public bool IsScanQueued => _isScanQueued;
    public double ScanProgressPercent => _scanProgressPercent;
    /// <summary>
    /// The indeterminate state only counts while a scan is running.
    /// </summary>
    public bool IsScanProgressIndeterminate => IsScanning && _isScanProgressIndeterminate;
    public string ScanProgressDescriptionText => _scanVolumeUsedBytes is > 0
        ? L.F($"已扫描 {FormatBytes(_scanProgressBytes)} / 磁盘已用 {FormatBytes(_scanVolumeUsedBytes!.Value)}（{_scanProgressPercent:0.##}%）\n按扫描开始时的磁盘已用空间计算；文件夹扫描同样使用所在磁盘的已用空间。done 表示遍历完成，不代表已覆盖整盘全部占用。")
        : L.T("无法读取所在磁盘的已用空间，暂不显示百分比；done 表示所选位置遍历完成。");

    /// <summary>
    /// The bar starts indeterminate when CalculatePercent returns null for zero bytes against the
    /// given used size. An example is when no used size is known.
    /// </summary>
    private void ResetScanProgress(long? volumeUsedBytes = null)
    {
        _scanVolumeUsedBytes = volumeUsedBytes;
        _scanProgressBytes = 0;
        _scanProgressPercent = 0;
        _isScanProgressIndeterminate = ScanStorageProgress.CalculatePercent(0, volumeUsedBytes) is null;
        OnPropertyChanged(nameof(ScanProgressPercent));
        OnPropertyChanged(nameof(IsScanProgressIndeterminate));
        OnPropertyChanged(nameof(ScanProgressDescriptionText));
    }

    /// <summary>
    /// Updates that arrive after disposal or after the scan has ended are ignored. Negative byte
    /// counts are clamped to 0, and a null percentage becomes 0 with the indeterminate flag set.
    /// </summary>
    private void ApplyScanStorageProgress(long discoveredBytes)
    {
        if (_isDisposed || !IsScanning) return;
        _scanProgressBytes = Math.Max(0, discoveredBytes);
        var progress = ScanStorageProgress.CalculatePercent(_scanProgressBytes, _scanVolumeUsedBytes);
        _isScanProgressIndeterminate = progress is null;
        SetProperty(ref _scanProgressPercent, progress ?? 0, nameof(ScanProgressPercent));
        OnPropertyChanged(nameof(IsScanProgressIndeterminate));
        OnPropertyChanged(nameof(ScanProgressDescriptionText));
    }

    /// <summary>
    /// Only the indeterminate flag is cleared. The last percentage and the description stay as they
    /// are.
    /// </summary>
    private void CompleteScanProgress()
    {
        _isScanProgressIndeterminate = false;
        OnPropertyChanged(nameof(IsScanProgressIndeterminate));
    }

    /// <summary>
    /// The stored value is value AND IsScanning AND not disposed. Setting it to true while idle
    /// therefore stores false, and nothing is raised if the value did not change.
    /// </summary>
    public bool IsScanNavigationNoticeOpen
    {
        get => _isScanNavigationNoticeOpen;
        set
        {
            if (SetProperty(ref _isScanNavigationNoticeOpen, value && IsScanning && !_isDisposed))
            {
                RaiseCommandStateChanged();
                OnPropertyChanged(nameof(IsFocusModeToggleVisible));
                OnPropertyChanged(nameof(IsFocusModeNavigationVisible));
                OnPropertyChanged(nameof(IsFocusModeToggleInteractive));
            }
        }
    }

    /// <summary>
    /// An existing workspace permits a new scan even while scanning or analyzing. Without one, both
    /// must be idle.
    /// </summary>
    private bool CanStartNewScan => !_isDisposed && (Workspace is not null || (!IsScanning && !IsAnalyzing));
}
