/*
 * Tracks token spending for one AI analysis run against a fixed limit. Each request first reserves
 * a conservative estimate through Reserve or ReserveAsync under a single lock, which adds it to
 * the estimated total. Complete later swaps that estimate for the usage the provider reported and
 * wakes any waiting reservers. Once a reservation cannot fit, or reported usage reaches the limit,
 * the session is stopped and every later reservation throws AiTokenBudgetExceededException. Report
 * returns a snapshot taken under the same lock.
 */
using System.Text;
using DiskLens.Core.Models;

namespace DiskLens.Core.Ai;

internal sealed class AiTokenBudgetExceededException()
    : Exception("本次 AI 分析已达到 Token 预算，或剩余预算不足以安全发起下一次请求；本项未完成。已完成结果已保留，可调高预算或再次分析。");

internal sealed class AiTokenBudgetSession(long limit, bool useTokenSavingMode = false)
{
    public const string StoppedReason = "本次 AI 分析已达到 Token 预算，或剩余预算不足以安全发起下一次请求；本项未完成。已完成结果已保留，可调高预算或再次分析。";

    /// <summary>
    /// A zero or negative limit falls back to 100,000 tokens.
    /// </summary>
    private readonly long _limit = limit > 0 ? limit : 100_000;
    private readonly object _gate = new();
    /// <summary>
    /// This is completed and replaced on every Complete call, so ReserveAsync callers waiting on it
    /// re-check the budget; asynchronous continuations keep woken waiters from running inside the
    /// lock.
    /// </summary>
    private TaskCompletionSource _reservationChanged = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Counts reservations taken but not yet completed; ReserveAsync waits only while this is above
    /// zero.
    /// </summary>
    private int _activeReservations;
    private AiResponseDiagnostics _responseDiagnostics = AiResponseDiagnostics.Empty;
    private bool _completeBreakdown = true;
    private bool _isStopped;
    /// <summary>
    /// Holds the tokens the last rejected request needed, recorded when ReservePrepared stops the
    /// session.
    /// </summary>
    private long _nextRequestRequiredTokens;
    public string SystemPrompt { get; } = AiPromptFactory.CreateSystemPrompt(useTokenSavingMode);
    public string SystemPromptFingerprint { get; } = AiPromptFactory.CreateSystemPromptFingerprint(
        AiPromptFactory.CreateSystemPrompt(useTokenSavingMode));

    #region 输入输出 Token 使用量记录
    // 所有可变计数仅在 _gate 内读写并产生新的不可变快照；彼此相关的预留、
    // 请求等待数与用量必须在同一临界区内完全判断或完全提交。
    private long _reported;
    /// <summary>
    /// Sum of reservations still in flight, plus those completed without usage, which stay counted.
    /// </summary>
    private long _estimated;
    private long _input;
    private long _output;
    private long _cacheHit;
    private long _cacheMiss;
    /// <summary>
    /// Input tokens from responses that gave no cache hit/miss split; AiUsageCostEstimator prices
    /// them at the miss rate.
    /// </summary>
    private long _unknownCacheInput;
    private int _requests;

    public bool IsStopped { get { lock (_gate) return _isStopped; } }
    public AiTokenBudgetReport Report { get { lock (_gate) return CreateReport(); } }

    /// <summary>合并不含输入/输出的市场信号统计；用量费用计数不会因该诊断成功或重试而改变。</summary>
    internal void ReportResponseDiagnostics(AiResponseDiagnostics diagnostics)
    {
        lock (_gate) _responseDiagnostics = _responseDiagnostics.Merge(diagnostics);
    }

    /// <summary>
    /// Total used is reported plus estimated, so in-flight reservations already count as spent.
    /// SaturatingAdd caps at long.MaxValue instead of wrapping: long.MaxValue - 5 plus 10 gives
    /// long.MaxValue.
    /// </summary>
    private AiTokenBudgetReport CreateReport() => new(
        _limit,
        SaturatingAdd(_reported, _estimated),
        _reported, _estimated, _requests, _isStopped)
    {
        ProviderInputTokens = _input,
        ProviderOutputTokens = _output,
        ProviderCacheHitTokens = _cacheHit,
        ProviderCacheMissTokens = _cacheMiss,
        ProviderInputTokensWithoutCacheBreakdown = _unknownCacheInput,
        HasCompleteUsageBreakdown = _completeBreakdown && _estimated == 0,
        ResponseDiagnostics = _responseDiagnostics,
        // 仅当请求被预留阶段“因本次没有足够剩余预算”拒绝时记录；并发中的
        // 真实服务商响应仍可完成，但不得重新变成一个可安全下一次请求的预算。
        NextRequestRequiredTokens = _nextRequestRequiredTokens,
    };
    #endregion

    #region 请求预留和完成账务
    /// <summary>同步预留一个适用于至少一条记录的请求；额外记录的输出预留仍由记录数分配生成。</summary>
    public AiRequestContext Reserve(AiBatch batch)
    {
        // The payload and output allowance are built outside the lock; only the budget check and
        // the bookkeeping take it.
        string payload = AiPromptFactory.CreateUserPayload(batch);
        int output = AiOutputTokenAllowance.ForRecordCount(batch.Records.Count);
        lock (_gate) return ReservePrepared(payload, output);
    }

