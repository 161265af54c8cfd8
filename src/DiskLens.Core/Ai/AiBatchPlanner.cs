/*
 * Splits candidate records, kept in their given order, into consecutive batches limited by an
 * estimated token total and a record count.
 */
using DiskLens.Core.Models;

namespace DiskLens.Core.Ai;

public sealed class AiBatchPlanner
{
    public const int MaximumBatchSize = 40;

    public IReadOnlyList<AiBatch> CreateBatches(
        IReadOnlyList<AiCandidateRecord> records,
        int maxEstimatedTokens,
        int maxBatchSize,
        bool useTokenSavingMode = false)
    {
        if (records.Count == 0)
        {
            return Array.Empty<AiBatch>();
        }

        // The token limit has a floor of 32. The size limit is clamped to 1..40 and then to the
        // per-request record cap, so a maxBatchSize of 0 still gives batches of one record.
        var tokenLimit = Math.Max(32, maxEstimatedTokens);
        var sizeLimit = Math.Min(Math.Clamp(maxBatchSize, 1, MaximumBatchSize), AiOutputTokenAllowance.MaximumRecordsPerRequest);
        var batches = new List<AiBatch>();
        var current = new List<AiCandidateRecord>();
        var currentTokens = 0;

        foreach (var record in records)
        {
            var recordTokens = AiPromptFactory.EstimateRecordTokens(record, useTokenSavingMode);
            // The current batch is closed before adding a record that would break either limit.
            // Because of the Count > 0 test, a record larger than the token limit still gets a
            // batch of its own. Example: limit 100 and records of 60, 50 and 30 tokens give the
            // batches [60] and [50, 30].
            if (current.Count > 0 && (currentTokens + recordTokens > tokenLimit || current.Count >= sizeLimit))
            {
                batches.Add(new AiBatch(current.ToArray(), currentTokens, useTokenSavingMode));
                current.Clear();
                currentTokens = 0;
            }

            current.Add(record);
            currentTokens += recordTokens;
        }

        if (current.Count > 0)
        {
            batches.Add(new AiBatch(current.ToArray(), currentTokens, useTokenSavingMode));
        }

        return batches;
    }
}
