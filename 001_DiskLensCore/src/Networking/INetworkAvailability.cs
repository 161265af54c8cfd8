using System.Net.NetworkInformation;


namespace DiskLens.Core.Networking;






/// <summary>
/// Callers read availability synchronously and get no reason when it is false.
/// </summary>
public interface INetworkAvailability
{



    bool IsNetworkAvailable { get; }
}
