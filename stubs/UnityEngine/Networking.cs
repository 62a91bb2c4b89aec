// Stand-in for the Unity engine's networking layer (UnityEngine.Networking). This machine is always
// the server and the local client, so nothing goes over a wire: NetworkServer.active is true, every
// NetworkIdentity gets its netId when it wakes (Awake) and is registered, NetworkServer.Spawn
// registers an object (giving it its id if it has none yet), and NetworkServer.FindLocalObject looks
// ids up in that registry.
using System;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        private readonly uint _value;
        public NetworkInstanceId(uint value) { _value = value; }
        public uint Value => _value;
        public static NetworkInstanceId Zero => new(0);
        public bool IsEmpty() => _value == 0;
        public bool Equals(NetworkInstanceId o) => _value == o._value;
        public override bool Equals(object o) => o is NetworkInstanceId n && Equals(n);
        public override int GetHashCode() => (int)_value;
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a._value == b._value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a._value != b._value;
        public override string ToString() => _value.ToString();
    }

    public sealed class NetworkIdentity : MonoBehaviour
    {
        private static uint s_nextId = 1;
        private NetworkInstanceId _netId;
        public NetworkInstanceId netId => _netId;

        private void Awake() => Register();
        private void OnDestroy() { if (!_netId.IsEmpty()) NetworkServer.s_objects.Remove(_netId); }

        internal void Register()
        {
            if (!_netId.IsEmpty()) return;
            _netId = new NetworkInstanceId(s_nextId++);
            NetworkServer.s_objects[_netId] = this;
        }
    }

    /// <summary>A networked script; its id comes from the NetworkIdentity of its object.</summary>
    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkInstanceId netId { get { NetworkIdentity id = GetComponent<NetworkIdentity>(); return id ? id.netId : default; } }
    }

    public static class NetworkServer
    {
        internal static readonly Dictionary<NetworkInstanceId, NetworkIdentity> s_objects = new();
        public static bool active => true;

        /// <summary>Registers the object on the network (its NetworkIdentity gets a netId); no identity, no spawn.</summary>
        public static void Spawn(GameObject obj)
        {
            if (!obj) return;
            NetworkIdentity id = obj.GetComponent<NetworkIdentity>();
            if (!id) { Debug.LogError("SpawnObject " + obj.name + " has no NetworkIdentity. Please add a NetworkIdentity to " + obj.name); return; }
            id.Register();
        }
        public static GameObject FindLocalObject(NetworkInstanceId netId) => s_objects.TryGetValue(netId, out NetworkIdentity id) && id ? id.gameObject : null;
    }
}
