// Replacement for the emotitron.Compression engine asset: the option enums NetworkCrusher passes to the crushers.
namespace emotitron.Compression
{
    /// <summary>Named bit counts; the value is the number of bits.</summary>
    public enum BitPresets
    {
        Plane8 = 8,
        Scale16 = 16
    }

    /// <summary>Axis the crusher is meant for; informational only.</summary>
    public enum Axis
    {
        Generic
    }

    /// <summary>Transform part the crusher is meant for; informational only.</summary>
    public enum TRSType
    {
        Generic
    }

    /// <summary>Total bits a quaternion is packed into; the value is the number of bits.</summary>
    public enum CompressLevel
    {
        uint16Low = 16,
        uint32Med = 32,
        uint64Hi = 64
    }
}
