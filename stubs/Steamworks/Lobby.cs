// Stand-in for Steam (Steamworks C# API): the lobby, friend and lobby-list types, and a lobby's file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Steamworks.Data
{
    // A lobby id; the properties read the current state (this process's copy if it is a member, else the file).
    public struct Lobby
    {
        public SteamId Id { get; internal set; }
        public Friend Owner => new Friend { Id = SteamMatchmaking.Read(Id)?.Owner ?? default };
        public IEnumerable<Friend> Members => SteamMatchmaking.Read(Id)?.Members.Select(m => new Friend { Id = m }).ToArray() ?? new Friend[0];
        public int MemberCount => SteamMatchmaking.Read(Id)?.Members.Count ?? 0;
        public int MaxMembers => SteamMatchmaking.Read(Id)?.Max ?? 0;

        public string GetData(string key)
        {
            LobbyState state = SteamMatchmaking.Read(Id);
            return state != null && state.Data.TryGetValue(key, out string value) ? value : null;
        }

        // Only the owner may change the lobby; others get false.
        public bool SetData(string key, string value) => Change(s => s.Data[key] = value ?? "");
        public bool SetPublic() => Change(s => s.Type = "public");
        public bool SetPrivate() => Change(s => s.Type = "private");
        public bool SetFriendsOnly() => Change(s => s.Type = "friends");
        public bool SetJoinable(bool b) => Change(s => s.Joinable = b);
        public void Leave() => SteamMatchmaking.Leave(Id);

        bool Change(Action<LobbyState> change)
        {
            LobbyState state = SteamMatchmaking.Owned(Id);
            if (state == null) { return false; }
            change(state);
            state.Save();
            return true;
        }
    }

    public struct Friend
    {
        public SteamId Id;

        public bool IsMe => SteamClient.IsValid && Id == SteamClient.Me;
    }

    // Lists the public, joinable, fresh lobbies of this app; the task is already complete when returned.
    public struct LobbyQuery
    {
        public LobbyQuery FilterDistanceWorldwide() => this;
        public Task<Lobby[]> RequestAsync() => Task.FromResult(SteamMatchmaking.List());
    }
}

namespace Steamworks
{
    // A lobby as kept in its file: app, owner, max members, type, joinable, members, refresh time, data.
    internal class LobbyState
    {
        public ulong Id;
        public uint AppId;
        public SteamId Owner;
        public int Max;
        public string Type = "private";
        public bool Joinable = true;
        public long Updated;
        public readonly List<SteamId> Members = new List<SteamId>();
        public readonly Dictionary<string, string> Data = new Dictionary<string, string>();

        // Stale: the owner has not refreshed the file for 5 seconds.
        public bool Stale => DateTime.UtcNow.Ticks - Updated > TimeSpan.TicksPerSecond * 5;

        public static string PathOf(ulong id) => Path.Combine(SteamClient.LobbyFolder, id + ".lobby");

        // Without members and refresh time when full is false, to compare what OnLobbyDataChanged reports.
        public string Format(bool full) => $"app={AppId}\nowner={Owner}\nmax={Max}\ntype={Type}\njoinable={Joinable}\n"
            + (full ? $"members={string.Join(",", Members)}\nupdated={Updated}\n" : "")
            + string.Concat(Data.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => $"data.{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value)}\n"));

        // Writes a temp file and renames it over the lobby file; a failed write gives false and is retried on the
        // next refresh.
        public bool Save()
        {
            Updated = DateTime.UtcNow.Ticks;
            string path = PathOf(Id), temp = path + "." + SteamClient.Me + ".tmp";
            try
            {
                File.WriteAllText(temp, Format(true));
                if (File.Exists(path)) { File.Replace(temp, path, null); }
                else { File.Move(temp, path); }
                return true;
            }
            catch (IOException) { return false; }
        }

        public static LobbyState Load(ulong id)
        {
            LobbyState state = new LobbyState { Id = id };
            try
            {
                foreach (string[] line in File.ReadAllLines(PathOf(id)).Select(l => l.Split(new[] { '=' }, 2)).Where(l => l.Length == 2))
                {
                    string value = line[1];
                    switch (line[0])
                    {
                        case "app": state.AppId = uint.Parse(value); break;
                        case "owner": state.Owner = ulong.Parse(value); break;
                        case "max": state.Max = int.Parse(value); break;
                        case "type": state.Type = value; break;
                        case "joinable": state.Joinable = bool.Parse(value); break;
                        case "updated": state.Updated = long.Parse(value); break;
                        case "members": state.Members.AddRange(value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(m => (SteamId)ulong.Parse(m))); break;
                        case string key when key.StartsWith("data.", StringComparison.Ordinal):
                            state.Data[Uri.UnescapeDataString(key.Substring(5))] = Uri.UnescapeDataString(value);
                            break;
                    }
                }
                return state;
            }
            catch (Exception e) when (e is IOException || e is FormatException || e is OverflowException)
            {
                return null;
            }
        }
    }
}
