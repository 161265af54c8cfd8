/*
 * Turns a scanned file-system tree into AI candidate records, each carrying a SHA-256 signature of
 * the node and its subtree plus notes about unread parts of the scan. Without a path filter it
 * walks the tree and keeps nodes at or above a size threshold, plus nodes tagged with errors or
 * skips, while still descending into smaller directories; with a filter it takes exactly the
 * listed nodes. A directory whose record exceeds the token budget is replaced by a summary showing
 * only its largest children. A signature cache shared across the call lets parent hashes reuse
 * child hashes. Results are sorted largest first.
 */
using System.Security.Cryptography;
using System.Text;
using DiskLens.Core.Models;
using DiskLens.Core.Policies;

namespace DiskLens.Core.Ai;

public sealed class AiCandidateBuilder
{
    /// <summary>
    /// Upper bound on the number of children shown in a structure summary; BuildSummaryRecord tries
    /// this many first, then fewer.
    /// </summary>
    private const int SummaryChildLimit = 8;
    private readonly ILocationPolicy _locationPolicy;

    public AiCandidateBuilder(ILocationPolicy locationPolicy)
    {
        _locationPolicy = locationPolicy;
    }

    public IReadOnlyList<AiCandidateRecord> BuildCandidates(FileSystemNode root, long thresholdBytes, int maxUnitTokens, bool useTokenSavingMode = false, IReadOnlySet<string>? includedPaths = null)
    {
        // An empty filter set returns nothing without walking the tree, while a null filter means
        // the threshold walk is used.
        if (includedPaths is { Count: 0 })
        {
            return Array.Empty<AiCandidateRecord>();
        }

        // Floors keep zero or negative settings usable. Example: thresholdBytes 0 becomes 1, so a
        // zero-byte file with no diagnostic tags is not listed.
        var threshold = Math.Max(1L, thresholdBytes);
        var tokenBudget = Math.Max(256, maxUnitTokens);
        var candidates = new List<AiCandidateRecord>();
        // Keyed by node path with ordinal comparison and shared by every record built in this
        // call, so no subtree hash is computed twice.
        var signatureCache = new Dictionary<string, string>(StringComparer.Ordinal);

        if (includedPaths is null)
        {
            CollectCandidates(root, threshold, tokenBudget, useTokenSavingMode, true, signatureCache, candidates);
        }
        else
        {
            // Filtered mode considers every node, including files and nodes below the threshold,
            // and drops only a volume root even if it is listed.
            foreach (var node in root.DescendantsAndSelf())
            {
                if (includedPaths.Contains(node.Path) && !IsVolumeRoot(node))
                {
                    candidates.Add(BuildCandidate(node, tokenBudget, useTokenSavingMode, signatureCache));
                }
            }
        }

        // Computed over the whole tree, so a summarized directory is still flagged for omissions
        // among children left out of its summary.
        var incompletePaths = FindIncompleteSubtreePaths(root);

        // Every record gets its evidence scope from the mode. Records whose path has an omission
        // are marked incomplete and get a reason text; HasUnreadItem is set only when the node's
        // own tags show an omission. Sorting by size, then case-insensitive path, makes the order
        // independent of the walk order.
        return candidates
            .Select(candidate => candidate with { AnalysisEvidenceScope = useTokenSavingMode ? AiAnalysisEvidenceScope.TokenSavingNodeAndDirectChildren : AiAnalysisEvidenceScope.Complete })
            .Select(candidate => incompletePaths.TryGetValue(candidate.Path, out var reason)
                ? candidate with
                {
                    HasIncompleteScan = true,
                    HasUnreadItem = GetDirectScanOmission(candidate.Structure) != ScanOmissionKind.None,
                    ScopeLimitation = FormatIncompleteScanReason(reason)
                }
                : candidate)
            .OrderByDescending(record => record.SizeBytes)
            .ThenBy(record => record.Path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Depth-first walk that visits children largest first. A directory below the threshold is not
    /// listed, but its children are still visited, so diagnostic-tagged descendants can surface.
    /// </summary>
    private void CollectCandidates(FileSystemNode node, long thresholdBytes, int maxUnitTokens, bool useTokenSavingMode, bool isRoot, IDictionary<string, string> signatureCache, ICollection<AiCandidateRecord> candidates)
    {
        // Only the starting node is tested; a volume root is never a candidate, and its children
        // are treated as the top level.
        if (isRoot && IsVolumeRoot(node))
        {
            foreach (var child in node.Children.OrderByDescending(child => child.SizeBytes))
            {
                CollectCandidates(child, thresholdBytes, maxUnitTokens, useTokenSavingMode, false, signatureCache, candidates);
            }

            return;
        }
        var isDiagnosticNode = IsDiagnosticNode(node);
        // Diagnostic nodes bypass the size threshold, so small nodes with read errors or skipped
        // content are still listed.
        if (node.SizeBytes < thresholdBytes && !isDiagnosticNode)
        {
            if (node.IsDirectory)
            {
                foreach (var child in node.Children.OrderByDescending(child => child.SizeBytes))
                {
                    CollectCandidates(child, thresholdBytes, maxUnitTokens, useTokenSavingMode, false, signatureCache, candidates);
                }
            }

            return;
        }

        if (!node.IsDirectory)
        {
            candidates.Add(BuildRecord(node, signatureCache));
            return;
        }

        // A qualifying directory is listed and its children are still walked, so large nested
        // directories also appear as separate candidates.
        candidates.Add(BuildCandidate(node, maxUnitTokens, useTokenSavingMode, signatureCache));
        foreach (var child in node.Children.OrderByDescending(child => child.SizeBytes))
        {
            CollectCandidates(child, thresholdBytes, maxUnitTokens, useTokenSavingMode, false, signatureCache, candidates);
        }
    }

    private static bool IsVolumeRoot(FileSystemNode node)
    {
        // Files and relative paths never count. Example: "C:\" trims to "C:", and so does its
        // root, so they match; "C:\Users" does not match "C:".
        if (!node.IsDirectory || !Path.IsPathFullyQualified(node.Path))
        {
            return false;
        }

        var normalizedPath = Path.GetFullPath(node.Path);
        var rootPath = Path.GetPathRoot(normalizedPath);
        return string.Equals(
            normalizedPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            rootPath?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);
    }

    private AiCandidateRecord BuildCandidate(FileSystemNode node, int maxUnitTokens, bool useTokenSavingMode, IDictionary<string, string> signatureCache)
    {
        var record = BuildRecord(node, signatureCache);
        // Files, empty directories and directories whose full record fits the budget are returned
        // as is; only oversized directories go on to the summary search.
        if (!node.IsDirectory || node.Children.Count == 0 || AiPromptFactory.EstimateRecordTokens(record, useTokenSavingMode) <= maxUnitTokens)
        {
            return record;
        }

        return BuildSummaryRecord(node, maxUnitTokens, useTokenSavingMode, signatureCache);
    }

    private static bool IsDiagnosticNode(FileSystemNode node)
    {
        bool HasTag(string tag) => node.RiskTags.Contains(tag, StringComparer.OrdinalIgnoreCase);
        if (HasTag("scan-error") || HasTag("error"))
        {
            return true;
        }

        if (!HasTag("skipped"))
        {
            return false;
        }

        // Any error tag makes a node diagnostic. A skipped node counts unless it is a zero-byte
        // reparse point, cycle or duplicate target.
        return node.SizeBytes != 0
               || !(HasTag("reparse-point") || HasTag("reparse-cycle") || HasTag("duplicate-target"));
    }

    /// <summary>
    /// Bit flags, so a directory can carry several kinds of omission merged from its subtree.
    /// </summary>
    [Flags]
    private enum ScanOmissionKind
    {
        None = 0,
        ReadError = 1 << 0,
        ExcludedAlias = 1 << 1,
        OtherSkipped = 1 << 2
    }

    private static Dictionary<string, ScanOmissionKind> FindIncompleteSubtreePaths(FileSystemNode root)
    {
        var omissions = new Dictionary<string, ScanOmissionKind>(StringComparer.Ordinal);
        var nodes = root.DescendantsAndSelf().ToArray();
        // Needs DescendantsAndSelf to list each node before its descendants: walking backwards,
        // each child's flags are ready when its parent ORs them in. Example: a file tagged
        // scan-error gives ReadError to its folder and to every ancestor. Only paths with some
        // omission are stored.
        for (var index = nodes.Length - 1; index >= 0; index--)
        {
            var directNode = nodes[index];
            var value = GetDirectScanOmission(directNode);
            foreach (var child in directNode.Children)
            {
                if (omissions.TryGetValue(child.Path, out var childOmission))
                {
                    value |= childOmission;
                }
            }

            if (value != ScanOmissionKind.None)
            {
                omissions[directNode.Path] = value;
            }
        }

        return omissions;
    }

    private static ScanOmissionKind GetDirectScanOmission(FileSystemNode node)
    {
        bool HasTag(string tag) => node.RiskTags.Contains(tag, StringComparer.OrdinalIgnoreCase);
        var value = HasTag("scan-error") || HasTag("error")
            ? ScanOmissionKind.ReadError
            : ScanOmissionKind.None;
        // Unlike IsDiagnosticNode, size is ignored here, so a zero-byte skipped alias still marks
        // its ancestors as incomplete.
        if (HasTag("skipped"))
        {
            value |= HasTag("reparse-point") || HasTag("reparse-cycle") || HasTag("duplicate-target")
                ? ScanOmissionKind.ExcludedAlias
                : ScanOmissionKind.OtherSkipped;
        }

        return value;
    }

    private static string FormatIncompleteScanReason(ScanOmissionKind omission)
    {
        // Only one reason is shown, by priority: read errors, then other skipped content. The last
        // text is reached only with ExcludedAlias alone, because paths with no omission are never
        // stored.
        if (omission.HasFlag(ScanOmissionKind.ReadError))
        {
            return "扫描存在读取错误。";
        }

        return omission.HasFlag(ScanOmissionKind.OtherSkipped)
            ? "扫描存在未读取内容。"
            : "扫描策略跳过了链接或重复目标。";
    }

    private AiCandidateRecord BuildRecord(FileSystemNode node, IDictionary<string, string> signatureCache, FileSystemNode? structureOverride = null)
    {
        // Size, counts, protection and signature always come from the real node. The override
        // replaces only the attached structure, and its presence marks the record as a summary.
        // Protection holds if either the node flag or the location policy reports it.
        var structureSource = structureOverride ?? node;
        return new AiCandidateRecord(
            node.Path,
            node.Name,
            node.SizeBytes,
            node.IsDirectory,
            node.IsDirectory ? node.DescendantFileCount : 1,
            node.IsProtectedLocation || _locationPolicy.IsProtectedLocation(node.Path),
            ComputeSignature(node, signatureCache),
            structureSource)
        {
            IsStructureSummary = structureOverride is not null
        };
    }

    private AiCandidateRecord BuildSummaryRecord(FileSystemNode node, int maxUnitTokens, bool useTokenSavingMode, IDictionary<string, string> signatureCache)
    {
        // Tries the largest children first, from up to 8 down to 1, each stripped of its own
        // children, and returns the first record within budget. Example: with 20 children, if 8 is
        // too large but 7 fits, the summary shows 7.
        for (var childCount = Math.Min(SummaryChildLimit, node.Children.Count); childCount >= 1; childCount--)
        {
            var summaryChildren = node.Children
                .OrderByDescending(child => child.SizeBytes)
                .Take(childCount)
                .Select(child => child with { Children = Array.Empty<FileSystemNode>() })
                .ToArray();

            var record = BuildRecord(node, signatureCache, node with { Children = summaryChildren });
            if (AiPromptFactory.EstimateRecordTokens(record, useTokenSavingMode) <= maxUnitTokens)
            {
                return record;
            }
        }

        // If even one child does not fit, the summary has no children and is returned without a
        // further size check.
        return BuildRecord(node, signatureCache, node with { Children = Array.Empty<FileSystemNode>() });
    }

    private static string ComputeSignature(FileSystemNode node, IDictionary<string, string> signatureCache)
    {
        // Memoized by path, so each subtree is hashed once and parents reuse child hashes instead
        // of rehashing whole subtrees.
        if (signatureCache.TryGetValue(node.Path, out var signature))
        {
            return signature;
        }

        var builder = new StringBuilder();
        AppendSignature(node, builder, signatureCache);
        // The hex SHA-256 of the text built below; a change in any descendant's sizes, times,
        // identity or child count changes every ancestor's signature.
        signature = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
        signatureCache[node.Path] = signature;
        return signature;
    }

    private static void AppendSignature(FileSystemNode node, StringBuilder builder, IDictionary<string, string> signatureCache)
    {
        // Missing values get fixed substitutes, so the same node always yields the same text and
        // hash.
        builder
            .Append(node.Path).Append('|')
            .Append(node.IsDirectory).Append('|')
            .Append(node.SizeBytes).Append('|')
            .Append(node.LogicalSizeBytes ?? node.SizeBytes).Append('|')
            .Append(node.CreatedAt?.UtcDateTime.Ticks ?? 0L).Append('|')
            .Append(node.StorageInfo?.Identity ?? "<identity-unavailable>").Append('|')
            .Append(node.ModifiedAt?.UtcDateTime.Ticks ?? 0L).Append('|')
            .Append(node.Children.Count).AppendLine();

        // Children are sorted by case-insensitive path, so the hash does not depend on scan order;
        // each child adds its cached hash rather than its full text.
        foreach (var child in node.Children.OrderBy(child => child.Path, StringComparer.OrdinalIgnoreCase))
        {
            builder.Append(ComputeSignature(child, signatureCache)).AppendLine();
        }
    }
}
