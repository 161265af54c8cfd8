namespace DiskLens.Core.Models;

/// <summary>
/// Zero is Disabled, the default of settings that never chose a provider. Where a value is spelled
/// more than one way, the other spellings are aliases of it.
/// </summary>
public enum AiProviderKind
{
    Disabled = 0,
    None = Disabled,
    OpenAiCompatible = 1,
    Ollama = 2,
}

public enum RiskLevel
{
    Low,
    Review,
    High,
    Protected,
    Critical = Protected,
}

public enum SuggestedAction
{
    Review,
    RecycleCandidate,
    DoNotDelete,
    Keep,
    SafeClean = RecycleCandidate,
    ConsiderDelete = RecycleCandidate,
    Delete = RecycleCandidate,
    RunRemediationCommand = RecycleCandidate,
    Protected = DoNotDelete,
    MarkRemediationVerified = DoNotDelete,
}

public enum AiConfidenceLevel
{
    Unknown,
    Low,
    Medium,
    High,
}

public enum AiAnalysisEvidenceScope
{
    PathStructureAndRisk,
    Complete = PathStructureAndRisk,
    TokenSavingNodeAndDirectChildren,
    PathPurpose,
}

public enum AiScopeWarning
{
    None,
}

/// <summary>
/// Where a result came from: a model answer (the default), reused local memory, a local protection
/// rule, shared experience, or a tool failure. Unspecified is only for comparing results.
/// </summary>
public enum AiAnalysisResultOrigin
{
    ActiveModel,
    Model = ActiveModel,
    AiAnalyzed = ActiveModel,
    Provider = ActiveModel,
    Ai = ActiveModel,
    NewAi = ActiveModel,
    CloudProvider = ActiveModel,
    CompatibleModelCache,
    CacheReused = CompatibleModelCache,
    LocalCache = CompatibleModelCache,
    LocalHistory = CompatibleModelCache,
    LocalDatabase = CompatibleModelCache,
    LocalPolicyGuard,
    ProtectedByRule = LocalPolicyGuard,
    LocalRuleProtection = LocalPolicyGuard,
    UnknownLocalCache = LocalPolicyGuard,
    SharedExperience,
    SharedCloud = SharedExperience,
    SharedKnowledge = SharedExperience,
    CommunityExperience = SharedExperience,
    Cloud = SharedExperience,
    CommunityCache = SharedExperience,
    Incomplete,
    Unspecified,
}
