/*
 * Handles the main window view model's work after a scan: restoring earlier local analysis
 * results, a two-step mode for reanalysing chosen paths without memory, recycling nodes, manual
 * and background re-reading of the displayed directory, and the scan report text. Long work runs
 * on the thread pool or in services and resumes on the UI thread. Before it commits a new
 * snapshot, each stage re-checks that its scan root, cancellation source or revision is still
 * current. Manual refresh and visible-entry verification share _refreshCancellation. Both refuse
 * to start while analysis, a refresh, a verification, an automatic refresh or a recycle is in
 * progress. Selection state is an immutable frozen set that is replaced on every change, and each
 * change bumps ReanalysisSelectionRevision and re-evaluates the dependent commands.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DiskLens.App.Infrastructure;
using DiskLens.App.Localization;
using DiskLens.App.Models;
using DiskLens.App.Services;
using DiskLens.Core.Models;
using DiskLens.Core.Ai;
using DiskLens.Core.Scanning;

namespace DiskLens.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Loads reusable results on the thread pool, keeps those a node still needs, maps them onto
    /// the snapshot off the UI thread, and rebuilds the analysis items only if the snapshot is
    /// actually applied. It does nothing while disposed, without a scan root, or while any scan,
    /// analysis, refresh or selection mode is active.
    /// </summary>
    private async Task RestoreLocalHistoryAfterScanAsync()
    {
        if (_isDisposed || ScanRoot is not FileSystemNode snapshot
            || IsScanning || IsAnalyzing || IsRefreshing || IsReanalysisSelectionMode)
        {
            return;
        }
        // Bumping the revision makes any earlier restore still awaiting its load fail
        // IsStillCurrent, so only the newest restore for this scan can commit.
        var restore = new LocalHistoryRestore
        {
            MainWindow = this,
            revision = Interlocked.Increment(ref _localHistoryRestoreRevision),
            snapshot = snapshot,
            provider = CreateProviderOptions(),
            options = CreateScanOptions() with
            {
                RootPath = snapshot.Path,
                AnalysisMemoryRootPath = snapshot.Path
            }
        };
        // IsStillCurrent is re-checked after every await and passed into ApplySnapshotAsync,
        // because a new scan, a newer restore or entering reanalysis selection can happen while
        // the background work runs.
        try
        {
            IReadOnlyList<AiAnalysisResult> entries = await Task.Run(restore.LoadReusableResultsAsync);
            if (!restore.IsStillCurrent())
                return;
            // Only entries that a node still needs are restored. If none qualify, the structural
            // treemap stays as it is.
            var context = new LocalHistoryApplyContext { Restore = restore, Applicable = [.. entries.Where(restore.NeedsLocalResult)] };
            if (context.Applicable.Length == 0)
                return;
            // ApplySnapshotAsync receives IsStillCurrent as a delegate so it can re-check at its
            // own commit point; RebuildAnalysisItems runs only when it reports success.
            FileSystemNode mappedRoot = await Task.Run(context.ApplyResults);
            if (restore.IsStillCurrent()
                && await ApplySnapshotAsync(mappedRoot, canApplySnapshot: restore.IsStillCurrent))
                RebuildAnalysisItems(mappedRoot);
        }
        catch (Exception)
        {
            // Restoration is an optional improvement to an already-complete local
            // scan. Keep a clean structural treemap rather than interrupting it.
        }
    }

    /// <summary>
    /// Enqueues a purpose reveal only for results from the local database or a cloud provider that
    /// carry a real short purpose, and only where the node's visible analysis is missing, a
    /// fallback or blank. For example, a cloud result for a node whose visible result is a fallback
    /// is queued, while a node that already shows a purpose is skipped.
    /// </summary>
    private void QueueNewAiPurposeReveals(IReadOnlyList<AiAnalysisResult> results)
    {
        foreach (AiAnalysisResult result in results)
        {
            if (result.Origin is not (AiAnalysisResultOrigin.LocalDatabase or AiAnalysisResultOrigin.CloudProvider)
                || result.LooksLikeFallback()
                || string.IsNullOrWhiteSpace(result.ShortPurpose))
            {
                continue;
            }
            AiAnalysisResult? current = VisibleAnalysisFor(_scanNodeIndex.FindNode(result.Path));
            if (current is null || current.LooksLikeFallback() || string.IsNullOrWhiteSpace(current.ShortPurpose))
                TreemapPurposeReveals.Enqueue(result.Path, L.Purpose(result));
        }
        // With viewport motion disabled, all queued reveals are completed at once instead of being
        // left pending.
        if (!IsViewportMotionEnabled)
            TreemapPurposeReveals.CompleteAll();
    }

    public bool IsReanalysisSelectionMode => _isReanalysisSelectionMode;
    public int SelectedReanalysisCount => _reanalysisSelectedPaths.Count;
    public IReadOnlySet<string> ReanalysisSelectedPaths => _reanalysisSelectedPaths;
    /// <summary>
    /// Incremented on every selection notification, giving bindings one integer that changes with
    /// each selection update.
    /// </summary>
    public int ReanalysisSelectionRevision { get; private set; }
    public RelayCommand ToggleReanalysisSelectionCommand { get; private set; } = null!;
    public RelayCommand CancelReanalysisSelectionCommand { get; private set; } = null!;

    private void InitializeReanalysisSelection()
    {
        // The same command serves both phases. Outside selection mode it only needs an idle,
        // loaded scan so it can enter the mode; inside the mode it also needs at least one checked
        // path.
        ReanalyzeWithoutMemoryCommand = new AsyncRelayCommand(ReanalyzeCheckedItemsAsync,
            () => ScanRoot is not null && !IsScanning && !IsAnalyzing && !IsRefreshing && !IsAiSetupOpen
                  && !IsCustomCleanupSelectionMode
                  && (!IsReanalysisSelectionMode || SelectedReanalysisCount > 0));
        // Non-string parameters are ignored, so a binding that passes a node or null has no
        // effect.
        ToggleReanalysisSelectionCommand = new RelayCommand(parameter =>
        {
            if (parameter is string path) ToggleReanalysisSelection(path);
        }, _ => IsReanalysisSelectionMode && !IsScanning && !IsAnalyzing && !IsRefreshing);
        CancelReanalysisSelectionCommand = new RelayCommand(CancelReanalysisSelection,
            () => IsReanalysisSelectionMode && !IsAnalyzing);
    }

    /// <summary>
    /// Returns false once ScanRoot has been replaced since the mode began, so checks made against
    /// an old tree are not shown on a new one.
    /// </summary>
    public bool IsReanalysisSelected(string path)
        => IsReanalysisSelectionMode && ReferenceEquals(_reanalysisSelectionSnapshot, ScanRoot)
           && _reanalysisSelectedPaths.Contains(path);

    /// <summary>
    /// Rejects toggles outside selection mode, while busy, after the scan root changed, for paths
    /// not in the index, and for aggregate nodes.
    /// </summary>
    public void ToggleReanalysisSelection(string path)
    {
        if (!IsReanalysisSelectionMode || IsScanning || IsAnalyzing || IsRefreshing
            || !ReferenceEquals(_reanalysisSelectionSnapshot, ScanRoot)
            || _scanNodeIndex.FindNode(path) is not FileSystemNode node || IsAggregateNode(node))
        {
            return;
        }
        // Copy-on-write: the published frozen set is never mutated. A new ordinal set is built,
        // the path is added or, if Add reports it was present, removed, and the result is
        // refrozen. Paths differing only in case count as separate entries.
        HashSet<string> updated = _reanalysisSelectedPaths.ToHashSet(StringComparer.Ordinal);
        if (!updated.Add(path)) updated.Remove(path);
        _reanalysisSelectedPaths = updated.ToFrozenSet(StringComparer.Ordinal);
        NotifyReanalysisSelection();
    }

    /// <summary>
    /// Runs in two phases. The first call stops the shared experience lookup, pins the current
    /// ScanRoot and enters selection mode. A later call submits the checked paths with memory
    /// bypassed.
    /// </summary>
    private async Task ReanalyzeCheckedItemsAsync()
    {
        if (!IsReanalysisSelectionMode)
        {
            StopSharedExperienceLookup();
            _reanalysisSelectionSnapshot = ScanRoot;
            _isReanalysisSelectionMode = true;
            NotifyReanalysisSelection();
            StatusText = L.T("请勾选要重新分析的文件或文件夹，再点击“重新分析”。将调用已配置的 API，可能产生费用。");
            return;
        }
        // A selection made against an earlier scan root, or an empty selection, is not submitted.
        if (!ReferenceEquals(_reanalysisSelectionSnapshot, ScanRoot) || SelectedReanalysisCount == 0)
            return;
        // Without a configured provider the setup panel opens and _aiSetupForReanalysis is set so
        // the save button text changes. The selection stays intact so the user can submit again
        // after saving.
        if (!IsAiProviderConfigured)
        {
            OpenAiSetup();
            _aiSetupForReanalysis = true;
            OnPropertyChanged(nameof(AiSetupSaveButtonText));
            StatusText = L.T("请先配置分析服务。保存后请再次点击“重新分析”提交已勾选项目，API 调用可能产生费用。");
            return;
        }
        FrozenSet<string> paths = _reanalysisSelectedPaths.ToFrozenSet(StringComparer.Ordinal);
        await AnalyzeWithOptionsAsync(bypassMemory: true, selectedPaths: paths);
    }

    private void CancelReanalysisSelection()
    {
        // Cancelling is refused while analysis runs, so the selection that was submitted stays in
        // place until analysis ends.
        if (IsAnalyzing) return;
        ResetReanalysisSelection();
        StatusText = L.T("已取消勾选，未提交重新分析。");
    }

    private void ResetReanalysisSelection()
    {
        _isReanalysisSelectionMode = false;
        _reanalysisSelectionSnapshot = null;
        _reanalysisSelectedPaths = FrozenSet<string>.Empty;
        NotifyReanalysisSelection();
    }

    /// <summary>
    /// Raises every selection-dependent property and re-evaluates each command whose CanExecute
    /// reads the mode or the count, including AnalyzeCommand.
    /// </summary>
    private void NotifyReanalysisSelection()
    {
        ReanalysisSelectionRevision++;
        OnPropertyChanged(nameof(IsReanalysisSelectionMode));
        OnPropertyChanged(nameof(SelectedReanalysisCount));
        OnPropertyChanged(nameof(ReanalysisSelectedPaths));
        OnPropertyChanged(nameof(ReanalysisSelectionRevision));
        ReanalyzeWithoutMemoryCommand?.RaiseCanExecuteChanged();
        ToggleReanalysisSelectionCommand?.RaiseCanExecuteChanged();
        CancelReanalysisSelectionCommand?.RaiseCanExecuteChanged();
        AnalyzeCommand?.RaiseCanExecuteChanged();
    }

    public int PendingRecycleCount => _pendingRecyclePaths.Count;
    private bool HasPendingRecycles => PendingRecycleCount > 0;

    private void InitializeRecycling()
    {
        // Captures the dispatcher of the calling thread; later state-change events are marshalled
        // back to it.
        _recycleDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        _recycleBinService.StateChanged += RecycleService_OnStateChanged;
    }

    /// <summary>
    /// Runs the update directly when already on the captured dispatcher, and otherwise posts it
    /// asynchronously. Disposal is re-checked inside the posted callback because it can happen
    /// before that callback runs.
    /// </summary>
    private void RecycleService_OnStateChanged(object? sender, EventArgs e)
    {
        System.Windows.Threading.Dispatcher? dispatcher = _recycleDispatcher;
        if (_isDisposed || dispatcher is null || dispatcher.HasShutdownStarted) return;
        if (dispatcher.CheckAccess()) RaiseCommandStateChanged();
        else dispatcher.BeginInvoke(() =>
        {
            if (!_isDisposed) RaiseCommandStateChanged();
        });
    }

    /// <summary>
    /// Makes paths comparable: for example, C:\Temp\ and C:\Temp both become C:\Temp, and a volume
    /// root C:\ becomes C:.
    /// </summary>
    private static string NormalizeRecyclePath(string path)
        => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// Matches a path that equals a pending recycle, lies inside one, or contains one, ignoring
    /// case. With C:\Data\Old pending, C:\Data\Old\a.txt and C:\Data match, but C:\Data\Older does
    /// not, because a separator is appended before the prefix test.
    /// </summary>
    private bool IsPendingRecyclePath(string path)
    {
        string target = NormalizeRecyclePath(path);
        return _pendingRecyclePaths.Any(pending => string.Equals(target, pending, StringComparison.OrdinalIgnoreCase)
            || target.StartsWith(pending + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || pending.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }

    private void NotifyRecycleState()
    {
        OnPropertyChanged(nameof(PendingRecycleCount));
        RaiseCommandStateChanged();
        // Once the last pending recycle finishes, changes the directory monitor held back are
        // resumed.
        if (!HasPendingRecycles)
            _directoryChangeMonitor?.ResumePending();
    }

    /// <summary>
    /// The normalized path is marked pending before the awaited recycle so refresh commands are
    /// blocked at once, and any automatic refresh is cancelled. Several recycles may run at the
    /// same time, and the status shows how many are in progress. The finally block always removes
    /// the path, whether the operation succeeded, was cancelled or failed.
    /// </summary>
    private async Task RecycleAsync(object? parameter)
    {
        FileSystemNode? node = ResolveTargetNode(parameter);
        if (node is null || !CanRecycleNode(node)) return;
        string path = NormalizeRecyclePath(node.Path);
        _pendingRecyclePaths.Add(path);
        _automaticRefreshCancellation?.Cancel();
        NotifyRecycleState();
        try
        {
            StatusText = L.F($"Windows 正在处理文件：{node.Name}（进行中 {PendingRecycleCount} 项）");
            await _recycleBinService.RecycleAsync(node.Path, node.IsDirectory);
            if (_isDisposed) return;
            // After the recycle succeeds, the node is removed from the current view; the returned
            // flag chooses between the two completion messages.
            bool removedFromView = await ApplyLocalRemovalAsync(node);
            if (_isDisposed) return;
            StatusText = removedFromView
                ? L.F($"Windows 文件操作已完成，并已从当前视图移除：{node.Name}")
                : L.F($"Windows 文件操作已完成，但未能在当前视图中定位该节点：{node.Name}");
        }
        catch (OperationCanceledException)
        {
            if (!_isDisposed) StatusText = L.T("文件操作已取消，未完成的内容已保留。");
        }
        catch (Exception ex)
        {
            if (!_isDisposed) StatusText = L.F($"文件操作未完成：{ex.Message}");
        }
        finally
        {
            _pendingRecyclePaths.Remove(path);
            if (!_isDisposed) NotifyRecycleState();
        }
    }
    public AsyncRelayCommand RefreshCurrentDirectoryCommand { get; private set; } = null!;

    public bool IsRefreshing
    {
        get => _isRefreshing;
        private set
        {
            // Dependent commands and properties are raised only when the value actually changes.
            if (SetProperty(ref _isRefreshing, value))
            {
                RaiseCommandStateChanged();
                OnPropertyChanged(nameof(IsFocusModeToggleInteractive));
                OnPropertyChanged(nameof(ShowCancelAction));
            }
        }
    }

    public string? RefreshStatusText { get => _refreshStatusText; private set => SetProperty(ref _refreshStatusText, value); }

    private void InitializeRefreshCommands()
    {
        RefreshCurrentDirectoryCommand = new AsyncRelayCommand(
            RefreshCurrentDirectoryAsync,
            () => ScanRoot is not null && CanNavigateVisualTree && !IsAnalyzing && !IsRefreshing && !_isVerifyingVisibleEntries && !HasPendingRecycles);
        InitializeAutomaticRefresh();
    }

    private void RaiseRefreshCommandStateChanged()
        => RefreshCurrentDirectoryCommand?.RaiseCanExecuteChanged();

    internal void CancelRefresh()
    {
        // Cancels both the source shared by manual refresh and verification and the automatic
        // refresh source.
        _refreshCancellation?.Cancel();
        _automaticRefreshCancellation?.Cancel();
    }

    /// <summary>
    /// Re-reads the current target subtree through DirectoryRefreshService and commits only if this
    /// refresh still owns _refreshCancellation and the scan root is unchanged. The previous scan
    /// result stays in place on cancellation or failure.
    /// </summary>
    public async Task RefreshCurrentDirectoryAsync()
    {
        if (_isDisposed || ScanRoot is not FileSystemNode originalRoot || IsScanning || IsAnalyzing
            || IsRefreshing || _isVerifyingVisibleEntries || _automaticRefreshRunning || HasPendingRecycles)
        {
            return;
        }

        FileSystemNode refreshTarget = GetRefreshTarget();
        if (refreshTarget is null) return;
        CancellationTokenSource cancellation = new();
        _refreshCancellation = cancellation;
        IsRefreshing = true;
        RefreshStatusText = L.T("正在重新读取当前目录及其子目录，耗时取决于目录大小…");
        StatusText = RefreshStatusText;
        var progress = new Progress<ScanProgressSnapshot>(snapshot =>
        {
            // Progress from a refresh that has been superseded or cancelled is dropped so it
            // cannot overwrite newer status text.
            if (_isDisposed || !ReferenceEquals(_refreshCancellation, cancellation) || cancellation.IsCancellationRequested) return;
            RefreshStatusText = L.F($"正在刷新 · 已读取 {snapshot.FilesScanned:N0} 个文件 / {snapshot.DirectoriesScanned:N0} 个目录");
            StatusText = RefreshStatusText;
        });

        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, where view-model
            // properties are set.
            DirectoryRefreshResult result = await new DirectoryRefreshService(_scanner)
                .RefreshAsync(originalRoot, refreshTarget, CreateScanOptions(), progress, cancellation.Token)
                .ConfigureAwait(true);
            if (!CanCommitRefresh(originalRoot, cancellation)) return;

            await ApplyRefreshResultAsync(originalRoot, result, cancellation).ConfigureAwait(true);
            if (!CanFinishRefresh(cancellation)) return;
            RefreshVolumeCapacity(RootPath);

            // A refresh counts as partial when the refreshed scan is partial or unreadable entries
            // were kept from the old tree. Otherwise the message depends on whether anything
            // changed relative to originalRoot.
            bool isPartial = result.RefreshedScan?.IsPartial == true || result.PreservedUnreadableCount > 0;
            RefreshStatusText = isPartial
                ? L.F($"部分刷新完成：部分内容因访问权限或扫描策略未能重新读取，已保留 {result.PreservedUnreadableCount:N0} 项旧记录。可检查权限后再次刷新。")
                : result.HasChangesFrom(originalRoot)
                    ? L.T("刷新完成，文件块、容量和分析列表已同步更新。")
                    : L.T("刷新完成，当前目录没有变化。");
            StatusText = RefreshStatusText;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            if (!_isDisposed)
                StatusText = RefreshStatusText = L.T("已取消刷新，原扫描结果已保留。");
        }
        catch (Exception ex)
        {
            if (!_isDisposed)
                StatusText = RefreshStatusText = L.F($"刷新未完成，原扫描结果已保留：{ex.Message}");
        }
        finally
        {
            // IsRefreshing is cleared only by the refresh that still owns the shared source; the
            // source itself is always disposed here.
            if (ReferenceEquals(_refreshCancellation, cancellation))
            {
                _refreshCancellation = null;
                IsRefreshing = false;
            }
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Asks the service which visible paths have disappeared, then applies the result only when
    /// something changed. Runs at most once per three seconds for the same displayed path: a repeat
    /// call for that path one second later returns immediately, while a different path runs at
    /// once.
    /// </summary>
    public async Task VerifyVisibleEntriesAsync()
    {
        if (_isDisposed || ScanRoot is not FileSystemNode originalRoot || !CanNavigateVisualTree
            || IsAnalyzing || IsRefreshing || _isVerifyingVisibleEntries || _automaticRefreshRunning || HasPendingRecycles)
        {
            return;
        }

        string? displayPath = CurrentRoot?.Path;
        if (_lastVerifiedDisplayPath == displayPath && DateTimeOffset.UtcNow - _lastVisibleVerification < TimeSpan.FromSeconds(3)) return;
        _lastVerifiedDisplayPath = displayPath;
        _lastVisibleVerification = DateTimeOffset.UtcNow;

        FileSystemNode? refreshTarget = GetRefreshTarget();
        // The probe list holds the refresh target first, if it differs from the scan root,
        // followed by the non-aggregate children of the treemap display root. Only the first 50
        // are checked.
        string[] paths = [
            .. (refreshTarget is not null && refreshTarget.Path != originalRoot.Path
                ? [refreshTarget.Path]
                : Array.Empty<string>()),
            .. (TreemapDisplayRoot?.Children ?? Array.Empty<FileSystemNode>())
                .Where(node => !IsAggregateNode(node)).Select(node => node.Path)
        ];
        if (paths.Take(50).ToArray() is not { Length: > 0 } probePaths) return;

        CancellationTokenSource cancellation = new();
        _refreshCancellation = cancellation;
        _isVerifyingVisibleEntries = true;
        RaiseRefreshCommandStateChanged();
        try
        {
            DirectoryRefreshResult result = await new DirectoryRefreshService(_scanner)
                .VerifyMissingAsync(originalRoot, probePaths, cancellation.Token)
                .ConfigureAwait(true);
            if (!CanCommitRefresh(originalRoot, cancellation) || IsAnalyzing || !CanNavigateVisualTree) return;
            if (!result.HasChangesFrom(originalRoot)) return;
            await ApplyRefreshResultAsync(originalRoot, result, cancellation).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Background verification can be replaced by a newer intent without
            // interrupting the user's displayed estimate.
        }
        catch (Exception)
        {
            // Verification is opportunistic. A transient access issue should not
            // interrupt analysis.
        }
        finally
        {
            // Unlike manual refresh, the verifying flag is always cleared and the monitor's
            // pending changes are always resumed.
            if (ReferenceEquals(_refreshCancellation, cancellation)) _refreshCancellation = null;
            _isVerifyingVisibleEntries = false;
            RaiseRefreshCommandStateChanged();
            _directoryChangeMonitor?.ResumePending();
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Display paths for aggregate blocks contain the ::aggregate:: marker, and the text before it
    /// names the real directory. D:\Media followed by the marker becomes D:\Media, and a prefix of
    /// D: becomes D:\. An unknown path falls back to ScanRoot.
    /// </summary>
    private FileSystemNode GetRefreshTarget()
    {
        string? target = CurrentRoot?.Path;
        if (target is null) return ScanRoot!;

        int marker = target.IndexOf("::aggregate::", StringComparison.Ordinal);
        if (marker >= 0)
        {
            target = target[..marker];
            if (target.Length == 2 && target[1] == ':') target += Path.DirectorySeparatorChar;
        }

        return _scanNodeIndex.FindNode(target) ?? ScanRoot!;
    }

    /// <summary>
    /// Committing also needs the same ScanRoot instance that the refresh started from, and no scan,
    /// analysis or pending recycle.
    /// </summary>
    private bool CanCommitRefresh(FileSystemNode originalRoot, CancellationTokenSource cancellation)
        => CanFinishRefresh(cancellation) && ReferenceEquals(ScanRoot, originalRoot)
           && !IsScanning && !IsAnalyzing && !HasPendingRecycles;

    /// <summary>
    /// The refresh must not be disposed or cancelled and must still own _refreshCancellation.
    /// </summary>
    private bool CanFinishRefresh(CancellationTokenSource cancellation)
        => !_isDisposed && !cancellation.IsCancellationRequested && ReferenceEquals(_refreshCancellation, cancellation);

    /// <summary>
    /// Builds the new index and counts estimated files on the thread pool, then re-checks ownership
    /// before changing any state.
    /// </summary>
    private async Task ApplyRefreshResultAsync(
        FileSystemNode originalRoot,
        DirectoryRefreshResult result,
        CancellationTokenSource cancellation)
    {
        if (!result.HasChangesFrom(originalRoot)) return;
        (FileSystemNodeIndex Index, int CurrentEstimatedStorageItemCount) refreshedIndex = await Task.Run(()
            => (FileSystemNodeIndex.Build(result.Root),
                result.Root.EnumerateFiles().Count(node => node.StorageInfo?.IsEstimated == true)),
            cancellation.Token).ConfigureAwait(true);
        if (!CanCommitRefresh(originalRoot, cancellation)) return;

        string? currentPath = CurrentRoot?.Path;
        string? selectedPath = SelectedNode?.Path;
        // If the real directory behind an aggregate view no longer exists, navigation falls back
        // to that directory's path so the loop below can climb from it.
        if (currentPath?.Contains("::aggregate::", StringComparison.Ordinal) is true)
        {
            string rootPath = currentPath[..currentPath.IndexOf("::aggregate::", StringComparison.Ordinal)];
            if (rootPath.Length == 2 && rootPath[1] == ':') rootPath += Path.DirectorySeparatorChar;
            if (refreshedIndex.Index.FindNode(rootPath) is null) currentPath = rootPath;
        }
        // Climbs parents through the old index, because the new one no longer knows deleted paths.
        // Viewing C:\a\b\c after b was deleted, c and then C:\a\b are missing, so C:\a is kept. An
        // aggregate path that is still valid skips the loop, and if every level is missing the
        // root path is used.
        while (currentPath is not null && !currentPath.Contains("::aggregate::", StringComparison.Ordinal)
               && refreshedIndex.Index.FindNode(currentPath) is null)
        {
            currentPath = _scanNodeIndex.FindParentPath(currentPath);
        }
        // The counters are reset from the refreshed root, and the footer and scan-count properties
        // are raised afterwards because they are derived from these fields.
        _filesScanned = result.Root.DescendantFileCount;
        _directoriesScanned = result.Root.DescendantDirectoryCount;
        _bytesDiscovered = result.Root.SizeBytes;
        _estimatedStorageItemCount = refreshedIndex.CurrentEstimatedStorageItemCount;
        ClearAnalysisFeedback();
        ApplySnapshot(result.Root, refreshedIndex.Index, currentPath ?? result.Root.Path, selectedPath);
        RebuildAnalysisItems(result.Root);
        RefreshVolumeCapacity(RootPath);
        foreach (string propertyName in new[]
        {
            nameof(FooterText),
            nameof(ScanFilesCountText),
            nameof(ScanDirectoriesCountText),
            nameof(ScanDiscoveredSizeText),
            nameof(ScanStatusDetailText)
        })
        {
            OnPropertyChanged(propertyName);
        }
    }

    public RelayCommand OpenScanReportCommand { get; private set; } = null!;
    public RelayCommand CloseScanReportCommand { get; private set; } = null!;
    public bool HasScanReport => _scanReport is not null;
    public string ScanReportPathText => _scanReport?.Root.Path ?? string.Empty;
    public string ScanReportRecognizedText => FormatBytes(_scanReport?.BytesDiscovered ?? 0);
    public string ScanReportVolumeUsedText
        => _scanReportVolumeUsedBytes is { } used
            ? FormatBytes(used)
            : L.T("暂无法读取");
    public bool IsWholeVolumeScanReport
        => _scanReport is not null && IsVolumeRoot(_scanReport.Root.Path);
    public bool IsDirectoryScanReport => HasScanReport && !IsWholeVolumeScanReport;
    public string ScanReportUnattributedText
    {
        get
        {
            // The unattributed value is used minus discovered minus reserved. With 100 GB used, 80
            // GB discovered and 7 GB reserved, it shows 13 GB. With 25 GB reserved, the 20 GB
            // difference is below that, so the text reads as undetermined, as it also does when
            // usage is unknown or below the discovered total.
            if (_scanReportVolumeUsedBytes is not { } used
                || _scanReport is not { } report
                || used < report.BytesDiscovered
                || used - report.BytesDiscovered < ScanReportKnownReservedBytes)
            {
                return L.T("暂无法确定");
            }
            return FormatBytes(used - report.BytesDiscovered - ScanReportKnownReservedBytes);
        }
    }
    private long ScanReportKnownReservedBytes
        => Math.Max(0, _scanReportVolumeSpaceInfo?.ReservedBytes ?? 0);
    public string ScanReportSystemReservedText
        => _scanReportVolumeSpaceInfo?.ReservedBytes is { } reserved
            ? FormatBytes(reserved)
            : L.T("系统未提供明细");
    /// <summary>
    /// Has three cases: a reserve with a storage-reserve part, a reserve without one, and no
    /// reserve figure, in which case the difference still includes the reserve.
    /// </summary>
    public string ScanReportReserveDetailText
        => _scanReportVolumeSpaceInfo?.ReservedBytes is not null
            ? _scanReportVolumeSpaceInfo.StorageReserveBytes is { } storageReserve
                ? L.F($"其中存储保留 {FormatBytes(storageReserve)}；预留已包含在 Windows 已用空间中，没有对应可删除的普通文件。")
                : L.T("预留已包含在 Windows 已用空间中，没有对应可删除的普通文件。")
            : L.T("无法拆分系统预留占用，当前差额仍包含此部分。");
    /// <summary>
    /// Shows the issue count only when at least one path failed to read.
    /// </summary>
    public string ScanReportIssueSummaryText
        => _scanReport is { ScanIssueCount: > 0 } report
            ? L.F($"{report.ScanIssueCount} 处路径遇到读取问题")
            : L.T("未记录读取错误");
}
