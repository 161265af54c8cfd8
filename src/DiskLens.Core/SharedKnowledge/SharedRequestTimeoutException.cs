/*
 * Timeout error for a shared-knowledge request, carrying the operation, the phase, the time limit
 * and the elapsed time.
 */
namespace DiskLens.Core.SharedKnowledge;
using System;
using System.Threading;

/// <summary>
/// Because it derives from OperationCanceledException, existing cancellation handlers still catch
/// it, and the base keeps the inner exception and the token.
/// </summary>
public sealed class SharedRequestTimeoutException : OperationCanceledException
{
    public string Operation { get; }
    public string Phase { get; }
    public TimeSpan Timeout { get; }
    public TimeSpan Elapsed { get; }
    internal SharedRequestTimeoutException(
        string operation,
        string phase,
        TimeSpan timeout,
        TimeSpan elapsed,
        OperationCanceledException innerException,
        CancellationToken cancellationToken)
        : base("共享经验请求超时。", innerException, cancellationToken)
    {
        Operation = operation;
        Phase = phase;
        Timeout = timeout;
        Elapsed = elapsed;
    }
}
