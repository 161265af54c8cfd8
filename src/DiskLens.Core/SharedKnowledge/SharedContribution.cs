/*
 * Holds one immutable shared-knowledge contribution as a positional record; the four display texts
 * are set through object initializers and default to empty strings.
 */
using System;

namespace DiskLens.Core.SharedKnowledge;

/// <summary>
/// Callers who omit ConfidenceLevel get "Unknown".
/// </summary>
public sealed record SharedContribution(
    string AnalysisId,
    string SoftwareId,
    string VersionMajor,
    string RoleId,
    string Shape,
    string Purpose,
    string Action,
    string Source,
    string ProviderClass,
    string ModelFamily,
    bool DefaultPrompt,
    bool SharedContext,
    string ConfidenceLevel = "Unknown")
{
    public string ShortPurpose { get; init; } = "";
    public string Reason { get; init; } = "";
    public string ShortPurposeEn { get; init; } = "";
    public string ReasonEn { get; init; } = "";
}
