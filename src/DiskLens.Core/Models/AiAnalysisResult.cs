/*
 * Holds one path's AI disk-analysis verdict plus optional display, provenance and evidence-scope
 * fields. LooksLikeFallback separates tool failures from real model answers, and
 * IsAnalysisEvidenceLimited builds on it. EffectiveConfidenceLevel reconciles the categorical
 * ConfidenceLevel with the numeric Confidence. CreateFallback and CreateStaleReuse produce the two
 * failure shapes, both marked Incomplete so LooksLikeFallback reports them.
 */
namespace DiskLens.Core.Models;

using System.Text.Json.Serialization;
using DiskLens.Core.SharedKnowledge;

/// <summary>
/// 记录磁盘空间分析任务的结果数据。
/// </summary>
public sealed record AiAnalysisResult(
    string Path,
    RiskLevel RiskLevel,
    SuggestedAction SuggestedAction,
    string Reason,
    double Confidence,
    bool IsFallback = false)
{
    /// <summary>
    /// CreateStaleReuse writes this prefix and LooksLikeFallback matches it ordinally, so editing
    /// the text stops already stored stale reasons from being recognised.
    /// </summary>
    private const string StaleReuseReasonPrefix = "沿用上次分析结果；本次重新分析失败：";

    // AI 分析体验升级字段（均可为空且带默认值，保证老序列化数据与现有逻辑不受影响）。
    public string ShortPurpose { get; init; } = string.Empty;
    public string ShortPurposeEn { get; init; } = string.Empty;
    public string ReasonEn { get; init; } = string.Empty;
    public AiAnalysisResultOrigin Origin { get; init; } = AiAnalysisResultOrigin.ActiveModel;
    public AiConfidenceLevel ConfidenceLevel { get; init; } = AiConfidenceLevel.Unknown;
    public string PurposeCategory { get; init; } = "unknown";
    // 作用域受限：提示词将候选项缩减为仅路径名称（此时模型会据此主动澄清 Reason）。
    public bool IsScopeLimited { get; init; } = false;
    public AiScopeWarning ScopeWarning { get; init; } = AiScopeWarning.None;
    public AiAnalysisEvidenceScope AnalysisEvidenceScope { get; init; } = AiAnalysisEvidenceScope.PathStructureAndRisk;

    /// <summary>
    /// Set by the analysis run from its candidate; not stored.
    /// </summary>
    [JsonIgnore]
    public bool IsDirectory { get; init; }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, evidence counts as limited for any fallback, or
    /// for a scope-limited result whose scope is anything other than PathPurpose.
    /// </summary>
    [JsonIgnore]
    public bool IsAnalysisEvidenceLimited => LooksLikeFallback()
        || IsScopeLimited && AnalysisEvidenceScope != AiAnalysisEvidenceScope.PathPurpose;

    /// <summary>
    /// 当前结果是否包含真实模型返回的数字置信度。
    /// null 表示历史数据或旧客户端未提供该字段，不能当作 0 分处理。
    /// </summary>
    public bool? HasExplicitNumericConfidence { get; init; } = null;

    /// <summary>
    /// 用于终端展示/过滤的稳定置信度等级。
    /// 优先信任模型返回的 low/medium/high；若模型仍返回旧式数字，则按阈值映射。
    /// 0 分未知结果只属于失败、截断、作用域不足或取消场景。
    /// </summary>
    [JsonIgnore]
    public AiConfidenceLevel EffectiveConfidenceLevel
    {
        get
        {
            // Unknown, or any value outside the three known levels, yields Unknown whatever the
            // numeric Confidence is.
            if (ConfidenceLevel is not (AiConfidenceLevel.Low
                or AiConfidenceLevel.Medium
                or AiConfidenceLevel.High))
            {
                return AiConfidenceLevel.Unknown;
            }

            // Low 是模型被 Prompt 强制执行的熔断状态，必须传播到置信度筛选和展示。
            if (ConfidenceLevel == AiConfidenceLevel.Low
                || HasExplicitNumericConfidence == false)
            {
                // Low always passes through. An explicit false keeps the model's level as given,
                // while a null flag falls through to the numeric checks below.
                return ConfidenceLevel;
            }

            // 模型同时返回数字置信度时，按阈值校正等级，避免“50% 仍是高置信”。
            if (!double.IsFinite(Confidence) || Confidence < 0.5)
            {
                // NaN, infinities or anything under 0.5 force Low. For example, High with 0.45
                // becomes Low, while High with exactly 0.5 moves on.
                return AiConfidenceLevel.Low;
            }

            // Only High is lowered here: High with 0.7 becomes Medium, Medium with 0.7 stays
            // Medium, and High with 0.85 stays High.
            if (Confidence < 0.8 && ConfidenceLevel == AiConfidenceLevel.High)
            {
                return AiConfidenceLevel.Medium;
            }

            return ConfidenceLevel;
        }
    }

    /// <summary>
    /// 共享知识页 AI 复核时保留原始分析编号，供 UI/导出在上下文中使用。
    /// </summary>
    public string? OriginalAnalysisId { get; init; } = null;
    public DateTimeOffset? OriginalAnalyzedAt { get; init; } = null;
    /// <summary>
    /// 从共享经验缓存复用时的溯源数据（共享库编号/名称/版本/校验/下载时间/原始置信度）。
    /// 用于上下文展示、XLSX 导出与持久化。
    /// </summary>
    public SharedExperienceMetadata? SharedEntry { get; init; } = null;

    /// <summary>
    /// 工具自身分析失败、取消、解析截断或并非模型真实给出的建议。
    /// 这些结果可用于“上次分析”沿用，但不能进入本地缓存、共享经验缓存、联合分析计数和共享缓存建议。
    /// </summary>
    public bool LooksLikeFallback()
    {
        // 同一编号的共享经验允许在缺少数字置信度时展示 Unknown。捕获记录仍按工具失败处理。
        if (Origin == AiAnalysisResultOrigin.SharedExperience && SharedEntry is not null)
        {
            // Shared-experience results are exempt only while their metadata is present.
            // CreateStaleReuse overwrites Origin, so a reused shared entry loses this exemption.
            return false;
        }

        var incomplete = Origin == AiAnalysisResultOrigin.Incomplete
            || IsFallback
            || Reason.StartsWith(StaleReuseReasonPrefix, StringComparison.Ordinal);

        // 旧版本创建的工具失败占位在外部是 Review+0 分，但 Origin 默认值曾是 ActiveModel；
        // 仍需退回到旧形状判定，避免再次污染共享缓存。
        if (!incomplete)
        {
            // This check runs only when no explicit marker matched. A Review/Review answer that
            // carries a known confidence level or a positive Confidence is treated as a real model
            // result.
            incomplete = RiskLevel == RiskLevel.Review
                && SuggestedAction == SuggestedAction.Review
                && ConfidenceLevel is not (AiConfidenceLevel.Low or AiConfidenceLevel.Medium or AiConfidenceLevel.High)
                && Confidence <= 0.0;
        }

        return incomplete;
    }

    /// <summary>
    /// 创建安全兼容的回退结果。选择 Review 而非 Deletable，
    /// 以确保异常状态下绝对不会触发未经确认的删除操作。
    /// </summary>
    public static AiAnalysisResult CreateFallback(string path, string reason)
    {
        // Fallback 描述工具失败而不是候选项本身安全；必须显式留下 Incomplete 来源，
        // 防止自动复用把瞬时失败当作真实 AI 结论长期沿用。
        return new AiAnalysisResult(path, RiskLevel.Review, SuggestedAction.Review, reason, 0.0, IsFallback: true)
        {
            Origin = AiAnalysisResultOrigin.Incomplete
        };
    }

    public static AiAnalysisResult CreateStaleReuse(string path, AiAnalysisResult previousResult, string failureReason)
    {
        // The with-expression keeps every other field of the previous result, such as ShortPurpose
        // and SharedEntry. Confidence is capped, so 0.9 becomes 0.45 and 0.3 stays 0.3. Although
        // IsFallback is false, the Incomplete origin and the prefix still make LooksLikeFallback
        // return true, and the Unknown level makes EffectiveConfidenceLevel Unknown.
        return previousResult with
        {
            Path = path,
            Reason = StaleReuseReasonPrefix + failureReason,
            ReasonEn = string.Empty,
            Confidence = Math.Min(previousResult.Confidence, 0.45),
            ConfidenceLevel = AiConfidenceLevel.Unknown,
            IsFallback = false,
            Origin = AiAnalysisResultOrigin.Incomplete
        };
    }
}
