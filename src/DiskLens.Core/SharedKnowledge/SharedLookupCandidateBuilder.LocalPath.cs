namespace DiskLens.Core.SharedKnowledge;

public sealed partial class SharedLookupCandidateBuilder
{
    /// <summary>
    /// The extractor's rule: only drive-letter paths, normalised the same way.
    /// </summary>
    public static bool TryNormalizeLocalPath(string path, out string normalized)
    {
        normalized = SharedFingerprintExtractor.ValidLocalPath(path)
            ? SharedFingerprintExtractor.Normalize(path) : "";
        return normalized is not ("" or "<invalid-path>");
    }
}
