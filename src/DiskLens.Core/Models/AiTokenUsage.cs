/*
 * Records token counts for a request and derives a total that is never below the reported figure.
 */
namespace DiskLens.Core.Models;

public sealed record AiTokenUsage(
    long InputTokens,
    long OutputTokens,
    long? ReportedTotalTokens = null)
{
    public long? InputCacheHitTokens { get; init; }
    public long? InputCacheMissTokens { get; init; }
    public bool HasInputOutputBreakdown { get; init; } = true;

    /// <summary>
    /// Saturates at long.MaxValue instead of overflowing when the two counts are very large.
    /// </summary>
    private long Sum => InputTokens > long.MaxValue - OutputTokens
        ? long.MaxValue
        : InputTokens + OutputTokens;

    public long TotalTokens => Math.Max(Sum, ReportedTotalTokens ?? 0);
}
