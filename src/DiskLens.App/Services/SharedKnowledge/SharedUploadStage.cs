namespace DiskLens.App.Services.SharedKnowledge;

public enum SharedUploadStage
{
    Idle,
    Pending,
    Uploading,
    Completed,
    Failed,
    Paused,
    Cancelled
}
