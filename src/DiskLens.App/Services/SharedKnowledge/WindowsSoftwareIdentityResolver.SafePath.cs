using DiskLens.Core.SharedKnowledge;

namespace DiskLens.App.Services.SharedKnowledge;

public sealed partial class WindowsSoftwareIdentityResolver
{
    /// <summary>
    /// The fingerprint extractor's rule: a fully qualified drive-letter path none of whose existing
    /// levels is a reparse point.
    /// </summary>
    private static bool SafePath(string path) =>
        SharedFingerprintExtractor.ValidLocalPath(path) && SharedFingerprintExtractor.SafeExistingAncestors(path);
}
