using System.Text.Json.Serialization;

namespace DiskLens.Core.SharedKnowledge;

/// <summary>Result of a contribution submission; transient status fields are not serialized.</summary>
public sealed record SharedContributionReceipt(int Accepted, int Skipped, long Epoch)
{
    /// <summary>The outbox's form: accepted items and the analysis ids it confirmed.</summary>
    public SharedContributionReceipt(int accepted, IReadOnlyList<string> acknowledgedAnalysisIds)
        : this(accepted, 0, 0) => AcknowledgedAnalysisIds = acknowledgedAnalysisIds;

    [JsonConstructor]
    private SharedContributionReceipt() : this(0, 0, 0) { }

    /// <summary>Analysis ids the service stored or already held; null when it listed none.</summary>
    public IReadOnlyList<string>? EligibleAnalysisIds { get; init; }
    [JsonIgnore] public IReadOnlyList<string> AcknowledgedAnalysisIds { get; init; } = [];
    /// <summary>Set when a later batch failed after earlier ones were sent.</summary>
    [JsonIgnore] public string? FailureDetail { get; init; }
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
