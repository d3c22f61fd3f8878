/*
 * Runs HawkNetworkManager's connection model over Steam lobbies and Steam P2P packets. Hosting
 * creates a lobby, and OnLobbyCreated registers the host as the local connection. Joining enters a
 * lobby, and OnLobbyEntered registers the lobby owner as the host connection. On the host, lobby
 * member join and leave events add or remove peer connections. Each Update drains waiting P2P
 * packets through one shared receive buffer into OnMessageRecieved, and DoSend addresses packets
 * by the receiver's SteamId. The connecting, connected and server flags plus the cached lobby form
 * the state these callbacks set and Disconnect resets.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using Steamworks.Data;
using Steamworks;
using UnityEngine;
using System.Runtime.CompilerServices;
using HawkNetworking;

public class SteamP2PNetworkManager : HawkNetworkManager
{
    /// <summary>
    /// Every packet read in Update goes through this one array. The segment handed to
    /// OnMessageRecieved points into it, so its bytes are overwritten by the next read.
    /// </summary>
    private byte[] buffer = new byte[10240];
    /// <summary>
    /// DoSend indexes this array by (int)HawkDeliveryMethod, so enum value 0 maps to Unreliable and
    /// 1 maps to Reliable. Any other value is out of range.
    /// </summary>
    P2PSend[] deliveryMethods = new P2PSend[] { P2PSend.Unreliable, P2PSend.Reliable };
    /// <summary>
    /// Null when the default manager is a different HawkNetworkManager subclass, because of the as
    /// cast.
    /// </summary>
    public static SteamP2PNetworkManager SteamInstance => DefaultInstance as SteamP2PNetworkManager;

    protected override void OnEnable()
    {
        base.OnEnable();
        // Each subscription made here is removed one for one in OnDisable, so a disabled manager
        // stops reacting to Steam callbacks.
        SteamMatchmaking.OnLobbyCreated += OnLobbyCreated;
        SteamMatchmaking.OnLobbyEntered += OnLobbyEntered;
        SteamMatchmaking.OnLobbyMemberJoined += OnPlayerJoined;
        SteamMatchmaking.OnLobbyMemberLeave += OnPlayerLeft;
        SteamNetworking.OnP2PSessionRequest += OnP2PSessionRequest;
        SteamNetworking.OnP2PConnectionFailed += OnP2PConnectionFailed;
        SteamMatchmaking.OnChatMessage += OnLobbyChatMessage;
        SteamMatchmaking.OnLobbyDataChanged += OnLobbyDataChanged;
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        SteamMatchmaking.OnLobbyCreated -= OnLobbyCreated;
        SteamMatchmaking.OnLobbyEntered -= OnLobbyEntered;
        SteamMatchmaking.OnLobbyMemberJoined -= OnPlayerJoined;
        SteamMatchmaking.OnLobbyMemberLeave -= OnPlayerLeft;
        SteamNetworking.OnP2PSessionRequest -= OnP2PSessionRequest;
        SteamNetworking.OnP2PConnectionFailed -= OnP2PConnectionFailed;
        SteamMatchmaking.OnChatMessage -= OnLobbyChatMessage;
        SteamMatchmaking.OnLobbyDataChanged -= OnLobbyDataChanged;
    }


    public override void InviteOverlay()
    {
        base.InviteOverlay();
        SteamFriends.OpenGameInviteOverlay(lobby.Id);
    }
    public override void HostServer(int maxPlayers)
    {
        if (IsConnected() || IsConnecting())
        {
            return;
        }
        // GetMaxPlayerCount reports this value without the extra lobby slot.
        this.maxPlayers = maxPlayers;
        if (IsOnlineAvaliable())
        {
            // This stays set until OnLobbyCreated succeeds, so a second HostServer or JoinLobby
            // call in the meantime returns early.
            bIsConnecting = true;
            // The lobby is created with one more slot than requested; for example, maxPlayers 4
            // asks Steam for a 5-member lobby.
            SteamMatchmaking.CreateLobbyAsync(maxPlayers + 1);
        }
        else
        {
            ErrorOccured(HawkSocketError.Error, "You are offline on Steam");
        }
    }

    public override void JoinServer()
    {
        //For a direct IP joining would be here.
        //For Steam use RequestLobbies, join lobby with id, create lobby with show join.
    }

    public void JoinLobby(Lobby lobbyid)
    {
        if (IsConnected() || IsConnecting())
        {
            return;
        }
        if (!IsOnlineAvaliable())
        {
            return;
        }
        bIsConnecting = true;
        // The connection itself is registered later, in OnLobbyEntered, once Steam reports the
        // join.
        SteamMatchmaking.JoinLobbyAsync(lobbyid.Id);
        OnJoining();
    }

    public override void Disconnect()
    {
        // Without a valid Steam client this returns before anything is reset, including the flags.
        if (!SteamClient.IsValid) { return; }
        int count = connections.Count;
        // Closes the P2P session with each remote peer. The local connection marked Me is skipped,
        // and entries that are not SteamConnection are ignored.
        for (int i = count - 1; i >= 0; i--)
        {
            SteamConnection connection = connections[i] as SteamConnection;
            if (connection != null)
            {
                if (!connection.Me)
                {
                    SteamNetworking.CloseP2PSessionWithUser(connection.steamId);
                }
            }
        }
        if (lobby.Id.IsValid)
        {
            lobby.Leave();
            // Replaced with a default Lobby so that later checks on lobby.Id.IsValid no longer act
            // on the lobby just left.
            lobby = new Lobby();
        }
        bIsConnected = false;
        bIsConnecting = false;
        bIsServer = false;
        OnDisconnect();

    }



    protected override void OnPlayerConnected(HawkConnection connection)
    {
        base.OnPlayerConnected(connection);
    }

    protected override void OnPlayerDisconnected(HawkConnection connection)
    {
        base.OnPlayerDisconnected(connection);
        // Besides the base handling, a Steam peer also has its P2P session closed.
        SteamConnection steamConnection = connection as SteamConnection;
        if (steamConnection != null)
        {
            SteamNetworking.CloseP2PSessionWithUser(steamConnection.steamId);
        }
    }

    protected override void DoSend(HawkDeliveryMethod deliveryMethod, HawkConnection receiver, byte[] data, int length)
    {
        if (SteamClient.IsValid)
        {
            // The receiver is cast directly, so it must be a SteamConnection. Every send uses
            // channel 0 and picks its Steam send type from deliveryMethods.
            SteamNetworking.SendP2PPacket(((SteamConnection)receiver).steamId,
            data,
            length,
            0,
            deliveryMethods[(int)deliveryMethod]);
        }
    }


    protected override void Update()
    {
        base.Update();

        if (IsOnlineAvaliable())
        {
            // All queued packets are drained within a single Update call.
            while (SteamNetworking.IsP2PPacketAvailable())
            {
                uint read = 0;
                SteamId steamId = new SteamId();
                // On success, read holds the byte count and steamId holds the sender.
                if (SteamNetworking.ReadP2PPacket(buffer, ref read, ref steamId))
                {
                    if (read > 0)
                    {
                        // This is null for a sender with no registered connection, and it is
                        // passed on as is.
                        SteamConnection connection = GetSteamConnection(steamId);
                        // Only the bytes actually read are passed on; for example, a 300-byte
                        // packet becomes buffer[0..300).
                        ArraySegment<byte> _buffer = new ArraySegment<byte>(buffer, 0, (int)read);
                        OnMessageRecieved(connection, _buffer);
                    }
                }
            }

        }
    }
    private void OnLobbyDataChanged(Lobby lobby)
    {
        Debug.Log("SteamP2P: OnLobbyDataChanged");
        // On a client, if the lobby owner no longer matches the host connection's SteamId, the
        // host is treated as having left.
        if (!IsServer())
        {
            SteamConnection connection = (SteamConnection)host;
            if (connection != null)
            {
                if (lobby.Owner.Id != connection.steamId)
                {
                    OnPlayerDisconnected(host);
                }
            }
        }
    }

    private void OnLobbyChatMessage(Lobby lobby, Friend friend, string message)
    {
        Debug.Log("SteamP2P: OnLobbyChatMessage(" + message + ")");
    }

    private void OnLobbyCreated(Result result, Lobby lobby)
    {
        Debug.Log("SteamP2P: OnLobbyCreated");
        // On failure no lobby or connection is stored; the failure is reported through
        // OnServerBindFailed.
        if (result != Result.OK)
        {
            OnServerBindFailed();
            return;
        }
        this.lobby = lobby;
        // A new lobby starts public until SetPublicType changes it.
        lobby.SetPublic();
        bIsServer = true;
        bIsConnecting = false;
        bIsConnected = true;

        // The host registers itself with Id -1 and its own SteamId, marked as both IsHost and Me.
        SteamConnection connection = new SteamConnection();
        connection.Id = -1;
        connection.IsHost = true;
        connection.Me = true;
        connection.steamId = lobby.Owner.Id;
        OnPlayerConnected(connection);

        OnServerCreated();
    }
    /// <summary>
    /// Private and only ever incremented, so peer ids keep rising across hosted sessions in the
    /// process: 0, 1, 2 and so on, even after a Disconnect.
    /// </summary>
    static int ConnectionID = 0;
    private void OnLobbyEntered(Lobby lobby)
    {
        Debug.Log("SteamP2P: OnLobbyEntered");
        this.lobby = lobby;
        bIsConnecting = false;
        bIsConnected = true;
        // This check keeps the host, already registered in OnLobbyCreated, from adding itself
        // again. Only a joining client adds the owner, as a host connection with Id 0.
        if (!IsServer())
        {
            SteamConnection connection = new SteamConnection();
            connection.Id = 0;
            connection.IsHost = true;
            connection.steamId = lobby.Owner.Id;
            OnPlayerConnected(connection);

        }
    }


    private void OnPlayerJoined(Lobby lobby, Friend friend)
    {
        // Only the host tracks peers, and the host's own join event is ignored.
        if (!IsServer() || friend.IsMe)
        {
            return;
        }

        Debug.Log("SteamP2P: OnPlayerJoined");
        SteamConnection connection = new SteamConnection();
        connection.Id = ConnectionID++;
        connection.steamId = friend.Id;
        OnPlayerConnected(connection);
    }

    private void OnPlayerLeft(Lobby lobby, Friend friend)
    {
        if (!IsServer() || friend.IsMe)
        {
            return;
        }
        Debug.Log("SteamP2P: OnPlayerLeft");
        // A member with no matching connection is ignored.
        HawkConnection connection = GetSteamConnection(friend.Id);
        if (connection != null)
        {
            OnPlayerDisconnected(connection);
        }
    }

    private void OnP2PConnectionFailed(SteamId player, P2PSessionError sessionError)
    {
        Debug.Log("SteamP2P: OnP2PConnectionFailed - SessionError: " + sessionError.ToString());
        // A timeout ends the session on a client but is only a warning naming the player on the
        // host. Other errors are reported on clients only.
        switch (sessionError)
        {
            case P2PSessionError.Timeout:
                if (!IsServer())
                {
                    ErrorOccured(HawkSocketError.TimedOut, "P2P Timedout");
                }
                else
                {
                    ErrorOccured(HawkSocketError.Warning, $"{player} P2P Timedout");
                }
                break;
            default:
                if (!IsServer())
                {
                    ErrorOccured(HawkSocketError.Error, "P2P Failed");
                }
                break;
        }

    }
    private void OnP2PSessionRequest(SteamId player)
    {
        Debug.Log("SteamP2P: OnP2PSessionRequest");
        // Accepts sessions from the lobby owner or, on the host, from any current lobby member.
        // Other requests are left unanswered.
        if (player == lobby.Owner.Id || (IsServer() && lobby.Members.ToList().Exists(x => x.Id == player)))
        {
            SteamNetworking.AcceptP2PSessionWithUser(player);
        }
    }

    public override async void RequestLobbies()
    {
        List<HawkLobby> lobbies = new List<HawkLobby>();

        // Control returns to the caller at this await, and the list is delivered later through
        // OnLobbiesUpdated.
        Lobby[] lobbyList = await SteamMatchmaking.LobbyList.FilterDistanceWorldwide().RequestAsync();
        // A null result is reported as an empty list.
        if (lobbyList != null)
        {
            for (int i = 0; i < lobbyList.Length; i++)
            {
                Lobby lobby = lobbyList[i];
                HawkSteamLobby hawkLobby = new HawkSteamLobby(lobby);
                lobbies.Add(hawkLobby);

            }
        }

        OnLobbiesUpdated(lobbies);

    }

    public SteamConnection GetSteamConnection(SteamId steamId)
    {
        //There is no way for us to dynamically change connection from let's say SteamID to an ID in a lobby in the middle of the connection.
        int connectionCount = connections.Count;
        for (int i = 0; i < connectionCount; ++i)
        {
            // The direct cast requires every entry in connections to be a SteamConnection. Returns
            // the first entry matching steamId, or null if none matches.
            SteamConnection connection = (SteamConnection)connections[i];
            if (connection.steamId == steamId)
            {
                return connection;
            }

        }
        return null;
    }
    public override string GetMyPlayerName()
    {
        return SteamClient.Name;
    }
    public override bool IsConnected()
    {
        // Counts as connected if either the base manager or the Steam lobby callbacks say so.
        return base.IsConnected() || bIsConnected;
    }
    public bool IsConnecting()
    {
        return bIsConnecting;
    }

    public override bool IsServer()
    {
        return base.IsServer() || bIsServer;
    }


    /// <summary>
    /// These flags are set by HostServer, JoinLobby and the lobby callbacks, and Disconnect clears
    /// them all.
    /// </summary>
    private bool bIsConnected = false;
    private bool bIsConnecting = false;
    private bool bIsServer = false;
    private int maxPlayers;


    //Serverside Data
    private Lobby lobby;
    public Lobby GetLobby()
    {
        return lobby;
    }

    public override void SetServerData(string key, string data)
    {
        // Only the host writes lobby metadata, which HawkSteamLobby.GetData reads back, for
        // example under the lobbyname and lobbyversion keys.
        if (IsServer())
        {
            if (SteamClient.IsValid)
            {
                if (lobby.Id.IsValid)
                {
                    lobby.SetData(key, data);
                }
            }

        }
    }

    public override void SetPublicType(HawkPublicType publicType)
    {
        // The base state is updated even when there is no Steam lobby to apply it to.
        base.SetPublicType(publicType);
        if (!SteamClient.IsValid) { return; }
        if (!lobby.Id.IsValid) { return; }
        switch (publicType)
        {
            case HawkPublicType.FriendsOnly:
                lobby.SetFriendsOnly();
                break;
            case HawkPublicType.Private:
                lobby.SetPrivate();
                break;
            case HawkPublicType.Public:
                lobby.SetPublic();
                break;
        }
    }

    public override void SetJoinable(bool bJoinable)
    {
        base.SetJoinable(bJoinable);
        if (!SteamClient.IsValid) { return; }
        if (!lobby.Id.IsValid) { return; }
        // Passes the field after base.SetJoinable, so the lobby receives whatever value the base
        // call stored.
        lobby.SetJoinable(this.bJoinable);
    }

    public override bool IsOnlineAvaliable()
    {
        // Requires both a running Steam client and a logged-on user.
        return SteamClient.IsValid && SteamClient.IsLoggedOn;
    }

    public override int GetMaxPlayerCount()
    {
        return maxPlayers;
    }
}
