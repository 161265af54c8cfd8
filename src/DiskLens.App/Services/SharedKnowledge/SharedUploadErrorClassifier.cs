using DiskLens.App.Localization;
using DiskLens.Core.Networking;

namespace DiskLens.App.Services.SharedKnowledge;

internal static class SharedUploadErrorClassifier
{
    /// <summary>
    /// An upload that needs the network while none is available reads as offline; any other error
    /// is shown as recorded.
    /// </summary>
    public static string Classify(string lastError, bool requiresNetwork, INetworkAvailability networkAvailability)
        => requiresNetwork && !networkAvailability.IsNetworkAvailable ? L.T("未联网，请联网后重试") : lastError;
}
