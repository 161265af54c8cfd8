/*
 * Prepares explorer items for display. It recursively rebuilds each item, re-localizing subtitles
 * and narrowing overflow aggregates under file or folder filters, then filters, sorts by the
 * chosen mode, moves overflow aggregates to the end and marks the selected path. Sort and filter
 * modes are Chinese string values. An unrecognized sort mode sorts by size, descending, and an
 * unrecognized filter keeps everything.
 */
using DiskLens.Core.Models;
using DiskLens.Core.Visualization;
using DiskLens.App.Localization;

namespace DiskLens.App.Models;

public static class VisualExplorerPresentation
{
    public const string DefaultSortMode = "大小";
    public const string DefaultFilterMode = "全部项目";

    public static IReadOnlyList<VisualExplorerItem> Apply(
        IEnumerable<VisualExplorerItem> items,
        string sortMode,
        string filterMode,
        string? selectedPath = null)
    {
        return ApplyCore(items, sortMode, filterMode, selectedPath);
    }

    private static IReadOnlyList<VisualExplorerItem> ApplyCore(
        IEnumerable<VisualExplorerItem> items,
        string sortMode,
        string filterMode,
        string? selectedPath)
    {
        // Projection runs before filtering, so each item's children are already filtered when
        // MatchesFilter tests the parent.
        var projected = items.Select(item => ProjectItem(item, sortMode, filterMode, selectedPath))
            .Where(item => MatchesFilter(item, filterMode));
        var ordered = sortMode switch
        {
            "名称" => projected.OrderBy(item => item.DisplayNode.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.DisplayNode.Name, StringComparer.Ordinal),
            "项目数" => projected.OrderByDescending(GetItemCount)
                .ThenByDescending(item => item.DisplayNode.SizeBytes),
            _ => projected.OrderByDescending(item => item.DisplayNode.SizeBytes)
        };
        // OrderBy is stable and puts false first, so overflow aggregates sink to the end while
        // each group keeps its sort order.
        return ordered.OrderBy(item => DisplayNodeMetadata.IsOverflow(item.DisplayNode))
            .Select(item => item with
            {
                IsSelected = !string.IsNullOrWhiteSpace(selectedPath) &&
                    string.Equals(item.DisplayNode.Path, selectedPath, StringComparison.Ordinal)
            })
            .ToArray();
    }

    private static VisualExplorerItem ProjectItem(VisualExplorerItem item, string? sortMode, string filterMode, string? selectedPath)
    {
        var node = FilterOverflowItems(item.DisplayNode, filterMode);
        var isOverflow = DisplayNodeMetadata.IsOverflow(node);
        // The overflow subtitle gives the number of children that opening the aggregate will show,
        // capped at MaximumVisibleItemsPerFolder.
        var subtitle = isOverflow
            ? L.F($"点击继续查看其中最大的 {Math.Min(VisualExplorerBuilder.MaximumVisibleItemsPerFolder, node.Children.Count):N0} 项")
            : L.T(item.SubtitleText);
        return item with
        {
            Children = ApplyCore(item.Children, sortMode!, filterMode, selectedPath),
            DisplayNode = node,
            SizeText = isOverflow ? FormatBytes(node.SizeBytes) : item.SizeText,
            SubtitleText = subtitle,
            TooltipPathText = isOverflow
                ? L.F($"上级目录：{DisplayNodeMetadata.GetOverflowParentPath(node)}\n{subtitle}")
                : item.TooltipPathText
        };
    }

    private static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var index = 0;
        // Divides by 1024 until the value is below 1024 or the unit is TB. For example, 1,572,864
        // becomes "1.5 MB", and "0.##" drops trailing zeros.
        while (value >= 1024 && index < units.Length - 1)
        {
            value /= 1024;
            index++;
        }
        return $"{value:0.##} {units[index]}";
    }

    private static FileSystemNode FilterOverflowItems(FileSystemNode node, string filter)
    {
        // Only overflow aggregates under the "文件" or "文件夹" filter are rebuilt. Every other node
        // passes through unchanged.
        if (!DisplayNodeMetadata.IsOverflow(node) || filter is not ("文件" or "文件夹"))
        {
            return node;
        }
        var children = node.Children.Where(child => child.IsDirectory == (filter == "文件夹")).ToArray();
        return node with
        {
            // 聚合块的名称依赖当前语言，重新计算时必须与界面语言保持一致。
            Name = L.F($"其余 {children.Length:N0} 项"),
            Children = children,
            SizeBytes = children.Sum(child => child.SizeBytes),
            LogicalSizeBytes = node.LogicalSizeBytes is null
                ? null
                : children.Sum(child => child.LogicalSizeBytes ?? child.SizeBytes)
        };
    }

    private static bool MatchesFilter(VisualExplorerItem item, string filterMode)
    {
        // An aggregate stays if any child has the requested kind. Other items stay if they match
        // the kind or still have children after their own filtering, so folders that hold matches
        // stay visible.
        return DisplayNodeMetadata.IsOverflow(item.DisplayNode)
            ? filterMode switch
            {
                "文件" => item.DisplayNode.Children.Any(child => !child.IsDirectory),
                "文件夹" => item.DisplayNode.Children.Any(child => child.IsDirectory),
                _ => true
            }
            : filterMode switch
            {
                "文件夹" => item.Kind == VisualExplorerItemKind.Directory || item.Children.Count > 0,
                "文件" => item.Kind == VisualExplorerItemKind.File || item.Children.Count > 0,
                "聚合块" or "更多项目" => item.Kind == VisualExplorerItemKind.Aggregate || item.Children.Count > 0,
                _ => true
            };
    }

    private static long GetItemCount(VisualExplorerItem item)
    {
        // The "项目数" sort counts all descendant files and directories together.
        return item.DisplayNode.DescendantFileCount + item.DisplayNode.DescendantDirectoryCount;
    }
}
