/*
 * Reads the little-endian bytes HawkNetWriter produces, straight from a segment of the caller's
 * array, with no copy made. Set or Replace points the reader at a segment, and SeekZero rewinds it
 * to the segment's start. Every read goes through Take, which checks the bytes left before moving
 * position. A read that would pass the end throws and leaves the position where it was. Strings,
 * packed integers, masks and sized byte blocks mirror the writer's formats.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace HawkNetworking
{
    /// <summary>
    /// Reads what HawkNetWriter wrote; reading past the end throws EndOfStreamException.
    /// </summary>
    public class HawkNetReader
    {
        /// <summary>
        /// Holds a reference to the caller's array, so changing that array changes what is read.
        /// </summary>
        private byte[] data;
        private int start;
        /// <summary>
        /// An absolute index into data, not an offset from start, so the error message subtracts
        /// start.
        /// </summary>
        private int position;
        private int end;

        public HawkNetReader()
        {
        }

        internal void Set(ArraySegment<byte> segment)
        {
            data = segment.Array;
            start = position = segment.Offset;
            end = segment.Offset + segment.Count;
        }

        public void SeekZero()
        {
            position = start;
        }

        public void Replace(byte[] buffer, int count)
        {
            Set(new ArraySegment<byte>(buffer, 0, count));
        }

        private int Take(int count)
        {
            // The negative check catches lengths that wrap when cast to int, for example a packed
            // length of 0xFFFFFFFF in ReadString becomes -1.
            if (count < 0 || count > end - position)
            {
                throw new EndOfStreamException("Reading " + count + " bytes at " + (position - start) + " of " + (end - start));
            }
            position += count;
            // Returns where the taken bytes begin: at position 10, Take(4) moves to 14 and returns
            // 10.
            return position - count;
        }

        public byte ReadByte()
        {
            return data[Take(1)];
        }

        public bool ReadBoolean()
        {
            return ReadByte() != 0;
        }

        public ushort ReadUInt16()
        {
            // C# evaluates operands left to right, so the first byte is the low one: 0x34 then
            // 0x12 gives 0x1234.
            return (ushort)(ReadByte() | ReadByte() << 8);
        }

        public uint ReadUInt32()
        {
            return ReadUInt16() | (uint)ReadUInt16() << 16;
        }

        public int ReadInt32()
        {
            return (int)ReadUInt32();
        }

        private float ReadSingle()
        {
            // Takes the float's IEEE bits from the uint through the overlapping FloatBits fields.
            return new FloatBits { bits = ReadUInt32() }.value;
        }

        public string ReadString()
        {
            // The prefix counts UTF-8 bytes, not characters.
            int count = (int)ReadPackedUInt32();
            return Encoding.UTF8.GetString(data, Take(count), count);
        }

        public Vector3 ReadVector3()
        {
            return new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        }

        public Quaternion ReadQuaternion()
        {
            return new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        }

        public Guid ReadGUID()
        {
            // Reads 16 bytes with no size prefix, the layout that Guid.ToByteArray gives the
            // writer.
            return new Guid(ReadBytes(new byte[16], 16).Array);
        }

        public uint ReadPackedUInt32()
        {
            // Keeps only the low 32 bits of the decoded value.
            return (uint)ReadPackedUInt64();
        }

        public ulong ReadPackedUInt64()
        {
            ulong value = 0;
            // The shift runs 0, 7, …, 63, so at most ten bytes are read. Bytes 0xAC 0x02 give 0x2C
            // | 2 << 7 = 300.
            for (int shift = 0; shift < 64; shift += 7)
            {
                byte b = ReadByte();
                value |= (ulong)(b & 0x7F) << shift;
                if (b < 0x80)
                {
                    return value;
                }
            }
            // Reached only when ten bytes in a row all have the top bit set.
            throw new InvalidDataException("Packed integer longer than 64 bits");
        }

        public void ReadMask(out bool b0, out bool b1, out bool b2, out bool b3, out bool b4, out bool b5, out bool b6, out bool b7)
        {
            byte mask = ReadByte();
            // b0 is the lowest bit, matching WriteMask.
            b0 = (mask & 1) != 0;
            b1 = (mask & 2) != 0;
            b2 = (mask & 4) != 0;
            b3 = (mask & 8) != 0;
            b4 = (mask & 16) != 0;
            b5 = (mask & 32) != 0;
            b6 = (mask & 64) != 0;
            b7 = (mask & 128) != 0;
        }

        public T ReadHawkMessage<T>() where T : IHawkMessage, new()
        {
            T message = new T();
            // The message consumes as many bytes as its own Deserialize reads.
            message.Deserialize(this);
            return message;
        }

        /// <summary>
        /// Copies count bytes into buffer from index 0 and returns that segment.
        /// </summary>
        public ArraySegment<byte> ReadBytes(byte[] buffer, int count)
        {
            Buffer.BlockCopy(data, Take(count), buffer, 0, count);
            return new ArraySegment<byte>(buffer, 0, count);
        }

        /// <summary>
        /// A ushort size, then the bytes, in an array of their own.
        /// </summary>
        public ArraySegment<byte> ReadBytesAndSize()
        {
            // The size is a plain ushort, not packed, so no block is longer than 65535 bytes.
            ushort count = ReadUInt16();
            return ReadBytes(new byte[count], count);
        }
    }
}
