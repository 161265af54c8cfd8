using System.IO;
using DiskLens.App.Infrastructure;
using DiskLens.App.Localization;
using DiskLens.Core.Models;
using DiskLens.Core.Scanning;
using DiskLens.Core.Visualization;

namespace DiskLens.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// A zero duration means no scan has finished yet, not an instant scan.
    /// </summary>
    public string ScanDurationText =>
        _lastScanDuration > TimeSpan.Zero ? FormatDuration(_lastScanDuration) : L.T("耗时待统计");

    public string SelectedNameText =>
        DiskLens.App.Localization.L.NodeName(SelectedNode);

    public string CurrentLocationText
    {
        get
        {
            if (!HasScanWorkspace)
            {
                return DiskLens.App.Localization.L.T("尚未选择扫描位置");
            }

            // For an "other items" block, the overflow's parent path is shown followed by the
            // block name.
            if (CurrentRoot is not null && DisplayNodeMetadata.IsOverflow(CurrentRoot))
            {
                // Keep the parent path and the "Other Items" label visually separate.
                return $"{DisplayNodeMetadata.GetOverflowParentPath(CurrentRoot)}  ›  {CurrentRoot.Name}";
            }

            // Precedence is the expanded visual path, then the scanned root, then the chosen root
            // path.
            return _expandedVisualPath ?? ScanRoot?.Path ?? RootPath;
        }
    }
    public string SelectedPathText => IsAggregateNode(SelectedNode) ? DiskLens.App.Localization.L.NodeName(SelectedNode) : SelectedNode?.Path ?? DiskLens.App.Localization.L.T("尚未选择项目");
    public string SelectedSizeText => SelectedNode is null ? "-" : FormatBytes(GetDisplaySizeBytes(SelectedNode));

    public string SelectedStorageText
    {
        get
        {
            // Nodes without a logical size get empty text. AnalysisDescriptionText checks the same
            // condition so it never adds a blank line.
            if (SelectedNode?.LogicalSizeBytes is not { } logicalSizeBytes)
            {
                return string.Empty;
            }

            var text = DiskLens.App.Localization.L.F(
                $"逻辑大小：{FormatBytes(logicalSizeBytes)}；块内数字为已去重的磁盘占用。");
            var storageInfo = SelectedNode.StorageInfo;
            // A link count above 1 means the allocation is shared. Deleting one link frees none of
            // it.
            if (storageInfo is not null && storageInfo.LinkCount > 1)
            {
                text += DiskLens.App.Localization.L.F(
                    $" 扫描时检测到 {storageInfo.LinkCount} 个硬链接，共享 {FormatBytes(storageInfo.AllocatedBytes)}；同一份数据在本次扫描只计一次，删除单个链接不代表释放这些空间。");
            }

            if (SelectedNode.StorageInfo?.IsEstimated == true)
            {
                text += DiskLens.App.Localization.L.T(" 未能完整读取分配信息，此项占用为估算。");
            }

            return text;
        }
    }

    public string SelectedRiskText
    {
        get
        {
            if (SelectedNode is null)
            {
                return DiskLens.App.Localization.L.T("未选择");
            }

            // An AI result takes precedence over the protected-location flag.
            if (SelectedVisibleAnalysis is { } analysis)
            {
                return DiskLens.App.Localization.L.F($"AI 风险：{ToRiskText(analysis.RiskLevel)}");
            }

            return SelectedNode.IsProtectedLocation
                ? DiskLens.App.Localization.L.T("受保护位置")
                : DiskLens.App.Localization.L.T("未分析");
        }
    }

    public string SelectedDecision
    {
        get
        {
            if (SelectedNode is null)
            {
                return DiskLens.App.Localization.L.T("请先在树图或分析列表中选择项目。");
            }

            if (SelectedVisibleAnalysis is not null)
            {
                return DiskLens.App.Localization.L.Reason(SelectedVisibleAnalysis);
            }

            // Without an AI result, the local deletion policy supplies the decision.
            var localDecision = _deletionPolicyService.Evaluate(SelectedNode.Path, SelectedNode.IsDirectory);
            return DiskLens.App.Localization.L.T(localDecision.Reason);
        }
    }

    public string AnalysisDescriptionText
    {
        get
        {
            if (SelectedNode is null)
            {
                return DiskLens.App.Localization.L.T("扫描完成后，这里会显示当前项目的 AI 分析结论、本地保护策略和风险标签。");
            }

            var lines = new List<string>
            {
                DiskLens.App.Localization.L.F($"路径：{SelectedNode.Path}"),
                DiskLens.App.Localization.L.F($"本次扫描归属的磁盘占用：{FormatBytes(SelectedNode.SizeBytes)}")
            };

            if (SelectedNode.LogicalSizeBytes is not null)
            {
                lines.Add(SelectedStorageText);
            }

            if (SelectedVisibleAnalysis is { } analysis)
            {
                lines.Add(DiskLens.App.Localization.L.F($"风险：{ToRiskText(analysis.RiskLevel)}"));
                lines.Add(DiskLens.App.Localization.L.F($"建议：{ToActionText(analysis.SuggestedAction)}"));
                lines.Add(DiskLens.App.Localization.L.F($"原因：{DiskLens.App.Localization.L.Reason(analysis)}"));
                lines.Add(SelectedAiConfidenceText);
            }
            else
            {
                var localDecision = _deletionPolicyService.Evaluate(SelectedNode.Path, SelectedNode.IsDirectory);
                lines.Add(DiskLens.App.Localization.L.T("AI：当前项目尚未获得分析结果。"));
                lines.Add(DiskLens.App.Localization.L.F($"本地策略：{DiskLens.App.Localization.L.T(localDecision.Reason)}"));
            }

            if (SelectedNode.RiskTags.Count > 0)
            {
                lines.Add(DiskLens.App.Localization.L.F($"标签：{string.Join("，", SelectedNode.RiskTags)}"));
            }

            return string.Join(Environment.NewLine, lines);
        }
    }

    public string FooterText
    {
        get
        {
            // Precedence is queued, then scanning, then analyzing, then the terminal headline,
            // then the default text.
            var prefix = IsScanQueued
                ? L.T("等待扫描")
                : IsScanning
                    ? L.T("扫描中")
                    : IsAnalyzing
                        ? L.T("分析中")
                        : _scanTerminalHeadlineText is null ? L.T(ScanRoot is null ? "尚未开始扫描" : "扫描完成") : L.T(_scanTerminalHeadlineText);
            var estimateSummary = _estimatedStorageItemCount > 0
                ? L.F($"（含 {_estimatedStorageItemCount} 项估算）")
                : string.Empty;
            return L.F($"{prefix}：{_filesScanned} 个文件 / {_directoriesScanned} 个目录 / 磁盘占用 {FormatBytes(_bytesDiscovered)}{estimateSummary}");
        }
    }

    public string ScanStatusHeadlineText
    {
        get
        {
            if (IsScanQueued)
            {
                return L.T("等待扫描");
            }

            if (IsScanning)
            {
                return L.T("正在扫描");
            }

            // The preparing state comes before analyzing in the headline. The footer does not
            // distinguish it.
            if (IsPreparingAiSubmission)
            {
                return L.T("正在准备分析");
            }

            if (IsAnalyzing)
            {
                return L.T("正在分析");
            }

            return _scanTerminalHeadlineText ?? (ScanRoot is null ? L.T("准备开始扫描") : L.T("扫描完成"));
        }
    }

    public bool ShowCancelAction => IsScanning || IsAnalyzing || IsScanQueued || IsRefreshing;

    public bool ShowAnalyzeAction => ScanRoot is not null && !IsScanning && !IsAnalyzing && !IsRefreshing;

    public string AiBatchSizeSummaryText => L.F($"每次请求最多发送 {MaxAiBatchSize} 项，超出会自动拆批");

    public string VisualFolderDisplayThresholdSummaryText =>
        L.T("每次展示最大的 50 项，较小项目也保留可见空间。块的面积经过自适应调整，实际占用以标注大小为准。单击区块查看说明，双击文件夹进入下一层；点击「其余项」继续查看剩余项目中最大的 50 项，可逐组展开。");

    private string StorageEstimateNote =>
        _estimatedStorageItemCount <= 0
            ? string.Empty
            : L.F($"有 {_estimatedStorageItemCount} 项无法完整读取分配量或文件身份，占用包含估算；详情中标出了对应条目。");

    public string ScanStatusDetailText
    {
        get
        {
            // After a scan stops, a terminal detail (cancel or failure) wins over the last
            // analysis summary. That summary is shown only when it belongs to the current root.
            var value = IsScanQueued
                ? L.T("正在等待扫描名额；最多同时扫描 3 个位置，空出名额后会按顺序开始。")
                : IsScanning
                    ? L.F($"已发现磁盘占用 {FormatBytes(GetDisplayedDiscoveredBytes())}，共扫描 {_filesScanned} 个文件")
                    : IsAnalyzing
                        ? $"{AiPhaseText} · {AiCandidateProgressText} · {AiElapsedText}"
                        : IsRefreshing
                            ? RefreshStatusText
                            : _scanTerminalDetailText ?? (CurrentRootMatchesLastAnalyzedPath() && !string.IsNullOrWhiteSpace(_lastAnalysisSummaryText)
                                ? _lastAnalysisSummaryText
                                : ScanRoot is null
                                     ? L.T("点击“新扫描”并选择一个位置开始扫描。")
                                     : _lastScanDuration > TimeSpan.Zero
                                         ? L.F($"{FormatBytes(GetDisplayedDiscoveredBytes())}，耗时 {FormatDuration(_lastScanDuration)}")
                                         : L.F($"{FormatBytes(GetDisplayedDiscoveredBytes())} 已完成分析"));
            // The estimate note is appended to every state, including while scanning.
            return string.IsNullOrEmpty(StorageEstimateNote) ? value : $"{value} {StorageEstimateNote}";
        }
    }

    public string SelectedSummaryText
        => SelectedNode is null
            ? L.T("当前未选择项目")
            : IsAggregateNode(SelectedNode)
                ? L.F($"已选：{DiskLens.App.Localization.L.NodeName(SelectedNode)} · {FormatBytes(GetDisplaySizeBytes(SelectedNode))}")
                : L.F($"已选：{SelectedNode.Path} · {FormatBytes(GetDisplaySizeBytes(SelectedNode))}");

    public string SelectedMetaText
        => SelectedNode is null
            ? L.T("点击左侧树图中的区块即可查看详情。")
            : DisplayNodeMetadata.IsOverflow(SelectedNode)
                ? L.F($"其余 {SelectedNode.Children.Count:N0} 项；单击继续展示其中最大的 {Math.Min(VisualExplorerBuilder.MaximumVisibleItemsPerFolder, SelectedNode.Children.Count):N0} 项，剩余项目可继续展开。")
                : IsAggregateNode(SelectedNode)
                    ? L.T("聚合显示块。单击该块可继续展开查看其中项目。")
                    : SelectedNode.RiskTags.Contains("scan-error")
                        ? L.T("目录读取不完整；可打开“扫描报告”查看问题路径与原因。")
                        : SelectedNode.RiskTags.Contains("error")
                            ? SelectedNode.IsDirectory
                                ? L.T("目录读取失败；可打开“扫描报告”查看路径与原因。")
                                : L.T("文件读取失败；可打开“扫描报告”查看路径与原因。")
                            : SelectedNode.RiskTags.Contains("skipped")
                                ? L.T("此重解析点按扫描策略跳过，内容未读取。")
                                : SelectedNode.IsDirectory
                                    ? L.F($"包含 {SelectedNode.DescendantFileCount} 个文件")
                                    : L.T("包含 1 个文件");

    private async Task StartScanAsync()
    {
        RefreshAvailableDrives();
        _scanLocationErrorText = string.Empty;
        OnPropertyChanged(nameof(ScanLocationPickerMessageText));
        IsScanLocationPickerOpen = true;
        if (IsExplorerGuideOpen && ExplorerGuideStep == 0)
        {
            SetExplorerGuideStep(1);
        }

        // The body is synchronous. The await only satisfies the async Task signature.
        await Task.CompletedTask;
    }

    private async Task SelectScanRootAsync(object? parameter)
    {
        if (parameter is not string selectedRootPath)
        {
            return;
        }

        if (!Directory.Exists(selectedRootPath))
        {
            _scanLocationErrorText = L.T("所选磁盘已不可用，请重新选择位置。");
            OnPropertyChanged(nameof(ScanLocationPickerMessageText));
            StatusText = _scanLocationErrorText;
            RefreshAvailableDrives();
            IsScanLocationPickerOpen = true;
            return;
        }

        await StartScanAtPathAsync(selectedRootPath);
    }

    private async Task BrowseScanFolderAsync(object? parameter)
    {
        if (!TryBeginExternalLocationPicker())
        {
            return;
        }

        try
        {
            var initialFolder = parameter is string currentFolder && Directory.Exists(currentFolder)
                ? currentFolder
                : RootPath;
            // A blank or null result means the user closed the dialog without choosing a folder.
            var selectedFolder = _folderPickerService.PickFolder(initialFolder);

            if (!string.IsNullOrWhiteSpace(selectedFolder))
            {
                await StartScanAtPathAsync(selectedFolder);
                return;
            }

            _scanLocationErrorText = L.T("已取消文件夹选择，可继续选择磁盘或其他位置。");
            OnPropertyChanged(nameof(ScanLocationPickerMessageText));
            StatusText = _scanLocationErrorText;
        }
        catch (Exception exception)
        {
            ReportLocationPickerError("文件夹", exception);
        }
        finally
        {
            EndExternalLocationPicker();
        }
    }

    private async Task BrowseFolderFromHomeAsync()
    {
        if (!TryBeginExternalLocationPicker(fromHome: true))
        {
            return;
        }

        try
        {
            // Falls back to the Documents folder when the last root no longer exists, so the
            // dialog never opens at a missing path.
            var initialFolder = Directory.Exists(RootPath)
                ? RootPath
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            var selectedFolder = _folderPickerService.PickFolder(initialFolder);
            if (!string.IsNullOrWhiteSpace(selectedFolder))
            {
                await StartScanAtPathAsync(selectedFolder);
            }
        }
        catch (Exception exception)
        {
            ReportLocationPickerError("文件夹", exception);
        }
        finally
        {
            EndExternalLocationPicker();
        }
    }

    private bool TryBeginExternalLocationPicker(bool fromHome = false)
    {
        // Sets a flag and refreshes command state so the picker commands stay disabled while the
        // dialog is open. Callers must pair this with EndExternalLocationPicker in a finally
        // block.
        if (fromHome ? !CanBrowseFromHome : !CanBrowseForLocation)
        {
            return false;
        }

        _isExternalLocationPickerOpen = true;
        RaiseCommandStateChanged();
        return true;
    }

    private void EndExternalLocationPicker()
    {
        _isExternalLocationPickerOpen = false;
        RaiseCommandStateChanged();
    }

    private void ReportLocationPickerError(string locationKind, Exception exception)
    {
        _scanLocationErrorText = L.F($"无法打开{locationKind}选择器：{exception.Message}");
        OnPropertyChanged(nameof(ScanLocationPickerMessageText));
        StatusText = _scanLocationErrorText;
    }

    private async Task StartScanAtPathAsync(string selectedRootPath)
    {
        // With a workspace, the scan is handed to it, so queuing and the limit on concurrent scans
        // apply there. The path is still checked first so a missing location is reported here.
        if (Workspace is not null)
        {
            if (!Directory.Exists(selectedRootPath))
            {
                ReportUnavailableScanLocation();
                return;
            }

            IsScanLocationPickerOpen = false;
            _scanLocationErrorText = string.Empty;
            OnPropertyChanged(nameof(ScanLocationPickerMessageText));
            await Workspace.StartScanAsync(selectedRootPath, this);
            return;
        }

        await RunScanAtPathAsync(selectedRootPath);
    }

    private async Task RunScanAtPathAsync(string selectedRootPath, CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(selectedRootPath))
        {
            _scanLocationErrorText = L.T("所选位置已不可用，请重新选择位置。");
            OnPropertyChanged(nameof(ScanLocationPickerMessageText));
            StatusText = _scanLocationErrorText;
            RefreshAvailableDrives();
            IsScanLocationPickerOpen = true;
            return;
        }

        IsScanLocationPickerOpen = false;
        _scanLocationErrorText = string.Empty;
        OnPropertyChanged(nameof(ScanLocationPickerMessageText));
        RootPath = selectedRootPath;
        RefreshVolumeCapacity(selectedRootPath);
        // The |= keeps a pending guide scan across repeated attempts. The guide closes only when
        // it was waiting at step 1 or was already waiting.
        _isAwaitingGuideScan |= IsExplorerGuideOpen && ExplorerGuideStep == 1;
        if (_isAwaitingGuideScan)
        {
            IsExplorerGuideOpen = false;
        }
        SetScanTerminalStatus(null, null);

        IsFocusMode = false;
        ClearScanReport();
        TreemapPurposeReveals.Clear();
        CancelSharedLookup();
        // The previous scan is canceled before its source is replaced. It then sees that its
        // source is no longer current and leaves shared state alone.
        _scanCancellationTokenSource?.Cancel();
        // The source is linked to the caller's token, so canceling from outside also stops this
        // scan.
        var scanCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _scanCancellationTokenSource = scanCancellationTokenSource;
        _snapshotGeneration = Interlocked.Increment(ref _snapshotCounter);
        ResetScanProgress(_volumeUsedBytes);
        _filesScanned = 0;
        _directoriesScanned = 0;
        _bytesDiscovered = 0;
        _estimatedStorageItemCount = 0;
        _scanCurrentPathText = RootPath;
        _lastScanDuration = TimeSpan.Zero;
        ClearAnalysisFeedback();
        OnPropertyChanged(nameof(FooterText));
        OnPropertyChanged(nameof(ScanStatusHeadlineText));
        OnPropertyChanged(nameof(ScanStatusDetailText));
        OnPropertyChanged(nameof(ScanFilesCountText));
        OnPropertyChanged(nameof(ScanDirectoriesCountText));
        OnPropertyChanged(nameof(ScanDiscoveredSizeText));
        OnPropertyChanged(nameof(ScanCurrentPathText));

        var progress = new Progress<ScanProgressSnapshot>(snapshot =>
        {
            // Progress<T> posts callbacks through the captured context, so they can arrive late. A
            // snapshot is dropped once the final result is being applied, after this run is
            // canceled, or when a newer scan has replaced this run's token source. Without this
            // check, a stale tree could overwrite the final or newer one.
            if (!_acceptIntermediateSnapshots
                || scanCancellationTokenSource.IsCancellationRequested
                || !ReferenceEquals(_scanCancellationTokenSource, scanCancellationTokenSource))
            {
                return;
            }

            _filesScanned = snapshot.FilesScanned;
                ApplyScanStorageProgress(snapshot.BytesDiscovered);
            _directoriesScanned = snapshot.DirectoriesScanned;
            _bytesDiscovered = snapshot.BytesDiscovered;
            _estimatedStorageItemCount = snapshot.EstimatedStorageItemCount;
            OnPropertyChanged(nameof(ScanFilesCountText));
            OnPropertyChanged(nameof(ScanDirectoriesCountText));
            OnPropertyChanged(nameof(ScanDiscoveredSizeText));
            OnPropertyChanged(nameof(FooterText));
            OnPropertyChanged(nameof(ScanStatusDetailText));
            // A blank current path keeps the previously shown path instead of clearing it.
            if (!string.IsNullOrWhiteSpace(snapshot.CurrentPath))
            {
                _scanCurrentPathText = snapshot.CurrentPath;
                OnPropertyChanged(nameof(ScanCurrentPathText));
            }

            // Only some snapshots carry a tree. The rest update counters only.
            if (snapshot.Root is not null)
            {
                ApplyIntermediateSnapshot(snapshot, scanCancellationTokenSource);
            }
        });
        // Snapshots are accepted only after the progress handler exists and before the scanner
        // starts.
        _acceptIntermediateSnapshots = true;
        IsScanning = true;
        StatusText = L.F($"开始扫描：{RootPath}");

        try
        {
            var result = await _scanner.ScanAsync(CreateScanOptions(), progress, scanCancellationTokenSource.Token);
            // A newer scan has taken over the shared token source. This run returns without
            // touching any state, because the newer run now owns it.
            if (!ReferenceEquals(_scanCancellationTokenSource, scanCancellationTokenSource))
            {
                return;
            }

            scanCancellationTokenSource.Token.ThrowIfCancellationRequested();
            _filesScanned = result.FilesScanned;
            _directoriesScanned = result.DirectoriesScanned;
            _bytesDiscovered = result.BytesDiscovered;
            ApplyScanStorageProgress(result.BytesDiscovered);
            _estimatedStorageItemCount = result.EstimatedStorageItemCount;
            OnPropertyChanged(nameof(ScanFilesCountText));
            OnPropertyChanged(nameof(ScanDirectoriesCountText));
            OnPropertyChanged(nameof(ScanDiscoveredSizeText));
            _lastScanDuration = result.Duration;
            _navigationHistory.Clear();
            // Intermediate snapshots are shut off before the final tree is applied. A queued
            // progress callback therefore cannot replace the final root with a partial one.
            _acceptIntermediateSnapshots = false;
            // shouldApply is checked again at render time rather than only here, because a cancel
            // or a newer scan can arrive during the await. The render is not given the scan token;
            // shouldApply alone decides whether the result lands.
            var appliedFinalSnapshot = await ApplySnapshotAsync(
                result.Root,
                result.Root.Path,
                result.Root.Path,
                canApplySnapshot: () => ReferenceEquals(_scanCancellationTokenSource, scanCancellationTokenSource)
                    && !scanCancellationTokenSource.IsCancellationRequested,
                cancellationToken: default);
            // A cancel that arrives after the scanner has returned still goes to the canceled
            // branch instead of reporting a completed scan.
            scanCancellationTokenSource.Token.ThrowIfCancellationRequested();
            // The final tree was not applied, so no outcome, report or completion state is
            // recorded. The finally block still resets IsScanning for the current run.
            if (!appliedFinalSnapshot)
            {
                return;
            }

            if (!ReferenceEquals(_scanCancellationTokenSource, scanCancellationTokenSource))
            {
                return;
            }

            RebuildAnalysisItems(result.Root);
            if (result.IsPartial)
            {
                LastScanOutcome = ScanTaskState.Partial;
            }
            else
            {
                LastScanOutcome = ScanTaskState.Completed;
            }
            CaptureCompletedScanFeedback(result);

            RefreshVolumeCapacity(RootPath);
            CaptureScanReport(result);
            OnPropertyChanged(nameof(FooterText));
            OnPropertyChanged(nameof(ScanStatusHeadlineText));
            OnPropertyChanged(nameof(ScanStatusDetailText));
            // The progress bar is driven to completion only for a full scan made without a
            // workspace. A partial scan keeps the progress it actually reached.
            if (!result.IsPartial && Workspace is null)
            {
                CompleteScanProgress();
            }
            IsScanning = false;

            CompleteGuideScan();
            RefreshSharedExperienceAfterScanAsync();
        }
        catch (OperationCanceledException)
        {
            LastScanOutcome = ScanTaskState.Canceled;
            // A superseded run records only LastScanOutcome. Status text and guide state belong to
            // the run that replaced it.
            if (ReferenceEquals(_scanCancellationTokenSource, scanCancellationTokenSource))
            {
                StatusText = L.T("扫描已取消。");
                SetScanTerminalStatus(
                    L.T("扫描已取消"),
                    ScanRoot is null
                        ? L.T("本次扫描已取消，没有生成可浏览结果。")
                        : L.T("本次扫描已取消，仍保留上一次成功扫描的文件块。可以调整位置后重新扫描。"));
                RestoreGuideAfterUnsuccessfulScan();
            }
        }
        catch (Exception exception)
        {
            LastScanOutcome = ScanTaskState.Failed;
            if (ReferenceEquals(_scanCancellationTokenSource, scanCancellationTokenSource))
            {
                StatusText = L.F($"扫描失败：{exception.Message}");
                var details = string.IsNullOrWhiteSpace(exception.Message) ? L.T("未提供具体错误信息。") : exception.Message;
                SetScanTerminalStatus(
                    L.T("扫描失败"),
                    ScanRoot is null
                        ? L.F($"本次扫描未能完成：{details} 没有生成可浏览结果。")
                        : L.F($"本次扫描未能完成：{details} 仍保留上一次成功扫描的文件块。可以调整位置后重新扫描。"));
                RestoreGuideAfterUnsuccessfulScan();
            }
        }
        finally
        {
            // Only the run that still owns the shared token source clears the snapshot flag,
            // IsScanning and the field, so a newer scan keeps its state. Each run always disposes
            // the source it created itself.
            if (ReferenceEquals(_scanCancellationTokenSource, scanCancellationTokenSource))
            {
                _acceptIntermediateSnapshots = false;
                IsScanning = false;
                _scanCancellationTokenSource = null;
            }

            scanCancellationTokenSource.Dispose();
        }
    }


    private async Task AnalyzeAsync() => await AnalyzeWithOptionsAsync(false, null);
}
