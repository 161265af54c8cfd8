using DiskLens.Core.SharedKnowledge;

namespace DiskLens.Core.Models;

/// <summary>
/// 單次分析中，目錄專屬共享查詢結果可重複用於同一已淨化簽名的暫時晶片。
/// </summary>
public sealed record AiSharedLookupReuse(
    SharedConsentSnapshot Consent,
    IReadOnlyDictionary<string, AiAnalysisResult> ResultsByPath,
    IReadOnlySet<string> MissingPaths,
    DateTimeOffset CapturedAt);
