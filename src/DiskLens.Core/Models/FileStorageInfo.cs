namespace DiskLens.Core.Models;

/// <summary>
/// 檔案儲存中繼資料：邏輯大小與實際佔用空間。
/// File storage metadata: logical size vs actual disk blocks.
/// </summary>
public sealed record FileStorageInfo(
    string? Identity,
    long LogicalSizeBytes,
    long AllocatedBytes,
    uint LinkCount = 1,
    bool IsEstimated = false,
    string? EstimationReason = null);
