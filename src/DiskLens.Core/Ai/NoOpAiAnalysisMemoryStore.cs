/*
 * A memory store that keeps nothing: each load returns a fresh empty dictionary with
 * case-insensitive keys, each save completes at once without storing anything, and one shared
 * Instance serves all callers.
 */
using DiskLens.Core.Models;

namespace DiskLens.Core.Ai;

internal sealed class NoOpAiAnalysisMemoryStore : IAiAnalysisMemoryStore
{
    public static NoOpAiAnalysisMemoryStore Instance { get; } = new();
    public Task<IReadOnlyDictionary<string, AiAnalysisMemoryEntry>> LoadEntriesAsync(
        string rootPath, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyDictionary<string, AiAnalysisMemoryEntry>>(
            new Dictionary<string, AiAnalysisMemoryEntry>(StringComparer.OrdinalIgnoreCase));
    public Task SaveEntriesAsync(string rootPath, IReadOnlyCollection<AiAnalysisMemoryEntry> entries, CancellationToken cancellationToken = default) =>
        Task.CompletedTask;
}
