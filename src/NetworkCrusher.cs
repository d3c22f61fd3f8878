/*
 * Packs transform values (a quaternion, a world position, a child-local offset, a scale, an input
 * vector or a single axis value) into a compact bit stream or small integers and unpacks them
 * again, each through a static crusher fixed to one bit count and value range. The bitstream
 * methods write into a shared byte array and advance the ref bit position by the bits used, so
 * several values can be chained in one buffer. A reader must call the matching Decompress methods
 * in the same order, starting from the same bit position. The scale, input and angle methods
 * instead return single integer codes for the caller to store or send.
 */
using emotitron.Compression;
using UnityEngine;

public class NetworkCrusher
{
    /// <summary>
    /// World position axes use 19 bits each, so 2^19 = 524,288 codes span 4000 units on x and z,
    /// roughly 0.008 units apart, and 1000 units on y, roughly 0.002 apart; a full CompressPosition
    /// costs 57 bits.
    /// </summary>
    static FloatCrusher xPosCrusher = new FloatCrusher(19, -2000f, 2000f, Axis.Generic, TRSType.Generic) { AccurateCenter = true };
    static FloatCrusher yPosCrusher = new FloatCrusher(19, -500f, 500f, Axis.Generic, TRSType.Generic) { AccurateCenter = true };
    static FloatCrusher zPosCrusher = new FloatCrusher(19, -2000f, 2000f, Axis.Generic, TRSType.Generic) { AccurateCenter = true };
    /// <summary>
    /// Child-local offsets use 8 bits per axis over -10 to 10, which gives 256 codes about 0.08
    /// units apart, so CompressPositionLocalChild costs 24 bits against 57 for a world position.
    /// </summary>
    static FloatCrusher x10PosCrusher = new FloatCrusher(8, -10f, 10f, Axis.Generic, TRSType.Generic) { AccurateCenter = true };
    static FloatCrusher y10PosCrusher = new FloatCrusher(8, -10f, 10f, Axis.Generic, TRSType.Generic) { AccurateCenter = true };
    static FloatCrusher z10PosCrusher = new FloatCrusher(8, -10f, 10f, Axis.Generic, TRSType.Generic) { AccurateCenter = true };

    /// <summary>
    /// CompressScale casts the scale codes to ushort, and DecompressScale expects the same three
    /// codes back in x, y, z order.
    /// </summary>
    static FloatCrusher xScaleCrusher = new FloatCrusher(BitPresets.Scale16, -100, 100f, Axis.Generic, TRSType.Generic) { AccurateCenter = true };
    static FloatCrusher yScaleCrusher = new FloatCrusher(BitPresets.Scale16, -100, 100f, Axis.Generic, TRSType.Generic) { AccurateCenter = true };
    static FloatCrusher zScaleCrusher = new FloatCrusher(BitPresets.Scale16, -100, 100f, Axis.Generic, TRSType.Generic) { AccurateCenter = true };

    /// <summary>
    /// One 6-bit crusher serves every input axis over -1 to 1, giving 64 codes about 0.03 apart;
    /// CompressVector3Input costs 18 bits, and CompressInput fits its code in a byte.
    /// </summary>
    static FloatCrusher inputCrusher = new FloatCrusher(6, -1, 1f, Axis.Generic, TRSType.Generic) { AccurateCenter = true };
    /// <summary>
    /// There are quaternion crushers at three compression levels, each used by one
    /// Compress/Decompress pair, so a value written by one pair must be read back by that same
    /// pair.
    /// </summary>
    static QuatCrusher quatHiPrecisionCrusher = new QuatCrusher(CompressLevel.uint64Hi, false, true);
    static QuatCrusher quatMedPrecisionCrusher = new QuatCrusher(CompressLevel.uint32Med, false, true);
    static QuatCrusher quatLowPrecisionCrusher = new QuatCrusher(CompressLevel.uint16Low, false, true);

    /// <summary>
    /// Angles from -360 to 360 all go through this one crusher, and CompressAngle casts its code to
    /// a byte.
    /// </summary>
    static FloatCrusher angleCrusher = new FloatCrusher(BitPresets.Plane8, -360, 360f, Axis.Generic, TRSType.Generic) { AccurateCenter = true };

    public static void CompressQuaternionLow(Quaternion quaternion, byte[] buffer, ref int bitPosition)
    {
        quatHiPrecisionCrusher.Write(quaternion, buffer, ref bitPosition);
    }

