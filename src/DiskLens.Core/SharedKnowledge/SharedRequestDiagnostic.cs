/*
 * Records the outcome of one shared-knowledge request. The secondary constructor fixes Phase to
 * Request and derives Outcome: status 204 with no code gives Succeeded, and status 500 with no
 * code gives TransportFailure.
 */
namespace DiskLens.Core.SharedKnowledge;
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;

public sealed record SharedRequestDiagnostic(
    string Operation,
    string Phase,
    string Outcome,
    int? HttpStatus,
    TimeSpan Elapsed,
    TimeSpan Timeout)
{
    /// <summary>
    /// The client's form: the outcome is the service's error code, or Succeeded or TransportFailure
    /// when it answered none.
    /// </summary>
    public SharedRequestDiagnostic(string operation, TimeSpan elapsed, int? httpStatus, string? code,
        string? correlationId, string? cutoffId, TimeSpan timeout)
        : this(operation, "Request", code ?? (httpStatus is >= 200 and < 300 ? "Succeeded" : "TransportFailure"),
            httpStatus, elapsed, timeout)
    {
        CorrelationId = correlationId;
        CutoffId = cutoffId;
    }

    public string? CorrelationId { get; init; }
    public string? CutoffId { get; init; }
    /// <summary>
    /// Route details are set only through object initializers.
    /// </summary>
    public string? RouteSource { get; init; }
    public string? RouteAddress { get; init; }
    public string? RouteDnsHost { get; init; }
}
