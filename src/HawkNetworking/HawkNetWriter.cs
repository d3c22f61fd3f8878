/*
 * Builds little-endian messages in a byte array that grows as needed, and keeps one locked stack
 * of writers for reuse. PopWriter hands out a pooled writer with its position reset, or a new one.
 * Callers write, take the bytes with ToArraySegment, then PushWriter returns the writer. The
 * segment shares the writer's buffer, so it must be used or copied before the writer is handed out
 * again. Every wider value is built from single-byte writes, low byte first, which HawkNetReader
 * reverses.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace HawkNetworking
{
    /// <summary>
    /// Little-endian writer over a growing buffer. Writers are pooled for every thread; PushWriter
    /// gives one back.
    /// </summary>
    public class HawkNetWriter
    {
        private static readonly Stack<HawkNetWriter> pool = new Stack<HawkNetWriter>();

        private byte[] buffer = new byte[1024];
        private int position;

        internal static HawkNetWriter PopWriter()
        {
            lock (pool)
            {
                if (pool.Count > 0)
                {
                    var writer = pool.Pop();
                    // Only the position is reset; the buffer keeps its grown size and old bytes
                    // are overwritten as new ones are written.
                    writer.position = 0;
                    return writer;
                }
            }
            // Created outside the lock when the pool is empty.
            return new HawkNetWriter();
        }

        public void PushWriter()
        {
            lock (pool)
            {
                pool.Push(this);
            }
        }

        internal ArraySegment<byte> ToArraySegment()
        {
            // Points at the live buffer, so a later Resize or write leaves this segment stale.
            return new ArraySegment<byte>(buffer, 0, position);
        }

        private void Ensure(int count)
        {
            if (position + count > buffer.Length)
            {
                // Doubles or grows to fit, whichever is larger. At 1000 of 1024, Ensure(100) gives
                // 2048, and Ensure(5000) gives 6000.
                Array.Resize(ref buffer, Math.Max(buffer.Length * 2, position + count));
            }
        }

        public void Write(byte value)
        {
            Ensure(1);
            buffer[position++] = value;
        }

        public void Write(bool value)
        {
            Write((byte)(value ? 1 : 0));
        }

        public void Write(ushort value)
        {
            // The low byte goes first, as ReadUInt16 expects.
            Write((byte)value);
            Write((byte)(value >> 8));
        }

        public void Write(uint value)
        {
            Write((ushort)value);
            Write((ushort)(value >> 16));
        }

        public void Write(int value)
        {
            Write((uint)value);
        }

        private void Write(float value)
        {
            // Used only by the Vector3 and Quaternion writers; the float's raw bits go out as a
            // uint.
            Write(new FloatBits { value = value }.bits);
        }

        /// <summary>
        /// A packed byte count, then UTF-8; null is written as "".
        /// </summary>
        public void Write(string value)
        {
            // The prefix is the UTF-8 byte count, so "é" writes length 2.
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            WritePackedUInt32((uint)bytes.Length);
            WriteBytesNoSize(new ArraySegment<byte>(bytes));
        }

        public void Write(Vector3 value)
        {
            Write(value.x);
            Write(value.y);
            Write(value.z);
        }

        public void Write(Quaternion value)
        {
            Write(value.x);
            Write(value.y);
            Write(value.z);
            Write(value.w);
        }

        public void Write(Guid value)
        {
            // Sixteen bytes with no size, which ReadGUID reads as a fixed block.
            WriteBytesNoSize(new ArraySegment<byte>(value.ToByteArray()));
        }

        /// <summary>
        /// Written in line, with no size.
        /// </summary>
        public void Write(IHawkMessage message)
        {
            message.Serialize(this);
        }

        public void WritePackedUInt32(uint value)
        {
            WritePackedUInt64(value);
        }

        /// <summary>
        /// Seven bits a byte, low first; the top bit says another byte follows.
        /// </summary>
        public void WritePackedUInt64(ulong value)
        {
            // For 300: (300 | 0x80) written as a byte is 0xAC, then 300 >> 7 = 2 is written as
            // 0x02.
            while (value >= 0x80)
            {
                Write((byte)(value | 0x80));
                value >>= 7;
            }
            Write((byte)value);
        }

        public void WriteMask(bool b0, bool b1, bool b2, bool b3, bool b4, bool b5, bool b6, bool b7)
        {
            // b0 lands in bit 0.
            bool[] bits = { b0, b1, b2, b3, b4, b5, b6, b7 };
            byte mask = 0;
            for (int i = 0; i < bits.Length; i++)
            {
                if (bits[i])
                {
                    mask |= (byte)(1 << i);
                }
            }
            Write(mask);
        }

        public void WriteBytesNoSize(ArraySegment<byte> data)
        {
            // An empty segment returns early, so a default segment's null array is never touched.
            if (data.Count == 0)
            {
                return;
            }
            Ensure(data.Count);
            Buffer.BlockCopy(data.Array, data.Offset, buffer, position, data.Count);
            position += data.Count;
        }

        /// <summary>
        /// A ushort size, then the bytes; a default segment writes size 0.
        /// </summary>
        public void WriteBytesAndSize(ArraySegment<byte> data)
        {
            // The size goes out as a plain ushort, which ReadBytesAndSize reads back.
            Write((ushort)data.Count);
            WriteBytesNoSize(data);
        }
    }

    [StructLayout(LayoutKind.Explicit)]
    struct FloatBits
    {
        /// <summary>
        /// Both fields start at offset 0, so value and bits share the same four bytes.
        /// </summary>
        [FieldOffset(0)] public float value;
        [FieldOffset(0)] public uint bits;
    }
}
