using System.Text.Json;
using DiskLens.Core.Models;

namespace DiskLens.Core.Ai;

/// <summary>
/// A provider-agnostic AI request plus an optional measured token usage report.
/// Providers call report methods only after the underlying API returns usage
/// telemetry; callers must estimate missing usage explicitly.
/// </summary>
public sealed class AiRequestContext
{
    private readonly object _responseDiagnosticsGate;
    private AiResponseDiagnostics _responseDiagnostics;

    public AiRequestContext(string systemPrompt, string userPayload, int maxOutputTokens)
    {
        SystemPrompt = systemPrompt;
        UserPayload = userPayload;
        MaxOutputTokens = maxOutputTokens;
        _responseDiagnosticsGate = new object();
        _responseDiagnostics = AiResponseDiagnostics.Empty;
    }

    internal long ReservedTokens { get; init; }

    internal bool ReservationCompleted { get; set; }

    public string SystemPrompt { get; }

    public string UserPayload { get; }

    public int MaxOutputTokens { get; }

    /// <summary>
    /// The most recent usage reported by the current client.
    /// </summary>
    public AiTokenUsage? Usage { get; private set; }

    /// <summary>
    /// Most recent non-content response metadata reported by the active
    /// provider. Diagnostics never contain prompt or response content.
    /// </summary>
    public AiResponseDiagnostics ResponseDiagnostics
    {
        get
        {
            lock (_responseDiagnosticsGate)
                return _responseDiagnostics;
        }
    }

    public void ReportResponseDiagnostics(AiResponseDiagnostics diagnostics)
    {
        // The read and replace happen under the same gate as the getter, so concurrent reports
        // cannot lose each other's merge.
        lock (_responseDiagnosticsGate)
            _responseDiagnostics = _responseDiagnostics.Merge(diagnostics);
    }

    public void ReportUsage(AiTokenUsage usage)
    {
        // Negative counts are ignored, so any earlier Usage stays in place.
        if (usage.InputTokens >= 0 && usage.OutputTokens >= 0)
            Usage = usage;
    }

    /// <summary>
    /// Parses OpenAI-compatible usage fields, including cache hit/miss splits
    /// when the provider reports them. When only total_tokens exists, it is
    /// reported as input without an input/output breakdown.
    /// </summary>
    public void ReadOpenAiUsage(JsonElement root)
    {
        if (!root.TryGetProperty("usage", out var usage)
            || usage.ValueKind != JsonValueKind.Object)
        {
            // Without a usage object, any earlier Usage is kept.
            return;
        }

        if (TryCount(usage, "prompt_tokens", out var promptTokens)
            && TryCount(usage, "completion_tokens", out var completionTokens))
        {
            long? cacheHit = TryCount(usage, "prompt_cache_hit_tokens", out var hit)
                ? hit
                : null;
            // prompt_cache_hit_tokens takes precedence. The nested cached_tokens is read only when
            // that field is absent or invalid.
            if (cacheHit is null
                && usage.TryGetProperty("prompt_tokens_details",
                    out var details)
                && details.ValueKind == JsonValueKind.Object
                && TryCount(details, "cached_tokens", out var cached))
            {
                cacheHit = cached;
            }

            long? cacheMiss = TryCount(usage, "prompt_cache_miss_tokens",
                out var miss)
                ? miss
                : null;

            // Impossible provider splits are retained for total tokens but not
            // presented as a trusted cache breakdown.
            bool impossibleSplit = cacheHit > promptTokens
                || cacheMiss > promptTokens
                || (cacheHit.HasValue
                    && cacheMiss.HasValue
                    && cacheHit.Value != promptTokens - cacheMiss.Value);
            // Lifted comparisons with a null side are false, so only the reported values are
            // checked. For example, prompt 1000, hit 700 and miss 400 add up to 1100, so both are
            // dropped and only the totals are kept.
            if (impossibleSplit)
            {
                cacheHit = null;
                cacheMiss = null;
            }

            // When one side is known, the other is prompt_tokens minus it: prompt 1000 with miss
            // 300 gives hit 700. When neither is known, both stay null.
            if (!cacheHit.HasValue)
                cacheHit = cacheMiss.HasValue ? promptTokens - cacheMiss.Value : null;
            if (!cacheMiss.HasValue)
                cacheMiss = cacheHit.HasValue ? promptTokens - cacheHit.Value : null;

            ReportUsage(new AiTokenUsage(promptTokens, completionTokens,
                TryCount(usage, "total_tokens", out var total) ? total : null)
            {
                InputCacheHitTokens = cacheHit,
                InputCacheMissTokens = cacheMiss,
            });
            return;
        }

        if (TryCount(usage, "total_tokens", out var totalOnly))
        {
            // The total goes in the input slot with zero output. The flag marks that no real
            // input/output split exists.
            ReportUsage(new AiTokenUsage(totalOnly, 0, null)
            {
                HasInputOutputBreakdown = false
            });
        }
    }

    /// <summary>Reports Ollama input/output counts in additive token mode.</summary>
    public void ReadOllamaUsage(JsonElement root)
    {
        // Both counts are required. If either is missing, Usage is left unchanged.
        if (TryCount(root, "prompt_eval_count", out var input)
            && TryCount(root, "eval_count", out var output))
        {
            ReportUsage(new AiTokenUsage(input, output));
        }
    }

    private static bool TryCount(JsonElement parent, string name, out long count)
    {
        count = 0;
        // This fails for non-numbers, fractions, values outside long and negatives. On failure,
        // count is left at 0.
        return parent.TryGetProperty(name, out var property)
            && property.ValueKind == JsonValueKind.Number
            && property.TryGetInt64(out count)
            && count >= 0;
    }
}
