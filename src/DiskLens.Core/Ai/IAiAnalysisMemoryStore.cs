using DiskLens.Core.Models;

namespace DiskLens.Core.Ai;

/// <summary>
/// Entries are keyed by path under the scanned root.
/// </summary>
public interface IAiAnalysisMemoryStore
{
    Task<IReadOnlyDictionary<string, AiAnalysisMemoryEntry>> LoadEntriesAsync(
        string rootPath, CancellationToken cancellationToken = default);

    Task SaveEntriesAsync(
        string rootPath, IReadOnlyCollection<AiAnalysisMemoryEntry> entries, CancellationToken cancellationToken = default);
}
