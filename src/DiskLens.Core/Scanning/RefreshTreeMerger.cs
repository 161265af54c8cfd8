/*
 * Folds a rescan of part of a tree into an existing immutable FileSystemNode tree. Targets are
 * found by ordinal path prefix, and fresh nodes are merged with old ones so unchanged subtrees
 * keep their instances. Only the ancestors on a changed path are rebuilt, with their totals
 * recomputed. Subtrees that could not be rescanned are kept, tagged scan-error and counted.
 * ReconcileAllocation then reassigns hard-link ownership so that each shared file's allocated
 * bytes count once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DiskLens.Core.Models;

namespace DiskLens.Core.Scanning;

public static class RefreshTreeMerger
{
    /// <summary>
    /// The replacement must carry exactly the target path, or the call throws before touching the
    /// tree.
    /// </summary>
    public static Result Replace(FileSystemNode root, string path, FileSystemNode replacement)
    {
        if (!string.Equals(path, replacement.Path, StringComparison.Ordinal))
        {
            throw new ArgumentException("刷新结果与目标路径不一致。", nameof(replacement));
        }

        var preserved = 0;
        var merged = ReplaceCore(root, path, replacement, ref preserved);
        return new Result(ReconcileAllocation(root, merged), preserved);
    }

    public static Result ApplyEntries(
        FileSystemNode root,
        IReadOnlyList<FileSystemNode> replacements,
        IReadOnlySet<string> removedPaths)
    {
        var preserved = 0;
        // Removal runs first and walks only the ancestors of removed paths. Replacements then
        // apply in order, each to the tree left by the step before.
        var updated = removedPaths.Count == 0 ? root : RemoveCore(root, removedPaths, Ancestors(removedPaths));
        foreach (var replacement in replacements)
        {
            updated = ReplaceCore(updated, replacement.Path, replacement, ref preserved);
        }

        // Reconciling against the original root keeps the hard-link owners from before the whole
        // batch wherever their paths survive.
        return new Result(ReconcileAllocation(root, updated), preserved);
    }

    public static FileSystemNode Remove(FileSystemNode root, IReadOnlySet<string> paths)
    {
        // The root cannot be removed; asking to remove it leaves the tree unchanged.
        if (paths.Contains(root.Path))
        {
            return root;
        }

        if (paths.Count == 0)
        {
            return root;
        }

        return ReconcileAllocation(root, RemoveCore(root, paths, Ancestors(paths)));
    }

    private static IReadOnlySet<string> Ancestors(IEnumerable<string> paths)
    {
        var ancestors = new HashSet<string>(StringComparer.Ordinal);
        foreach (var path in paths)
        {
            // Adds every directory above each path, trimmed to match RemoveCore's trimmed node
            // paths; a/b/c.txt adds a/b and a.
            for (var parent = Path.GetDirectoryName(path); !string.IsNullOrWhiteSpace(parent); parent = Path.GetDirectoryName(parent))
            {
                ancestors.Add(TrimDirectoryEnd(parent));
            }
        }

        return ancestors;
    }

    private static FileSystemNode ReplaceCore(
        FileSystemNode node,
        string path,
        FileSystemNode replacement,
        ref int preserved)
    {
        if (string.Equals(node.Path, path, StringComparison.Ordinal))
        {
            return Merge(node, replacement, ref preserved);
        }

        // Only the first child covering the target is descended into. If it comes back as the same
        // instance, this node is returned as is; otherwise only its child array is copied and its
        // totals recomputed.
        for (var i = 0; i < node.Children.Count; i++)
        {
            var child = node.Children[i];
            if (Within(path, child.Path))
            {
                var updatedChild = ReplaceCore(child, path, replacement, ref preserved);
                if (ReferenceEquals(child, updatedChild)) return node;
                var children = node.Children.ToArray();
                children[i] = updatedChild;
                return WithChildren(node, children, invalidateAnalysis: true);
            }
        }

        // When no child covers the target but this directory is its parent, the replacement is a
        // new entry and is appended. Otherwise the target lies outside this node.
        if (node.IsDirectory
            && TrimDirectoryEnd(Path.GetDirectoryName(path) ?? string.Empty) == TrimDirectoryEnd(node.Path))
        {
            return WithChildren(node, node.Children.Append(replacement).ToArray(), invalidateAnalysis: true);
        }

        return node;
    }

    private static FileSystemNode RemoveCore(
        FileSystemNode node,
        IReadOnlySet<string> paths,
        IReadOnlySet<string> affectedAncestors)
    {
        // A subtree that is not an ancestor of any removed path cannot contain one, so its
        // children are never visited.
        if (!affectedAncestors.Contains(TrimDirectoryEnd(node.Path))) return node;

        List<FileSystemNode>? children = null;
        for (var i = 0; i < node.Children.Count; i++)
        {
            var child = node.Children[i];
            var updated = paths.Contains(child.Path) ? null : RemoveCore(child, paths, affectedAncestors);
            // The new list is created at the first change, seeded with the untouched children
            // before it. Removed children, which come back as null, are skipped.
            if (!ReferenceEquals(child, updated) && children is null)
            {
                children = node.Children.Take(i).ToList();
            }

            if (children is null || updated is null) continue;
            children.Add(updated);
        }

        return children is null ? node : WithChildren(node, children, invalidateAnalysis: true);
    }

    private static FileSystemNode Merge(FileSystemNode old, FileSystemNode fresh, ref int preserved)
    {
        // A failed or skipped rescan is not trusted, so the old subtree is kept, marked
        // unverified, and counted once.
        if (fresh.RiskTags.Any(tag => tag is "error" or "skipped"))
        {
            preserved++;
            return MarkUnverified(old);
        }

        if (old.IsDirectory != fresh.IsDirectory) return fresh;
        if (!fresh.IsDirectory)
        {
            // Returning the old instance keeps reference equality, which lets the ancestors stay
            // untouched.
            return SameMetadata(old, fresh) && old.StorageInfo == fresh.StorageInfo
                ? old
                : fresh with { Analysis = null };
        }

        // ToDictionary throws if two old children share a path. Matched entries are removed, so
        // the leftovers are the children the rescan no longer lists.
        var oldChildren = old.Children.ToDictionary(child => child.Path, StringComparer.Ordinal);
        var children = new List<FileSystemNode>(fresh.Children.Count);
        // Reuse needs equal counts and every child merged back to its old instance; an unmatched
        // child leaves oldChild null and clears the flag.
        var unchanged = fresh.Children.Count == old.Children.Count;
        foreach (var child in fresh.Children)
        {
            var merged = oldChildren.Remove(child.Path, out var oldChild)
                ? Merge(oldChild, child, ref preserved)
                : child;
            children.Add(merged);
            unchanged &= ReferenceEquals(oldChild, merged);
        }

        // After a listing error, missing children may just be unreadable, so they are kept and
        // marked. Without that tag they are dropped as deleted.
        if (fresh.RiskTags.Contains("scan-error"))
        {
            foreach (var unreadable in oldChildren.Values)
            {
                children.Add(MarkUnverified(unreadable));
                preserved++;
                unchanged = false;
            }
        }

        if (unchanged && SameMetadata(old, fresh))
        {
            return old;
        }

        // Analysis survives only if it is path-purpose scoped and the name is unchanged.
        var analysis = old.Analysis is not null
                       && old.Analysis.AnalysisEvidenceScope == AiAnalysisEvidenceScope.PathPurpose
                       && old.Name == fresh.Name
            ? old.Analysis
            : null;
        return WithChildren(fresh with { Analysis = analysis }, children, invalidateAnalysis: true);
    }

    private static FileSystemNode MarkUnverified(FileSystemNode node)
    {
        return node with
        {
            Analysis = null,
            RiskTags = node.RiskTags.Contains("scan-error") ? node.RiskTags : [.. node.RiskTags, "scan-error"],
            Children = [.. node.Children.Select(MarkUnverified)]
        };
    }

    private static bool SameMetadata(FileSystemNode left, FileSystemNode right)
    {
        // Sizes are compared only when a side lacks StorageInfo, because hard-link reconciliation
        // re-derives them. Tags are compared in order, ignoring hard-link-shared.
        return left.IsDirectory == right.IsDirectory
               && left.Name == right.Name
               && left.Extension == right.Extension
               && left.Attributes == right.Attributes
               && left.CreatedAt == right.CreatedAt
               && left.ModifiedAt == right.ModifiedAt
               && left.IsProtectedLocation == right.IsProtectedLocation
               && left.LogicalSizeBytes == right.LogicalSizeBytes
               && ((left.StorageInfo is not null && right.StorageInfo is not null) || left.SizeBytes == right.SizeBytes)
               && left.RiskTags.Where(tag => tag != "hard-link-shared")
                   .SequenceEqual(right.RiskTags.Where(tag => tag != "hard-link-shared"));
    }

    private static FileSystemNode WithChildren(
        FileSystemNode node,
        IReadOnlyList<FileSystemNode> children,
        bool invalidateAnalysis)
    {
        // Totals come from the children: files of 100 and 50 bytes plus one subdirectory with a
        // count of 1 give SizeBytes 150 and DescendantDirectoryCount 2, since the node counts
        // itself. Logical size falls back to SizeBytes for children that have none, and is summed
        // only if the node had one.
        return node with
        {
            Children = children,
            SizeBytes = children.Sum(child => child.SizeBytes),
            LogicalSizeBytes = node.LogicalSizeBytes.HasValue
                ? children.Sum(child => child.LogicalSizeBytes ?? child.SizeBytes)
                : null,
            DescendantFileCount = children.Sum(child => child.DescendantFileCount),
            DescendantDirectoryCount = 1 + children.Sum(child => child.DescendantDirectoryCount),
            Analysis = invalidateAnalysis && node.Analysis?.AnalysisEvidenceScope != AiAnalysisEvidenceScope.PathPurpose
                ? null
                : node.Analysis
        };
    }

    private static FileSystemNode ReconcileAllocation(FileSystemNode original, FileSystemNode updated)
    {
        if (ReferenceEquals(original, updated) || original.LogicalSizeBytes is null)
        {
            return updated;
        }

        var oldOwners = new Dictionary<string, string>(StringComparer.Ordinal);
        // Records the pre-change owner path of each hard-linked identity that was not tagged as
        // shared.
        foreach (var file in original.EnumerateFiles())
        {
            if (file.StorageInfo is { Identity: { } identity, LinkCount: > 1 }
                && !file.RiskTags.Contains("hard-link-shared"))
            {
                oldOwners.TryAdd(identity, file.Path);
            }
        }

        var owners = new Dictionary<string, string>(StringComparer.Ordinal);
        // An old owner is kept only if a file with the same path and identity still exists.
        foreach (var file in updated.EnumerateFiles())
        {
            var identity = file.StorageInfo?.Identity;
            if (identity is not null && oldOwners.TryGetValue(identity, out var owner) && owner == file.Path)
            {
                owners.TryAdd(identity, file.Path);
            }
        }

        return Recalculate(updated, owners);
    }

    private static FileSystemNode Recalculate(FileSystemNode node, Dictionary<string, string> owners)
    {
        if (!node.IsDirectory)
        {
            if (node.StorageInfo is not { } storage)
            {
                return node;
            }

            var shared = false;
            // The first file visited for an identity claims it, and later links get 0 bytes and
            // the hard-link-shared tag. For links A and B of one 4096-byte file, with A the
            // surviving owner, A keeps 4096 and B gets 0. Had A been removed, the first link
            // visited would get 4096.
            if (storage.Identity is { } identity
                && (storage.LinkCount > 1 || node.RiskTags.Contains("hard-link-shared") || owners.ContainsKey(identity)))
            {
                owners.TryAdd(identity, node.Path);
                shared = owners[identity] != node.Path;
            }

            var size = shared ? 0 : storage.AllocatedBytes;
            // If size and tag are unchanged, the instance is kept; any change clears analysis.
            if (size == node.SizeBytes && shared == node.RiskTags.Contains("hard-link-shared"))
            {
                return node;
            }

            var tags = node.RiskTags.Where(tag => tag != "hard-link-shared").ToList();
            if (shared) tags.Add("hard-link-shared");
            return node with { SizeBytes = size, RiskTags = tags, Analysis = null };
        }

        FileSystemNode[]? children = null;
        for (var i = 0; i < node.Children.Count; i++)
        {
            // Children are visited in order because owners is filled during the walk.
            var updated = Recalculate(node.Children[i], owners);
            if (!ReferenceEquals(updated, node.Children[i]) && children is null)
            {
                children = node.Children.ToArray();
            }

            if (children is not null)
            {
                children[i] = updated;
            }
        }

        return children is null ? node : WithChildren(node, children, invalidateAnalysis: true);
    }

    private static bool Within(string path, string ancestor)
    {
        // Appending the separator after the trimmed ancestor stops sibling prefixes from matching:
        // a/bc is not within a/b.
        return path == ancestor
               || path.StartsWith(
                   ancestor.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                   + Path.DirectorySeparatorChar,
                   StringComparison.Ordinal);
    }

    private static string TrimDirectoryEnd(string path) =>
        path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// PreservedUnreadableCount counts each kept unreadable subtree once.
    /// </summary>
    public sealed record Result(FileSystemNode Root, int PreservedUnreadableCount);
}
