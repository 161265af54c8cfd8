/*
 * Maps normalized local paths to random per-path observation identities and keeps the map on disk,
 * encrypted with Windows DPAPI for the current user. Each map file belongs to one domain, a hash
 * of the service storage identity and the installation id, so another service or installation
 * opens a different file. GetOrCreateAsync reads, extends and rewrites the map while holding an
 * exclusive lock file. CreateLookupSnapshotAsync reads the map once into a read-only
 * LookupSnapshot, which answers later lookups only while consent still matches. A corrupt or
 * oversized map becomes InvalidDataException and is left untouched; I/O and cryptographic failures
 * become IOException with a fixed message.
 */
using DiskLens.Core.SharedKnowledge;
using System.Security.Cryptography;
using System.Text.Json;

namespace DiskLens.App.Services.SharedKnowledge;

public sealed partial class SharedObservationIdentityStore(
    string storageDirectory,
    Uri endpoint,
    ISharedConsentSource consentSource) : ISharedObservationIdentityProvider
{
    /// <summary>
    /// Limit of 16 MiB (16,777,216 bytes), applied to the encrypted file and to the serialized
    /// plaintext.
    /// </summary>
    private const int MaximumDocumentBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Cap on map entries, enforced when reading and before a new path is added.
    /// </summary>
    private const int MaximumEntries = 200_000;
    private const string InvalidMapMessage =
        "Local observation identities could not be verified. The existing map was preserved.";
    private const string StorageFailureMessage =
        "Local observation identities could not be stored.";
    private const string LookupFailureMessage =
        "Local observation identities could not be read.";

    public async Task<ISharedObservationLookupSnapshot> CreateLookupSnapshotAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var consent = await consentSource.GetSnapshotAsync(cancellationToken)
            .ConfigureAwait(false);
        // Without sharing consent or an installation id, returns an empty snapshot, so every
        // lookup through it yields no identity.
        if (!consent.CanShare
            || string.IsNullOrWhiteSpace(consent.Installation?.InstallationId))
        {
            return new LookupSnapshot(
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                consentSource,
                consent);
        }

        // The domain is the lowercase hex SHA-256 (64 characters) of the service identity with
        // exactly one trailing slash, a newline and the installation id. It names the map file and
        // must equal the Domain stored inside it.
        var service = SharedServiceIdentity.GetStorageIdentity(endpoint).TrimEnd('/') + "/";
        var domain = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            service + "\n" + consent.Installation!.InstallationId))).ToLowerInvariant();
        var mapPath = Path.Combine(
            storageDirectory,
            "observation-identities-" + domain + ".bin");
        try
        {
            // Read without taking the lock file, since this path only reads.
            var entries = await ReadMapAsync(mapPath, domain, cancellationToken)
                .ConfigureAwait(false);
            // Consent is read again after the file read. If consent changed in the meantime, the
            // entries are dropped so the snapshot cannot return identities from the earlier
            // consent state.
            var current = await consentSource.GetSnapshotAsync(cancellationToken)
                .ConfigureAwait(false);
            if (!LookupSnapshot.SameInstallation(consent, current))
            {
                entries.Clear();
            }

            return new LookupSnapshot(entries, consentSource, consent);
        }
        catch (InvalidDataException)
        {
            // Corrupt-map errors pass through unchanged, so callers can tell them apart from
            // storage failures.
            throw;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
                or CryptographicException)
        {
            // The inner exception is not attached, so callers see only the fixed message.
            throw new IOException(LookupFailureMessage);
        }
    }

    public async Task<string> GetOrCreateAsync(
        string normalizedLocalPath,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var path = NormalizePath(normalizedLocalPath);
        var snapshot = await consentSource.GetSnapshotAsync(cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // Only the installation id is checked here; with none, an empty string is returned as the
        // result meaning no identity.
        if (string.IsNullOrWhiteSpace(snapshot.Installation?.InstallationId))
        {
            return string.Empty;
        }

        var service = SharedServiceIdentity.GetStorageIdentity(endpoint).TrimEnd('/') + "/";
        var domain = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            service + "\n" + snapshot.Installation!.InstallationId))).ToLowerInvariant();
        var mapPath = Path.Combine(
            storageDirectory,
            "observation-identities-" + domain + ".bin");
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The directory is created before the lock so the lock file can be opened on first
            // use.
            Directory.CreateDirectory(storageDirectory);
            // The lock is held across read, add and write, so concurrent callers, including other
            // processes, cannot each add an entry and overwrite the other's.
            using var mapLock = await AcquireLockAsync(
                mapPath + ".lock",
                cancellationToken).ConfigureAwait(false);
            var entries = await ReadMapAsync(mapPath, domain, cancellationToken)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // A path that is already mapped keeps its identity, and the map is not rewritten.
            if (entries.TryGetValue(path, out var existing))
            {
                return existing;
            }

            // At 200,000 entries no new path is added. This is reported as an invalid map and
            // nothing is written.
            if (entries.Count >= MaximumEntries)
            {
                throw new InvalidDataException(InvalidMapMessage);
            }

            string identity;
            // 16 random bytes give a 32-character lowercase hex identity, the exact shape
            // ReadMapAsync accepts. The loop draws again on a duplicate because reading rejects
            // duplicate identities.
            do
            {
                identity = Convert.ToHexString(RandomNumberGenerator.GetBytes(16))
                    .ToLowerInvariant();
            }
            while (entries.ContainsValue(identity));

            entries.Add(path, identity);
            await WriteMapAsync(mapPath, domain, entries, cancellationToken)
                .ConfigureAwait(false);
            return identity;
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
                or CryptographicException)
        {
            throw new IOException(StorageFailureMessage);
        }
    }

    /// <summary>
    /// Read-only view of the entries captured at creation. It never adds entries and returns an
    /// identity only while the consent source still matches the captured snapshot.
    /// </summary>
    private sealed class LookupSnapshot(
        Dictionary<string, string> entries,
        ISharedConsentSource source,
        SharedConsentSnapshot captured)
        : ISharedObservationLookupSnapshot, ISharedObservationIdentityProvider
    {
        public bool ContainsPath(string normalizedLocalPath) =>
            entries.ContainsKey(NormalizePath(normalizedLocalPath));

        public async Task<string> GetOrCreateAsync(
            string normalizedLocalPath,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var path = NormalizePath(normalizedLocalPath);
            // Unknown paths return an empty string without consulting consent.
            if (!entries.TryGetValue(path, out var identity))
            {
                return string.Empty;
            }

            var snapshot = await source.GetSnapshotAsync(cancellationToken)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // Consent is checked again on every call, so a consent change after the snapshot was
            // made stops it from returning identities.
            return SameInstallation(captured, snapshot) ? identity : string.Empty;
        }

        public Task<ISharedObservationLookupSnapshot> CreateLookupSnapshotAsync(
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Already a snapshot, so it returns itself instead of reading the file again.
            return Task.FromResult<ISharedObservationLookupSnapshot>(this);
        }

        /// <summary>
        /// Both snapshots must allow sharing and agree on installation, epoch, enable time,
        /// agreement version, policy revision, history setting and excluded paths (in order,
        /// ignoring case). Any difference counts as a different installation.
        /// </summary>
        internal static bool SameInstallation(
            SharedConsentSnapshot left,
            SharedConsentSnapshot right) =>
            left.CanShare
            && right.CanShare
            && left.Installation == right.Installation
            && left.Epoch == right.Epoch
            && left.EnabledAt == right.EnabledAt
            && left.AgreementVersion == right.AgreementVersion
            && left.PolicyRevision == right.PolicyRevision
            && left.ShareHistory == right.ShareHistory
            && left.ExcludedPaths.SequenceEqual(
                right.ExcludedPaths,
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Opens the lock file with FileShare.None, retrying every 25 ms for up to 15 seconds while the
    /// open fails with a Windows sharing or lock violation (low HResult bits 32 or 33). Other
    /// errors, and these two after the deadline, propagate. The returned stream is the lock itself
    /// and must be disposed to release it.
    /// </summary>
    private static async Task<FileStream> AcquireLockAsync(
        string path,
        CancellationToken cancellationToken)
    {
        var deadline = DateTimeOffset.UtcNow.AddSeconds(15);
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return new FileStream(
                    path,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
            }
            catch (IOException exception)
            when ((exception.HResult & 0xFFFF) is 32 or 33
                && DateTimeOffset.UtcNow < deadline)
            {
                await Task.Delay(25, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// A missing file is an empty map. An existing file is decrypted and checked strictly, and any
    /// failed check throws InvalidDataException without altering the file.
    /// </summary>
    private static async Task<Dictionary<string, string>> ReadMapAsync(
        string path,
        string domain,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        try
        {
            // The size is checked before reading so an oversized file is never loaded into memory.
            if (new FileInfo(path).Length > MaximumDocumentBytes)
            {
                throw new InvalidDataException(InvalidMapMessage);
            }

            var protectedBytes = await File.ReadAllBytesAsync(path, cancellationToken)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var bytes = ProtectedData.Unprotect(
                protectedBytes,
                null,
                DataProtectionScope.CurrentUser);
            try
            {
                var document = JsonSerializer.Deserialize<MapDocument>(bytes);
                // Version must be 1 and Domain must equal the computed domain, which rejects a map
                // written for another installation or service and placed under this name.
                if (document is null || document.Version != 1
                    || document.Domain != domain
                    || document.Entries is null
                    || document.Entries.Length > MaximumEntries)
                {
                    throw new InvalidDataException(InvalidMapMessage);
                }

                var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var identities = new HashSet<string>(StringComparer.Ordinal);
                foreach (var entry in document.Entries)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Each entry needs a 32-character lowercase hex identity and a path already in
                    // normalized form. Paths must be unique ignoring case, and identities must be
                    // unique exactly.
                    if (entry is not null
                        && entry.Identity is { Length: 32 } identity
                        && identity.All(character =>
                            character is >= '0' and <= '9' or >= 'a' and <= 'f')
                        && entry.Path == NormalizePath(entry.Path)
                        && result.TryAdd(entry.Path, entry.Identity)
                        && identities.Add(identity))
                    {
                        continue;
                    }

                    throw new InvalidDataException(InvalidMapMessage);
                }

                return result;
            }
            finally
            {
                // Wipes the decrypted JSON whether or not validation succeeds.
                CryptographicOperations.ZeroMemory(bytes);
            }
        }
        catch (Exception exception) when (
            exception is CryptographicException or JsonException or ArgumentException)
        {
            // Decryption, JSON and argument errors all count as a corrupt map.
            throw new InvalidDataException(InvalidMapMessage);
        }
    }

    private static async Task WriteMapAsync(
        string path,
        string domain,
        Dictionary<string, string> entries,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Serialized as a version 1 document carrying the domain, both of which ReadMapAsync
        // checks.
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(new MapDocument(
            1,
            domain,
            [.. entries.Select(entry => new MapEntry(entry.Key, entry.Value))]));
        byte[] bytes;
        try
        {
            if (plaintext.Length > MaximumDocumentBytes)
            {
                throw new InvalidDataException(InvalidMapMessage);
            }

            bytes = ProtectedData.Protect(
                plaintext,
                null,
                DataProtectionScope.CurrentUser);
        }
        finally
        {
            // The plaintext is wiped once encryption has finished or failed.
            CryptographicOperations.ZeroMemory(plaintext);
        }

        // The encrypted bytes are checked as well, because ReadMapAsync applies the same limit to
        // the file size.
        if (bytes.Length > MaximumDocumentBytes)
        {
            throw new InvalidDataException(InvalidMapMessage);
        }

        // Writes to a uniquely named temporary file beside the map and then moves it over the map,
        // so the map is replaced only after the new bytes are fully written.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, bytes, cancellationToken)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporary, path, true);
        }
        finally
        {
            // Removes the temporary file if the write or move did not complete. Delete failures
            // are ignored so the original outcome stands.
            try
            {
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// On-disk JSON shape; the property names are part of the stored format.
    /// </summary>
    private sealed record MapDocument(
        int Version,
        string Domain,
        MapEntry[] Entries);

    private sealed record MapEntry(
        string Path,
        string Identity);
}
