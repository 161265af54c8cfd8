/*
 * Prepares a file-system tree and its treemap rectangles for display. TreemapDisplayTreeBuilder
 * reshapes the tree first. It keeps the leading and sufficiently large children of each folder and
 * folds the rest into a synthetic node tagged "aggregate". It also empties folders that are too
 * deep or too evenly spread. TreemapDisplayPlanner lays the root out in the viewport with the
 * squarified engine. TreemapDisplayReducer then drops rectangles that sit inside containers too
 * crowded or too small to show their contents; because aggregate paths are not path prefixes of
 * their members, the reducer finds those members by walking children.
 */
using DiskLens.Core.Models;

namespace DiskLens.Core.Layout;

/// <summary>
/// ShouldCollapse takes the larger of edge and label limits, so with these defaults a container
/// needs width at least 88 and height at least 26; since 88 × 26 = 2288, the 1600 area limit only
/// decides anything when the label limits are lowered.
/// </summary>
public sealed record TreemapDisplayOptions(
    int MaxVisibleChildrenPerRegion = 24,
    double MinVisibleEdge = 14,
    double MinVisibleArea = 1600,
    double MinLabelWidth = 88,
    double MinLabelHeight = 26);

public sealed record TreemapDisplayPlan(
    FileSystemNode DisplayRoot,
    IReadOnlyList<TreemapRectangle> Rectangles);

public sealed class TreemapDisplayReducer
{
    /// <summary>
    /// Returns the same list when it is empty. A collapsed container's own rectangle is kept; only
    /// the rectangles inside it are removed.
    /// </summary>
    public IReadOnlyList<TreemapRectangle> Reduce(
        IReadOnlyList<TreemapRectangle> rectangles,
        TreemapDisplayOptions options)
    {
        if (rectangles.Count == 0)
        {
            return rectangles;
        }

        var collapsedContainers = new List<FileSystemNode>();
        var reduced = new List<TreemapRectangle>(rectangles.Count);

        // Shallower rectangles are visited first, so a container is recorded as collapsed before
        // any deeper rectangle is tested against it. Within one depth, larger areas come first.
        foreach (var rectangle in rectangles
                     .OrderBy(item => item.Depth)
                     .ThenByDescending(item => item.Width * item.Height))
        {
            if (collapsedContainers.Any(node => IsDescendantNode(rectangle.Node, node)))
            {
                continue;
            }

            reduced.Add(rectangle);

            // Files and empty folders are never recorded as collapsed containers.
            if (!rectangle.Node.IsDirectory || rectangle.Node.Children.Count == 0)
            {
                continue;
            }

            if (!ShouldCollapse(rectangle, options))
            {
                continue;
            }

            collapsedContainers.Add(rectangle.Node);
        }

        return reduced;
    }

    private static bool ShouldCollapse(TreemapRectangle rectangle, TreemapDisplayOptions options)
    {
        var minWidth = Math.Max(options.MinVisibleEdge, options.MinLabelWidth);
        var minHeight = Math.Max(options.MinVisibleEdge, options.MinLabelHeight);

        // Math.Max(1, ...) keeps a zero or negative limit from collapsing every folder. With the
        // default of 24, a folder with 30 children collapses whatever its size.
        return rectangle.Node.Children.Count > Math.Max(1, options.MaxVisibleChildrenPerRegion)
               || rectangle.Width < minWidth
               || rectangle.Height < minHeight
               || rectangle.Width * rectangle.Height < options.MinVisibleArea;
    }

    private static bool IsDescendantNode(FileSystemNode candidateNode, FileSystemNode collapsedNode)
    {
        // 聚合节点的路径不是其子项路径的前缀，不能用路径前缀判断后代关系
        if (collapsedNode.RiskTags.Contains("aggregate"))
        {
            return collapsedNode.Children.Any(child => ContainsNodePath(child, candidateNode.Path));
        }

        // The direct-child check catches an aggregate child, whose path "parent::aggregate::N"
        // does not start with the parent path plus a separator.
        return IsDescendantPath(candidateNode.Path, collapsedNode.Path)
               || collapsedNode.Children.Any(child => string.Equals(child.Path, candidateNode.Path, StringComparison.Ordinal));
    }

