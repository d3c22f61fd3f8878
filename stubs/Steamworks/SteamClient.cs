// Stand-in for Steam (Steamworks C# API): client start-up, user ids, shared enums and the callback pump.
// Processes on one machine meet through it. Init binds a UDP socket on 127.0.0.1 (any free port); the
// process's SteamId is UserBase OR'ed with that port, so a peer's endpoint is recoverable from its id.
// Lobbies are small text files in a shared folder, kept by their owner (see SteamMatchmaking.cs); P2P
// packets are datagrams between the sockets (see SteamNetworking.cs). No background thread: the socket
// is pumped in RunCallbacks and in the P2P read calls, and every event is raised from RunCallbacks.
// Settings (environment variables, read at SteamClient.Init):
//   STEAM_STANDIN_NAME         persona name (SteamClient.Name), default "Player"
//   STEAM_STANDIN_LOBBIES      folder of lobby files, default <Path.GetTempPath()>/steam-standin-lobbies
//   STEAM_STANDIN_P2P_TIMEOUT  seconds a sent packet may stay unacknowledged, with nothing else acked by the
//                              peer either, before its session fails (OnP2PConnectionFailed), default 10
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;

namespace Steamworks
{
    public enum Result { OK = 1, Fail = 2 }

    public enum P2PSend { Unreliable = 0, Reliable = 2 }

    public enum P2PSessionError { None = 0, Timeout = 4 }

    public struct SteamId : IEquatable<SteamId>
    {
        public ulong Value;

        public bool IsValid => Value != 0;

        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId id) => id.Value;
        public static bool operator ==(SteamId a, SteamId b) => a.Value == b.Value;
        public static bool operator !=(SteamId a, SteamId b) => a.Value != b.Value;
        public bool Equals(SteamId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is SteamId other && Value == other.Value;
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    }

    public static class SteamClient
    {
        internal const ulong UserBase = 0x0110000100000000UL;
        static readonly Queue<Action> events = new Queue<Action>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        internal static uint AppId;
        internal static SteamId Me;
        internal static string LobbyFolder;
        internal static double Timeout;

        public static bool IsValid { get; private set; }
        public static bool IsLoggedOn => IsValid;
        public static string Name { get; private set; }

        public static void Init(uint appid)
        {
            if (IsValid) { throw new InvalidOperationException("SteamClient is already initialised"); }
            AppId = appid;
            Name = Setting("STEAM_STANDIN_NAME", "Player");
            LobbyFolder = Setting("STEAM_STANDIN_LOBBIES", Path.Combine(Path.GetTempPath(), "steam-standin-lobbies"));
            Timeout = double.Parse(Setting("STEAM_STANDIN_P2P_TIMEOUT", "10"), CultureInfo.InvariantCulture);
            Directory.CreateDirectory(LobbyFolder);
            Me = SteamNetworking.Open();
            IsValid = true;
        }

        // Pumps the socket, resends and times out packets, keeps lobby files, then raises queued events.
        public static void RunCallbacks()
        {
            if (!IsValid) { return; }
            SteamNetworking.Update();
            SteamMatchmaking.Update();
            while (IsValid && events.Count > 0)
            {
                events.Dequeue()();
            }
        }

        // Leaves every lobby this process is in, then closes the socket.
        public static void Shutdown()
        {
            if (!IsValid) { return; }
            SteamMatchmaking.LeaveAll();
            SteamNetworking.Close();
            events.Clear();
            IsValid = false;
        }

        internal static double Now => clock.Elapsed.TotalSeconds;

        internal static void Post(Action raise) => events.Enqueue(raise);

        internal static SteamId IdOf(IPEndPoint endPoint) => UserBase | (uint)endPoint.Port;

        internal static IPEndPoint EndPointOf(SteamId id) => new IPEndPoint(IPAddress.Loopback, (int)(id.Value & 0xFFFF));

        static string Setting(string name, string fallback)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? fallback : value;
        }
    }

    public static class SteamFriends
    {
        public static void OpenGameInviteOverlay(SteamId lobbyId)
        {
            Console.WriteLine($"Steam stand-in: there is no overlay here; invite to lobby {lobbyId} not shown.");
        }
    }
}
