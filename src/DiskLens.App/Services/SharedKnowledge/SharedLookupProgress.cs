/*
 * Immutable report of a shared lookup's current stage and its processed, total, matched and failed
 * counts.
 */
using DiskLens.Core.SharedKnowledge;

namespace DiskLens.App.Services.SharedKnowledge;

public sealed record SharedLookupProgress(
    SharedLookupStage Stage,
    int Processed,
    int Total,
    int Matched,
    int Failed);
