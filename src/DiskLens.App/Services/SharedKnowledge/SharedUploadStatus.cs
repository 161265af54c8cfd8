/*
 * Carries an upload's stage, counts and automatic-retry state; Confirmed adds accepted and skipped
 * items.
 */
namespace DiskLens.App.Services.SharedKnowledge;

public sealed record SharedUploadStatus(SharedUploadStage Stage, int Pending, int Accepted = 0, int Skipped = 0,
    int Total = 0, string? Error = null, int AutomaticRetriesUsed = 0, DateTimeOffset? NextRetryAt = null,
    bool AutomaticRetriesExhausted = false)
{
    public int Confirmed => Accepted + Skipped;
}
