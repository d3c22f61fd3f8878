using System.Runtime.InteropServices;

namespace PS4Signaling
{
    /// <summary>IPv4 address, network byte order.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SceNetInAddr
    {
        public uint s_addr;
    }

    /// <summary>Generic socket address: 16 bytes.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SceNetSockaddr
    {
        public byte sa_len;
        public byte sa_family;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 14)]
        public byte[] sa_data;
    }

    /// <summary>IPv4 socket address, same 16-byte size as SceNetSockaddr.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SceNetSockaddrIn
    {
        public byte sin_len;
        public byte sin_family;
        /// <summary>Network byte order (SceNetLibrary.SceNetHtons).</summary>
        public ushort sin_port;
        public SceNetInAddr sin_addr;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] sin_zero;
    }

    /// <summary>Peer identified by account id and platform: 16 bytes (4 of tail padding).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SceNpPeerAddressA
    {
        public ulong accountId;
        public int platform;
    }

    /// <summary>
    /// Local network information: 24 bytes. size is the native size_t of the 64-bit console, so it
    /// is a ulong here on every host.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SceNpSignalingNetInfo
    {
        public ulong size;
        public SceNetInAddr localAddr;
        public SceNetInAddr mappedAddr;
        public int natStatus;
    }
}
