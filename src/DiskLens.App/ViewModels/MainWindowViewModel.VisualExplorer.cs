/*
 * Turns the scanned filesystem tree and AI results into the lists and treemap the main window
 * binds to, and keeps the explorer's drill-down state consistent as scans, filters and navigation
 * change. The full item tree is built from the scan root with the current expanded path, then
 * projected through sort and filter into the visible list, and that projection is grafted onto the
 * current navigation root to form the treemap. The expanded path, the remembered aggregate node
 * and the navigation history together decide which node counts as the navigation root; aggregate
 * display nodes carry a '::aggregate::' path segment and are resolved back to scan nodes.
 * Alongside this sit the explorer guide's step state, scan and provider option construction,
 * settings persistence with error reporting marshalled to the UI dispatcher, and command
 * can-execute refreshes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DiskLens.Core.Ai;
using DiskLens.Core.Models;
using DiskLens.Core.Scanning.Filesystem;
using DiskLens.Core.Visualization;
using DiskLens.App.Infrastructure;
using DiskLens.App.Localization;
using DiskLens.App.Models;
using DiskLens.App.Services;

namespace DiskLens.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Fills AnalysisItems with one entry per distinct result path, where the first result wins on
    /// duplicates, and drops results whose path is not in the current scan index. Items are ordered
    /// largest first; equal sizes fall back to a case-insensitive name order, then a case-sensitive
    /// name order, then the ordinal path. For example, two 5 GB folders named "cache" and "Cache"
    /// tie ignoring case, and the ordinal comparison then puts "Cache" first.
    /// </summary>
    private void RebuildAnalysisItems(IReadOnlyList<AiAnalysisResult> results)
    {
        AnalysisItems.Clear();

        foreach (var item in results
            .GroupBy(result => result.Path, StringComparer.Ordinal)
            .Select(group => group.First())
            .Select(result => new { Result = result, Node = _scanNodeIndex.FindNode(result.Path) })
            .Where(item => item.Node is not null)
            .OrderByDescending(item => item.Node!.SizeBytes)
            .ThenBy(item => item.Node!.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Node!.Name, StringComparer.Ordinal)
            .ThenBy(item => item.Node!.Path, StringComparer.Ordinal))
        {
            var node = item.Node!;
            AnalysisItems.Add(new AnalysisListItem(
                node.Path,
                node.Name,
                FormatBytes(node.SizeBytes),
                item.Result.RiskLevel,
                item.Result.SuggestedAction,
                L.Reason(item.Result),
                node));
        }

        // The selection index and the visible subset both derive from AnalysisItems, so they are
        // rebuilt only after the list is complete. The visible list is an array field, so its
        // change has to be raised by hand.
        RebuildAnalysisSelectionIndex();
        RefreshVisibleAnalysisItems();
        OnPropertyChanged(nameof(VisibleAnalysisItems));
        OnPropertyChanged(nameof(HasVisibleAnalysisItems));
        OnPropertyChanged(nameof(AiResultsEmptyText));
    }

    /// <summary>
    /// Rebuilds the full explorer item tree from ScanRoot with the current expanded path, or
    /// empties it when there is no scan. The trailing notifications are raised after the visible
    /// list is rebuilt, because the expanded path may have been cleared in this method.
    /// </summary>
    private void RebuildVisualExplorerItems()
    {
        if (ScanRoot is null)
        {
            _visualExplorerItems = [];
        }
        else
        {
            var items = _visualExplorerBuilder.Build(ScanRoot, new VisualExplorerOptions(0, _expandedVisualPath, 50, 1));
            // A non-blank expanded path is discarded only when nothing can still resolve it: not
            // the scan index, not the remembered aggregate root, and not any item in the freshly
            // built tree. The tree is then built again without an expanded path, so the view falls
            // back to the top level instead of pointing at a path that no longer exists in the
            // scan.
            if (!string.IsNullOrWhiteSpace(_expandedVisualPath) &&
                _scanNodeIndex.FindNode(_expandedVisualPath) is null &&
                !string.Equals(_expandedAggregateRoot?.Path, _expandedVisualPath, StringComparison.Ordinal) &&
                !ContainsVisualItemPath(items, _expandedVisualPath))
            {
                _expandedVisualPath = null;
                items = _visualExplorerBuilder.Build(ScanRoot, new VisualExplorerOptions(0, null, 50, 1));
            }

            _visualExplorerItems = items;
        }

        OnPropertyChanged(nameof(VisualExplorerItems));
        OnPropertyChanged(nameof(HasVisualExplorerItems));
        RebuildVisibleVisualExplorerItems();
        OnPropertyChanged(nameof(CanZoomOut));
        OnPropertyChanged(nameof(IsOverviewMode));
        OnPropertyChanged(nameof(TreemapMaxDepth));
        OnPropertyChanged(nameof(CurrentLocationText));
    }

    /// <summary>
    /// Projects the full item tree through the current sort and filter into the visible list. When
    /// updateTreemapRoot is false, only the list changes: the treemap root and conclusion occupancy
    /// are neither rebuilt nor notified.
    /// </summary>
    private void RebuildVisibleVisualExplorerItems(bool updateTreemapRoot = true, bool focusSelection = false, bool preferExistingFile = false)
    {
        var sourceItems = _visualExplorerItems;
        // While the conclusion filter is active, the source items come from the navigation root's
        // filter items. Otherwise the cached filter root and items are reset so they are not left
        // over for a later activation.
        if (IsAnalysisConclusionFilterActive)
        {
            sourceItems = GetConclusionFilterItems(GetTreemapNavigationRoot());
        }
        else
        {
            _conclusionFilterRoot = null;
            _conclusionFilterItems = [];
        }

        // The conclusion filter pins the sort to the size mode no matter what DisplaySortMode
        // holds.
        var projectedItems = VisualExplorerPresentation.Apply(
            sourceItems,
            IsAnalysisConclusionFilterActive ? "大小" : DisplaySortMode,
            DisplayFilterMode,
            SelectedNode?.Path);
        _visibleVisualExplorerItems = projectedItems;
        if (updateTreemapRoot)
        {
            _treemapDisplayRoot = BuildTreemapDisplayRoot(projectedItems);
            RefreshConclusionOccupancy();
        }

        OnPropertyChanged(nameof(VisibleVisualExplorerItems));
        OnPropertyChanged(nameof(HasVisibleVisualExplorerItems));
        OnPropertyChanged(nameof(VisualExplorerEmptyText));
        if (updateTreemapRoot)
        {
            OnPropertyChanged(nameof(TreemapDisplayRoot));
        }

        // After a filter change, a selected tile that is no longer shown moves to the first visible
        // tile, or to the view itself when nothing is left.
        if ((focusSelection || preferExistingFile) && SelectedNode is { } selected &&
            ContainsVisualItemPath(_visualExplorerItems, selected.Path) &&
            !ContainsVisualItemPath(projectedItems, selected.Path))
        {
            SelectedNode = projectedItems.FirstOrDefault()?.DisplayNode ?? GetTreemapNavigationRoot();
        }
    }

    /// <summary>
    /// Builds the treemap tree as a copy of the navigation root whose children are the projected
    /// items, converted recursively. Returns null when no navigation root exists, which is the case
    /// when there is no scan.
    /// </summary>
    private FileSystemNode? BuildTreemapDisplayRoot(IReadOnlyList<VisualExplorerItem> projectedItems)
    {
        var currentRoot = GetTreemapNavigationRoot();
        if (currentRoot is null)
        {
            return null;
        }

        var isExpanded = !string.IsNullOrWhiteSpace(_expandedVisualPath);
        var treemapItems = projectedItems;
        // When drilled in, the projected list comes from ScanRoot with the path expanded, so the
        // treemap instead rebuilds items directly under the navigation root with no expansion. The
        // conclusion filter list is already rooted at the navigation root, so it is used as is.
        if (isExpanded && !IsAnalysisConclusionFilterActive)
        {
            treemapItems = VisualExplorerPresentation.Apply(
                _visualExplorerBuilder.Build(currentRoot, new VisualExplorerOptions(0, null, 50, 1)),
                DisplaySortMode,
                DisplayFilterMode,
                SelectedNode?.Path);
        }

        // The with expression copies the root record and swaps in the treemap children; the
        // original node's Children are not reassigned.
        return currentRoot with
        {
            Children = treemapItems.Select(ToTreemapNode).ToArray()
        };
    }

    /// <summary>
    /// Resolves the node the explorer is currently inside. With no expanded path this is ScanRoot.
    /// Otherwise a remembered aggregate root with the same path wins, then the scan index, then a
    /// display node found in the built item tree. ScanRoot is the last fallback, so a root comes
    /// back whenever a scan exists.
    /// </summary>
    private FileSystemNode? GetTreemapNavigationRoot()
    {
        if (string.IsNullOrWhiteSpace(_expandedVisualPath))
        {
            return ScanRoot;
        }

        if (_expandedAggregateRoot is not null &&
            string.Equals(_expandedAggregateRoot.Path, _expandedVisualPath, StringComparison.Ordinal))
        {
            return _expandedAggregateRoot;
        }

        return _scanNodeIndex.FindNode(_expandedVisualPath)
            ?? FindVisualDisplayNode(_visualExplorerItems, _expandedVisualPath)
            ?? ScanRoot;
    }

    /// <summary>
    /// Converts an explorer item to a treemap node recursively. Overflow display nodes keep their
    /// own children rather than taking the item's children.
    /// </summary>
    private static FileSystemNode ToTreemapNode(VisualExplorerItem item) =>
        item.DisplayNode with
        {
            Children = DisplayNodeMetadata.IsOverflow(item.DisplayNode)
                ? item.DisplayNode.Children
                : item.Children.Select(ToTreemapNode).ToArray()
        };

    /// <summary>
    /// Depth-first, pre-order search by ordinal path equality that returns the first match, or
    /// null.
    /// </summary>
    private static FileSystemNode? FindVisualDisplayNode(
        IEnumerable<VisualExplorerItem> items,
        string path)
    {
        foreach (var item in items)
        {
            if (string.Equals(item.DisplayNode.Path, path, StringComparison.Ordinal))
            {
                return item.DisplayNode;
            }

            var child = FindVisualDisplayNode(item.Children, path);
            if (child is not null)
            {
                return child;
            }
        }

        return null;
    }

    /// <summary>
    /// Caches the volume info together with its used and capacity bytes. When the read returns
    /// null, both byte fields become null, and the dependent texts are raised either way.
    /// </summary>
    private void RefreshVolumeCapacity(string? path)
    {
        var volume = VolumeSpaceReader.Read(path);
        _volumeSpaceInfo = volume;
        _volumeUsedBytes = volume?.UsedBytes;
        _volumeCapacityBytes = volume?.CapacityBytes;
        OnPropertyChanged(nameof(VolumeUsedText));
        OnPropertyChanged(nameof(VolumeCapacityText));
        OnPropertyChanged(nameof(VolumeUsagePercent));
        OnPropertyChanged(nameof(VolumeUsageValue));
        OnPropertyChanged(nameof(VolumeStorageSummaryText));
    }

    /// <summary>
    /// Drills into a directory or aggregate tile. Files, null, and nodes that cannot be resolved to
    /// a scan node are ignored. Clicking the tile that is already expanded only selects it.
    /// Otherwise the current root is pushed onto history before the root, expanded path and
    /// selection move to the target, and the item tree is rebuilt.
    /// </summary>
    private void ToggleVisualItem(FileSystemNode? node)
    {
        if (node is null || (!node.IsDirectory && !IsAggregateNode(node)))
        {
            return;
        }

        var targetNode = ResolveDisplayNodeToScanNode(node);
        if (targetNode is null)
        {
            return;
        }

        if (PathsMatch(_expandedVisualPath, node.Path))
        {
            SelectedNode = targetNode;
            return;
        }

        PushNavigationHistory(CurrentRoot);
        // The resolved aggregate is remembered so GetTreemapNavigationRoot can return it for this
        // expanded path; entering an ordinary folder clears it.
        _expandedAggregateRoot = IsAggregateNode(node) ? targetNode : null;
        _expandedVisualPath = node.Path;
        CurrentRoot = targetNode;
        SelectedNode = targetNode;
        RebuildVisualExplorerItems();
        StatusText = L.F($"已进入：{targetNode.Name}");
    }

    /// <summary>
    /// Finds the path to collapse to from an expanded path. It tries the aggregate's parent first,
    /// then the indexed parent, then the textual directory name. Blank input, no scan, or a parent
    /// equal to the scan root all yield null rather than a path.
    /// </summary>
    private string? GetCollapseTargetPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || ScanRoot is null)
        {
            return null;
        }

        var parentPath = TryGetAggregateParentPath(path)
            ?? _scanNodeIndex.FindParentPath(path)
            ?? Path.GetDirectoryName(path);
        if (string.IsNullOrWhiteSpace(parentPath) ||
            string.Equals(parentPath, ScanRoot.Path, StringComparison.Ordinal))
        {
            return null;
        }

        return parentPath;
    }

    /// <summary>
    /// Keeps a path only if it still has aggregate form or is an indexed node in the current scan.
    /// Anything else, including blank input or no scan, becomes null.
    /// </summary>
    private string? NormalizeExpandedVisualPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || ScanRoot is null)
        {
            return null;
        }

        if (TryGetAggregateParentPath(path) is not null || _scanNodeIndex.FindNode(path) is not null)
        {
            return path;
        }

        return null;
    }

    /// <summary>
    /// The threshold is floored at 1 MB before being converted to bytes, so 0 or a negative value
    /// becomes 1048576 and 200 becomes 209715200; the 1024L literals keep the multiplication in
    /// long. The batch size is clamped to 1..40, so 0 becomes 1 and 100 becomes 40.
    /// </summary>
    private ScanSessionOptions CreateScanOptions() => new(
        RootPath,
        Math.Max(1, AnalysisThresholdMb) * 1024L * 1024L,
        ExcludeSystemProtected: true,
        FollowReparsePoints: false,
        IncludeIntermediateTreeSnapshots: true,
        UseTokenSavingMode: IsAiTokenSavingModeEnabled,
        MaxAiChunkTokens: 2400,
        MaxAiBatchSize: Math.Clamp(MaxAiBatchSize, 1, 40),
        ProgressReportInterval: 96,
        TreeSnapshotIntervalMilliseconds: 250,
        MaxAiAnalysisTokens: MaxAiAnalysisTokens,
        AnalysisSnapshotGeneration: _snapshotGeneration);

    /// <summary>
    /// Shows a partial tree while a scan runs. A snapshot is dropped unless it has a root,
    /// intermediate snapshots are accepted, a scan is running, and the token source is both
    /// uncancelled and still the current scan's. This stops a late snapshot from a cancelled or
    /// replaced scan from overwriting newer state.
    /// </summary>
    private void ApplyIntermediateSnapshot(ScanProgressSnapshot snapshot, CancellationTokenSource scanCancellationTokenSource)
    {
        if (snapshot.Root is null ||
            !_acceptIntermediateSnapshots ||
            !IsScanning ||
            scanCancellationTokenSource.IsCancellationRequested ||
            !ReferenceEquals(_scanCancellationTokenSource, scanCancellationTokenSource))
        {
            return;
        }

        var root = snapshot.Root;
        // A root-only index built from the snapshot is passed instead of a full one, and the root
        // path fills both path arguments.
        ApplySnapshot(
            root,
            FileSystemNodeIndex.CreateRootOnly(root),
            root.Path,
            root.Path);
        StatusText = L.F($"扫描中：已发现 {FormatBytes(snapshot.BytesDiscovered)}，正在整理可视化块");
        OnPropertyChanged(nameof(FooterText));
        OnPropertyChanged(nameof(ScanStatusHeadlineText));
        OnPropertyChanged(nameof(ScanStatusDetailText));
    }

    /// <summary>
    /// Negative sizes are clamped to 0 for display; the discovered-bytes counter below is treated
    /// the same way.
    /// </summary>
    private long GetDisplaySizeBytes(FileSystemNode node) =>
        Math.Max(0, node.SizeBytes);

    private long GetDisplayedDiscoveredBytes() => Math.Max(0, _bytesDiscovered);

    /// <summary>
    /// A blank API key or reasoning effort becomes null, so values that are only whitespace are
    /// passed as unset.
    /// </summary>
    private AiProviderOptions CreateProviderOptions() => new(
        SelectedProviderKind,
        AiEndpoint,
        AiModel,
        string.IsNullOrWhiteSpace(ApiKey) ? null : ApiKey,
        0.1,
        string.IsNullOrWhiteSpace(AiReasoningEffort) ? null : AiReasoningEffort);

    /// <summary>
    /// True only when a root is shown and its path ordinally equals the last analyzed root; an
    /// empty last path never matches.
    /// </summary>
    private bool CurrentRootMatchesLastAnalyzedPath() =>
        CurrentRoot is not null &&
        !string.IsNullOrWhiteSpace(_lastAnalyzedRootPath) &&
        string.Equals(CurrentRoot.Path, _lastAnalyzedRootPath, StringComparison.Ordinal);

    private void SetAnalysisFeedback(string analyzedRootPath, string summary)
    {
        _lastAnalyzedRootPath = analyzedRootPath;
        _lastAnalysisSummaryText = summary;
        OnPropertyChanged(nameof(AiResultsEmptyText));
        OnPropertyChanged(nameof(ScanStatusDetailText));
    }

    /// <summary>
    /// Resets all analysis feedback state, including the rendered feedback cache, then notifies the
    /// two texts that depend on it.
    /// </summary>
    private void ClearAnalysisFeedback()
    {
        _formatAnalysisFeedback = null;
        _lastRenderedAnalysisFeedback = "";
        _lastAnalyzedRootPath = string.Empty;
        _lastAnalysisSummaryText = string.Empty;
        OnPropertyChanged(nameof(AiResultsEmptyText));
        OnPropertyChanged(nameof(ScanStatusDetailText));
    }

    /// <summary>
    /// Closes the guide and the picker and consumes the "don't show" checkbox, resetting it for
    /// next time. Settings are saved only when the completed flag actually changes. For example,
    /// closing with the box unchecked on a guide that was never completed compares false with false
    /// and saves nothing.
    /// </summary>
    private void DismissExplorerGuide()
    {
        _isAwaitingGuideScan = false;
        IsScanLocationPickerOpen = false;
        IsExplorerGuideOpen = false;
        var hideGuide = IsDontShowExplorerGuideChecked;
        IsDontShowExplorerGuideChecked = false;
        if (_hasCompletedExplorerGuide == hideGuide)
        {
            return;
        }

        _hasCompletedExplorerGuide = hideGuide;
        OnPropertyChanged(nameof(HasCompletedExplorerGuide));
        SaveSettingsDeferred();
    }

    /// <summary>
    /// Reopens the guide: the completed flag is cleared and saved, overlapping panels close, and
    /// the guide starts at step 0 when there is no scan. When a scan already exists it starts at
    /// step 2, skipping the location step.
    /// </summary>
    private void ResetExplorerGuide()
    {
        _hasCompletedExplorerGuide = false;
        IsDontShowExplorerGuideChecked = false;
        OnPropertyChanged(nameof(HasCompletedExplorerGuide));
        SaveSettingsDeferred();
        IsSettingsOpen = false;
        IsHelpOpen = false;
        _isAwaitingGuideScan = false;
        SetExplorerGuideStep(ScanRoot is null ? 0 : 2);
        IsExplorerGuideOpen = true;
    }

    /// <summary>
    /// Closing the picker while the guide is on step 1 steps it back to 0, so the guide is not left
    /// on the picking step with no picker open.
    /// </summary>
    private void CloseScanLocationPicker()
    {
        IsScanLocationPickerOpen = false;
        if (IsExplorerGuideOpen && ExplorerGuideStep == 1)
        {
            SetExplorerGuideStep(0);
        }
    }

    /// <summary>
    /// Acts only when the scan was started from the guide. In focus mode the guide is dismissed
    /// outright; otherwise it advances to step 2.
    /// </summary>
    private void CompleteGuideScan()
    {
        if (!_isAwaitingGuideScan)
        {
            return;
        }

        _isAwaitingGuideScan = false;
        if (IsFocusMode)
        {
            DismissExplorerGuide();
            return;
        }

        SetExplorerGuideStep(2);
        IsExplorerGuideOpen = true;
    }

    /// <summary>
    /// Counterpart for an unsuccessful scan started from the guide: focus mode is turned off and
    /// the guide returns to step 0.
    /// </summary>
    private void RestoreGuideAfterUnsuccessfulScan()
    {
        if (!_isAwaitingGuideScan)
        {
            return;
        }

        _isAwaitingGuideScan = false;
        IsFocusMode = false;
        SetExplorerGuideStep(0);
        IsExplorerGuideOpen = true;
    }

    /// <summary>
    /// Skips notifications when both texts are unchanged by ordinal comparison, which includes both
    /// being null.
    /// </summary>
    private void SetScanTerminalStatus(string? headline, string? detail)
    {
        if (string.Equals(_scanTerminalHeadlineText, headline, StringComparison.Ordinal) &&
            string.Equals(_scanTerminalDetailText, detail, StringComparison.Ordinal))
        {
            return;
        }

        _scanTerminalHeadlineText = headline;
        _scanTerminalDetailText = detail;
        OnPropertyChanged(nameof(FooterText));
        OnPropertyChanged(nameof(ScanStatusHeadlineText));
        OnPropertyChanged(nameof(ScanStatusDetailText));
    }

    /// <summary>
    /// Clamps the step to 0..2, so 5 becomes 2 and -1 becomes 0, and raises the dependent
    /// properties only on a real change.
    /// </summary>
    private void SetExplorerGuideStep(int step)
    {
        var normalized = Math.Clamp(step, 0, 2);
        if (_explorerGuideStep == normalized)
        {
            return;
        }

        _explorerGuideStep = normalized;
        OnPropertyChanged(nameof(ExplorerGuideStep));
        OnPropertyChanged(nameof(ExplorerGuideStepText));
        OnPropertyChanged(nameof(ExplorerGuideTitleText));
        OnPropertyChanged(nameof(ExplorerGuideBodyText));
        OnPropertyChanged(nameof(IsFocusModeToggleVisible));
        OnPropertyChanged(nameof(IsFocusModeNavigationVisible));
        OnPropertyChanged(nameof(IsFocusModeToggleInteractive));
    }

    /// <summary>
    /// Replaces the drive collection only when the loaded sequence differs, so an unchanged list
    /// raises no collection-change events. NoAvailableDrives is sampled before and after, so its
    /// related texts are raised only when it flips; the picker message is raised every time.
    /// </summary>
    private void RefreshAvailableDrives()
    {
        var hadNoDrives = NoAvailableDrives;
        var options = LoadAvailableDrives();
        if (!AvailableDrives.SequenceEqual(options))
        {
            AvailableDrives.Clear();
            foreach (var option in options)
            {
                AvailableDrives.Add(option);
            }
        }

        if (hadNoDrives != NoAvailableDrives)
        {
            OnPropertyChanged(nameof(NoAvailableDrives));
            OnPropertyChanged(nameof(NoDriveMessageText));
            OnPropertyChanged(nameof(ExplorerGuideBodyText));
        }

        OnPropertyChanged(nameof(ScanLocationPickerMessageText));
    }

    /// <summary>
    /// Starts a save without awaiting it, unless saving is suspended. The returned result is
    /// discarded, and failures are reported inside SaveSettingsAsync.
    /// </summary>
    private void SaveSettingsDeferred()
    {
        if (_suspendSettingsSave)
        {
            return;
        }

        _ = SaveSettingsAsync();
    }

    /// <summary>
    /// Returns whether settings were stored. After disposal it reports success without saving, and
    /// with a workspace it delegates and returns that result. Otherwise it writes the settings and
    /// then the API key; if the settings write throws, the key is not written and the error text is
    /// set.
    /// </summary>
    private async Task<bool> SaveSettingsAsync()
    {
        if (_isDisposed)
        {
            return true;
        }

        if (Workspace is not null)
        {
            return await Workspace.SaveSharedSettingsAsync(this).ConfigureAwait(true);
        }

        try
        {
            await _settingsStore.SaveAsync(new AppSettings(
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
                SelectedLanguage)).ConfigureAwait(false);
            await _secretStore.SaveApiKeyAsync(ApiKey).ConfigureAwait(false);
            // After ConfigureAwait(false) this may run off the UI thread, which is why reporting
            // goes through the dispatcher-aware helper.
            await ReportSettingsSaveErrorAsync(null).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            await ReportSettingsSaveErrorAsync(
                L.F($"设置保存失败：{ex.Message}")).ConfigureAwait(false);
            return false;
        }
    }

    /// <summary>
    /// Marshals the report to the application dispatcher when called from another thread, and
    /// returns a task that completes after the report runs. On the UI thread, or with no
    /// application, it runs inline.
    /// </summary>
    private Task ReportSettingsSaveErrorAsync(string? message)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            return dispatcher.InvokeAsync(() =>
            {
                ReportSettingsSaveError(message);
            }).Task;
        }

        ReportSettingsSaveError(message);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A null message clears the error text; only a non-blank message also overwrites the status
    /// bar.
    /// </summary>
    private void ReportSettingsSaveError(string? message)
    {
        SettingsSaveErrorText = message ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(message))
        {
            StatusText = message;
        }
    }

    private bool CanOpenSelectedLocation()
    {
        var node = SelectedNode;
        if (node is null)
        {
            return false;
        }

        if (IsAggregateNode(node))
        {
            return false;
        }

        return CanOpenNodeLocation(node);
    }

    /// <summary>
    /// CanRecycleNode repeats the scanning and analyzing checks; the early exits here skip the
    /// policy evaluation sooner.
    /// </summary>
    private bool CanRecycleSelectedNode()
    {
        var node = SelectedNode;
        if (node is null || IsScanning || IsAnalyzing)
        {
            return false;
        }

        if (IsAggregateNode(node))
        {
            return false;
        }

        return CanRecycleNode(node);
    }

    /// <summary>
    /// Resolves a command parameter: analysis rows map to their node, nodes pass through, and
    /// anything else, including null, falls back to the selection.
    /// </summary>
    private FileSystemNode? ResolveTargetNode(object? parameter) => parameter switch
    {
        AnalysisListItem item => item.Node,
        FileSystemNode node => node,
        _ => SelectedNode
    };

    /// <summary>
    /// Refreshes every command's can-execute state. A running scan first clears any custom cleanup
    /// selection. The null-conditional calls cover commands that can be null.
    /// </summary>
    private void RaiseCommandStateChanged()
    {
        if (IsScanning)
        {
            ResetCustomCleanupSelection();
        }

        RaiseCustomCleanupCommands();
        ReanalyzeWithoutMemoryCommand?.RaiseCanExecuteChanged();
        ToggleReanalysisSelectionCommand?.RaiseCanExecuteChanged();
        CancelReanalysisSelectionCommand?.RaiseCanExecuteChanged();
        ReportSharedExperienceCommand?.RaiseCanExecuteChanged();
        ScanCommand.RaiseCanExecuteChanged();
        SelectScanRootCommand.RaiseCanExecuteChanged();
        BrowseScanFolderCommand.RaiseCanExecuteChanged();
        BrowseFolderFromHomeCommand.RaiseCanExecuteChanged();
        CancelScanCommand.RaiseCanExecuteChanged();
        AnalyzeCommand.RaiseCanExecuteChanged();
        OpenAiSetupCommand.RaiseCanExecuteChanged();
        ConfigureAiConnectionCommand.RaiseCanExecuteChanged();
        ChooseDeepSeekCommand.RaiseCanExecuteChanged();
        ChooseCustomAiCommand.RaiseCanExecuteChanged();
        BackAiSetupCommand.RaiseCanExecuteChanged();
        SaveAiSetupAndAnalyzeCommand.RaiseCanExecuteChanged();
        OpenLocationCommand.RaiseCanExecuteChanged();
        RecycleCommand.RaiseCanExecuteChanged();
        OpenAnalysisItemLocationCommand.RaiseCanExecuteChanged();
        RecycleAnalysisItemCommand.RaiseCanExecuteChanged();
        ZoomIntoNodeCommand.RaiseCanExecuteChanged();
        ZoomOutCommand.RaiseCanExecuteChanged();
        ResetZoomCommand.RaiseCanExecuteChanged();
        RaiseRefreshCommandStateChanged();
        OpenScanReportCommand.RaiseCanExecuteChanged();
        ResetExplorerGuideCommand.RaiseCanExecuteChanged();
        NotifySharedRematchState();
    }

    private bool CanOpenNodeLocation(FileSystemNode node)
    {
        if (IsAggregateNode(node))
        {
            return false;
        }

        return _deletionPolicyService.Evaluate(node.Path, node.IsDirectory).CanOpenLocation;
    }

    /// <summary>
    /// Recycling requires an undisposed, idle view model, a non-aggregate node, and no recycle
    /// pending or in progress for the path. The deletion policy is evaluated last, so
    /// short-circuiting runs it only when every cheaper check passes.
    /// </summary>
    private bool CanRecycleNode(FileSystemNode node)
    {
        return !_isDisposed &&
               !IsScanning &&
               !IsAnalyzing &&
               !IsRefreshing &&
               !IsAggregateNode(node) &&
               !IsPendingRecyclePath(node.Path) &&
               !_recycleBinService.IsPathBusy(node.Path) &&
               _deletionPolicyService.Evaluate(node.Path, node.IsDirectory).CanRecycle;
    }

    /// <summary>
    /// Keeps only the analysis items that VisibleAnalysisFor resolves for the current view; with no
    /// scan or no current root the list is empty.
    /// </summary>
    private void RefreshVisibleAnalysisItems()
    {
        if (ScanRoot is null || CurrentRoot is null)
        {
            _visibleAnalysisItems = [];
            return;
        }

        _visibleAnalysisItems = AnalysisItems
            .Where(item => VisibleAnalysisFor(item.Node) is not null)
            .ToArray();
    }

    /// <summary>
    /// Re-resolves a path against a new snapshot. Plain paths go straight to the scan index. An
    /// aggregate path that matches the previous aggregate node is refreshed from that node,
    /// provided its source folder is still indexed. Any other aggregate path is found by resolving
    /// its parent recursively and rebuilding the parent's items to pick the one with the same
    /// display path.
    /// </summary>
    private FileSystemNode? ResolveSnapshotNode(string? path, FileSystemNode? previousNode)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        var parentPath = TryGetAggregateParentPath(path);
        if (parentPath is not null)
        {
            if (previousNode is not null &&
                IsAggregateNode(previousNode) &&
                string.Equals(previousNode.Path, path, StringComparison.Ordinal))
            {
                // The source folder is the text before the '::aggregate::' marker. A bare drive
                // such as "D:" gets the directory separator appended, giving "D:\", so it is
                // looked up in root form.
                var sourcePath = path[..path.IndexOf("::aggregate::", StringComparison.Ordinal)];
                if (sourcePath.Length == 2 && sourcePath[1] == ':')
                {
                    sourcePath += Path.DirectorySeparatorChar;
                }

                if (_scanNodeIndex.FindNode(sourcePath) is null)
                {
                    return null;
                }

                var refreshedAggregate = ResolveAggregateDisplayNode(previousNode);
                // An aggregate that no longer has any children resolves to null instead of an
                // empty tile.
                return refreshedAggregate.Children.Count > 0 ? refreshedAggregate : null;
            }

            // The parent's previous node comes from the current root or the history, so nested
            // aggregates can also be refreshed from their own earlier node.
            var parentNode = ResolveSnapshotNode(parentPath, FindPreviousDisplayNode(parentPath));
            return parentNode is null
                ? null
                : _visualExplorerBuilder.Build(parentNode, new VisualExplorerOptions(0, null, 50, 1))
                    .FirstOrDefault(item => string.Equals(item.DisplayNode.Path, path, StringComparison.Ordinal))?
                    .DisplayNode;
        }

        return _scanNodeIndex.FindNode(path);
    }

    /// <summary>
    /// Looks for an earlier display node with this path: the current root first, then the
    /// navigation history in enumeration order.
    /// </summary>
    private FileSystemNode? FindPreviousDisplayNode(string path)
    {
        if (string.Equals(CurrentRoot?.Path, path, StringComparison.Ordinal))
        {
            return CurrentRoot;
        }

        return _navigationHistory.FirstOrDefault(node =>
            string.Equals(node.Path, path, StringComparison.Ordinal));
    }

    /// <summary>
    /// Aggregates are rebuilt from their aggregate form. Other nodes prefer the indexed scan node
    /// and fall back to the given node when the index lacks the path.
    /// </summary>
    private FileSystemNode? ResolveDisplayNodeToScanNode(FileSystemNode? node)
    {
        if (node is null)
        {
            return null;
        }

        return IsAggregateNode(node)
            ? ResolveAggregateDisplayNode(node)
            : _scanNodeIndex.FindNode(node.Path) ?? node;
    }

    /// <summary>
    /// Ignores null and skips the push when the top entry already has a matching path, so repeated
    /// drills into the same place do not stack duplicate history entries.
    /// </summary>
    private void PushNavigationHistory(FileSystemNode? node)
    {
        if (node is null)
        {
            return;
        }

        if (_navigationHistory.TryPeek(out var current) && PathsMatch(current.Path, node.Path))
        {
            return;
        }

        _navigationHistory.Push(node);
    }
}
