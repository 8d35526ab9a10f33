// Stand-in for UNet's NetworkWriter/NetworkReader: a real little-endian binary format, read back in the same order.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    public class NetworkWriter
    {
        private byte[] buffer;
        private int position;

        public NetworkWriter() { buffer = new byte[64]; }
        public NetworkWriter(byte[] initial) { buffer = initial ?? new byte[64]; }

        public short Position => (short)position;
        public int Length => position;

        public byte[] ToArray() { var copy = new byte[position]; Array.Copy(buffer, copy, position); return copy; }

        private void Reserve(int count)
        {
            if (position + count <= buffer.Length) return;
            int size = Math.Max(buffer.Length * 2, position + count);
            Array.Resize(ref buffer, size);
        }

        private void Raw(ulong value, int bytes)
        {
            Reserve(bytes);
            for (int i = 0; i < bytes; i++) buffer[position++] = (byte)(value >> (8 * i));
        }

        public void Write(byte value) { Reserve(1); buffer[position++] = value; }
        public void Write(sbyte value) => Write((byte)value);
        public void Write(bool value) => Write((byte)(value ? 1 : 0));
        public void Write(char value) => Raw(value, 2);
        public void Write(short value) => Raw((ushort)value, 2);
        public void Write(ushort value) => Raw(value, 2);
        public void Write(int value) => Raw((uint)value, 4);
        public void Write(uint value) => Raw(value, 4);
        public void Write(long value) => Raw((ulong)value, 8);
        public void Write(ulong value) => Raw(value, 8);
        public void Write(float value) => Raw((uint)BitConverter.SingleToInt32Bits(value), 4);
        public void Write(double value) => Raw((ulong)BitConverter.DoubleToInt64Bits(value), 8);
        public void Write(decimal value) { foreach (var part in decimal.GetBits(value)) Write(part); }

        public void Write(string value)
        {
            if (value == null) { Write((ushort)0); return; }
            var bytes = Encoding.UTF8.GetBytes(value);
            if (bytes.Length > ushort.MaxValue) throw new IndexOutOfRangeException("NetworkWriter: string too long");
            Write((ushort)bytes.Length);
            Write(bytes, bytes.Length);
        }

        public void Write(byte[] bytes, int count) => Write(bytes, 0, count);
        public void Write(byte[] bytes, int offset, int count)
        {
            if (bytes == null || count <= 0) return;
            Reserve(count);
            Array.Copy(bytes, offset, buffer, position, count);
            position += count;
        }

        public void WritePackedUInt32(uint value) => WritePackedUInt64(value);
        /// <summary>
        /// Encodes seven bits per byte, lowest group first, and sets the high bit while more bytes
        /// follow, so 300 becomes 0xAC 0x02. UNet's own packed format uses a different scheme that
        /// writes values up to 240 as a single byte, so packed bytes from the real library will not
        /// decode with ReadPackedUInt64 here.
        /// </summary>
        public void WritePackedUInt64(ulong value)
        {
            do
            {
                byte b = (byte)(value & 0x7F);
                value >>= 7;
                if (value != 0) b |= 0x80;
                Write(b);
            } while (value != 0);
        }

        public void Write(Vector2 value) { Write(value.x); Write(value.y); }
        public void Write(Vector3 value) { Write(value.x); Write(value.y); Write(value.z); }
        public void Write(Vector4 value) { Write(value.x); Write(value.y); Write(value.z); Write(value.w); }
        public void Write(Quaternion value) { Write(value.x); Write(value.y); Write(value.z); Write(value.w); }
        public void Write(Color value) { Write(value.r); Write(value.g); Write(value.b); Write(value.a); }
        public void Write(Color32 value) { Write(value.r); Write(value.g); Write(value.b); Write(value.a); }
        public void Write(Rect value) { Write(value.x); Write(value.y); Write(value.width); Write(value.height); }
        public void Write(Ray value) { Write(value.origin); Write(value.direction); }
        public void Write(Matrix4x4 value)
        {
            Write(value.m00); Write(value.m01); Write(value.m02); Write(value.m03);
            Write(value.m10); Write(value.m11); Write(value.m12); Write(value.m13);
            Write(value.m20); Write(value.m21); Write(value.m22); Write(value.m23);
            Write(value.m30); Write(value.m31); Write(value.m32); Write(value.m33);
        }
        public void Write(NetworkInstanceId value) => WritePackedUInt32(value.Value);
        public void Write(NetworkHash128 value) { foreach (var b in value.ToBytes()) Write(b); }
        public void Write(NetworkIdentity value) => Write(value ? value.netId : NetworkInstanceId.Zero);
        public void Write(Transform value) => Write(value ? value.gameObject : null);
        public void Write(GameObject value)
        {
            NetworkIdentity identity = value ? value.GetComponent<NetworkIdentity>() : null;
            WritePackedUInt32(identity ? identity.netId.Value : 0u);
        }
    }

    /// <summary>
    /// Reads back only bytes, booleans, 16- and 32-bit integers, floats, strings, byte arrays,
    /// packed integers, Vector3, Quaternion and instance ids. UNet's reader also has matching reads
    /// for the other types NetworkWriter writes.
    /// </summary>
    public class NetworkReader
    {
        private readonly byte[] buffer;
        private readonly int length;
        private int position;

        public NetworkReader() : this(new byte[0]) { }
        public NetworkReader(byte[] bytes) { buffer = bytes ?? new byte[0]; length = buffer.Length; }
        public NetworkReader(NetworkWriter writer) { buffer = writer.ToArray(); length = buffer.Length; }

        public uint Position => (uint)position;
        public int Length => length;

        private void Need(int count)
        {
            if (position + count > length)
                throw new IndexOutOfRangeException($"NetworkReader: reading {count} bytes at {position} of {length}");
        }

        private ulong Raw(int bytes)
        {
            Need(bytes);
            ulong value = 0;
            for (int i = 0; i < bytes; i++) value |= (ulong)buffer[position++] << (8 * i);
            return value;
        }

        public byte ReadByte() { Need(1); return buffer[position++]; }
        public bool ReadBoolean() => ReadByte() != 0;
        public short ReadInt16() => (short)Raw(2);
        public ushort ReadUInt16() => (ushort)Raw(2);
        public int ReadInt32() => (int)(uint)Raw(4);
        public float ReadSingle() => BitConverter.Int32BitsToSingle((int)(uint)Raw(4));

        public string ReadString()
        {
            int count = ReadUInt16();
            if (count == 0) return "";
            Need(count);
            string value = Encoding.UTF8.GetString(buffer, position, count);
            position += count;
            return value;
        }

        public byte[] ReadBytes(int count)
        {
            if (count < 0) throw new IndexOutOfRangeException("NetworkReader: negative count");
            Need(count);
            var bytes = new byte[count];
            Array.Copy(buffer, position, bytes, 0, count);
            position += count;
            return bytes;
        }

        public uint ReadPackedUInt32() => (uint)ReadPackedUInt64();
        public ulong ReadPackedUInt64()
        {
            ulong value = 0;
            int shift = 0;
            while (true)
            {
                byte b = ReadByte();
                value |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) return value;
                shift += 7;
            }
        }

        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadPackedUInt32());

        public override string ToString() => $"NetworkReader pos={position} len={length}";
    }
}
