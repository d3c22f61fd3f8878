// Replacement for the emotitron.Compression engine asset: QuatCrusher, a unit quaternion packed by smallest-three.
using System;
using UnityEngine;

namespace emotitron.Compression
{
    /// <summary>
    /// Packs a quaternion into exactly the bits its CompressLevel names: 2 bits for the index of
    /// the largest component (made positive), then the other three quantized over ±1/sqrt(2).
    /// Bits that do not divide evenly go to the first components, so none are left unused.
    /// </summary>
    public class QuatCrusher
    {
        const float Range = 0.70710678f;
        readonly FloatCrusher[] crushers = new FloatCrusher[3];

        public QuatCrusher(CompressLevel level, bool showEnableToggle, bool isStandalone)
        {
            int payload = (int)level - 2;
            for (int i = 0; i < 3; i++)
            {
                int bits = payload / 3 + (i < payload % 3 ? 1 : 0);
                crushers[i] = new FloatCrusher(bits, -Range, Range, Axis.Generic, TRSType.Generic) { AccurateCenter = true };
            }
        }

        public void Write(Quaternion q, byte[] buffer, ref int bitPosition)
        {
            float[] c = { q.x, q.y, q.z, q.w };
            double length = Math.Sqrt(c[0] * c[0] + c[1] * c[1] + c[2] * c[2] + c[3] * c[3]);
            if (length < 1e-9 || double.IsNaN(length))
            {
                c = new float[] { 0f, 0f, 0f, 1f };
                length = 1;
            }
            int largest = 0;
            for (int i = 1; i < 4; i++)
            {
                if (Math.Abs(c[i]) > Math.Abs(c[largest]))
                {
                    largest = i;
                }
            }
            double sign = c[largest] < 0 ? -1 : 1;
            BitBuffer.Write((ulong)largest, 2, buffer, ref bitPosition);
            for (int i = 0, k = 0; i < 4; i++)
            {
                if (i != largest)
                {
                    crushers[k++].Write((float)(c[i] * sign / length), buffer, ref bitPosition);
                }
            }
        }

        public Quaternion Read(byte[] buffer, ref int bitPosition)
        {
            int largest = (int)BitBuffer.Read(2, buffer, ref bitPosition);
            double[] c = new double[4];
            double sum = 0;
            for (int i = 0, k = 0; i < 4; i++)
            {
                if (i != largest)
                {
                    c[i] = crushers[k++].ReadAndDecompress(buffer, ref bitPosition);
                    sum += c[i] * c[i];
                }
            }
            c[largest] = Math.Sqrt(Math.Max(0, 1 - sum));
            double length = Math.Sqrt(sum + c[largest] * c[largest]);
            return new Quaternion((float)(c[0] / length), (float)(c[1] / length), (float)(c[2] / length), (float)(c[3] / length));
        }
    }
}
