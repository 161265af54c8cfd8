/*
 * Tallies AI analysis results by where each one came from and turns the tallies into a status
 * message for a scan. FromResults runs the fallback test before it looks at the origin. A result
 * that looks like a fallback therefore counts as incomplete, whatever its origin.
 * FormatStatusMessage then picks canceled, partial or complete wording from those counts.
 */
using DiskLens.Core.Models;

namespace DiskLens.Core.Ai;

public sealed record AiAnalysisSummary(
    int AiAnalyzedCount,
    int CacheReusedCount,
    int ProtectedCount,
    int IncompleteCount,
    int SharedExperienceCount = 0)
{
    /// <summary>
    /// True only when no result was counted as incomplete; the shared-experience count has no
    /// effect on it.
    /// </summary>
    public bool IsComplete => IncompleteCount == 0;

    public static AiAnalysisSummary FromResults(IEnumerable<AiAnalysisResult> results)
    {
        var aiAnalyzedCount = 0;
        var cacheReusedCount = 0;
        var protectedCount = 0;
        var incompleteCount = 0;
        var sharedExperienceCount = 0;

        foreach (var result in results)
        {
            // Runs before the origin switch, so a fallback-looking result counts as incomplete
            // even when its origin is AiAnalyzed or CacheReused.
            if (result.LooksLikeFallback())
            {
                incompleteCount++;
                continue;
            }

            switch (result.Origin)
            {
                case AiAnalysisResultOrigin.AiAnalyzed:
                    aiAnalyzedCount++;
                    break;
                case AiAnalysisResultOrigin.CacheReused:
                    cacheReusedCount++;
                    break;
                case AiAnalysisResultOrigin.ProtectedByRule:
                    protectedCount++;
                    break;
                case AiAnalysisResultOrigin.SharedExperience:
                    sharedExperienceCount++;
                    break;
                // Any other origin value is counted as incomplete, so every result adds to exactly
                // one of the five counts.
                default:
                    incompleteCount++;
                    break;
            }
        }

        return new AiAnalysisSummary(aiAnalyzedCount, cacheReusedCount, protectedCount, incompleteCount, sharedExperienceCount);
    }

    public string FormatStatusMessage(bool wasCanceled)
    {
        var summary = $"AI 分析 {AiAnalyzedCount} 项，缓存复用 {CacheReusedCount} 项，本地保护 {ProtectedCount} 项，未完成 {IncompleteCount} 项";
        // The shared-experience part is added only when it is nonzero, so the usual message shows
        // four counts.
        if (SharedExperienceCount > 0)
        {
            summary += $"，共享经验 {SharedExperienceCount} 项";
        }

        // Cancellation is checked first, so a canceled run is reported as canceled even when
        // IncompleteCount is zero.
        if (wasCanceled)
        {
            return $"本次扫描 AI 分析已取消：{summary}。未完成项目可再次分析。";
        }

        if (!IsComplete)
        {
            return $"本次扫描 AI 分析部分完成：{summary}。未完成项目可再次分析。";
        }

        return $"本次扫描 AI 分析完成：{summary}。";
    }
}
