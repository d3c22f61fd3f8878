/*
 * P/Invoke bindings to socket functions exported by the native plugin, with public wrappers that
 * copy managed structs and byte arrays into AllocHGlobal memory, call the private extern of the
 * same name and release that memory in finally blocks. Native return codes are passed back
 * unchanged, except that the send wrappers return -1 for an empty buffer without calling native
 * code. The receive wrappers copy len bytes into the caller's array only when the native call
 * returns 0.
 */
using System;
using System.Runtime.InteropServices;

namespace PS4Signaling
{
    public static class SceNetLibrary
    {
        #region Constants
        public const int SCE_NET_SOCK_STREAM = 1;
        public const int SCE_NET_SOCK_DGRAM = 2;
        public const int SCE_NET_SOCK_RAW = 3;
        public const int SCE_NET_SOCK_DGRAM_P2P = 6;
        public const int SCE_NET_SOCK_STREAM_P2P = 10;

        public const int SCE_NET_ADHOC_PORT = 3658;
        public const int SCE_NP_PORT = 3658;             /* NP frame port */
        public const int SCE_NET_AF_INET = 2;
        /// <summary>
        /// Policy numbers span 0 to 15, and -1 marks no policy.
        /// </summary>
        public const int SCE_NET_SOCK_POLICY_NUM_MIN = 0;
        public const int SCE_NET_SOCK_POLICY_NUM_MAX = 15;
        public const int SCE_NET_SOCK_POLICY_NA = (-1);

        public const int SCE_NET_SOCK_PRIORITY_NUM_MIN = 1;
        /// <summary>
        /// Of the full 1 to 31 priority range, user priorities are limited to 8 through 23.
        /// </summary>
        public const int SCE_NET_SOCK_PRIORITY_NUM_USER_MIN = 8;
        public const int SCE_NET_SOCK_PRIORITY_NUM_USER_MAX = 23;
        public const int SCE_NET_SOCK_PRIORITY_NUM_MAX = 31;
        #endregion
        #region DLL Imports

