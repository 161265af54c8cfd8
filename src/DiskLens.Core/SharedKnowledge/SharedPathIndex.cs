/*
 * Holds a snapshot of shared path shapes and hashed legacy keys, and answers membership checks
 * against it. Lookups work only once the snapshot validates and has no pending cursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace DiskLens.Core.SharedKnowledge;

/// <summary>
/// Generation-bound offline retention snapshot accepted only through the dedicated completion path.
/// </summary>
public sealed record SharedPathIndex(
    int Version,
    IReadOnlyList<string> Shapes,
    bool Complete,
    DateTimeOffset BuiltAt,
    DateTimeOffset ExpiresAt,
    string? NextCursor = null,
    IReadOnlyList<string>? LegacyKeys = null)
{
    /// <summary>
    /// A null result rejects the snapshot: the version is wrong, it is incomplete, it has over two
    /// million entries combined, or some shape or legacy key is not in its strict lowercase-hex
    /// form. A null entry is tested as an empty string and fails.
    /// </summary>
    private readonly Lazy<HashSet<string>?> _lookup = new(() =>
    {
        if (Version != 1 || !Complete || Shapes is null || (long)Shapes.Count + (LegacyKeys?.Count ?? 0) > 2_000_000L ||
            !Shapes.All(shape => Regex.IsMatch(shape ?? "", "\\Apurpose3-shared-(directory|file)-[a-f0-9]{64}\\z")) ||
            LegacyKeys is not null && !LegacyKeys.All(key => Regex.IsMatch(key ?? "", "\\A[a-f0-9]{64}\\z")))
        {
            return null;
        }
        return Shapes.ToHashSet(StringComparer.Ordinal);
    });
    private readonly Lazy<HashSet<string>> _legacyLookup = new(() =>
        (LegacyKeys ?? Array.Empty<string>()).ToHashSet(StringComparer.Ordinal));

    public bool IsComplete => NextCursor is null && _lookup.Value is not null;
    /// <summary>
    /// A snapshot built at 12:00 that expires at 12:05 stays usable until 12:05. An expiry of
    /// 12:06, or a build time more than a minute ahead of now, is rejected.
    /// </summary>
    public bool IsUsable => IsComplete &&
        BuiltAt <= DateTimeOffset.UtcNow.AddMinutes(1) &&
        ExpiresAt > DateTimeOffset.UtcNow &&
        ExpiresAt <= BuiltAt.AddMinutes(5);

    public bool MayContain(string shape) => IsComplete && _lookup.Value!.Contains(shape);

    public bool ContainsFingerprint(SharedFingerprint fingerprint)
    {
        if (!IsComplete) return false;
        // Fingerprints outside the shared-path protocol are matched by the lowercase hex SHA-256
        // of their UTF-8 key, which is the same form legacy keys must take.
        if (!SharedFingerprintProtocol.IsSharedPath(fingerprint))
        {
            var legacyKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint.Key))).ToLowerInvariant();
            return _legacyLookup.Value.Contains(legacyKey);
        }
        return _lookup.Value!.Contains(fingerprint.Shape);
    }
}