    public static void CompressQuaternionMed(Quaternion quaternion, byte[] buffer, ref int bitPosition)
    {
        quatMedPrecisionCrusher.Write(quaternion, buffer, ref bitPosition);
    }

    public static void CompressQuaternionHigh(Quaternion quaternion, byte[] buffer, ref int bitPosition)
    {
        quatLowPrecisionCrusher.Write(quaternion, buffer, ref bitPosition);
    }

    public static Quaternion DecompressQuaternionLow(byte[] buffer, ref int bitPosition)
    {
        return quatHiPrecisionCrusher.Read(buffer, ref bitPosition);
    }

    public static Quaternion DecompressQuaternionMed(byte[] buffer, ref int bitPosition)
    {
        return quatMedPrecisionCrusher.Read(buffer, ref bitPosition);
    }

    public static Quaternion DecompressQuaternionHigh(byte[] buffer, ref int bitPosition)
    {
        return quatLowPrecisionCrusher.Read(buffer, ref bitPosition);
    }

    public static void CompressPositionLocalChild(Vector3 input, byte[] buffer, ref int position)
    {
        x10PosCrusher.Write(input.x, buffer, ref position);
        y10PosCrusher.Write(input.y, buffer, ref position);
        z10PosCrusher.Write(input.z, buffer, ref position);
    }

    public static void CompressVector3Input(Vector3 input, byte[] buffer, ref int position)
    {
        inputCrusher.Write(input.x, buffer, ref position);
        inputCrusher.Write(input.y, buffer, ref position);
        inputCrusher.Write(input.z, buffer, ref position);
    }

    public static void CompressPosition(Vector3 input, byte[] buffer, ref int position)
    {
        xPosCrusher.Write(input.x, buffer, ref position);
        yPosCrusher.Write(input.y, buffer, ref position);
        zPosCrusher.Write(input.z, buffer, ref position);
    }

    public static Vector3 DecompressVector3Input(byte[] buffer, ref int position)
    {
        Vector3 vector3;
        vector3.x = inputCrusher.ReadAndDecompress(buffer, ref position);
        vector3.y = inputCrusher.ReadAndDecompress(buffer, ref position);
        vector3.z = inputCrusher.ReadAndDecompress(buffer, ref position);
        return vector3;
    }

    public static Vector3 DecompressPosition(byte[] buffer, ref int position)
    {
        Vector3 vector3;
        vector3.x = xPosCrusher.ReadAndDecompress(buffer, ref position);
        vector3.y = yPosCrusher.ReadAndDecompress(buffer, ref position);
        vector3.z = zPosCrusher.ReadAndDecompress(buffer, ref position);
        return vector3;
    }

    public static Vector3 DecompressPositionLocalChild(byte[] buffer, ref int position)
    {
        Vector3 vector3;
        vector3.x = x10PosCrusher.ReadAndDecompress(buffer, ref position);
        vector3.y = y10PosCrusher.ReadAndDecompress(buffer, ref position);
        vector3.z = z10PosCrusher.ReadAndDecompress(buffer, ref position);
        return vector3;
    }

    /// <summary>
    /// This returns three separate codes rather than writing to a buffer, so the caller decides how
    /// they are stored; index 0, 1 and 2 hold x, y and z.
    /// </summary>
    public static ushort[] CompressScale(Vector3 scale)
    {
        ushort[] compressed = new ushort[]
        {
            (ushort)xScaleCrusher.Compress(scale.x),
            (ushort)yScaleCrusher.Compress(scale.y),
            (ushort)zScaleCrusher.Compress(scale.z)
        };
        return compressed;
    }

    public static Vector3 DecompressScale(ushort[] compressed)
    {
        Vector3 decompressed;
        decompressed.x = xScaleCrusher.Decompress(compressed[0]);
        decompressed.y = yScaleCrusher.Decompress(compressed[1]);
        decompressed.z = zScaleCrusher.Decompress(compressed[2]);
        return decompressed;
    }

    public static byte CompressInput(float input)
    {
        return (byte)inputCrusher.Compress(input);
    }

    public static float DecompressInput(byte compressed)
    {
        return inputCrusher.Decompress(compressed);
    }

    public static byte CompressAngle(float angle)
    {
        return (byte)angleCrusher.Compress(angle);
    }

    public static float DecompressAngle(byte compressed)
    {
        return angleCrusher.Decompress(compressed);
    }
}
