using System;
using UnityEngine;

namespace HawkNetworking
{
    /// <summary>
    /// Indexes SteamP2PNetworkManager's P2PSend array and the manager's packet queues.
    /// </summary>
    public enum HawkDeliveryMethod : byte
    {
        Unreliable = 0,
        Reliable = 1,
    }

    /// <summary>
    /// The manager's own message ids; ids above 100 are the game's and go to onMessageRecieved.
    /// SYNCVAR carries HawkNetworkObject packets (its Packetid_NetworkObjectMessage).
    /// </summary>
    public enum HawkMessageID : byte
    {
        QUEUED_MESSAGES = 1,
        SERVERINFORMATION = 2,
        ACCEPT = 3,
        SYNCVAR = 4,
        KICK = 5,
        PLAYERINFO = 6,
        AUTHENTICATOR = 7,
        AUTHENTICATOR_REJECTREASON = 8,
        ALIVE = 9,
        PINGPONG = 10,
        TIMESTEP = 11,
        SPAWNOBJECT = 12,
        DESTROYBATCH = 13,
        SCENEOBJECTS = 14,
        SCENEBATCH = 15,
        SCENES_DESTROYOBJECTS = 16,
        SCENE_LOADED = 17,
        SCENE_UNLOADED = 18,
        ACTIVESCENECHANGINGSTART = 19,
        ACTIVESCENECHANGINGFINISHED = 20,
    }

    public enum Recievers : byte
    {
        All = 0,
        Others = 1,
        Server = 2,
        Owner = 3,
        Target = 4,
        OthersExcept = 5,
    }

    /// <summary>
    /// The first four match Recievers; the buffered ones are six above All and Others.
    /// </summary>
    public enum RPCRecievers : byte
    {
        All = Recievers.All,
        Others = Recievers.Others,
        Server = Recievers.Server,
        Owner = Recievers.Owner,
        AllBuffered = All + 6,
        OthersBuffered = Others + 6,
    }

    public enum HawkSocketError
    {
        Error,
        TimedOut,
        Warning,
    }

    public enum HawkPublicType
    {
        Public,
        FriendsOnly,
        Private,
    }

    public struct HawkRPCInfo
    {
        public HawkConnection sender;
    }

    struct ThreadSortNetworkBehaviourData
    {
        public string gameObjectName;
        public Vector3 gameObjectPosition;
    }

    public interface IHawkNetworkSubBehaviour
    {
        void RegisterRPCs(HawkNetworkObject networkObject);
        void NetworkStart(HawkNetworkObject networkObject);
        void NetworkPost(HawkNetworkObject networkObject);
        GameObject GetGameObject();
    }

    /// <summary>
    /// The game's authentication, handed in through HawkNetworkManager.SetAuthenticator.
    /// </summary>
    public interface IHawkAuthenticator
    {
        void ServerIssueChallenge(HawkNetworkManager networkManager, HawkConnection connection, Action<HawkConnection, ArraySegment<byte>> sendChallenge);
        void ClientHandleChallenge(HawkNetworkManager networkManager, HawkConnection host, ArraySegment<byte> challenge, Action<ArraySegment<byte>> sendResponse);
        void ServerVerifyChallengeResponse(HawkNetworkManager networkManager, HawkConnection connection, ArraySegment<byte> response, Action<HawkConnection> accept, Action<HawkConnection, ArraySegment<byte>> reject);
        void ClientHandleReject(HawkNetworkManager networkManager, HawkConnection host, ArraySegment<byte> rejectReason);
    }
}
