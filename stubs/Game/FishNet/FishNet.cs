// Stand-in for the FishNet networking library as the game ships it (Il2CppFishNet): a single machine that is server and client at once unless a test says otherwise.
namespace Il2CppFishNet
{
    public static class InstanceFinder
    {
        /// <summary>Whether this machine is the server (the host). True unless a test sets it.</summary>
        public static bool IsServer { get; set; } = true;

        /// <summary>Whether this machine is a client; the host is both.</summary>
        public static bool IsClient { get; set; } = true;

        public static bool IsHost => IsServer && IsClient;
    }
}

namespace Il2CppFishNet.Connection
{
    /// <summary>A link to one machine. The host's own connection has ClientId 0, each joining player's its own from 1; -1 is an unset one.</summary>
    public class NetworkConnection : Il2CppSystem.Object
    {
        public NetworkConnection(int clientId)
        {
            ClientId = clientId;
        }

        public int ClientId { get; }
    }
}

namespace Il2CppFishNet.Object
{
    /// <summary>The network identity of a spawned GameObject.</summary>
    public class NetworkObject : UnityEngine.MonoBehaviour
    {
    }

    /// <summary>A script on a networked object; it reaches the object's NetworkObject.</summary>
    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        public NetworkObject NetworkObject => gameObject.GetComponent<NetworkObject>() ?? gameObject.AddComponent<NetworkObject>();

        public bool IsServer => InstanceFinder.IsServer;
        public bool IsClient => InstanceFinder.IsClient;
        public bool IsServerInitialized => InstanceFinder.IsServer;
    }
}
