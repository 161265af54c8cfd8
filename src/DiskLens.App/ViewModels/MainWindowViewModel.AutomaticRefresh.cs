/*
 * Keeps the loaded scan tree in step with filesystem changes while the window is active, and
 * filters and totals explorer tiles by AI conclusion. A DirectoryChangeMonitor per scan root
 * raises BatchReady, and the handler posts ProcessAutomaticRefreshAsync to the dispatcher. That
 * method takes the batch, adds queued cleanup paths and, if asked, a re-read of the current
 * directory, runs DirectoryRefreshService and commits through ApplyRefreshResultAsync.
 * Property-change notifications drive the lifecycle: starting a scan disposes the monitor,
 * finishing one or changing ScanRoot recreates it, and analysis or manual refresh cancels an
 * in-flight run. A batch that cannot be committed is requeued rather than dropped.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using DiskLens.App.Infrastructure;
using DiskLens.App.Localization;
using DiskLens.App.Models;
using DiskLens.Core.Ai;
using DiskLens.Core.Models;
using DiskLens.Core.Scanning;
using DiskLens.Core.SharedKnowledge;
using DiskLens.Core.Visualization;

namespace DiskLens.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Maps each response issue to its user-facing label; any value not listed here falls through
    /// to the generic label.
    /// </summary>
    private static string GetResponseIssueLabel(AiResponseIssue issue) => issue switch
    {
        AiResponseIssue.OutputTruncated => "输出达到长度上限",
        AiResponseIssue.EmptyContent => "返回内容为空",
        AiResponseIssue.ContentFiltered => "服务商内容过滤",
        AiResponseIssue.ModelRefusal => "模型拒绝回答",
        AiResponseIssue.MalformedJson => "JSON 格式不完整",
        AiResponseIssue.MissingResults => "缺少结果数组",
        AiResponseIssue.InvalidResultItem => "结果项格式不正确",
        AiResponseIssue.MissingPath => "结果缺少路径",
        AiResponseIssue.MissingPurpose => "用途字段缺失",
        AiResponseIssue.EmptyPurpose => "用途字段为空",
        AiResponseIssue.PurposeTooLong => "用途说明超长",
        AiResponseIssue.PurposeContainsControlCharacter => "用途说明含控制字符",
        AiResponseIssue.InvalidEnglishPurpose => "英文用途字符不合规",
        AiResponseIssue.MissingRequestedEntry => "缺少候选结果",
        AiResponseIssue.UnexpectedEntry => "返回了未请求路径",
        AiResponseIssue.DuplicateEntry => "返回了重复路径",
        AiResponseIssue.FallbackParserUsed => "结构化格式兼容回退",
        _ => "其他响应问题",
    };

    /// <summary>
    /// A null consent object counts as not sharing, so community-sourced analyses stay hidden until
    /// consent exists and allows sharing.
    /// </summary>
    public bool ShowSharedExperienceAnalysis => _sharedConsent?.CanShare == true;

    /// <summary>
    /// Returns null for a null node, a node without analysis, or a community-experience analysis
    /// while sharing is hidden; any other analysis passes through unchanged.
    /// </summary>
    private AiAnalysisResult? VisibleAnalysisFor(FileSystemNode? node)
    {
        var analysis = node?.Analysis;
        if (analysis is null ||
            analysis.Origin == AiAnalysisResultOrigin.CommunityExperience && !ShowSharedExperienceAnalysis)
            return null;
        return analysis;
    }

    private AiAnalysisResult? SelectedVisibleAnalysis => VisibleAnalysisFor(SelectedNode);

    /// <summary>
    /// Rebuilds the visible item list and selection index before the tiles, because the conclusion
    /// filter reads VisibleAnalysisFor and must see the new visibility; tiles are rebuilt only
    /// while that filter is active, since otherwise visibility does not change which tiles show.
    /// </summary>
    private void NotifyAnalysisVisibilityChanged()
    {
        OnPropertyChanged(nameof(ShowSharedExperienceAnalysis));
        RefreshVisibleAnalysisItems();
        RebuildAnalysisSelectionIndex();
        if (IsAnalysisConclusionFilterActive)
            RebuildVisibleVisualExplorerItems(focusSelection: true);
        OnPropertyChanged(nameof(VisibleAnalysisItems));
        OnPropertyChanged(nameof(HasVisibleAnalysisItems));
        OnPropertyChanged(nameof(AiResultsEmptyText));
        OnPropertyChanged(nameof(SelectedRiskText));
        OnPropertyChanged(nameof(SelectedDecision));
        OnPropertyChanged(nameof(AnalysisDescriptionText));
    }

    public bool IsAutomaticallyRefreshing => _automaticRefreshRunning;

    public int AutomaticRefreshBatchCount => _automaticRefreshBatchCount;

    /// <summary>
    /// Only paths under the current scan root are kept, matched case-insensitively; each is rebuilt
    /// with the root's own spelling, so root "C:\Data" and path "c:\data\x.tmp" queue
    /// "C:\Data\x.tmp". A path equal to the root itself, with no trailing separator, does not
    /// match. The directory check makes the monitor publish a batch so the queued paths get
    /// processed.
    /// </summary>
    internal void QueueCleanupRefresh(IReadOnlyList<string> paths)
    {
        if (_isDisposed || _automaticRefreshDisposed || ScanRoot is not { } root)
            return;

        var rootPath = root.Path.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        foreach (var path in paths)
        {
            if (path.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
                _cleanupChanges.Add(rootPath + path[rootPath.Length..]);
        }

        if (_cleanupChanges.Count > 0)
            _directoryChangeMonitor?.RequestCurrentDirectoryCheck();
    }

    /// <summary>
    /// Captures the constructing thread's dispatcher; BatchReady callbacks and the fallback timer
    /// are marshalled through it.
    /// </summary>
    private void InitializeAutomaticRefresh()
    {
        _automaticRefreshDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        PropertyChanged += AutomaticRefresh_OnStateChanged;
    }

    /// <summary>
    /// Deactivating stops the watcher and timer and cancels any running refresh but keeps queued
    /// changes; activating recreates the monitor if needed and replays pending work.
    /// </summary>
    public void SetAutomaticRefreshActive(bool active)
    {
        if (_isDisposed || _automaticRefreshDisposed)
            return;

        _automaticRefreshActive = active;
        if (!active)
        {
            _directoryChangeMonitor?.SetActive(false);
            _automaticRefreshFallbackTimer?.Stop();
            _automaticRefreshCancellation?.Cancel();
            return;
        }

        EnsureAutomaticRefreshMonitor();
        _directoryChangeMonitor?.SetActive(true);
        if (_cleanupChanges.Count > 0)
            _directoryChangeMonitor?.RequestCurrentDirectoryCheck();
        _directoryChangeMonitor?.ResumePending();
        // Comparing with false is false when the monitor is null, so this branch runs only for an
        // existing monitor that failed to start watching.
        if (_directoryChangeMonitor?.IsWatching == false)
        {
            _directoryChangeMonitor.RequestCurrentDirectoryCheck();
            _automaticRefreshFallbackTimer?.Start();
        }
        // Returning to the window re-checks the visible tiles, which may have been removed meanwhile.
        _ = VerifyVisibleEntriesAsync();
    }

    /// <summary>
    /// Drives the monitor lifecycle from this view model's own property notifications.
    /// </summary>
    private void AutomaticRefresh_OnStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_automaticRefreshDisposed || _isDisposed)
            return;
        // While a refresh result is being applied, the apply's own notifications are ignored; only
        // the start of a scan, analysis or manual refresh cancels it.
        if (_automaticRefreshApplying)
        {
            if (IsScanning || IsAnalyzing || IsRefreshing)
                _automaticRefreshCancellation?.Cancel();
            return;
        }

        if (e.PropertyName is nameof(IsScanning) or nameof(IsScanQueued))
        {
            // A scan replaces the tree, so the monitor is disposed rather than paused and is
            // recreated once the scan is neither running nor queued.
            if (IsScanning || IsScanQueued)
            {
                _automaticRefreshCancellation?.Cancel();
                _directoryChangeMonitor?.Dispose();
                _directoryChangeMonitor = null;
            }
            else
                EnsureAutomaticRefreshMonitor();
        }

        if (e.PropertyName == nameof(ScanRoot))
            EnsureAutomaticRefreshMonitor();

        if (e.PropertyName is nameof(IsAnalyzing) or nameof(IsRefreshing) && (IsAnalyzing || IsRefreshing))
            _automaticRefreshCancellation?.Cancel();

        if (e.PropertyName == nameof(CurrentRoot))
            _directoryChangeMonitor?.RequestCurrentDirectoryCheck();

        // Every idle notification resumes pending batches, which is how work deferred while busy
        // eventually runs.
        if (_automaticRefreshActive && !AutomaticRefreshBusy)
            _directoryChangeMonitor?.ResumePending();
    }

    /// <summary>
    /// Any of these conditions defers automatic refresh; deferred batches stay pending in the
    /// monitor.
    /// </summary>
    private bool AutomaticRefreshBusy =>
        _automaticRefreshRunning || _isVerifyingVisibleEntries || IsScanning || IsScanQueued ||
        IsAnalyzing || IsRefreshing || HasPendingRecycles || _sharedLookupCancellation is not null ||
        !CanNavigateVisualTree;

    /// <summary>
    /// Reuses the monitor when the root path string is unchanged; otherwise the old monitor is
    /// disposed and a new one is wired to the current root.
    /// </summary>
    private void EnsureAutomaticRefreshMonitor()
    {
        if (!_automaticRefreshActive || _automaticRefreshDisposed || _isDisposed ||
            IsScanning || IsScanQueued || ScanRoot is not { IsDirectory: true } root)
            return;

        if (_directoryChangeMonitor is not null && _directoryChangeMonitor.RootPath == root.Path)
            return;

        _directoryChangeMonitor?.Dispose();
        var monitor = new DirectoryChangeMonitor(root.Path);
        _directoryChangeMonitor = monitor;
        monitor.BatchReady += (_, _) =>
        {
            // The handler captures this specific monitor, so a batch from a replaced monitor is
            // rejected later by the reference check in ProcessAutomaticRefreshAsync.
            var dispatcher = _automaticRefreshDispatcher;
            if (dispatcher is null || dispatcher.HasShutdownStarted)
                return;
            // Several filesystem events may already have coalesced inside this
            // dispatcher cycle; observe the freshly published batch instead of
            // paying for an ensure/schedule/deduplicate cycle per event.
            dispatcher.BeginInvoke(
                new Action(() => _ = ProcessAutomaticRefreshAsync(monitor)),
                System.Windows.Threading.DispatcherPriority.Background);
        };
        // Start watching this directory before its snapshot scan so changes
        // during the scan remain queued instead of falling into a dead window.
        monitor.SetActive(true);
        // Forces an initial check of the current directory so the new monitor reconciles the tree
        // against disk at least once.
        monitor.RequestCurrentDirectoryCheck();
        // The timer is created once and shared across monitors; its tick reads the current monitor
        // field, retries the watcher every 15 seconds and stops itself as soon as watching
        // succeeds.
        _automaticRefreshFallbackTimer ??= new System.Windows.Threading.DispatcherTimer(
            TimeSpan.FromSeconds(15),
            System.Windows.Threading.DispatcherPriority.Background,
            (_, _) =>
            {
                if (!_automaticRefreshActive || _directoryChangeMonitor is null)
                    return;
                _directoryChangeMonitor.TryStartWatcher();
                _directoryChangeMonitor.RequestCurrentDirectoryCheck();
                if (_directoryChangeMonitor.IsWatching)
                    _automaticRefreshFallbackTimer?.Stop();
            },
            _automaticRefreshDispatcher);
        // Polling is needed only while the watcher is not running.
        if (monitor.IsWatching)
            _automaticRefreshFallbackTimer.Stop();
        else
            _automaticRefreshFallbackTimer.Start();
    }

    /// <summary>
    /// Performs one refresh cycle for a monitor batch; it is re-entered through ResumePending in
    /// the finally block until no batch remains.
    /// </summary>
    private async Task ProcessAutomaticRefreshAsync(DirectoryChangeMonitor monitor)
    {
        if (_automaticRefreshDisposed || _isDisposed || !_automaticRefreshActive ||
            !ReferenceEquals(_directoryChangeMonitor, monitor) || AutomaticRefreshBusy)
            return;
        if (ScanRoot is not { } originalRoot)
            return;
        // TakeBatch removes the batch from the monitor, so each early exit after this point
        // requeues it to avoid losing changes.
        var batch = monitor.TakeBatch();
        if (batch.Entries.Count == 0 && !batch.NeedsCurrentDirectoryCheck)
            return;

        // Snapshots the cleanup set; paths queued during this run stay in the set for the next
        // cycle because only this snapshot is removed later.
        var cleanupChanges = _cleanupChanges.ToArray();
        var cancellation = new CancellationTokenSource();
        _automaticRefreshCancellation = cancellation;
        // The same cancellation source is stored in both fields and passed to the commit checks;
        // the finally block clears each field only if it still holds this source.
        _refreshCancellation = cancellation;
        _automaticRefreshRunning = true;
        OnPropertyChanged(nameof(IsAutomaticallyRefreshing));
        try
        {
            monitor.TryStartWatcher();
            if (!monitor.IsWatching)
                _automaticRefreshFallbackTimer?.Start();

            var service = new DirectoryRefreshService(_scanner);
            var entryChanges = batch.Entries
                .Concat(cleanupChanges.Select(path => new DirectoryEntryChange(path, true)));
            // ConfigureAwait(true) resumes on the dispatcher thread, which the following
            // view-model updates require.
            if (batch.NeedsCurrentDirectoryCheck && GetRefreshTarget() is { } currentDirectory)
                entryChanges = entryChanges.Concat(await service.ReadCurrentDirectoryEntriesAsync(currentDirectory, cancellation.Token).ConfigureAwait(true));
            var result = await service.RefreshEntriesAsync(
                originalRoot, _scanNodeIndex, entryChanges, CreateScanOptions(), cancellation.Token).ConfigureAwait(true);

            // Deactivation or a failed commit check during the background work discards the
            // result, and the batch is retried later against the current tree.
            if (!_automaticRefreshActive || !CanCommitRefresh(originalRoot, cancellation))
            {
                monitor.Requeue(batch);
                return;
            }

            // Set around the apply so notifications raised by it are not treated as new user
            // actions by AutomaticRefresh_OnStateChanged.
            _automaticRefreshApplying = true;
            try
            {
                await ApplyRefreshResultAsync(originalRoot, result, cancellation).ConfigureAwait(true);
            }
            finally
            {
                _automaticRefreshApplying = false;
            }

            if (!CanFinishRefresh(cancellation))
            {
                monitor.Requeue(batch);
                return;
            }

            // If the tree changed and ScanRoot is not the refreshed root, another action replaced
            // the tree during the commit, so the batch is retried against the newer tree.
            if (result.HasChangesFrom(originalRoot) && !ReferenceEquals(ScanRoot, result.Root))
            {
                // AI delete/open can change the selected tree while this refresh
                // is committing. Keep the batch so the refreshed tree is retried.
                monitor.Requeue(batch);
                return;
            }

            _cleanupChanges.ExceptWith(cleanupChanges);
            _automaticRefreshBatchCount++;
            OnPropertyChanged(nameof(AutomaticRefreshBatchCount));
            // The status message appears only when something actually changed and some entries
            // could not be read and kept their old records.
            if (result.HasChangesFrom(originalRoot) && result.PreservedUnreadableCount > 0)
                StatusText = L.T("已自动更新可读取的变更；暂时无法读取的内容仍保留原记录。");
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            monitor.Requeue(batch);
        }
        catch (Exception)
        {
            monitor.RequestCurrentDirectoryCheck();
        }
        finally
        {
            if (ReferenceEquals(_refreshCancellation, cancellation))
                _refreshCancellation = null;
            if (ReferenceEquals(_automaticRefreshCancellation, cancellation))
                _automaticRefreshCancellation = null;
            _automaticRefreshRunning = false;
            cancellation.Dispose();
            OnPropertyChanged(nameof(IsAutomaticallyRefreshing));
            // Resumes only when nothing else is busy; a pending batch then starts the next cycle
            // through BatchReady.
            if (_automaticRefreshActive && !_automaticRefreshDisposed && !AutomaticRefreshBusy)
                monitor.ResumePending();
        }
    }

    /// <summary>
    /// Idempotent; the disposed flag is set first so handlers and in-flight runs stop before the
    /// final cancel.
    /// </summary>
    public void DisposeAutomaticRefresh()
    {
        if (_automaticRefreshDisposed)
            return;
        _automaticRefreshDisposed = true;
        _automaticRefreshActive = false;
        PropertyChanged -= AutomaticRefresh_OnStateChanged;
        _automaticRefreshFallbackTimer?.Stop();
        _automaticRefreshFallbackTimer = null;
        _cleanupChanges.Clear();
        _directoryChangeMonitor?.Dispose();
        _directoryChangeMonitor = null;
        _automaticRefreshCancellation?.Cancel();
    }

    /// <summary>
    /// Any value other than the two conclusion strings normalizes to AllAnalysisConclusions.
    /// Activating the filter forces size sorting, and the sort control is disabled while it is
    /// active.
    /// </summary>
    public string AnalysisConclusionFilterMode
    {
        get => _analysisConclusionFilterMode;
        set
        {
            var normalized = value is "可以考虑删" or "不建议删" ? value : AllAnalysisConclusions;
            if (!SetProperty(ref _analysisConclusionFilterMode, normalized)) return;
            if (IsAnalysisConclusionFilterActive) DisplaySortMode = "大小";
            OnPropertyChanged(nameof(IsAnalysisConclusionFilterActive));
            OnPropertyChanged(nameof(IsDisplaySortEnabled));
            RebuildVisibleVisualExplorerItems(focusSelection: true);
        }
    }

    public bool IsAnalysisConclusionFilterActive => AnalysisConclusionFilterMode != AllAnalysisConclusions;

    public bool IsDisplaySortEnabled => !IsAnalysisConclusionFilterActive;

    public string TotalSizeLabelText => L.T(AnalysisConclusionFilterMode switch
    {
        "可以考虑删" => "当前可删占用",
        "不建议删" => "当前筛选占用",
        _ => "文件占用"
    });

    public string TotalSizeToolTip => L.T(IsAnalysisConclusionFilterActive
        ? "按当前 AI 结论和项目类型筛选合计，父目录与其子项不重复计入。AI 建议仅供参考，此值不等同于实际可释放空间。"
        : "当前目录的磁盘占用。");

    /// <summary>
    /// Sums the sizes of filtered tiles without double counting: duplicate paths are skipped, and
    /// so is any node whose ancestor directory is also selected. Selecting "C:\A" at 10 GB and
    /// "C:\A\B\f" at 1 GB gives 10 GB. Negative sizes count as zero, and an inactive filter stores
    /// a total of zero.
    /// </summary>
    private void RefreshConclusionOccupancy()
    {
        var selected = IsAnalysisConclusionFilterActive
            ? _visibleVisualExplorerItems.Select(item => item.DisplayNode).ToArray()
            : Array.Empty<FileSystemNode>();
        var directories = selected.Where(node => node.IsDirectory)
            .Select(node => node.Path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var node in selected)
        {
            var path = node.Path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!seen.Add(path)) continue;
            var parent = Path.GetDirectoryName(path);
            var hasSelectedAncestor = false;
            // Walks every ancestor up to the drive root and stops at the first selected one;
            // trailing separators are trimmed so "C:\A\" and "C:\A" match.
            while (!string.IsNullOrEmpty(parent) &&
                   !hasSelectedAncestor)
            {
                hasSelectedAncestor = directories.Contains(
                    parent.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                parent = Path.GetDirectoryName(parent);
            }
            if (!hasSelectedAncestor)
                total += Math.Max(0, node.SizeBytes);
        }
        _filteredOccupancyBytes = total;
        OnPropertyChanged(nameof(TotalSizeText));
        OnPropertyChanged(nameof(TotalSizeLabelText));
        OnPropertyChanged(nameof(TotalSizeToolTip));
    }

    /// <summary>
    /// Caches the flat match list by root reference, filter mode and shared-visibility state,
    /// rebuilding only when one of them differs from the cached values.
    /// </summary>
    private IReadOnlyList<VisualExplorerItem> GetConclusionFilterItems(FileSystemNode? root)
    {
        if (root is null)
            return Array.Empty<VisualExplorerItem>();
        if (!ReferenceEquals(_conclusionFilterRoot, root) ||
            _cachedConclusionFilterMode != AnalysisConclusionFilterMode ||
            _cachedConclusionSharedVisible != ShowSharedExperienceAnalysis)
        {
            _conclusionFilterRoot = root;
            _cachedConclusionFilterMode = AnalysisConclusionFilterMode;
            _cachedConclusionSharedVisible = ShowSharedExperienceAnalysis;
            // Fallback-looking analyses never match. The delete conclusion keeps only Delete
            // suggestions; the other conclusion keeps every other suggested action.
            _conclusionFilterItems = _visualExplorerBuilder.BuildFlatMatches(
                root,
                node => VisibleAnalysisFor(node) is { } visible && !visible.LooksLikeFallback() &&
                    (AnalysisConclusionFilterMode == "可以考虑删"
                        ? visible.SuggestedAction == SuggestedAction.Delete
                        : visible.SuggestedAction != SuggestedAction.Delete));
        }
        return _conclusionFilterItems!;
    }
}
