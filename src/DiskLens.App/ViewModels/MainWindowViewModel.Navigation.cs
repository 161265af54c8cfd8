/*
 * Lets the user step back up through drilled-into folders of a scanned file tree, and lets them
 * pick items for a saved cleanup list. It also re-renders scan and analysis feedback when the
 * display language changes. Nodes are resolved against `_scanNodeIndex`, with the parent taken
 * from text before a "::aggregate::" marker for grouped nodes. AI results are merged into the
 * immutable node tree by copy-on-write. `_navigationHistory` is a stack shared by the
 * back-navigation helpers, and `_customCleanupSelection` holds the pending cleanup picks.
 * `InitializeCustomCleanupSelection` must run before the cleanup commands are used, because they
 * stay null until it runs.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Security.Cryptography;
using System.Threading;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Threading;
using DiskLens.App.Infrastructure;
using DiskLens.App.Localization;
using DiskLens.App.Models;
using DiskLens.App.Services.SafeCleanup;
using DiskLens.Core.Ai;
using DiskLens.Core.Models;
using DiskLens.Core.Scanning;
using DiskLens.Core.Visualization;
using TreemapRectangle = DiskLens.Core.Models.TreemapRectangle;

namespace DiskLens.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Pops entries until one resolves to a node whose path differs, ignoring case, from the
    /// current root. Entries that no longer resolve, or that point at the current root, are
    /// discarded for good rather than pushed back. Returns false with a null node once the stack is
    /// empty.
    /// </summary>
    private bool TryPopNavigationHistory(FileSystemNode currentRoot, out FileSystemNode? previousRoot)
    {
        while (_navigationHistory.Count > 0)
        {
            var candidate = _navigationHistory.Pop();
            // Old history paths may not exist after the scan scope changed; skip those that no longer resolve.
            var resolved = ResolveSnapshotNode(candidate.Path, candidate);
            if (resolved is not null && !PathsMatch(resolved.Path, currentRoot.Path))
            {
                previousRoot = resolved;
                return true;
            }
        }

        previousRoot = null;
        return false;
    }

    private void RefreshNavigationHistory()
    {
        if (_navigationHistory.Count is 0)
        {
            return;
        }

        // A stack enumerates newest first, so it is reversed before re-pushing to keep the order.
        // For example, pushes A, B, C enumerate as C, B, A; reversed to A, B, C and re-pushed, C
        // is on top again.
        var oldestFirst = _navigationHistory.Reverse().ToArray();
        _navigationHistory.Clear();
        foreach (var historyNode in oldestFirst)
        {
            // Re-resolve each entry so the history stays valid across scope changes.
            var resolved = ResolveSnapshotNode(historyNode.Path, historyNode);
            if (resolved is not null)
            {
                PushNavigationHistory(resolved);
            }
        }
    }

    /// <summary>
    /// Builds a history from the ancestors of `currentRoot`, so Back works after jumping straight
    /// to a deep node. The walk stops at `ScanRoot`, after 256 parents, when no parent resolves, or
    /// when a parent has the cursor's own path, which would otherwise loop forever. `branch` fills
    /// nearest-first and is pushed in reverse, so the nearest parent ends on top. For example,
    /// C:\a\b\c under root C:\ collects C:\a\b, C:\a, C:\ and pushes C:\ first.
    /// </summary>
    private void RebuildNavigationHistory(FileSystemNode currentRoot)
    {
        _navigationHistory.Clear();
        if (ScanRoot is null || PathsMatch(currentRoot.Path, ScanRoot.Path))
        {
            return;
        }

        var branch = new List<FileSystemNode>();
        var cursor = currentRoot;
        while (branch.Count < 256 && !PathsMatch(cursor.Path, ScanRoot.Path))
        {
            var parent = ResolveDisplayParentNode(cursor);
            if (parent is null || PathsMatch(parent.Path, cursor.Path))
            {
                break;
            }

            branch.Add(parent);
            cursor = parent;
        }

        for (var index = branch.Count - 1; index >= 0; index--)
        {
            PushNavigationHistory(branch[index]);
        }
    }

    /// <summary>
    /// Case-insensitive ordinal comparison; two nulls count as equal.
    /// </summary>
    private static bool PathsMatch(string? left, string? right) =>
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For a grouped node, the parent comes from the path before its marker, tried first as a
    /// snapshot node, then as an indexed parent, then as the nearest indexed ancestor. Other nodes,
    /// or grouped paths with no usable marker, fall back to the index's parent lookup and then the
    /// nearest ancestor.
    /// </summary>
    private FileSystemNode? ResolveDisplayParentNode(FileSystemNode currentRoot)
    {
        if (IsAggregateNode(currentRoot))
        {
            var displayedParentPath = TryGetAggregateParentPath(currentRoot.Path);
            if (!string.IsNullOrWhiteSpace(displayedParentPath))
            {
                return ResolveSnapshotNode(displayedParentPath, FindPreviousDisplayNode(displayedParentPath))
                    ?? _scanNodeIndex.FindParentNode(displayedParentPath)
                    ?? FindClosestIndexedAncestorNode(displayedParentPath);
            }
        }

        return _scanNodeIndex.FindParentNode(currentRoot.Path)
            ?? FindClosestIndexedAncestorNode(currentRoot.Path);
    }

    private FileSystemNode? FindClosestIndexedAncestorNode(string? path)
    {
        // Climbs one level per step and returns the first ancestor present in the index. The loop
        // ends because `GetParentPath` yields null, or a blank string, once it reaches a drive
        // root.
        for (var cursor = GetParentPath(path); !string.IsNullOrWhiteSpace(cursor); cursor = GetParentPath(cursor))
        {
            var node = _scanNodeIndex.FindNode(cursor);
            if (node is not null)
            {
                return node;
            }
        }

        return null;
    }

    /// <summary>
    /// A grouped path's parent is checked before the directory name, so C:\x::aggregate::y climbs
    /// to C:\x. For a root such as C:\, `GetDirectoryName` gives null and `GetPathRoot` returns the
    /// path itself, so the result is null.
    /// </summary>
    private static string? GetParentPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        var fromAggregate = TryGetAggregateParentPath(path);
        if (fromAggregate is not null)
        {
            return fromAggregate;
        }

        var parent = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(parent))
        {
            return parent;
        }

        var pathRoot = Path.GetPathRoot(path);
        return !string.Equals(pathRoot, path, StringComparison.OrdinalIgnoreCase) ? pathRoot : null;
    }

    /// <summary>
    /// Rebuilds a grouped node from the live index. Ordinary children are replaced by their indexed
    /// node and dropped when no longer indexed; nested groups are rebuilt recursively. Totals are
    /// recomputed from the surviving children. A child directory with 3 files and 1 subfolder, plus
    /// one loose file, gives 4 files and 2 directories. `LogicalSizeBytes` stays null if the group
    /// had none; otherwise it uses each child's size when that child's logical size is null.
    /// </summary>
    private FileSystemNode? ResolveAggregateDisplayNode(FileSystemNode aggregateNode)
    {
        var liveChildren = aggregateNode.Children
            .Select(child => IsAggregateNode(child)
                ? ResolveAggregateDisplayNode(child)
                : _scanNodeIndex.FindNode(child.Path))
            .OfType<FileSystemNode>()
            .ToArray();

        return aggregateNode with
        {
            Name = DisplayNodeMetadata.IsOverflow(aggregateNode) ? L.F($"其余 {liveChildren.Length:N0} 项") : aggregateNode.Name,
            Children = liveChildren,
            SizeBytes = liveChildren.Sum(child => child.SizeBytes),
            LogicalSizeBytes = aggregateNode.LogicalSizeBytes is null ? null : liveChildren.Sum(child => child.LogicalSizeBytes ?? child.SizeBytes),
            DescendantFileCount = liveChildren.Sum(child => child.IsDirectory ? child.DescendantFileCount : 1),
            DescendantDirectoryCount = liveChildren.Sum(child => child.IsDirectory ? child.DescendantDirectoryCount + 1 : 0)
        };
    }

    /// <summary>
    /// Cuts the path at the first grouping marker, when that marker is past index 0, and trims
    /// trailing separators on both sides. It then requires an exact match or a prefix followed by a
    /// separator, so C:\foo does not match C:\foobar. Removed C:\tmp\ matches
    /// C:\tmp\a::aggregate::x through C:\tmp\a. Unlike `PathsMatch`, this comparison is
    /// case-sensitive.
    /// </summary>
    private static bool IsWithinRemovedSubtree(string? candidatePath, string removedPath)
    {
        if (string.IsNullOrWhiteSpace(candidatePath) || string.IsNullOrWhiteSpace(removedPath))
        {
            return false;
        }

        var aggregatePathMarker = candidatePath.IndexOf("::aggregate::", StringComparison.Ordinal);
        var realCandidatePath = aggregatePathMarker > 0
            ? candidatePath[..aggregatePathMarker]
            : candidatePath;
        var normalizedCandidate = realCandidatePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var normalizedRoot = removedPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Equals(normalizedCandidate, normalizedRoot, StringComparison.Ordinal)
            || normalizedCandidate.StartsWith(normalizedRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || normalizedCandidate.StartsWith(normalizedRoot + Path.AltDirectorySeparatorChar, StringComparison.Ordinal);
    }

    /// <summary>
    /// Grouped nodes are recognised by their "aggregate" risk tag, not by their path.
    /// </summary>
    private static bool IsAggregateNode(FileSystemNode? node) =>
        node is not null && node.RiskTags.Contains("aggregate");

    /// <summary>
    /// Depth-first search over items and their nested children, comparing paths case-sensitively.
    /// </summary>
    private static bool ContainsVisualItemPath(IEnumerable<VisualExplorerItem> items, string path)
    {
        foreach (var item in items)
        {
            if (string.Equals(item.DisplayNode.Path, path, StringComparison.Ordinal))
            {
                return true;
            }

            if (ContainsVisualItemPath(item.Children, path))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Uses the last marker, so for a path with several markers everything before the final one is
    /// the parent. A marker at index 0, or no marker, gives null. A bare drive such as C: gets a
    /// separator appended, so it names the drive root rather than the drive's current directory.
    /// </summary>
    private static string? TryGetAggregateParentPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        var aggregateMarker = path.LastIndexOf("::aggregate::", StringComparison.Ordinal);
        if (aggregateMarker <= 0)
        {
            return null;
        }

        var parentPath = path[..aggregateMarker];
        return parentPath.Length == 2 && parentPath[1] == ':'
            ? parentPath + Path.DirectorySeparatorChar
            : parentPath;
    }

    /// <summary>
    /// When several results share a path, the first one is used.
    /// </summary>
    private static FileSystemNode ApplyAnalysisResults(FileSystemNode node, IReadOnlyList<AiAnalysisResult> results, CancellationToken cancellationToken = default) =>
        ApplyAnalysisResults(
            node,
            results.GroupBy(result => result.Path, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal),
            cancellationToken);

    /// <summary>
    /// Works bottom-up and copies the children array only when some child actually changed.
    /// Untouched subtrees therefore keep their original instances, and callers can spot a no-op by
    /// reference. Cancellation is checked at every node, so a large tree can be stopped midway.
    /// </summary>
    private static FileSystemNode ApplyAnalysisResults(
        FileSystemNode node,
        IReadOnlyDictionary<string, AiAnalysisResult> results,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        FileSystemNode[]? updatedChildren = null;
        for (var index = 0; index < node.Children.Count; index++)
        {
            var updatedChild = ApplyAnalysisResults(node.Children[index], results, cancellationToken);
            if (!ReferenceEquals(updatedChild, node.Children[index]))
            {
                updatedChildren ??= node.Children.ToArray();
                updatedChildren[index] = updatedChild;
            }
        }

        var analysis = results.TryGetValue(node.Path, out var latestAnalysis) ? latestAnalysis : node.Analysis;
        // A new result that `LooksLikeFallback` reports as a fallback does not replace an existing
        // analysis that passes `IsUsableKnownCloudResult` with `includeCacheMarker` set to false.
        if (analysis?.LooksLikeFallback() is true &&
            node.Analysis is { } usableCloudAnalysis &&
            IsUsableKnownCloudResult(usableCloudAnalysis, includeCacheMarker: false))
        {
            analysis = usableCloudAnalysis;
        }

        if (updatedChildren is null && Equals(analysis, node.Analysis))
        {
            return node;
        }

        return node with { Analysis = analysis, Children = updatedChildren ?? node.Children };
    }

    /// <summary>
    /// Divides by 1024 until below 1024 or at TB, keeping up to two decimals. 1536 gives "1.5 KB";
    /// values past the TB range stay in TB, and negative values stay in B.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double size = bytes;
        var unitIndex = 0;

        while (size >= 1024d && unitIndex < units.Length - 1)
        {
            size /= 1024d;
            unitIndex++;
        }

        return $"{size:0.##} {units[unitIndex]}";
    }

    /// <summary>
    /// Returns an empty list if drives cannot be listed. Drives that are not ready, or that throw
    /// while being read, are skipped.
    /// </summary>
    private static IReadOnlyList<DriveScanOption> LoadAvailableDrives()
    {
        DriveInfo[] drives;
        try { drives = DriveInfo.GetDrives(); }
        catch { return []; }

        var options = new List<DriveScanOption>(drives.Length);
        foreach (var drive in drives)
        {
            try
            {
                if (!drive.IsReady)
                {
                    continue;
                }

                // Free space is clamped to [0, total], so used space is never negative. The usage
                // percentage is 0 for a drive reporting no size.
                var total = Math.Max(0L, drive.TotalSize);
                var free = Math.Clamp(drive.AvailableFreeSpace, 0L, total);
                var used = total - free;
                var label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? L.T("本地磁盘") : drive.VolumeLabel;
                options.Add(new DriveScanOption(
                    drive.RootDirectory.FullName,
                    drive.Name.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    label,
                    FormatBytes(total),
                    L.F($"可用 {FormatBytes(free)}"),
                    total <= 0L ? 0d : Math.Clamp(used * 100d / total, 0d, 100d),
                    total,
                    free,
                    string.IsNullOrWhiteSpace(drive.VolumeLabel)));
            }
            catch
            {
                // A removable drive might disappear while the menu is rebuilt.
            }
        }

        return options
            .OrderBy(option => option.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Rounds and never shows less than 1. `Math.Round` rounds halves to even, so 150 seconds,
    /// which is 2.5 minutes, shows "2 min", and 0.2 seconds shows "1 sec".
    /// </summary>
    private static string FormatDuration(TimeSpan duration) =>
        duration.TotalMinutes >= 1
            ? $"{Math.Max(1, Math.Round(duration.TotalMinutes))} min"
            : $"{Math.Max(1, Math.Round(duration.TotalSeconds))} sec";

    /// <summary>
    /// Any unmapped level falls to the default localized text.
    /// </summary>
    private static string ToRiskText(RiskLevel riskLevel) => riskLevel switch
    {
        RiskLevel.Low => L.T("低风险"),
        RiskLevel.Review => L.T("建议复核"),
        RiskLevel.High => L.T("高风险"),
        RiskLevel.Protected => L.T("受保护"),
        _ => L.T("未知")
    };

    /// <summary>
    /// Any action not listed, including review-type actions, maps to the default text.
    /// </summary>
    private static string ToActionText(SuggestedAction action) => action switch
    {
        SuggestedAction.Keep => L.T("保留"),
        SuggestedAction.SafeClean => L.T("可考虑送入回收站"),
        SuggestedAction.Protected => L.T("不要删除"),
        _ => L.T("建议复核")
    };


    /// <summary>
    /// Selection mode is on whenever the dictionary exists, even while it is still empty.
    /// </summary>
    public bool IsCustomCleanupSelectionMode => _customCleanupSelection is not null;

    /// <summary>
    /// A frozen, case-insensitive snapshot of the selected paths, rebuilt on every change and null
    /// outside selection mode.
    /// </summary>
    public IReadOnlySet<string>? CustomCleanupSelectedPaths { get; private set; }

    public int CustomCleanupSelectionCount => _customCleanupSelection?.Count ?? 0;

    /// <summary>
    /// These commands are assigned in `InitializeCustomCleanupSelection` and are null until then.
    /// </summary>
    public RelayCommand BeginCustomCleanupSelectionCommand { get; private set; } = null!;

    public RelayCommand ToggleCustomCleanupSelectionCommand { get; private set; } = null!;

    public AsyncRelayCommand SaveCustomCleanupSelectionCommand { get; private set; } = null!;

    public RelayCommand CancelCustomCleanupSelectionCommand { get; private set; } = null!;

    /// <summary>
    /// Selection is blocked during analysis, during reanalysis selection and while a save is in
    /// flight.
    /// </summary>
    private bool CanChooseCustomCleanupItems =>
        !_isDisposed && ScanRoot is not null && CanNavigateVisualTree &&
        !IsAnalyzing && !IsReanalysisSelectionMode && !_isSavingCustomCleanupSelection;

    /// <summary>
    /// Begin starts an empty case-insensitive selection. Toggle only enables for a path that
    /// `GetCustomCleanupEntry` accepts. Save needs at least one item. Cancel is disabled while
    /// saving, so the selection cannot be dropped mid-save through this command.
    /// </summary>
    private void InitializeCustomCleanupSelection()
    {
        BeginCustomCleanupSelectionCommand = new RelayCommand(
            () =>
            {
                _customCleanupSelection = new Dictionary<string, CustomCleanupEntry>(StringComparer.OrdinalIgnoreCase);
                NotifyCustomCleanupSelectionChanged();
            },
            () => CanChooseCustomCleanupItems && !IsCustomCleanupSelectionMode);

        ToggleCustomCleanupSelectionCommand = new RelayCommand(
            ToggleCustomCleanupSelection,
            parameter => CanChooseCustomCleanupItems && IsCustomCleanupSelectionMode && GetCustomCleanupEntry(parameter) is not null);

        SaveCustomCleanupSelectionCommand = new AsyncRelayCommand(
            SaveCustomCleanupSelectionAsync,
            () => CanChooseCustomCleanupItems && CustomCleanupSelectionCount > 0,
            false);

        CancelCustomCleanupSelectionCommand = new RelayCommand(
            ResetCustomCleanupSelection,
            () => IsCustomCleanupSelectionMode && !_isSavingCustomCleanupSelection);
    }

    /// <summary>
    /// Accepts only a string path that is indexed and is not a grouped node, an overflow entry or a
    /// reparse point, and only if the store says it can be saved. The entry uses the indexed node's
    /// path, not the casing of the parameter.
    /// </summary>
    private CustomCleanupEntry? GetCustomCleanupEntry(object? parameter)
    {
        if (parameter is not string path)
        {
            return null;
        }

        var node = _scanNodeIndex.FindNode(path);
        return node is not null
               && !IsAggregateNode(node)
               && !DisplayNodeMetadata.IsOverflow(node)
               && !node.Attributes.HasFlag(FileAttributes.ReparsePoint)
               && _customCleanupStore.CanSave(node.Path)
            ? new CustomCleanupEntry(node.Path, node.IsDirectory)
            : null;
    }

    /// <summary>
    /// `Remove` returns false when the path is absent, in which case it is added; a second toggle
    /// on the same path, in any casing, removes it again.
    /// </summary>
    private void ToggleCustomCleanupSelection(object? parameter)
    {
        if (_customCleanupSelection is not { } selection ||
            GetCustomCleanupEntry(parameter) is not { } entry)
        {
            return;
        }

        if (!selection.Remove(entry.Path))
        {
            selection.Add(entry.Path, entry);
        }

        NotifyCustomCleanupSelectionChanged();
    }

    /// <summary>
    /// The entries are copied before the await. The saving flag disables every cleanup command
    /// until the `finally` block clears it.
    /// </summary>
    private async Task SaveCustomCleanupSelectionAsync()
    {
        if (_customCleanupSelection is not { } selection)
        {
            return;
        }

        var entries = selection.Values.ToArray();
        _isSavingCustomCleanupSelection = true;
        RaiseCustomCleanupCommands();
        try
        {
            var added = await _customCleanupStore.AddAsync(entries);
            // If the selection object was replaced or cleared during the save, the state and
            // status are left alone.
            if (!ReferenceEquals(_customCleanupSelection, selection))
            {
                return;
            }

            ResetCustomCleanupSelection();
            // A result of zero means every chosen item was already in the list.
            StatusText = added > 0
                ? L.F($"已将 {added:N0} 项加入清理清单。")
                : L.T("所选项目已在清理清单中。");
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException)
        {
            if (ReferenceEquals(_customCleanupSelection, selection))
            {
                StatusText = L.T("无法保存清理清单，请重试。");
            }
        }
        finally
        {
            _isSavingCustomCleanupSelection = false;
            RaiseCustomCleanupCommands();
        }
    }

    private void ResetCustomCleanupSelection()
    {
        if (_customCleanupSelection is null)
        {
            return;
        }

        _customCleanupSelection = null;
        NotifyCustomCleanupSelectionChanged();
    }

    /// <summary>
    /// The snapshot is rebuilt before the notifications so bindings read the new set. The analysis
    /// commands are re-queried too, through null-conditional calls, because their enablement is
    /// re-read on each selection change.
    /// </summary>
    private void NotifyCustomCleanupSelectionChanged()
    {
        CustomCleanupSelectedPaths = _customCleanupSelection
            ?.Keys.ToFrozenSet(StringComparer.OrdinalIgnoreCase);
        OnPropertyChanged(nameof(IsCustomCleanupSelectionMode));
        OnPropertyChanged(nameof(CustomCleanupSelectedPaths));
        OnPropertyChanged(nameof(CustomCleanupSelectionCount));
        OnPropertyChanged(nameof(IsTreemapContextMenuEnabled));
        RaiseCustomCleanupCommands();
        ReanalyzeWithoutMemoryCommand?.RaiseCanExecuteChanged();
        AnalyzeCommand?.RaiseCanExecuteChanged();
    }

    private void RaiseCustomCleanupCommands()
    {
        BeginCustomCleanupSelectionCommand?.RaiseCanExecuteChanged();
        ToggleCustomCleanupSelectionCommand?.RaiseCanExecuteChanged();
        SaveCustomCleanupSelectionCommand?.RaiseCanExecuteChanged();
        CancelCustomCleanupSelectionCommand?.RaiseCanExecuteChanged();
    }

    private void OnPresentationLanguageChanged(object? sender, PropertyChangedEventArgs e) =>
        RunOnLanguageThread(RefreshLocalizedPresentation);

    /// <summary>
    /// Does nothing after dispose. The backing fields are written directly, and the final
    /// `OnPropertyChanged(null)` notifies every property at once.
    /// </summary>
    private void RefreshLocalizedPresentation()
    {
        if (_isDisposed)
        {
            return;
        }

        RefreshCompletedScanFeedback();
        RefreshSharedSummaryLanguage();
        if (_usageReport is not null && _usageProvider is not null)
        {
            SetAiUsageFeedback(_usageReport, _usageProvider);
        }

        if (_formatAnalysisFeedback is not null)
        {
            var previousFeedback = _lastRenderedAnalysisFeedback;
            var newFeedback = _formatAnalysisFeedback();
            // Stored texts are replaced only while they still show the previous analysis feedback,
            // so a newer, unrelated status is not overwritten.
            if (_statusText == previousFeedback)
            {
                _statusText = newFeedback;
            }
            if (_lastAnalysisSummaryText == previousFeedback)
            {
                _lastAnalysisSummaryText = newFeedback;
            }
            _lastRenderedAnalysisFeedback = newFeedback;
        }

        if (_scanReport is { } report)
        {
            RebuildScanReadIssueRows(report);
        }
        RebuildVisibleVisualExplorerItems(false);
        OnPropertyChanged(null);
    }
    private void CaptureCompletedScanFeedback(ScanResult result)
    {
        _completedScanResult = result;
        RefreshCompletedScanFeedback(forceStatus: true);
    }

    /// <summary>
    /// Status is replaced only when forced or while it still shows the last rendered scan text, so
    /// a language change keeps later messages. The rendered text is recorded for that comparison
    /// next time. A complete scan with no skipped reparse points clears the terminal state.
    /// </summary>
    private void RefreshCompletedScanFeedback(bool forceStatus = false)
    {
        if (_completedScanResult is not { } result)
        {
            return;
        }

        var skippedReparsePointCount = result.SkippedReparsePointCount;
        string feedback;
        string? terminalState;
        string? terminalDetail;
        if (result.IsPartial)
        {
            feedback = L.F($"部分扫描：共读取 {result.FilesScanned} 个文件 / {result.DirectoriesScanned} 个目录；{result.ScanIssueCount} 处路径遇到读取问题。{(skippedReparsePointCount > 0 ? L.F($" 按扫描策略跳过了 {skippedReparsePointCount} 个重解析点（如符号链接或挂载点）。") : string.Empty)}");
            terminalState = L.T("部分扫描");
            terminalDetail = L.F($"有 {result.ScanIssueCount} 处路径遇到读取问题，点击“扫描报告”查看路径与原因。无法据此确定未读内容的大小。按扫描策略跳过的重解析点：{skippedReparsePointCount} 个。已扫描到的文件仍可正常查看和分析。");
        }
        else
        {
            var skippedSuffix = skippedReparsePointCount > 0
                ? L.F($"（跳过 {skippedReparsePointCount} 个重解析点）")
                : string.Empty;
            feedback = L.F($"扫描完成{skippedSuffix}，共 {result.FilesScanned} 个文件 / {result.DirectoriesScanned} 个目录。");
            terminalState = skippedReparsePointCount > 0 ? L.F($"扫描完成{skippedSuffix}") : null;
            terminalDetail = skippedReparsePointCount > 0
                ? L.T("这些重解析点按当前扫描策略排除，未纳入文件树和 AI 候选。")
                : null;
        }

        // The estimated-storage note is appended after either the partial or the complete message.
        if (result.EstimatedStorageItemCount > 0)
        {
            feedback += " " + L.F($"有 {result.EstimatedStorageItemCount} 项无法完整读取分配量或文件身份，占用包含估算；详情中标出了对应条目。");
        }

        if (forceStatus || _statusText == _lastRenderedCompletedScanStatus)
        {
            StatusText = feedback;
        }

        _lastRenderedCompletedScanStatus = feedback;
        SetScanTerminalStatus(terminalState, terminalDetail);
    }

    public string SelectedLanguage
    {
        get => L.Current.Language;
        set
        {
            // Input is normalized first, so an equivalent language value does nothing and triggers
            // no save.
            var normalized = L.Normalize(value);
            if (normalized == L.Current.Language)
            {
                return;
            }

            L.SetLanguage(normalized);
            OnPropertyChanged(nameof(SelectedLanguage));
            SaveSettingsDeferred();
        }
    }

    /// <summary>
    /// Behaves like a radio button: setting false does nothing, and only a true value switches the
    /// language.
    /// </summary>
    public bool IsChineseLanguage { get => !L.IsEnglish; set { if (value) SelectedLanguage = "zh"; } }
    public bool IsEnglishLanguage { get => L.IsEnglish; set { if (value) SelectedLanguage = "en"; } }
}