    private static bool ContainsNodePath(FileSystemNode node, string candidatePath)
    {
        if (string.Equals(node.Path, candidatePath, StringComparison.Ordinal))
        {
            return true;
        }

        // An aggregate node's path is not a prefix of its members' paths, so nesting under it is
        // found only through the recursive child search below.
        if (!node.RiskTags.Contains("aggregate") && IsDescendantPath(candidatePath, node.Path))
        {
            return true;
        }

        return node.Children.Any(child => ContainsNodePath(child, candidatePath));
    }

    private static bool IsDescendantPath(string candidatePath, string ancestorPath)
    {
        // Trailing separators are trimmed and then one is re-added, so "C:\Data\" and "C:\Data"
        // both match "C:\Data\a.txt" but not "C:\Database". A root such as "/" trims to empty and
        // is treated as having no descendants. The comparison is ordinal and therefore
        // case-sensitive.
        var normalizedParent = ancestorPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (string.IsNullOrWhiteSpace(normalizedParent))
        {
            return false;
        }

        var withDirectorySeparator = normalizedParent + Path.DirectorySeparatorChar;
        var withAltDirectorySeparator = normalizedParent + Path.AltDirectorySeparatorChar;
        return candidatePath.StartsWith(withDirectorySeparator, StringComparison.Ordinal)
               || candidatePath.StartsWith(withAltDirectorySeparator, StringComparison.Ordinal);
    }
}

public sealed class TreemapDisplayPlanner
{
    private readonly ITreemapLayoutEngine _layoutEngine = new SquarifiedTreemapLayoutEngine();

    public TreemapDisplayPlan Plan(FileSystemNode root, TreemapDisplayPlannerOptions options)
    {
        // Negative sizes become 0, and any zero dimension yields no rectangles. Depth is clamped
        // to 1–12 before layout.
        var viewportWidth = Math.Max(0, options.ViewportWidth);
        var viewportHeight = Math.Max(0, options.ViewportHeight);

        var rectangles = viewportWidth > 0 && viewportHeight > 0
            ? _layoutEngine.Layout(
                root,
                0,
                0,
                viewportWidth,
                viewportHeight,
                Math.Clamp(options.MaxDepth, 1, 12))
            : Array.Empty<TreemapRectangle>();

        return new TreemapDisplayPlan(root, rectangles);
    }
}

public sealed record TreemapDisplayPlannerOptions(
    double ViewportWidth,
    double ViewportHeight,
    int MaxDepth,
    int MaxVisibleChildrenPerRegion,
    int CompactionLevel,
    bool IsScanning,
    bool IsOverviewMode);

public sealed class TreemapDisplayTreeBuilder
{
    private const string AggregatePathSuffix = "::aggregate::";

    public FileSystemNode Build(
        FileSystemNode root,
        int maxVisibleChildrenPerRegion,
        double minVisibleChildShareOfParent = 0,
        double minReadableChildrenRatioForExpansion = 0,
        int maxBuildDepth = int.MaxValue)
    {
        // The limit is at least 2, both ratios are clamped to [0, 0.95], and the depth is at least
        // 1. The default ratios of 0 disable the share filter and the readability collapse.
        var limit = Math.Max(2, maxVisibleChildrenPerRegion);
        var minShare = Math.Clamp(minVisibleChildShareOfParent, 0, 0.95);
        var minReadableRatio = Math.Clamp(minReadableChildrenRatioForExpansion, 0, 0.95);
        var maxDepth = Math.Max(1, maxBuildDepth);
        return BuildCore(root, limit, minShare, minReadableRatio, currentDepth: 0, maxBuildDepth: maxDepth);
    }

