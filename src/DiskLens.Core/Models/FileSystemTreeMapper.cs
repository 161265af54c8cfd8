/*
 * Copies analysis results onto a node tree by exact path, rebuilding every node so the input tree
 * is left untouched, and offers a depth-first lookup of a node by path.
 */
namespace DiskLens.Core.Models;

public static class FileSystemTreeMapper
{
    public static FileSystemNode ApplyAnalysisResults(
        FileSystemNode node,
        IReadOnlyDictionary<string, AiAnalysisResult> results)
    {
        // Re-keying into an ordinal dictionary makes matching case-sensitive whatever comparer the
        // caller's dictionary uses.
        var resultsByExactPath = new Dictionary<string, AiAnalysisResult>(StringComparer.Ordinal);
        foreach (var result in results)
        {
            resultsByExactPath.TryAdd(result.Key, result.Value);
        }

        return ApplyAnalysisResultsCore(node, resultsByExactPath);
    }

    private static FileSystemNode ApplyAnalysisResultsCore(
        FileSystemNode node,
        IReadOnlyDictionary<string, AiAnalysisResult> resultsByExactPath)
    {
        // A node with no matching result keeps the analysis it already had.
        var analysis = resultsByExactPath.TryGetValue(node.Path, out var matchingResult)
            ? matchingResult
            : node.Analysis;

        var updatedChildren = node.Children.Select(child => ApplyAnalysisResultsCore(child, resultsByExactPath)).ToArray();
        return node with
        {
            Analysis = analysis,
            Children = updatedChildren
        };
    }

    public static FileSystemNode? FindByPath(FileSystemNode? node, string? path)
    {
        if (node is null || string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // Searches in pre-order and returns the first node whose path matches ordinally, or null.
        if (string.Equals(node.Path, path, StringComparison.Ordinal))
        {
            return node;
        }

        foreach (var child in node.Children)
        {
            var match = FindByPath(child, path);
            if (match is not null)
            {
                return match;
            }
        }

        return null;
    }
}
