/*
 * One planned AI request: its records, their summed token estimate, the payload mode flags and an
 * optional request context.
 */
using DiskLens.Core.Models;

namespace DiskLens.Core.Ai;

public sealed record AiBatch(
    IReadOnlyList<AiCandidateRecord> Records,
    int EstimatedTokens,
    bool UseTokenSavingMode = false,
    bool UseCompactPayload = false)
{
    public AiRequestContext? RequestContext { get; init; }
}
