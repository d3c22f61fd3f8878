// Stand-in for Steam (Steamworks C# API): lobbies as small text files "<id>.lobby" in the lobby folder.
// The owner keeps the file (written atomically, refreshed each second so the list can skip lobbies whose
// owner is gone); other members re-read it every 0.25 s and raise events for what changed. Joining and
// leaving go through the owner as datagrams: [3 join | 4 reply | 5 leave][lobby id, 8 bytes][ok flag].
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public static class SteamMatchmaking
    {
        const byte JoinRequest = 3, JoinReply = 4, LeaveNotice = 5;
        const ulong LobbyBase = 0x0186000000000000UL;

        class Join
        {
            public SteamId Lobby, Owner;
            public TaskCompletionSource<Lobby?> Task;
            public double First, Last;
        }

        static readonly Dictionary<ulong, LobbyState> joined = new Dictionary<ulong, LobbyState>();
        static readonly List<Join> joins = new List<Join>();
        static ushort counter;
        static double lastRefresh, lastPoll;

        public static event Action<Result, Lobby> OnLobbyCreated;
        public static event Action<Lobby> OnLobbyEntered;
        public static event Action<Lobby, Friend> OnLobbyMemberJoined;
        public static event Action<Lobby, Friend> OnLobbyMemberLeave;
        public static event Action<Lobby, Friend, string> OnChatMessage { add { } remove { } } // nothing sends chat
        public static event Action<Lobby> OnLobbyDataChanged;

        public static LobbyQuery LobbyList => new LobbyQuery();

        // A private, joinable lobby owned by this process; the task completes and OnLobbyCreated then
        // OnLobbyEntered are raised on the next RunCallbacks. A lobby whose file can't be written in the
        // lobby folder isn't created: OnLobbyCreated reports Fail and the task gives null.
        public static Task<Lobby?> CreateLobbyAsync(int maxMembers)
        {
            if (!SteamClient.IsValid) { return Task.FromResult<Lobby?>(null); }
            TaskCompletionSource<Lobby?> task = new TaskCompletionSource<Lobby?>();
            ulong id;
            do
            {
                id = LobbyBase | (SteamClient.Me.Value & 0xFFFF) << 16 | ++counter;
            }
            while (File.Exists(LobbyState.PathOf(id)));
            LobbyState state = new LobbyState { Id = id, AppId = SteamClient.AppId, Owner = SteamClient.Me, Max = maxMembers };
            state.Members.Add(SteamClient.Me);
            if (!state.Save())
            {
                SteamClient.Post(() =>
                {
                    OnLobbyCreated?.Invoke(Result.Fail, new Lobby());
                    task.SetResult(null);
                });
                return task.Task;
            }
            joined[id] = state;
            Lobby lobby = new Lobby { Id = id };
            SteamClient.Post(() =>
            {
                OnLobbyCreated?.Invoke(Result.OK, lobby);
                OnLobbyEntered?.Invoke(lobby);
                task.SetResult(lobby);
            });
            return task.Task;
        }

        // Asks the owner (retrying each 0.5 s) to add this process; on success OnLobbyEntered is raised and the
        // task completes in RunCallbacks. A missing or stale lobby, one you own, a refusal or no reply gives null.
        public static Task<Lobby?> JoinLobbyAsync(SteamId lobbyId)
        {
            LobbyState state = SteamClient.IsValid ? LobbyState.Load(lobbyId) : null;
            if (state == null || state.Stale || state.Owner == SteamClient.Me) { return Task.FromResult<Lobby?>(null); }
            Join join = new Join { Lobby = lobbyId, Owner = state.Owner, Task = new TaskCompletionSource<Lobby?>(), First = SteamClient.Now, Last = SteamClient.Now };
            joins.Add(join);
            Send(join.Owner, JoinRequest, lobbyId, 0);
            return join.Task.Task;
        }

        internal static Lobby[] List()
        {
            if (!SteamClient.IsValid) { return new Lobby[0]; }
            return Directory.GetFiles(SteamClient.LobbyFolder, "*.lobby")
                .Select(path => ulong.TryParse(Path.GetFileNameWithoutExtension(path), out ulong id) ? LobbyState.Load(id) : null)
                .Where(s => s != null && s.AppId == SteamClient.AppId && s.Type == "public" && s.Joinable && !s.Stale)
                .Select(s => new Lobby { Id = s.Id }).ToArray();
        }

        internal static LobbyState Read(SteamId id) => joined.TryGetValue(id, out LobbyState s) ? s : SteamClient.IsValid ? LobbyState.Load(id) : null;

        internal static LobbyState Owned(SteamId id) => joined.TryGetValue(id, out LobbyState s) && s.Owner == SteamClient.Me ? s : null;

        // Retries or gives up pending joins, refreshes owned lobby files and polls the others.
        internal static void Update()
        {
            double now = SteamClient.Now;
            foreach (Join join in joins.Where(j => now - j.Last >= 0.5).ToList())
            {
                join.Last = now;
                join.Owner = LobbyState.Load(join.Lobby)?.Owner ?? join.Owner;
                if (now - join.First <= SteamClient.Timeout)
                {
                    Send(join.Owner, JoinRequest, join.Lobby, 0);
                    continue;
                }
                joins.Remove(join);
                join.Task.SetResult(null);
            }
            bool refresh = now - lastRefresh >= 1, poll = now - lastPoll >= 0.25;
            lastRefresh = refresh ? now : lastRefresh;
            lastPoll = poll ? now : lastPoll;
            foreach (LobbyState old in joined.Values.ToList())
            {
                LobbyState state = poll && old.Owner != SteamClient.Me ? Poll(old) : old;
                if (state.Owner == SteamClient.Me && (refresh || state != old))
                {
                    state.Save();
                }
            }
        }

        static LobbyState Poll(LobbyState old)
        {
            LobbyState state = LobbyState.Load(old.Id);
            if (state == null) { return old; }
            joined[old.Id] = state;
            Lobby lobby = new Lobby { Id = old.Id };
            foreach (SteamId member in state.Members.Except(old.Members))
            {
                SteamClient.Post(() => OnLobbyMemberJoined?.Invoke(lobby, new Friend { Id = member }));
            }
            foreach (SteamId member in old.Members.Except(state.Members))
            {
                SteamClient.Post(() => OnLobbyMemberLeave?.Invoke(lobby, new Friend { Id = member }));
            }
            if (state.Format(false) != old.Format(false))
            {
                SteamClient.Post(() => OnLobbyDataChanged?.Invoke(lobby));
            }
            return state;
        }

        // An owner leaving hands the lobby to the first remaining member, or deletes it if none remain.
        internal static void Leave(SteamId id)
        {
            if (!joined.TryGetValue(id, out LobbyState state)) { return; }
            joined.Remove(id);
            if (state.Owner != SteamClient.Me)
            {
                Send((LobbyState.Load(id) ?? state).Owner, LeaveNotice, id, 0);
                return;
            }
            state.Members.Remove(SteamClient.Me);
            if (state.Members.Count == 0)
            {
                File.Delete(LobbyState.PathOf(id));
                return;
            }
            state.Owner = state.Members[0];
            state.Save();
        }

        internal static void LeaveAll()
        {
            joined.Keys.ToList().ForEach(id => Leave(id));
            joins.ForEach(join => join.Task.SetResult(null));
            joins.Clear();
        }

        internal static void OnControl(SteamId from, byte[] data, int length)
        {
            if (length < 10) { return; }
            ulong id = BitConverter.ToUInt64(data, 1);
            Lobby lobby = new Lobby { Id = id };
            Friend friend = new Friend { Id = from };
            LobbyState state = Owned(id);
            if (data[0] == JoinRequest && (state != null || !joined.ContainsKey(id)))
            {
                // A member that is not the owner ignores the request: ownership is on its way, the joiner retries.
                bool member = state != null && state.Members.Contains(from);
                bool ok = member || state != null && state.Joinable && state.Members.Count < state.Max;
                if (ok && !member)
                {
                    state.Members.Add(from);
                    state.Save();
                    SteamClient.Post(() => OnLobbyMemberJoined?.Invoke(lobby, friend));
                }
                Send(from, JoinReply, id, ok ? (byte)1 : (byte)0);
            }
            else if (data[0] == JoinReply && joins.Find(j => j.Lobby == id) is Join join)
            {
                joins.Remove(join);
                LobbyState entered = data[9] == 1 ? LobbyState.Load(id) : null;
                if (entered != null)
                {
                    joined[id] = entered;
                    SteamClient.Post(() => OnLobbyEntered?.Invoke(lobby));
                }
                SteamClient.Post(() => join.Task.SetResult(entered != null ? lobby : (Lobby?)null));
            }
            else if (data[0] == LeaveNotice && state != null && state.Members.Remove(from))
            {
                state.Save();
                SteamClient.Post(() => OnLobbyMemberLeave?.Invoke(lobby, friend));
            }
        }

        static void Send(SteamId to, byte kind, ulong lobby, byte flag)
        {
            byte[] datagram = new byte[10];
            datagram[0] = kind;
            BitConverter.GetBytes(lobby).CopyTo(datagram, 1);
            datagram[9] = flag;
            SteamNetworking.Transmit(to, datagram);
        }
    }
}
