/*
 * Turns a scanned FileSystemNode tree into VisualExplorerItem tiles, either as nested folders down
 * to a clamped depth through Build, or as a flat list of matches sorted by size through
 * BuildFlatMatches. Build hands each directory to BuildItems, which orders and caps the children
 * through BuildDisplayChildren, and BuildItem fills in kind, weight, size text, subtitle, tooltip
 * and palette, recursing back into BuildItems while depth allows. Folders with more than 50
 * children have the rest folded into one synthetic node tagged "aggregate", whose path carries an
 * "::aggregate::" marker that later steps look for. A palette is picked from each top-level
 * folder's name and passed down unchanged, so every nested tile takes its color family from its
 * top-level region.
 */
namespace DiskLens.Core.Visualization;

using DiskLens.Core.Models;

public sealed class VisualExplorerBuilder
{
    /// <summary>
    /// A folder therefore yields at most 51 display items: the 50 largest children plus one
    /// aggregate node.
    /// </summary>
    public const int MaximumVisibleItemsPerFolder = 50;

    /// <summary>
    /// Root itself is left out when it is a directory and kept when it is a file. Aggregate nodes
    /// and non-matches are dropped, duplicate paths are reduced to the first one (ignoring case),
    /// and the rest are sorted by size, then by path. Example: matches B (10 bytes), a (30) and C
    /// (30) come out as a, C, B.
    /// </summary>
    public IReadOnlyList<VisualExplorerItem> BuildFlatMatches(
        FileSystemNode root,
        Func<FileSystemNode, bool> matches)
    {
        IEnumerable<FileSystemNode> candidates = root.IsDirectory
            ? root.Children.SelectMany(child => child.DescendantsAndSelf())
            : root.DescendantsAndSelf();

        FileSystemNode[] nodes = [.. candidates
            .Where(node => !node.RiskTags.Contains("aggregate") && matches(node))
            .DistinctBy(node => node.Path, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(node => node.SizeBytes)
            .ThenBy(node => node.Path, StringComparer.OrdinalIgnoreCase)];

        // A maxDepth of 1 makes BuildItem's check depth < maxDepth - 1 false, so no child items
        // are built, and a null expanded path leaves IsOnExpandedBranch false. DisplayNode is a
        // copy of the node with its children removed.
        return [.. nodes.Select((node, index) => BuildItem(
            node,
            null,
            1,
            0,
            index,
            nodes.Length,
            GetRootPalette(node, index)) with
        {
            DisplayNode = node with { Children = Array.Empty<FileSystemNode>() },
        })];
    }

    public IReadOnlyList<VisualExplorerItem> Build(
        FileSystemNode root,
        VisualExplorerOptions options)
    {
        // Depth counts tile levels, starting at 0 for root's children, and nesting continues while
        // depth < maxDepth - 1. With MaxDepth 3 the levels are 0, 1 and 2, and MaxDepth 1 gives a
        // flat top level.
        int maxDepth = Math.Clamp(options.MaxDepth, 1, 12);

        // A file root becomes a single item. A directory root is not itself an item: its children
        // form the top level.
        if (!root.IsDirectory)
        {
            return
            [
                BuildItem(root, options.ExpandedPath, maxDepth, 0, 0, 1, VisualExplorerPalette.Other),
            ];
        }

        return BuildItems(
            root,
            options.ExpandedPath,
            maxDepth,
            0,
            inheritedPalette: null);
    }

    /// <summary>
    /// inheritedPalette is null only at the top level, so GetRootPalette runs there alone. Deeper
    /// levels reuse the parent's region palette. siblingCount includes any aggregate node added by
    /// BuildDisplayChildren.
    /// </summary>
    private IReadOnlyList<VisualExplorerItem> BuildItems(
        FileSystemNode parent,
        string? expandedPath,
        int maxDepth,
        int depth,
        VisualExplorerPalette? inheritedPalette)
    {
        IReadOnlyList<FileSystemNode> displayChildren = BuildDisplayChildren(parent);

        return
        [
            .. displayChildren.Select((child, index) =>
                BuildItem(
                    child,
                    expandedPath,
                    maxDepth,
                    depth,
                    index,
                    displayChildren.Count,
                    inheritedPalette ?? GetRootPalette(child, index))),
        ];
    }

    private VisualExplorerItem BuildItem(
        FileSystemNode node,
        string? expandedPath,
        int maxDepth,
        int depth,
        int index,
        int siblingCount,
        VisualExplorerPalette palette)
    {
        bool isOnExpandedBranch = IsOnExpandedBranch(node, expandedPath);
        IReadOnlyList<VisualExplorerItem> childItems;
        // These produce no child items: files, empty folders, nodes that
        // DisplayNodeMetadata.IsOverflow reports, and any node at the last allowed depth.
        if (node.IsDirectory &&
            !DisplayNodeMetadata.IsOverflow(node) &&
            node.Children.Count > 0 &&
            depth < maxDepth - 1)
        {
            // The region palette is passed down, not this tile's palette, so nested folders all
            // derive their colors from the same top-level region.
            childItems = BuildItems(node, expandedPath, maxDepth, depth + 1, palette);
        }
        else
        {
            childItems = Array.Empty<VisualExplorerItem>();
        }

        return new VisualExplorerItem(
            Node: node,
            Kind: GetKind(node),
            Weight: GetWeight(depth, index, siblingCount),
            Depth: depth,
            SizeText: FormatBytes(node.SizeBytes),
            SubtitleText: CreateSubtitleText(node),
            TooltipPathText: CreateTooltipPathText(node),
            IsOnExpandedBranch: isOnExpandedBranch,
            Children: childItems)
        {
            Palette = GetTilePalette(node, depth, palette),
        };
    }

    /// <summary>
    /// Aggregates and files get Other. Directory names are trimmed and compared ignoring case, and
    /// any name starting with "Program Files" counts as Applications. Unrecognized names alternate
    /// by sibling index: 0 gives Other, 1 gives Shared, 2 gives Other again.
    /// </summary>
    private static VisualExplorerPalette GetRootPalette(FileSystemNode node, int index)
    {
        if (!node.IsDirectory || node.RiskTags.Contains("aggregate"))
        {
            return VisualExplorerPalette.Other;
        }

        string name = node.Name.Trim();

        if (name.Equals("Users", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("Documents and Settings", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("Home", StringComparison.OrdinalIgnoreCase))
        {
            return VisualExplorerPalette.UserSpace;
        }

        if (name.Equals("Windows", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("System", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("$Recycle.Bin", StringComparison.OrdinalIgnoreCase))
        {
            return VisualExplorerPalette.System;
        }

        if (name.Equals("ProgramData", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("Public", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("Shared", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("Common", StringComparison.OrdinalIgnoreCase))
        {
            return VisualExplorerPalette.Shared;
        }

        if (name.StartsWith("Program Files", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("Applications", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("Apps", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("Games", StringComparison.OrdinalIgnoreCase))
        {
            return VisualExplorerPalette.Applications;
        }

        return index % 2 == 0
            ? VisualExplorerPalette.Other
            : VisualExplorerPalette.Shared;
    }

    private static VisualExplorerPalette GetTilePalette(
        FileSystemNode node,
        int depth,
        VisualExplorerPalette regionPalette)
    {
        // Top-level tiles and every file keep the region palette; only nested folders switch to a
        // folder variant.
        if (depth == 0 || !node.IsDirectory)
        {
            return regionPalette;
        }

        // Inside a user region, Downloads and Games map to UserMoss, Documents to UserSlate, and
        // any other folder to UserFolder. Names here are not trimmed.
        if (regionPalette == VisualExplorerPalette.UserSpace)
        {
            if (node.Name.Equals("Downloads", StringComparison.OrdinalIgnoreCase) ||
                node.Name.Equals("Games", StringComparison.OrdinalIgnoreCase))
            {
                return VisualExplorerPalette.UserMoss;
            }

            if (node.Name.Equals("Documents", StringComparison.OrdinalIgnoreCase))
            {
                return VisualExplorerPalette.UserSlate;
            }

            return VisualExplorerPalette.UserFolder;
        }

        return regionPalette switch
        {
            VisualExplorerPalette.System => VisualExplorerPalette.SystemFolder,
            VisualExplorerPalette.Applications => VisualExplorerPalette.ApplicationsFolder,
            VisualExplorerPalette.Shared => VisualExplorerPalette.SharedFolder,
            _ => VisualExplorerPalette.OtherFolder,
        };
    }

    private static IReadOnlyList<FileSystemNode> BuildDisplayChildren(FileSystemNode parent)
    {
        if (!parent.IsDirectory || parent.Children.Count == 0)
        {
            return Array.Empty<FileSystemNode>();
        }

        // Ties on size are broken by name ignoring case, then by ordinal path, so the order is the
        // same on every run. Example: 120 children give the 50 largest plus one aggregate holding
        // the other 70 and their total size, while exactly 50 are returned unchanged.
        FileSystemNode[] ordered = [.. parent.Children
            .OrderByDescending(child => child.SizeBytes)
            .ThenBy(child => child.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(child => child.Path, StringComparer.Ordinal)];

        if (ordered.Length <= MaximumVisibleItemsPerFolder)
        {
            return ordered;
        }

        List<FileSystemNode> visible = [.. ordered.Take(MaximumVisibleItemsPerFolder)];
        FileSystemNode[] overflow = [.. ordered.Skip(MaximumVisibleItemsPerFolder)];

        visible.Add(CreateAggregateNode(
            parent,
            $"其余 {overflow.Length:N0} 项",
            "overflow",
            overflow,
            overflow.Sum(child => child.SizeBytes)));

        return visible;
    }

    private static FileSystemNode CreateAggregateNode(
        FileSystemNode parent,
        string name,
        string key,
        IReadOnlyList<FileSystemNode> children,
        long sizeBytes)
    {
        // Trailing separators are removed before the marker is appended. A drive root gets its
        // separator back, so on Windows "C:\" yields "C:\::aggregate::overflow" and "C:\Data\"
        // yields "C:\Data::aggregate::overflow".
        string parentPath = parent.Path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string? rootPath = Path.GetPathRoot(parent.Path);

        if (!string.IsNullOrWhiteSpace(rootPath) &&
            string.Equals(parentPath, rootPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
        {
            parentPath = rootPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        return new FileSystemNode(
            Path: parentPath + "::aggregate::" + key,
            Name: name,
            Extension: string.Empty,
            SizeBytes: sizeBytes,
            Attributes: FileAttributes.Directory,
            CreatedAt: null,
            ModifiedAt: null,
            IsDirectory: true,
            IsProtectedLocation: false,
            RiskTags: ["aggregate", "display-overflow"],
            Children: children)
        {
            LogicalSizeBytes = parent.LogicalSizeBytes is null
                ? null
                : children.Sum(child => child.LogicalSizeBytes ?? child.SizeBytes),
        };
    }

    private static VisualExplorerItemKind GetKind(FileSystemNode node)
    {
        if (node.RiskTags.Contains("aggregate"))
        {
            return VisualExplorerItemKind.Aggregate;
        }

        return node.IsDirectory ? VisualExplorerItemKind.Directory : VisualExplorerItemKind.File;
    }

    /// <summary>
    /// Hero is given only to the first top-level tile when it has siblings, so a lone top-level
    /// child is Standard. At any depth, indexes 0–2 are Standard and 3 onward are Compact.
    /// </summary>
    private static VisualExplorerItemWeight GetWeight(int depth, int index, int siblingCount)
    {
        if (depth == 0 && index == 0 && siblingCount > 1)
        {
            return VisualExplorerItemWeight.Hero;
        }

        return index > 2 ? VisualExplorerItemWeight.Compact : VisualExplorerItemWeight.Standard;
    }

    private static bool IsOnExpandedBranch(FileSystemNode node, string? expandedPath)
    {
        // A blank expanded path marks no branch. Otherwise a node is on the branch when it is the
        // expanded path itself or an ancestor of it.
        if (string.IsNullOrWhiteSpace(expandedPath))
        {
            return false;
        }

        if (string.Equals(node.Path, expandedPath, StringComparison.Ordinal))
        {
            return true;
        }

        // Aggregate paths are synthetic, so prefix checks on them fail. They match instead when
        // the expanded path is a nested aggregate built from this one, or when one of their
        // children at any depth contains it.
        if (node.RiskTags.Contains("aggregate"))
        {
            return expandedPath.StartsWith(node.Path + "::aggregate::", StringComparison.Ordinal) ||
                   node.Children.Any(child => ContainsPath(child, expandedPath));
        }

        return IsDescendantPath(expandedPath, node.Path);
    }

    /// <summary>
    /// A non-aggregate node matches by prefix without descending. When nothing matches, the whole
    /// subtree is walked.
    /// </summary>
    private static bool ContainsPath(FileSystemNode node, string candidatePath)
    {
        if (string.Equals(node.Path, candidatePath, StringComparison.Ordinal))
        {
            return true;
        }

        if (!node.RiskTags.Contains("aggregate") && IsDescendantPath(candidatePath, node.Path))
        {
            return true;
        }

        return node.Children.Any(child => ContainsPath(child, candidatePath));
    }

    /// <summary>
    /// Comparison is ordinal and so case-sensitive. A separator is required after the ancestor, so
    /// "C:\Data2" is not under "C:\Data". An ancestor made only of separators, such as "/", trims
    /// to empty and matches nothing.
    /// </summary>
    private static bool IsDescendantPath(string candidatePath, string ancestorPath)
    {
        string normalizedAncestor = ancestorPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        if (string.IsNullOrWhiteSpace(normalizedAncestor))
        {
            return false;
        }

        if (string.Equals(
                candidatePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                normalizedAncestor,
                StringComparison.Ordinal))
        {
            return true;
        }

        return candidatePath.StartsWith(
                normalizedAncestor + Path.DirectorySeparatorChar,
                StringComparison.Ordinal) ||
            candidatePath.StartsWith(
                normalizedAncestor + Path.AltDirectorySeparatorChar,
                StringComparison.Ordinal);
    }

    private static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        int unitIndex = 0;

        // Division by 1024 stops at TB, so larger sizes stay in TB and negative values stay in B.
        // Example: 1536 gives "1.5 KB" and 0 gives "0 B".
        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        return $"{value:0.##} {units[unitIndex]}";
    }

    /// <summary>
    /// Tags are checked in a fixed order: aggregate, scan-error, error, skipped. Then come files,
    /// empty folders and child counts. For an aggregate the count shown is the smaller of 50 and
    /// its child count, so 70 children show 50.
    /// </summary>
    private static string CreateSubtitleText(FileSystemNode node)
    {
        if (node.RiskTags.Contains("aggregate"))
        {
            return $"点击继续查看其中最大的 {Math.Min(MaximumVisibleItemsPerFolder, node.Children.Count):N0} 项";
        }

        if (node.RiskTags.Contains("scan-error"))
        {
            return "目录读取不完整，详情中可查看错误";
        }

        if (node.RiskTags.Contains("error"))
        {
            return node.IsDirectory ? "目录读取失败，详情中可查看错误" : "文件读取失败，详情中可查看错误";
        }

        if (node.RiskTags.Contains("skipped"))
        {
            return "按扫描策略跳过了重解析点内容";
        }

        if (!node.IsDirectory)
        {
            return "文件";
        }

        if (node.Children.Count == 0)
        {
            return "空目录";
        }

        // Only direct children are counted. Empty folders returned earlier, so at least one of the
        // two counts is nonzero here.
        int folders = node.Children.Count(child => child.IsDirectory);
        int files = node.Children.Count - folders;

        if (files == 0)
        {
            return $"包含 {folders} 个文件夹";
        }

        if (folders == 0)
        {
            return $"包含 {files} 个文件";
        }

        return $"包含 {folders} 个文件夹和 {files} 个文件";
    }

    private static string CreateTooltipPathText(FileSystemNode node)
    {
        if (!node.RiskTags.Contains("aggregate"))
        {
            return node.Path;
        }

        // A missing marker (-1) or one at position 0 leaves no parent path to show, so the
        // fallback label is used.
        int markerIndex = node.Path.IndexOf("::aggregate::", StringComparison.Ordinal);

        if (markerIndex <= 0)
        {
            return "上级目录\n" + CreateSubtitleText(node);
        }

        string visiblePath = node.Path[..markerIndex];

        // A bare drive such as "C:" gets its separator back, giving "C:\".
        if (visiblePath.Length == 2 && visiblePath[1] == Path.VolumeSeparatorChar)
        {
            visiblePath += Path.DirectorySeparatorChar;
        }

        return $"上级目录：{visiblePath}\n{CreateSubtitleText(node)}";
    }
}

/// <summary>
/// MaxDepth is clamped to 1–12 by Build, and its default of 1 yields only the top level. A null
/// ExpandedPath flags no branch.
/// </summary>
public sealed record VisualExplorerOptions(
    long FolderDisplayThresholdBytes = 0,
    string? ExpandedPath = null,
    int MaxDirectFilesPerDirectory = 50,
    int MaxDepth = 1);
