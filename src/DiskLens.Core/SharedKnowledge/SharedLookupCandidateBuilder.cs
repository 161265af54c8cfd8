/*
 * Walks a scanned file-system tree depth-first and turns each eligible node into a path-purpose
 * candidate record. An explicit stack replaces recursion. A case-insensitive set of normalized
 * paths drops repeats, and reparse points or nodes tagged as such cut off their whole subtree.
 * Nodes that are only unfit as candidates still let their children be visited.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using DiskLens.Core.Models;

namespace DiskLens.Core.SharedKnowledge;

/// <summary>
/// Builds candidate-scoped lookup records without using any registered root as shared identity.
/// </summary>
public sealed partial class SharedLookupCandidateBuilder
{
    /// <summary>
    /// Builds local candidates while the caller owns per-root identity projection and persistence.
    /// </summary>
    public static IReadOnlyList<AiCandidateRecord> Build(
        FileSystemNode root,
        Func<string, bool> hasOwnIdentity,
        IReadOnlyList<string> registeredRoots,
        CancellationToken cancellationToken = default,
        SharedPathIndex? sharedPathIndex = null)
    {
        // Checks both arguments for null, then runs the same traversal as the two-argument
        // overload.
        ArgumentNullException.ThrowIfNull(hasOwnIdentity);
        ArgumentNullException.ThrowIfNull(registeredRoots);
        return Build(root, cancellationToken);
    }

    public static IReadOnlyList<AiCandidateRecord> Build(
        FileSystemNode root,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(root);
        var results = new List<AiCandidateRecord>();
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var stack = new Stack<FileSystemNode>();
        stack.Push(root);
        // Children are pushed last-to-first so they pop in their stored order, giving a pre-order
        // walk; for a root with children A and B the order is root, A, A's subtree, then B.
        while (stack.TryPop(out var node))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Any skip here happens before children are pushed, so the node's entire subtree is
            // left out.
            if (!TryNormalizeLocalPath(node.Path, out var normalized) || !visited.Add(normalized) ||
                node.Attributes.HasFlag(FileAttributes.ReparsePoint) ||
                node.RiskTags.Any(tag => tag.Equals("reparse-point", StringComparison.OrdinalIgnoreCase)
                    || tag.Equals("reparse-cycle", StringComparison.OrdinalIgnoreCase)
                    || tag.Equals("duplicate-target", StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            for (var i = node.Children.Count - 1; i >= 0; i--) stack.Push(node.Children[i]);
            // This check comes after the children are pushed, so a node rejected here drops only
            // itself. It rejects normalized paths of three characters or fewer, negative sizes,
            // blank names, and names that differ from the path's last segment.
            if (normalized.Length <= 3 || node.SizeBytes < 0 || string.IsNullOrWhiteSpace(node.Name) ||
                !node.Name.Equals(Path.GetFileName(normalized), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Any of these tags marks the candidate as having both unread items and an incomplete
            // scan, and attaches a scope limitation note.
            var incomplete = node.RiskTags.Any(tag =>
                tag.Equals("scan-error", StringComparison.OrdinalIgnoreCase)
                || tag.Equals("error", StringComparison.OrdinalIgnoreCase)
                || tag.Equals("skipped", StringComparison.OrdinalIgnoreCase));
            var candidate = new AiCandidateRecord(
                    Path: node.Path,
                    Name: node.Name,
                    SizeBytes: node.SizeBytes,
                    IsDirectory: node.IsDirectory,
                    DescendantFileCount: node.IsDirectory ? node.DescendantFileCount : 1,
                    IsProtectedLocation: node.IsProtectedLocation,
                    Signature: string.Empty,
                    Structure: node)
            {
                AnalysisEvidenceScope = AiAnalysisEvidenceScope.PathPurpose,
                HasUnreadItem = incomplete,
                HasIncompleteScan = incomplete,
                ScopeLimitation = incomplete ? "扫描存在未读取内容。" : null
            };
            // The record is kept only when its own checks accept its path metadata and do not flag
            // its analysis evidence as limited.
            if (candidate.HasUsablePathMetadata && !candidate.HasLimitedAnalysisEvidence)
                results.Add(candidate);
        }
        return results;
    }
}
