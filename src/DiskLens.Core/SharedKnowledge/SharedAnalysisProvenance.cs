/*
 * Immutable record of an analysis's provider class, model family and prompt flags, plus optional
 * consent and fingerprint.
 */
namespace DiskLens.Core.SharedKnowledge;

/// <summary>Per-analysis sharing provenance.</summary>
public sealed record SharedAnalysisProvenance(
    string ProviderClass,
    string ModelFamily,
    bool DefaultPrompt,
    bool SharedContext = false)
{
    /// <summary>
    /// Init-only; stays null unless set at creation.
    /// </summary>
    public SharedConsentSnapshot? ConsentAtAnalysisStart { get; init; }
    public string? PromptFingerprint { get; init; }
}
