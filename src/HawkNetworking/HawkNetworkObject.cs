/*
 * Ties one networked game object to a numeric network id and carries its RPCs, ownership changes
 * and destruction between machines. Every outgoing message is wrapped with that id, a message kind
 * and a receiver set, then sent through the network manager. A client always sends to the server,
 * while the server routes by the receiver set. Incoming packets enter through ReceivePacket, which
 * runs them locally when the receiver set fits this machine and, on the server, relays packets
 * from remote senders onward. RPC handlers are looked up by the index carried in each message, so
 * every machine must register them in the same order.
 */
using HawkNetworking;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HawkNetworking
{
    public partial class HawkNetworkObject
    {
        /// <summary>
        /// Shared counter for locally created objects; the post-increment in the constructor below
        /// hands out 0, 1, 2 and so on in creation order.
        /// </summary>
        private static uint UniqueNetworkID;
        /// <summary>
        /// Used when this machine creates the object: it takes the next id from the counter and
        /// starts out owned by the local connection.
        /// </summary>
        public HawkNetworkObject(HawkNetworkManager networkManager, HawkNetworkBehaviour networkBehaviour) : this(networkManager, networkBehaviour, UniqueNetworkID++)
        {
            bIsOwner = true;
            owner = networkManager.GetMe();
            deserializeAction = InvokeRPC_Internal;
        }

        /// <summary>
        /// Message kinds carried inside each packet and dispatched by HandleMessage.
        /// </summary>
        private const byte Messageid_RPC = 1;
        private const byte Messageid_Owner = 2;
        private const byte Messageid_Destroy = 3;
        /// <summary>
        /// All object packets go out under the manager's SYNCVAR message id, and the networkid
        /// written into each packet identifies this object.
        /// </summary>
        private const byte Packetid_NetworkObjectMessage = (byte)HawkMessageID.SYNCVAR;
        private uint networkid;

        public HawkAction<bool> ownershipChanged = new HawkAction<bool>();
        public HawkAction<HawkNetworkObject> onDestroy = new HawkAction<HawkNetworkObject>();
        /// <summary>
        /// Set from the behaviour in Initialize or passed in by the four-argument constructor.
        /// </summary>
        private int unqiueSceneCode;
        /// <summary>
        /// -1 means no scene hash was supplied; IsSceneNetworkObject tests for exactly that value.
        /// </summary>
        private int originalSceneHashCode = -1;

        private HawkNetworkBehaviour networkBehaviour;
        private HawkNetworkManager networkManager;
        public delegate void RPCCallback(HawkNetReader reader, HawkRPCInfo info);

        /// <summary>
        /// Reused for every incoming RPC; InvokeRPC fills in the sender before any handler reads
        /// it.
        /// </summary>
        private HawkRPCInfo rpcInfoCache;

        /// <summary>
        /// A handler's position in this list is the RPC index sent over the network.
        /// </summary>
        List<RPCCallback> rpcCallbacks = new List<RPCCallback>();

        /// <summary>
        /// Set by AssignOwnership on the server; on clients, ownership changes from the server
        /// arrive only as the bIsOwner flag in HandleMessage_Owner.
        /// </summary>
        private HawkConnection owner;
        private bool bIsOwner;
        private Coroutine destoryCoroutine;
        /// <summary>
        /// Cached delegate to InvokeRPC_Internal, passed to Deserialize for each incoming RPC.
        /// </summary>
        private Action<HawkNetReader> deserializeAction;
        /// <summary>
        /// Index of the RPC being dispatched, set by InvokeRPC just before deserialization calls
        /// InvokeRPC_Internal.
        /// </summary>
        private int currentRPCIndex;
        
        /// <summary>
        /// Guards Destroy so the destroy message goes out at most once.
        /// </summary>
        private bool bDestroyed;

        /// <summary>
        /// Server-side store of buffered RPC messages per RPC index, replayed to new players by
        /// OnPlayerAccepted.
        /// </summary>
        Dictionary<byte, List<HawkRPCMessage>> bufferedRPCs = new Dictionary<byte, List<HawkRPCMessage>>();
        /// <summary>
        /// Reused target for deserializing incoming RPC messages.
        /// </summary>
        HawkRPCMessage rpcMessageCache;

        /// <summary>
        /// Used for objects whose id is already known; the behaviour only supplies the scene hash
        /// here and is not stored until Initialize.
        /// </summary>
        public HawkNetworkObject(HawkNetworkManager networkManager, HawkNetworkBehaviour networkBehaviour, uint networkid)
        {
            this.networkManager = networkManager;
            this.networkid = networkid;
            if(networkBehaviour)
            {
                originalSceneHashCode = networkBehaviour.GetOriginalSceneHashCode();
            }
            deserializeAction = InvokeRPC_Internal;
        }

        /// <summary>
        /// Builds the object from an id and scene codes alone, with no behaviour attached until
        /// Initialize.
        /// </summary>
        public HawkNetworkObject(HawkNetworkManager networkManager, uint networkid, int unqiueSceneCode, int originalSceneHashCode)
        {     
            this.networkManager = networkManager;
            this.networkid = networkid;
            this.unqiueSceneCode = unqiueSceneCode;
            this.originalSceneHashCode = originalSceneHashCode;
            deserializeAction = InvokeRPC_Internal;
        }

        ~HawkNetworkObject()
        {
        }

        /// <summary>
        /// Initialization is keyed on the behaviour being set, so repeat calls are ignored and the
        /// manager is notified only once.
        /// </summary>
        public void Initialize(HawkNetworkBehaviour networkBehaviour)
        {
            if(IsInitialized())
            {
                return;
            }

            this.networkBehaviour = networkBehaviour;
            this.unqiueSceneCode = networkBehaviour.GetUniqueSceneCode();
            originalSceneHashCode = networkBehaviour.GetOriginalSceneHashCode();
            networkManager?.NetworkObjectInitialized(this);
        }

        /// <summary>
        /// Server-only delayed destroy. A zero delay, or no coroutine host, destroys at once;
        /// otherwise any pending timer is stopped first, so the latest call decides the delay.
        /// </summary>
        public void Destroy(float seconds)
        {
            if(!IsServer())
            {
                return;
            }
            if(!networkBehaviour)
            {
                return;
            }
            if(seconds == 0f)
            {
                Destroy();
                return;
            }
            if(!NetworkCoroutine.Instance)
            {
                Destroy();
                return;
            }
            if(destoryCoroutine != null)
            {
                NetworkCoroutine.Instance.StopCoroutine(destoryCoroutine);
            }
            // The callback checks again that the behaviour still exists, since it may have been
            // destroyed during the wait.
            destoryCoroutine = NetworkCoroutine.Instance.StartCoroutine(NetworkCoroutine.Wait(seconds, delegate
            {
                if (this == null)
                    return;
                if (!networkBehaviour)
                {
                    return;
                }
                Destroy();
            }));
        }

        /// <summary>
        /// Destroys locally first, then tells the other machines, which act on it in
        /// HandleMessage_Destory. The payload is empty because the message kind alone carries the
        /// meaning.
        /// </summary>
        public void Destroy()
        {
            if (!IsServer() || bDestroyed)
            {
                return;
            }
            bDestroyed = true;
            Destroy_Internal();
            HawkSendMessage(Messageid_Destroy, Recievers.Others, HawkDeliveryMethod.Reliable, new ArraySegment<byte>(new byte[0]));
        }

        /// <summary>
        /// Returns the handler's index, 0 for the first registration. The count is cast to byte, so
        /// only the first 256 registrations get distinct indices.
        /// </summary>
        public byte RegisterRPC(RPCCallback rpcCallback)
        {
            byte index = (byte)rpcCallbacks.Count;
            rpcCallbacks.Add(rpcCallback);
            return index;
        }

        /// <summary>
        /// Out-of-range indices are dropped silently. The sender and index go into fields first
        /// because InvokeRPC_Internal reads them from there during deserialization.
        /// </summary>
        public void InvokeRPC(byte rpc, HawkConnection sender, ArraySegment<byte> data)
        {
            if (rpc < 0 || rpc >= rpcCallbacks.Count)
                return;
            rpcInfoCache.sender = sender;
            currentRPCIndex = rpc;
            data.Deserialize(deserializeAction);
        }

        /// <summary>
        /// A throwing handler is logged against its game object instead of escaping into the
        /// receive path; null handlers are skipped.
        /// </summary>
        void InvokeRPC_Internal(HawkNetReader reader)
        {
            try
            {
                rpcCallbacks[currentRPCIndex]?.Invoke(reader, rpcInfoCache);
            }
            catch(Exception e)
            {
                Debug.LogError("Error Invoking RPC on GameObject " + networkBehaviour.gameObject.name + " Message: " + e.ToString(), networkBehaviour.gameObject);
            }
        }

        /// <summary>
        /// Server only. The local flag follows whether the new owner is this machine; a null
        /// connection leaves the flag unchanged. When replicating, each remote player gets a
        /// reliable message saying whether it is now the owner, and ownershipChanged then fires
        /// locally.
        /// </summary>
        public void AssignOwnership(HawkConnection connection, bool bReplicate = true)
        {
            if(IsServer())
            {
                owner = connection;
                if(owner != null)
                    bIsOwner = owner.Me;

                if(bReplicate)
                {
                    HawkOwnershipMessage ownerMessage = new HawkOwnershipMessage()
                    {
                        bIsOwner = true
                    };
                    var data = ownerMessage.SerializeNonAlloc();
                    HawkOwnershipMessage notOwnerMessage = new HawkOwnershipMessage()
                    {
                        bIsOwner = false
                    };
                    var notOwnerData = notOwnerMessage.SerializeNonAlloc();
                    var players = networkManager.GetPlayers();
                    for(int i = 0; i < players.Count; i++)
                    {
                        var player = players[i];
                        if (player.Me)
                            continue;//the local player needs no message

                        // With players server, A and B and owner A: A gets the true message, B the
                        // false one, the server is skipped and its own flag becomes false.
                        if (player == owner)
                        {
                            HawkSendMessage(Messageid_Owner, player, HawkDeliveryMethod.Reliable, data);
                        }
                        else
                        {
                            HawkSendMessage(Messageid_Owner, player, HawkDeliveryMethod.Reliable, notOwnerData);
                        }
                    }
                }

                ownershipChanged?.Invoke(IsOwner());
            }
            else
            {
                Debug.LogError("Clients cannot assign ownership only the server can!");
            }
        }

        /// <summary>
        /// On the server this assigns ownership to itself directly; a client instead sends a
        /// request that the server answers in HandleMessage_Owner.
        /// </summary>
        public void TakeOwnership()
        {
            if(IsServer())
            {
                AssignOwnership(networkManager.GetMe());
            }
            else
            {
                HawkOwnershipMessage ownerMessage = new HawkOwnershipMessage()
                {
                    bIsOwner = true
                };
                var data = ownerMessage.SerializeNonAlloc();
                HawkSendMessage(Messageid_Owner, Recievers.Server, HawkDeliveryMethod.Reliable, data);
            }
        }

        /// <summary>
        /// Drops all stored messages for one RPC index, so later joiners no longer receive them.
        /// </summary>
        public void ClearBuffered(byte rpc)
        {
            bufferedRPCs.Remove(rpc);
        }

        /// <summary>
        /// These overloads only choose delivery and whether to clear buffered copies; receiver-set
        /// sends share one SendRPC_Internal and single-connection sends the other.
        /// </summary>
        public void SendRPC(byte rpc, RPCRecievers recievers, params object[] objects)
        {
            SendRPC_Internal(rpc, false, recievers, HawkDeliveryMethod.Reliable, objects);
        }

        public void SendRPC(byte rpc, bool bClearBuffered, RPCRecievers recievers, params object[] objects)
        {
            SendRPC_Internal(rpc, bClearBuffered, recievers, HawkDeliveryMethod.Reliable, objects);
        }

        public void SendRPCUnreliable(byte rpc, RPCRecievers recievers, params object[] objects)
        {
            SendRPC_Internal(rpc, false, recievers, HawkDeliveryMethod.Unreliable, objects);
        }

        public void SendRPC(byte rpc, HawkConnection connection, params object[] objects)
        {
            SendRPC_Internal(rpc, connection, HawkDeliveryMethod.Reliable, objects);
        }

        public void SendRPCUnreliable(byte rpc, HawkConnection connection, params object[] objects)
        {
            SendRPC_Internal(rpc, connection, HawkDeliveryMethod.Unreliable, objects);
        }

        /// <summary>
        /// Serializes the arguments as the payload and wraps it with the RPC index.
        /// </summary>
        void SendRPC_Internal(byte rpc, bool bClearBuffered, RPCRecievers recievers, HawkDeliveryMethod delivery, params object[] objects)
        {
            HawkRPCMessage message = new HawkRPCMessage();
            message.rpc = rpc;
            ArraySegment<byte> payload = objects.SerializeNonAlloc();
            message.payload = payload;

            // Buffering takes effect only for reliable sends on the server; in the other cases an
            // error is logged.
            if (recievers == RPCRecievers.OthersBuffered || recievers == RPCRecievers.AllBuffered)
            {
                if (delivery == HawkDeliveryMethod.Reliable)
                {
                    // Subtracts 6 so the buffered value can be cast to Recievers below; this
                    // depends on how RPCRecievers is numbered. The shift also happens on clients,
                    // which still send without buffering.
                    recievers = (RPCRecievers)(((byte)recievers) - 6);
                    if (IsServer())
                    {
                        // The buffered entry keeps its own copy of the payload, and the original
                        // segment is put back afterwards for this send.
                        message.payload = message.payload.Copy();

                        if (bufferedRPCs.TryGetValue(rpc, out var list))
                        {
                            // With bClearBuffered, earlier messages for this index are discarded,
                            // so a joiner replays only the newest ones.
                            if (bClearBuffered)
                            {
                                list.Clear();
                            }
                            list.Add(message);
                        }
                        else
                        {
                            var newList = new List<HawkRPCMessage>();
                            newList.Add(message);
                            bufferedRPCs.Add(rpc, newList);
                        }
                        message.payload = payload;
                    }
                    else
                    {
                        Debug.LogError("Client cannot buffer RPCs");
                    }
                }
                else
                {
                    Debug.LogError("You cannot buffer unreliable rpcs");
                }
                
            }
            ArraySegment<byte> messagedata = message.SerializeNonAlloc();
            HawkSendMessage(Messageid_RPC, (Recievers)recievers, delivery, messagedata);
        }

        /// <summary>
        /// Single-connection sends are never buffered.
        /// </summary>
        void SendRPC_Internal(byte rpc, HawkConnection connection, HawkDeliveryMethod delivery, params object[] objects)
        {
            HawkRPCMessage message = new HawkRPCMessage();
            message.rpc = rpc;
            ArraySegment<byte> payload = objects.SerializeNonAlloc();
            message.payload = payload;

            ArraySegment<byte> messagedata = message.SerializeNonAlloc();
            HawkSendMessage(Messageid_RPC, connection, delivery, messagedata);          
        }

        void HawkSendMessage(byte messageid, Recievers recievers, HawkDeliveryMethod delivery, ArraySegment<byte> data)
        {
            DoSend(messageid, recievers, delivery, data);
        }

        void HawkSendMessage(byte messageid, HawkConnection connection, HawkDeliveryMethod delivery, ArraySegment<byte> data)
        {
            DoSend(messageid, Recievers.Target, delivery, data, connection);
        }

        /// <summary>
        /// Packs the message kind, this object's id, the receiver set and reliability into one
        /// packet. The server routes on the receiver set; a client always sends to the server, and
        /// the receiver set inside the packet lets the server forward it.
        /// </summary>
        void DoSend(byte messageid, Recievers recievers, HawkDeliveryMethod delivery, ArraySegment<byte> data, HawkConnection connection = null)
        {
            HawkNetworkObjectLocalMessage packet = new HawkNetworkObjectLocalMessage()
            {
                messageid = messageid, 
                payload = data,
                networkid = networkid, 
                recievers = recievers,
                bReliable = delivery == HawkDeliveryMethod.Reliable
            };
            ArraySegment<byte> packetData = packet.SerializeNonAlloc();
            if(IsServer())
            {
                switch (recievers)
                {
                    case Recievers.All:
                        networkManager.HawkSendMessageAll(delivery, Packetid_NetworkObjectMessage, packetData);
                        break;
                    case Recievers.Others:
                        networkManager.HawkSendMessageOthers(delivery, Packetid_NetworkObjectMessage, packetData, null);
                        break;
                    case Recievers.Server:
                        networkManager.HawkSendMessageServer(delivery, Packetid_NetworkObjectMessage, packetData);
                        break;
                    case Recievers.Owner:
                        // GetOwner may first make the server the owner if none is set.
                        networkManager.HawkSendMessage(delivery, Packetid_NetworkObjectMessage, packetData, GetOwner());
                        break;
                    case Recievers.Target:
                        networkManager.HawkSendMessage(delivery, Packetid_NetworkObjectMessage, packetData, connection);
                        break;
                    // Skips the given connection; ReceivePacket uses this so a relayed packet is
                    // not echoed back to its sender.
                    case Recievers.OthersExcept:
                        networkManager.HawkSendMessageOthers(delivery, Packetid_NetworkObjectMessage, packetData, connection);
                        break;
                }
            }
            else
            {
                networkManager.HawkSendMessageServer(delivery, Packetid_NetworkObjectMessage, packetData);
            }
        }

        /// <summary>
        /// Owner- and Server-targeted packets run only on the matching machine; every other
        /// receiver set runs locally. The server then relays packets from remote senders: All and
        /// Others go to everyone but the sender, and Owner goes to the owner when the server does
        /// not own the object. Relayed packets keep their kind, payload and reliability.
        /// </summary>
        public void ReceivePacket(HawkConnection sender, HawkNetworkObjectLocalMessage packet)
        {
            switch (packet.recievers)
            {
                case Recievers.Owner:
                    if (IsOwner())
                        HandleMessage(sender, packet.messageid, packet.payload);
                    break;
                case Recievers.Server:
                    if (IsServer())
                        HandleMessage(sender, packet.messageid, packet.payload);
                    break;
                default:
                    HandleMessage(sender, packet.messageid, packet.payload);
                    break;
            }

            if(IsServer() && !sender.Me)
            {
                //Send to other machines if server
                if (packet.recievers == Recievers.All || packet.recievers == Recievers.Others)
                {
                    DoSend(packet.messageid, Recievers.OthersExcept, packet.bReliable ? HawkDeliveryMethod.Reliable : HawkDeliveryMethod.Unreliable, packet.payload, sender);
                }
                else if (packet.recievers == Recievers.Owner && !IsOwner())
                {
                    DoSend(packet.messageid, Recievers.Owner, packet.bReliable ? HawkDeliveryMethod.Reliable : HawkDeliveryMethod.Unreliable, packet.payload, sender);
                }
            }
        }

        /// <summary>
        /// Unknown message kinds are logged and ignored.
        /// </summary>
        void HandleMessage(HawkConnection sender, int messageid, ArraySegment<byte> data)
        {
            switch (messageid)
            {
                case Messageid_RPC:
                    HandleMessage_RPC(sender, data);
                    break;
                case Messageid_Owner:
                    HandleMessage_Owner(sender, data);
                    break;
                case Messageid_Destroy:
                    HandleMessage_Destory(sender, data);
                    break;
                default:
                    Debug.LogError("HawkNetworkObject: Unknown Message " + messageid);
                    break;
            }
        }

        /// <summary>
        /// Server only. Replays each buffered RPC to the newly accepted connection reliably, in
        /// stored order within each RPC index.
        /// </summary>
        public void OnPlayerAccepted(HawkConnection connection)
        {
            if(IsServer())
            {
                foreach(var pair in bufferedRPCs)
                {
                    for(int i = 0; i < pair.Value.Count; i++)
                    {
                        ArraySegment<byte> data = pair.Value[i].SerializeNonAlloc();
                        DoSend(Messageid_RPC, Recievers.Target, HawkDeliveryMethod.Reliable, data, connection);
                    }
                }
            }
        }

        /// <summary>
        /// The server ignores this because Destroy already destroyed its copy before sending.
        /// </summary>
        private void HandleMessage_Destory(HawkConnection sender, ArraySegment<byte> data)
        {
            if(IsServer())
            {
                return;
            }
            Destroy_Internal();
        }

        /// <summary>
        /// Deserializes into the cached message, then dispatches by its index and payload.
        /// </summary>
        void HandleMessage_RPC(HawkConnection sender, ArraySegment<byte> data)
        {
            rpcMessageCache = SerializerDeserializerExtensions.Deserialize<HawkRPCMessage>(rpcMessageCache, data);

            InvokeRPC(rpcMessageCache.rpc, sender, rpcMessageCache.payload);
        }

        /// <summary>
        /// A client takes the flag as given and raises ownershipChanged. On the server the message
        /// is a request, and ownership goes to the sender, with the usual replication.
        /// </summary>
        void HandleMessage_Owner(HawkConnection sender, ArraySegment<byte> data)
        {
            if(!IsServer())
            {
                HawkOwnershipMessage message = data.Deserialize<HawkOwnershipMessage>();
                bIsOwner = message.bIsOwner;
                ownershipChanged?.Invoke(IsOwner());
            }
            else
            {
                AssignOwnership(sender);
            }
        }

        public uint GetNetworkID()
        {
            return networkid;
        }

        public int GetUniqueSceneCode()
        {
            return unqiueSceneCode;
        }

        public bool IsSceneNetworkObject()
        {
            return originalSceneHashCode != -1;
        }

        public int GetOriginalSceneHashCode()
        {
            return originalSceneHashCode;
        }

        public HawkNetworkBehaviour GetNetworkBehaviour()
        {
            return networkBehaviour;
        }

        public bool IsInitialized()
        {
            return networkBehaviour != null;
        }

        public bool IsServer()
        {
            return networkManager.IsServer();
        }

        public HawkNetworkManager GetNetworkManager()
        {
            return networkManager;
        }

        /// <summary>
        /// Reflects the local flag, which clients receive from the server and the server sets in
        /// AssignOwnership.
        /// </summary>
        public bool IsOwner()
        {
            return bIsOwner;
        }

        /// <summary>
        /// Sets only the local flag and raises ownershipChanged; the owner connection stays
        /// unchanged and nothing is sent.
        /// </summary>
        public void ForceSetOwner(bool bIsOwner)
        {
            this.bIsOwner = bIsOwner;
            ownershipChanged?.Invoke(bIsOwner);
        }

        /// <summary>
        /// On the server a missing owner is filled in by having the server take ownership, which
        /// also replicates; clients return the field as is, which may be null.
        /// </summary>
        public HawkConnection GetOwner()
        {
            if(owner == null && IsServer())
            {
                TakeOwnership();
            }
            return owner;
        }

        /// <summary>
        /// Uses Unity's object check, so a destroyed or missing manager yields null.
        /// </summary>
        public HawkConnection GetMe()
        {
            if(!networkManager)
            {
                return null;
            }
            return networkManager.GetMe();
        }
    }
}
