/*
 * Drives the AI-analysis part of the main window. It tracks the scope choice, live progress,
 * elapsed time, final outcome and token-usage text, and raises property-change notifications so
 * bound views refresh. BeginAiProgress resets everything, builds a one-second dispatcher timer and
 * returns a progress callback tied to a version number. StartConfirmedAiProgress then starts the
 * clock once the submission is confirmed. EndAiProgress bumps the version so late reports are
 * dropped, derives a terminal stage if no report was captured, and tears the timer down.
 * CaptureAiOutcome and SetAiUsageFeedback store results, and the static render helpers turn them
 * into localized multi-line text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DiskLens.App.Infrastructure;
using DiskLens.App.Localization;
using DiskLens.App.Models;
using DiskLens.App.Services;
using DiskLens.App.Services.SharedKnowledge;
using DiskLens.App.Services.SafeCleanup;
using DiskLens.Core.Ai;
using DiskLens.Core.Models;
using DiskLens.Core.Policies;
using DiskLens.Core.Scanning;
using DiskLens.Core.Scanning.Filesystem;
using DiskLens.Core.SharedKnowledge;

namespace DiskLens.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Stays false from BeginAiProgress until StartConfirmedAiProgress, so during a run the panel
    /// shows preparation text instead of model progress.
    /// </summary>
    private bool _hasConfirmedAiSubmission;
    private bool _isAwaitingAiConfirmation;
    private System.Windows.Threading.DispatcherTimer? _analysisClockTimer;
    private AiAnalysisProgress? _analysisProgress;
    /// <summary>
    /// Incremented by both BeginAiProgress and EndAiProgress; a progress callback applies a report
    /// only while its captured version still matches, so reports from an ended or replaced run are
    /// discarded.
    /// </summary>
    private int _analysisProgressVersion;
    /// <summary>
    /// Single backing flag for both scope properties, which keeps them mutually exclusive.
    /// </summary>
    private bool _useCurrentDirectoryForAi;
    private AiAnalysisReport? _aiOutcomeReport;
    private AiAnalysisStage? _aiOutcomeStage;
    private AiTokenBudgetReport? _usageReport;
    private AiProviderOptions? _usageProvider;

    public bool IsPreparingAiSubmission => IsAnalyzing && !_hasConfirmedAiSubmission;

    public bool IsCurrentDirectoryAiScope
    {
        get => _useCurrentDirectoryForAi;
        set
        {
            // Scope is frozen while analyzing, and when SetProperty reports no change the extra
            // notifications are skipped.
            if (IsAnalyzing || !SetProperty(ref _useCurrentDirectoryForAi, value)) return;
            NotifyAnalysisScopeChanged();
        }
    }

    public bool IsRootDirectoryAiScope
    {
        get => !_useCurrentDirectoryForAi;
        // Assigning false does nothing; only choosing the root scope needs to clear the
        // current-directory flag.
        set { if (value) IsCurrentDirectoryAiScope = false; }
    }

    /// <summary>
    /// During a run the path captured at BeginAiProgress is shown, so the text doesn't follow
    /// navigation; with no resolvable root the text is empty.
    /// </summary>
    public string AiScopePathText => IsAnalyzing ? _activeAiScopePath : ResolveAiAnalysisRoot()?.Path ?? string.Empty;

    public string AiScopeDescriptionText => L.F($"分析范围含子目录 · ≥ {AnalysisThresholdMb:N0} MB");

    public string AiPhaseText
    {
        get
        {
            if (IsPreparingAiSubmission) return L.T(_isAwaitingAiConfirmation ? "等待确认分析" : "正在准备分析清单");
            return _analysisProgress?.Stage switch
            {
                AiAnalysisStage.RestoringKnowledge => L.T("正在检查已有分析"),
                AiAnalysisStage.AnalyzingCandidates => L.T("AI 正在分析"),
                AiAnalysisStage.RetryingOmittedResults => L.T("正在补充分析未完成项目"),
                AiAnalysisStage.Merging => L.T("正在保存分析结果"),
                AiAnalysisStage.Completed => L.T("分析完成"),
                AiAnalysisStage.Cancelled => L.T("分析已取消"),
                AiAnalysisStage.BudgetStopped => L.T("剩余预算不足，分析已停止"),
                AiAnalysisStage.CompletedWithKnownLimitations => L.T("分析未完成"),
                AiAnalysisStage.PublishingKnowledge => L.T("正在上传云端经验"),
                _ => L.T("正在准备分析")
            };
        }
    }

    public string AiProgressDetailText
    {
        get
        {
            var parts = new List<string>();
            if (_analysisProgress is { FreshActiveBatchSize: > 0 })
                parts.Add(L.F($"新项目通道正在分析 {_analysisProgress.FreshActiveBatchSize:N0} 项。"));
            if (_analysisProgress is { RetryActiveBatchSize: > 0 })
                parts.Add(L.F($"重试通道正在补充 {_analysisProgress.RetryActiveBatchSize:N0} 项。"));
            var summary = parts.Count > 0
                ? string.Join(" ", parts)
                : L.T(_analysisProgress?.Message) is { Length: > 0 } message
                    ? message
                    : L.T("正在整理候选项目…");
            // New-item requests are RequestCount minus RetryRequestCount, clamped at zero; for
            // example 7 requests with 2 retries shows 5 new and 2 supplementary.
            return _analysisProgress is { RequestCount: > 0 } or { QueuedRetryCount: > 0 }
                ? $"{summary} · {L.F($"新项目请求 {Math.Max(0, _analysisProgress.RequestCount - _analysisProgress.RetryRequestCount):N0} 次，补充分析 {_analysisProgress.RetryRequestCount:N0} 次，进行中 {_analysisProgress.ActiveRequestCount:N0} 个，待补充 {_analysisProgress.QueuedRetryCount:N0} 项，已补回 {_analysisProgress.RecoveredCandidateCount:N0} 项。")}"
                : summary;
        }
    }

    /// <summary>
    /// Scales the 0–1 fraction to 0–100 for a progress bar; with no report yet the value is 0.
    /// </summary>
    public double AiCandidateProgressValue => (_analysisProgress?.Fraction ?? 0) * 100d;

    /// <summary>
    /// The lifted comparison on a null report yields false, so the bar stays hidden until a report
    /// arrives.
    /// </summary>
    public bool HasAiCandidateProgress => _analysisProgress?.TotalCandidates > 0;

    public string AiCandidateProgressText => _analysisProgress is { } progress
        ? L.F($"已处理 {progress.ProcessedCandidates:N0} / {progress.TotalCandidates:N0} 项")
        : L.T("正在统计候选项目");

    /// <summary>
    /// Formats elapsed time as minutes and seconds, so 75 seconds shows as 01:15.
    /// </summary>
    public string AiElapsedText => IsPreparingAiSubmission
        ? L.T("尚未提交模型")
        : L.F($"已用时 {_analysisClock.Elapsed:mm\\:ss}");

    public string AiActivityText => IsPreparingAiSubmission
        ? L.T("正在整理本次提交范围，尚未调用模型，可以取消。")
        : _analysisProgress?.Stage == AiAnalysisStage.PublishingKnowledge
            ? L.T("正在等待云端经验上传回执。")
        : _analysisProgress?.IsWaitingForResponse is true
            ? L.T("正在等待模型返回，请求仍在进行，可随时取消。")
            : L.T("正在处理本次分析，可随时取消。");

    public bool IsAiActivityAnimated => IsAnalyzing && !IsReduceMotionEnabled;

    public bool HasAiUsageSummary => !string.IsNullOrWhiteSpace(_aiUsageSummaryText);
    public string AiUsageSummaryText => _aiUsageSummaryText;
    public string AiUsageDetailText => _aiUsageDetailText;


    /// <summary>
    /// The current-directory scope analyses whatever GetRefreshTarget returns, while the root scope
    /// always uses ScanRoot; either may be null.
    /// </summary>
    private FileSystemNode? ResolveAiAnalysisRoot() =>
        IsCurrentDirectoryAiScope ? GetRefreshTarget() : ScanRoot;

    private void NotifyAnalysisScopeChanged()
    {
        OnPropertyChanged(nameof(IsRootDirectoryAiScope));
        OnPropertyChanged(nameof(IsCurrentDirectoryAiScope));
        OnPropertyChanged(nameof(AiScopePathText));
        OnPropertyChanged(nameof(AiScopeDescriptionText));
    }

    private IProgress<AiAnalysisProgress> BeginAiProgress(string path)
    {
        // Captured by the returned callback's closure, so this run's reports are accepted only
        // until the next begin or end.
        var version = ++_analysisProgressVersion;
        _activeAiScopePath = path;
        _analysisProgress = null;
        _hasConfirmedAiSubmission = false;
        _isAwaitingAiConfirmation = false;
        ClearAiOutcome();
        _aiUsageSummaryText = string.Empty;
        _aiUsageDetailText = string.Empty;
        _usageReport = null;
        _usageProvider = null;
        // The clock is reset but not started here; only StartConfirmedAiProgress starts it, so
        // preparation time isn't counted.
        _analysisClock.Reset();
        _analysisClockTimer?.Stop();
        // Falls back to the calling thread's dispatcher when no WPF application exists, so the
        // timer can still be created.
        _analysisClockTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background,
            System.Windows.Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher)
        { Interval = TimeSpan.FromSeconds(1) };
        _analysisClockTimer.Tick += AnalysisClock_OnTick;
        NotifyAiPreparationChanged();
        NotifyAiProgressChanged();
        NotifyAiUsageChanged();
        NotifyAnalysisScopeChanged();
        // Progress<T> raises its handler on the synchronization context captured when it is
        // constructed here.
        return new Progress<AiAnalysisProgress>(progress =>
        {
            // Drops reports after disposal, after the run ended or was replaced, or when no
            // analysis is active.
            if (_isDisposed || version != _analysisProgressVersion || !IsAnalyzing) return;
            _analysisProgress = progress;
            NotifyAiProgressChanged();
        });
    }

    /// <summary>
    /// Marshals the action onto the application dispatcher when called from another thread;
    /// otherwise it runs it inline and returns an already completed task.
    /// </summary>
    private static Task RunOnAiUiAsync(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
            return dispatcher.InvokeAsync(action).Task;
        action();
        return Task.CompletedTask;
    }

    private void StartConfirmedAiProgress(bool hasModelCandidates)
    {
        _isAwaitingAiConfirmation = false;
        _hasConfirmedAiSubmission = true;
        // Without model candidates the clock never starts, which also stops EndAiProgress from
        // deriving a stage, because that check requires a running clock.
        if (hasModelCandidates)
        {
            _analysisClock.Restart();
            _analysisClockTimer?.Start();
        }
        NotifyAiPreparationChanged();
    }

    private void NotifyAiPreparationChanged()
    {
        OnPropertyChanged(nameof(IsPreparingAiSubmission));
        OnPropertyChanged(nameof(ScanStatusHeadlineText));
        NotifyAiProgressChanged();
    }

    private void AnalysisClock_OnTick(object? sender, EventArgs e)
    {
        if (!_isDisposed) OnPropertyChanged(nameof(AiElapsedText));
    }

    private void EndAiProgress()
    {
        // A stage is derived only if the clock ran, no report was captured and no scan is running
        // or queued. The checks go in order: budget stop, then cancellation, then a terminal
        // progress stage; anything else counts as completed with known limitations.
        if (_analysisClock.IsRunning && _aiOutcomeReport is null && !IsScanning && !IsScanQueued)
            _aiOutcomeStage = _usageReport?.StoppedForBudget is true
                ? AiAnalysisStage.BudgetStopped
                : _analysisCancellationTokenSource?.IsCancellationRequested is true
                    ? AiAnalysisStage.Cancelled
                    : _analysisProgress is { IsTerminal: true } progress
                        ? progress.Stage
                        : AiAnalysisStage.CompletedWithKnownLimitations;
        // Invalidates the current progress callback before the clock and timer are stopped, so no
        // report can arrive after the final state is shown.
        _analysisProgressVersion++;
        _analysisClock.Stop();
        if (_analysisClockTimer is not null)
        {
            _analysisClockTimer.Stop();
            // Unsubscribes before dropping the reference, so a stopped timer can't keep this
            // instance reachable or fire the handler.
            _analysisClockTimer.Tick -= AnalysisClock_OnTick;
            _analysisClockTimer = null;
        }
        NotifyAiProgressChanged();
        // 分析状态会反向禁用现有选择；离开分析时必须刷新最终视觉状态。
        NotifyAnalysisScopeChanged();
    }

    private void ClearAiOutcome()
    {
        _aiOutcomeReport = null;
        _aiOutcomeStage = null;
        NotifySharedUploadFooter();
    }

    private void CaptureAiOutcome(AiAnalysisReport report)
    {
        _aiOutcomeReport = report;
        // A budget stop takes priority; otherwise any unfinished or unsubmitted candidate marks
        // the outcome as limited, and only zero of both counts as fully completed.
        _aiOutcomeStage = report.TokenBudget.StoppedForBudget
            ? AiAnalysisStage.BudgetStopped
            : report.UnfinishedCandidateCount > 0 || report.UnsubmittedCandidateCount > 0
                ? AiAnalysisStage.CompletedWithKnownLimitations
                : AiAnalysisStage.Completed;
        NotifySharedUploadFooter();
    }

    private static string RenderAiAnalysisOutcome(AiAnalysisReport report, bool includeDiagnostics)
    {
        // The first line always carries the success, unfinished and unsubmitted counts; the lines
        // after it are added only when they apply.
        var lines = new List<string>
        {
            L.F($"AI 成功 {report.SuccessfulAiCount:N0} 项，未完成 {report.UnfinishedCandidateCount:N0} 项，尚未提交 {report.UnsubmittedCandidateCount:N0} 项。")
        };
        if (report.UnsubmittedCandidateCount > 0) lines.Add(L.T("未完成包含尚未提交的项目。"));
        // The budget explanation and the retry-again hint are exclusive, and the budget
        // explanation wins.
        if (report.TokenBudget.StoppedForBudget) lines.Add(RenderBudgetStopReason(report.TokenBudget));
        else if (report.UnfinishedCandidateCount > 0) lines.Add(L.T("部分项目未获得有效结果，可再次分析。"));
        if (report.RetryRequestCount > 0 || report.QueuedRetryCount > 0)
            lines.Add(L.F($"补充分析 {report.RetryRequestCount:N0} 次请求，涉及 {report.RetriedCandidateCount:N0} 项，已补回 {report.RecoveredCandidateCount:N0} 项，结束时待补充 {report.QueuedRetryCount:N0} 项，进行中 {report.ActiveRequestCount:N0} 个请求。"));
        if (!string.IsNullOrWhiteSpace(report.PersistenceWarning))
            lines.Add(L.T(report.PersistenceWarning));
        // Diagnostics are appended only when requested and when formatting produced a non-empty
        // string.
        if (includeDiagnostics && FormatResponseDiagnostics(report.TokenBudget.ResponseDiagnostics) is { Length: > 0 } diagnostics)
            lines.Add(diagnostics);
        return string.Join("\n", lines);
    }

    private static string RenderBudgetStopReason(AiTokenBudgetReport report)
    {
        // If the next request fits within the limit, the stop came from the remaining budget;
        // otherwise the limit itself is too small. For example, a limit of 10,000 with 12,000
        // required gives the last message.
        if (report.NextRequestRequiredTokens <= report.Limit)
            return report.NextRequestRequiredTokens <= 0
                ? L.T("已达预算或剩余预算不足，已停止后续请求。已完成结果已保留。")
                : L.F($"预算剩余 {report.RemainingTokens:N0} Token，下一请求至少需要 {report.NextRequestRequiredTokens:N0} Token，已停止后续请求。");
        return L.F($"当前最大预算 {report.Limit:N0} Token 无法容纳下一请求所需的 {report.NextRequestRequiredTokens:N0} Token。请调高最大 Token 预算或缩小每批条目数后再继续。");
    }

    private void NotifyAiProgressChanged()
    {
        foreach (var property in new[]
        {
            nameof(AiPhaseText),
            nameof(AiProgressDetailText),
            nameof(AiCandidateProgressValue),
            nameof(HasAiCandidateProgress),
            nameof(AiCandidateProgressText),
            nameof(AiElapsedText),
            nameof(AiActivityText),
            nameof(IsAiActivityAnimated),
            nameof(ScanStatusDetailText)
        })
            OnPropertyChanged(property);
    }

    private void NotifyAiUsageChanged()
    {
        OnPropertyChanged(nameof(HasAiUsageSummary));
        OnPropertyChanged(nameof(AiUsageSummaryText));
        OnPropertyChanged(nameof(AiUsageDetailText));
    }

    private void SetAiUsageFeedback(AiTokenBudgetReport report, AiProviderOptions provider)
    {
        _usageReport = report;
        _usageProvider = provider;
        var estimate = AiUsageCostEstimator.Estimate(provider, report);
        // Zero requests gets a fixed zero-token summary, so nothing is claimed about spending.
        _aiUsageSummaryText = report.RequestCount == 0
            ? L.T("本次无新请求 · 0 Token")
            : L.F($"本次用量 {report.AccountedTokens:N0} Token · {report.RequestCount:N0} 次请求");
        // The HTTP count is appended only when it is positive and differs from the logical request
        // count.
        if (report.ResponseDiagnostics.HttpRequestCount > 0 && report.ResponseDiagnostics.HttpRequestCount != report.RequestCount)
            _aiUsageSummaryText += L.F($" · 实际 HTTP {report.ResponseDiagnostics.HttpRequestCount:N0} 次");
        // A cost range is shown only when an estimate exists and at least one request was made.
        if (estimate is not null && report.RequestCount > 0)
            _aiUsageSummaryText += L.F($" · 约 ¥{estimate.MinimumCny:0.0000}–{estimate.MaximumCny:0.0000}");
        // Provider input and output figures appear only when the usage breakdown is complete;
        // otherwise a warning says the token counts may include conservative estimates.
        _aiUsageDetailText = report.HasCompleteUsageBreakdown
            ? L.F($"接口返回：输入 {report.ProviderInputTokens:N0}，输出 {report.ProviderOutputTokens:N0} Token。")
            : L.T("服务商未返回完整用量，显示的 Token 可能包含保守估算，不能据此核算扣费。");
        if (report.HasCompleteUsageBreakdown)
            _aiUsageDetailText += report.ProviderInputTokensWithoutCacheBreakdown > 0
                ? L.F($"已知缓存命中 {report.ProviderCacheHitTokens:N0} Token；另有 {report.ProviderInputTokensWithoutCacheBreakdown:N0} 输入 Token 未返回缓存明细。")
                : L.F($"缓存命中输入 {report.ProviderCacheHitTokens:N0} Token。");
        if (estimate is not null)
            _aiUsageDetailText += L.F($"\n{L.T(estimate.FormatStatusMessage())}\n单价核验于 {AiUsageCostEstimate.SourceDate:yyyy-MM-dd}，实际扣费以服务商账单为准。");
        else if (report.RequestCount > 0)
            _aiUsageDetailText += L.T("\n当前渠道或模型没有已核验的价格，请查看服务商账单。");
        // Remaining budget is always appended, followed by the stop reason when the run stopped
        // for budget.
        _aiUsageDetailText += "\n" + L.F($"预算剩余 {report.RemainingTokens:N0} Token。");
        if (report.StoppedForBudget) _aiUsageDetailText += "\n" + RenderBudgetStopReason(report);
        var diagnosticsText = FormatResponseDiagnostics(report.ResponseDiagnostics);
        if (diagnosticsText.Length > 0) _aiUsageDetailText += "\n" + diagnosticsText;
        NotifyAiUsageChanged();
    }

    private static string FormatResponseDiagnostics(AiResponseDiagnostics diagnostics)
    {
        var parts = new List<string>();
        if (diagnostics.RequestedItems > 0 || diagnostics.ReturnedItems > 0 || diagnostics.AcceptedItems > 0)
            parts.Add(L.F($"结构化响应累计（含补充分析）：请求 {diagnostics.RequestedItems:N0} 项，返回 {diagnostics.ReturnedItems:N0} 项，接纳 {diagnostics.AcceptedItems:N0} 项。"));
        foreach (var issue in diagnostics.Issues.Where(item => item.Count > 0 && Enum.IsDefined(item.Issue)))
            parts.Add(L.F($"{L.T(GetResponseIssueLabel(issue.Issue))}：{issue.Count:N0}"));
        if (diagnostics.Issues.Any(item => item.Count > 0 && Enum.IsDefined(item.Issue)))
            parts.Add(L.T("问题计数可能重叠，不代表剩余项目数。"));
        // Returns an empty string when there is nothing to report, and callers test its length
        // before appending it.
        return parts.Count == 0 ? string.Empty : L.F($"响应诊断：{string.Join(L.T("；"), parts)}");
    }
}
