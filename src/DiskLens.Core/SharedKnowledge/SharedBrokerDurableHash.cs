using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace DiskLens.Core.SharedKnowledge;

/// <summary>
/// Lowercase SHA-256 hex over length-framed parts: each part is a 4-byte little-endian length
/// followed by its bytes, and the epoch is an 8-byte little-endian value.
/// </summary>
internal static class SharedBrokerDurableHash
{
    public static string Hex(string domain, byte[] baseAddress, long epoch,
        byte[] installationId, byte[] tokenValue, byte[] contributionId)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var epochBytes = new byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(epochBytes, epoch);
        foreach (var part in new[] { Encoding.UTF8.GetBytes(domain), baseAddress, epochBytes,
                     installationId, tokenValue, contributionId })
        {
            var length = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(length, part.Length);
            hash.AppendData(length);
            hash.AppendData(part);
        }
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>A digest of the management token, so the token itself never enters a path.</summary>
    public static string Token(string managementToken)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(managementToken))).ToLowerInvariant();
}
