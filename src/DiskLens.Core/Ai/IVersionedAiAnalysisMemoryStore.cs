using DiskLens.Core.Models;

namespace DiskLens.Core.Ai;

/// <summary>
/// A session's saves are dropped once a later session or a clear has superseded it.
/// </summary>
public interface IVersionedAiAnalysisMemoryStore : IAiAnalysisMemoryStore
{
    Task<AiAnalysisMemorySession> BeginSessionAsync(
        string rootPath, long snapshotGeneration, CancellationToken cancellationToken = default);

    Task SaveSessionEntriesAsync(
        string rootPath,
        IReadOnlyCollection<AiAnalysisMemoryEntry> entries,
        AiAnalysisMemorySession session,
        CancellationToken cancellationToken = default);
}
