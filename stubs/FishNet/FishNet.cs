// Stand-in for FishNet, the networking library: one peer per process, which is the server (host)
// or a client. NetworkBehaviour carries IsServerInitialized, ObjectId and Owner; Spawn registers an
// object and gives it an id; NetworkConnection tells the local client apart from remote ones.
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using UnityEngine;

namespace FishNet.Managing
{
    /// <summary>This peer's network state: whether it serves, its own connection, the spawned objects.</summary>
    public sealed class NetworkManager
    {
        internal static bool IsServer;
        internal static bool IsClient;
        internal static readonly NetworkConnection Local = new NetworkConnection(true);
        private static int _nextObjectId;

        internal static int NextObjectId() { return ++_nextObjectId; }
        internal static NetworkConnection NewRemote() { return new NetworkConnection(false); }

        /// <summary>Starts this peer as host or as client: scene objects get their OnStart calls.</summary>
        public static void Start(bool asServer)
        {
            IsServer = asServer;
            IsClient = true;
            foreach (NetworkBehaviour nb in UnityEngine.Object.FindObjectsOfType<NetworkBehaviour>(true)) nb.Initialize(nb.Owner);
        }
    }
}

namespace FishNet.Connection
{
    public sealed class NetworkConnection
    {
        public bool IsLocalClient { get; }
        internal NetworkConnection(bool local) { IsLocalClient = local; }
    }
}

namespace FishNet.Object
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        private bool _initialized;
        public int ObjectId { get; private set; } = -1;
        public NetworkConnection Owner { get; private set; }
        public bool IsServerInitialized => _initialized && NetworkManager.IsServer;
        public bool IsOwner => Owner != null && Owner.IsLocalClient;

        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }

        internal void Initialize(NetworkConnection owner)
        {
            if (_initialized || !NetworkManager.IsClient) return;
            _initialized = true;
            ObjectId = NetworkManager.NextObjectId();
            Owner = owner;
            if (NetworkManager.IsServer) OnStartServer();
            OnStartClient();
        }

        /// <summary>Spawns an object over the network: each of its network scripts starts with this owner.</summary>
        public void Spawn(GameObject go, NetworkConnection ownerConnection = null, UnityEngine.SceneManagement.Scene scene = default)
        {
            foreach (NetworkBehaviour nb in go.GetComponentsInChildren<NetworkBehaviour>(true)) nb.Initialize(ownerConnection);
        }

        public void Despawn(GameObject go)
        {
            Destroy(go);
        }
    }
}

namespace FishNet.Object.Synchronizing
{
    public sealed class SyncVar<T>
    {
        public T Value { get; set; }
        public SyncVar(T value) { Value = value; }
    }
}

namespace FishNet.Transporting
{
    public enum Channel : byte { }
}
