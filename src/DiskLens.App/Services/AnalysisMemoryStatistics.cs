/*
 * Carries a count of cached analysis entries and their total file size, and renders both as one
 * summary line.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using DiskLens.App.Localization;
using DiskLens.Core;

namespace DiskLens.App.Services;

public sealed record AnalysisMemoryStatistics(int EntryCount, long FileBytes)
{
    /// <summary>
    /// Bytes are divided by 1024 twice to give MiB with two decimals, so 1,572,864 bytes prints as
    /// 1.50; the retention limits are fixed text.
    /// </summary>
    public override string ToString() => DiskLens.App.Localization.L.F($"本地缓存 {EntryCount:N0} 条，占用 {FileBytes / 1024.0 / 1024.0:F2} MiB；原始分析保留 30 天，上限 20,000 条 / 32 MiB。");
}
