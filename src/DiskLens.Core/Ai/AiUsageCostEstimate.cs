/*
 * Estimates the currency cost of a run from a token budget report. It applies only to an
 * OpenAI-compatible provider that points at one fixed HTTPS host and uses a known model name.
 * Estimate returns null whenever the endpoint, the model or the usage figures do not fit.
 * Otherwise it prices cache hits, cache misses and output per million tokens, and
 * FormatStatusMessage turns the result into a status line.
 */
using DiskLens.Core.Models;

namespace DiskLens.Core.Ai;

public sealed record AiUsageCostEstimate(decimal MinimumCny, decimal MaximumCny, bool UsesConservativeCachePricing)
{
    /// <summary>每次升级时重新核对 DeepSeek 官方 2026 年 11 月 6 日定价；未提供缓存明细的输入按未命中价计。</summary>
    public static DateOnly SourceDate => new(2026, 11, 6);
    public const string SourceUrl = "https://api-docs.deepseek.com/zh-cn/quick_start/pricing/";

    public string FormatStatusMessage()
    {
        // A zero maximum means nothing was priced, which gives the short zero-cost message.
        if (MaximumCny == 0)
            return "本次接口用量费用估算 ¥0。";
        // Amounts are formatted with invariant culture to four decimals, whatever the user's
        // locale.
        return $"按 DeepSeek 官方单价估算 ¥{MinimumCny.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture)}–{MaximumCny.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture)}（空闲至高峰时段{(UsesConservativeCachePricing ? "；未提供缓存明细的输入按未命中计" : string.Empty)}），实际扣费以服务商账单为准。";
    }
}

public static class AiUsageCostEstimator
{
    public static AiUsageCostEstimate? Estimate(AiProviderOptions options, AiTokenBudgetReport report)
    {
        // The endpoint must use https on the default port, carry no user info, query or fragment,
        // name the fixed host, and have a path that is empty or v1 once slashes are trimmed;
        // anything else yields no estimate.
        if (options.Kind != AiProviderKind.OpenAiCompatible ||
            !Uri.TryCreate(options.Endpoint, UriKind.Absolute, out Uri? endpoint) ||
            endpoint.Scheme != Uri.UriSchemeHttps || !endpoint.IsDefaultPort ||
            !string.IsNullOrEmpty(endpoint.UserInfo) ||
            !string.Equals(endpoint.Host, "api.deepseek.com", StringComparison.OrdinalIgnoreCase) ||
            endpoint.AbsolutePath.Trim('/') is not ("" or "v1") ||
            !string.IsNullOrEmpty(endpoint.Query) || !string.IsNullOrEmpty(endpoint.Fragment))
        {
            return null;
        }

        (decimal cacheHit, decimal cacheMiss, decimal output) = options.Model.Trim().ToLowerInvariant() switch
        {
            "deepseek-flash" or "deepseek-v4-flash" or "deepseek-v4-flash-vision-exp" =>
                (0.02M, 1M, 4M),
            "deepseek-v4-pro" => (0.15M, 4.5M, 13.5M),
            _ => (-1M, -1M, -1M),
        };
        // 只接受完整成功响应已经返回的用量；仍有本地预占未结算时不做估算。
        if (cacheHit < 0 ||
            report.EstimatedTokens != 0 || !report.HasCompleteUsageBreakdown ||
            report.ProviderInputTokens < 0 || report.ProviderOutputTokens < 0 ||
            report.ProviderInputTokens > long.MaxValue - report.ProviderOutputTokens ||
            report.ProviderReportedTokens != report.ProviderInputTokens + report.ProviderOutputTokens ||
            report.ProviderCacheHitTokens < 0 || report.ProviderCacheMissTokens < 0 ||
            report.ProviderInputTokensWithoutCacheBreakdown < 0 ||
            report.ProviderCacheHitTokens > report.ProviderInputTokens ||
            report.ProviderCacheMissTokens > report.ProviderInputTokens - report.ProviderCacheHitTokens ||
            report.ProviderInputTokensWithoutCacheBreakdown !=
                report.ProviderInputTokens - report.ProviderCacheHitTokens - report.ProviderCacheMissTokens)
        {
            // Reached for an unknown model (the -1 sentinel), reservations not yet settled, an
            // incomplete breakdown, negative counts, or totals that do not add up, such as 1,000
            // reported with 600 input and 300 output.
            return null;
        }

        // Example: 1,000,000 hit tokens at 0.02, 500,000 miss tokens at 1 and 200,000 output
        // tokens at 4 give 0.02 + 0.5 + 0.8 = 1.32. Input without a cache split is billed at the
        // miss rate.
        decimal amount = ((report.ProviderCacheHitTokens * cacheHit) +
            ((report.ProviderCacheMissTokens + report.ProviderInputTokensWithoutCacheBreakdown) * cacheMiss) +
            (report.ProviderOutputTokens * output)) / 1_000_000M;
        // The maximum is double the minimum, 2.64 in that example; conservative pricing is flagged
        // when any input lacked a split.
        return new AiUsageCostEstimate(amount, amount * 2M, report.ProviderInputTokensWithoutCacheBreakdown > 0);
    }
}
