/*
 * Carries the outcome of one AI analysis run: the per-item results, the token budget report, and
 * counters set by whoever builds the report. Three counts are not stored but recomputed from the
 * results each time they are read, by classifying each item by its origin and by whether it looks
 * like a fallback.
 */
using DiskLens.Core.Models;

namespace DiskLens.Core.Ai;

/// <summary>
/// A provider result counts as successful only when it is not a fallback. Unsubmitted items are the
/// total minus submitted items minus non-fallback cache or shared-experience results, floored at
/// zero; for example, 10 total, 6 submitted and 3 cached leave 1.
/// </summary>
public sealed record AiAnalysisReport(IReadOnlyList<AiAnalysisResult> Results, AiTokenBudgetReport TokenBudget)
{
    /// <summary>本次总体发起的最终重试请求数；每个逐条请求都可能触发最多一个最终重试。</summary>
    public int RetryRequestCount { get; init; }
    /// <summary>配额/余额可恢复的不完整条目数量。</summary>
    public int RetriedCandidateCount { get; init; }
    /// <summary>本次重试中获得 AI 结果的条目数量。</summary>
    public int RecoveredCandidateCount { get; init; }
    /// <summary>可恢复重试等待计时期间排队释放的额外 AI 请求数。</summary>
    public int QueuedRetryCount { get; init; }
    /// <summary>本次运行中实际持有的请求槽位高水位。</summary>
    public int ActiveRequestCount { get; init; }
    /// <summary>本次真实返回的模型条目数量（均为 AI 结果而不是缓存或提示）。</summary>
    public int SuccessfulAiCount => Results.Count(result => result.Origin == AiAnalysisResultOrigin.Provider && !result.LooksLikeFallback());
    /// <summary>由网络、配额、服务或解析问题产生而未获得 AI 结果的条目数量。</summary>
    public int UnfinishedCandidateCount => Results.Count(result => result.LooksLikeFallback());
    /// <summary>候选总数中未发起 AI 请求的条目；包括取消和 Token 预算停止，排除已缓存或仅获得默认请求提示的条目。</summary>
    public int UnsubmittedCandidateCount => Math.Max(0, TotalCandidates - SubmittedCandidateCount -
        Results.Count(result => !result.LooksLikeFallback() &&
            result.Origin is AiAnalysisResultOrigin.LocalCache or AiAnalysisResultOrigin.UnknownLocalCache or AiAnalysisResultOrigin.SharedExperience));
    /// <summary>本次已知因网络、服务或限流原因未完成的条目。</summary>
    public bool NetworkUnavailable { get; init; }
    /// <summary>共享经验拉取失败说明；仅在共享读取失败时出现，绝不表示 AI 分析失败。</summary>
    public string? SharedKnowledgeWarning { get; init; }
    /// <summary>AI 结果本地保存失败说明；本次分析结果仍会显示和复制。</summary>
    public string? PersistenceWarning { get; init; }
    /// <summary>共享经验加载时可识别并安全隔离的单个非法或过期条目数量。</summary>
    public int SharedSkippedItems { get; init; }
    /// <summary>经验快照刚刚添加但当前文件系统尚无法验证的路径，最多 24 个；不会从快照中删除。</summary>
    public IReadOnlyList<string> SharedMissingPaths { get; init; } = [];
    /// <summary>本次需要处理的候选总数（含本地缓存）。</summary>
    public int TotalCandidates { get; init; }
    /// <summary>本次确实发送给模型或导入文件的候选数（已命中缓存的不计）。</summary>
    public int SubmittedCandidateCount { get; init; }
    /// <summary>覆盖率达到 95% 后，因本次选择范围暂时不再处理的条目数量。</summary>
    public int LimitedScopeCount { get; init; }
}
