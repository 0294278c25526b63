// Stand-in for UnityEngine.Networking (UNet) in one process: NetworkWriter/NetworkReader over a real byte buffer,
// NetworkInstanceId, NetworkIdentity (netId given by NetworkServer.Spawn), NetworkServer (active set by the host,
// Spawn/Destroy/FindLocalObject), ClientScene.FindLocalObject, NetworkBehaviour with the start and destroy callbacks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    [Serializable]
    public partial struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        readonly uint v;
        public NetworkInstanceId(uint value) { v = value; }
        public uint Value => v;
        public bool IsEmpty() => v == 0;
        public bool Equals(NetworkInstanceId o) => v == o.v;
        public override bool Equals(object o) => o is NetworkInstanceId n && n.v == v;
        public override int GetHashCode() => (int)v;
        public override string ToString() => v.ToString();
    }

    [Serializable]
    public partial struct NetworkHash128
    {
        public string id;
        /// <summary>
        /// Keeps the text exactly as given, where UNet parses it into the hash's bytes.
        /// </summary>
        public static NetworkHash128 Parse(string text) => new NetworkHash128 { id = text };
        public override string ToString() => id ?? "";
    }

    public partial class NetworkWriter
    {
        readonly MemoryStream ms = new MemoryStream();
        readonly BinaryWriter w;
        public NetworkWriter() { w = new BinaryWriter(ms, Encoding.UTF8); }
        public NetworkWriter(byte[] buffer) : this() { w.Write(buffer); }
        public byte[] ToArray() => ms.ToArray();
        public void Write(byte v) => w.Write(v);
        public void Write(int v) => w.Write(v);
        public void Write(uint v) => w.Write(v);
        public void WritePackedUInt32(uint v) { while (v >= 0x80) { w.Write((byte)(v | 0x80)); v >>= 7; } w.Write((byte)v); }
        public void Write(Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        public void Write(NetworkInstanceId v) => WritePackedUInt32(v.Value);
    }

    public partial class NetworkReader
    {
        readonly MemoryStream ms;
        readonly BinaryReader r;
        public NetworkReader() : this(new byte[0]) { }
        public NetworkReader(byte[] buffer) { ms = new MemoryStream(buffer ?? new byte[0], false); r = new BinaryReader(ms, Encoding.UTF8); }
        public NetworkReader(NetworkWriter writer) : this(writer.ToArray()) { }
        public byte ReadByte() => r.ReadByte();
        public int ReadInt32() => r.ReadInt32();
        public uint ReadUInt32() => r.ReadUInt32();
        public uint ReadPackedUInt32() { uint v = 0; int s = 0; byte b; do { b = r.ReadByte(); v |= (uint)(b & 0x7f) << s; s += 7; } while ((b & 0x80) != 0); return v; }
        public Vector3 ReadVector3() => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadPackedUInt32());
    }



    public partial class NetworkConnection { }

    public partial class NetworkIdentity : MonoBehaviour
    {
        public NetworkConnection clientAuthorityOwner { get; set; }
        [NonSerialized] internal NetworkInstanceId id;
        public NetworkInstanceId netId => id;
        public NetworkHash128 assetId { get; set; }
        [NonSerialized] public bool hasAuthorityValue = true;
        /// <summary>
        /// Settable here and true by default, while UNet's hasAuthority is read-only.
        /// </summary>
        public bool hasAuthority { get => hasAuthorityValue; set => hasAuthorityValue = value; }
        internal override void OnEngineDestroy() { if (!id.IsEmpty()) NetworkServer.Unregister(id); }
    }

    public partial class NetworkBehaviour : MonoBehaviour
    {
        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnNetworkDestroy() { }
    }

    public static partial class NetworkServer
    {
        static bool act;
        static uint nextId = 1;
        static readonly Dictionary<NetworkInstanceId, NetworkIdentity> objects = new Dictionary<NetworkInstanceId, NetworkIdentity>();
        public static bool active { get => act; set => act = value; }

        /// <summary>
        /// Unlike UNet, spawning does not check that active is true. Both OnStartServer and
        /// OnStartClient run immediately on the same object.
        /// </summary>
        public static void Spawn(GameObject obj)
        {
            if (!obj) return;
            var ni = obj.GetComponent<NetworkIdentity>();
            if (!ni) { Debug.LogError("SpawnObject " + obj.name + " has no NetworkIdentity. Please add a NetworkIdentity to " + obj.name); return; }
            if (!ni.id.IsEmpty() && objects.ContainsKey(ni.id)) return;
            ni.id = new NetworkInstanceId(nextId++);
            objects[ni.id] = ni;
            foreach (var nb in obj.GetComponents<NetworkBehaviour>()) { try { nb.OnStartServer(); nb.OnStartClient(); } catch (Exception e) { World.Report(e); } }
        }
        public static void Destroy(GameObject obj)
        {
            if (!obj) return;
            var ni = obj.GetComponent<NetworkIdentity>();
            if (ni) foreach (var nb in obj.GetComponents<NetworkBehaviour>()) { try { nb.OnNetworkDestroy(); } catch (Exception e) { World.Report(e); } }
            Object.Destroy(obj);
        }
        internal static void Unregister(NetworkInstanceId id) => objects.Remove(id);
        public static GameObject FindLocalObject(NetworkInstanceId netId) => objects.TryGetValue(netId, out var ni) && ni ? ni.gameObject : null;
    }

    public static partial class ClientScene
    {
        /// <summary>
        /// Reads the server's table, so client and server share one set of spawned objects instead
        /// of keeping separate ones.
        /// </summary>
        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkServer.FindLocalObject(netId);
    }

    public partial class NetworkClient
    {
        public static bool active { get; set; }
    }

}
