/*
 * Drives the console networking wrappers in-process: two loopback UDP sockets exchange a datagram,
 * empty and failed calls return negative results without touching buffers, and a signaling context
 * runs from initialization through one connection's ESTABLISHED and DEAD events to termination.
 * Addresses are built both as the sockaddr_in struct and as a generic sockaddr with the same byte
 * layout.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using PS4Signaling;
using Xunit;
using N = PS4Signaling.SceNetLibrary;
using S = PS4Signaling.SceNPSignaling;

namespace HawkNetworking.Tests
{
    public class ConsoleTests
    {
        /// <summary>
        /// The loopback bytes in network order, reinterpreted as a uint the way s_addr stores them.
        /// </summary>
        static readonly uint Loopback = BitConverter.ToUInt32(IPAddress.Loopback.GetAddressBytes(), 0);

        /// <summary>
        /// Binding to port 0 lets the OS pick a free port; the socket is closed on return, leaving
        /// that number for the test to bind.
        /// </summary>
        static ushort FreePort()
        {
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                return (ushort)((IPEndPoint)udp.Client.LocalEndPoint).Port;
            }
        }

        static SceNetSockaddrIn AddrIn(ushort port) => new SceNetSockaddrIn { sin_len = 16, sin_family = N.SCE_NET_AF_INET, sin_port = N.SceNetHtons(port), sin_addr = new SceNetInAddr { s_addr = Loopback }, sin_zero = new byte[8] };

        /// <summary>
        /// Same layout as sockaddr_in: port in bytes 0-1 in network order, address in bytes 2-5,
        /// the last eight bytes zero.
        /// </summary>
        static SceNetSockaddr Addr(ushort port)
        {
            var data = new byte[14];
            BitConverter.GetBytes(N.SceNetHtons(port)).CopyTo(data, 0);
            BitConverter.GetBytes(Loopback).CopyTo(data, 2);
            return new SceNetSockaddr { sa_len = 16, sa_family = N.SCE_NET_AF_INET, sa_data = data };
        }

        static int Udp() => N.SceNetSocket("test", N.SCE_NET_AF_INET, N.SCE_NET_SOCK_DGRAM, 0);

        [Fact]
        public async Task DatagramSentToOneSocketArrivesAtTheOther()
        {
            int a = Udp(), b = Udp();
            ushort port = FreePort();
            // Bind accepts either address form, one per socket.
            Assert.Equal((0, 0), (N.SceNetBind(a, Addr(FreePort()), 16), N.SceNetBind(b, AddrIn(port), 16)));
            Assert.Equal(3, N.SceNetSendto(a, new byte[] { 1, 0, 255 }, 3, 0, Addr(port), 16));
            var got = new byte[3];
            // Receiving blocks, so it runs on another task and the 5-second delay below caps the
            // wait.
            var receive = Task.Run(() => N.SceNetRecvfrom(b, got, 3, 0, Addr(0), 16));
            Assert.Same(receive, await Task.WhenAny(receive, Task.Delay(5000)));
            // A successful receive is expected to return 0, not the byte count that send returned.
            Assert.Equal(0, await receive);
            Assert.Equal(new byte[] { 1, 0, 255 }, got);
            Assert.Equal((0, 0), (N.SceNetSocketClose(a), N.SceNetSocketClose(b)));
        }

        [Fact]
        public void WrappersReportEmptyBuffersAndFailedCalls()
        {
            int a = Udp(), b = Udp();
            ushort port = FreePort();
            // Zero-length sends, with or without a destination, return -1.
            Assert.Equal((-1, -1), (N.SceNetSend(a, new byte[0], 0, 0), N.SceNetSendto(a, new byte[0], 0, 0, Addr(port), 16)));
            var got = new byte[] { 9, 9 };
            Assert.True(N.SceNetRecvfrom(-1, got, 2, 0, Addr(0), 16) < 0);
            // The failed receive on socket -1 must leave the buffer as it was.
            Assert.Equal(new byte[] { 9, 9 }, got);
            Assert.Equal(0, N.SceNetBind(a, AddrIn(port), 16));
            // A second bind to a port already taken fails in either address form.
            Assert.True(N.SceNetBind(b, AddrIn(port), 16) < 0);
            Assert.True(N.SceNetBind(b, Addr(port), 16) < 0);
            Assert.Equal((0, 0), (N.SceNetSocketClose(a), N.SceNetSocketClose(b)));
        }

        [Fact]
        public void SignalingConnectionLivesAndDies()
        {
            var events = new List<(uint, uint, int)>();
            S.SceNpSignalingHandler handler = (ctx, subject, ev, error, arg) => events.Add((ctx, subject, ev));
            Assert.Equal(0, S.SceNpSignalingInitialize(0, 0, 0, 0));
            try
            {
                Assert.Equal(0, S.SceNpSignalingCreateContextA(1, handler, out uint ctx));
                Assert.Equal(0, S.SceNpSignalingActivateConnectionA(ctx, new SceNpPeerAddressA { accountId = 42, platform = 1 }, out uint conn));
                // Activation raises ESTABLISHED before it returns, as the only event so far.
                Assert.Equal((ctx, conn, S.SCE_NP_SIGNALING_EVENT_ESTABLISHED), Assert.Single(events));
                Assert.Equal(0, S.SceNpSignalingGetConnectionStatus(ctx, conn, out _, out SceNetInAddr peer, out ushort peerPort));
                Assert.Equal((Loopback, N.SceNetHtons(N.SCE_NP_PORT)), (peer.s_addr, peerPort));
                Assert.Equal(0, S.SceNpSignalingGetLocalNetInfo(ctx, out SceNpSignalingNetInfo info));
                Assert.Equal((24ul, Loopback, Loopback), (info.size, info.localAddr.s_addr, info.mappedAddr.s_addr));
                Assert.Equal(0, S.SceNpSignalingTerminateConnection(ctx, conn));
                // Terminating the connection raises DEAD as the second event.
                Assert.Equal((ctx, conn, S.SCE_NP_SIGNALING_EVENT_DEAD), events[1]);
                Assert.Equal(0, S.SceNpSignalingDeleteContext(ctx));
            }
            finally
            {
                S.SceNpSignalingTerminate();
                // Keeps the handler delegate reachable until termination has run, so the garbage
                // collector cannot reclaim it while the library may still call it.
                GC.KeepAlive(handler);
            }
        }
    }
}
