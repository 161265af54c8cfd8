namespace DiskLens.Core.Models;

/// <summary>
/// 提交只读 AI 磁盘分析前的将会发送内容确认预览。
/// Items 即将发往服务端模型的精简候选记录，
/// LocalCacheCount / SharedExperienceCount / ProtectedCount 分别说明其余三类不会发送的去向。
/// </summary>
public sealed record AiAnalysisSubmissionPreview(
    string RootPath,
    IReadOnlyList<AiCandidateRecord> Items,
    int LocalCacheCount,
    int SharedExperienceCount,
    int ProtectedCount)
{
    /// <summary>
    /// Excludes ProtectedCount, e.g. 3 items, 2 cached and 1 shared give 6.
    /// </summary>
    public int TotalCandidateCount { get; init; } = Items.Count + LocalCacheCount + SharedExperienceCount;
    public int UnreadableCount { get; init; }
    public bool ProviderConfigured { get; init; } = true;
}
