// Stand-in for UnityEngine.Networking (not Unity): NetworkWriter / NetworkReader, a plain little-endian byte stream.
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter w;

        public NetworkWriter() { w = new BinaryWriter(stream, Encoding.UTF8); }
        public byte[] ToArray() => stream.ToArray();

        public void Write(byte value) => w.Write(value);
        public void Write(bool value) => w.Write(value);
        public void Write(short value) => w.Write(value);
        public void Write(int value) => w.Write(value);
        public void Write(uint value) => w.Write(value);
        public void Write(float value) => w.Write(value);
        public void Write(Vector3 value) { Write(value.x); Write(value.y); Write(value.z); }
        public void Write(Quaternion value) { Write(value.x); Write(value.y); Write(value.z); Write(value.w); }
        public void Write(NetworkInstanceId value) => WritePackedUInt32(value.Value);
        public void Write(GameObject value)
        {
            var identity = value ? value.GetComponent<NetworkIdentity>() : null;
            Write(identity ? identity.netId : NetworkInstanceId.Zero);
        }
        /// <summary>
        /// Seven bits per byte with a high continuation bit, unlike UNET, whose packed form uses a
        /// leading byte (one byte up to 240), so the bytes do not match.
        /// </summary>
        public void WritePackedUInt32(uint value) { do { byte b = (byte)(value & 0x7F); value >>= 7; w.Write((byte)(value != 0 ? b | 0x80 : b)); } while (value != 0); }
    }

    public class NetworkReader
    {
        readonly BinaryReader r;

        public NetworkReader() : this(new byte[0]) { }
        public NetworkReader(byte[] buffer) { r = new BinaryReader(new MemoryStream(buffer), Encoding.UTF8); }

        public byte ReadByte() => r.ReadByte();
        public bool ReadBoolean() => r.ReadBoolean();
        public short ReadInt16() => r.ReadInt16();
        public int ReadInt32() => r.ReadInt32();
        public uint ReadUInt32() => r.ReadUInt32();
        public float ReadSingle() => r.ReadSingle();
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadPackedUInt32());
        /// <summary>
        /// Always looks up through ClientScene, while UNET returns null for an empty id and uses
        /// NetworkServer when the server is active.
        /// </summary>
        public GameObject ReadGameObject() => ClientScene.FindLocalObject(ReadNetworkId());
        public uint ReadPackedUInt32() => (uint)ReadPackedUInt64();
        public ulong ReadPackedUInt64()
        {
            ulong value = 0;
            for (int shift = 0; ; shift += 7) { byte b = r.ReadByte(); value |= (ulong)(b & 0x7F) << shift; if ((b & 0x80) == 0) return value; }
        }
    }
}