    /// <summary>异步预留请求，只有当前全部活跃请求完成后才重新判断仍不足的最后余量。</summary>
    public async Task<AiRequestContext> ReserveAsync(AiBatch batch, CancellationToken cancellationToken)
    {
        string payload = AiPromptFactory.CreateUserPayload(batch);
        int desiredOutput = AiOutputTokenAllowance.ForRecordCount(batch.Records.Count);
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Task releaseWaiter;
            lock (_gate)
            {
                // 原子判断包括剩余 reported+estimated 和输出预留；除此之外的请求必须等待既有请求结算。
                bool mustWait = !_isStopped && RequiredTokens(payload, desiredOutput) >
                    _limit - SaturatingAdd(_reported, _estimated) && _activeReservations > 0;
                if (!mustWait)
                    return ReservePrepared(payload, desiredOutput);
                // The task is captured inside the lock, so a Complete that runs right after the
                // lock is released still signals this waiter.
                releaseWaiter = _reservationChanged.Task;
            }
            // Cancellation ends the wait with OperationCanceledException, and no reservation is
            // taken.
            await releaseWaiter.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>保守预估输入与完整输出预留（64 为安全边界及 JSON 中若干 UTF-8 开销）。</summary>
    private long RequiredTokens(string payload, int output) =>
        SaturatingAdd(Encoding.UTF8.GetByteCount(SystemPrompt) + (long)Encoding.UTF8.GetByteCount(payload) + 64L, output);

    /// <summary>真正预占生成预算；剩余预算不足时停止并拒绝本次请求。</summary>
    private AiRequestContext ReservePrepared(string payload, int output)
    {
        // UTF-8 byte counts stand in for token counts. For example, a 3,000-byte system prompt, a
        // 1,000-byte payload and 2,000 output tokens require 6,064.
        long required = RequiredTokens(payload, output);
        long projected = SaturatingAdd(_reported, _estimated);
        // Once stopped, every further reservation fails, even a small one that would fit.
        if (_isStopped || required > _limit - projected)
        {
            _isStopped = true;
            _nextRequestRequiredTokens = required;
            // 用户停止/取消通过 OperationCanceledException 路径传播；这里仅用于预算不足不能安全发起下一请求的情况。
            throw new AiTokenBudgetExceededException();
        }
        _estimated = SaturatingAdd(_estimated, required);
        _activeReservations++;
        _requests++;
        return new AiRequestContext(SystemPrompt, payload, output) { ReservedTokens = required };
    }

    public void Complete(AiRequestContext context, long reservation)
    {
        lock (_gate)
        {
            // Repeated calls for the same context are ignored, so a reservation is released only
            // once.
            if (context.ReservationCompleted) return;
            context.ReservationCompleted = true;
            // The reservation stored on the context wins; the argument is used only when the
            // context holds none.
            reservation = context.ReservedTokens > 0 ? context.ReservedTokens : reservation;
            _activeReservations = Math.Max(0, _activeReservations - 1);
            _responseDiagnostics = _responseDiagnostics.Merge(context.ResponseDiagnostics);
            // Without usage, the reservation stays in the estimated total and keeps counting
            // against the limit.
            if (context.Usage is { } usage)
            {
                _estimated -= reservation;
                _reported = SaturatingAdd(_reported, usage.TotalTokens);
                // A single response that lacks a split, or whose total differs from input plus
                // output, marks the breakdown incomplete for the rest of the session.
                _completeBreakdown &= usage.HasInputOutputBreakdown && usage.TotalTokens == usage.InputTokens + usage.OutputTokens;
                _input = SaturatingAdd(_input, usage.InputTokens);
                _output = SaturatingAdd(_output, usage.OutputTokens);
                if (usage.InputCacheHitTokens is { } hit && usage.InputCacheMissTokens is { } miss)
                {
                    _cacheHit = SaturatingAdd(_cacheHit, hit);
                    _cacheMiss = SaturatingAdd(_cacheMiss, miss);
                }
                else _unknownCacheInput = SaturatingAdd(_unknownCacheInput, usage.InputTokens);
            }
            // Reported usage alone can stop the session; the projected total stops it only when
            // nothing is in flight.
            _isStopped |= _reported >= _limit ||
                (_activeReservations == 0 && SaturatingAdd(_reported, _estimated) >= _limit);
            var completedCycle = _reservationChanged;
            // The new task is installed before the old one is signalled, so woken waiters loop
            // round and wait on the new cycle.
            _reservationChanged = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            completedCycle.TrySetResult();
        }
    }

    /// <summary>用量总数饱和加法；绝不会因为入口已经接近上限而回绕成较小数字。</summary>
    private static long SaturatingAdd(long left, long right) =>
        left > long.MaxValue - right ? long.MaxValue : left + right;
    #endregion
}
