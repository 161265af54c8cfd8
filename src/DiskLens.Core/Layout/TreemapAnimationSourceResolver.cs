/*
 * For each target path, this finds a rectangle from the previous layout to animate from. It uses
 * the same path or, failing that, the nearest ancestor that had a rectangle. Previous rectangles
 * are indexed by normalized path, and each lookup then walks up the target's ancestor chain. An
 * aggregate marker in a path counts as one ancestor step.
 */
using DiskLens.Core.Models;

namespace DiskLens.Core.Layout;

public static class TreemapAnimationSourceResolver
{
    public static IReadOnlyList<TreemapRectangle> ResolveSourceRectangles(
        IReadOnlyList<TreemapRectangle> previousRectangles,
        IReadOnlyList<FileSystemNode> targetNodes)
    {
        // Without previous rectangles or targets, nothing can match.
        if (previousRectangles.Count == 0 || targetNodes.Count == 0)
        {
            return Array.Empty<TreemapRectangle>();
        }

        var previousRectanglesByPath = BuildRectangleMap(previousRectangles);
        var sources = new List<TreemapRectangle>(targetNodes.Count);
        foreach (var targetNode in targetNodes)
        {
            // Targets with no match are skipped, so the result can be shorter than targetNodes and
            // does not line up with it by index.
            var source = ResolveSourceRectangle(previousRectanglesByPath, targetNode.Path);
            if (source is not null)
            {
                sources.Add(source);
            }
        }

        return sources;
    }

    public static IReadOnlyDictionary<string, TreemapRectangle> ResolveSourceRectangleMap(
        IReadOnlyList<TreemapRectangle> previousRectangles,
        IReadOnlyList<TreemapRectangle> targetRectangles)
    {
        if (previousRectangles.Count == 0 || targetRectangles.Count == 0)
        {
            return new Dictionary<string, TreemapRectangle>(StringComparer.Ordinal);
        }

        var previousRectanglesByPath = BuildRectangleMap(previousRectangles);
        var sourceMap = new Dictionary<string, TreemapRectangle>(StringComparer.Ordinal);
        foreach (var targetRectangle in targetRectangles)
        {
            var source = ResolveSourceRectangle(previousRectanglesByPath, targetRectangle.Node.Path);
            if (source is not null)
            {
                // The key is the target's raw path, not its normalized form. A later rectangle
                // with the same path overwrites an earlier entry.
                sourceMap[targetRectangle.Node.Path] = source;
            }
        }

        return sourceMap;
    }

    private static IReadOnlyDictionary<string, TreemapRectangle> BuildRectangleMap(IReadOnlyList<TreemapRectangle> rectangles)
    {
        // Paths are compared after normalization. When several rectangles share a path, the first
        // one in the list wins.
        return rectangles
            .GroupBy(rectangle => NormalizePath(rectangle.Node.Path), StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
    }

    private static TreemapRectangle? ResolveSourceRectangle(
        IReadOnlyDictionary<string, TreemapRectangle> previousRectanglesByPath,
        string targetPath)
    {
        var current = NormalizePath(targetPath);
        // The walk ends on a match or once GetAncestorPath returns null. The null case is caught
        // by IsNullOrWhiteSpace.
        while (!string.IsNullOrWhiteSpace(current))
        {
            if (previousRectanglesByPath.TryGetValue(current, out var match))
            {
                return match;
            }

            current = GetAncestorPath(current);
        }

        return null;
    }

    private static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        // Outer whitespace and trailing separators are removed, so "/data/" and "/data" match.
        var trimmed = path.Trim();
        var normalized = trimmed.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var root = Path.GetPathRoot(trimmed);
        if (string.IsNullOrWhiteSpace(root))
        {
            return normalized;
        }

        var normalizedRoot = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // A bare root keeps its separator. For example, "/" would trim to an empty string, but the
        // root comparison returns "/" instead.
        return string.Equals(normalized, normalizedRoot, StringComparison.OrdinalIgnoreCase)
            ? root
            : normalized;
    }

    private static string? GetAncestorPath(string path)
    {
        // A path containing "::aggregate::" has the text before the last marker as its parent. For
        // example, "/data::aggregate::x" gives "/data".
        var aggregateMarkerIndex = path.LastIndexOf("::aggregate::", StringComparison.Ordinal);
        if (aggregateMarkerIndex >= 0)
        {
            var parentPath = NormalizePath(path[..aggregateMarkerIndex]);
            return string.IsNullOrWhiteSpace(parentPath) || string.Equals(parentPath, path, StringComparison.Ordinal)
                ? null
                : parentPath;
        }

        var parent = Path.GetDirectoryName(path);
        if (string.IsNullOrWhiteSpace(parent))
        {
            // When there is no directory part, the root is tried next.
            var root = Path.GetPathRoot(path);
            if (string.IsNullOrWhiteSpace(root))
            {
                return null;
            }

            var normalizedRoot = NormalizePath(root);
            // Returning null when the candidate equals the current path stops the walk at the root
            // instead of looping forever. For example, "/data/logs" goes to "/data", then "/",
            // then null.
            return string.Equals(normalizedRoot, path, StringComparison.Ordinal) ? null : normalizedRoot;
        }

        var normalizedParent = NormalizePath(parent);
        return string.Equals(normalizedParent, path, StringComparison.Ordinal) ? null : normalizedParent;
    }
}
