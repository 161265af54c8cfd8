/*
 * Holds the data types and contracts for sharing observations: a four-part software fingerprint,
 * verified installation evidence, an installation identity, and a consent snapshot whose CanShare
 * property gates sharing. Two interfaces, one resolving a candidate to a verified installation and
 * one giving out per-path observation identities, each supply a default lookup snapshot method.
 * The identity provider's default snapshot is a shared stateless empty instance.
 */
using DiskLens.Core.Models;

namespace DiskLens.Core.SharedKnowledge;

internal sealed record SharedRouteRequestSnapshot(string Source, string Address, string DnsHost);

public sealed record SharedFingerprint(string SoftwareId, string VersionMajor, string RoleId, string Shape)
{
    [System.Text.Json.Serialization.JsonIgnore]
    public string Key => $"{SoftwareId}|{VersionMajor}|{RoleId}|{Shape}";
}

public sealed record VerifiedSoftwareInstallation(
    string SoftwareId,
    string VersionMajor,
    string InstallRoot,
    bool HasInstallationEvidence,
    bool HasProductEvidence,
    bool HasTrustedPublisherEvidence = false);

public sealed record SharedInstallation(string InstallationId, string ManagementToken, long Epoch);

public sealed record SharedConsentSnapshot
{
    public const string CurrentAgreementVersion = "2026-11-beta3";

    public SharedConsentSnapshot(
        bool Enabled,
        string AgreementVersion,
        bool ShareHistory,
        DateTimeOffset EnabledAt,
        long Epoch,
        string PolicyRevision,
        IReadOnlyList<string> ExcludedPaths,
        SharedInstallation Installation)
    {
        this.Enabled = Enabled;
        this.AgreementVersion = AgreementVersion;
        this.ShareHistory = ShareHistory;
        this.EnabledAt = EnabledAt;
        this.Epoch = Epoch;
        this.PolicyRevision = PolicyRevision;
        this.ExcludedPaths = ExcludedPaths;
        this.Installation = Installation;
    }

    public bool Enabled { get; init; }

    public string AgreementVersion { get; init; }

    public bool ShareHistory { get; init; }

    public DateTimeOffset EnabledAt { get; init; }

    public long Epoch { get; init; }

    public string PolicyRevision { get; init; }

    public IReadOnlyList<string> ExcludedPaths { get; init; }

    public SharedInstallation Installation { get; init; }

    /// <summary>
    /// All three conditions must hold, and the version match is exact and ordinal, so a consent
    /// stored under any other agreement string yields false even when Enabled is true; ShareHistory
    /// and ExcludedPaths play no part here.
    /// </summary>
    public bool CanShare =>
        Enabled &&
        string.Equals(AgreementVersion, CurrentAgreementVersion, StringComparison.Ordinal) &&
        Installation is not null;

    /// <summary>
    /// Outputs follow the constructor's parameter order, so positional deconstruction lines up with
    /// construction.
    /// </summary>
    public void Deconstruct(
        out bool Enabled,
        out string AgreementVersion,
        out bool ShareHistory,
        out DateTimeOffset EnabledAt,
        out long Epoch,
        out string PolicyRevision,
        out IReadOnlyList<string> ExcludedPaths,
        out SharedInstallation Installation)
    {
        Enabled = this.Enabled;
        AgreementVersion = this.AgreementVersion;
        ShareHistory = this.ShareHistory;
        EnabledAt = this.EnabledAt;
        Epoch = this.Epoch;
        PolicyRevision = this.PolicyRevision;
        ExcludedPaths = this.ExcludedPaths;
        Installation = this.Installation;
    }
}

public interface ISoftwareIdentityResolver
{
    Task<VerifiedSoftwareInstallation?> ResolveAsync(AiCandidateRecord candidate, CancellationToken cancellationToken = default);

    /// <summary>
    /// By default the resolver acts as its own snapshot, after first honouring cancellation;
    /// implementations may override this to return a frozen copy.
    /// </summary>
    Task<ISoftwareIdentityResolver> CreateLookupSnapshotAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(this);
    }
}

public interface ISharedObservationIdentityProvider
{
    Task<string> GetOrCreateAsync(string normalizedLocalPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// By default this returns the shared empty snapshot, whose ContainsPath answers false for
    /// every path.
    /// </summary>
    Task<ISharedObservationLookupSnapshot> CreateLookupSnapshotAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<ISharedObservationLookupSnapshot>(EmptySharedObservationLookupSnapshot.Instance);
    }
}

/// <summary>
/// Acts as both the lookup snapshot and an identity provider; GetOrCreateAsync hands back
/// string.Empty and keeps no record of the path.
/// </summary>
internal sealed class EmptySharedObservationLookupSnapshot : ISharedObservationLookupSnapshot,
    ISharedObservationIdentityProvider
{
    /// <summary>
    /// One instance serves every caller because the class holds no state.
    /// </summary>
    public static EmptySharedObservationLookupSnapshot Instance { get; } = new();

    public bool ContainsPath(string normalizedLocalPath) => false;

    public Task<string> GetOrCreateAsync(string normalizedLocalPath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(string.Empty);
    }
}
