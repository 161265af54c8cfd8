using System.Net.Http;

namespace DiskLens.Core.SharedKnowledge;

public sealed record SharedConsentState(
    long Epoch,
    bool Enabled,
    string? AgreementVersion,
    bool ShareHistory,
    string? PolicyRevision);

/// <summary>
/// Mirrors SharedConsentState field for field, with ExpectedEpoch in place of Epoch.
/// </summary>
public sealed record SharedConsentUpdate(
    long ExpectedEpoch,
    bool Enabled,
    string? AgreementVersion,
    bool ShareHistory,
    string? PolicyRevision);
