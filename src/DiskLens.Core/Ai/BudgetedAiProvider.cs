/*
 * Wraps another provider so that each batch reserves token budget before the inner call and
 * settles it afterwards. The reservation reaches the inner provider through the batch's request
 * context.
 */
using DiskLens.Core.Models;

namespace DiskLens.Core.Ai;

internal sealed class BudgetedAiProvider(IAiProvider provider, AiTokenBudgetSession budget) : IAiProvider
{
    public AiProviderKind Kind => provider.Kind;

    public async Task<IReadOnlyList<AiAnalysisResult>> AnalyzeAsync(
        AiBatch batch, AiProviderOptions options, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var context = await budget.ReserveAsync(batch, cancellationToken).ConfigureAwait(false);
        try
        {
            // 使用 with-expression 附加请求上下文，批次其余字段保持不变。
            return await provider.AnalyzeAsync(batch with { RequestContext = context }, options, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Runs on success, failure or cancellation; if ReserveAsync itself throws, nothing was
            // reserved and this line is never reached.
            budget.Complete(context, context.ReservedTokens);
        }
    }
}
