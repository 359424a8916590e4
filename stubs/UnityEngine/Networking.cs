// Stand-in for UnityEngine.Networking, used only to build and run this repo here.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        static uint lastId;
        // Whether this peer is the host. The host's part sets it false to act as a client.
        public static bool active { get; set; } = true;
        // Gives the object's NetworkIdentity (added when missing) a fresh nonzero netId.
        public static void Spawn(GameObject obj)
        {
            if (!obj) throw new ArgumentNullException(nameof(obj));
            var identity = obj.GetComponent<NetworkIdentity>();
            if (!identity) identity = obj.AddComponent<NetworkIdentity>();
            if (identity.id.Value == 0) identity.id = new NetworkInstanceId(++lastId);
        }
        public static void Destroy(GameObject obj) => Object.Destroy(obj);
    }

    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public NetworkInstanceId(uint value) { Value = value; }
        public uint Value { get; }
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
        public bool Equals(NetworkInstanceId o) => Value == o.Value;
        public override bool Equals(object o) => o is NetworkInstanceId n && Equals(n);
        public override int GetHashCode() => (int)Value;
        public override string ToString() => Value.ToString();
    }

    public sealed class NetworkIdentity : MonoBehaviour
    {
        [NonSerialized] internal NetworkInstanceId id;
        // 0 until NetworkServer.Spawn.
        public NetworkInstanceId netId => id;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        // The netId of the NetworkIdentity on this object, 0 if there is none.
        public NetworkInstanceId netId { get { var identity = GetComponent<NetworkIdentity>(); return identity ? identity.netId : default; } }
    }

    // Little-endian.
    public class NetworkWriter
    {
        readonly MemoryStream stream = new();
        readonly BinaryWriter writer;
        public NetworkWriter() { writer = new BinaryWriter(stream); }
        public void Write(byte value) => writer.Write(value);
        public void Write(bool value) => writer.Write(value);
        public void Write(int value) => writer.Write(value);
        public void Write(uint value) => writer.Write(value);
        public void Write(ulong value) => writer.Write(value);
        public void Write(float value) => writer.Write(value);
        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
    }

    // Reads what NetworkWriter wrote; reading past the end throws EndOfStreamException.
    public class NetworkReader
    {
        readonly BinaryReader reader;
        public NetworkReader(byte[] buffer) { reader = new BinaryReader(new MemoryStream(buffer ?? Array.Empty<byte>(), false)); }
        public byte ReadByte() => reader.ReadByte();
        public bool ReadBoolean() => reader.ReadBoolean();
        public int ReadInt32() => reader.ReadInt32();
        public uint ReadUInt32() => reader.ReadUInt32();
        public ulong ReadUInt64() => reader.ReadUInt64();
        public float ReadSingle() => reader.ReadSingle();
    }
}
