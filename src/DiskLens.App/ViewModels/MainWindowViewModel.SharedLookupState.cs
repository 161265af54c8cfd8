using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using DiskLens.App.Infrastructure;
using DiskLens.App.Localization;
using DiskLens.App.Services.SharedKnowledge;
using DiskLens.Core.Ai;
using DiskLens.Core.Models;
using DiskLens.Core.SharedKnowledge;

namespace DiskLens.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    private bool _sharedLookupIncomplete;
    private bool _sharedLookupStopped;
    private bool _isPreparingSharedLookup;
    private bool _isLoadingSharedExperience;
    private string? _sharedLookupScopePath;
    private FileSystemNode? _sharedMissingSnapshot;
    private SharedConsentSnapshot? _sharedMissingConsent;
    private Func<string>? _sharedSummaryRenderer;
    private bool _sharedConsentLookupPending;
    private bool _sharedConsentLookupPosted;
    private long _sharedConsentLookupRevision;

    /// <summary>
    /// Upload notices are shown by the footer on their own, so they are kept out of status and
    /// summary lines.
    /// </summary>
    private static readonly string[] SharedOutboxNoticePrefixes =
        ["云端经验上传", "正在上传云端经验", "正在后台重试上传云端经验", "云端经验待上传"];

    /// <summary>
    /// Paths whose shared entry the service withdrew during the running lookup; they are offered
    /// for a new analysis instead.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _sharedReanalysisPaths = new(StringComparer.Ordinal);

    /// <summary>
    /// What a lookup tells the shared service about this client: the app version, the prompt
    /// rules and AI configuration its own results come from, and the display language.
    /// </summary>
    private sealed record SharedLookupClient(
        string AppVersion,
        IReadOnlyList<string> RuleHashes,
        string AiConfigurationFingerprint,
        string Language);

    private SharedLookupClient CurrentSharedLookupClient
    {
        get
        {
            var provider = CreateProviderOptions();
            var configuration = $"{provider.Kind}|{provider.Endpoint}|{provider.Model}|{provider.ReasoningEffort}|{IsAiTokenSavingModeEnabled}";
            return new SharedLookupClient(
                typeof(MainWindowViewModel).Assembly.GetName().Version?.ToString(3) ?? "0.0.0",
                [AiPromptFactory.CreateSystemPromptFingerprint(IsAiTokenSavingModeEnabled)],
                Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(configuration))),
                L.Current.Language);
        }
    }

    private Task QueuedSharedReportForReanalysisAsync(string path, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _sharedReanalysisPaths.TryAdd(path, 0);
        return Task.CompletedTask;
    }

    public bool IsLoadingSharedExperience
    {
        get => _isLoadingSharedExperience;
        private set => SetProperty(ref _isLoadingSharedExperience, value);
    }

    private void SetSharedLookupProgress(SharedLookupProgress progress)
    {
        _sharedLookupProgress = progress;
        NotifySharedUploadFooter();
    }

    private string SharedLookupStageText => _sharedLookupProgress.Stage switch
    {
        SharedLookupStage.LoadingIndex => L.T("正在读取云端经验索引"),
        SharedLookupStage.Matching => L.T("正在匹配云端经验"),
        SharedLookupStage.Completed => L.T("云端经验匹配结束"),
        _ => L.T("正在准备云端经验匹配")
    };

    private string SharedLookupProgressDetailText =>
        L.F($"已处理 {_sharedLookupProgress.Processed:N0} / {_sharedLookupProgress.Total:N0} 项，匹配 {_sharedLookupProgress.Matched:N0} 项，失败 {_sharedLookupProgress.Failed:N0} 项");

    private double SharedLookupProgressValue => _sharedLookupProgress.Total > 0
        ? Math.Clamp(_sharedLookupProgress.Processed * 100d / _sharedLookupProgress.Total, 0, 100)
        : 0;

    private bool IsSharedLookupCurrent(CancellationTokenSource cancellation) =>
        !_isDisposed
        && ReferenceEquals(_sharedLookupCancellation, cancellation)
        && !cancellation.IsCancellationRequested
        && SharedRuntime is not null;

    private void HandleSharedLookupFailure(Exception? error, string outcome)
    {
        MarkSharedLookupIncomplete();
        if (SharedRuntime is { } runtime)
            RecordSharedLookupEvent(runtime, _sharedLookupScopePath is null ? "FullScan" : "Region", outcome);
        SetSharedSummary(() => L.T("云端经验暂时无法加载，已显示的结果会保留，可稍后重试匹配。"));
    }

    private Task ShowOfflineSharedLookupNoticeAsync() => HandleOfflineAsync();

    /// <summary>
    /// Shared matches fill only nodes without a real result and paths without usable local memory,
    /// which the local-history restore applies afterwards. False when the tree moved on meanwhile.
    /// </summary>
    private async Task<bool> ApplySharedLookupResultAsync(
        FileSystemNode snapshot,
        SharedConsentSnapshot consent,
        SharedResolutionBatch resolution,
        IReadOnlyDictionary<string, AiAnalysisMemoryEntry> localEntries,
        string? scopePath,
        CancellationToken cancellationToken)
    {
        if (_isDisposed || !ReferenceEquals(ScanRoot, snapshot) || cancellationToken.IsCancellationRequested)
            return false;
        var now = DateTimeOffset.UtcNow;
        var applicable = resolution.ResultsByPath.Values
            .Where(result => !(localEntries.TryGetValue(result.Path, out var entry) && entry.IsUsableAt(now))
                && _scanNodeIndex.FindNode(result.Path) is { } node
                && (node.Analysis is null || node.Analysis.LooksLikeFallback() || node.Analysis.Origin == AiAnalysisResultOrigin.SharedExperience))
            .ToArray();
        // A region lookup replaces only the missing paths inside its region. Withdrawn entries
        // count as missing, so their folders ask for a new analysis.
        var withdrawn = _sharedReanalysisPaths.Keys.ToArray();
        _sharedReanalysisPaths.Clear();
        IReadOnlyList<string> missingPaths = scopePath is not null && ReferenceEquals(_sharedMissingSnapshot, snapshot)
            ? [.. _sharedMissingPaths.Where(path => !IsWithinRemovedSubtree(path, scopePath)), .. resolution.MissingPaths, .. withdrawn]
            : [.. resolution.MissingPaths, .. withdrawn];
        var mapped = applicable.Length == 0
            ? snapshot
            : await Task.Run(() => ApplyAnalysisResults(snapshot, applicable, cancellationToken), cancellationToken).ConfigureAwait(true);
        if (!ReferenceEquals(mapped, snapshot))
        {
            if (!await ApplySnapshotAsync(
                    mapped,
                    canApplySnapshot: () => ReferenceEquals(ScanRoot, snapshot) && !cancellationToken.IsCancellationRequested,
                    beforeApplySnapshot: () => QueueNewAiPurposeReveals(applicable)).ConfigureAwait(true))
                return false;
            RebuildAnalysisItems(mapped);
        }
        await BindSharedMissingPathsAsync(mapped, consent, missingPaths);
        var matched = resolution.MatchedCount;
        var missing = _sharedMissingPaths.Count;
        var unavailable = resolution.Unavailable;
        SetSharedSummary(() => unavailable
            ? L.T("云端经验服务暂时不可用，已显示的结果会保留，可稍后重试匹配。")
            : L.F($"云端经验匹配 {matched} 项，经验库未收录 {missing} 项。"));
        return true;
    }

    private Task BindSharedMissingPathsAsync(FileSystemNode root, SharedConsentSnapshot? consent, IReadOnlyList<string> paths)
    {
        _sharedMissingPaths.Clear();
        _sharedMissingPaths.UnionWith(paths);
        _sharedMissingSnapshot = root;
        _sharedMissingConsent = consent;
        NotifySelectedAiCard();
        return Task.CompletedTask;
    }

    private void ClearSharedMissingState()
    {
        _sharedMissingPaths.Clear();
        _sharedMissingSnapshot = null;
        _sharedMissingConsent = null;
        NotifySelectedAiCard();
    }

    /// <summary>
    /// Lets an analysis reuse the shared matches and misses already shown for this tree instead of
    /// asking the service again. Null without consent to share.
    /// </summary>
    private AiSharedLookupReuse? CaptureSharedAnalysisReuse(FileSystemNode scan)
    {
        if (_sharedConsent is not { CanShare: true } consent) return null;
        var results = new Dictionary<string, AiAnalysisResult>(StringComparer.Ordinal);
        foreach (var node in scan.DescendantsAndSelf())
        {
            // A withdrawn entry counts as missing, so the analysis sends its folder to the model.
            if (node.Analysis is { } analysis && IsUsableKnownCloudResult(analysis, false) && !_sharedMissingPaths.Contains(node.Path))
                results.TryAdd(node.Path, analysis);
        }
        var missing = ReferenceEquals(_sharedMissingSnapshot, scan) && SameSharedConsent(_sharedMissingConsent, consent)
            ? _sharedMissingPaths.ToFrozenSet(StringComparer.Ordinal)
            : FrozenSet<string>.Empty;
        return new AiSharedLookupReuse(consent, results, missing, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Record equality would compare the excluded paths by reference, so they are compared item by
    /// item here.
    /// </summary>
    private static bool SameSharedConsent(SharedConsentSnapshot? left, SharedConsentSnapshot? right) =>
        ReferenceEquals(left, right)
        || left is not null && right is not null
        && left.Enabled == right.Enabled
        && string.Equals(left.AgreementVersion, right.AgreementVersion, StringComparison.Ordinal)
        && left.ShareHistory == right.ShareHistory
        && left.Epoch == right.Epoch
        && string.Equals(left.PolicyRevision, right.PolicyRevision, StringComparison.Ordinal)
        && left.ExcludedPaths.SequenceEqual(right.ExcludedPaths, StringComparer.Ordinal)
        && Equals(left.Installation, right.Installation);

    private static string RemoveSharedOutboxNotice(string? text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var lines = text.Split('\n')
            .Select(line => string.Join(" · ", line.Split(" · ").Where(part => !IsSharedOutboxNotice(part))))
            .Where(line => line.Length > 0 || !text.Contains('\n'));
        return string.Join("\n", lines);
    }

    private static bool IsSharedOutboxNotice(string text) =>
        SharedOutboxNoticePrefixes.Any(prefix =>
            text.TrimStart().StartsWith(prefix, StringComparison.Ordinal)
            || text.TrimStart().StartsWith(L.T(prefix), StringComparison.Ordinal));

    internal async Task RefreshSharedConsentAsync()
    {
        var revision = Interlocked.Increment(ref _sharedConsentRefreshRevision);
        var runtime = SharedRuntime;
        var consent = runtime is null ? null : await runtime.Store.GetSnapshotAsync(CancellationToken.None).ConfigureAwait(false);
        var context = new SharedConsentRefreshContext { MainWindow = this, Revision = revision, Runtime = runtime, Consent = consent };
        var uiContext = _sharedOutboxUiContext;
        if (IsOnSharedUiThread(uiContext))
        {
            context.Restore(null);
            return;
        }
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        uiContext.Post(new SharedConsentRefreshResult { Completion = completion, Context = context }.Restore, null);
        await completion.Task.ConfigureAwait(false);
    }

    private async Task RefreshSharedOutboxStatusAsync()
    {
        var revision = Interlocked.Increment(ref _sharedOutboxRefreshRevision);
        if (SharedRuntime is not { } runtime) return;
        var status = await runtime.Outbox.GetUploadStatusAsync().ConfigureAwait(false);
        var context = new SharedUploadStatusRefreshContext { MainWindow = this, Revision = revision, Runtime = runtime, UploadStatus = status };
        var uiContext = _sharedOutboxUiContext;
        if (IsOnSharedUiThread(uiContext))
        {
            context.Restore(null);
            return;
        }
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        uiContext.Post(new SharedUploadStatusRefreshResult { Completion = completion, Context = context }.Restore, null);
        await completion.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// WPF may hand each dispatcher operation its own context instance, so the dispatcher is
    /// asked as well.
    /// </summary>
    private static bool IsOnSharedUiThread(SynchronizationContext? uiContext) =>
        uiContext is null
        || ReferenceEquals(SynchronizationContext.Current, uiContext)
        || Application.Current?.Dispatcher.CheckAccess() == true;

    private void ApplyOfflineStatus(SharedKnowledgeRuntime runtime, string? analysisPath) =>
        new SharedKnowledgeLocalRefreshContext { MainWindow = this, Runtime = runtime, AnalysisPath = analysisPath }.Restore(null);

    /// <summary>
    /// Bumping the revision turns any retry already posted into a no-op.
    /// </summary>
    private void ConsumePendingSharedConsentLookup()
    {
        _sharedConsentLookupPending = false;
        _sharedConsentLookupPosted = false;
        _sharedConsentLookupRevision++;
    }

    private bool CanStartPendingSharedConsentLookup =>
        !_isDisposed && SharedRuntime is not null && ScanRoot is not null
        && !IsScanning && !IsScanQueued && !IsAnalyzing && !IsRefreshing && !IsReanalysisSelectionMode
        && _sharedLookupCancellation is null
        && _sharedConsent?.CanShare == true;

    private void TryQueuePendingSharedConsentLookup()
    {
        if (_isDisposed || !_sharedConsentLookupPending || _sharedConsentLookupPosted) return;
        _sharedConsentLookupPosted = true;
        var retry = new QueuedSharedConsentRetryContext { MainWindow = this, Revision = _sharedConsentLookupRevision };
        if (Application.Current?.Dispatcher is { } dispatcher)
            dispatcher.BeginInvoke(() => retry.Post(null));
        else if (_sharedOutboxUiContext is { } context)
            context.Post(retry.Post, null);
        else
            retry.Post(null);
    }

    private async Task RefreshSharedExperienceAfterScanAsync()
    {
        _isPreparingSharedLookup = true;
        try
        {
            await RunSharedExperienceLookupAsync(false, null, false);
        }
        finally
        {
            _isPreparingSharedLookup = false;
        }
    }

    public Task RematchCurrentSharedExperienceAsync() =>
        RunSharedExperienceLookupAsync(true, null, forceRefreshPathIndex: true);

    public Task RetrySharedExperienceLookupAsync()
    {
        // Captured first, because the lookup's own cancel clears the scope.
        var scope = _sharedLookupScopePath;
        return RunSharedExperienceLookupAsync(scope is not null, scope, true);
    }

    public void StopSharedExperienceLookup()
    {
        if (_sharedLookupCancellation is { } cancellation)
        {
            _sharedLookupCancellation = null;
            IsLoadingSharedExperience = false;
            MarkSharedLookupIncomplete(stopped: true);
            cancellation.Cancel();
        }
        ConsumePendingSharedConsentLookup();
    }

    private void NotifySharedRematchState() => NotifySharedUploadFooter();

    private void SharedSettings_OnChanged(object? sender, EventArgs e) => _ = RefreshSharedConsentAsync();

    private void SharedOutbox_OnChanged(object? sender, EventArgs e) => _ = RefreshSharedOutboxStatusAsync();

    /// <summary>
    /// Once scanning, analysis and refreshing are all over, the upload status is read again and a
    /// lookup waiting for a consent change may start.
    /// </summary>
    private void SharedOutbox_OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(IsAnalyzing) or nameof(IsScanning) or nameof(IsScanQueued) or nameof(IsRefreshing)
            && !IsAnalyzing && !IsScanning && !IsScanQueued && !IsRefreshing)
        {
            _ = RefreshSharedOutboxStatusAsync();
            TryQueuePendingSharedConsentLookup();
        }
    }

    private bool HasFooterAiOutcome => _aiOutcomeStage is not null && !IsAnalyzing && !IsScanning && !IsScanQueued;
}
