// Replacement for the emotitron.Compression engine asset: bit packing into byte arrays at any bit position.
namespace emotitron.Compression
{
    /// <summary>
    /// Reads and writes up to 64 bits at any bit position, least significant bit first. Bits
    /// outside the written span are left untouched.
    /// </summary>
    internal static class BitBuffer
    {
        public static void Write(ulong value, int bits, byte[] buffer, ref int bitPosition)
        {
            for (int i = 0; i < bits; i++, bitPosition++)
            {
                int index = bitPosition >> 3;
                int mask = 1 << (bitPosition & 7);
                if (((value >> i) & 1UL) != 0)
                {
                    buffer[index] = (byte)(buffer[index] | mask);
                }
                else
                {
                    buffer[index] = (byte)(buffer[index] & ~mask);
                }
            }
        }

        public static ulong Read(int bits, byte[] buffer, ref int bitPosition)
        {
            ulong value = 0;
            for (int i = 0; i < bits; i++, bitPosition++)
            {
                if ((buffer[bitPosition >> 3] & (1 << (bitPosition & 7))) != 0)
                {
                    value |= 1UL << i;
                }
            }
            return value;
        }
    }
}
