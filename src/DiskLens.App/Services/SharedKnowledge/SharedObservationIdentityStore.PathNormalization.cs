using DiskLens.Core.SharedKnowledge;

namespace DiskLens.App.Services.SharedKnowledge;

public sealed partial class SharedObservationIdentityStore
{
    /// <summary>
    /// The fingerprint extractor's rule, so stored paths match the paths it fingerprints.
    /// </summary>
    internal static string NormalizePath(string path) => SharedFingerprintExtractor.Normalize(path);
}
