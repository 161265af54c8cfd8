/*
 * Maps a service endpoint to a storage identity so saved data is restored only under the same
 * identity. Both known hosts, given as a bare https root on the default port, collapse to one
 * constant string; any other URI keeps its own AbsoluteUri.
 */
namespace DiskLens.App.Services.SharedKnowledge;

/// <summary>共享服务的端点标识；新旧域名视为同一存储身份。</summary>
internal static class SharedServiceIdentity
{
    internal const string DefaultEndpoint = "https://api.shared-knowledge.example/";

    private const string LegacyEndpoint =
        "https://shared-beta-v11.shared-knowledge-beta.example/";

    /// <summary>仅当保存的端点与当前端点属于同一服务身份时才允许恢复。</summary>
    internal static bool CanRestoreFrom(string savedEndpoint, Uri currentEndpoint) =>
        string.Equals(savedEndpoint, currentEndpoint.AbsoluteUri, StringComparison.Ordinal) ||
        (Uri.TryCreate(savedEndpoint, UriKind.Absolute, out Uri? saved) &&
         GetStorageIdentity(saved) == LegacyEndpoint &&
         GetStorageIdentity(currentEndpoint) == LegacyEndpoint);

    internal static string GetStorageIdentity(Uri endpoint)
    {
        if (endpoint.IsAbsoluteUri && endpoint.Scheme == Uri.UriSchemeHttps && endpoint.IsDefaultPort &&
            endpoint.AbsolutePath == "/" && string.IsNullOrEmpty(endpoint.UserInfo) &&
            string.IsNullOrEmpty(endpoint.Query) && string.IsNullOrEmpty(endpoint.Fragment) &&
            (endpoint.Host.Equals("api.shared-knowledge.example", StringComparison.OrdinalIgnoreCase) ||
             endpoint.Host.Equals("shared-beta-v11.shared-knowledge-beta.example",
                 StringComparison.OrdinalIgnoreCase)))
        {
            return LegacyEndpoint;
        }
        return endpoint.AbsoluteUri;
    }
}
