using System;
using System.Runtime.InteropServices;

namespace PS4Signaling
{
    public static class SceNPSignaling
    {
        #region Constants
        /// <summary>
        /// Event ids reported through SceNpSignalingHandler's eventid argument.
        /// </summary>
        public const int SCE_NP_SIGNALING_EVENT_DEAD = 0;              /* The connection was terminated. */
        public const int SCE_NP_SIGNALING_EVENT_ESTABLISHED = 1;       /* The connection has been established. */
        public const int SCE_NP_SIGNALING_EVENT_NETINFO_ERROR = 2;         /* The acquisition of the NAT type of the other party has failed. */
        public const int SCE_NP_SIGNALING_EVENT_NETINFO_RESULT = 3;        /* The NAT type of the other party has been acquired. */
        public const int SCE_NP_SIGNALING_EVENT_PEER_ACTIVATED = 10;            /* The other party has called SceNpSignalingActivateConnectionA(). */
        public const int SCE_NP_SIGNALING_EVENT_PEER_DEACTIVATED = 11;      /* The other party has called SceNpSignalingTerminateConnection(). */
        public const int SCE_NP_SIGNALING_EVENT_MUTUAL_ACTIVATED = 12;  /* The connection has been established (automatically activated). */
        #endregion

        #region DLL Imports
        [DllImport("NativePluginPS4", EntryPoint = "SceSysmoduleLoadModule")]
        public static extern int SceSysmoduleLoadModule(short id);

        [DllImport("NativePluginPS4", EntryPoint = "SceSysmoduleUnloadModule")]
        public static extern int SceSysmoduleUnloadModule(short id);

        [DllImport("NativePluginPS4", EntryPoint = "SceNpSignalingInitialize")]
        public static extern int SceNpSignalingInitialize(int poolSize, int threadPriority, int cpuAffinityMask, int threadStackSize);

        [DllImport("NativePluginPS4", EntryPoint = "SceNpSignalingTerminate")]
        public static extern void SceNpSignalingTerminate();

        [DllImport("NativePluginPS4", EntryPoint = "SceNpSignalingCreateContextA")]
        public static extern int SceNpSignalingCreateContextA(int userid, [MarshalAs(UnmanagedType.FunctionPtr)] SceNpSignalingHandler handler, out uint ctxId);

        //Be sure to use the wrapper directly below this. This will require you to pass an IntPtr DIRECTLY to native code contiguous in memory, rather than both the managed and unmanaged types within this file.
        [DllImport("NativePluginPS4", EntryPoint = "SceNpSignalingActivateConnectionA")]
        private static extern int SceNpSignalingActivateConnectionA(uint ctxId, IntPtr pPeerAddrA, out uint connId);

        [DllImport("NativePluginPS4", EntryPoint = "SceNpSignalingGetConnectionStatus")]
        public static extern int SceNpSignalingGetConnectionStatus(uint ctxId, uint connId, out int connStatus, out SceNetInAddr peerAddr, out ushort peerPort);

        [DllImport("NativePluginPS4", EntryPoint = "SceNpSignalingGetLocalNetInfo")]
        public static extern int SceNpSignalingGetLocalNetInfo(uint ctxId, out SceNpSignalingNetInfo info);

        [DllImport("NativePluginPS4", EntryPoint = "SceNpSignalingTerminateConnection")]
        public static extern int SceNpSignalingTerminateConnection(uint ctxId, uint connId);

        [DllImport("NativePluginPS4", EntryPoint = "SceNpSignalingDeleteContext")]
        public static extern int SceNpSignalingDeleteContext(uint ctxId);

        /*
         * The following are wrapper classes for their associated native dll functions above, and are recommended for use rather than their above twins.
         * These wrappers handle marshalling structs passed as parameters from c# code to unmanaged.
         *  
         */
        public static int SceNpSignalingActivateConnectionA(uint ctxId, SceNpPeerAddressA pPeerAddrA, out uint connId)
        {
            // connId is assigned before the allocation so the out parameter has a value even if
            // marshalling throws before the native call runs.
            connId = 0;
            // Stays -1 only if the native call never returns, which in practice means an exception
            // propagates instead of this value being returned.
            int rv = -1; //error

            // The struct is copied into unmanaged memory because the native entry point takes a
            // raw pointer to one contiguous peer address, not a managed object.
            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf<SceNpPeerAddressA>(pPeerAddrA));

            try
            {
                // fDeleteOld is false because the block is freshly allocated and holds no prior
                // structure whose owned memory would need releasing.
                Marshal.StructureToPtr(pPeerAddrA, ptr, false);

                rv = SceNpSignalingActivateConnectionA(ctxId, ptr, out connId);
            }
            finally
            {
                // The unmanaged copy is freed whether or not the native call succeeds, so native
                // code must not keep the pointer after it returns.
                Marshal.FreeHGlobal(ptr);
            }

            return rv;
        }
        #endregion
        #region structs
        /// <summary>
        /// Native code calls this delegate, so the instance passed to SceNpSignalingCreateContextA
        /// must be kept referenced from managed code for as long as the context exists, or the
        /// garbage collector may reclaim it.
        /// </summary>
        public delegate void SceNpSignalingHandler(uint ctxId, uint subjectId, int eventid, int errorCode, IntPtr arg);
        #endregion
    }
}
