/*
 * Turns model recycle suggestions into keep-advice when an item looks protected, runtime,
 * configuration or personal. Constrain judges one result from its risk, category, confidence and
 * path shape. ConstrainAncestors then scans a whole result map and blocks recycling of any folder
 * that holds an item the model chose to keep. Both only tighten advice, and results not suggested
 * for recycling pass through unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using DiskLens.Core.Models;

namespace DiskLens.Core.Ai;

/// <summary>Constrains model deletion advice for protected, runtime, or personal-data items.</summary>
public static class AiDeletionAdvicePolicy
{
    /// <summary>
    /// Any one trigger turns RecycleCandidate into DoNotDelete. Risk becomes Protected when the
    /// location or the result was Protected, otherwise High. Example: a Low-risk cache result with
    /// Low confidence fails the High/Medium test and comes back DoNotDelete at High.
    /// </summary>
    public static AiAnalysisResult Constrain(AiAnalysisResult result, bool protectedLocation = false) =>
        result.SuggestedAction == SuggestedAction.RecycleCandidate &&
        (protectedLocation ||
         result.RiskLevel is RiskLevel.Protected or RiskLevel.High ||
         AiPurposeCategory.Normalize(result.PurposeCategory) is "runtime" or "application" or "configuration" or "user-data" or "unknown" ||
         result.EffectiveConfidenceLevel is not (AiConfidenceLevel.High or AiConfidenceLevel.Medium) ||
         IsMixedPersonalRoot(result.Path) ||
         IsPersistentPersonalData(result.Path))
            ? result with
            {
                SuggestedAction = SuggestedAction.DoNotDelete,
                RiskLevel = protectedLocation || result.RiskLevel == RiskLevel.Protected ? RiskLevel.Protected : RiskLevel.High
            }
            : result;

    /// <summary>
    /// Matches by segment count after mapping / to \ and trimming a trailing separator. C:\ becomes
    /// the lone segment C: and counts as a drive root; with Users as segment two, C:\Users and
    /// C:\Users\name also match.
    /// </summary>
    private static bool IsMixedPersonalRoot(string path)
    {
        var parts = path.Replace('/', '\\').TrimEnd('\\').Split('\\');
        if (parts.Length == 1 && parts[0].EndsWith(':')) return true;
        if (parts.Length < 2 || !parts[1].Equals("Users", System.StringComparison.OrdinalIgnoreCase)) return false;
        if (parts.Length <= 3) return true;
        // Four segments match a library folder directly in a profile, such as
        // C:\Users\name\Downloads. Five segments match only an AppData root, such as
        // C:\Users\name\AppData\Local.
        if (parts.Length == 4 && new[] { "Downloads", "Documents", "Desktop", "Pictures", "Videos", "Music", "AppData" }.Contains(parts[3], System.StringComparer.OrdinalIgnoreCase)) return true;
        return parts.Length == 5 && parts[3].Equals("AppData", System.StringComparison.OrdinalIgnoreCase) &&
               new[] { "Local", "LocalLow", "Roaming" }.Contains(parts[4], System.StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rewrites entries in place, so it belongs after the per-item results are already in the map.
    /// </summary>
    public static void ConstrainAncestors(IDictionary<string, AiAnalysisResult> results)
    {
        var keptItemAncestors = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        // Only firm keep decisions count here; fallback results and recycle candidates add no
        // ancestors.
        foreach (var value in results.Values.Where(value => !value.LooksLikeFallback() && value.SuggestedAction != SuggestedAction.RecycleCandidate &&
                                                        (value.RiskLevel is RiskLevel.Protected or RiskLevel.High ||
                                                         value.PurposeCategory is "runtime" or "application" or "configuration" or "user-data")))
        {
            var ancestor = value.Path.Replace('/', '\\').TrimEnd('\\');
            // Climbs while a separator remains past index 1. Example: C:\A\B\f adds C:\A\B, C:\A
            // and C:, so a drive-root entry, which normalizes to C:, is blocked too.
            while (ancestor.LastIndexOf('\\') is > 1 and var last)
            {
                ancestor = ancestor[..last];
                keptItemAncestors.Add(ancestor);
            }
        }

        // ToArray snapshots the entries because the loop replaces values in the same dictionary.
        foreach (var (path, result) in results.ToArray())
            if (result.SuggestedAction == SuggestedAction.RecycleCandidate && keptItemAncestors.Contains(path.Replace('/', '\\').TrimEnd('\\')))
                results[path] = result with { SuggestedAction = SuggestedAction.DoNotDelete, RiskLevel = RiskLevel.High };
    }

    private static bool IsPersistentPersonalData(string path)
    {
        var normalized = path.Replace('/', '\\').TrimEnd('\\');
        var parts = normalized.Split('\\');

        // Content under steamapps\workshop and installs under steamapps\common count as lasting
        // data, except where ShaderCache sits below the game folder.
        // D:\Steam\steamapps\common\Game matches, while D:\Steam\steamapps\common\Game\ShaderCache
        // falls through to the later checks.
        var steamAppsIndex = System.Array.FindIndex(parts, part => part.Equals("steamapps", System.StringComparison.OrdinalIgnoreCase));
        if (steamAppsIndex >= 0 && steamAppsIndex + 1 < parts.Length &&
            (parts[steamAppsIndex + 1].Equals("workshop", System.StringComparison.OrdinalIgnoreCase) ||
             (parts[steamAppsIndex + 1].Equals("common", System.StringComparison.OrdinalIgnoreCase) &&
              !parts.Skip(steamAppsIndex + 3).Any(part => part.Equals("ShaderCache", System.StringComparison.OrdinalIgnoreCase)))))
            return true;

        if (parts.Any(part => part.Equals("runtimes", System.StringComparison.OrdinalIgnoreCase) ||
                              part.EndsWith("-runtimes", System.StringComparison.OrdinalIgnoreCase)))
            return true;
        // Users may sit at any depth here. Only the Users folder, a profile root or that profile's
        // Downloads folder itself match; content deeper in Downloads does not match by this rule.
        var usersIndex = System.Array.FindIndex(parts, part => part.Equals("Users", System.StringComparison.OrdinalIgnoreCase));
        if (usersIndex >= 0 &&
            (parts.Length <= usersIndex + 2 ||
             (parts.Length == usersIndex + 3 && parts[^1].Equals("Downloads", System.StringComparison.OrdinalIgnoreCase))))
            return true;
        if (parts.Any(part => new[] { "IndexedDB", "Local Storage", "Session Storage", "Service Worker",
                                      "Saved Games", "saves", "models", "weights", "checkpoints" }
            .Contains(part, System.StringComparer.OrdinalIgnoreCase)))
            return true;
        if (parts.Length >= 4 && parts[1].Equals("Users", System.StringComparison.OrdinalIgnoreCase) &&
            new[] { "Documents", "Desktop", "Pictures", "Videos", "Music" }.Contains(parts[3], System.StringComparer.OrdinalIgnoreCase))
            return true;

        // Also checks the current account's library folders wherever they are located. A folder
        // that can't be resolved yields an empty path and is skipped.
        foreach (var folder in new[]
        {
            System.Environment.SpecialFolder.MyDocuments, System.Environment.SpecialFolder.DesktopDirectory,
            System.Environment.SpecialFolder.MyPictures, System.Environment.SpecialFolder.MyVideos,
            System.Environment.SpecialFolder.MyMusic
        })
        {
            var protectedRoot = System.Environment.GetFolderPath(folder).TrimEnd('\\');
            if (protectedRoot.Length > 0 &&
                (normalized.Equals(protectedRoot, System.StringComparison.OrdinalIgnoreCase) ||
                 normalized.StartsWith(protectedRoot + "\\", System.StringComparison.OrdinalIgnoreCase)))
                return true;
        }

        // The last segment decides by suffix, including the SQLite -wal and -shm companion files.
        var name = parts[^1];
        return new[] { ".db", ".sqlite", ".sqlite3", ".vhd", ".vhdx", ".qcow2", ".gguf", ".safetensors" }
                   .Any(extension => name.EndsWith(extension, System.StringComparison.OrdinalIgnoreCase)) ||
               name.EndsWith("-wal", System.StringComparison.OrdinalIgnoreCase) ||
               name.EndsWith("-shm", System.StringComparison.OrdinalIgnoreCase);
    }
}
