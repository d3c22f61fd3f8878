/*
 * Abstract base for a Unity networking manager that lives as one persistent component. Subclasses
 * supply the transport through DoSend, HostServer, JoinServer and the lobby and server-data calls,
 * and pass received bytes to OnMessageRecieved. Outgoing messages are wrapped with an id, batched
 * per connection and delivery method, and flushed each frame; incoming ones pass an authentication
 * gate before a switch routes them to handlers. A new connection goes through connect, challenge,
 * PLAYERINFO and accept, after which the server streams scene objects, spawned prefabs, destroyed
 * objects and the scene list to it. Scene behaviours are registered in batches by two coroutines
 * and a background thread, so server and client objects can be matched by scene hash and unique
 * scene code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;

namespace HawkNetworking
{
    [DisallowMultipleComponent]
    public abstract class HawkNetworkManager : MonoBehaviour
    {
        /// <summary>
        /// Seconds without any message from a remote connection before UpdateServerClientTimeout
        /// disconnects it. OnReadMessage refreshes lastMessageTime for every message, including the
        /// ALIVE each client sends once per second.
        /// </summary>
        private const float ClientTimeout = 30f;
        /// <summary>
        /// Capacity passed to each connection's unreliable QueuePacketsData. Send only tries to
        /// batch a message whose length is below the batch's GetMaxMTU; anything larger goes
        /// straight to DoSend.
        /// </summary>
        private const int QUEUEDPACKET_MTU_UNRELIABLE = 1200;
        /// <summary>
        /// Capacity for reliable batches. It also sizes queuedMessagesCache_Recieve, which unpacks
        /// incoming QUEUED_MESSAGES payloads of either delivery method.
        /// </summary>
        private const int QUEUEDPACKET_MTU_RELIABLE   = 3600;

        #region Events
        public delegate void HawkErrorOccured(HawkSocketError error, string args);
        public delegate void HawkKicked(int reason);
        public delegate void HawkLobbiesRequest(List<HawkLobby> lobbies);
        /// <summary>
        /// Signature for onMessageRecieved. That event receives messages whose id is above 100,
        /// after the authentication gate in OnReadMessage. The data is the payload without the id
        /// wrapper.
        /// </summary>
        public delegate void MessageRecievedEvent(HawkConnection sender, int messageid, ArraySegment<byte> data);

        public Action onConnect;
        public Action onDisconnect;

        public HawkKicked onKicked;
        /// <summary>
        /// Raised on the server after the kick delay in DisconnectPlayer, and only when the reason
        /// is zero or greater.
        /// </summary>
        public Action<HawkConnection, int> onServerKickPlayer;
        public Action<HawkConnection> onPlayerConnected;
        public Action<HawkConnection> onPlayerAccepted;
        public Action<HawkConnection> onPlayerDisconnected;
        public HawkLobbiesRequest onLobbiesUpdated;
        public HawkErrorOccured onErrorOccured;
        public Action onActiveSceneChangingStarted;
        public Action onActiveSceneChangingFinished;
        public Action onServerCreated;
        public Action onServerBindFailed;
        public Action<string> onFailedToConnect;
        public Action<string> onTimedOut;
        /// <summary>
        /// Raised on the server when a client reports through SCENE_LOADED that it loaded a scene.
        /// Clients handle the same message id by loading the named scene instead.
        /// </summary>
        public Action<HawkConnection, LoadUnloadSceneData> onPlayerLoadedScene;
        public Action<HawkConnection, LoadUnloadSceneData> onPlayerUnloadedScene;

        public MessageRecievedEvent onMessageRecieved;

        /// <summary>
        /// Carries the client's measured round trip in milliseconds. On the server it reports 0,
        /// and only when the stored value changes to 0.
        /// </summary>
        public Action<uint> onPing;
        public Action onJoining;
        #endregion

        #region Singleton

        /// <summary>
        /// Concrete component type that DefaultInstance searches for or adds. It must derive from
        /// HawkNetworkManager, or the casts in DefaultInstance throw.
        /// </summary>
        public static Type HawkNetworkManagerType = typeof(SteamP2PNetworkManager);
        private static HawkNetworkManager m_Instance;
        /// <summary>
        /// Set on application quit and in OnDestroy, so DefaultInstance stops creating a
        /// replacement manager while the game is tearing down.
        /// </summary>
        private static bool m_ShuttingDown = false;
        private static object m_Lock = new object();

        public static bool InstanceExists => m_Instance != null;

        /// <summary>
        /// Reads DefaultInstance only for its side effect of finding or creating the manager.
        /// </summary>
        public static void TouchInstance() => _ = DefaultInstance;
        public static HawkNetworkManager DefaultInstance
        {
            get
            {
                // Once shutdown has started, the current instance is returned as is, even if it is
                // null or destroyed. This keeps late callers during teardown from creating a new
                // GameObject.
                if (m_ShuttingDown)
                {
                    return m_Instance;
                }

                lock (m_Lock)
                {
                    if (m_Instance == null)
                    {
                        // An existing component of the configured type in the loaded scenes is
                        // reused before a new one is created.
                        m_Instance = (HawkNetworkManager)FindObjectOfType(HawkNetworkManagerType);

                        if (m_Instance == null)
                        {
                            var go = new GameObject();
                            m_Instance = (HawkNetworkManager)go.AddComponent(HawkNetworkManagerType);
                            go.name = typeof(HawkNetworkManager).ToString() + " (Singleton)";

                            // The created manager survives scene loads. This matters because the
                            // Single-mode handling in OnSceneLoaded runs on this same instance.
                            DontDestroyOnLoad(go);
                        }
                    }

                    return m_Instance;
                }
            }
        }

        private void OnApplicationQuit()
        {
            m_ShuttingDown = true;
        }

        /// <summary>
        /// A second manager destroys itself and returns before any state is built. Only the first
        /// instance creates the packet queues, starts the sorting thread and runs the two
        /// coroutines.
        /// </summary>
        protected virtual void Awake()
        {
            if (m_Instance && m_Instance != this)
            {
                Debug.LogWarning("Destroyed Duplicate " + GetType());
                Destroy(gameObject);
                return;
            }
            m_Instance = this;

            // Holds one dictionary per HawkDeliveryMethod value, indexed by casting the enum to
            // byte, which relies on the values running from 0 with no gaps. Each connection gets
            // its entries in OnPlayerConnected and loses them in OnPlayerDisconnected.
            queuedPackets = new Dictionary<HawkConnection, QueuePacketsData>[Enum.GetValues(typeof(HawkDeliveryMethod)).Length];
            for (int i = 0; i < queuedPackets.Length; i++)
            {
                queuedPackets[i] = new Dictionary<HawkConnection, QueuePacketsData>();
            }

            MainThreadManager.TouchInstance();

            // Background worker that consumes the ThreadSortNetworkBehavioursData items queued by
            // RegisterNetworkBehavioursBatch. It waits on threadSortNetworkBehavioursLock while
            // nothing is queued.
            sortNetworkBehavioursThread = new Thread(RunSortNetworkBehavioursBatch);
            sortNetworkBehavioursThread.Start();

            // Both coroutines run for the component's whole lifetime. One hands pending scene
            // behaviours to the worker at the end of each frame; the other trims removed network
            // objects a few per frame.
            StartCoroutine(RegisterNetworkBehavioursBatch());
            StartCoroutine(UpdatePerformanceRemoveNetworkObjects());
        }

        /// <summary>
        /// The subscriptions are mirrored in OnDisable, so a disabled manager gets no Unity or
        /// HawkSceneManager scene callbacks.
        /// </summary>
        protected virtual void OnEnable()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.sceneUnloaded += OnSceneUnloaded;
            HawkSceneManager.onSceneLoaded += OnHawkLoadScene;
            HawkSceneManager.onSceneUnloaded += OnHawkUnloadScene;
            HawkSceneManager.onPreLoadActiveScene += OnPreLoadActiveScene;
        }
        protected virtual void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneUnloaded -= OnSceneUnloaded;
            HawkSceneManager.onSceneLoaded -= OnHawkLoadScene;
            HawkSceneManager.onSceneUnloaded -= OnHawkUnloadScene;
            HawkSceneManager.onPreLoadActiveScene -= OnPreLoadActiveScene;
        }
        #endregion

        #region Networking
        public abstract void HostServer(int maxPlayers);
        public abstract void JoinServer();
        public abstract void Disconnect();
        /// <summary>
        /// Sets the flush flag. The flag gates scene-behaviour registration, the spawning of queued
        /// prefabs and the client-side destruction of scene objects. It is cleared when a scene
        /// change starts, when a scene batch arrives, when a Single scene load is announced, and on
        /// disconnect.
        /// </summary>
        public void Flush()
        {
            if (bNetworkFlush) { return; }

            bNetworkFlush = true;
        }

        public virtual void InviteOverlay()
        {

        }

        /// <summary>
        /// Measures the client's round trip: start the stopwatch, send PINGPONG to the server, and
        /// let OnHandleMessage_PingPong stop the stopwatch when the echo returns. UpdateClientAlive
        /// calls this once per second.
        /// </summary>
        public void Ping()
        {
            // A ping still waiting for its echo blocks a new one for one second. Example: a ping
            // started 600 ms ago returns here. One started 1500 ms ago is treated as lost, and the
            // stopwatch is reset and started again.
            if (!IsConnected() || pingStopwatch == null || ( pingStopwatch.IsRunning && pingStopwatch.ElapsedMilliseconds <= 1000) )
            {
                return;
            }

            if (IsServer())
            {
                // The server pings nobody. Because it reports 0 only when the stored value
                // changes, onPing is not raised every second.
                if (ping != 0)
                {
                    ping = 0;
                    onPing?.Invoke(ping);
                }
            }
            else
            {
                if (pingStopwatch.IsRunning)
                {
                    pingStopwatch.Stop();
                    pingStopwatch.Reset();
                }

                pingStopwatch.Start();
                HawkSendMessageServer(HawkDeliveryMethod.Unreliable, (byte)HawkMessageID.PINGPONG, default);
            }
        }

        /// <summary>
        /// Runs a session with no transport. bOffline makes the base IsServer and IsConnected
        /// return true, and Send drops every remote send. Messages addressed to the local
        /// connection still arrive through OnReadMessage. The fake connection is both host and
        /// local, so it follows the normal connect and accept path.
        /// </summary>
        public void Offline()
        {
            if (IsConnected())
            {
                return;
            }

            bOffline = true;
            OnServerCreated();

            HawkConnection connection = new HawkConnection();
            connection.IsHost = true;
            connection.Me = true;
            OnPlayerConnected(connection);
        }

        /// <summary>
        /// Kicks only work on the server. The KICK is queued like any reliable message. The 0.2 s
        /// wait lets Update flush that connection's batch before OnPlayerDisconnected removes its
        /// queues.
        /// </summary>
        public void DisconnectPlayer(HawkConnection connection, int reason = -1)
        {
            if (!IsServer()) { return; }

            HawkPlayerKickMessage message = new HawkPlayerKickMessage();
            message.reason = reason;
            HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageID.KICK, message.SerializeNonAlloc(), connection);
            StartCoroutine(NetworkCoroutine.Wait(0.2f, () => { 
                // A negative reason, the default -1, disconnects without raising
                // onServerKickPlayer. Clients apply the same rule in OnKicked.
                if(connection != null && reason >= 0)
                {
                    onServerKickPlayer?.Invoke(connection, reason);
                }
                OnPlayerDisconnected(connection);
            }));
        }

        /// <summary>
        /// The connection list is not changed inside this loop, because each DisconnectPlayer
        /// defers the removal by 0.2 s. The host's own connection is skipped.
        /// </summary>
        public void DisconnectAll()
        {
            if (!IsServer())
            {
                return;
            }

            foreach(var connection in connections)
            {
                if (!connection.IsHost)
                {
                    DisconnectPlayer(connection);
                }
            }
        }

        /// <summary>
        /// Fired by HawkSceneManager before an active scene loads. Only the server announces the
        /// start of a scene change to clients.
        /// </summary>
        private void OnPreLoadActiveScene(LoadUnloadSceneData sceneData)
        {
            if(IsServer())
            {
                ServerStartActiveSceneLoading();
            }
        }

        /// <summary>
        /// Called after hosting succeeds, or from Offline. It pushes the max player count, public
        /// type and joinable flag through the virtual setters. It also sets the flush flag so scene
        /// behaviours can be registered straight away.
        /// </summary>
        protected virtual void OnServerCreated()
        {
            Debug.Log("Server Created");

            serverInformation.maxPlayers = GetMaxPlayerCount();
            SetPublicType(publicType);
            SetJoinable(bJoinable);
            Flush();
            onServerCreated?.Invoke();
        }

        /// <summary>
        /// A failed bind tears down any partial session through Disconnect before listeners are
        /// told.
        /// </summary>
        protected virtual void OnServerBindFailed()
        {
            Debug.Log("Server Bind Failed");

            Disconnect();
            onServerBindFailed?.Invoke();
        }

        protected virtual void OnJoining()
        {
            onJoining?.Invoke();
        }

        /// <summary>
        /// Entry point for every new connection on both sides, and the order matters. The
        /// connection is registered and gets its packet queues before any message is sent to it; a
        /// full or locked server then kicks it. On the server, server information is broadcast and
        /// authentication begins. A client accepts the connection at once.
        /// </summary>
        protected virtual void OnPlayerConnected(HawkConnection connection)
        {
            Debug.Log("Player Connected: " + connection.Id);
            // Starts the timeout clock. Without it, a fresh connection could be timed out by
            // UpdateServerClientTimeout on the very next frame.
            connection.lastMessageTime = Time.time;

            if (connection.Me)
            {
                me = connection;
            }

            // On a client, every connection it sees is the server, so host is set for any
            // connection. On the server, only the connection flagged as host sets it.
            if (connection.IsHost || !IsServer())
            {
                host = connection;
            }

            connections.Add(connection);
            queuedPackets[(byte)HawkDeliveryMethod.Unreliable].Add(connection, new QueuePacketsData(QUEUEDPACKET_MTU_UNRELIABLE));
            queuedPackets[(byte)HawkDeliveryMethod.Reliable].Add(connection, new QueuePacketsData(QUEUEDPACKET_MTU_RELIABLE));

            // IsJoinable already counts this connection, since it was added above. Example with a
            // maximum of 4: the fourth connection gives 4 <= 4 and stays; the fifth gives 5 > 4
            // and is kicked.
            if (IsServer() && !IsJoinable())
            {
                DisconnectPlayer(connection);
                return;
            }

            onPlayerConnected?.Invoke(connection);

            if (IsServer())
            {
                // Sent to every connection, not just the new one, so all clients receive the
                // updated server information.
                HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageID.SERVERINFORMATION, serverInformation.SerializeNonAlloc(), connections);
                // The server's own connection skips the challenge and is marked authenticated
                // directly. Its PLAYERINFO then loops back locally through HawkSendMessage.
                if (authenticator != null && !connection.IsHost)
                {
                    Debug.Log("Sending Authentication to Client: " + connection.Id);
                    authenticator.ServerIssueChallenge(this, connection, (HawkConnection player, ArraySegment<byte> data)=> 
                    {
                        HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageID.AUTHENTICATOR, data, player);
                    });
                }
                else
                {
                    OnAuthenticationSucceeded(connection);
                }
            }
            else
            {
                OnPlayerAccepted(connection);
            }
        }

        /// <summary>
        /// players.Remove returns true only for a connection that had been accepted. So
        /// onPlayerDisconnected fires only for players that finished the handshake, and only on the
        /// server.
        /// </summary>
        protected virtual void OnPlayerDisconnected(HawkConnection connection)
        {
            bool bPlayerAdded = players.Remove(connection);
            if(IsServer() && bPlayerAdded)
            {
                Debug.Log("Player Disconnected: " + connection.Id);

                onPlayerDisconnected?.Invoke(connection);
            }

            connections.Remove(connection);
            queuedPackets[(byte)HawkDeliveryMethod.Unreliable].Remove(connection);
            queuedPackets[(byte)HawkDeliveryMethod.Reliable].Remove(connection);

            // On a client, the host connection is the server, so losing it ends the whole session.
            if (connection.IsHost)
            {
                Disconnect();
            }
        }

        /// <summary>
        /// Returns early for a connection that was already accepted, so the setup messages are
        /// never sent twice.
        /// </summary>
        protected virtual void OnPlayerAccepted(HawkConnection connection)
        {
            if(players.Contains(connection))
            {
                return;
            }
            
            players.Add(connection);

            if (IsServer())
            {
                Debug.Log("Player Accepted: " + connection.Id);

                // The ACCEPT makes the client run OnConnect; for the host connection it is handled
                // locally. OnSetupPlayer then streams the world state, and it returns at once for
                // the local connection.
                HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageID.ACCEPT, default, connection);
                OnSetupPlayer(connection);

                onPlayerAccepted?.Invoke(connection);

                // Each existing network object gets its own OnPlayerAccepted call for the
                // newcomer.
                for(int i = 0; i < networkObjects.Count; i++)
                {
                    networkObjects[i].OnPlayerAccepted(connection);
                }
            }
        }

        private void OnPlayerNotAccepted(HawkConnection connection)
        {
            Debug.Log("Player NotAccepted: " + connection.Id);

            DisconnectPlayer(connection);
        }

        /// <summary>
        /// Runs on a client when ACCEPT arrives, and on the host through local delivery. The timer
        /// starts from 0 here and is later set from the TIMESTEP messages the server sends each
        /// second.
        /// </summary>
        private void OnConnect()
        {
            if (timeManager != null)
            {
                timeManager.timer.Restart();
                timeManager.SetStartTime(0);
            }

            Debug.Log("Connected to Server");
            onConnect?.Invoke();
        }

        /// <summary>
        /// Resets all per-session state, so a later HostServer, JoinServer or Offline starts clean.
        /// OnServerFinishedLoadingScenes runs first so that a scene change still open at disconnect
        /// raises onActiveSceneChangingFinished once.
        /// </summary>
        protected virtual void OnDisconnect()
        {
            Debug.Log("Disconnected from Server");

            OnServerFinishedLoadingScenes();

            sendBytes = 0;
            recievesBytes = 0;
            bNetworkFlush = false;
            bOffline = false;
            // The dictionaries are emptied, not replaced. Each connection added later gets fresh
            // entries in OnPlayerConnected.
            if (queuedPackets != null)
            {
                for (int i = 0; i < queuedPackets.Length; i++)
                {
                    if(queuedPackets[i] != null)
                    {
                        queuedPackets[i].Clear();
                    }
                }
            }
            connections.Clear();
            players.Clear();
            pendReliableNetworkObjectMessages.Clear();
            pendPrefabs.Clear();
            pendDestroyedSpawnedPrefabs.Clear();

            onDisconnect?.Invoke();
        }

        /// <summary>
        /// Negative reasons are silent kicks, matching the server's rule in DisconnectPlayer.
        /// </summary>
        protected virtual void OnKicked(int reason)
        {
            if(reason >= 0)
            {
                onKicked?.Invoke(reason);
            }
        }

        protected void ErrorOccured(HawkSocketError error, string args)
        {
            OnErrorOccured(error, args);
        }

        /// <summary>
        /// Routes every socket error. On a client, a timeout counts as a failed connect if the
        /// client was never connected, and as a timeout otherwise. Errors disconnect clients only.
        /// onErrorOccured is raised for every error after this handling.
        /// </summary>
        private void OnErrorOccured(HawkSocketError error, string args)
        {
            switch (error)
            {
                case HawkSocketError.TimedOut:
                    if (!IsServer())
                    {
                        if (!IsConnected())
                        {
                            OnFailedToConnect(args);
                        }
                        else
                        {
                            OnTimedOut(args);
                        }
                    }
                    break;
                case HawkSocketError.Warning:
                    Debug.LogWarning(args);
                    break;
                case HawkSocketError.Error:
                    if (!IsServer())
                    {
                        Disconnect();
                    }
                    break;
            }

            onErrorOccured?.Invoke(error, args);
        }

        protected virtual void OnLobbiesUpdated(List<HawkLobby> lobbies)
        {
            // A null list from the backend is ignored, so onLobbiesUpdated never receives null.
            if (lobbies == null) { return; }

            Debug.Log("Lobbies found: " + lobbies.Count);
            onLobbiesUpdated?.Invoke(lobbies);
        }

        protected void OnFailedToConnect(string message)
        {
            onFailedToConnect?.Invoke(message);
        }

        protected void OnTimedOut(string message)
        {
            onTimedOut?.Invoke(message);
        }

        #region Authenticator
        /// <summary>
        /// Optional challenge handler. When it is null, the server accepts clients without a
        /// challenge and clients ignore AUTHENTICATOR messages.
        /// </summary>
        protected IHawkAuthenticator authenticator;

        protected virtual void OnAuthenticationFailed(HawkConnection connection)
        {
            OnPlayerNotAccepted(connection);
        }

        /// <summary>
        /// Marks the connection so OnReadMessage stops filtering its messages, then sends an empty
        /// PLAYERINFO asking the client for its name. The reply completes acceptance in
        /// OnHandleMessage_PlayerInfo.
        /// </summary>
        protected virtual void OnAuthenticationSucceeded(HawkConnection connection)
        {
            connection.Authenticated = true;
            HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageID.PLAYERINFO, default, connection);
        }
        #endregion

        #region DestroyObject and Prefab
        /// <summary>
        /// Reused both for the server's outgoing DESTROYBATCH and for the client's incoming one.
        /// </summary>
        private HawkDestroyNetworkObjectBatchMessage destroyBatchCache = new HawkDestroyNetworkObjectBatchMessage();

        /// <summary>
        /// Server only. The ids are read from the live objects and sent to all other accepted
        /// players before any local destroy. Example: objects with ids 7, 8 and 9 produce one
        /// DESTROYBATCH listing 7, 8, 9. A client that does not know an id yet keeps it in
        /// pendDestroyedSpawnedPrefabs.
        /// </summary>
        public void DestroyNetworkObjectBatch(List<HawkNetworkObject> networkObjects, bool bDestroyLocally = false)
        {
            if (!IsServer() || networkObjects == null || networkObjects.Count == 0) { return; }
            
            destroyBatchCache.pendNetworkObjectIDs.Clear();
            for(int i = 0; i < networkObjects.Count; i++)
            {
                destroyBatchCache.pendNetworkObjectIDs.Add(networkObjects[i].GetNetworkID());
            }

            var data = destroyBatchCache.SerializeNonAlloc();
            HawkSendMessageOthers(HawkDeliveryMethod.Reliable, (byte)HawkMessageID.DESTROYBATCH, data);

            // When false, the server's own instances stay in place.
            if(bDestroyLocally)
            {
                for(int i = 0; i < networkObjects.Count; i++)
                {
                    Destroy(networkObjects[i].GetNetworkBehaviour().gameObject);
                }
            }
        }

        #endregion

        #region Scene Managment

        private void OnPlayerLoadedScene(HawkConnection connection, LoadUnloadSceneData sceneData)
        {
            onPlayerLoadedScene?.Invoke(connection, sceneData);
        }

        private void OnPlayerUnloadedScene(HawkConnection connection, LoadUnloadSceneData sceneData)
        {
            onPlayerUnloadedScene?.Invoke(connection, sceneData);
        }

        /// <summary>
        /// Records every scene load made through HawkSceneManager in loadedScenes; OnSetupPlayer
        /// sends the first entry as the active scene. With auto switching on, the server tells
        /// clients to load the scene, and a client tells the server it has loaded it.
        /// </summary>
        private void OnHawkLoadScene(LoadUnloadSceneData sceneData)
        {
            loadedScenes.Add(sceneData);

            if (bAutoSceneSwitching && IsConnected())
            {
                var data = sceneData.SerializeNonAlloc();
                if (IsServer())
                {
                    HawkSendMessageOthers(HawkDeliveryMethod.Reliable, (byte)HawkMessageID.SCENE_LOADED, data);
                }
                else
                {
                    HawkSendMessageServer(HawkDeliveryMethod.Reliable, (byte)HawkMessageID.SCENE_LOADED, data);
                }
            }
        }

        /// <summary>
        /// Removes the newest loadedScenes entry with the same raw path and announces the unload.
        /// It also drops the scene's registered behaviours, so OnSetupPlayer stops advertising
        /// them.
        /// </summary>
        private void OnHawkUnloadScene(LoadUnloadSceneData sceneData, string scenePath)
        {
            string path = sceneData.GetPathRaw();

            if(loadedScenes.Count > 0)
            {
                for (int i = loadedScenes.Count - 1; i >= 0; i--)
                {
                    if (loadedScenes[i].GetPathRaw() == path)
                    {
                        loadedScenes.RemoveAt(i);
                        break;
                    }
                }
            }

            if (bAutoSceneSwitching)
            {
                var data = sceneData.SerializeNonAlloc();
                if (IsServer())
                {
                    HawkSendMessageOthers(HawkDeliveryMethod.Reliable, (byte)HawkMessageID.SCENE_UNLOADED, data);
                }
                else
                {
                    HawkSendMessageServer(HawkDeliveryMethod.Reliable, (byte)HawkMessageID.SCENE_UNLOADED, data);
                }
            }

            // Keys in sceneNetworkBehaviours are the hash of the scene path.
            // RegisterNetworkBehaviours and OnSceneUnloaded compute the same key.
            var sceneHashCode = scenePath.GetHashCode();
            if(sceneNetworkBehaviours.TryGetValue(sceneHashCode, out List<HawkNetworkBehaviour> networkBehaviours))
            {
                networkBehaviours.Clear();
                sceneNetworkBehaviours.Remove(sceneHashCode);
            }
        }

        /// <summary>
        /// Lists reused to avoid allocating each time a loaded scene is scanned.
        /// </summary>
        List<GameObject> rootGameObjectsCache = new List<GameObject>();
        List<HawkNetworkBehaviour> sceneLoadBehavioursCache = new List<HawkNetworkBehaviour>();
        List<HawkNetworkBehaviour> sceneLoadBehavioursAllCache = new List<HawkNetworkBehaviour>();

        /// <summary>
        /// Collects every HawkNetworkBehaviour under every root object, inactive ones included, in
        /// hierarchy order. They are queued for registration under this scene, and this order is
        /// where the registration batch starts from.
        /// </summary>
        private void InitalizeScene(Scene scene)
        {
            sceneLoadBehavioursAllCache.Clear();

            rootGameObjectsCache.Clear();
            scene.GetRootGameObjects(rootGameObjectsCache);
            for (int i = 0; i < rootGameObjectsCache.Count; i++)
            {
                var rootGameObject = rootGameObjectsCache[i];

                sceneLoadBehavioursCache.Clear();
                rootGameObject.GetComponentsInChildren<HawkNetworkBehaviour>(true, sceneLoadBehavioursCache);
                sceneLoadBehavioursAllCache.AddRange(sceneLoadBehavioursCache);
            }

            RegisterNetworkBehaviours(scene, sceneLoadBehavioursAllCache);
        }

        /// <summary>
        /// A Single load wipes all per-scene state, since every earlier scene is gone: objects,
        /// loadedScenes entries for other scenes, pending registrations and, on the server,
        /// destroyed-object records. It also ends a server scene change. An additive load only
        /// registers the new scene.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode loadMode)
        {
            if(loadMode == LoadSceneMode.Single)
            {
                networkObjectsMap.Clear();
                networkObjects.Clear();
                // Keeps only the entry for the scene just loaded and drops the entries
                // OnHawkLoadScene recorded for earlier scenes.
                loadedScenes.RemoveAll(x => x.GetLoadedScene() != scene);
                notRegisteredSceneNetworkBehaviours.Clear();
                if (IsServer())
                {
                    destroyedSceneObjectsUniqueSceneCode.Clear();
                }

                ServerEndActiveSceneLoading();
            }

            InitalizeScene(scene);

            // Sets the flush flag, which opens the gates in RegisterNetworkBehavioursBatch and in
            // the per-frame updates once a scene has finished loading.
            if (bAutoSceneSwitching && IsConnected())
            {
                Flush();
            }
        }

        /// <summary>
        /// Cancels all registration work for the scene. A registration in flight loses its instance
        /// entry, so its completion callback and the final add in
        /// RegisterSceneNetworkBehavioursBatch do nothing. Behaviours still queued, and client
        /// objects waiting for this scene, are discarded.
        /// </summary>
        private void OnSceneUnloaded(Scene scene)
        {
            var sceneHashCode = scene.path.GetHashCode();

            registeringSceneBehavioursInstances.RemoveAll(x => x.Key == sceneHashCode);

            var notRegisteredIndex = notRegisteredSceneNetworkBehaviours.FindIndex(x => x.Key == sceneHashCode);
            if (notRegisteredIndex >= 0)
            {
                notRegisteredSceneNetworkBehaviours.RemoveAt(notRegisteredIndex);
            }

            pendNetworkObjects.RemoveAll(x => x.GetOriginalSceneHashCode() == sceneHashCode);

            var hashCode = scene.path.GetHashCode();

            // A connected client keeps its destroyed-object list for the scene. The ids received
            // from the server stay until UpdateClientDestroyedSceneObjects applies them.
            if (IsServer() || !IsConnected())
            {
                destroyedSceneObjectsUniqueSceneCode.Remove(hashCode);
            }

            sceneNetworkBehaviours.Remove(hashCode);
        }

        /// <summary>
        /// Guarded so repeated pre-load callbacks within one change raise the start only once. A
        /// pending finish coroutine from an earlier change is stopped and its handle cleared, which
        /// lets ServerEndActiveSceneLoading start a new one.
        /// </summary>
        private void ServerStartActiveSceneLoading()
        {
            if (bIsServerActiveSceneLoading) { return; }
            if (!IsServer()) { return; }

            bIsServerActiveSceneLoading = true;

            if(serverActiveSceneFinishedCoroutine != null)
            {
                StopCoroutine(serverActiveSceneFinishedCoroutine);
                serverActiveSceneFinishedCoroutine = null;
            }

            OnServerStartedLoadingScenes();
            HawkSendMessageOthers(HawkDeliveryMethod.Reliable, (byte)HawkMessageID.ACTIVESCENECHANGINGSTART, default);
        }

        /// <summary>
        /// Called from OnSceneLoaded for Single loads; it runs on the server or when not connected.
        /// The finish is not signalled at once but through a coroutine that waits for all
        /// asynchronous scene loads.
        /// </summary>
        private void ServerEndActiveSceneLoading()
        {
            if (!bIsServerActiveSceneLoading) { return; }
            if (!IsServer() && IsConnected()) { return; }

            bIsServerActiveSceneLoading = false;

            if (serverActiveSceneFinishedCoroutine == null)
            {
                serverActiveSceneFinishedCoroutine = StartCoroutine(InvokeServerEndActiveSceneChanging());
            }
        }

        /// <summary>
        /// Sends a newly accepted remote player what already exists, in this order: scene object
        /// ids per scene, spawned prefabs, destroyed scene objects, the loaded scene list, and any
        /// open scene change. The local connection needs none of it.
        /// </summary>
        protected virtual void OnSetupPlayer(HawkConnection connection)
        {
            if (connection.Me) { return; }

            foreach (var pair in sceneNetworkBehaviours)
            {
                GetSceneObjectsMessage(ref sceneObjectsMessageCache, pair.Key, pair.Value);
                var payload = sceneObjectsMessageCache.SerializeNonAlloc();
                HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageID.SCENEOBJECTS, payload, connection);
            }

            for(int i = 0; i < spawnedNetworkBehaviours.Count; i++)
            {
                var spawnedNetworkBehaviour = spawnedNetworkBehaviours[i];
                // Entries destroyed since they were spawned fail the Unity null check and are
                // skipped.
                if (spawnedNetworkBehaviour)
                {
                    var spawnMessage = spawnedNetworkBehaviour.GetSpawnNetworkPrefabMessage();
                    var payload = spawnMessage.SerializeNonAlloc();
                    HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageID.SPAWNOBJECT, payload, connection);
                }
            }

            if(destroyedSceneObjectsUniqueSceneCode.Count > 0)
            {
                // Destroyed ids go out in messages of at most five per scene. Example: 12 ids for
                // one scene give three messages of 5, 5 and 2 ids. The list is cleared after each
                // send, so ids never mix between scenes.
                List<int> objectids = new List<int>(5);
                var pairs = destroyedSceneObjectsUniqueSceneCode; 
                foreach (var pair in pairs)
                {
                    for(int i = 0; i < pair.Value.Count; i++)
                    {
                        objectids.Add(pair.Value[i]);
                        if (objectids.Count >= 5)
                        {
                            OnSetupPlayer_SendDestroyObjects(connection, pair.Key, objectids);
                            objectids.Clear();
                        }
                    }

                    if(objectids.Count > 0)
                    {
                        OnSetupPlayer_SendDestroyObjects(connection, pair.Key, objectids);
                        objectids.Clear();
                    }
                }
            }

            // loadedScenes[0] becomes the active scene and the rest are sent as additive. With no
            // scene recorded, an empty LoadUnloadSceneData is still sent in the else branch.
            // OnHandleMessage_SceneBatch loads nothing unless the active scene data passes
            // IsValid.
            if (loadedScenes.Count > 0)
            {
                sceneBatchMessageCache.activeSceneData = loadedScenes[0];
                sceneBatchMessageCache.additiveScenesData.Clear();
                for (int i = 1; i < loadedScenes.Count; i++)
                {
                    sceneBatchMessageCache.additiveScenesData.Add(loadedScenes[i]);
                }
                var payload = sceneBatchMessageCache.SerializeNonAlloc();
                HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageID.SCENEBATCH, payload, connection);
            }
            else 
            {
                sceneBatchMessageCache.activeSceneData = new LoadUnloadSceneData();
                sceneBatchMessageCache.additiveScenesData.Clear();
                var payload = sceneBatchMessageCache.SerializeNonAlloc();
                HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageID.SCENEBATCH, payload, connection);
            }

            if (bIsServerActiveSceneLoading)
            {
                HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageID.ACTIVESCENECHANGINGSTART, default, connection);
            }
        }

        #region Destroy Scene Objects Methods
        /// <summary>
        /// sceneIndex is filled with the scene path hash key from
        /// destroyedSceneObjectsUniqueSceneCode, and the client stores the ids under that same key.
        /// </summary>
        private void OnSetupPlayer_SendDestroyObjects(HawkConnection connection, int sceneIndex, List<int> objectids)
        {
            HawkScenesDestroyObjects message = new HawkScenesDestroyObjects()
            {
                sceneIndex = sceneIndex
            };
            message.uniqueSceneCodes.AddRange(objectids);

            var payload = message.SerializeNonAlloc();
            HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageID.SCENES_DESTROYOBJECTS, payload, connection);
        }
        #endregion

        #region Active Scene Loading

        /// <summary>
        /// These two are paired through bIsServerLoadingScenes: each start is followed by at most
        /// one finish, on server and clients alike.
        /// </summary>
        private void OnServerStartedLoadingScenes()
        {
            if (bIsServerLoadingScenes) { return; }

            bIsServerLoadingScenes = true;
            onActiveSceneChangingStarted?.Invoke();
        }

        private void OnServerFinishedLoadingScenes()
        {
            if (!bIsServerLoadingScenes) { return; }

            bIsServerLoadingScenes = false;
            onActiveSceneChangingFinished?.Invoke();
        }

        /// <summary>
        /// Waits 0.3 s, then polls every 0.3 s until HawkSceneManager reports no pending async
        /// load. This way, additive scenes queued after the active one are included before clients
        /// are told the change is over.
        /// </summary>
        private IEnumerator InvokeServerEndActiveSceneChanging()
        {
            WaitForSeconds seconds = new WaitForSeconds(0.3f);
            yield return seconds;

            while (!HawkSceneManager.HasFinishedAllSceneAsyncLoading())
            {
                yield return seconds;
            }

            OnServerFinishedLoadingScenes();
            HawkSendMessageOthers(HawkDeliveryMethod.Reliable, (byte)HawkMessageID.ACTIVESCENECHANGINGFINISHED, default);
        }
        #endregion

        #endregion

        #endregion

        #region Send-Recieve Messages
        /// <summary>
        /// Last measured round trip in milliseconds; it stays 0 on the server.
        /// </summary>
        protected uint ping;
        protected ulong sendBytes;
        protected ulong recievesBytes;
        /// <summary>
        /// Time of the last TIMESTEP broadcast on the server, or of the last ALIVE on a client. One
        /// field serves both because only one of the two updates runs on a given machine.
        /// </summary>
        protected float time;

        protected ulong reliablePacketsSentTotal;
        protected ulong unreliablePacketsSentTotal;
        protected ulong reliablePacketsTotalBatched;
        protected ulong unreliablePacketsTotalBatched;

        /// <summary>
        /// On the server this is the source of truth. Clients overwrite it with the
        /// SERVERINFORMATION sent by the host.
        /// </summary>
        protected HawkServerInformationMessage serverInformation;

        private Dictionary<HawkConnection, QueuePacketsData>[] queuedPackets;
        private HawkQueuedMessagesMessage queuedMessagesCache_Send = new HawkQueuedMessagesMessage(0);
        private HawkQueuedMessagesMessage queuedMessagesCache_Recieve = new HawkQueuedMessagesMessage(HawkNetworkManager.QUEUEDPACKET_MTU_RELIABLE);

        /// <summary>
        /// Entry point for raw bytes from the transport. It counts the bytes, unwraps the id and
        /// payload from the base message, and dispatches.
        /// </summary>
        protected void OnMessageRecieved(HawkConnection sender, ArraySegment<byte> data)
        {
            recievesBytes += (ulong)data.Count;
            messageCache = messageCache.Deserialize(data);

            OnHawkMessageRecieved(sender, messageCache);
        }

        private void OnHawkMessageRecieved(HawkConnection sender, HawkBaseMessage baseMessage)
        {
            OnReadMessage(sender, baseMessage.messageid, baseMessage.payload);
        }

        /// <summary>
        /// Dispatch for all messages, remote or local. Every message refreshes the sender's timeout
        /// clock before any filtering.
        /// </summary>
        private void OnReadMessage(HawkConnection sender, int messageid, ArraySegment<byte> data)
        {
            if (sender == null) { return; }

            sender.lastMessageTime = Time.time;

            // On the server, a remote connection that has not authenticated may only send the
            // handshake messages listed in IsPreAuthenticationMessage. Anything else is dropped
            // silently.
            if (IsServer() && !sender.Me && !sender.Authenticated && !IsPreAuthenticationMessage(messageid))
            {
                return;
            }

            // Ids above 100 belong to the game layer and bypass the switch. Ids up to 100 are
            // handled as HawkMessageID, and unknown ones in that range are ignored.
            if (messageid > 100)
            {
                onMessageRecieved?.Invoke(sender, messageid, data);
                return;
            }

            switch ((HawkMessageID)messageid)
            {
                case HawkMessageID.ACTIVESCENECHANGINGSTART:
                    OnHandleMessage_ActiveSceneChanging_Started(sender, data);
                    break;
                case HawkMessageID.ACTIVESCENECHANGINGFINISHED:
                    OnHandleMessage_ActiveSceneChanging_Finished(sender, data);
                    break;
                case HawkMessageID.QUEUED_MESSAGES:
                    OnHandleMessage_QueuedMessages(sender, data);
                    break;
                case HawkMessageID.SERVERINFORMATION:
                    OnHandleMessage_ServerInformation(sender, data);
                    break;
                case HawkMessageID.KICK:
                    OnHandleMessage_Kick(sender, data);
                    break;
                case HawkMessageID.PLAYERINFO:
                    OnHandleMessage_PlayerInfo(sender, data);
                    break;
                case HawkMessageID.AUTHENTICATOR_REJECTREASON:
                    OnHandleMessage_AuthenticateRejectReason(sender, data);
                    break;
                case HawkMessageID.DESTROYBATCH:
                    OnHandleMessage_DestroyNetworkObjectBatch(sender, data);
                    break;
                case HawkMessageID.AUTHENTICATOR:
                    OnHandleMessage_Authenticator(sender, data);
                    break;
                case HawkMessageID.TIMESTEP:
                    OnHandleMessage_Timestep(sender, data);
                    break;
                case HawkMessageID.ALIVE:
                    //Nothing really just keeps alive
                    break;
                case HawkMessageID.SYNCVAR:
                    OnHandleMessage_NetworkObject(sender, data);
                    break;
                case HawkMessageID.SPAWNOBJECT:
                    OnHandleMessage_SpawnNetworkPrefab(sender, data);
                    break;
                case HawkMessageID.PINGPONG:
                    OnHandleMessage_PingPong(sender, data);
                    break;
                case HawkMessageID.ACCEPT:
                    OnHandleMessage_Accepted(sender, data);
                    break;
                case HawkMessageID.SCENEOBJECTS:
                    OnHandleMessage_SceneObjects(sender, data);
                    break;
                case HawkMessageID.SCENEBATCH:
                    OnHandleMessage_SceneBatch(sender, data);
                    break;
                case HawkMessageID.SCENES_DESTROYOBJECTS:
                    OnHandleMessage_ScenesDestroyObjects(sender, data);
                    break;
                case HawkMessageID.SCENE_LOADED:
                    OnHandleMessage_SceneLoaded(sender, data);
                    break;
                case HawkMessageID.SCENE_UNLOADED:
                    OnHandleMessage_SceneUnloaded(sender, data);
                    break;
            }
        }

        /// <summary>
        /// The handshake whitelist: the challenge exchange, batches, player info, keep-alive and
        /// ping. QUEUED_MESSAGES is allowed because each message inside it goes back through
        /// OnReadMessage and is filtered on its own.
        /// </summary>
        private static bool IsPreAuthenticationMessage(int messageid)
        {
            switch ((HawkMessageID)messageid)
            {
                case HawkMessageID.AUTHENTICATOR:
                case HawkMessageID.QUEUED_MESSAGES:
                case HawkMessageID.PLAYERINFO:
                case HawkMessageID.ALIVE:
                case HawkMessageID.PINGPONG:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Clients stop registration and spawning until the new scenes are loaded and flushed.
        /// </summary>
        private void OnHandleMessage_ActiveSceneChanging_Started(HawkConnection sender, ArraySegment<byte> data)
        {
            bNetworkFlush = false;
            OnServerStartedLoadingScenes();
        }

        private void OnHandleMessage_ActiveSceneChanging_Finished(HawkConnection sender, ArraySegment<byte> data)
        {
            OnServerFinishedLoadingScenes();
        }

        /// <summary>
        /// Unpacks a batch built by SendQueuedMessage and dispatches each inner message with the
        /// same sender. The shared reader and cache are not reentrant, so a batch nested inside a
        /// batch is refused and logged. The flag is reset in finally so an exception cannot leave
        /// it set.
        /// </summary>
        private void OnHandleMessage_QueuedMessages(HawkConnection sender, ArraySegment<byte> data)
        {
            if (!bReadingQueuedMessage)
            {
                bReadingQueuedMessage = true;
                try
                {
                    queuedReader.SeekZero();
                    queuedReader.Set(data);
                    queuedMessagesCache_Recieve.Deserialize(queuedReader);
                    for (int i = 0; i < queuedMessagesCache_Recieve.messages.Count; i++)
                    {
                        OnHawkMessageRecieved(sender, queuedMessagesCache_Recieve.messages[i]);
                    }
                }
                catch(Exception ex)
                {
                    Debug.LogError(ex);
                }
                finally
                { 
                    bReadingQueuedMessage = false;
                }
            }
            else
            {
                Debug.LogError("Something has gone wrong with reading a Queued message: This could be that you have read a queued messaged inside a queued message");
            }
        }

        private void OnHandleMessage_ServerInformation(HawkConnection sender, ArraySegment<byte> data)
        {
            // Only the host may update server information; a copy arriving from any other
            // connection is ignored.
            if (!sender.IsHost) { return; }
            serverInformation = serverInformation.Deserialize(data);
        }

        private void OnHandleMessage_Kick(HawkConnection sender, ArraySegment<byte> data)
        {
            // A kick from any connection other than the host is ignored, so only the server can
            // kick.
            if (sender.IsHost)
            {
                var message = data.Deserialize<HawkPlayerKickMessage>();
                OnKicked(message.reason);
                Disconnect();
            }
        }
        /// <summary>
        /// One handler for three roles. A client receiving it from the server answers with its
        /// name. The server receiving it from its own connection uses its local name. The server
        /// receiving it from an authenticated client reads the name from the payload. Both server
        /// cases end in OnPlayerAccepted.
        /// </summary>
        private void OnHandleMessage_PlayerInfo(HawkConnection sender, ArraySegment<byte> data)
        {
            // Repeats the gate in OnReadMessage, since PLAYERINFO is on the pre-authentication
            // whitelist and could arrive before authentication.
            if (IsServer() && !sender.Authenticated)
            {
                return;
            }

            HawkPlayerInfoMessage playerInfo = new HawkPlayerInfoMessage();

            if ((IsServer() && sender.Me) || !IsServer())
            {
                playerInfo.PlayerName = GetMyPlayerName();
                if (!IsServer())
                {
                    var payload = playerInfo.SerializeNonAlloc();
                    HawkSendMessageServer(HawkDeliveryMethod.Reliable, (byte)HawkMessageID.PLAYERINFO, payload);
                }
            }

            if (IsServer())
            {
                if (!sender.Me)
                {
                    // Local delivery carries an empty payload, so only remote payloads are
                    // deserialized.
                    playerInfo = playerInfo.Deserialize(data);
                }
                sender.Name = playerInfo.PlayerName;
                Debug.Log("PlayerInfo recieved: " + sender.Name);

                OnPlayerAccepted(sender);
            }
        }

        private void OnHandleMessage_AuthenticateRejectReason(HawkConnection sender, ArraySegment<byte> data)
        {
            // The server never receives rejections. Clients pass the reason to the authenticator,
            // if one is set.
            if (IsServer())
            {
                return;
            }

            if (authenticator != null)
            {
                authenticator.ClientHandleReject(this, sender, data);
            }
        }

        /// <summary>
        /// Client only. Known objects are destroyed at once. Ids not created yet, such as prefabs
        /// still instantiating, are remembered and destroyed by Assign when those objects appear.
        /// </summary>
        private void OnHandleMessage_DestroyNetworkObjectBatch(HawkConnection sender, ArraySegment<byte> data)
        {
            if (IsServer()) { return; }

            destroyBatchCache = destroyBatchCache.Deserialize(data);
            for (int i = 0; i < destroyBatchCache.pendNetworkObjectIDs.Count; i++)
            {
                uint networkid = destroyBatchCache.pendNetworkObjectIDs[i];
                var networkObject = FindNetworkObject(networkid);
                if (networkObject != null && networkObject.GetNetworkBehaviour())
                {
                    Destroy(networkObject.GetNetworkBehaviour().gameObject);
                }
                else
                {
                    pendDestroyedSpawnedPrefabs.Add(networkid);
                }
            }
        }

        HawkTimestepMessage timestepCache;
        /// <summary>
        /// Client only: resets the local timestep from the server's value, which
        /// UpdateServerTimestep sends each second.
        /// </summary>
        private void OnHandleMessage_Timestep(HawkConnection sender, ArraySegment<byte> data)
        {
            if (IsServer()) { return; }

            timestepCache = timestepCache.Deserialize(data);

            timeManager.SetStartTime(timestepCache.timestep);
        }

        /// <summary>
        /// The server echoes the payload straight back on the unreliable channel; the client turns
        /// the elapsed stopwatch time into ping. Example: an echo after 85 ms sets ping to 85 and
        /// raises onPing(85). An echo that arrives when no ping is running is ignored.
        /// </summary>
        private void OnHandleMessage_PingPong(HawkConnection sender, ArraySegment<byte> data)
        {
            if (sender == null || sender.Me || pingStopwatch == null) { return; }

            if (IsServer())
            {
                HawkSendMessage(HawkDeliveryMethod.Unreliable, (byte)HawkMessageID.PINGPONG, data, sender);
            }
            else
            {
                if (pingStopwatch.IsRunning)
                {
                    pingStopwatch.Stop();
                    ping = (uint)pingStopwatch.ElapsedMilliseconds;
                    pingStopwatch.Reset();

                    onPing?.Invoke(ping);
                }
            }
        }

        private void OnHandleMessage_ScenesDestroyObjects(HawkConnection sender, ArraySegment<byte> data)
        {
            //Existing scene destroyed
            if (IsServer()) { return; }

            // Client only. The ids are merged into any list already held for the scene and are
            // applied by UpdateClientDestroyedSceneObjects once the scenes are registered.
            HawkScenesDestroyObjects message = data.Deserialize<HawkScenesDestroyObjects>();
            if(destroyedSceneObjectsUniqueSceneCode.TryGetValue(message.sceneIndex, out List<int> objectids))
            {
                objectids.AddRange(message.uniqueSceneCodes);
            }
            else
            {
                destroyedSceneObjectsUniqueSceneCode.Add(message.sceneIndex, message.uniqueSceneCodes);
            }
        }
        HawkSceneBatchMessage sceneBatchMessageCache = new HawkSceneBatchMessage();
        /// <summary>
        /// Client handling of the host's scene list: the active scene, then each additive one, is
        /// requested from HawkSceneManager. If nothing is pending afterwards, the flush flag is set
        /// here. Otherwise OnSceneLoaded sets it, when auto switching is on.
        /// </summary>
        private void OnHandleMessage_SceneBatch(HawkConnection sender, ArraySegment<byte> data)
        {
            //A batch of scenes
            if (!sender.IsHost) { return; }

            bNetworkFlush = false;
            sceneBatchMessageCache.Deserialize(data);

            if (sceneBatchMessageCache.activeSceneData.IsValid())
            {
                HawkSceneManager.LoadSceneAsync(sceneBatchMessageCache.activeSceneData);

                for (int i = 0; i < sceneBatchMessageCache.additiveScenesData.Count; i++)
                {
                    HawkSceneManager.LoadSceneAsync(sceneBatchMessageCache.additiveScenesData[i]);
                }
            }

            if (HawkSceneManager.HasFinishedAllSceneAsyncLoading())
            {
                Flush();
            }
        }

        private void OnHandleMessage_SceneUnloaded(HawkConnection sender, ArraySegment<byte> data)
        {
            // On the server this is a client's report and only raises onPlayerUnloadedScene. A
            // client unloads the scene the server names.
            LoadUnloadSceneData message = data.Deserialize<LoadUnloadSceneData>();

            if (IsServer())
            {
                OnPlayerUnloadedScene(sender, message);
            }
            else
            {
                HawkSceneManager.UnloadSceneAsync(message);
            }
        }

        private void OnHandleMessage_SceneLoaded(HawkConnection sender, ArraySegment<byte> data)
        {
            LoadUnloadSceneData message = data.Deserialize<LoadUnloadSceneData>();

            if (IsServer())
            {
                OnPlayerLoadedScene(sender, message);
            }
            else
            {
                // A Single load replaces every scene, so registration pauses until the load
                // completes and OnSceneLoaded sets the flag again.
                if(message.loadMode == LoadSceneMode.Single)
                {
                    bNetworkFlush = false;
                }
                HawkSceneManager.LoadSceneAsync(message);
            }
        }

        HawkNetworkObjectLocalMessage localMessageCache;
        /// <summary>
        /// Routes SYNCVAR messages to the object with the given network id. An exception in that
        /// object's handler is logged with its id and behaviour and does not stop message
        /// processing.
        /// </summary>
        private void OnHandleMessage_NetworkObject(HawkConnection sender, ArraySegment<byte> data)
        {
            localMessageCache = localMessageCache.Deserialize(data);

            HawkNetworkObject networkObject = FindNetworkObject(localMessageCache.networkid);

            if (networkObject != null)
            {
                try
                {
                    networkObject.ReceivePacket(sender, localMessageCache);
                }
                catch(Exception ex)
                {
                    Debug.LogError("Networkid: " + networkObject.GetNetworkID() + "  Behaviour: " + networkObject.GetNetworkBehaviour() + " " + ex.ToString());
                }
            }
            else if(localMessageCache.bReliable)
            {
                // A reliable message for an object that does not exist yet is held in
                // pendReliableNetworkObjectMessages and replayed by NetworkObjectInitialized;
                // unreliable ones are dropped. The payload is replaced with its Copy() before the
                // message is stored.
                var networkLocalMessageCache = localMessageCache;
                networkLocalMessageCache.payload = localMessageCache.payload.Copy();
                pendReliableNetworkObjectMessages.Add(networkLocalMessageCache);
            }
        }
           
        /// <summary>
        /// One message id serves both directions. From the host, it is a challenge the client
        /// answers. Otherwise it is a client's response, which the server verifies. Success
        /// continues with PLAYERINFO. Rejection sends the reason, treats authentication as failed
        /// 0.5 s later, and the kick that follows adds another 0.2 s.
        /// </summary>
        private void OnHandleMessage_Authenticator(HawkConnection sender, ArraySegment<byte> data)
        {
            if(authenticator == null) { return; }

            if (sender.IsHost)
            {
                Debug.Log("Handling Challenge From Server!");

                //Handle challenge from the server
                authenticator.ClientHandleChallenge(this, sender, data, (ArraySegment<byte> x)=> 
                {
                    HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageID.AUTHENTICATOR, x, sender);
                });
            }
            else
            {
                Debug.Log("Recieved Challenge Response From Client!");

                //Handle challenge response from the client
                authenticator.ServerVerifyChallengeResponse(this, sender, data, (player) => 
                {
                    OnAuthenticationSucceeded(player);
                }, (rejectPlayer, rejectReason)=> 
                {
                    HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageID.AUTHENTICATOR_REJECTREASON, rejectReason, rejectPlayer);
                    StartCoroutine(NetworkCoroutine.Wait(0.5f, () => { OnAuthenticationFailed(rejectPlayer); }));
                });
            }
        }

        private void OnHandleMessage_SpawnNetworkPrefab(HawkConnection sender, ArraySegment<byte> data)
        {
            // Spawns are not run at once. UpdatePendSpawnedPrefabs runs them after the client has
            // flushed, so they happen after scene loading.
            if (IsServer()) { return; }

            var message = data.Deserialize<HawkSpawnNetworkPrefab>();
            pendPrefabs.Add(message);
        }
        List<HawkNetworkBehaviour> instantiateCache = new List<HawkNetworkBehaviour>(10);
        /// <summary>
        /// Instantiates a registered prefab through Addressables at the server's position and
        /// rotation. Each HawkNetworkBehaviour in the instance, inactive ones included, gets id
        /// networkid + i. Example: networkid 40 with three behaviours gives 40, 41 and 42. This
        /// matches the server only if its objects were numbered consecutively in the same child
        /// order.
        /// </summary>
        private void SpawnNetworkPrefabMessage(HawkSpawnNetworkPrefab message)
        {
            if(registeredNetworkBehavioursDic.TryGetValue(message.prefabAssetid, out AssetReference assetReference))
            {
                Vector3 position = message.position;
                Quaternion rotation = message.rotation;
                uint networkid = message.networkid;
                var assetHandle = assetReference.InstantiateAsync(position, rotation);
                assetHandle.Completed += (x)=> 
                {
                    if (x.Status == AsyncOperationStatus.Succeeded)
                    {
                        var prefab = x.Result;

                        instantiateCache.Clear();
                        prefab.GetComponentsInChildren<HawkNetworkBehaviour>(true, instantiateCache);

                        int count = instantiateCache.Count;
                        for (int i = 0; i < count; i++)
                        {
                            var networkBehaviour = instantiateCache[i];
                            if (networkBehaviour)
                            {
                                HawkNetworkObject networkObject = new HawkNetworkObject(this, networkBehaviour, networkid + (uint)i);
                                if (networkObject != null)
                                {
                                    networkObject.ForceSetOwner(message.bIsOwner);
                                    networkBehaviour.Initialize(networkObject);
                                    networkObject.ForceSetOwner(message.bIsOwner);
                                }
                            }
                        }
                    }
                };
            }
            else
            {
                // An unregistered asset id is logged and the spawn is lost, so both sides must
                // register the same prefabs through RegisterPrefab.
                Debug.LogError("Prefab assetid: " + message.prefabAssetid + " is not registered");
            }
        }

        private void OnHandleMessage_Accepted(HawkConnection sender, ArraySegment<byte> data)
        {
            OnConnect();
        }

        HawkSceneObjectsMessage sceneObjectsMessageCache = new HawkSceneObjectsMessage();
        /// <summary>
        /// Client-only counterpart of RegisterSceneNetworkBehavioursBatch. Each network id and
        /// unique scene code pair is matched against behaviours already waiting for that scene
        /// hash. A match is initialized right away. Otherwise a placeholder HawkNetworkObject waits
        /// in pendNetworkObjects until a behaviour in that scene receives that code.
        /// </summary>
        private void OnHandleMessage_SceneObjects(HawkConnection sender, ArraySegment<byte> data)
        {
            //SceneObjects recieved
            if (IsServer()) { return; }

            sceneObjectsMessageCache.Deserialize(data);
            if (sceneObjectsMessageCache != null)
            {
                for (int i = 0; i < sceneObjectsMessageCache.networkids.Count; i++)
                {
                    uint networkid = sceneObjectsMessageCache.networkids[i];
                    int unqiueSceneCode = sceneObjectsMessageCache.unqiueSceneCodes[i];

                    var pendNetworkBehaviourIndex = pendNetworkBehaviours.FindIndex(x => x.GetOriginalSceneHashCode() == sceneObjectsMessageCache.sceneHash && x.GetUniqueSceneCode() == unqiueSceneCode);

                    if (pendNetworkBehaviourIndex >= 0)
                    {
                        HawkNetworkBehaviour pendNetworkBehaviour = pendNetworkBehaviours[pendNetworkBehaviourIndex];
                        pendNetworkBehaviours.RemoveAt(pendNetworkBehaviourIndex);

                        //Plug Network Behaviour
                        HawkNetworkObject networkObject = new HawkNetworkObject(this, pendNetworkBehaviour, networkid);
                        if (networkObject != null)
                        {
                            pendNetworkBehaviour.Initialize(networkObject);
                        }
                    }
                    else
                    {
                        HawkNetworkObject networkObject = new HawkNetworkObject(this, networkid, unqiueSceneCode, sceneObjectsMessageCache.sceneHash);

                        pendNetworkObjects.Add(networkObject);
                    }
                }
            }
        }
        #endregion

        #region Spawn
        public void InstantiateNetworkPrefab(AssetReference assetReference, Action<HawkNetworkBehaviour> onComplete = null, Vector3? position = null, Quaternion? rotation = null, HawkConnection owner = null, bool bSendTransform = false)
        {
            // Parses the asset's GUID string and passes it to the Guid overload; a malformed GUID
            // makes Guid.Parse throw.
            InstantiateNetworkPrefab(Guid.Parse(assetReference.AssetGUID), onComplete, position, rotation, owner, bSendTransform);
        }

        /// <summary>
        /// Loads the registered asset, then calls the GameObject overload. Releasing the loaded
        /// asset is appended to onComplete, so it runs after the caller's callback whether the
        /// spawn succeeded or not. An unregistered guid reports null immediately.
        /// </summary>
        public void InstantiateNetworkPrefab(Guid guid, Action<HawkNetworkBehaviour> onComplete = null, Vector3? position = null, Quaternion? rotation = null, HawkConnection owner = null, bool bSendTransform = false)
        {
            AssetReference assetReference = GetNetworkAssetReference(guid);
            if (assetReference != null)
            {
                AddressablesManager.LoadAssetAsync_Fix(assetReference, (x) =>
                {
                    var networkPrefab = (x as GameObject).GetComponent<HawkNetworkBehaviour>();
                    onComplete += (instance) =>
                    {
                        AddressablesManager.ReleaseAssetAsync_Fix(assetReference);
                    };
                    InstantiateNetworkPrefab(networkPrefab.gameObject, onComplete, position, rotation, owner, bSendTransform);
                });
                return;
            }
            Debug.LogError("Error: AssetReference is null");

            onComplete?.Invoke(null);
        }

        public void InstantiateNonNetworkedPrefab(Guid guid, Action<HawkNetworkBehaviour> onComplete = null, Vector3? position = null, Quaternion? rotation = null)
        {
            AssetReference assetReference = GetNetworkAssetReference(guid);
            if (assetReference != null)
            {
                AddressablesManager.LoadAssetAsync_Fix(assetReference, (x) =>
                {
                    var networkPrefab = (x as GameObject).GetComponent<HawkNetworkBehaviour>();
                    onComplete += (instance) =>
                    {
                        AddressablesManager.ReleaseAssetAsync_Fix(assetReference);
                    };
                    InstantiateNonNetworkedPrefab(networkPrefab.gameObject, onComplete, position, rotation);
                });
                return;
            }
            Debug.LogError("Error: AssetReference is null");

            onComplete?.Invoke(null);
        }

        /// <summary>
        /// Makes a local-only copy. Each active HawkNetworkBehaviour in the instance gets
        /// FakeInitialize instead of a network object, and nothing is sent. The first behaviour
        /// found is reported. With none, an error is logged and null is reported, but the instance
        /// stays in the scene.
        /// </summary>
        public void InstantiateNonNetworkedPrefab(GameObject prefab, Action<HawkNetworkBehaviour> onComplete = null, Vector3? position = null, Quaternion? rotation = null)
        {
            Vector3 finalPosition = Vector3.zero;
            Quaternion finalRotation = Quaternion.identity;
            if (position != null)
            {
                finalPosition = position.Value;
            }
            if (rotation != null)
            {
                finalRotation = rotation.Value;
            }

            instantiateCache.Clear();
            GameObject prefabInstance = GameObject.Instantiate(prefab, finalPosition, finalRotation);
            if (prefabInstance)
            {
                prefabInstance.GetComponentsInChildren(instantiateCache);
                int count = instantiateCache.Count;
                for (int i = 0; i < count; i++)
                {
                    var networkBehaviour = instantiateCache[i];
                    if (networkBehaviour)
                    {
                        networkBehaviour.FakeInitialize();
                    }
                }
            }

            if (instantiateCache.Count > 0)
            {
                if (onComplete != null)
                {
                    onComplete(instantiateCache[0]);
                }
            }
            else
            {
                Debug.LogError(prefab.name + " doesn't contain a " + typeof(HawkNetworkBehaviour));
                if (onComplete != null)
                {
                    onComplete(null);
                }
            }
        }

        /// <summary>
        /// Server-only spawn. Each behaviour in the instance gets a new HawkNetworkObject with the
        /// given owner, and the first behaviour's id is sent in SPAWNOBJECT. That behaviour is kept
        /// in spawnedNetworkBehaviours so late joiners get it in OnSetupPlayer. Clients, an unknown
        /// owner, an unregistered prefab or a prefab without behaviours report null.
        /// </summary>
        public void InstantiateNetworkPrefab(GameObject prefab, Action<HawkNetworkBehaviour> onComplete = null, Vector3? position = null, Quaternion? rotation = null, HawkConnection owner = null, bool bSendTransform = false)
        {
            if (!prefab)
            {
                onComplete?.Invoke(null);
                return;
            }

            if (IsServer())
            {
                // A null owner means the server's own connection. An owner that is not an accepted
                // player fails the spawn.
                if(owner == null)
                {
                    owner = me;
                }
                else if(!players.Contains(owner))
                {
                    onComplete?.Invoke(null);
                    return;
                }

                var networkBehaviour = prefab.GetComponent<HawkNetworkBehaviour>();
                if (networkBehaviour)
                {
                    Guid assetid = networkBehaviour.GetAssetId();
                    if (!registeredNetworkBehavioursDic.ContainsKey(assetid))
                    {
                        Debug.LogError("Network Prefab is not registered " + prefab.name, prefab);
                        onComplete?.Invoke(null);
                        return;
                    }

                    Vector3 finalPosition = Vector3.zero;
                    Quaternion finalRotation = Quaternion.identity;
                    if(position != null)
                    {
                        finalPosition = position.Value;
                    }
                    if(rotation != null)
                    {
                        finalRotation = rotation.Value;
                    }

                    GameObject prefabInstance = GameObject.Instantiate(prefab, finalPosition, finalRotation);
                    if (prefabInstance)
                    {
                        prefabInstance.GetComponentsInChildren(true, instantiateCache);
                        int count = instantiateCache.Count;
                        if (count > 0)
                        {
                            for (int i = 0; i < count; i++)
                            {
                                var prefabNetworkBehaviour = instantiateCache[i];

                                if (prefabNetworkBehaviour)
                                {
                                    HawkNetworkObject networkObject = new HawkNetworkObject(this, prefabNetworkBehaviour);
                                    if (networkObject != null)
                                    {
                                        prefabNetworkBehaviour.SetSendTransform(bSendTransform);
                                        prefabNetworkBehaviour.SetIsSpawnedObject(true);
                                        networkObject.AssignOwnership(owner, false);
                                        prefabNetworkBehaviour.Initialize(networkObject);
                                        // The flag passed is owner.Me, which is true only when the
                                        // server's own connection owns the object. A remote owner
                                        // gets its true flag through its own SPAWNOBJECT copy.
                                        networkObject.ForceSetOwner(owner.Me);
                                    }
                                }
                            }
                        }
                        else
                        {
                            Debug.LogError(prefab.name + " doesn't contain a " + typeof(HawkNetworkBehaviour));
                            Destroy(prefabInstance);
                            onComplete?.Invoke(null);
                            return;
                        }

                        var behaviour = instantiateCache[0];
                        if (behaviour)
                        {
                            var networkObject = behaviour.networkObject;
                            if (networkObject != null)
                            {
                                var spawnNetworkPrefabMessage = new HawkSpawnNetworkPrefab()
                                {
                                    prefabAssetid = assetid,
                                    networkid = networkObject.GetNetworkID(),
                                    bSendTransform = bSendTransform,
                                    position = finalPosition,
                                    rotation = finalRotation,
                                    bIsOwner = false
                                };

                                // Everyone except the owner and the server itself receives the
                                // spawn with bIsOwner false. A remote owner gets a second copy
                                // with bIsOwner true below.
                                for(int i = 0; i < players.Count; i++)
                                {
                                    var connection = players[i];
                                    if (connection != owner && !connection.Me)
                                    {
                                        nonAllocConnections.Add(connection);
                                    }
                                }

                                spawnedNetworkBehaviours.Add(behaviour);
                                {
                                    var payload = spawnNetworkPrefabMessage.SerializeNonAlloc();
                                    HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageID.SPAWNOBJECT, payload, nonAllocConnections);
                                }
                                nonAllocConnections.Clear();

                                if (!owner.Me)
                                {
                                    spawnNetworkPrefabMessage.bIsOwner = true;
                                    var payload = spawnNetworkPrefabMessage.SerializeNonAlloc();
                                    HawkSendMessage(HawkDeliveryMethod.Reliable, (byte)HawkMessageID.SPAWNOBJECT, payload, owner);
                                }

                                onComplete?.Invoke(behaviour);
                                return;
                            }
                        }
                    }
                    else
                    {
                        Debug.LogError("NetworkPrefab " + prefab.name + " is not registered with the NetworkManager");
                    }
                }
            }

            onComplete?.Invoke(null);
        }

        public void HawkSendMessageServer(HawkDeliveryMethod deliveryMethod, byte messageid, ArraySegment<byte> payload)
        {
            // On the server, host is its own connection, so this becomes a local delivery through
            // OnReadMessage.
            HawkSendMessage(deliveryMethod, messageid, payload, host);
        }

        public void HawkSendMessageOthers(HawkDeliveryMethod deliveryMethod, byte messageid, ArraySegment<byte> payload, HawkConnection exceptConnection = null)
        {
            HawkSendMessageOthers(deliveryMethod, messageid, payload, true, exceptConnection);
        }
        List<HawkConnection> nonAllocConnections = new List<HawkConnection>(10);
        /// <summary>
        /// Targets accepted players only, so connections still authenticating receive nothing. The
        /// shared nonAllocConnections list is filled and then cleared around a single send.
        /// </summary>
        public void HawkSendMessageOthers(HawkDeliveryMethod deliveryMethod, byte messageid, ArraySegment<byte> payload, bool bQueuePacket, HawkConnection exceptConnection = null)
        {
            for (int i = 0; i < players.Count; i++)
            {
                var player = players[i];
                if (!player.Me && player != exceptConnection)
                {
                    nonAllocConnections.Add(player);
                }
            }

            HawkSendMessage(deliveryMethod, messageid, payload, nonAllocConnections, bQueuePacket);
            nonAllocConnections.Clear();
        }

        public void HawkSendMessageAll(HawkDeliveryMethod deliveryMethod, byte messageid, ArraySegment<byte> payload)
        {
            // players includes the local connection, which receives the message through
            // OnReadMessage.
            HawkSendMessage(deliveryMethod, messageid, payload, players);
        }

        public void HawkSendMessage(HawkDeliveryMethod deliveryMethod, byte messageid, ArraySegment<byte> payload, params HawkConnection[] connections)
        {
            HawkSendMessage(deliveryMethod, messageid, payload, (IList<HawkConnection>)connections);
        }

        HawkBaseMessage baseMessageCache = new HawkBaseMessage();
        public void HawkSendMessage(HawkDeliveryMethod deliveryMethod, byte messageid, ArraySegment<byte> payload, IList<HawkConnection> connections)
        {
            HawkSendMessage(deliveryMethod, messageid, payload, connections, true);
        }

        /// <summary>
        /// Serializes the id and payload once and sends the same bytes to each remote connection,
        /// skipping null entries. The local connection is served at most once, at the end, with the
        /// unserialized payload and me as the sender.
        /// </summary>
        public void HawkSendMessage(HawkDeliveryMethod deliveryMethod, byte messageid, ArraySegment<byte> payload, IList<HawkConnection> connections, bool bQueuePacket = true)
        {
            baseMessageCache.messageid = messageid;
            baseMessageCache.payload = payload;
            var data = baseMessageCache.SerializeNonAlloc();

            bool bLocalSend = false;
            for (int i = 0; i < connections.Count; i++)
            {
                var connection = connections[i];
                if (connection != null)
                {
                    if (!connection.Me)
                    {
                        Send(deliveryMethod, connections[i], data.Array, data.Count, bQueuePacket);
                    }
                    else
                    {
                        bLocalSend = true;
                    }
                }
            }

            if(bLocalSend)
            {
                OnReadMessage(me, messageid, payload);
            }
        }

        /// <summary>
        /// Nothing goes out offline or disconnected. With queuing on, a message smaller than the
        /// batch capacity is appended to the receiver's batch; a full batch is sent first and the
        /// message retried in the emptied batch. Messages at or above capacity, or for a receiver
        /// with no batch, go straight to DoSend. Only direct sends add to sendBytes.
        /// </summary>
        protected void Send(HawkDeliveryMethod deliveryMethod, HawkConnection receiver, byte[] data, int length, bool bQueuePacket = true)
        {
            if (bOffline || !IsConnected()) { return; }

            if (bQueuePacket)
            {
                if (queuedPackets[(byte)deliveryMethod].TryGetValue(receiver, out QueuePacketsData packetsData))
                {
                    bool bDataAppended = false;
                    if (length < packetsData.GetMaxMTU())
                    {
                        if (!packetsData.Append(data, length))
                        {
                            // Example with capacity 1200: a batch holding 1100 bytes cannot take a
                            // 300-byte message. The 1100 bytes are sent now, and the 300 bytes
                            // start the next batch.
                            SendQueuedMessage(deliveryMethod, receiver, packetsData);
                            packetsData.Clear();

                            if (packetsData.Append(data, length))
                            {
                                bDataAppended = true;
                            }
                            else
                            {
                                Debug.LogError("This shouldn't happen, trying to fit a packet into a batched packet failed when it is empty? - Going to send it normally");
                            }
                        }
                        else
                        {
                            bDataAppended = true;
                        }
                    }

                    if (bDataAppended)
                    {
                        if (deliveryMethod == HawkDeliveryMethod.Reliable) { reliablePacketsTotalBatched++; }
                        else { unreliablePacketsTotalBatched++; }

                        return;
                    }
                }
            }

            DoSend(deliveryMethod, receiver, data, length);

            if (deliveryMethod == HawkDeliveryMethod.Reliable) { reliablePacketsSentTotal++; }
            else { unreliablePacketsSentTotal++; }

            sendBytes += (ulong)length;
        }

        /// <summary>
        /// Transport hook implemented by subclasses; it receives the already serialized
        /// base-message bytes.
        /// </summary>
        protected abstract void DoSend(HawkDeliveryMethod deliveryMethod, HawkConnection receiver, byte[] data, int length);
        #endregion

        #region Operations

        /// <summary>
        /// Called when an object gets its network id. The map uses Dictionary.Add, so a duplicate
        /// id throws. Reliable messages that arrived before the object existed are replayed in
        /// arrival order with the host as sender; RemoveAt(i--) keeps the loop on the next
        /// unchecked message.
        /// </summary>
        public void NetworkObjectInitialized(HawkNetworkObject networkObject)
        {
            uint networkid = networkObject.GetNetworkID();
            networkObjects.Add(networkObject);
            networkObjectsMap.Add(networkid, networkObject);

            for (int i = 0; i < pendReliableNetworkObjectMessages.Count; i++)
            {
                HawkNetworkObjectLocalMessage message = pendReliableNetworkObjectMessages[i];
                if (message.networkid == networkid)
                {
                    networkObject.ReceivePacket(host, message);
                    pendReliableNetworkObjectMessages.RemoveAt(i--);
                }
            }
        }

        /// <summary>
        /// Called for behaviours coming into existence. An uninitialized one is queued for scene
        /// registration. An initialized one is checked against ids the server destroyed before this
        /// client had created them.
        /// </summary>
        public void Assign(HawkNetworkBehaviour networkBehaviour)
        {
            if (!networkBehaviour.IsInitialized())
            {
                RegisterNetworkBehaviour(networkBehaviour);
                return;
            }

            var networkid = networkBehaviour.networkObject.GetNetworkID();
            var index = pendDestroyedSpawnedPrefabs.IndexOf(networkid);
            if (index >= 0)
            {
                Destroy(networkBehaviour.gameObject);
                pendDestroyedSpawnedPrefabs.RemoveAt(index);
            }
        }

        /// <summary>
        /// Called for behaviours going away. The id leaves the lookup map at once, so no message
        /// reaches the object, while removal from networkObjects is left to
        /// UpdatePerformanceRemoveNetworkObjects. A scene's list is dropped once it is empty.
        /// </summary>
        public void Unassign(HawkNetworkBehaviour networkBehaviour)
        {
            if (networkBehaviour.IsInitialized())
            {
                var networkObject = networkBehaviour.networkObject;
                if(networkObject != null)
                {
                    pendRemoveNetworkObjects.Add(networkObject);

                    networkObjectsMap.Remove(networkObject.GetNetworkID());
                }

                if (networkBehaviour.IsSpawnedObject())
                {
                    spawnedNetworkBehaviours.Remove(networkBehaviour);
                }
                else if (networkBehaviour.IsSceneObject())
                {
                    var sceneHashCode = networkBehaviour.GetOriginalSceneHashCode();
                    if (sceneNetworkBehaviours.TryGetValue(sceneHashCode, out List<HawkNetworkBehaviour> networkBehaviours))
                    {
                        networkBehaviours.Remove(networkBehaviour);

                        if (networkBehaviours.Count == 0)
                        {
                            sceneNetworkBehaviours.Remove(sceneHashCode);
                        }
                    }
                }
            }
            else
            {
                pendNetworkBehaviours.Remove(networkBehaviour);
            }
        }

        /// <summary>
        /// Adds one behaviour to its scene's pending list, skipping duplicates. While that scene is
        /// in the middle of registration, the behaviour is not queued at all.
        /// </summary>
        private void RegisterNetworkBehaviour(HawkNetworkBehaviour networkBehaviour)
        {
            var sceneHandle = networkBehaviour.gameObject.scene;
            int sceneHashCode = sceneHandle.path.GetHashCode();

            if (!IsAlreadyRegisteringSceneBehaviours(sceneHashCode))
            {
                List<HawkNetworkBehaviour> networkBehaviours = null;
                for(int i = 0; i < notRegisteredSceneNetworkBehaviours.Count; i++)
                {
                    if(notRegisteredSceneNetworkBehaviours[i].Key == sceneHashCode)
                    {
                        networkBehaviours = notRegisteredSceneNetworkBehaviours[i].Value;
                        break;
                    }
                }

                if(networkBehaviours == null)
                {
                    networkBehaviours = new List<HawkNetworkBehaviour> { networkBehaviour };
                    notRegisteredSceneNetworkBehaviours.Add(new KeyValuePair<int, List<HawkNetworkBehaviour>>(sceneHashCode, networkBehaviours));
                }
                else if (!networkBehaviours.Contains(networkBehaviour))
                {
                    networkBehaviours.Add(networkBehaviour);
                }
            }
        }

        /// <summary>
        /// Adds a whole scene scan to the pending entry for the scene path hash, creating the entry
        /// if needed. It is skipped while the scene is being registered. Unlike
        /// RegisterNetworkBehaviour, it does not filter duplicates.
        /// </summary>
        private void RegisterNetworkBehaviours(Scene scene, List<HawkNetworkBehaviour> networkBehaviours)
        {
            var sceneHashCode = scene.path.GetHashCode();

            if (!IsAlreadyRegisteringSceneBehaviours(sceneHashCode))
            {
                List<HawkNetworkBehaviour> notRegisteredNetworkBehaviours = null;
                for (int i = 0; i < notRegisteredSceneNetworkBehaviours.Count; i++)
                {
                    if (notRegisteredSceneNetworkBehaviours[i].Key == sceneHashCode)
                    {
                        notRegisteredNetworkBehaviours = notRegisteredSceneNetworkBehaviours[i].Value;
                        break;
                    }
                }

                if (notRegisteredNetworkBehaviours == null)
                {
                    notRegisteredNetworkBehaviours = new List<HawkNetworkBehaviour>(networkBehaviours);
                    notRegisteredSceneNetworkBehaviours.Add(new KeyValuePair<int, List<HawkNetworkBehaviour>>(sceneHashCode, notRegisteredNetworkBehaviours));
                }
                else
                {
                    notRegisteredNetworkBehaviours.AddRange(networkBehaviours);
                }
            }
        }

        /// <summary>
        /// Key is the scene path hash, value the instance id assigned by
        /// RegisterNetworkBehavioursBatch. While an entry exists, that batch may still complete.
        /// </summary>
        protected List<KeyValuePair<int, int>> registeringSceneBehavioursInstances = new List<KeyValuePair<int, int>>();
        private bool IsAlreadyRegisteringSceneBehaviours(int sceneHashCode)
        {
            for (int i = 0; i < registeringSceneBehavioursInstances.Count; i++)
            {
                if (registeringSceneBehavioursInstances[i].Key == sceneHashCode)
                {
                    return true;
                }
            }

            return false;
        }

        protected virtual void OnDestroy()
        {
            // A duplicate destroyed in Awake leaves the live manager and its session alone.
            if (m_Instance && m_Instance != this) { return; }
            m_ShuttingDown = true;
            Disconnect();

            if(sortNetworkBehavioursThread != null)
            {
                sortNetworkBehavioursThread.Abort();
            }
        }

        protected virtual void FixedUpdate()
        {
            
        }

        /// <summary>
        /// All per-frame work needs a session. Both roles flush packet batches and run queued
        /// spawns. The server then handles timeouts and the timestep; a client handles its
        /// keep-alive and destroyed scene objects.
        /// </summary>
        protected virtual void Update()
        {
            if (!IsConnected()) { return; }

            UpdateSendQueuedPackets();
            UpdatePendSpawnedPrefabs();

            if (IsServer())
            {
                UpdateServerClientTimeout();
                UpdateServerTimestep();
            }
            else
            {
                UpdateClientAlive();
                UpdateClientDestroyedSceneObjects();
            }
        }

        //data is already serialized
        private void UpdateSendQueuedPackets()
        {
            // Sends whatever each connection's batch holds, once per frame, so a batched message
            // waits at most until the next Update.
            for (int deliveryMethodIndex = 0; deliveryMethodIndex < queuedPackets.Length; deliveryMethodIndex++)
            {
                foreach (var pairs in queuedPackets[deliveryMethodIndex])
                {
                    var packetsData = pairs.Value;
                    if (packetsData.ContainsData())
                    {
                        SendQueuedMessage((HawkDeliveryMethod)deliveryMethodIndex, pairs.Key, packetsData);
                        packetsData.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Wraps the batch as QUEUED_MESSAGES and sends it with queuing off. This sends the wrapper
        /// straight to DoSend instead of back into a batch.
        /// </summary>
        private void SendQueuedMessage(HawkDeliveryMethod deliveryMethod, HawkConnection connection, QueuePacketsData packetsData)
        {
            queuedMessagesCache_Send.count = packetsData.GetMessageCount();
            queuedMessagesCache_Send.data = packetsData.GetArraySegment();

            var data = queuedMessagesCache_Send.SerializeNonAlloc();

            baseMessageCache.messageid = (byte)HawkMessageID.QUEUED_MESSAGES;
            baseMessageCache.payload = data;

            var payload = baseMessageCache.SerializeNonAlloc();
            Send(deliveryMethod, connection, payload.Array, payload.Count, false);
        }

        private void UpdateServerClientTimeout()
        {
            if (!IsServer())
            {
                return;
            }

            var time = Time.time;

            // Walks backward. DisconnectPlayer only schedules the removal, so the connection stays
            // in the list for another 0.2 s.
            for (int i = connections.Count - 1; i >= 0; i--)
            {
                var connection = connections[i];
                if (!connection.Me && time - connection.lastMessageTime >= ClientTimeout)
                {
                    DisconnectPlayer(connection);
                }
            }
        }

        private void UpdateServerTimestep()
        {
            if (!IsServer() || timeManager == null)
            {
                return;
            }

            // Broadcast once per second over the unreliable channel; each value replaces the
            // previous one.
            if (Time.time - time >= 1)
            {
                time = Time.time;

                timestepCache.timestep = GetTimestep();
                var payload = timestepCache.SerializeNonAlloc();
                HawkSendMessageOthers(HawkDeliveryMethod.Unreliable, (byte)HawkMessageID.TIMESTEP, payload);
            }
        }

        private void UpdateClientAlive()
        {
            if (IsServer())
            {
                return;
            }

            // Once per second a client sends ALIVE, which refreshes its lastMessageTime on the
            // server, and then tries a ping.
            if (Time.time - time >= 1)
            {
                time = Time.time;

                HawkSendMessageServer(HawkDeliveryMethod.Unreliable, (byte)HawkMessageID.ALIVE, default);

                Ping();
            }
        }

        /// <summary>
        /// Applies destroyed-scene-object ids only after the client has flushed and no scene is
        /// waiting for registration, because unique scene codes are known only after registration.
        /// Scene keys with at least one match are removed after the loop, since a dictionary cannot
        /// change during foreach.
        /// </summary>
        private void UpdateClientDestroyedSceneObjects()
        {
            if (!HasFlushed() || IsServer() || destroyedSceneObjectsUniqueSceneCode.Count == 0 || notRegisteredSceneNetworkBehaviours.Count != 0) { return; }

            List<int> removeSceneHashCodes = new List<int>();
            foreach(var pair in destroyedSceneObjectsUniqueSceneCode)
            {
                if (sceneNetworkBehaviours.TryGetValue(pair.Key, out var sceneBehaviours))
                {
                    if(pair.Value.RemoveAll(x =>
                    {
                        var behaviour = sceneBehaviours.Find(behaviour => behaviour.GetUniqueSceneCode() == x);
                        if (behaviour)
                        {
                            Destroy(behaviour.gameObject);
                            return true;
                        }

                        return false;
                    }) > 0)
                    {
                        removeSceneHashCodes.Add(pair.Key);
                    }
                }
            }

            for(int i = 0; i < removeSceneHashCodes.Count; i++)
            {
                destroyedSceneObjectsUniqueSceneCode.Remove(removeSceneHashCodes[i]);
            }
        }

        /// <summary>
        /// Spawns queued by OnHandleMessage_SpawnNetworkPrefab all run in one pass after flushing,
        /// and the list is cleared after the loop.
        /// </summary>
        private void UpdatePendSpawnedPrefabs()
        {
            if (!HasFlushed() || pendPrefabs.Count == 0) { return; }

            for (int i = 0; i < pendPrefabs.Count; i++)
            {
                var prefab = pendPrefabs[i];
                SpawnNetworkPrefabMessage(prefab);
            }

            pendPrefabs.Clear();
        }

        /// <summary>
        /// Removes at most two objects per frame, from the end of the pending list. Example: five
        /// pending removals take three frames (2, 2, 1). Lookups already miss these objects because
        /// Unassign removed them from the map.
        /// </summary>
        IEnumerator UpdatePerformanceRemoveNetworkObjects()
        {
            while (true)
            {
                int removeCount = Mathf.Min(2, pendRemoveNetworkObjects.Count);
                for(int i = 0; i < removeCount && pendRemoveNetworkObjects.Count > 0; i++)
                {
                    var networkObject = pendRemoveNetworkObjects[pendRemoveNetworkObjects.Count - 1];
                    pendRemoveNetworkObjects.RemoveAt(pendRemoveNetworkObjects.Count - 1);
                    networkObjects.Remove(networkObject);
                }
                yield return null;
            }
        }

        public void RegisterPrefabs(IList<AssetReference> networkBehaviourAssets)
        {
            for (int i = 0; i < networkBehaviourAssets.Count; i++)
            {
                RegisterPrefab(networkBehaviourAssets[i]);
            }
        }
        public void UnregisterPrefabs(IList<AssetReference> networkBehaviourAssets)
        {
            for (int i = 0; i < networkBehaviourAssets.Count; i++)
            {
                UnregisterPrefab(networkBehaviourAssets[i]);
            }
        }

        Dictionary<Guid, AssetReference> registeredNetworkBehavioursDic = new Dictionary<Guid, AssetReference>();
        List<AssetReference> registeredNetworkBehaviours = new List<AssetReference>();
        /// <summary>
        /// Both the list and the map receive the reference. Dictionary.Add throws if the same asset
        /// id is registered twice, after the list has already taken it.
        /// </summary>
        public void RegisterPrefab(AssetReference networkBehaviourAsset)
        {
            Guid assetid = Guid.Parse(networkBehaviourAsset.AssetGUID);
            if (assetid != Guid.Empty)
            {
                registeredNetworkBehaviours.Add(networkBehaviourAsset);
                registeredNetworkBehavioursDic.Add(assetid, networkBehaviourAsset);
            }
            else
            {
                Debug.LogError("Error registering prefab, the prefab doesn't have a valid assetid " + networkBehaviourAsset.SubObjectName);
            }
        }

        public void UnregisterPrefab(AssetReference networkBehaviourAsset)
        {
            Guid assetid = Guid.Parse(networkBehaviourAsset.AssetGUID);
            registeredNetworkBehaviours.Remove(networkBehaviourAsset);
            registeredNetworkBehavioursDic.Remove(assetid);
        }

        protected List<HawkConnection> players = new List<HawkConnection>();
        protected List<HawkConnection> connections = new List<HawkConnection>();
        /// <summary>
        /// Key is the scene path hash. Each list holds the behaviours in the order their unique
        /// scene codes were assigned, and OnSetupPlayer sends these lists to new players.
        /// </summary>
        protected Dictionary<int, List<HawkNetworkBehaviour>> sceneNetworkBehaviours = new Dictionary<int, List<HawkNetworkBehaviour>>();
        //Key = scene hashCode, value = list of unique scene code
        protected Dictionary<int, List<int>> destroyedSceneObjectsUniqueSceneCode = new Dictionary<int, List<int>>(); 
        protected List<HawkNetworkBehaviour> spawnedNetworkBehaviours = new List<HawkNetworkBehaviour>();
        protected List<HawkNetworkObject> networkObjects = new List<HawkNetworkObject>();
        protected Dictionary<uint, HawkNetworkObject> networkObjectsMap = new Dictionary<uint, HawkNetworkObject>();


        /// <summary>
        /// Scenes waiting for registration, keyed by path hash; RegisterNetworkBehavioursBatch
        /// takes the last entry first. While the list is not empty,
        /// HasFinishedRegisteringNetworkObjects returns false.
        /// </summary>
        protected List<KeyValuePair<int, List<HawkNetworkBehaviour>>> notRegisteredSceneNetworkBehaviours = new List<KeyValuePair<int, List<HawkNetworkBehaviour>>>();
        /// <summary>
        /// Client behaviours that finished registering before the server's SCENEOBJECTS entry for
        /// their code arrived.
        /// </summary>
        protected List<HawkNetworkBehaviour> pendNetworkBehaviours  = new List<HawkNetworkBehaviour>();
        /// <summary>
        /// Client placeholder objects for ids the server announced before the matching scene
        /// behaviour registered.
        /// </summary>
        protected List<HawkNetworkObject> pendNetworkObjects = new List<HawkNetworkObject>();
        protected List<HawkNetworkObjectLocalMessage> pendReliableNetworkObjectMessages = new List<HawkNetworkObjectLocalMessage>();
        protected List<HawkSpawnNetworkPrefab> pendPrefabs = new List<HawkSpawnNetworkPrefab>();
        /// <summary>
        /// Ids from DESTROYBATCH whose objects did not exist yet; Assign destroys each one when it
        /// appears.
        /// </summary>
        protected List<uint> pendDestroyedSpawnedPrefabs = new List<uint>();
        /// <summary>
        /// Recorded scenes; OnSetupPlayer sends index 0 as the active scene.
        /// </summary>
        protected List<LoadUnloadSceneData> loadedScenes = new List<LoadUnloadSceneData>();

        protected List<HawkNetworkObject> pendRemoveNetworkObjects = new List<HawkNetworkObject>();

        private HawkNetReader queuedReader = new HawkNetReader();

        protected System.Diagnostics.Stopwatch pingStopwatch = new System.Diagnostics.Stopwatch();

        protected HawkTimeManager timeManager = new HawkTimeManager();
        protected HawkConnection me;
        protected HawkConnection host;
        protected HawkPublicType publicType;

        private Thread sortNetworkBehavioursThread;
        private readonly object threadSortNetworkBehavioursLock = new object();
        private List<ThreadSortNetworkBehavioursData> threadSortDatas = new List<ThreadSortNetworkBehavioursData>();

        protected bool bJoinable = true;
        /// <summary>
        /// While this list is not empty, bJoinable cannot change. Handles are removed one at a
        /// time, so a handle locked twice needs two unlocks.
        /// </summary>
        List<object> joinableLockHandles = new List<object>();

        WaitForEndOfFrame endOfFrame = new WaitForEndOfFrame();
        private bool bAutoSceneSwitching = true;
        private bool bIsServerLoadingScenes;
        private bool bIsServerActiveSceneLoading;
        private Coroutine serverActiveSceneFinishedCoroutine;
        /// <summary>
        /// The flush flag; Flush describes what sets and clears it.
        /// </summary>
        protected bool bNetworkFlush = false;
        protected bool bOffline = false;
        private HawkBaseMessage messageCache = new HawkBaseMessage();
        private bool bReadingQueuedMessage = false;
        /// <summary>
        /// Producer side. At the end of each frame, once flushed, one pending scene moves into the
        /// registering list under a fresh instance id and is queued to the worker thread with
        /// Monitor.Pulse. When the data completes, the scene is registered only if its instance id
        /// is still in registeringSceneBehavioursInstances.
        /// </summary>
        private IEnumerator RegisterNetworkBehavioursBatch()
        {
            int instanceid = 0;
            while (true)
            {
                yield return endOfFrame;

                if (HasFlushed() && notRegisteredSceneNetworkBehaviours.Count > 0)
                {
                    int instanceIndex = instanceid++;

                    var notRegisteredSceneNetworkBehaviour = notRegisteredSceneNetworkBehaviours[notRegisteredSceneNetworkBehaviours.Count - 1];
                    notRegisteredSceneNetworkBehaviours.RemoveAt(notRegisteredSceneNetworkBehaviours.Count - 1);
                    registeringSceneBehavioursInstances.Add(new KeyValuePair<int, int>(notRegisteredSceneNetworkBehaviour.Key, instanceIndex));

                    ThreadSortNetworkBehavioursData threadData = new ThreadSortNetworkBehavioursData();
                    threadData.networkBehaviours = notRegisteredSceneNetworkBehaviour.Value;
                    threadData.sceneHashCode = notRegisteredSceneNetworkBehaviour.Key;
                    threadData.instanceid = instanceIndex;
                    threadData.onComplete += (tData) =>
                    {
                        if (registeringSceneBehavioursInstances.FindIndex(x => x.Value == tData.instanceid) != -1)
                        {
                            StartCoroutine(RegisterSceneNetworkBehavioursBatch(threadData));
                        }
                    };

                    lock (threadSortNetworkBehavioursLock)
                    {
                        threadSortDatas.Add(threadData);
                        Monitor.Pulse(threadSortNetworkBehavioursLock);
                    }
                }
            }
        }

        /// <summary>
        /// Consumer loop. It waits while nothing is queued, takes all queued items under the lock,
        /// then runs them outside the lock so the main thread can keep queuing. An exception is
        /// logged through MainThreadManager in FixedUpdate mode, and the loop continues.
        /// </summary>
        private void RunSortNetworkBehavioursBatch()
        {
            List<ThreadSortNetworkBehavioursData> cachedThreadSortDatas = new List<ThreadSortNetworkBehavioursData>();
            while (true)
            {
                try
                {
                    lock (threadSortNetworkBehavioursLock)
                    {
                        if (threadSortDatas.Count == 0)
                        {
                            Monitor.Wait(threadSortNetworkBehavioursLock);
                        }

                        cachedThreadSortDatas.AddRange(threadSortDatas);
                        threadSortDatas.Clear();
                    }

                    foreach (var threadSortData in cachedThreadSortDatas)
                    {
                        threadSortData.Run();
                    }
                    cachedThreadSortDatas.Clear();
                }
                catch (Exception ex)
                {
                    MainThreadManager.Run(()=> 
                    {
                        Debug.LogError(ex);
                    }, UpdateMode.FixedUpdate);
                }
            }
        }

        /// <summary>
        /// Assigns unique scene codes 1, 2, 3 and so on to the scene's live behaviours in list
        /// order; destroyed entries are skipped without taking a code. Server and clients match
        /// objects by scene hash and this code, so both must see the same order. One behaviour is
        /// handled per frame, and the coroutine stops if the session ends.
        /// </summary>
        private IEnumerator RegisterSceneNetworkBehavioursBatch(ThreadSortNetworkBehavioursData data)
        {
            int sceneCode = 1;
            var networkBehaviours = data.networkBehaviours;
            int sceneHashCode = data.sceneHashCode;

            for (int i = 0; i < networkBehaviours.Count; i++)
            {
                var networkBehaviour = networkBehaviours[i];
                if (networkBehaviour)
                {
                    int unqiueSceneCode = sceneCode++;
                    networkBehaviour.InitializeSceneObject(unqiueSceneCode, sceneHashCode);

                    if (IsServer())
                    {
                        HawkNetworkObject networkObject = new HawkNetworkObject(this, networkBehaviour);
                        if (networkObject != null)
                        {
                            networkBehaviour.Initialize(networkObject);
                            // Recording destroyed objects here lets OnSetupPlayer tell late
                            // joiners which scene objects no longer exist.
                            networkObject.onDestroy.AddCallback((x) =>
                            {
                                if (destroyedSceneObjectsUniqueSceneCode.TryGetValue(networkObject.GetOriginalSceneHashCode(), out var objectids))
                                {
                                    objectids.Add(networkObject.GetUniqueSceneCode());
                                }
                                else
                                {
                                    destroyedSceneObjectsUniqueSceneCode.Add(networkObject.GetOriginalSceneHashCode(), new List<int> { networkObject.GetUniqueSceneCode() });
                                }
                            });
                        }
                    }
                    else
                    {
                        // On a client, an object already announced by SCENEOBJECTS is attached
                        // now. Otherwise the behaviour waits in pendNetworkBehaviours for that
                        // message.
                        var pendNetworkObjectIndex = pendNetworkObjects.FindIndex(x => x.GetUniqueSceneCode() == unqiueSceneCode && networkBehaviour.GetOriginalSceneHashCode() == x.GetOriginalSceneHashCode());

                        if (pendNetworkObjectIndex >= 0)
                        {
                            var pendNetworkObject = pendNetworkObjects[pendNetworkObjectIndex];
                            pendNetworkObjects.RemoveAt(pendNetworkObjectIndex);

                            try
                            {
                                networkBehaviour.Initialize(pendNetworkObject);
                            }
                            catch (Exception ex)
                            {
                                Debug.LogError(ex);
                            }
                        }
                        else
                        {
                            pendNetworkBehaviours.Add(networkBehaviour);
                        }
                    }

                    yield return null;

                    if (!IsConnected())
                    {
                        yield break;
                    }
                }
            }

            try
            {
                // Only a batch not cancelled by OnSceneUnloaded publishes its list. Dictionary.Add
                // throws if the scene key is already present; that is caught and logged with the
                // first object and the count.
                if (registeringSceneBehavioursInstances.RemoveAll(x => x.Value == data.instanceid) > 0)
                {
                    sceneNetworkBehaviours.Add(sceneHashCode, networkBehaviours);
                }
            }
            catch (Exception ex)
            {
                if(networkBehaviours.Count > 0)
                {
                    Debug.LogError(ex + "Contains: " + networkBehaviours[0].gameObject + " Count: " + networkBehaviours.Count);
                }
            }

            // The server then announces this scene's ids to all accepted clients.
            if (IsServer())
            {
                GetSceneObjectsMessage(ref sceneObjectsMessageCache, sceneHashCode, networkBehaviours);
                var payload = sceneObjectsMessageCache.SerializeNonAlloc();
                HawkSendMessageOthers(HawkDeliveryMethod.Reliable, (byte)HawkMessageID.SCENEOBJECTS, payload);
            }
        }

        /// <summary>
        /// Fills the reused message with two parallel lists, network ids and unique scene codes,
        /// for behaviours that have a network object. Index i in both lists describes the same
        /// object.
        /// </summary>
        private void GetSceneObjectsMessage(ref HawkSceneObjectsMessage message, int sceneHashCode, List<HawkNetworkBehaviour> networkBehaviours)
        {
            message.sceneHash = sceneHashCode;
            message.networkids.Clear();
            message.unqiueSceneCodes.Clear();

            for (int j = 0; j < networkBehaviours.Count; j++)
            {
                var networkObject = networkBehaviours[j].networkObject;
                if (networkObject != null)
                {
                    message.networkids.Add(networkObject.GetNetworkID());
                    message.unqiueSceneCodes.Add(networkObject.GetUniqueSceneCode());
                }
            }
        }
        #endregion

        #region Getters - Setters - Others

        public void SetAutoSceneSwitching(bool bAutoSceneSwitching)
        {
            this.bAutoSceneSwitching = bAutoSceneSwitching;
        }

        public bool HasFlushed()
        {
            return bNetworkFlush;
        }

        public bool HasFinishedRegisteringNetworkObjects()
        {
            return notRegisteredSceneNetworkBehaviours.Count == 0;
        }

        public ulong GetTimestep()
        {
            return timeManager.Timestep;
        }

        public uint GetPing()
        {
            return ping;
        }

        public bool HasPlayersConnected()
        {
            // The server's own connection is in connections, so a count above one means a remote
            // player is present. A client always reports true.
            return connections.Count > 1 || !IsServer();
        }

        public HawkServerInformationMessage GetServerInformation()
        {
            return serverInformation;
        }

        public int GetCurrentPlayerCount()
        {
            return connections.Count;
        }

        public void IteratePlayers(Action<HawkConnection> expression)
        {
            foreach (var player in players)
            {
                expression.Invoke(player);
            }
        }

        public void IterateNetworkObjects(Action<HawkNetworkObject> expression)
        {
            foreach (var networkObject in networkObjects)
            {
                expression.Invoke(networkObject);
            } 
        }

        public void LockJoinable(object handle)
        {
            joinableLockHandles.Add(handle);
        }

        public void UnlockJoinable(object handle)
        {
            joinableLockHandles.Remove(handle);
        }

        public virtual void SetJoinable(bool bJoinable)
        {
            // Ignored while any LockJoinable handle is held.
            if (joinableLockHandles.Count != 0) { return; }

            this.bJoinable = bJoinable;
        }

        public List<HawkConnection> GetPlayers()
        {
            return players;
        }

        public List<HawkNetworkObject> GetNetworkObjects()
        {
            return networkObjects;
        }

        public List<HawkNetworkObject> GetPendNetworkObjects()
        {
            return pendNetworkObjects;
        }

        public List<HawkNetworkBehaviour> GetPendNetworkBehaviours()
        {
            return pendNetworkBehaviours;
        }


        public HawkConnection GetConnection(int id)
        {
            return connections.Find(x => x.Id == id);
        }

        /// <summary>
        /// Returns the first connection of type T that matches the predicate, or null when none
        /// does.
        /// </summary>
        public T GetConnection<T>(Predicate<T> predicate) where T : HawkConnection
        {
            for (int i = 0; i < connections.Count; i++)
            {
                if (connections[i] is T t && predicate.Invoke(t))
                {
                    return t;
                }
            }

            return default;
        }

        public void SetAuthenticator(IHawkAuthenticator authenticator)
        {
            this.authenticator = authenticator;
        }

        public List<HawkNetworkBehaviour> GetSpawnedNetworkBehaviours()
        {
            return spawnedNetworkBehaviours;
        }
        public void SetServerVersion(string serverVersion)
        {
            SetServerData("lobbyversion", serverVersion);
        }

        public void SetServerName(string serverName)
        {
            SetServerData("lobbyname", serverName);
        }

        public HawkNetworkObject FindNetworkObject(uint networkid)
        {
            networkObjectsMap.TryGetValue(networkid, out HawkNetworkObject networkObject);
            return networkObject;
        }

        public T FindNetworkBehaviour<T>(uint networkid) where T : HawkNetworkBehaviour
        {
            var networkObject = FindNetworkObject(networkid);
            if (networkObject != null)
            {
                return networkObject.GetNetworkBehaviour() as T;
            }

            return default;
        }

        public HawkNetworkBehaviour FindNetworkBehaviour(uint networkid)
        {
            return FindNetworkBehaviour<HawkNetworkBehaviour>(networkid);
        }

        public bool IsServerLoadingScenes()
        {
            return bIsServerLoadingScenes;
        }

        /// <summary>
        /// The base versions report a session only when offline; subclasses override them for real
        /// transports.
        /// </summary>
        public virtual bool IsServer()
        {
            return bOffline;
        }

        public virtual bool IsConnected()
        {
            return bOffline;
        }

        public bool IsOffline()
        {
            return bOffline;
        }

        public HawkConnection GetMe()
        {
            return me;
        }

        public HawkConnection GetHost()
        {
            return host;
        }

        public ulong GetTotalSendBytes()
        {
            return sendBytes;
        }

        public ulong GetTotalRecievedBytes()
        {
            return recievesBytes;
        }

        public ulong GetTotalPacketsSent()
        {
            return unreliablePacketsSentTotal + reliablePacketsSentTotal;
        }

        public ulong GetTotalUnreliablePacketsSent()
        {
            return unreliablePacketsSentTotal;
        }

        public ulong GetTotalReliablePacketsSent()
        {
            return reliablePacketsSentTotal;
        }

        public ulong GetTotalPacketsBatched()
        {
            return unreliablePacketsTotalBatched + reliablePacketsTotalBatched;
        }

        public ulong GetTotalUnreliablePacketsBatched()
        {
            return unreliablePacketsTotalBatched;
        }

        public ulong GetTotalReliablePacketsBatched()
        {
            return reliablePacketsTotalBatched;
        }

        public AssetReference GetNetworkAssetReference(Guid prefabAssetid)
        {
            registeredNetworkBehavioursDic.TryGetValue(prefabAssetid, out var assetReference);

            return assetReference;
        }

        /// <summary>
        /// Only references whose asset is currently loaded contribute; a reference with no loaded
        /// Asset yields nothing.
        /// </summary>
        public T[] GetNetworkPrefabs<T>() where T : HawkNetworkBehaviour
        {
            List<T> data = new List<T>();

            for(int i = 0; i < registeredNetworkBehaviours.Count; i++)
            {
                if((registeredNetworkBehaviours[i].Asset as GameObject)?.GetComponent<T>() is T asset && asset)
                {
                    data.Add(asset);
                }
            }

            return data.ToArray();
        }

        public virtual void SetPublicType(HawkPublicType publicType)
        {
            this.publicType = publicType;
            Debug.Log("PublicType changed: " + publicType);
        }

        /// <summary>
        /// Counts every connection, the server's own included, and an offline session is always
        /// joinable.
        /// </summary>
        public bool IsJoinable()
        {
            return (bJoinable && GetCurrentPlayerCount() <= GetMaxPlayerCount()) || IsOffline();
        }
        #endregion

        #region Abstract functions
        public abstract string GetMyPlayerName();
        public abstract int GetMaxPlayerCount();
        public abstract void RequestLobbies();
        public abstract void SetServerData(string key, string data);
        public abstract bool IsOnlineAvaliable();
        #endregion
    }
}
