// Stand-in for Steam (Steamworks C# API): P2P packets as UDP datagrams between the processes' sockets.
// Data datagram: [1][reliable][epoch][datagram id][reliable seq][lowest unacked reliable seq][payload]
// (uints, 18 header bytes). The receiving stand-in acks every data datagram with [2][epoch][datagram id],
// accepted session or not. Reliable ones are resent until acked and delivered once, in order, per peer;
// unreliable ones are sent once. A session fails when a datagram is unacked for the timeout and the peer
// has acked nothing for that long either (a lost unreliable one is forgotten while the peer acks others).
// The epoch is a random id of the sender's session, so a receiver resets its sequence state, and drops
// what it held of the old session, when that session restarts. Other kinds of datagram (lobby control)
// go to SteamMatchmaking.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Steamworks
{
    public static class SteamNetworking
    {
        const byte Data = 1, Ack = 2;
        const int Header = 18;
        const double ResendAfter = 0.25, RequestAgainAfter = 1;

        class Pending
        {
            public byte[] Datagram;
            public uint Seq;
            public double First, Last;
        }

        class Outgoing
        {
            public uint Epoch, NextId, NextSeq;
            public double LastAck = SteamClient.Now;
            public readonly Dictionary<uint, Pending> Unacked = new Dictionary<uint, Pending>();
        }

        class Incoming
        {
            public uint Epoch, NextSeq;
            public bool Accepted;
            public double Requested = double.MinValue;
            public readonly Dictionary<uint, byte[]> Early = new Dictionary<uint, byte[]>();
            public readonly List<byte[]> Held = new List<byte[]>();
        }

        static Socket socket;
        static readonly byte[] received = new byte[65536];
        static readonly Random random = new Random();
        static readonly Dictionary<ulong, Outgoing> outgoing = new Dictionary<ulong, Outgoing>();
        static readonly Dictionary<ulong, Incoming> incoming = new Dictionary<ulong, Incoming>();
        static Queue<KeyValuePair<SteamId, byte[]>> inbox = new Queue<KeyValuePair<SteamId, byte[]>>();

        public static event Action<SteamId> OnP2PSessionRequest;
        public static event Action<SteamId, P2PSessionError> OnP2PConnectionFailed;

        // nChannel is ignored: all packets share one queue. Sending to a user accepts their session.
        public static bool SendP2PPacket(SteamId steamid, byte[] data, int length, int nChannel, P2PSend sendType)
        {
            if (socket == null || !steamid.IsValid || data == null || length < 0 || length > data.Length || length > 65000) { return false; }
            AcceptP2PSessionWithUser(steamid);
            if (!outgoing.TryGetValue(steamid.Value, out Outgoing session))
            {
                outgoing[steamid.Value] = session = new Outgoing { Epoch = (uint)random.Next(1, int.MaxValue) };
            }
            bool reliable = sendType >= P2PSend.Reliable;
            uint seq = reliable ? session.NextSeq++ : session.NextSeq, id = session.NextId++;
            uint lowest = session.Unacked.Values.Where(p => p.Datagram != null).Select(p => p.Seq).DefaultIfEmpty(seq).Min();
            byte[] datagram = new byte[Header + length];
            datagram[0] = Data;
            datagram[1] = reliable ? (byte)1 : (byte)0;
            Put(datagram, 2, session.Epoch, id, seq, lowest);
            Buffer.BlockCopy(data, 0, datagram, Header, length);
            // Unreliable datagrams are kept (without data) only to notice a peer that acks nothing.
            session.Unacked[id] = new Pending { Datagram = reliable ? datagram : null, Seq = seq, First = SteamClient.Now, Last = SteamClient.Now };
            Transmit(steamid, datagram);
            return true;
        }

        public static bool IsP2PPacketAvailable()
        {
            Pump();
            return inbox.Count > 0;
        }

        // A packet longer than the buffer is dropped and false returned.
        public static bool ReadP2PPacket(byte[] buffer, ref uint size, ref SteamId steamid)
        {
            Pump();
            if (inbox.Count == 0) { return false; }
            KeyValuePair<SteamId, byte[]> packet = inbox.Dequeue();
            if (packet.Value.Length > buffer.Length) { return false; }
            Buffer.BlockCopy(packet.Value, 0, buffer, 0, packet.Value.Length);
            size = (uint)packet.Value.Length;
            steamid = packet.Key;
            return true;
        }

        public static bool AcceptP2PSessionWithUser(SteamId user)
        {
            if (socket == null || !user.IsValid) { return false; }
            Incoming session = IncomingFrom(user);
            session.Accepted = true;
            session.Held.ForEach(data => inbox.Enqueue(new KeyValuePair<SteamId, byte[]>(user, data)));
            session.Held.Clear();
            return true;
        }

        // Drops both directions of the session, with its held, unread and unacknowledged packets.
        public static bool CloseP2PSessionWithUser(SteamId user)
        {
            bool had = outgoing.Remove(user.Value) | incoming.Remove(user.Value);
            inbox = new Queue<KeyValuePair<SteamId, byte[]>>(inbox.Where(p => p.Key != user));
            return had;
        }

        internal static SteamId Open()
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { Blocking = false, ReceiveBufferSize = 1 << 20 };
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return SteamClient.IdOf((IPEndPoint)socket.LocalEndPoint);
        }

        internal static void Close()
        {
            socket.Close();
            socket = null;
            outgoing.Clear();
            incoming.Clear();
            inbox.Clear();
        }

        // Pumps the socket, resends unacknowledged reliable packets and fails sessions that timed out.
        internal static void Update()
        {
            Pump();
            double now = SteamClient.Now;
            List<ulong> failed = new List<ulong>();
            foreach (KeyValuePair<ulong, Outgoing> session in outgoing)
            {
                foreach (KeyValuePair<uint, Pending> pending in session.Value.Unacked.ToList())
                {
                    Pending p = pending.Value;
                    bool old = now - p.First > SteamClient.Timeout;
                    if (old && now - session.Value.LastAck > SteamClient.Timeout)
                    {
                        failed.Add(session.Key);
                        break;
                    }
                    if (old && p.Datagram == null)
                    {
                        session.Value.Unacked.Remove(pending.Key);
                    }
                    else if (p.Datagram != null && now - p.Last >= ResendAfter)
                    {
                        p.Last = now;
                        Transmit(session.Key, p.Datagram);
                    }
                }
            }
            foreach (ulong peer in failed)
            {
                CloseP2PSessionWithUser(peer);
                SteamClient.Post(() => OnP2PConnectionFailed?.Invoke(peer, P2PSessionError.Timeout));
            }
        }

        internal static void Transmit(SteamId to, byte[] datagram)
        {
            // A failed send counts as lost: reliable packets are resent, and the timeout catches a vanished peer.
            try { socket?.SendTo(datagram, SteamClient.EndPointOf(to)); }
            catch (SocketException) { }
        }

        static void Pump()
        {
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            while (socket != null && socket.Available > 0)
            {
                int length;
                try { length = socket.ReceiveFrom(received, ref from); }
                catch (SocketException) { continue; }
                SteamId sender = SteamClient.IdOf((IPEndPoint)from);
                if (length >= Header && received[0] == Data)
                {
                    OnData(sender, length);
                }
                else if (length >= 9 && received[0] == Ack)
                {
                    if (outgoing.TryGetValue(sender.Value, out Outgoing session) && session.Epoch == Get(1))
                    {
                        session.Unacked.Remove(Get(5));
                        session.LastAck = SteamClient.Now;
                    }
                }
                else
                {
                    SteamMatchmaking.OnControl(sender, received, length);
                }
            }
        }

        static void OnData(SteamId from, int length)
        {
            uint epoch = Get(2), seq = Get(10);
            byte[] ack = new byte[9];
            ack[0] = Ack;
            Put(ack, 1, epoch, Get(6));
            Transmit(from, ack);
            Incoming session = IncomingFrom(from);
            if (session.Epoch != epoch)
            {
                session.Epoch = epoch;
                session.NextSeq = Get(14);
                session.Early.Clear();
                session.Held.Clear();
            }
            byte[] payload = new byte[length - Header];
            Buffer.BlockCopy(received, Header, payload, 0, payload.Length);
            if (received[1] == 0)
            {
                Deliver(from, session, payload);
                return;
            }
            if (seq < session.NextSeq) { return; }
            session.Early[seq] = payload;
            while (session.Early.TryGetValue(session.NextSeq, out payload))
            {
                session.Early.Remove(session.NextSeq++);
                Deliver(from, session, payload);
            }
        }

        // Packets of a session not accepted yet are held; they ask for the session, again each
        // RequestAgainAfter seconds while packets keep coming and the request is ignored.
        static void Deliver(SteamId from, Incoming session, byte[] payload)
        {
            if (session.Accepted)
            {
                inbox.Enqueue(new KeyValuePair<SteamId, byte[]>(from, payload));
                return;
            }
            session.Held.Add(payload);
            if (SteamClient.Now - session.Requested >= RequestAgainAfter)
            {
                session.Requested = SteamClient.Now;
                SteamClient.Post(() => OnP2PSessionRequest?.Invoke(from));
            }
        }

        static Incoming IncomingFrom(SteamId user)
        {
            if (!incoming.TryGetValue(user.Value, out Incoming session))
            {
                incoming[user.Value] = session = new Incoming();
            }
            return session;
        }

        static void Put(byte[] buffer, int at, params uint[] values)
        {
            for (int i = 0; i < values.Length; i++)
            {
                BitConverter.GetBytes(values[i]).CopyTo(buffer, at + 4 * i);
            }
        }

        static uint Get(int at) => BitConverter.ToUInt32(received, at);
    }
}
