/*
 * Reports whether a network connection is available; the system implementation is one shared
 * instance that asks NetworkInterface.GetIsNetworkAvailable on every read.
 */
using System.Net.NetworkInformation;


namespace DiskLens.Core.Networking;






public interface INetworkAvailability
{



    bool IsNetworkAvailable { get; }
}

public sealed class SystemNetworkAvailability : INetworkAvailability
{
    public static SystemNetworkAvailability Instance { get; } = new();

    private SystemNetworkAvailability()
    {
    }

    public bool IsNetworkAvailable => NetworkInterface.GetIsNetworkAvailable();
}