    private static FileSystemNode BuildCore(
        FileSystemNode node,
        int limit,
        double minShare,
        double minReadableRatio,
        int currentDepth,
        int maxBuildDepth)
    {
        if (!node.IsDirectory || node.Children.Count == 0)
        {
            return node;
        }

        if (currentDepth >= maxBuildDepth)
        {
            // 深层目录给更晚阶段按需生成，避免首屏一次性递归全树。
            return node with { Children = Array.Empty<FileSystemNode>() };
        }

        var children = node.Children.ToArray();
        // The first two children in their given order stay visible whatever their share; this
        // method does no sorting.
        var leadCount = Math.Min(2, children.Length);
        var visibleChildren = new List<FileSystemNode>(children.Length);
        var overflowChildren = new List<FileSystemNode>();

        for (var index = 0; index < children.Length; index++)
        {
            var child = children[index];
            // Every child is rebuilt recursively, even one that later lands in the aggregate.
            var preparedChild = BuildCore(child, limit, minShare, minReadableRatio, currentDepth + 1, maxBuildDepth);
            // A parent of size 0 or less gives every child a share of 1, keeping all of them
            // visible. For a parent of 1000 bytes and minShare 0.05, a 30-byte child has a share
            // of 0.03 and overflows.
            var shareOfParent = node.SizeBytes <= 0 ? 1 : child.SizeBytes / (double)node.SizeBytes;

            if (index < leadCount || shareOfParent >= minShare)
            {
                visibleChildren.Add(preparedChild);
            }
            else
            {
                overflowChildren.Add(preparedChild);
            }
        }

        var readableRatio = children.Length == 0 ? 1 : visibleChildren.Count / (double)children.Length;
        // The root is never emptied here. For example, 10 children with 2 visible gives a ratio of
        // 0.2; with a ratio limit of 0.5, the folder is returned empty.
        if (currentDepth > 0 && children.Length >= 6 && minReadableRatio > 0 && readableRatio < minReadableRatio)
        {
            // 平均分布且可读子项少的文件夹：收起为正常父单元（不进入聚合说明），便于继续向下钻取
            return node with { Children = Array.Empty<FileSystemNode>() };
        }

        if (overflowChildren.Count > 0)
        {
            // One slot is reserved for the aggregate; with limit 24, at most 23 stay visible.
            // Trailing visible children move to the front of the overflow list, so the original
            // order is kept.
            var finalVisibleCapacity = Math.Max(1, limit - 1);
            while (visibleChildren.Count > finalVisibleCapacity)
            {
                overflowChildren.Insert(0, visibleChildren[^1]);
                visibleChildren.RemoveAt(visibleChildren.Count - 1);
            }
        }
        else if (visibleChildren.Count > limit)
        {
            // For example, 30 children under limit 24 leave 23 visible and 7 in overflow, and the
            // aggregate becomes the 24th.
            overflowChildren.AddRange(visibleChildren.Skip(limit - 1));
            visibleChildren = visibleChildren.Take(limit - 1).ToList();
        }

        // A single overflow child is shown directly rather than wrapped in a one-item aggregate.
        if (overflowChildren.Count == 1 && visibleChildren.Count < limit)
        {
            visibleChildren.Add(overflowChildren[0]);
        }
        else if (overflowChildren.Count > 1)
        {
            visibleChildren.Add(CreateAggregateNode(node, overflowChildren));
        }

        // The record copy keeps every other property of the original node.
        return node with { Children = visibleChildren };
    }

    private static FileSystemNode CreateAggregateNode(FileSystemNode parent, IReadOnlyList<FileSystemNode> children)
    {
        var count = children.Count;
        // The size is the sum of the member sizes, so the aggregate's area in the layout matches
        // what it replaces. Its path, such as "C:\Data::aggregate::7", and its "aggregate" tag are
        // what TreemapDisplayReducer relies on.
        var totalSize = children.Sum(child => child.SizeBytes);
        var normalizedParent = parent.Path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        return new FileSystemNode(
            Path: $"{normalizedParent}{AggregatePathSuffix}{count}",
            Name: $"其余 {count} 项",
            Extension: string.Empty,
            SizeBytes: totalSize,
            Attributes: FileAttributes.Directory,
            CreatedAt: null,
            ModifiedAt: null,
            IsDirectory: true,
            IsProtectedLocation: false,
            RiskTags: ["aggregate"],
            Children: children);
    }
}
