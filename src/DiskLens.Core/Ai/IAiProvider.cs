/*
 * Contract for a model backend: it reports the kind used to select it, and turns one batch into
 * results.
 */
using DiskLens.Core.Models;

namespace DiskLens.Core.Ai;

public interface IAiProvider
{
    AiProviderKind Kind { get; }

    Task<IReadOnlyList<AiAnalysisResult>> AnalyzeAsync(
        AiBatch batch, AiProviderOptions options, CancellationToken cancellationToken = default);
}
