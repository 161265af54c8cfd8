using System.Net.Sockets;

namespace DiskLens.Core.Networking;

/// <summary>
/// Decides whether a request failed, or would fail, because the machine is offline. Loopback
/// endpoints, such as a local model server, never count as offline.
/// </summary>
public static class NetworkFailureClassifier
{
    public static bool IsNetworkUnavailable(string? endpoint, INetworkAvailability availability) =>
        !IsLoopback(endpoint) && !availability.IsNetworkAvailable;

    /// <summary>
    /// Without an error or a failure detail nothing failed, so the result is false.
    /// </summary>
    public static bool IsOffline(Exception? error, INetworkAvailability availability, string? failureDetail = null)
    {
        if (error is null && string.IsNullOrWhiteSpace(failureDetail))
        {
            return false;
        }

        if (!availability.IsNetworkAvailable)
        {
            return true;
        }

        for (var current = error; current is not null; current = current.InnerException)
        {
            if (current is SocketException
                {
                    SocketErrorCode: SocketError.NetworkDown or SocketError.NetworkUnreachable or SocketError.HostNotFound
                })
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsLoopback(string? endpoint)
    {
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            return false;
        }

        // A provider address may come without a scheme, such as "localhost:11434".
        return (Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host)
                || Uri.TryCreate("http://" + endpoint, UriKind.Absolute, out uri))
               && uri.IsLoopback;
    }
}
