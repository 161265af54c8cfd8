/*
 * Immutable value record holding an epoch and a snapshot generation, compared by value.
 */
using System.Threading.Channels;
using DiskLens.Core.Models;

namespace DiskLens.Core.Ai;

public sealed record AiAnalysisMemorySession(
    long Epoch,
    long SnapshotGeneration);
