/*
 * Flattens a node tree into two ordinal-keyed lookups, path to node and path to parent path, so
 * callers can find a node or walk upward without searching the tree. Build walks the whole tree
 * recursively, CreateRootOnly indexes just the given root, and a null root yields the shared Empty
 * index. The dictionaries are filled once at construction and are not changed afterwards.
 */
namespace DiskLens.Core.Models;

public sealed class FileSystemNodeIndex
{
    private readonly IReadOnlyDictionary<string, FileSystemNode> _nodesByPath;
    /// <summary>
    /// The root maps to null, which is how FindParentNode tells the top of the tree apart from an
    /// unknown path.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string?> _parentPathsByPath;

    private FileSystemNodeIndex(
        IReadOnlyDictionary<string, FileSystemNode> nodesByPath,
        IReadOnlyDictionary<string, string?> parentPathsByPath)
    {
        _nodesByPath = nodesByPath;
        _parentPathsByPath = parentPathsByPath;
    }

    public static FileSystemNodeIndex CreateRootOnly(FileSystemNode root)
    {
        var nodes = new Dictionary<string, FileSystemNode>(StringComparer.Ordinal);
        var parents = new Dictionary<string, string?>(StringComparer.Ordinal);
        nodes[root.Path] = root;
        parents[root.Path] = null;
        return new FileSystemNodeIndex(nodes, parents);
    }

    public static FileSystemNodeIndex Build(FileSystemNode? root) => Build(root, CancellationToken.None);

    public static FileSystemNodeIndex Build(FileSystemNode? root, CancellationToken cancellationToken)
    {
        // Checked before the null test, so a cancelled token throws even for a null root.
        cancellationToken.ThrowIfCancellationRequested();
        if (root is null)
        {
            return Empty;
        }

        var nodes = new Dictionary<string, FileSystemNode>(StringComparer.Ordinal);
        var parents = new Dictionary<string, string?>(StringComparer.Ordinal);
        AddNode(root, null, nodes, parents, cancellationToken);
        return new FileSystemNodeIndex(nodes, parents);
    }

    public static FileSystemNodeIndex Empty { get; } =
        new(
            new Dictionary<string, FileSystemNode>(StringComparer.Ordinal),
            new Dictionary<string, string?>(StringComparer.Ordinal));

    public FileSystemNode? FindNode(string? path)
    {
        // Null, empty or whitespace-only paths yield null without a lookup; matching is ordinal,
        // so it is case-sensitive.
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        return _nodesByPath.TryGetValue(path, out var node)
            ? node
            : null;
    }

    public string? FindParentPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        return _parentPathsByPath.TryGetValue(path, out var parentPath)
            ? parentPath
            : null;
    }

    public FileSystemNode? FindParentNode(string? path)
    {
        var parentPath = FindParentPath(path);
        // Returns null both for the root, whose stored parent is null, and for paths not in the
        // index.
        return string.IsNullOrWhiteSpace(parentPath) ? null : FindNode(parentPath);
    }

    private static void AddNode(
        FileSystemNode node,
        string? parentPath,
        IDictionary<string, FileSystemNode> nodesByPath,
        IDictionary<string, string?> parentPathsByPath,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // If two nodes share a path, the later one in pre-order overwrites the earlier entry.
        nodesByPath[node.Path] = node;
        parentPathsByPath[node.Path] = parentPath;

        foreach (var child in node.Children)
        {
            AddNode(child, node.Path, nodesByPath, parentPathsByPath, cancellationToken);
        }
    }
}
