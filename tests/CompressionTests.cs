/*
 * Checks that NetworkCrusher's lossy encoders give values back within one quantization step and
 * clamp what lies outside their ranges. The vector and quaternion tests write many values into one
 * byte buffer with separate write and read positions, so values must be read in the order written
 * and both positions must end equal; scale, input and angle values go through an integer and back.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using C = NetworkCrusher;

namespace HawkNetworking.Tests
{
    public class CompressionTests
    {
        /// <summary>
        /// Width of one step when a range is quantized to the given bits, e.g. Step(4000, 19) =
        /// 4000 / 524286 ≈ 0.0076 and Step(2, 6) = 2 / 62 ≈ 0.032.
        /// </summary>
        static float Step(float range, int bits) => range / ((1 << bits) - 2);

        /// <summary>
        /// x and z share one tolerance, checked on the larger of their two errors; y has its own.
        /// </summary>
        static void Near(Vector3 e, Vector3 a, float xz, float y)
        {
            Assert.InRange(Math.Max(Math.Abs(e.x - a.x), Math.Abs(e.z - a.z)), 0, xz);
            Assert.InRange(Math.Abs(e.y - a.y), 0, y);
        }

        [Fact]
        public void VectorsReadBackFromOneBufferWithinTheirSteps()
        {
            var b = new byte[64];
            int w = 0, r = 0;
            C.CompressPosition(new Vector3(1234.567f, -321.123f, -1999.9f), b, ref w);
            // Lies outside the encodable range, so it must read back clamped as (2000, 500, 0) at
            // 106.
            C.CompressPosition(new Vector3(2500, 700, 0), b, ref w);
            C.CompressPositionLocalChild(new Vector3(3.3f, -9.99f, 0.5f), b, ref w);
            C.CompressPositionLocalChild(new Vector3(15, -12, 0), b, ref w);
            C.CompressVector3Input(new Vector3(0.37f, -0.8f, 0), b, ref w);
            C.CompressVector3Input(new Vector3(2, -2, 1), b, ref w);
            Near(new Vector3(1234.567f, -321.123f, -1999.9f), C.DecompressPosition(b, ref r), Step(4000, 19), Step(1000, 19));
            Assert.Equal(new Vector3(2000, 500, 0), C.DecompressPosition(b, ref r));
            Near(new Vector3(3.3f, -9.99f, 0.5f), C.DecompressPositionLocalChild(b, ref r), Step(20, 8), Step(20, 8));
            Assert.Equal(new Vector3(10, -10, 0), C.DecompressPositionLocalChild(b, ref r));
            Near(new Vector3(0.37f, -0.8f, 0), C.DecompressVector3Input(b, ref r), Step(2, 6), Step(2, 6));
            Assert.Equal(new Vector3(1, -1, 1), C.DecompressVector3Input(b, ref r));
            // The positions match only if every decoder consumed exactly what its encoder wrote.
            Assert.Equal(w, r);
        }

        [Fact]
        public void ScaleInputAndAngleRoundTripThroughTheirIntegers()
        {
            Near(new Vector3(1.5f, -99.9f, 0), C.DecompressScale(C.CompressScale(new Vector3(1.5f, -99.9f, 0))), Step(200, 16), Step(200, 16));
            Assert.Equal(new Vector3(100, -100, 0), C.DecompressScale(C.CompressScale(new Vector3(150, -150, 0))));
            Assert.InRange(C.DecompressInput(C.CompressInput(-0.37f)) + 0.37f, -Step(2, 6), Step(2, 6));
            // Input 5 reads back as 1, so input above the range is clamped.
            Assert.Equal((0f, 1f), (C.DecompressInput(C.CompressInput(0)), C.DecompressInput(C.CompressInput(5))));
            Assert.InRange(C.DecompressAngle(C.CompressAngle(-95)) + 95, -Step(720, 8), Step(720, 8));
            // An angle of 400 reads back as 360, while -95 at 121 stays within Step(720, 8) ≈ 2.8
            // of -95.
            Assert.Equal((0f, 360f), (C.DecompressAngle(C.CompressAngle(0)), C.DecompressAngle(C.CompressAngle(400))));
        }

        /// <summary>
        /// Own delegate types are needed because Action and Func cannot take a ref parameter.
        /// </summary>
        delegate void Write(Quaternion q, byte[] b, ref int p);
        delegate Quaternion Read(byte[] b, ref int p);

        static float[] Of(Quaternion q) => new[] { q.x, q.y, q.z, q.w };

        [Fact]
        public void QuaternionsReadBackFromOneBufferAtEachLevel()
        {
            // 1.414 is the width of ±1/sqrt(2); 1022 = (1 << 10) - 2 and 30 = (1 << 5) - 2, the
            // same step shape as Step.
            var levels = new (Write w, Read r, float tolerance)[]
            {
                (C.CompressQuaternionLow, C.DecompressQuaternionLow, 1e-5f),
                (C.CompressQuaternionMed, C.DecompressQuaternionMed, 1.414f / 1022),
                (C.CompressQuaternionHigh, C.DecompressQuaternionHigh, 1.414f / 30),
            };
            // Each quaternion is scaled to unit length by dividing every component by the root of
            // its sum of squares.
            var qs = new[] { new[] { 0f, 0, 0, 1 }, new[] { 0.3f, -0.8f, 0.2f, 0.4f }, new[] { 0.9f, 0.1f, -0.3f, 0.2f }, new[] { -0.1f, 0.2f, -0.7f, -0.6f } }
                .Select(c => c.Select(v => v / (float)Math.Sqrt(c.Sum(x => x * x))).ToArray()).ToArray();
            var b = new byte[64];
            int w = 0, r = 0;
            foreach (var q in qs)
            {
                foreach (var level in levels)
                {
                    level.w(new Quaternion(q[0], q[1], q[2], q[3]), b, ref w);
                }
            }
            // The three levels together move the write position by 112 per quaternion.
            Assert.Equal(112 * qs.Length, w);
            foreach (var q in qs)
            {
                foreach (var level in levels)
                {
                    var o = Of(level.r(b, ref r));
                    // q and -q are the same rotation and the decoder may return either, so the dot
                    // product's sign picks which one to compare.
                    float sign = q.Zip(o, (x, y) => x * y).Sum() < 0 ? -1 : 1;
                    Assert.InRange(q.Zip(o, (x, y) => Math.Abs(x - sign * y)).Max(), 0, level.tolerance);
                }
            }
        }
    }
}
