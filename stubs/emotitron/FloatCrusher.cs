// Replacement for the emotitron.Compression engine asset: FloatCrusher, a float quantized to a fixed bit count over a range.
using System;

namespace emotitron.Compression
{
    /// <summary>
    /// Maps a float in [min, max] to an unsigned integer of the given number of bits (1 to 32).
    /// Values outside the range clamp to it. With AccurateCenter the step count is even
    /// (2^bits - 2), so the middle of the range is a whole step and decompresses exactly.
    /// </summary>
    public class FloatCrusher
    {
        readonly int bits;
        readonly float min;
        readonly float max;

        public FloatCrusher(int bits, float min, float max, Axis axis, TRSType trsType)
        {
            if (bits < 2 || bits > 32)
            {
                throw new ArgumentOutOfRangeException(nameof(bits));
            }
            this.bits = bits;
            this.min = Math.Min(min, max);
            this.max = Math.Max(min, max);
        }

        public FloatCrusher(BitPresets preset, float min, float max, Axis axis, TRSType trsType)
            : this((int)preset, min, max, axis, trsType)
        {
        }

        public bool AccurateCenter { get; set; }

        /// <summary>Largest compressed value; also the number of steps across the range.</summary>
        ulong Steps => ((1UL << bits) - 1) - (AccurateCenter ? 1UL : 0UL);

        public uint Compress(float value)
        {
            if (float.IsNaN(value) || value <= min)
            {
                return 0;
            }
            if (value >= max)
            {
                return (uint)Steps;
            }
            double t = ((double)value - min) / ((double)max - min) * Steps;
            return (uint)Math.Min(Steps, (ulong)Math.Round(t));
        }

        public float Decompress(uint compressed)
        {
            ulong steps = Steps;
            if (compressed >= steps)
            {
                return max;
            }
            if (AccurateCenter && compressed == steps / 2)
            {
                return (float)(((double)min + max) / 2);
            }
            return (float)(min + ((double)max - min) * compressed / steps);
        }

        public void Write(float value, byte[] buffer, ref int bitPosition)
        {
            BitBuffer.Write(Compress(value), bits, buffer, ref bitPosition);
        }

        public float ReadAndDecompress(byte[] buffer, ref int bitPosition)
        {
            return Decompress((uint)BitBuffer.Read(bits, buffer, ref bitPosition));
        }
    }
}
