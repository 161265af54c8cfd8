/*
 * Builds display text for analysis list rows. A static helper maps an analysis origin to a
 * localized label and an icon, and each row reads its node's analysis on every access instead of
 * storing it.
 */
using DiskLens.App.Localization;
using DiskLens.Core.Models;

namespace DiskLens.App.Models;

internal static class AnalysisSourcePresentation
{
    /// <summary>
    /// A null analysis and any unlisted origin both get the not-finished label. A null SharedEntry
    /// counts as not the user's own.
    /// </summary>
    public static string LabelFor(AiAnalysisResult? analysis)
        => analysis?.Origin switch
        {
            AiAnalysisResultOrigin.SharedCloud => analysis.SharedEntry?.IsOwnObservation == true
                ? L.T("本人的云端分析")
                : L.T("云端经验"),
            AiAnalysisResultOrigin.Model => L.T("AI 分析"),
            AiAnalysisResultOrigin.CompatibleModelCache => L.T("AI 分析 · 本地缓存"),
            AiAnalysisResultOrigin.LocalPolicyGuard => L.T("本地保护规则"),
            _ => L.T("尚未完成")
        };

    public static string IconFor(AiAnalysisResult? analysis)
        => analysis?.Origin switch
        {
            AiAnalysisResultOrigin.SharedCloud => "☁",
            AiAnalysisResultOrigin.Model => "✦",
            AiAnalysisResultOrigin.CompatibleModelCache => "↺",
            AiAnalysisResultOrigin.LocalPolicyGuard => "◆",
            _ => "…"
        };
}

public sealed record AnalysisListItem(
    string Path,
    string Name,
    string SizeText,
    RiskLevel RiskLevel,
    SuggestedAction SuggestedAction,
    string OriginalReason,
    FileSystemNode Node)
{
    /// <summary>
    /// Without an analysis, OriginalReason is passed to L.T. With one, the reason comes from the
    /// analysis.
    /// </summary>
    public string Reason =>
        Node.Analysis is null
            ? L.T(OriginalReason)
            : L.Reason(Node.Analysis);

    public string SourceLabel => AnalysisSourcePresentation.LabelFor(Node.Analysis);

    public string SourceIcon => AnalysisSourcePresentation.IconFor(Node.Analysis);
}
