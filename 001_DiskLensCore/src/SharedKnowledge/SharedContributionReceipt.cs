using System.Text.Json.Serialization;

namespace DiskLens.Core.SharedKnowledge;

/// <summary>Result of a contribution submission; transient status fields are not serialized.</summary>
public sealed record SharedContributionReceipt(int Accepted, int Skipped, long Epoch)
{
    /// <summary>
    /// Never serialized, so a receipt read from JSON always has NetworkUnavailable false and Failed
    /// and Pending zero.
    /// </summary>
    [JsonIgnore] public bool NetworkUnavailable { get; init; }
    [JsonIgnore] public int Failed { get; init; }
    [JsonIgnore] public int Pending { get; init; }
}

/// <summary>A contribution held for later submission, with the time of its analysis.</summary>
public sealed record SharedQueuedContribution(
    SharedContribution Contribution,
    DateTimeOffset AnalyzedAt);
