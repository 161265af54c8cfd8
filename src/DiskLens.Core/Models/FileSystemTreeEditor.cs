/*
 * Removes one descendant from an immutable node tree by rebuilding only the branch that leads to
 * it, then, when the root carries a logical size, recomputes storage sizes for the whole tree.
 * TryRemovePathCore searches depth-first and adjusts each ancestor's size and counts as the
 * recursion unwinds; RecalculateStorage then charges each hard-link identity to a single owning
 * file. Both passes work from the ownersByIdentity map, which TryRemovePath seeds before the
 * recalculation.
 */
namespace DiskLens.Core.Models;

public static class FileSystemTreeEditor
{
    public static bool TryRemovePath(FileSystemNode root, string targetPath, out FileSystemNode updatedRoot)
    {
        // The root itself cannot be removed and a blank target is refused; both return the
        // original root unchanged.
        if (string.IsNullOrWhiteSpace(targetPath) || string.Equals(root.Path, targetPath, StringComparison.Ordinal))
        {
            updatedRoot = root;
            return false;
        }

        var removed = TryRemovePathCore(root, targetPath, out updatedRoot, out _);
        if (removed && root.LogicalSizeBytes is not null)
        {
            // Seeds owners in pre-order from files not already tagged as shared copies, so a file
            // that owned an identity before the removal keeps owning it.
            var ownersByIdentity = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var file in updatedRoot.EnumerateFiles())
            {
                var identity = file.StorageInfo?.Identity;
                if (identity is not null && !file.RiskTags.Contains("hard-link-shared"))
                {
                    ownersByIdentity.TryAdd(identity, file.Path);
                }
            }

            updatedRoot = RecalculateStorage(updatedRoot, ownersByIdentity);
        }

        return removed;
    }

    private static FileSystemNode RecalculateStorage(
        FileSystemNode node,
        Dictionary<string, string> ownersByIdentity)
    {
        if (!node.IsDirectory)
        {
            var storageInfo = node.StorageInfo;
            if (storageInfo is null)
            {
                return node;
            }

            var isLinkedCopy = false;
            if (storageInfo.Identity is { } identity)
            {
                // When every remaining file with this identity was tagged as a shared copy, for
                // instance because its owner was just removed, the first one met here becomes the
                // new owner.
                if (!ownersByIdentity.TryGetValue(identity, out var owner))
                {
                    owner = node.Path;
                    ownersByIdentity.Add(identity, owner);
                }

                isLinkedCopy = !string.Equals(owner, node.Path, StringComparison.Ordinal);
            }

            var riskTags = node.RiskTags.Where(tag => tag != "hard-link-shared").ToList();
            if (isLinkedCopy)
            {
                riskTags.Add("hard-link-shared");
            }

            // A linked copy counts 0 bytes so each identity's allocated bytes appear once; e.g.
            // two links to a 4096-byte file give 4096 and 0.
            return node with
            {
                SizeBytes = isLinkedCopy ? 0 : storageInfo.AllocatedBytes,
                RiskTags = riskTags,
            };
        }

        // Directories take the sum of their rebuilt children; a child without a logical size
        // contributes its SizeBytes instead.
        var children = node.Children.Select(child => RecalculateStorage(child, ownersByIdentity)).ToArray();
        return node with
        {
            Children = children,
            SizeBytes = children.Sum(child => child.SizeBytes),
            LogicalSizeBytes = children.Sum(child => child.LogicalSizeBytes ?? child.SizeBytes),
        };
    }

    private static bool TryRemovePathCore(
        FileSystemNode node,
        string targetPath,
        out FileSystemNode updatedNode,
        out long removedBytes)
    {
        updatedNode = node;
        removedBytes = 0;

        if (node.Children.Count == 0)
        {
            return false;
        }

        for (var index = 0; index < node.Children.Count; index++)
        {
            var child = node.Children[index];
            if (string.Equals(child.Path, targetPath, StringComparison.Ordinal))
            {
                // Subtracted from every ancestor as the recursion unwinds, clamped at 0; e.g. a
                // 100-byte folder losing a 30-byte file becomes 70.
                removedBytes = child.SizeBytes;
                var updatedChildren = node.Children
                    .Where((_, childIndex) => childIndex != index)
                    .ToArray();

                updatedNode = node with
                {
                    SizeBytes = Math.Max(0, node.SizeBytes - removedBytes),
                    Children = updatedChildren,
                    DescendantFileCount = node.IsDirectory
                        ? updatedChildren.Sum(item => item.DescendantFileCount)
                        : 1,
                    DescendantDirectoryCount = node.IsDirectory
                        ? 1 + updatedChildren.Sum(item => item.DescendantDirectoryCount)
                        : 0
                };

                return true;
            }

            // Only the first match in depth-first order is removed; a successful branch ends the
            // loop, so later siblings are not searched.
            if (TryRemovePathCore(child, targetPath, out var updatedChild, out removedBytes))
            {
                var updatedChildren = node.Children.ToArray();
                updatedChildren[index] = updatedChild;

                updatedNode = node with
                {
                    SizeBytes = Math.Max(0, node.SizeBytes - removedBytes),
                    Children = updatedChildren,
                    DescendantFileCount = node.IsDirectory
                        ? updatedChildren.Sum(item => item.DescendantFileCount)
                        : 1,
                    DescendantDirectoryCount = node.IsDirectory
                        ? 1 + updatedChildren.Sum(item => item.DescendantDirectoryCount)
                        : 0
                };

                return true;
            }
        }

        return false;
    }
}
