namespace DiskLens.Core.SharedKnowledge;

public enum SharedErrorCode
{
    ServiceUnavailable,
    NewContributorsPaused,
    WindowNotOpen,
    PermanentQuotaExhausted,
    InstallationQuarantined,
    InstallationInvalid,
    RateCapacityExhausted,
    RateLimited,
    QuotaExhausted,
    WrongRole,
    TooManyRoles,
    TooManyFingerprints,
    ServiceDegraded,
    ServiceReadOnly,
    AnnouncementRequired,
    AnnouncementBlocked,
    PreNoticeOnboardingRequired,
    ProcessingResting,
    AnnouncementHeld,
    LanguageUnsupported,
    PendingRecordUpdate,
    QuietPeriod,
    ConsentEpochChanged,
    ConsentAlreadyExists,
    WindowVersionChange
}

/// <summary>An error answered by the shared-experience service, with its mapped code.</summary>
public class SharedExperienceException : Exception
{
    public SharedErrorCode Code { get; }
    public TimeSpan? RetryAfter { get; }
    public SharedErrorCode? Detail { get; }

    public SharedExperienceException(SharedErrorCode code, TimeSpan? retryAfter, string message)
        : base(message)
    {
        Code = code;
        RetryAfter = retryAfter;
    }

    public SharedExperienceException(SharedErrorCode code, TimeSpan? retryAfter, SharedErrorCode? detail)
        : base("共享经验服务暂不可用（" + code + (detail is null ? "" : "/" + detail) + "）。")
    {
        Code = code;
        RetryAfter = retryAfter;
        Detail = detail;
    }
}

/// <summary>The contribution window is closed, or the permanent quota is used up.</summary>
public sealed class SharedContributionWindowException : SharedExperienceException
{
    public DateTimeOffset? TicketExpiresAt { get; }
    public bool? PermanentQuotaExhaustionChanged { get; }
    public DateTimeOffset? PermanentQuotaResetAt { get; }
    public string? WindowDayReference { get; }

    public SharedContributionWindowException(
        SharedErrorCode code, TimeSpan? retryAfter, DateTimeOffset? ticketExpiresAt,
        bool? permanentQuotaExhaustionChanged, DateTimeOffset? permanentQuotaResetAt,
        string? windowDayReference)
        : base(code, retryAfter, (SharedErrorCode?)null)
    {
        TicketExpiresAt = ticketExpiresAt;
        PermanentQuotaExhaustionChanged = permanentQuotaExhaustionChanged;
        PermanentQuotaResetAt = permanentQuotaResetAt;
        WindowDayReference = windowDayReference;
    }
}
