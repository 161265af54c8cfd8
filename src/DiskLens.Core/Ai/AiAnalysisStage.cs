namespace DiskLens.Core.Ai;

/// <summary>
/// The other spellings of a stage are aliases of it.
/// </summary>
public enum AiAnalysisStage
{
    RestoringKnowledge,
    AwaitingAiConcurrencyLimit,
    AnalyzingCandidates,
    Analyzing = AnalyzingCandidates,
    RetryingOmittedResults,
    Retrying = RetryingOmittedResults,
    Merging,
    PublishingKnowledge,
    Completed,
    Cancelled,
    Canceled = Cancelled,
    BudgetStopped,
    BudgetExhausted = BudgetStopped,
    UnsafeHigher = BudgetStopped,
    CompletedWithKnownLimitations,
    Failed = CompletedWithKnownLimitations,
}
