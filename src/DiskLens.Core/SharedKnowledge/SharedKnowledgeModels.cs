using System.Text.Json.Serialization;

namespace DiskLens.Core.SharedKnowledge;

/// <summary>로컬 요약 판정에 사용할 최소 공개 선별 기준 데이터입니다.</summary>
public sealed record SharedExperienceMetadata(
    string Key,
    string SoftwareLabel,
    string RoleLabel,
    string Purpose,
    IReadOnlyList<string> Conditions,
    int RuleVersion,
    long Revision,
    DateTimeOffset UpdatedAt,
    DateTimeOffset ExpiresAt,
    string MatchExplanation)
{
    /// <summary>폴더 특성 추정 신뢰도 수준 (High, Medium, Low, Unknown).</summary>
    public string ConfidenceLevel { get; init; } = "Unknown";

    /// <summary>이 폴더가 사용자의 본인 관찰 결과(자기 경험)인 경우 true.</summary>
    public bool IsOwnObservation { get; init; } = false;

    /// <summary>전망(view) 텍스트 모델.</summary>
    public SharedPurposeDisplayTexts? DisplayTexts { get; init; }
}

/// <summary>신뢰된 요약 스냅샷의 단일 항목입니다.</summary>
public sealed record SharedExperienceEntry(
    string Key,
    string SoftwareId,
    string SoftwareLabel,
    string RoleId,
    string RoleLabel,
    string Purpose,
    string Action,
    IReadOnlyList<string> Conditions,
    string Explanation,
    int RuleVersion,
    long Revision,
    string Status,
    DateTimeOffset ExpiresAt,
    DateTimeOffset UpdatedAt)
{
    /// <summary>폴더 특성 추정 신뢰도 수준 (High, Medium, Low, Unknown).</summary>
    public string ConfidenceLevel { get; init; } = "Unknown";

    /// <summary>이 폴더가 사용자의 본인 관찰 결과(자기 경험)인 경우 true.</summary>
    public bool IsOwnObservation { get; init; } = false;

    /// <summary>전망(view) 텍스트 모델.</summary>
    public SharedPurposeDisplayTexts? DisplayTexts { get; init; }

    /// <summary>핵심 목적 두 줄 요약.</summary>
    public string ShortPurpose { get; init; } = "";

    /// <summary>2줄 사유서.</summary>
    public string Reason { get; init; } = "";

    /// <summary>영문 핵심 목적 두 줄 요약.</summary>
    public string ShortPurposeEn { get; init; } = "";

    /// <summary>영문 2줄 사유서.</summary>
    public string ReasonEn { get; init; } = "";
}

/// <summary>개별 대상 경로에 대한 조회 결과입니다.</summary>
public sealed record SharedQueryItem(
    string Key,
    [property: JsonRequired] bool Matched,
    SharedExperienceEntry? Entry);
