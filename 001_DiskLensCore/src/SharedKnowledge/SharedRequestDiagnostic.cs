namespace DiskLens.Core.SharedKnowledge;
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;

/// <summary>
/// Route fields sit outside the positional record and stay null unless an initializer sets them.
/// </summary>
public sealed record SharedRequestDiagnostic(
    string Operation,
    string Phase,
    string Outcome,
    int? HttpStatus,
    TimeSpan Elapsed,
    TimeSpan Timeout)
{
    public string? RouteSource { get; init; }
    public string? RouteAddress { get; init; }
    public string? RouteDnsHost { get; init; }
}
