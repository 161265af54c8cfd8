namespace DiskLens.Core.SharedKnowledge;

/// <summary>A single shared contribution row.</summary>
public sealed record SharedContributionItem(
    string Id,
    string AnalysisId,
    string Key,
    string Purpose,
    string Action)
{
    /// <summary>
    /// These default to empty rather than null, so a row built or read without them still has a
    /// usable string for each.
    /// </summary>
    public string ShortPurpose { get; init; } = "";
    public string Reason { get; init; } = "";
    public string ShortPurposeEn { get; init; } = "";
    public string ReasonEn { get; init; } = "";
}

/// <summary>A page of contributions with an optional cursor for the next page.</summary>
public sealed record SharedContributionList(
    IReadOnlyList<SharedContributionItem> Items,
    string? NextCursor = null);

/// <summary>Result of withdrawing shared contributions.</summary>
public sealed record SharedWithdrawalReceipt(long Epoch)
{
    public bool CleanupPending { get; init; }
    public int CleanupDeleted { get; init; }
}
