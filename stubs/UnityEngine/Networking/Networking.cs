// Stand-in for UnityEngine.Networking (not Unity): one host that is server and client; ids, spawning, lookup.
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId : System.IEquatable<NetworkInstanceId>
    {
        readonly uint value;
        public NetworkInstanceId(uint value) { this.value = value; }
        public uint Value => value;
        public static NetworkInstanceId Zero => default;
        public bool Equals(NetworkInstanceId other) => value == other.value;
        public override bool Equals(object obj) => obj is NetworkInstanceId other && Equals(other);
        public override int GetHashCode() => (int)value;
        public override string ToString() => value.ToString();
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.value == b.value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.value != b.value;
    }

    [DisallowMultipleComponent]
    public sealed class NetworkIdentity : MonoBehaviour
    {
        static uint nextId = 1;
        internal static readonly Dictionary<uint, NetworkIdentity> live = new Dictionary<uint, NetworkIdentity>();
        [System.NonSerialized] uint id;
        [System.NonSerialized] internal bool started;

        // Objects in the scene get an id on first need (Awake or first read); prefabs keep none.
        public NetworkInstanceId netId
        {
            get
            {
                // Unity's UNET leaves netId zero until the server spawns the object; here any
                // object in the scene gets an id as soon as it is read, spawned or not.
                if (id == 0 && StandIn.Engine.InScene(gameObject)) { id = nextId++; live[id] = this; }
                return new NetworkInstanceId(id);
            }
        }

        void Awake() => _ = netId;
        void OnDestroy() { if (id != 0) live.Remove(id); }
    }

    [RequireComponent(typeof(NetworkIdentity))]
    public class NetworkBehaviour : MonoBehaviour
    {
        public uint syncVarDirtyBits { get; private set; }

        public NetworkIdentity netIdentity
        {
            get
            {
                var identity = GetComponent<NetworkIdentity>();
                return identity ? identity : gameObject.AddComponent<NetworkIdentity>();
            }
        }
        public NetworkInstanceId netId => netIdentity.netId;

        public void SetDirtyBit(uint dirtyBit) => syncVarDirtyBits |= dirtyBit;

        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnNetworkDestroy() { }
        public virtual float GetNetworkSendInterval() => 0.1f;
    }

    public static class NetworkServer
    {
        /// <summary>
        /// Starts true, as NetworkClient.active does; in UNET both stay false until a server or a
        /// client is started.
        /// </summary>
        public static bool active = true;

        // Gives the object a netId and runs OnStartServer, then OnStartClient (the host is also a client).
        public static void Spawn(GameObject obj)
        {
            var identity = obj.GetComponent<NetworkIdentity>();
            // Unity's Spawn logs an error and spawns nothing when the object has no
            // NetworkIdentity; this stub adds one and goes on.
            if (!identity) identity = obj.AddComponent<NetworkIdentity>();
            _ = identity.netId;
            if (identity.started) return;
            identity.started = true;
            StandIn.Engine.Log($"network spawn {obj.name} (netId {identity.netId.Value})");
            foreach (var b in obj.GetComponents<NetworkBehaviour>()) b.OnStartServer();
            if (NetworkClient.active) foreach (var b in obj.GetComponents<NetworkBehaviour>()) b.OnStartClient();
        }

        public static void Destroy(GameObject obj)
        {
            if (!obj) return;
            foreach (var b in obj.GetComponents<NetworkBehaviour>()) b.OnNetworkDestroy();
            Object.Destroy(obj);
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId)
            => NetworkIdentity.live.TryGetValue(netId.Value, out var identity) && identity ? identity.gameObject : null;
    }

    public static class NetworkClient
    {
        public static bool active = true;
    }

    public static class ClientScene
    {
        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkServer.FindLocalObject(netId);
    }
}
