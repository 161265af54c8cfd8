using System.Globalization;
using System;

namespace DiskLens.Core.Ai;

/// <summary>
/// User-facing snapshot of the current run's AI token budget. Provider-reported
/// and locally estimated amounts are never mixed without labelling how much of
/// the accounted total came from each source.
/// </summary>
public sealed record AiTokenBudgetReport(
    long Limit,
    long AccountedTokens,
    long ProviderReportedTokens,
    long EstimatedTokens,
    int RequestCount,
    bool StoppedForBudget)
{
    public AiResponseDiagnostics ResponseDiagnostics { get; init; }
        = AiResponseDiagnostics.Empty;

    /// <summary>
    /// Maximum tokens the next generation request may consume with the current
    /// provider and concurrency settings.
    /// </summary>
    public long NextRequestRequiredTokens { get; init; }

    /// <summary>
    /// This is clamped at zero: a limit of 1000 with 1200 accounted gives 0, not -200.
    /// </summary>
    public long RemainingTokens =>
        Math.Max(0, Limit - AccountedTokens);

    public long ProviderInputTokens { get; init; }

    public long ProviderOutputTokens { get; init; }

    public long ProviderCacheHitTokens { get; init; }

    public long ProviderCacheMissTokens { get; init; }

    /// <summary>
    /// Provider input tokens that the provider did not split into cache hit or
    /// miss. These are shown only when an explicit split is unavailable.
    /// </summary>
    public long ProviderInputTokensWithoutCacheBreakdown { get; init; }

    public bool HasCompleteUsageBreakdown { get; init; }

    public string FormatStatusMessage()
    {
        // Any estimated tokens switch the label, even when most of the total came from the
        // provider.
        var source = EstimatedTokens > 0 ? "含保守预估" : "接口用量";
        var stopped = StoppedForBudget
            ? "已达预算或剩余预算不足，已停止后续请求。"
            : string.Empty;
        // N0 uses the current culture's digit grouping. The stop sentence is appended only when
        // StoppedForBudget is set.
        return string.Create(
            CultureInfo.CurrentCulture,
            $"本次 Token 预算 {AccountedTokens:N0} / {Limit:N0}（输入+输出，{source}，{RequestCount} 次请求）。{stopped}");
    }
}
