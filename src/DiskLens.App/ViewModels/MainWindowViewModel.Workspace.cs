/*
 * Drives the scan-workspace side of the main window view model: it attaches a workspace, moves a
 * scan through queued, running and finished states, snapshots settings and tears everything down
 * on dispose. The queued flag set by PrepareQueuedScan is cleared again by BeginScheduledScan and
 * by FinishScheduledScan, and each of these batches its change notifications through
 * NotifyQueuedStateChanged. The outcome recorded by RunOwnedScanAsync can be overwritten by
 * FinishScheduledScan, which also decides whether the explorer guide advances or is restored.
 */
using DiskLens.App.Infrastructure;
using DiskLens.App.Localization;
using DiskLens.App.Models;
using DiskLens.App.Services;
using DiskLens.App.Services.SharedKnowledge;
using DiskLens.Core.Ai;
using DiskLens.Core.Models;
using DiskLens.Core.SharedKnowledge;
using DiskLens.Core.Scanning;
using DiskLens.Core.Visualization;
using System.IO;

namespace DiskLens.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Swaps in the workspace, closes the explorer guide for any non-home workspace, then raises
    /// notifications for the properties derived from the workspace and refreshes command state.
    /// </summary>
    internal void AttachWorkspace(
        ScanWorkspaceViewModel workspace,
        bool isHome)
    {
        Workspace = workspace;
        _isHomeWorkspace = isHome;
        if (!isHome)
        {
            IsExplorerGuideOpen = false;
        }

        OnPropertyChanged(nameof(Workspace));
        OnPropertyChanged(nameof(IsHomeWorkspace));
        OnPropertyChanged(nameof(HasScanWorkspace));
        RaiseCommandStateChanged();
    }

    internal void PrepareQueuedScan(string path)
    {
        // Progress is reset before the new path is stored, so the queued view never shows
        // leftovers from an earlier scan; backing fields are set directly and announced together
        // by NotifyQueuedStateChanged.
        ResetScanProgress();
        _rootPath = path;
        _scanCurrentPathText = path;
        _isScanQueued = true;
        StatusText = L.T("扫描任务已排队，最多同时扫描 3 个位置。");
        OnPropertyChanged(nameof(RootPath));
        NotifyQueuedStateChanged();
    }

    /// <summary>
    /// Consumes the pending guide step: returns true only when the guide is open on step 1, and in
    /// that case closes it and resets the step to 0, so an immediate second call returns false.
    /// </summary>
    internal bool TakePendingScanGuide()
    {
        var shouldContinue = IsExplorerGuideOpen && ExplorerGuideStep == 1;
        if (shouldContinue)
        {
            IsExplorerGuideOpen = false;
            SetExplorerGuideStep(0);
        }

        return shouldContinue;
    }

    internal void ContinueScanGuide(bool shouldContinue) => _isAwaitingGuideScan = shouldContinue;

    /// <summary>
    /// Because the method is not async, a canceled token or a missing directory throws to the
    /// caller directly instead of through the returned task, and no state is changed in that case.
    /// </summary>
    internal Task RunOwnedScanAsync(string path, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!Directory.Exists(path))
        {
            throw new DirectoryNotFoundException(L.T("扫描位置已不可用。"));
        }

        // Preset to Completed before the scan runs; FinishScheduledScan can later replace it with
        // the final state.
        LastScanOutcome = ScanTaskState.Completed;
        return RunScanAtPathAsync(path, cancellationToken);
    }

    internal void BeginScheduledScan()
    {
        _isScanQueued = false;
        IsScanning = true;
        NotifyQueuedStateChanged();
    }

    internal void FinishScheduledScan(ScanTaskState state, string? error = null)
    {
        // Only a completed scan fills the progress bar; any other state just stops the
        // indeterminate animation.
        if (state == ScanTaskState.Completed)
        {
            CompleteScanProgress();
        }
        else
        {
            _isScanProgressIndeterminate = false;
        }

        _isScanQueued = false;
        IsScanning = false;
        LastScanOutcome = state;
        // The disposed checks keep status text and guide state untouched once Dispose has run.
        if (!_isDisposed && state == ScanTaskState.Canceled)
        {
            StatusText = L.T("扫描已取消。");
            SetScanTerminalStatus(L.T("扫描已取消"), L.T("本次扫描已取消。可以从新扫描选择其他位置。"));
        }
        else if (!_isDisposed && state == ScanTaskState.Failed && (error is not null || _scanTerminalHeadlineText is null))
        {
            StatusText = L.F($"扫描失败：{error ?? "所选位置无法读取"}");
            SetScanTerminalStatus(L.T("扫描失败"), StatusText);
        }
        // Completed and Partial both count as success for the guide; Canceled and Failed put the
        // guide back.
        if (!_isDisposed && (state == ScanTaskState.Completed || state == ScanTaskState.Partial))
        {
            CompleteGuideScan();
        }
        else if (!_isDisposed && state is ScanTaskState.Canceled or ScanTaskState.Failed)
        {
            RestoreGuideAfterUnsuccessfulScan();
        }

        NotifyQueuedStateChanged();
    }

    /// <summary>
    /// Raises every property whose value depends on the queued, scanning or progress fields, then
    /// command state, so buttons such as cancel follow the same change.
    /// </summary>
    private void NotifyQueuedStateChanged()
    {
        OnPropertyChanged(nameof(IsScanQueued));
        OnPropertyChanged(nameof(IsScanProgressIndeterminate));
        OnPropertyChanged(nameof(HasScanWorkspace));
        OnPropertyChanged(nameof(CurrentLocationText));
        OnPropertyChanged(nameof(ScanCurrentPathText));
        OnPropertyChanged(nameof(ScanStatusHeadlineText));
        OnPropertyChanged(nameof(ScanStatusDetailText));
        OnPropertyChanged(nameof(ShowCancelAction));
        OnPropertyChanged(nameof(VisualExplorerEmptyText));
        OnPropertyChanged(nameof(FooterText));
        RaiseCommandStateChanged();
    }

    /// <summary>
    /// Shows the error in both the picker and the status bar, refreshes the drive list and reopens
    /// the picker so another location can be chosen.
    /// </summary>
    private void ReportUnavailableScanLocation()
    {
        _scanLocationErrorText = L.T("所选位置已不可用，请重新选择位置。");
        OnPropertyChanged(nameof(ScanLocationPickerMessageText));
        StatusText = _scanLocationErrorText;
        RefreshAvailableDrives();
        IsScanLocationPickerOpen = true;
    }

    /// <summary>
    /// Builds the persisted settings from the current property values; arguments are positional, so
    /// their order must match the AppSettings constructor.
    /// </summary>
    internal AppSettings CaptureSettings() =>
        new(
            RootPath,
            AnalysisThresholdMb,
            VisualFolderDisplayThresholdMb,
            SelectedProviderKind,
            AiEndpoint,
            AiModel,
            MaxAiBatchSize,
            IsAiTokenSavingModeEnabled,
            SelectedThemeId,
            HasCompletedExplorerGuide,
            IsReduceMotionEnabled,
            MaxAiAnalysisTokens,
            AiReasoningEffort,
            SelectedAiConnectionId,
            HideAiDisclaimer,
            SelectedLanguage);

    internal void ReportWorkspaceSettingsError(string message) => ReportSettingsSaveError(message);

    /// <summary>
    /// Idempotent: after the first call the flag makes later calls return immediately. Event
    /// handlers are detached first, running work is canceled, then tree references and item
    /// collections are dropped.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        _recycleBinService.StateChanged -= RecycleService_OnStateChanged;
        CancelSharedLookup();
        if (SharedRuntime is not null)
        {
            SharedRuntime.Settings.Changed -= SharedSettings_OnChanged;
            SharedRuntime.Outbox.Changed -= SharedOutbox_OnChanged;
            SharedRuntime.ConnectionChanged -= SharedRuntime_OnConnectionChanged;
        }

        PropertyChanged -= SharedOutbox_OnViewModelChanged;
        ClearSharedMissingState();
        ResetReanalysisSelection();
        DisposeAutomaticRefresh();
        CancelRefresh();
        EndAiProgress();
        // Turned off before the scan token is canceled, so intermediate snapshots are no longer
        // accepted while the scan winds down.
        _acceptIntermediateSnapshots = false;
        _scanCancellationTokenSource?.Cancel();
        _scanCancellationTokenSource = null;

        _analysisCancellationTokenSource?.Cancel();
        _navigationHistory.Clear();
        _scanRoot = null;
        _currentRoot = null;
        _selectedNode = null;
        _selectedAnalysisItem = null;
        _scanNodeIndex = FileSystemNodeIndex.Empty;
        _visibleAnalysisItems = Array.Empty<AnalysisListItem>();
        _visualExplorerItems = Array.Empty<VisualExplorerItem>();
        _visibleVisualExplorerItems = Array.Empty<VisualExplorerItem>();
        _treemapDisplayRoot = null;
        _conclusionFilterRoot = null;
        _conclusionFilterItems = Array.Empty<VisualExplorerItem>();
        _filteredOccupancyBytes = 0;
        _cachedConclusionFilterMode = null;
        _expandedAggregateRoot = null;
        AnalysisItems.Clear();
        _analysisItemIndex.Clear();
        NotifySelectedAiCard();
        IsScanNavigationNoticeOpen = false;
    }

    /// <summary>
    /// Static, so the counter is shared by all instances; it starts from the current UTC tick
    /// count.
    /// </summary>
    private static long _snapshotCounter = DateTimeOffset.UtcNow.UtcTicks;

    /// <summary>
    /// Aggregate nodes are resolved through the aggregate display lookup; every other node is
    /// looked up by path in the current index and yields null when absent.
    /// </summary>
    private FileSystemNode? ResolveLiveChild(FileSystemNode child) => IsAggregateNode(child) ? ResolveAggregateDisplayNode(child) : _scanNodeIndex.FindNode(child.Path);

    private sealed record LocalRemovalResult(FileSystemNode UpdatedRoot, FileSystemNodeIndex NodeIndex);

    /// <summary>
    /// On a successful removal the index is rebuilt from the new root, so callers replace the root
    /// and its index together; a failed removal yields null and leaves the original tree untouched.
    /// </summary>
    private static class FileSystemTreePruner
    {
        /// <summary>
        /// Null when the path is the root or not in the tree.
        /// </summary>
        public static LocalRemovalResult? RemovePath(FileSystemNode root, string path) =>
            FileSystemTreeEditor.TryRemovePath(root, path, out var updatedRoot)
                ? new LocalRemovalResult(updatedRoot, FileSystemNodeIndex.Build(updatedRoot))
                : null;
    }
}
