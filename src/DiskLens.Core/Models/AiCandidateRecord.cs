/*
 * Immutable record of one scanned path candidate, whose computed flags combine its scan and
 * structure data to tell whether its scope or its analysis evidence is limited.
 */
namespace DiskLens.Core.Models;

/// <summary>
/// 本機啟發式階段傳入的資料量 DTO。
/// Data Transfer Object passed into local heuristic stages.
/// </summary>
public sealed record AiCandidateRecord(
    string Path,
    string Name,
    long SizeBytes,
    bool IsDirectory,
    int DescendantFileCount,
    bool IsProtectedLocation,
    string Signature,
    FileSystemNode Structure)
{
    /// <summary>
    /// 此路徑來自不完整掃描時為 true。
    /// </summary>
    public bool HasIncompleteScan { get; init; }

    /// <summary>
    /// 存在永久無法讀取的子項目時為 true。
    /// </summary>
    public bool HasUnreadItem { get; init; }

    /// <summary>
    /// 大小樣本分析跳過而未枚舉所有檔案時為 true。
    /// </summary>
    public bool IsStructureSummary { get; init; }

    /// <summary>
    /// 範圍限制原因的隱私安全摘要；不是來自磁碟的原始路徑。
    /// </summary>
    public string ScopeLimitation { get; init; }

    public bool HasLimitedScope => HasIncompleteScan || HasUnreadItem || IsStructureSummary;

    /// <summary>分析必須解釋的範圍。</summary>
    public AiAnalysisEvidenceScope AnalysisEvidenceScope { get; init; }

    /// <summary>
    /// Under PathPurpose, unread children limit the evidence only when path metadata is also
    /// unusable; other scopes count any incomplete, unread or summarized scan.
    /// </summary>
    public bool HasLimitedAnalysisEvidence =>
        AnalysisEvidenceScope == AiAnalysisEvidenceScope.PathPurpose
            ? HasUnreadItem && !HasUsablePathMetadata
            : HasLimitedScope;

    /// <summary>
    /// Needs a non-blank path and name plus one fact: a positive size, a timestamp, storage info, a
    /// child, or a structure summary.
    /// </summary>
    public bool HasUsablePathMetadata =>
        !string.IsNullOrWhiteSpace(Path) &&
        !string.IsNullOrWhiteSpace(Name) &&
        (SizeBytes > 0 ||
         Structure.CreatedAt.HasValue ||
         Structure.ModifiedAt.HasValue ||
         Structure.StorageInfo is not null ||
         Structure.Children.Count > 0 ||
         IsStructureSummary);
}
