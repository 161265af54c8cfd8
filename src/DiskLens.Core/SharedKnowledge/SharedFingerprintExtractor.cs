/*
 * Builds privacy-reduced fingerprints for scanned disk entries. Each Windows drive path is
 * normalized, then mapped either to a role label taken from the current user's known folders or to
 * a path relative to a verified software installation root. Components that
 * SharedFingerprintProtocol does not accept are replaced by "mask", and canonical text is hashed
 * with SHA-256. ExtractAsync runs ExtractCoreAsync, which produces a purpose fingerprint
 * ("path3:") or a subtree-shape fingerprint ("path2:"). ExtractForLookupAsync, on an instance made
 * by CreateLookupExtractorAsync, probes a SharedPathIndex and reports when the index cannot settle
 * a miss. Lookup instances cache an exclusion trie and per-directory reparse-point results, while
 * the role roots are built lazily once per process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DiskLens.Core.Models;

namespace DiskLens.Core.SharedKnowledge;

public sealed class SharedFingerprintExtractor : ISharedFingerprintExtractor
{
    /// <summary>
    /// Decides which verified installation owns a candidate path; on an instance made by
    /// CreateLookupExtractorAsync it holds the resolver's lookup snapshot, which
    /// ExtractForLookupAsync probes through ISoftwareIdentityLookupSnapshot.
    /// </summary>
    private ISoftwareIdentityResolver _identityResolver;
    /// <summary>
    /// CanRestoreOwnObservationPath only answers true when this is an
    /// ISharedObservationLookupSnapshot; a plain provider is kept but never queried for paths here.
    /// </summary>
    private readonly ISharedObservationIdentityProvider? _observationIdentityProvider;
    /// <summary>
    /// Set only through the initializer in CreateLookupExtractorAsync; it enables the index
    /// shortcut in ExtractForLookupAsync and makes a second CreateLookupExtractorAsync call return
    /// the same instance.
    /// </summary>
    private bool _isLookupSnapshot;
    /// <summary>
    /// Per-instance cache from a normalized path level to "not a reparse point", filled by
    /// SafeLookupAncestors; keys ignore case, and a missing path is cached as safe.
    /// </summary>
    private readonly Dictionary<string, bool> _lookupAncestorSafety;
    /// <summary>
    /// Compared by reference, so passing a new list object with identical content still rebuilds
    /// the trie in IsLookupExcluded.
    /// </summary>
    private IReadOnlyList<string>? _lookupExclusions;
    private LookupPathNode? _lookupExclusionRoot;
    public SharedFingerprintExtractor(ISoftwareIdentityResolver identityResolver, ISharedObservationIdentityProvider? observationIdentityProvider = null)
    {
        _identityResolver = identityResolver;
        _observationIdentityProvider = observationIdentityProvider;
        _lookupAncestorSafety = new(StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Both snapshots are taken before the new instance exists, so its caches start empty; with no
    /// observation provider the empty snapshot is used, which makes CanRestoreOwnObservationPath
    /// false for every path.
    /// </summary>
    public async Task<SharedFingerprintExtractor> CreateLookupExtractorAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_isLookupSnapshot) return this;
        ISharedObservationLookupSnapshot observationSnapshot = _observationIdentityProvider is null
            ? EmptySharedObservationLookupSnapshot.Instance
            : await _observationIdentityProvider.CreateLookupSnapshotAsync(cancellationToken).ConfigureAwait(false);
        return new SharedFingerprintExtractor(await _identityResolver.CreateLookupSnapshotAsync(cancellationToken).ConfigureAwait(false), observationSnapshot) { _isLookupSnapshot = true };
    }
    /// <summary>
    /// Requires the observation provider to be a lookup snapshot containing the normalized path; an
    /// extractor built with a plain provider answers false.
    /// </summary>
    public bool CanRestoreOwnObservationPath(string localPath)
        => ValidLocalPath(localPath)
           && _observationIdentityProvider is ISharedObservationLookupSnapshot snapshot
           && snapshot.ContainsPath(Normalize(localPath));

    /// <summary>
    /// Checks only the role form, which carries no path digest. For example, if the Downloads
    /// folder is a known root, "...\Downloads\a.zip" gives parts ["os-downloads", "a.zip"], and the
    /// answer is whatever CanReuse says about "path3:os-downloads/a.zip".
    /// </summary>
    public static bool HasPotentialPublicPurposePath(string localPath)
    {
        if (!ValidLocalPath(localPath)) return false;
        var parts = KnownPurposeParts(Normalize(localPath));
        return parts is not null && parts.Count <= 12
               && SharedFingerprintProtocol.CanReuse(new("generic-v3", "0", "path3:" + string.Join('/', parts), "purpose3-directory"));
    }

    public static SharedFingerprint? CreateSharedPathFingerprint(string localPath, bool isDirectory)
    {
        // Rejects relative, UNC and drive-relative forms such as "C:foo" before normalizing, and
        // returns null when normalization fails.
        if (!ValidLocalPath(localPath)) return null;
        string path = Normalize(localPath);
        return path == "<invalid-path>"
            ? null
            : CreateSharedPathFingerprintNormalized(path, isDirectory);
    }

    /// <summary>
    /// Produces the digest-carrying form. For "D:\Games\Foo" outside every known root, parts are
    /// ["volume", "games", "foo"], the digest covers
    /// "public-normalized-path-v1\ndirectory\nvolume/games/foo", and only "volume" and components
    /// accepted by IsPurposePathToken stay visible.
    /// </summary>
    private static SharedFingerprint? CreateSharedPathFingerprintNormalized(
        string path,
        bool isDirectory)
    {
        // path[..3] is the drive root such as "C:\", which ValidLocalPath and Normalize guarantee
        // for callers in this class.
        var parts = KnownPurposeParts(path) ?? ["volume", ..RelativeParts(path, path[..3])];
        // For ["os-users", "<account>", "docs"] this yields ["os-profile", "docs"]; a bare
        // ["os-users"] is left alone because Count must exceed 1.
        if (parts.Count > 1 && parts[0] == "os-users")
        {
            // Exclude the personal account label while keeping the OS role.
            var profileParts = new List<string> { "os-profile" };
            profileParts.AddRange(parts.Skip(2));
            parts = profileParts;
        }
        var kind = isDirectory ? "directory" : "file";
        // Versioning token-framed protocol semantics while preserving the
        // original canonical mapping, dispositions, and order for every path.
        var canonical = "public-normalized-path-v1\n" + kind + "\n"
                        + string.Join('/', parts.Select(part => part.Normalize(NormalizationForm.FormC)));
        // Thirteen or more parts become the first 10, "mask" and the last part, for example 15
        // parts become 12.
        var normalizedParts = parts.Count <= 12
            ? new List<string>(parts)
            : [.. parts.Take(10), "mask", parts[^1]];
        // The last visible component of a file becomes "file-" plus the protocol's extension
        // token, so file names never appear.
        if (!isDirectory)
        {
            string fileToken = "file-" + SharedFingerprintProtocol.ExtensionToken(
                Path.GetExtension(path));
            if (normalizedParts.Count == 0) normalizedParts.Add(fileToken);
            else normalizedParts[^1] = fileToken;
        }
        // Index 0 is the role or "volume" and is always kept; the file token is kept only in the
        // last position.
        var masked = normalizedParts.Select((part, index) =>
            index == 0 || SharedFingerprintProtocol.IsPurposePathToken(part)
            || (!isDirectory && index == normalizedParts.Count - 1 && part.StartsWith("file-", StringComparison.Ordinal))
            ? part : "mask");
        var fingerprint = new SharedFingerprint(
            "generic-v3",
            "0",
            "path3:" + string.Join('/', masked),
            "purpose3-shared-" + kind + "-" + Digest(canonical));
        // Any fingerprint the protocol rejects is dropped as null rather than returned partially.
        return SharedFingerprintProtocol.IsValid(fingerprint) ? fingerprint : null;
    }

    public async Task<SharedFingerprint?> ExtractAsync(AiCandidateRecord candidate, IReadOnlyList<string> exclusions, CancellationToken cancellationToken = default)
    {
        return await ExtractCoreAsync(candidate, exclusions, false, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns (null, false) for a definite miss and (null, true) when the caller should try
    /// another route. Only a lookup instance, a complete index and a purpose-scope candidate take
    /// the shortcut; everything else falls through to the full ExtractAsync with NeedsFallback
    /// false.
    /// </summary>
    public async Task<(SharedFingerprint? Fingerprint, bool NeedsFallback)> ExtractForLookupAsync(
        AiCandidateRecord candidate,
        IReadOnlyList<string> exclusions,
        SharedPathIndex index,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A complete purpose-only index can safely turn a public-protocol
        // miss into a miss. Fall back when installation-specific software
        // rules might still match or when the source index itself was not
        // proven complete.
        if (_isLookupSnapshot && index.IsComplete
            && candidate.AnalysisEvidenceScope == AiAnalysisEvidenceScope.PathPurpose)
        {
            // The lookup snapshot can prove that no resolver work is needed,
            // so common client misses avoid installation I/O without changing
            // generated analysis states.
            if (!ValidLocalPath(candidate.Path)
                || candidate.HasLimitedAnalysisEvidence
                || candidate.Structure.Attributes.HasFlag(FileAttributes.ReparsePoint)
                || candidate.Structure.RiskTags.Any(tag =>
                    tag.Equals("reparse-point", StringComparison.OrdinalIgnoreCase)
                    || tag.Equals("reparse-cycle", StringComparison.OrdinalIgnoreCase)
                    || tag.Equals("duplicate-target", StringComparison.OrdinalIgnoreCase)))
                return (null, false);
            // Normalization happens after the cheap evidence checks so that rejected candidates
            // cost no path work.
            string normalizedPath = Normalize(candidate.Path);
            if (normalizedPath == "<invalid-path>"
                || !MatchesCandidateStructure(candidate, normalizedPath)
                || IsLookupExcluded(normalizedPath, exclusions))
                return (null, false);

            // The public purpose fingerprint contains no installation or
            // product version; every resolver-specific fingerprint escapes it.
            SharedFingerprint? sharedPathFingerprint =
                CreateSharedPathFingerprintNormalized(
                    normalizedPath,
                    candidate.IsDirectory);
            // The digest-carrying shared path form is tried first; it needs no resolver and no
            // file-system access.
            SharedFingerprint? publicMatch = sharedPathFingerprint is not null
                                             && index.ContainsFingerprint(sharedPathFingerprint)
                ? sharedPathFingerprint
                : null;
            // Migration bridge: only pay for a second generic fingerprint when
            // the index actually contains legacy material.
            // CreatePurposeRoleFingerprint yields the role form, whose last field is
            // "purpose3-directory" or "purpose3-file" and carries no path digest.
            bool sourceIndexHasLegacyKeys = index.LegacyKeys is { Count: > 0 };
            // The role form from CreatePurposeRoleFingerprint is probed only when the public form
            // missed and the index reports legacy keys.
            if (publicMatch is null && sourceIndexHasLegacyKeys)
            {
                var legacyPurpose = CreatePurposeRoleFingerprint(
                    candidate,
                    normalizedPath,
                    null,
                    "generic-v3");
                if (legacyPurpose is not null
                    && SharedFingerprintProtocol.CanReuse(legacyPurpose)
                    && index.ContainsFingerprint(legacyPurpose))
                    publicMatch = legacyPurpose;
            }
            // A match is returned only when SafeLookupAncestors finds no reparse point on the path
            // or any parent; otherwise it becomes a definite miss, not a fallback.
            if (publicMatch is not null)
                return SafeLookupAncestors(normalizedPath) ? (publicMatch, false) : (null, false);
            // Without legacy keys, no resolver-specific fingerprint is tried here and the caller
            // is told to fall back.
            if (!sourceIndexHasLegacyKeys)
                return (null, true);

            // A snapshot that rules the path out saves the ResolveAsync call and its metadata
            // reads.
            if (_identityResolver is ISoftwareIdentityLookupSnapshot identityLookup
                && !identityLookup.MayResolvePath(normalizedPath))
                return (null, true);
            // A resolver that is not a lookup snapshot takes the full extraction path, which does
            // its own uncached ancestor walk; only a result present in the index counts as a hit.
            if (_identityResolver is not ISoftwareIdentityLookupSnapshot)
            {
                if (!SafeLookupAncestors(normalizedPath))
                    return (null, false);
                var legacy = await ExtractAsync(candidate, exclusions, cancellationToken)
                    .ConfigureAwait(false);
                return legacy is not null && index.ContainsFingerprint(legacy)
                    ? (legacy, false)
                    : (null, true);
            }

            VerifiedSoftwareInstallation? lookupInstallation = null;
            try
            {
                // The candidate is copied with its normalized path, so the resolver sees the same
                // form that the install-root check below compares against.
                lookupInstallation = await _identityResolver.ResolveAsync(
                        candidate with { Path = normalizedPath }, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException
                                              or UnauthorizedAccessException
                                              or System.Security.SecurityException)
            {
                // Identity metadata is bounded and fault-contained; ownership uses
                // only verified roots below. Metadata faults therefore cannot
                // raise scanner privilege or expose paths in diagnostics.
            }
            // Mirrors the verification in ExtractCoreAsync: "12" passes the version check, while
            // "12.0", an empty string and a null VersionMajor fail; any failure asks for fallback.
            if (lookupInstallation is null
                || !lookupInstallation.HasInstallationEvidence
                || !lookupInstallation.HasProductEvidence
                || !lookupInstallation.HasTrustedPublisherEvidence
                || !Regex.IsMatch(lookupInstallation.VersionMajor ?? "", "^[0-9]{1,4}$")
                || !IsSameOrDescendant(normalizedPath, lookupInstallation.InstallRoot))
                return (null, true);
            // IDs already shaped as "app-" plus 64 lowercase hex characters pass through; any
            // other ID becomes "app-" + Digest("public-product-v2:" + id), which has that same
            // shape.
            string software = Regex.IsMatch(lookupInstallation.SoftwareId, "^app-[a-f0-9]{64}$")
                ? lookupInstallation.SoftwareId
                : "app-" + Digest("public-product-v2:" + lookupInstallation.SoftwareId);
            var fingerprint = CreatePurposeRoleFingerprint(
                candidate, normalizedPath, lookupInstallation, software);
            if (fingerprint is null || !SharedFingerprintProtocol.CanReuse(fingerprint)
                || !index.ContainsFingerprint(fingerprint))
                return (null, true);
            // The ancestor check runs last, after the index hit, so misses never pay for attribute
            // reads.
            return SafeLookupAncestors(normalizedPath) ? (fingerprint, false) : (null, false);
        }

        return (await ExtractAsync(candidate, exclusions, cancellationToken).ConfigureAwait(false), false);
    }

    /// <summary>
    /// Uses the legacy root set and lets the live resolver run, but only for purpose-scope
    /// candidates whose paths the observation snapshot already holds.
    /// </summary>
    public Task<SharedFingerprint?> ExtractLegacyOwnObservationAsync(
        AiCandidateRecord candidate,
        IReadOnlyList<string> exclusions,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (candidate.AnalysisEvidenceScope != AiAnalysisEvidenceScope.PathPurpose
            || !CanRestoreOwnObservationPath(candidate.Path))
            return Task.FromResult<SharedFingerprint?>(null);
        // Unlike lookup, enqueue is local-only restoration planning and may
        // consult the current resolver. Its low-risk result is not shareable.
        return ExtractCoreAsync(candidate, exclusions, true, cancellationToken);
    }
    /// <summary>
    /// Shared by both public extraction paths; the legacyOwnObservation flag only selects the
    /// legacy root set inside PurposeFingerprint.
    /// </summary>
    private async Task<SharedFingerprint?> ExtractCoreAsync(AiCandidateRecord candidate, IReadOnlyList<string> exclusions, bool legacyOwnObservation, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        bool purposeOnly = candidate.AnalysisEvidenceScope == AiAnalysisEvidenceScope.PathPurpose;
        // Purpose fingerprints reject reparse-point roots or limited evidence. Shape fingerprints
        // also reject a candidate that contains an exclusion, because the subtree shape would
        // cover it. Both paths then read attributes of every existing ancestor.
        if (!ValidLocalPath(candidate.Path) || IsExcluded(candidate.Path, exclusions)
            || ((purposeOnly
                    ? candidate.Structure.Attributes.HasFlag(FileAttributes.ReparsePoint) || candidate.HasLimitedAnalysisEvidence
                    : exclusions.Any(s => IsSameOrDescendant(s, candidate.Path)) || Unsafe(candidate.Structure))
                || !SafeExistingAncestors(candidate.Path)))
            return null;
        string path = Normalize(candidate.Path);
        VerifiedSoftwareInstallation? installation = null;
        try
        {
            // Unlike the lookup path, the raw candidate is passed to the resolver, not one with a
            // normalized path.
            installation = await _identityResolver.ResolveAsync(candidate, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                         or System.Security.SecurityException)
        {
            // An identity provider may read bounded local metadata, but its
            // failures are neither scanner privilege nor sharing credentials.
        }
        // All four conditions must hold, and the path must equal or lie under InstallRoot with a
        // separator boundary; otherwise the installation is ignored entirely.
        bool verified = installation is not null && installation.HasInstallationEvidence
               && installation.HasProductEvidence
               && installation.HasTrustedPublisherEvidence
               && Regex.IsMatch(installation.VersionMajor ?? "", "^[0-9]{1,4}$")
               && IsSameOrDescendant(path, installation.InstallRoot);
        // Unverified candidates share the single software label "generic-v2" and version "0".
        string software = verified ? installation!.SoftwareId : "generic-v2";
        if (verified && !Regex.IsMatch(software, "^app-[a-f0-9]{64}$"))
            software = "app-" + Digest("public-product-v2:" + software);

        // Directory/file purpose and installation role dominate personal
        // account or drive names.
        if (purposeOnly)
            return PurposeFingerprint(candidate, path, verified ? installation : null, software, legacyOwnObservation);

        // Installation-relative parts keep only what lies below the root; generic parts come from
        // GenericParts, which replaces the account name.
        var parts = verified ? RelativeParts(path, Normalize(installation!.InstallRoot)) : GenericParts(path);
        if (!candidate.IsDirectory && parts.Count > 0) parts[^1] = "file-" + SharedFingerprintProtocol.ExtensionToken(Path.GetExtension(path));
        // An empty list means the path is the install root itself: "root" for a directory, or the
        // file token for a file.
        if (parts.Count == 0) parts.Add(candidate.IsDirectory ? "root" : "file-" + SharedFingerprintProtocol.ExtensionToken(Path.GetExtension(path)));
        // Unlike the purpose forms, deep shape paths are not truncated; anything over 12 parts
        // gives no fingerprint.
        if (parts.Count > 12) return null;
        // Here even index 0 must pass IsPathToken, so role labels from GenericParts survive only
        // when the protocol accepts them.
        var masked = parts.Select((x, i) => SharedFingerprintProtocol.IsPathToken(x)
            || (!candidate.IsDirectory && i == parts.Count - 1 && x.StartsWith("file-", StringComparison.Ordinal)) ? x : "mask");
        // A null shape means the supplied tree was inconsistent or unsafe, and the whole
        // extraction yields nothing.
        var shape = Shape(candidate, cancellationToken);
        if (shape is null) return null;
        var fingerprint = new SharedFingerprint(software, verified ? installation!.VersionMajor : "0", "path2:" + string.Join('/', masked), shape);
        return SharedFingerprintProtocol.IsValid(fingerprint) ? fingerprint : null;
    }
    /// <summary>
    /// A role fingerprint that the protocol will not reuse is replaced by the digest-carrying
    /// shared path form; a structure mismatch returns null without that fallback.
    /// </summary>
    private static SharedFingerprint? PurposeFingerprint(AiCandidateRecord candidate, string path, VerifiedSoftwareInstallation? installation, string software, bool legacy = false)
    {
        var fingerprint = CreatePurposeRoleFingerprint(candidate, path, installation, software, legacy);
        if (fingerprint is null)
            return null;
        if (!SharedFingerprintProtocol.CanReuse(fingerprint))
            return CreateSharedPathFingerprintNormalized(
                path,
                candidate.IsDirectory);

        return fingerprint;
    }

    /// <summary>
    /// Builds the digest-free form whose last field is only "purpose3-directory" or
    /// "purpose3-file", so equal roles and extensions collide across machines by design of the
    /// masking.
    /// </summary>
    private static SharedFingerprint? CreatePurposeRoleFingerprint(
        AiCandidateRecord candidate,
        string path,
        VerifiedSoftwareInstallation? installation,
        string software,
        bool legacy = false)
    {
        if (!MatchesCandidateStructure(candidate, path))
            return null;
        List<string> parts;
        // With an installation, parts are relative to its root, and "root" marks the root itself.
        if (installation is not null)
        {
            parts = RelativeParts(path, Normalize(installation.InstallRoot));
            if (parts.Count == 0) parts.Add("root");
        }
        else
        {
            // Without an installation, the deepest known role root decides parts[0], and the drive
            // root is used when none matches.
            parts = KnownPurposeParts(path, legacy) ?? ["volume", ..RelativeParts(path, path[..3])];
        }
        if (parts.Count > 12) parts = [.. parts.Take(10), "mask", parts[^1]];
        if (!candidate.IsDirectory)
        {
            string file = "file-" + SharedFingerprintProtocol.ExtensionToken(Path.GetExtension(path));
            if (parts.Count == 0) parts.Add(file);
            else parts[^1] = file;
        }
        // Compared after normalization and ignoring case, so "C:\App\" and "c:\app" both count as
        // the install root.
        bool isProductRoot = installation is not null
                             && path.Equals(Normalize(installation.InstallRoot), StringComparison.OrdinalIgnoreCase);
        // "&&" binds tighter than "||" here. Generic index 0 is kept, and "root" is kept only for
        // the install-root directory itself. Every other component needs IsPurposePathToken, apart
        // from the trailing file token.
        var masked = parts.Select((part, index) =>
            index == 0 && installation is null
            || isProductRoot && part == "root" && parts.Count == 1 && candidate.IsDirectory
            || SharedFingerprintProtocol.IsPurposePathToken(part)
            || (!candidate.IsDirectory && index == parts.Count - 1
                                     && part.StartsWith("file-", StringComparison.Ordinal))
            ? part : "mask");
        // Generic role fingerprints always use "generic-v3" and version "0"; verified ones carry
        // the hashed software ID and its major version.
        var fingerprint = new SharedFingerprint(
            installation is null ? "generic-v3" : software,
            installation?.VersionMajor ?? "0",
            "path3:" + string.Join('/', masked),
            candidate.IsDirectory ? "purpose3-directory" : "purpose3-file");
        return SharedFingerprintProtocol.IsValid(fingerprint) ? fingerprint : null;
    }

    /// <summary>
    /// Returns null when no known root contains the path. The matched root's own components are
    /// dropped and the rest are lowercased, so a match on the Downloads root turns
    /// "...\Downloads\Sub\A.TXT" into ["os-downloads", "sub", "a.txt"].
    /// </summary>
    private static List<string>? KnownPurposeParts(string path, bool legacy = false)
    {
        var roots = legacy ? LegacyPurposeRoots.Value : PurposeRoots.Value;
        if (roots.Find(path) is not (string root, string role)) return null;
        // `root` is a distinct, matched location; its basename must not become
        // an account/drive label. Descendant platform names remain.
        return [role, ..RelativeParts(path, root)];
    }

    /// <summary>
    /// Rejects candidates whose flags disagree with the structure. Paths may match either as raw
    /// strings or after normalization, so "C:/x" and "c:\x\" both match "C:\x".
    /// </summary>
    private static bool MatchesCandidateStructure(AiCandidateRecord candidate, string normalizedPath)
    {
        if (candidate.IsDirectory != candidate.Structure.IsDirectory) return false;
        return candidate.Path.Equals(candidate.Structure.Path, StringComparison.OrdinalIgnoreCase)
               || Normalize(candidate.Structure.Path).Equals(normalizedPath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Roots come from the current process's environment. Add drops invalid paths and drive roots,
    /// since a normalized length of 3 or less is just "C:\". When two roles resolve to the same
    /// folder, the one added first keeps it, because the sort is stable and the index uses "??=".
    /// </summary>
    private static IReadOnlyList<(string Path, string Role)> CreatePurposeRoots(bool legacy)
    {
        var roots = new List<(string, string)>();
        void Add(string? root, string role)
        { if (ValidLocalPath(root) && Normalize(root!).Length > 3) roots.Add((Normalize(root!), role)); }
        void AddSpecialFolder(System.Environment.SpecialFolder folder, string role)
            => Add(System.Environment.GetFolderPath(folder), role);
        string profile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        string localData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        if (ValidLocalPath(profile))
        {
            // Include the account-selection directory itself. Child components
            // under the account, conventional folders, and synchronization
            // state remain maskable; an embedded personal name does not make a
            // whole account-volume or synchronization-provider role unknown.
            Add(Path.GetDirectoryName(Normalize(profile)), "os-users");
            Add(Path.Combine(profile, "AppData"), "os-appdata");
            Add(Path.Combine(profile, "AppData", "LocalLow"), "os-locallow");
            Add(Path.Combine(profile, "Downloads"), "os-downloads");
            // The legacy set omits the catalog's profile folders and all Windows-directory roles,
            // so legacy fingerprints keep their earlier role assignments.
            if (!legacy)
                foreach (var (relativePath, role) in SharedStandardPurposeCatalog.ProfileDirectories)
                    Add(Path.Combine(profile, relativePath), role);
        }
        if (!legacy)
        {
            string windows = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows);
            if (ValidLocalPath(windows))
            {
                Add(windows, "os-windows");
                foreach (var (relativePath, role) in SharedStandardPurposeCatalog.WindowsDirectories)
                    Add(Path.Combine(windows, relativePath), role);
            }
        }
        if (ValidLocalPath(localData)) Add(Path.Combine(localData, "Temp"), "os-temp");
        AddSpecialFolder(System.Environment.SpecialFolder.UserProfile, "os-profile");
        AddSpecialFolder(System.Environment.SpecialFolder.LocalApplicationData, "os-local");
        AddSpecialFolder(System.Environment.SpecialFolder.ApplicationData, "os-roaming");
        AddSpecialFolder(System.Environment.SpecialFolder.CommonApplicationData, "os-programdata");
        AddSpecialFolder(System.Environment.SpecialFolder.ProgramFiles, "os-programfiles");
        AddSpecialFolder(System.Environment.SpecialFolder.ProgramFilesX86, "os-programfiles-x86");
        AddSpecialFolder(System.Environment.SpecialFolder.MyDocuments, "os-documents");
        AddSpecialFolder(System.Environment.SpecialFolder.DesktopDirectory, "os-desktop");
        AddSpecialFolder(System.Environment.SpecialFolder.MyPictures, "os-pictures");
        AddSpecialFolder(System.Environment.SpecialFolder.MyVideos, "os-videos");
        AddSpecialFolder(System.Environment.SpecialFolder.MyMusic, "os-music");
        // Longest path first; entries of equal length keep their insertion order.
        return [.. roots.OrderByDescending(root => root.Item1.Length)];
    }

    /// <summary>
    /// Assumes path starts with root; it slices by root.Length, so callers pass a normalized path
    /// and a normalized root. An equal path gives an empty list, and every component is lowercased.
    /// </summary>
    private static List<string> RelativeParts(string path, string root)
        => path[root.Length..].TrimStart('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries).Select(x => x.ToLowerInvariant()).ToList();
    private static List<string> GenericParts(string path)
    {
        // Components after the drive root, lowercased; "D:\Games\X" gives ["games", "x"] and falls
        // through to ["volume", "games", "x"].
        var parts = path[3..].Split('\\', StringSplitOptions.RemoveEmptyEntries).Select(x => x.ToLowerInvariant()).ToList();
        // Needs the users folder, an account and at least one more component, and parts[1] is never
        // kept. For example, users/<account>/downloads/a.zip gives ["user-downloads", "a.zip"].
        if (parts.Count >= 3 && parts[0] == "users")
        {
            var rest = parts.Skip(2).ToList();
            // The AI-sendable fingerprint contains exactly one profile-wide
            // volume component. Preserve only the role/reason that each
            // unknown profile component carries; never retain the account
            // name.
            string? userPurpose = rest[0] switch
            {
                "downloads" => "user-downloads",
                "documents" => "user-documents",
                "desktop" => "user-desktop",
                "pictures" => "user-pictures",
                "videos" => "user-videos",
                "music" => "user-music",
                _ => null
            };
            if (userPurpose is not null)
                return [userPurpose, .. rest.Skip(1)];
            // Tested before the broader appdata rule, so users/<account>/appdata/local/temp/x
            // gives ["user-temp", "x"] rather than ["user-local", "temp", "x"].
            if (rest.Count >= 3 && rest[0] == "appdata" && rest[1] == "local" && rest[2] == "temp")
                return ["user-temp", .. rest.Skip(3)];
            // These appdata directories are standard OS custody anchors.
            // Unlike arbitrary profile directories (whose names are personal),
            // preserve only the distinction between local and roaming data and
            // still mask account/product/local names after it.
            if (rest.Count >= 2 && rest[0] == "appdata" && rest[1] is "local" or "roaming")
                return [rest[1] == "local" ? "user-local" : "user-roaming", .. rest.Skip(2)];
            // The account name is replaced by a literal "mask", so the list keeps its depth while
            // dropping the name.
            return ["volume", "mask", .. rest];
        }
        return ["volume", .. parts];
    }

    /// <summary>
    /// Hashes the supplied subtree, not the disk. A stack walk first checks every node and collects
    /// them parents-first. A reverse pass then folds children into parent hashes bottom-up. It
    /// returns "tree2-" or "partial2-" plus the root hash, or null on any inconsistency.
    /// </summary>
    private static string? Shape(AiCandidateRecord candidate, CancellationToken cancellationToken)
    {
        var stack = new Stack<(FileSystemNode Node, int Depth)>();
        var nodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var order = new List<FileSystemNode>();
        bool complete = true;
        stack.Push((candidate.Structure, 0));
        while (stack.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (node, depth) = stack.Pop();
            // Any of these aborts the whole shape: a null node or child list, more than 20000
            // nodes, depth over 64, an unsafe or invalid node, a repeated normalized path, a name
            // or extension that disagrees with its path, or a file that has children.
            if (node is null || node.Children is null || order.Count >= 20000 || depth > 64 || Unsafe(node) || !ValidLocalPath(node.Path)
                || !nodes.Add(Normalize(node.Path)) || !node.Name.Equals(Path.GetFileName(node.Path), StringComparison.OrdinalIgnoreCase)
                || (!node.IsDirectory && (!node.Extension.Equals(Path.GetExtension(node.Path), StringComparison.OrdinalIgnoreCase) || (node.Children.Count > 0))))
                return null;
            order.Add(node);
            // Unknown directory names below the root, or extensions the protocol maps to "other"
            // or "none", keep the hash but mark it partial.
            if (depth > 0 && node.IsDirectory && !SharedFingerprintProtocol.IsPathToken(node.Name.ToLowerInvariant()) || !node.IsDirectory && SharedFingerprintProtocol.ExtensionToken(node.Extension) is "other" or "none")
                complete = false;
            foreach (var child in node.Children!)
            {
                // Each child must sit directly inside its parent's path, so a tree cannot splice
                // in nodes from elsewhere on disk.
                if (child is null || !Normalize(Path.GetDirectoryName(child.Path) ?? "").Equals(Normalize(node.Path), StringComparison.OrdinalIgnoreCase))
                    return null;
                stack.Push((child, depth + 1));
            }
        }
        // This is structural completeness, not directory inclusion.
        var counts = new Dictionary<string, (int Files, int Directories)>(StringComparer.OrdinalIgnoreCase);
        var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Nodes were recorded before their children, so walking backwards guarantees every child's
        // count and hash already exist.
        for (int i = order.Count - 1; i >= 0; i--)
        {
            var n = order[i];
            int f = n.IsDirectory ? n.Children!.Sum(x => counts[Normalize(x.Path)].Files) : 1;
            int d = n.IsDirectory ? 1 + n.Children!.Sum(x => counts[Normalize(x.Path)].Directories) : 0;
            // Directories count themselves. A folder holding two files and an empty subfolder
            // gives f = 2 and d = 2, so its DescendantDirectoryCount must be 2 for the shape to
            // stay complete.
            bool totallyComplete = f == n.DescendantFileCount && d == n.DescendantDirectoryCount;
            if (!totallyComplete) complete = false;
            counts[Normalize(n.Path)] = (f, d);
            // order[0] is always candidate.Structure, because it was pushed first and popped
            // first.
            string el = n.IsDirectory ? (i == 0 ? "directory-root" : "d:" + n.Name.ToLowerInvariant()) : "f:" + SharedFingerprintProtocol.ExtensionToken(n.Extension);
            if (n.IsDirectory && i > 0 && !SharedFingerprintProtocol.IsPathToken(n.Name.ToLowerInvariant())) el = "d:mask";
            // Children are grouped by hash and sorted, so sibling order never changes the result;
            // six identical files contribute "h=6" via CountBand.
            var children = n.Children!.Select(x => hashes[Normalize(x.Path)]).GroupBy(x => x, StringComparer.Ordinal).OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => x.Key + "=" + CountBand(x.Count()));
            hashes[Normalize(n.Path)] = Digest(el + "[" + string.Join(';', children) + "]");
        }
        // Do not reuse the root's count when a caller supplied contradictory metadata.
        if (!Normalize(candidate.Path).Equals(Normalize(candidate.Structure.Path), StringComparison.OrdinalIgnoreCase)
            || candidate.IsDirectory != candidate.Structure.IsDirectory)
            return null;
        // The aggregate summary remains part of the conservative completeness signal
        // even when the shape itself is complete.
        if (candidate.DescendantFileCount != candidate.Structure.DescendantFileCount)
            complete = false;
        return (complete ? "tree2-" : "partial2-") + hashes[Normalize(candidate.Path)];
    }

    /// <summary>
    /// Counts up to 4 stay exact, then bands grow by powers of two: 5 to 7 give 6, 8 to 15 give 7,
    /// and 16 to 31 give 8.
    /// </summary>
    private static int CountBand(int value)
        => value <= 4 ? value : (int)Math.Log2(value) + 4;

    /// <summary>
    /// Always 64 lowercase hex characters, the same shape that the "app-" pattern checks for.
    /// </summary>
    private static string Digest(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    /// <summary>
    /// A reparse point, or any of the three scan-failure tags, makes a node unusable for both the
    /// shape and the shape-path gate.
    /// </summary>
    private static bool Unsafe(FileSystemNode node)
        => node.Attributes.HasFlag(FileAttributes.ReparsePoint)
           || node.RiskTags.Any(x => x.Equals("scan-error", StringComparison.OrdinalIgnoreCase) || x.Equals("error", StringComparison.OrdinalIgnoreCase) || x.Equals("skipped", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Accepts only "X:\" or "X:/" prefixes with no further colon and no control characters;
    /// "C:foo", UNC paths and "C:\a:b" all fail.
    /// </summary>
    internal static bool ValidLocalPath(string? path)
        => !string.IsNullOrWhiteSpace(path) && Regex.IsMatch(path, @"^[A-Za-z]:[\\/]")
           && !path[2..].Contains(':') && !path.Any(char.IsControl);

    /// <summary>
    /// Component matching keeps the separator boundary of IsSameOrDescendant: exclusion "C:\Temp"
    /// matches "C:\Temp" and "C:\Temp\x" but not "C:\Temporary", and "C:\" excludes the whole
    /// drive.
    /// </summary>
    private bool IsLookupExcluded(string normalizedPath, IReadOnlyList<string> exclusions)
    {
        // Normal lookup requests almost always share the runtime's empty set.
        // Keep it off the hot path; otherwise build a trie that preserves the
        // exact same `=` and `\`-prefix semantics as `IsExcluded` across levels.
        if (!ReferenceEquals(_lookupExclusions, exclusions))
        {
            _lookupExclusionRoot = new();
            foreach (var exclusion in exclusions)
            {
                string normalizedExclusion = Normalize(exclusion);
                // Exclusions that fail normalization are skipped instead of matching everything.
                if (normalizedExclusion == "<invalid-path>") continue;
                var node = _lookupExclusionRoot;
                foreach (var part in normalizedExclusion.Split('\\', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!node.Children.TryGetValue(part, out var child))
                        node.Children[part] = child = new();
                    node = child;
                }
                node.Excluded = true;
            }
            _lookupExclusions = exclusions;
        }
        var lookupNode = _lookupExclusionRoot!;
        foreach (var part in normalizedPath.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!lookupNode.Children.TryGetValue(part, out var child)) return false;
            lookupNode = child;
            if (lookupNode.Excluded) return true;
        }
        return false;
    }

    /// <summary>
    /// Walks upward until it meets a cached level or the drive root, then checks the uncached
    /// levels top-down, including the path itself. Missing levels count as safe; access and other
    /// I/O errors count as unsafe.
    /// </summary>
    private bool SafeLookupAncestors(string normalizedPath)
    {
        var pending = new Stack<string>();
        string current = normalizedPath;
        while (!_lookupAncestorSafety.ContainsKey(current))
        {
            pending.Push(current);
            string? parent = Path.GetDirectoryName(current);
            if (string.IsNullOrEmpty(parent)) break;
            current = parent;
        }

        // No proof means "do not reuse": missing paths are safe, while access
        // denial and other metadata failures never raise scanner privilege.
        // The result is a stable pure function of the absolute path; cache every
        // level and stop at the first unsafe level instead of repeating syscalls
        // for the same parent and root on every lookup candidate.
        if (_lookupAncestorSafety.TryGetValue(current, out bool safe) && !safe) return false;
        while (pending.TryPop(out current))
        {
            bool levelSafe = true;
            try
            {
                levelSafe = !File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint);
            }
            catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
            {
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                                      or ArgumentException)
            {
                levelSafe = false;
            }
            _lookupAncestorSafety[current] = levelSafe;
            // Levels below the first unsafe one stay uncached, so a later call for them finds the
            // unsafe parent first.
            if (!levelSafe) return false;
        }
        return true;
    }

    /// <summary>
    /// The uncached counterpart used by ExtractCoreAsync. It reads attributes of each component
    /// below the drive root, including the path itself. Only a missing component is tolerated; any
    /// other I/O, access or argument failure returns false.
    /// </summary>
    internal static bool SafeExistingAncestors(string path)
    {
        try
        {
            string current = Normalize(path), root = current[..3];
            string[] parts = current[3..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                root = Path.Combine(root, part);
                try
                {
                    if (File.GetAttributes(root).HasFlag(FileAttributes.ReparsePoint)) return false;
                }
                catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
                {
                    // A missing future local path is safe; its still-existing parents were validated.
                }
            }
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                                  or ArgumentException)
        {
            return false;
        }
    }
    /// <summary>
    /// Linear over the list; with no exclusions it is false.
    /// </summary>
    public static bool IsExcluded(string path, IReadOnlyList<string> exclusions) => exclusions.Any(item => IsSameOrDescendant(path, item));
    /// <summary>
    /// Both sides are normalized and compared ignoring case, with a separator boundary: "C:\App"
    /// contains "C:\App\x" but not "C:\Apps". Two inputs that both fail normalization compare as
    /// the same path, because each becomes the sentinel.
    /// </summary>
    public static bool IsSameOrDescendant(string path, string parent)
    {
        string candidate = Normalize(path), root = Normalize(parent);
        return candidate.Equals(root, StringComparison.OrdinalIgnoreCase)
            || candidate.StartsWith(root.EndsWith('\\') ? root : root + "\\", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Returns the sentinel "&lt;invalid-path&gt;" for null, blank or unparseable input. Otherwise
    /// it converts "/" to "\", resolves relative parts with Path.GetFullPath and trims trailing
    /// separators except on a drive root, so "C:/Data/" becomes "C:\Data" and "C:\" stays "C:\".
    /// </summary>
    internal static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "<invalid-path>";
        try
        {
            string normalized = Path.GetFullPath(path.Replace('/', '\\'));
            return normalized.Length > 3 ? normalized.TrimEnd('\\') : normalized;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException
                                          or IOException)
        {
            return "<invalid-path>";
        }
    }

    /// <summary>
    /// Built once per process on first use, from whichever user and environment the process runs
    /// under at that moment.
    /// </summary>
    private static readonly Lazy<PurposeRootIndex> PurposeRoots = new(() => new(CreatePurposeRoots(false)));
    private static readonly Lazy<PurposeRootIndex> LegacyPurposeRoots = new(() => new(CreatePurposeRoots(true)));
    // Keep a trie of root components instead of re-normalizing every
    // candidate against every root; the deepest matching root wins.
    private sealed class PurposeRootIndex
    {
        private readonly PurposeRootNode _root = new();
        /// <summary>
        /// Each root's components form a chain of nodes; "??=" keeps the first root that ends at a
        /// node, so ordering decides duplicates.
        /// </summary>
        internal PurposeRootIndex(IReadOnlyList<(string Path, string Role)> roots)
        {
            foreach (var root in roots)
            {
                var node = _root;
                foreach (var part in root.Path.Split('\\', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!node.Children.TryGetValue(part, out var child))
                        node.Children[part] = child = new();
                    node = child;
                }
                // `CreatePurposeRoots` already orders these deterministically.
                node.Anchor ??= root;
            }
        }
        internal (string Path, string Role)? Find(string normalizedPath)
        {
            var node = _root;
            (string Path, string Role)? best = null;
            foreach (var part in normalizedPath.Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!node.Children.TryGetValue(part, out var child)) break;
                node = child;
                if (node.Anchor is { } anchor) best = anchor;
            }
            return best;
        }
        private sealed class PurposeRootNode
        {
            internal readonly Dictionary<string, PurposeRootNode> Children =
                new(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Set only on the node where a root's last component ends; intermediate nodes stay
            /// null.
            /// </summary>
            internal (string Path, string Role)? Anchor;
        }
    }

    /// <summary>
    /// Component trie for exact or ancestor path exclusions, letting lookup
    /// candidates scan a prepared index rather than do one prefix comparison
    /// for every exclusion.
    /// </summary>
    private sealed class LookupPathNode
    {
        /// <summary>
        /// Marks the node where an exclusion ends; every path passing through it, itself included,
        /// counts as excluded.
        /// </summary>
        internal bool Excluded;
        internal readonly Dictionary<string, LookupPathNode> Children =
            new(StringComparer.OrdinalIgnoreCase);
    }
}
