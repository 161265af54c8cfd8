/*
 * Represents a canceled AI analysis that still carries the candidate results produced before
 * cancellation, so they can be displayed. Code in the same assembly can attach an optional token
 * budget report.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using DiskLens.Core.Models;

namespace DiskLens.Core.Ai
{
    public sealed class AiAnalysisCanceledException : OperationCanceledException
    {
        public AiAnalysisCanceledException(
            IReadOnlyList<AiAnalysisResult> partialResults,
            System.Threading.CancellationToken cancellationToken)
            : base("AI 分析已取消；已生成的候选结果仍可供界面显示。", cancellationToken)
        {
            // ToArray takes a snapshot, so later changes to the caller's list do not alter these
            // results.
            PartialResults = partialResults.ToArray();
        }

        public IReadOnlyList<AiAnalysisResult> PartialResults { get; }

        public AiTokenBudgetReport? TokenBudget { get; internal set; }
    }
}
