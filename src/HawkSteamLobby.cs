/*
 * Wraps a Steam lobby as a HawkLobby. Join passes through the veto and override hooks before
 * asking the Steam network manager to join. The queries read the lobby's member counts and
 * metadata.
 */
using Steamworks.Data;

public class HawkSteamLobby : HawkLobby
{
    //Reference to the steam lobby.
    public Lobby lobby;

    public HawkSteamLobby(Lobby lobby)
    {
        this.lobby = lobby;
    }

    public override void Join()
    {
        if(!IsAllowedToJoin()) { return; }
        if(!HandleOverrideJoin(new object[] { lobby }))
        {
            var network = SteamP2PNetworkManager.SteamInstance;
            // When the default manager is not the Steam one, SteamInstance is null and the join is
            // skipped.
            if (network)
            {
                network.JoinLobby(lobby);
            }
        }
    }
    public override string GetPlayerCount()
    {
        return lobby.MemberCount.ToString() ?? "";
    }
    public override string GetMaxPlayerCount()
    {
        return lobby.MaxMembers.ToString() ?? "";
    }
    public override string GetData(string key)
    {
        // A null value is shown as "Unknown".
        return lobby.GetData(key) ?? "Unknown";
    }
}
