/*
 * Immutable tree record for one scanned file or directory; children are nested nodes, and the
 * init-only size and storage properties sit outside the positional parameters, so `with` copies
 * carry them along.
 */
namespace DiskLens.Core.Models;

public sealed record FileSystemNode(
    string Path,
    string Name,
    string? Extension,
    long SizeBytes,
    FileAttributes Attributes,
    DateTimeOffset? CreatedAt,
    DateTimeOffset? ModifiedAt,
    bool IsDirectory,
    bool IsProtectedLocation,
    IReadOnlyList<string> RiskTags,
    IReadOnlyList<FileSystemNode> Children,
    int DescendantFileCount = 0,
    int DescendantDirectoryCount = 0,
    AiAnalysisResult? Analysis = null)
{
    public bool HasChildren => Children.Count > 0;

    public long? LogicalSizeBytes { get; init; }

    public FileStorageInfo? StorageInfo { get; init; }

    /// <summary>
    /// Yields lazily in pre-order: this node first, then each child's whole subtree in list order.
    /// </summary>
    public IEnumerable<FileSystemNode> DescendantsAndSelf()
    {
        yield return this;

        foreach (var child in Children)
        {
            foreach (var descendant in child.DescendantsAndSelf())
            {
                yield return descendant;
            }
        }
    }

    public IEnumerable<FileSystemNode> EnumerateFiles()
    {
        return DescendantsAndSelf().Where(node => !node.IsDirectory);
    }
}