        [DllImport("NativePluginPS4", EntryPoint = "SceNetSocket", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SceNetSocket(string name, int family, int type, int protocol);

        [DllImport("NativePluginPS4", EntryPoint = "SceNetSocketClose")]
        public static extern int SceNetSocketClose(int socketid);

        /// <summary>
        /// Private because it takes a raw pointer; callers go through the struct overloads below.
        /// </summary>
        [DllImport("NativePluginPS4", EntryPoint = "SceNetBind")]
        private static extern int SceNetBind(int socketid, IntPtr addr, UInt32 addrlen);

        [DllImport("NativePluginPS4", EntryPoint = "SceNetSend")]
        private static extern int SceNetSend(int socketid, IntPtr buf, int len, int flags);

        [DllImport("NativePluginPS4", EntryPoint = "SceNetSendto")]
        private static extern int SceNetSendto(int socketid, IntPtr buf, int len, int flags, IntPtr addr, UInt32 addrlen);

        [DllImport("NativePluginPS4", EntryPoint = "SceNetRecv")]
        private static extern int SceNetRecv(int socketid, out IntPtr buf, int len, int flags);

        [DllImport("NativePluginPS4", EntryPoint = "SceNetRecvfrom")]
        private static extern int SceNetRecvfrom(int socketid, out IntPtr buf, int len, int flags, IntPtr addr, UInt32 paddrlen);

        /*
         ** Macros as exported functions
         */
        [DllImport("NativePluginPS4", EntryPoint = "SceNetHtons")]
        public static extern UInt16 SceNetHtons(UInt16 host16);


        /*
         * The following are wrapper classes for their associated native dll functions above, and are recommended for use rather than their above twins.
         * These wrappers handle marshalling structs passed as parameters from c# code to unmanaged.
         *  
         */
        public static int SceNetBind(int socketid, SceNetSockaddrIn addr, uint addrlen)
        {
            // Sizes the unmanaged block from the struct's marshalled layout. addrlen is passed
            // through separately, so the caller must keep it consistent with that size.
            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf<SceNetSockaddrIn>(addr));
            int ret = 0;
            try
            {
                // fDeleteOld is false because the block is freshly allocated and holds no earlier
                // structure to free.
                Marshal.StructureToPtr(addr, ptr, false);
                ret = SceNetBind(socketid, ptr, addrlen);
            }
            finally
            {
                // Runs even if the native call throws, so the block is never kept past this call.
                Marshal.FreeHGlobal(ptr);
            }
            return ret;
        }

        /// <summary>
        /// The same pattern as the SceNetSockaddrIn overload, returning straight from inside try;
        /// the finally still frees the block.
        /// </summary>
        public static int SceNetBind(int socketid, SceNetSockaddr addr, uint addrlen)
        {
            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf<SceNetSockaddr>(addr));

            try
            {
                Marshal.StructureToPtr(addr, ptr, false);
                return SceNetBind(socketid, ptr, addrlen);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// A null buf throws on buf.Length, and an empty one returns -1 without reaching native
        /// code.
        /// </summary>
        public static int SceNetSend(int socketid, byte[] buf, int len, int flags)
        {
            IntPtr bufPtr;
            int rv = 0;
            if (buf.Length > 0)
            {
                // Marshal.SizeOf of a byte is 1, so this allocates exactly buf.Length bytes.
                bufPtr = Marshal.AllocHGlobal(Marshal.SizeOf(buf[0]) * buf.Length); 
                try
                {
                    // Copies the whole array but sends only len bytes, so len must not exceed
                    // buf.Length.
                    Marshal.Copy(buf, 0, bufPtr, buf.Length);
                    rv = SceNetSend(socketid, bufPtr, len, flags);
                }
                finally
                {
                    Marshal.FreeHGlobal(bufPtr);
                }
            }
            else { return -1; }

            return rv;
        }

        public static int SceNetSendto(int socketid, byte[] buf, int len, int flags, SceNetSockaddr addr, uint addrlen)
        {
            IntPtr bufPtr, addrPtr;
            int rv;

            if (buf.Length > 0)
            {
                bufPtr = Marshal.AllocHGlobal(Marshal.SizeOf(buf[0]) * buf.Length);
                // Two separate blocks are allocated, payload and address, and both are freed in
                // the finally below.
                addrPtr = Marshal.AllocHGlobal(Marshal.SizeOf<SceNetSockaddr>(addr));

                Marshal.StructureToPtr(addr, addrPtr, false);

                try
                {
                    Marshal.Copy(buf, 0, bufPtr, buf.Length);
                    // len, not the allocated size, decides how many bytes are sent.
                    rv = SceNetSendto(socketid, bufPtr, len, flags, addrPtr, addrlen);
                }
                finally
                {
                    Marshal.FreeHGlobal(bufPtr);
                    Marshal.FreeHGlobal(addrPtr);
                }
            }
            else return -1;

            return rv;
        }

        public static int SceNetRecv(int socketid, byte[] outputBuffer, int len, int flags)
        {
            // The native side hands back its own buffer pointer instead of filling outputBuffer.
            int rv = SceNetRecv(socketid, out IntPtr buf, len, flags);

            if (rv == 0)
            {
                // Copies len bytes, so outputBuffer must hold at least len bytes or Marshal.Copy
                // throws. Any nonzero return code leaves outputBuffer untouched.
                Marshal.Copy(buf, outputBuffer, 0, len);
            }

            return rv;
        }

        public static int SceNetRecvfrom(int socketid, byte[] outputBuffer, int len, int flags, SceNetSockaddr addr, uint paddrlen)
        {
            // The address struct is copied into unmanaged memory before the call, and the block is
            // freed in the finally.
            IntPtr addrPtr = Marshal.AllocHGlobal(Marshal.SizeOf<SceNetSockaddr>(addr));
            int rv;

            try
            {
                Marshal.StructureToPtr(addr, addrPtr, false);
                rv = SceNetRecvfrom(socketid, out IntPtr buf, len, flags, addrPtr, paddrlen);
                // Copying happens only on a zero return, the same rule as in SceNetRecv.
                if (rv == 0)
                {
                    Marshal.Copy(buf, outputBuffer, 0, len);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(addrPtr);
            }

            return rv;
        }

        #endregion
    }
}
