/*
 * Stores one AI analysis result for a path together with the provider settings that produced it,
 * so the result can later be judged for reuse. IsUsableAt checks the entry's own content, origin
 * and age against a supplied clock value. MatchesAnalysisContext separately compares the stored
 * settings with the current ones. Neither method calls the other.
 */
using System.Text.Json.Serialization;

namespace DiskLens.Core.Models;

/// <summary>
/// Trailing settings take defaults when omitted, and Temperature's 0.1 equals the default of
/// MatchesAnalysisContext's temperature parameter.
/// </summary>
public sealed record AiAnalysisMemoryEntry(
    string Path,
    bool IsDirectory,
    string Signature,
    AiAnalysisResult Result,
    DateTimeOffset AnalyzedAt,
    AiProviderKind ProviderKind = AiProviderKind.Disabled,
    string Endpoint = "",
    string Model = "",
    string PromptFingerprint = "",
    bool UseTokenSavingMode = false,
    long AnalysisThresholdBytes = 0,
    int MaxAiChunkTokens = 2_400,
    string? ReasoningEffort = null,
    double Temperature = 0.1,
    long SnapshotGeneration = 0)
{
    /// <summary>
    /// The comparisons are strict, so an entry analyzed exactly 30 days before now already fails
    /// IsUsableAt.
    /// </summary>
    public static readonly TimeSpan MaximumAge = TimeSpan.FromDays(30);

    /// <summary>
    /// False is left out of written JSON, and a missing property reads back as false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool SharedContributionPending { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool SharedContributionCompleted { get; init; }

    /// <summary>
    /// Null is left out of written JSON rather than written as an explicit null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SharedContributionConsentFingerprint { get; init; }

    /// <summary>
    /// Timestamps later than now are rejected, as well as old ones. The result's Path must equal
    /// the entry's Path ordinally, so a case difference fails. A reason equal to the fixed
    /// placeholder after trimming also fails.
    /// </summary>
    public bool IsUsableAt(DateTimeOffset now)
        // Never recycle a weaker heuristic as if it were AI memory.
        => !string.IsNullOrWhiteSpace(Path)
            && !string.IsNullOrWhiteSpace(Signature)
            && Result is not null
            && !string.IsNullOrWhiteSpace(Result.Reason)
            && !string.Equals(Result.Reason.Trim(), "AI 未提供解释。", StringComparison.Ordinal)
            && Result.Origin is AiAnalysisResultOrigin.Ai or AiAnalysisResultOrigin.CommunityCache
            && string.Equals(Path, Result.Path, StringComparison.Ordinal)
            && AnalyzedAt > now - MaximumAge
            && AnalyzedAt <= now
            && (Result.OriginalAnalyzedAt is null
                || (Result.OriginalAnalyzedAt > now - MaximumAge
                    && Result.OriginalAnalyzedAt <= now))
            && !Result.IsAnalysisEvidenceLimited
            && !Result.LooksLikeFallback();

    /// <summary>
    /// Temperature must match exactly. The chunk size matters only for directories outside
    /// token-saving mode, with the requested value raised to at least 256, so a request of 100
    /// matches a stored 256.
    /// </summary>
    public bool MatchesAnalysisContext(
        AiProviderKind providerKind,
        string endpoint,
        string model,
        string promptFingerprint,
        bool useTokenSavingMode,
        long analysisThresholdBytes,
        int maxAiChunkTokens,
        string? reasoningEffort = null,
        double temperature = 0.1)
        => ProviderKind == providerKind
            && string.Equals(NormalizeEndpoint(Endpoint), NormalizeEndpoint(endpoint), StringComparison.OrdinalIgnoreCase)
            && string.Equals(Model, model, StringComparison.OrdinalIgnoreCase)
            && string.Equals(PromptFingerprint, promptFingerprint, StringComparison.OrdinalIgnoreCase)
            && UseTokenSavingMode == useTokenSavingMode
            && AnalysisThresholdBytes == analysisThresholdBytes
            && string.Equals(
                ReasoningEffort?.Trim() ?? "",
                reasoningEffort?.Trim() ?? "",
                StringComparison.OrdinalIgnoreCase)
            // The exact user setting is part of the request fingerprint. A non-finite JSON
            // value therefore cannot collide with a fallback temperature 0.1.
            && double.IsFinite(Temperature)
            && Temperature == temperature
            // Map-reduce chunk settings are inert in token-saving mode and must not split an
            // otherwise identical model prefix analysis into separate cache entries.
            && (useTokenSavingMode || !IsDirectory || MaxAiChunkTokens == Math.Max(256, maxAiChunkTokens));

    /// <summary>
    /// Null becomes empty, and " api/ " becomes "api", so trailing slashes and surrounding spaces
    /// never cause a mismatch.
    /// </summary>
    private static string NormalizeEndpoint(string? endpoint)
        => endpoint?.Trim().TrimEnd('/') ?? "";
}
