/*
 * Backs the scan-report overlay, the settings and disclaimer toggles, and the shared-experience
 * (crowd knowledge) features of the main window view model. A finished scan is captured by
 * CaptureScanReport together with the volume usage read at that moment, and every report text is
 * derived from that snapshot until ClearScanReport drops it. Assigning SharedRuntime rewires event
 * subscriptions, resets upload and consent state and starts background refreshes. Shared summaries
 * keep a renderer delegate so a language switch can rebuild them. Offline handling is marshalled
 * back to the UI thread through the WPF dispatcher or the synchronization context captured when
 * the runtime was assigned.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using DiskLens.App.Infrastructure;
using DiskLens.App.Localization;
using DiskLens.App.Models;
using DiskLens.App.Services;
using DiskLens.Core.Ai;
using DiskLens.Core.Models;
using DiskLens.Core.Networking;
using Microsoft.Win32;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using DiskLens.App.Services.SharedKnowledge;
using DiskLens.Core.SharedKnowledge;

namespace DiskLens.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Reports how the scan got read access: backup-read enabled wins; otherwise only a recorded
    /// failure code produces text. Code 1300 gets the advice to relaunch as administrator and
    /// rescan, and any other code is shown inside the message.
    /// </summary>
    public string ScanReportReadAccessText {
        get {
            var result = _scanReport;
            if (result is null) return string.Empty;
            if (result.BackupReadEnabled)
            {
                return L.T("本次已启用只读备份权限，可读取更多受限目录。");
            }

            if (result.BackupReadFailureCode is not { } failureCode) return string.Empty;
            return failureCode == 1300
                ? L.T("本次未取得备份读取权限；以管理员身份启动后重新扫描，可减少权限导致的漏计。")
                : L.F($"本次备份读取通道不可用（Windows 错误 {failureCode}），已使用常规权限扫描。");
        }
    }

    public string ScanReportStrategyText {
        get {
            var result = _scanReport;
            if (result is null) return string.Empty;
            // Always renders, even when both counts are zero; the view can use
            // HasScanReportPolicyNotes to decide whether to show it.
            return L.F($"按策略跳过 {result.SkippedReparsePointCount} 个重解析点（如符号链接或挂载点）；{result.EstimatedStorageItemCount} 项使用占用估算。");
        }
    }

    public bool HasScanReportPolicyNotes {
        get {
            var result = _scanReport;
            return result is not null && (result.SkippedReparsePointCount > 0 || result.EstimatedStorageItemCount > 0);
        }
    }

    /// <summary>
    /// Reconciliation needs the used-bytes value captured with the report; without it only the
    /// "cannot reconcile" text is returned, and with it but no report the explanatory text below is
    /// still produced.
    /// </summary>
    public string ScanReportReconciliationText {
        get {
            if (_scanReportVolumeUsedBytes is { } usedBytes)
            {
                var result = _scanReport;
                if (result is not null)
                {
                    var accountedBytes = result.BytesDiscovered;
                    // The used-space probe and the scan are not one atomic snapshot. If metadata ends
                    // up larger than a point-in-time usage reading, treat the difference as a moving
                    // target rather than inventing a negative remainder.
                    if (accountedBytes > usedBytes) return L.T("已识别文件与系统预留之和高于卷已用空间，本次无法可靠计算剩余差额。占用估算、扫描期间文件变化或卷信息变化都可能影响对账。");
                    // Example: 100 GB used and 90 GB discovered leaves 10 GB; if the known reserve
                    // is 12 GB the remainder cannot cover it, so the same
                    // unreliable-reconciliation text is returned instead of a misleading figure.
                    long? unattributedBytes = _scanReportVolumeUsedBytes - accountedBytes;
                    if (unattributedBytes < ScanReportKnownReservedBytes) return L.T("已识别文件与系统预留之和高于卷已用空间，本次无法可靠计算剩余差额。占用估算、扫描期间文件变化或卷信息变化都可能影响对账。");
                }

                // The prefix only says whether a reserved-bytes figure was available to subtract;
                // the shared suffix warns that the gap is not reclaimable space.
                return (_scanReportVolumeSpaceInfo?.ReservedBytes is not null
                           ? L.T("剩余差额已扣除系统预留。")
                           : L.T("差额尚未拆分系统预留。"))
                       + L.T("差额不等于读取失败文件的大小，还可能包含 NTFS 元数据、受限目录、按策略跳过的内容、占用估算误差及扫描期间的空间变化，不能视为可清理文件。");
            }

            return L.T("未能读取卷已用空间，暂无法进行整盘对账。");
        }
    }

    public bool HasScanReadIssues => ScanReadIssueRows.Count > 0;

    /// <summary>
    /// Distinguishes a report that counted issues but kept no per-path rows from a scan that
    /// recorded no read errors at all.
    /// </summary>
    public string ScanReportEmptyIssuesText {
        get {
            var result = _scanReport;
            if (result is not null && result.ScanIssueCount > 0)
            {
                return L.T("此任务没有保留路径详情。请重新扫描以获取逐项读取报告。");
            }

            return L.T("本次遍历未记录读取错误；这不代表所有卷占用都能归属到普通文件。");
        }
    }

    public bool IsScanReportOpen
    {
        get => _isScanReportOpen;
        // Side effects run only on a real change, so setting the same value twice does not
        // re-raise command state or the focus-mode visibility properties.
        private set
        {
            if (!SetProperty(ref _isScanReportOpen, value)) return;
            RaiseCommandStateChanged();
            OnPropertyChanged(nameof(IsFocusModeToggleVisible));
            OnPropertyChanged(nameof(IsFocusModeNavigationVisible));
            OnPropertyChanged(nameof(IsFocusModeToggleInteractive));
        }
    }

    private void InitializeScanReportCommands()
    {
        OpenScanReportCommand = new RelayCommand(_ =>
        {
            // CanOpenScanReport is checked again here because the command's can-execute state may
            // be stale when the command is invoked.
            if (CanOpenScanReport) IsScanReportOpen = true;
        }, _ => CanOpenScanReport);
        CloseScanReportCommand = new RelayCommand(_ => IsScanReportOpen = false);
    }

    /// <summary>
    /// The report opens only over an idle window: not while scanning, after disposal, when any
    /// other overlay is open, or when the report is already open.
    /// </summary>
    private bool CanOpenScanReport => HasScanReport && !_isDisposed && !IsScanning &&
                                      !IsExplorerGuideOpen && !IsSettingsOpen && !IsHelpOpen &&
                                      !IsAiSetupOpen && !IsScanLocationPickerOpen &&
                                      !IsScanNavigationNoticeOpen && !IsScanReportOpen;

    private void ClearScanReport()
    {
        // Closing first lets the open-state side effects run before the captured data disappears.
        IsScanReportOpen = false;
        _scanReport = null;
        _completedScanResult = null;
        _lastRenderedCompletedScanStatus = string.Empty;
        _scanReportVolumeUsedBytes = null;
        _scanReportVolumeSpaceInfo = null;
        ScanReadIssueRows = Array.Empty<ScanReadIssueRow>();
        NotifyScanReportChanged();
    }

    private void CaptureScanReport(ScanResult result)
    {
        _scanReport = result;
        // The volume figures are copied into report-specific fields so a later volume refresh does
        // not change the numbers of a report already shown.
        _scanReportVolumeUsedBytes = _volumeUsedBytes;
        _scanReportVolumeSpaceInfo = _volumeSpaceInfo;
        // Rows are rebuilt before the notification so HasScanReadIssues and the empty-issues text
        // read the new rows.
        RebuildScanReadIssueRows(result);
        NotifyScanReportChanged();
    }

    private void RebuildScanReadIssueRows(ScanResult result)
    {
        // Issues are grouped by path ignoring case, so "C:\A" and "c:\a" become one row; each row
        // joins distinct friendly descriptions with "；" and distinct "operation · error · message"
        // detail lines with line breaks.
        ScanReadIssueRows = result.Issues
            .GroupBy(issue => issue.Path, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => new ScanReadIssueRow(
                group.Key,
                string.Join("；", group.Select(DescribeReadIssue).Distinct()),
                string.Join("\n", group.Select(issue => L.F($"{L.T(issue.Operation)} · 错误 {issue.NativeErrorCode} · {issue.Message}")).Distinct())))
            .ToArray();
        OnPropertyChanged(nameof(ScanReadIssueRows));
    }

    private void NotifyScanReportChanged()
    {
        // Every report-derived property is raised in one pass because they all read the same
        // captured snapshot.
        foreach (var propertyName in new[]
                 {
                     nameof(HasScanReport),
                     nameof(ScanReportPathText),
                     nameof(ScanReportRecognizedText),
                     nameof(ScanReportVolumeUsedText),
                     nameof(IsWholeVolumeScanReport),
                     nameof(IsDirectoryScanReport),
                     nameof(ScanReportUnattributedText),
                     nameof(ScanReportIssueSummaryText),
                     nameof(ScanReportStrategyText),
                     nameof(HasScanReportPolicyNotes),
                     nameof(ScanReportReadAccessText),
                     nameof(ScanReportSystemReservedText),
                     nameof(ScanReportReserveDetailText),
                     nameof(ScanReportReconciliationText),
                     nameof(HasScanReadIssues),
                     nameof(ScanReadIssueRows),
                     nameof(ScanReportEmptyIssuesText)
                 })
        {
            OnPropertyChanged(propertyName);
        }

        // The open command's enabled state depends on HasScanReport, so it is refreshed after the
        // snapshot changes.
        OpenScanReportCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Known Windows error codes map to fixed explanations (2 and 3 share one); any other code
    /// falls back to the translated native message, or a generic hint when the message is blank.
    /// </summary>
    private static string DescribeReadIssue(ScanReadIssue issue) => issue.NativeErrorCode switch
    {
        2 or 3 => L.T("扫描期间文件或目录已移除，或路径发生变化"),
        5 => L.T("访问被拒绝，当前账户没有读取权限"),
        32 => L.T("文件被其他程序占用，无法读取"),
        _ => string.IsNullOrWhiteSpace(issue.Message) ? L.T("读取失败，请查看错误代码") : L.T(issue.Message)
    };

    /// <summary>
    /// Example: "C:\" and "C:\Users\.." both resolve to the root "C:\", and after trimming
    /// separators both sides read "C:", so the result is true; "C:\Users" gives false.
    /// </summary>
    private static bool IsVolumeRoot(string path)
    {
        try
        {
            var fullPath = Path.GetFullPath(path);
            var root = Path.GetPathRoot(fullPath);
            return !string.IsNullOrWhiteSpace(root) && string.Equals(
                fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Settable from outside and left null until assigned.
    /// </summary>
    public Func<AiAnalysisSubmissionPreview, CancellationToken, Task<bool>>? ConfirmAiSubmissionAsync { get; set; }

    public Func<long, int, CancellationToken, Task<bool>>? ConfirmBudgetContinuationAsync { get; set; }


    /// <summary>
    /// These commands are created in the Initialize methods; the null-forgiving default only covers
    /// the time before that.
    /// </summary>
    public RelayCommand SelectSettingsSectionCommand { get; private set; } = null!;
    public RelayCommand OpenAiAnalysisSettingsCommand { get; private set; } = null!;
    public RelayCommand DismissAiDisclaimerCommand { get; private set; } = null!;
    public RelayCommand DismissOfflineAlertCommand { get; private set; } = null!;

    public string SettingsSection
    {
        get => _settingsSection;
        set => SetProperty(ref _settingsSection, value);
    }

    public bool HideAiDisclaimer
    {
        get => _hideAiDisclaimer;
        set
        {
            // A real change both updates the combined alert visibility and schedules a deferred
            // settings save.
            if (!SetProperty(ref _hideAiDisclaimer, value)) return;
            OnPropertyChanged(nameof(ShowAiDisclaimerAlert));
            SaveSettingsDeferred();
        }
    }

    /// <summary>
    /// The alert stays hidden when either the saved preference hides it or it was dismissed earlier
    /// in this session.
    /// </summary>
    public bool ShowAiDisclaimerAlert => !_hideAiDisclaimer && !_disclaimerDismissed;

    public bool IsOfflineAlertVisible
    {
        get => _isOfflineAlertVisible;
        private set => SetProperty(ref _isOfflineAlertVisible, value);
    }

    private void InitializeSettingsNavigation()
    {
        // PropertyChangedEventManager subscribes weakly and only for the Language property, so the
        // long-lived localization object does not keep this view model alive.
        PropertyChangedEventManager.AddHandler(L.Current, OnPresentationLanguageChanged, nameof(L.Language));
        SelectSettingsSectionCommand = new RelayCommand(value =>
        {
            // Non-string parameters are ignored, leaving the current section unchanged.
            if (value is string section) SettingsSection = section;
        });
        OpenAiAnalysisSettingsCommand = new RelayCommand(_ =>
        {
            SettingsSection = "analysis";
            IsSettingsOpen = true;
        });
        DismissAiDisclaimerCommand = new RelayCommand(_ =>
        {
            // Only the session flag is set here; unlike HideAiDisclaimer nothing is saved.
            _disclaimerDismissed = true;
            OnPropertyChanged(nameof(ShowAiDisclaimerAlert));
        });
        DismissOfflineAlertCommand = new RelayCommand(_ => IsOfflineAlertVisible = false);
    }

    private SharedKnowledgeRuntime? _sharedRuntime;
    private SharedConsentSnapshot? _sharedConsent;
    /// <summary>
    /// Captured from the thread that assigns SharedRuntime and used later to run offline handling
    /// on that context.
    /// </summary>
    private SynchronizationContext? _sharedOutboxUiContext;
    /// <summary>
    /// Both revisions are incremented with Interlocked on every runtime swap.
    /// </summary>
    private long _sharedConsentRefreshRevision;
    private long _sharedOutboxRefreshRevision;

    public SharedKnowledgeRuntime? SharedRuntime
    {
        get => _sharedRuntime;
        internal set
        {
            // Assigning the same instance is a no-op, which keeps handlers from being subscribed
            // twice.
            if (ReferenceEquals(_sharedRuntime, value)) return;
            // Pending lookups and outbox refreshes tied to the old runtime are settled before its
            // handlers are detached.
            ConsumePendingSharedConsentLookup();
            CancelSharedLookup();
            Interlocked.Increment(ref _sharedOutboxRefreshRevision);
            if (_sharedRuntime is not null)
            {
                _sharedRuntime.Settings.Changed -= SharedSettings_OnChanged;
                _sharedRuntime.Outbox.Changed -= SharedOutbox_OnChanged;
                _sharedRuntime.ConnectionChanged -= SharedRuntime_OnConnectionChanged;
                // The view-model PropertyChanged hook is paired with the runtime subscriptions so
                // it only exists while a runtime is attached.
                PropertyChanged -= SharedOutbox_OnViewModelChanged;
            }
            _sharedRuntime = value;
            // Cached consent belonged to the previous runtime, so it is dropped and re-read by the
            // refresh started below.
            _sharedConsent = null;
            Interlocked.Increment(ref _sharedConsentRefreshRevision);
            if (_sharedRuntime is not null)
            {
                _sharedRuntime.Settings.Changed += SharedSettings_OnChanged;
                _sharedRuntime.Outbox.Changed += SharedOutbox_OnChanged;
                _sharedRuntime.ConnectionChanged += SharedRuntime_OnConnectionChanged;
                PropertyChanged += SharedOutbox_OnViewModelChanged;
            }
            _sharedOutboxUiContext = SynchronizationContext.Current;
            // Upload progress starts from an idle status with zeroed counters for each new
            // runtime.
            _sharedUploadStatus = new SharedUploadStatus(SharedUploadStage.Idle, 0, 0, 0, 0, null, 0, null, false);
            NotifySharedUploadFooter();
            ClearSharedMissingState();
            NotifyAnalysisVisibilityChanged();
            NotifySharedRematchState();
            // Both refreshes are started without awaiting, so the setter returns before consent
            // and outbox status are known.
            _ = RefreshSharedConsentAsync();
            _ = RefreshSharedOutboxStatusAsync();
        }
    }

    public AsyncRelayCommand ReanalyzeWithoutMemoryCommand { get; private set; } = null!;
    public AsyncRelayCommand ReportSharedExperienceCommand { get; private set; } = null!;

    public string SharedExperienceSummaryText
    {
        get => _sharedSummaryText;
        // Plain assignment drops any renderer, so a later language change can only translate the
        // stored base text; this setter raises no notifications itself.
        private set
        {
            _sharedSummaryRenderer = null;
            _sharedSummaryBaseText = RemoveSharedOutboxNotice(value);
            _sharedSummaryText = _sharedSummaryBaseText;
        }
    }

    public bool HasSharedExperienceSummary => !string.IsNullOrWhiteSpace(SharedExperienceSummaryText);

    private void SetSharedSummary(Func<string> render)
    {
        _sharedSummaryRenderer = render;
        // The renderer is kept so RefreshSharedSummaryLanguage can rebuild the text in a new
        // language.
        _sharedSummaryText = RemoveSharedOutboxNotice(render());
        NotifySharedLookupSummary();
    }

    private void SetSharedAnalysisSummary(AiAnalysisReport report)
    {
        CaptureAiOutcome(report);
        // The origin counts are computed once and captured by the renderer, so a language change
        // only re-translates, it does not recount.
        var sharedCount = report.Results.Count(result => result.Origin == AiAnalysisResultOrigin.SharedExperience);
        var historyCount = report.Results.Count(result => result.Origin == AiAnalysisResultOrigin.LocalHistory);
        var protectedCount = report.Results.Count(result => result.Origin == AiAnalysisResultOrigin.LocalRuleProtection);
        SetSharedSummary(() =>
        {
            var summary = L.F($"达到阈值 {report.TotalCandidates} 项，实际提交 AI {report.SubmittedCandidateCount} 项\n") +
                          L.F($"本地历史 {historyCount} 项，共享复用 {sharedCount} 项，规则保护 {protectedCount} 项");
            summary += "\n" + RenderAiAnalysisOutcome(report, true);
            if (report.SharedSkippedItems > 0)
            {
                summary += L.F($"\n{report.SharedSkippedItems} 项已去重、已贡献或不符合共享条件。");
            }
            if (!string.IsNullOrWhiteSpace(report.SharedKnowledgeWarning))
            {
                // Each warning line is translated separately so multi-line warnings still localise
                // line by line.
                summary += "\n" + string.Join("\n", report.SharedKnowledgeWarning.Split('\n').Select(L.T));
            }

            return summary;
        });
    }

    private void RefreshSharedSummaryLanguage()
    {
        var previousSummary = _sharedSummaryText;
        // Renderer-built summaries are fully re-rendered; plain ones fall back to translating the
        // stored base text.
        var summary = RemoveSharedOutboxNotice(_sharedSummaryRenderer?.Invoke() ?? L.T(_sharedSummaryBaseText));
        _sharedSummaryText = summary;
        // The status bar is updated only if it was still showing the old, non-empty summary, so
        // newer status messages are not overwritten.
        if (StatusText == previousSummary && previousSummary.Length > 0) StatusText = summary;
        NotifySharedLookupSummary();
    }

    private void InitializeSharedKnowledgeCommands()
    {
        PropertyChanged += SharedUploadFooter_OnViewModelChanged;
        InitializeReanalysisSelection();
        ReportSharedExperienceCommand = new AsyncRelayCommand(ReportSelectedSharedAsync,
            () => SelectedVisibleAnalysis?.SharedEntry is not null && SharedRuntime is not null && !IsAnalyzing);
    }

    public bool IsSelectedSharedExperience => SelectedVisibleAnalysis?.Origin == AiAnalysisResultOrigin.SharedExperience;
    /// <summary>
    /// Every condition must hold: the setting is on, the selected node has no real analysis, the
    /// missing-path snapshot belongs to the current scan root by reference, it was taken under the
    /// same consent, and it lists this path.
    /// </summary>
    public bool HasSelectedSharedMissing => ShowSharedExperienceAnalysis &&
                                            SelectedNode is { } node &&
                                            (node.Analysis is null || node.Analysis.LooksLikeFallback()) &&
                                            ReferenceEquals(_sharedMissingSnapshot, ScanRoot) &&
                                            SameSharedConsent(_sharedMissingConsent, _sharedConsent) &&
                                            _sharedMissingPaths.Contains(node.Path);
    public string SelectedSharedMissingText => HasSelectedSharedMissing
        ? L.T("经验库没有这个文件哦，快使用ai分析顺便贡献出来吧")
        : string.Empty;

    /// <summary>
    /// Rule-protected results get a fixed label; other results prefix the level with a shared or
    /// AI-confidence label; no selection gives an empty string.
    /// </summary>
    public string SelectedAiConfidenceText => SelectedVisibleAnalysis?.Origin == AiAnalysisResultOrigin.LocalRuleProtection
        ? L.T("本地规则保护")
        : SelectedVisibleAnalysis is { } result ? (result.Origin == AiAnalysisResultOrigin.SharedExperience ? L.T("云端经验置信等级：") : L.T("AI 自评置信度：")) + (result.EffectiveConfidenceLevel switch
        {
            AiConfidenceLevel.High => L.T("高"),
            AiConfidenceLevel.Medium => L.T("中"),
            AiConfidenceLevel.Low => L.T("低"),
            _ => L.T("未知")
        }) + L.T("，仅供参考") : string.Empty;

    public bool HasSelectedAiOriginBadge => SelectedVisibleAnalysis is not null;
    /// <summary>
    /// Without an analysis badge, the text distinguishes items below the analysis threshold from
    /// items that simply lack a usable conclusion.
    /// </summary>
    public string SelectedAiOriginText => HasSelectedAiOriginBadge
        ? AnalysisSourcePresentation.LabelFor(SelectedVisibleAnalysis)
        : IsSelectedBelowAnalysisThreshold ? L.T("未提交 AI") : L.T("尚无有效结论");
    public string SelectedAiOriginIcon => HasSelectedAiOriginBadge
        ? AnalysisSourcePresentation.IconFor(SelectedVisibleAnalysis)
        : string.Empty;

    public string SelectedSharedExplanation
    {
        get
        {
            var shared = SelectedVisibleAnalysis?.SharedEntry;
            if (shared is null) return string.Empty;
            // Combines the match explanation, rule version and revision, the update time in local
            // time, each translated condition and a fixed disclaimer.
            return L.F($"{L.T(shared.MatchExplanation)}\n规则 {shared.RuleVersion} / 修订 {shared.Revision}\n更新 {shared.UpdatedAt.ToLocalTime():yyyy-MM-dd HH:mm}\n") +
                   string.Join("\n", shared.Conditions.Select(L.T)) +
                   L.T("\n匿名类别和结构匹配不代表文件内容相同。自动匹配受有效期与授权范围限制，离线时无法重新核验。");
        }
    }

    public Task<IReadOnlyList<string>> PreviewSharedScopeAsync(IReadOnlyList<string> exclusions)
    {
        if (ScanRoot is not { } root || SharedRuntime is not { } runtime) return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
        var options = CreateScanOptions();
        // The exclusions are copied before the background task starts, so later changes to the
        // caller's list do not reach the preview.
        var scope = exclusions.ToArray();
        return Task.Run<IReadOnlyList<string>>(() => runtime.PreviewAsync(root, options, scope));
    }

    public async Task<SharedContributionReceipt> ImportSharedHistoryAsync()
    {
        if (ScanRoot is not { } root || SharedRuntime is not { } runtime) return new SharedContributionReceipt(0, 0, 0);
        // History import is scoped to the current scan root through the analysis-memory path.
        var options = CreateScanOptions() with { AnalysisMemoryRootPath = root.Path };
        var provider = CreateProviderOptions();
        var receipt = await Task.Run(() => runtime.ImportHistoryAsync(root, options, provider));
        // A receipt reporting the network unavailable triggers offline handling, and the receipt
        // is still returned to the caller.
        if (receipt.NetworkUnavailable) await HandleOfflineAsync();
        return receipt;
    }

    private async Task ReportSelectedSharedAsync()
    {
        if (SelectedVisibleAnalysis?.SharedEntry is not { } shared || SharedRuntime is null) return;
        try
        {
            // Checking availability first avoids a request that the classifier already expects to
            // fail.
            if (NetworkFailureClassifier.IsNetworkUnavailable(SharedRuntime.Endpoint.AbsoluteUri, SharedRuntime.NetworkAvailability))
            {
                await HandleOfflineAsync();
                return;
            }

            // Consent is re-read from the store at send time rather than taken from the cached
            // snapshot, so a just-disabled share blocks the feedback.
            var consent = await SharedRuntime.Store.GetSnapshotAsync();
            if (!consent.CanShare)
            {
                StatusText = L.T("文件用途经验共享已停用，未发送反馈。");
                return;
            }

            await SharedRuntime.Client.FeedbackAsync(consent.Installation, consent.Epoch, shared.Key, "unsafe-advice");
            StatusText = L.T("已反馈此结论需要复核。请自行确认用途，也可重新分析。");
        }
        catch (Exception ex) when (NetworkFailureClassifier.IsOffline(ex, SharedRuntime.NetworkAvailability))
        {
            await HandleOfflineAsync();
        }
        catch (Exception)
        {
            StatusText = L.T("暂时无法提交反馈；本次扫描不受影响，请稍后重试。");
        }
    }

    internal async Task HandleOfflineAsync(string? analysisPath = null)
    {
        // The runtime is read before the await, so the offline status is applied to the runtime
        // current at call time even if it is swapped during the consent refresh.
        var runtime = SharedRuntime;
        await RefreshSharedConsentAsync();
        await ApplyOfflineStatusAsync(runtime!, analysisPath);
    }

    private async Task ApplyOfflineStatusAsync(SharedKnowledgeRuntime runtime, string? analysisPath = null)
    {
        // Off the WPF UI thread, the work goes through the application dispatcher.
        if (Application.Current?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
        {
            await dispatcher.InvokeAsync(() => ApplyOfflineStatus(runtime, analysisPath)).Task.ConfigureAwait(false);
        }
        else if (_sharedOutboxUiContext is { } sharedOutboxUiContext &&
                 !ReferenceEquals(SynchronizationContext.Current, sharedOutboxUiContext))
        {
            // RunContinuationsAsynchronously keeps the awaiting code from resuming inline inside
            // the posted callback; exceptions are passed to the awaiter through the task.
            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            sharedOutboxUiContext.Post(_ =>
            {
                try
                {
                    ApplyOfflineStatus(runtime, analysisPath);
                    completion.SetResult();
                }
                catch (Exception ex)
                {
                    completion.SetException(ex);
                }
            }, null);
            await completion.Task.ConfigureAwait(false);
        }
        else
        {
            // Already on the right thread or context, so the status is applied directly.
            ApplyOfflineStatus(runtime, analysisPath);
        }
    }
}
