/*
 * Wire messages that each pair a Serialize with a Deserialize; the reader must consume fields in
 * exactly the order and widths the writer emits, so a field change has to be made on both sides.
 * Messages carrying lists are classes that keep their lists and clear them at the start of
 * Deserialize, so one instance can be read again and again. List counts go out as a ushort, or as
 * a byte for queued messages. In the spawn message, position and rotation are on the wire only
 * when the transform flag is set.
 */
using System.Collections.Generic;
using System;
using System.IO;
using UnityEngine;

namespace HawkNetworking
{
    /// <summary>
    /// Carries up to 255 inner messages in one packet. Deserialize expects the data after the count
    /// to be, per message, a ushort size, that many payload bytes and a message id byte.
    /// </summary>
    public class HawkQueuedMessagesMessage : IHawkMessage
    {
        /// <summary>
        /// Rebuilt on every Deserialize; the starting capacity of 20 only avoids early growth.
        /// </summary>
        public List<HawkBaseMessage> messages = new List<HawkBaseMessage>(20);
        /// <summary>
        /// Already laid out in the per-message form Deserialize reads, since Serialize adds no
        /// framing of its own.
        /// </summary>
        public ArraySegment<byte> data;
        /// <summary>
        /// A byte, so at most 255 messages per batch.
        /// </summary>
        public byte count;

        /// <summary>
        /// A pool of mtu-sized buffers, one per message slot. It only grows and is kept across
        /// calls.
        /// </summary>
        public List<byte[]> allocatedBytes = new List<byte[]>();

        private readonly int mtu;
        public HawkQueuedMessagesMessage(int mtu)
        {
            this.mtu = mtu;
        }

        /// <summary>
        /// Buffer i is reused for message i on every call. After a batch of 5, a later batch of 3
        /// reuses the first three buffers and allocates none.
        /// </summary>
        public void Deserialize(HawkNetReader reader)
        {
            count = reader.ReadByte();

            messages.Clear();

            // Tops the pool up to count buffers before the loop indexes allocatedBytes[i].
            while (allocatedBytes.Count < count)
            {
                allocatedBytes.Add(new byte[mtu]);
            }

            for (int i = 0; i < count; i++)
            {
                HawkBaseMessage message = new HawkBaseMessage();

                ushort size = reader.ReadUInt16();

                // The size is checked against the buffer, not against the bytes left in the
                // reader. With an mtu of 1200, a declared size of 1500 throws here before any
                // payload is read.
                if (size > allocatedBytes[i].Length)
                {
                    throw new EndOfStreamException("Queued message size " + size + " exceeds buffer length " + allocatedBytes[i].Length);
                }

                message.payload = reader.ReadBytes(allocatedBytes[i], size);
                // The id comes after the payload, matching the order the sender packed into data.
                message.messageid = reader.ReadByte();

                messages.Add(message);
            }
        }

        public void Serialize(HawkNetWriter writer)
        {
            writer.Write(count);
            // Writes data raw with no length prefix, so the receiver relies on count and each
            // entry's own size to split it.
            writer.WriteBytesNoSize(data);
        }


    }

    public struct HawkServerInformationMessage : IHawkMessage
    {
        public int maxPlayers;

        public void Deserialize(HawkNetReader reader)
        {
            // Read as one byte into an int field.
            maxPlayers = reader.ReadByte();
        }

        public void Serialize(HawkNetWriter writer)
        {
            // Only 0 to 255 fit. Larger values wrap in the unchecked cast, so 300 arrives as 44.
            writer.Write((byte)maxPlayers);
        }
    }

    public struct HawkPlayerKickMessage : IHawkMessage
    {
        public int reason;

        public void Deserialize(HawkNetReader reader)
        {
            reason = reader.ReadInt32();
        }

        public void Serialize(HawkNetWriter writer)
        {
            writer.Write(reason);
        }
    }

    public struct HawkPlayerInfoMessage : IHawkMessage
    {
        public string PlayerName;

        public void Deserialize(HawkNetReader reader)
        {
            PlayerName = reader.ReadString();
        }

        public void Serialize(HawkNetWriter writer)
        {
            writer.Write(PlayerName);
        }
    }

    /// <summary>
    /// A ushort count followed by each id in packed form.
    /// </summary>
    public class HawkDestroyNetworkObjectBatchMessage : IHawkMessage
    {
        public List<uint> pendNetworkObjectIDs = new List<uint>();

        public void Deserialize(HawkNetReader reader)
        {
            // Cleared first so ids from an earlier read on the same instance are not kept.
            pendNetworkObjectIDs.Clear();

            ushort count = reader.ReadUInt16();

            for (int i = 0; i < count; i++)
            {
                pendNetworkObjectIDs.Add(reader.ReadPackedUInt32());
            }
        }

        public void Serialize(HawkNetWriter writer)
        {
            // The list must hold at most 65535 ids, since the count is cast to ushort while the
            // loop still writes every id.
            writer.Write((ushort)pendNetworkObjectIDs.Count);

            for (int i = 0; i < pendNetworkObjectIDs.Count; i++)
            {
                writer.WritePackedUInt32(pendNetworkObjectIDs[i]);
            }
        }
    }

    public struct HawkTimestepMessage : IHawkMessage
    {
        public ulong timestep;

        public void Deserialize(HawkNetReader reader)
        {
            timestep = reader.ReadPackedUInt64();
        }

        public void Serialize(HawkNetWriter writer)
        {
            writer.WritePackedUInt64(timestep);
        }
    }

    /// <summary>
    /// A scene index, a ushort count, then that many fixed-width int scene codes.
    /// </summary>
    public class HawkScenesDestroyObjects : IHawkMessage
    {
        public int sceneIndex;

        public List<int> uniqueSceneCodes = new List<int>();

        public void Deserialize(HawkNetReader reader)
        {
            // Cleared before reading so that a reused instance holds only this message's codes.
            uniqueSceneCodes.Clear();

            sceneIndex = reader.ReadInt32();

            ushort count = reader.ReadUInt16();

            for (int i = 0; i < count; i++)
            {
                uniqueSceneCodes.Add(reader.ReadInt32());
            }
        }

        public void Serialize(HawkNetWriter writer)
        {
            writer.Write(sceneIndex);
            writer.Write((ushort)uniqueSceneCodes.Count);

            for (int i = 0; i < uniqueSceneCodes.Count; i++)
            {
                writer.Write(uniqueSceneCodes[i]);
            }
        }
    }

    /// <summary>
    /// Read order: the active scene's data, a ushort count, then each additive scene's data.
    /// </summary>
    public class HawkSceneBatchMessage : IHawkMessage
    {

        public LoadUnloadSceneData activeSceneData;
        public List<LoadUnloadSceneData> additiveScenesData = new List<LoadUnloadSceneData>();

        public void Deserialize(HawkNetReader reader)
        {

            additiveScenesData.Clear();

            activeSceneData = reader.ReadHawkMessage<LoadUnloadSceneData>();

            ushort count = reader.ReadUInt16();

            // Setting Capacity below Count throws, so this must stay after the Clear that sets
            // Count to 0.
            additiveScenesData.Capacity = count;

            for (int i = 0; i < count; i++)
            {
                additiveScenesData.Add(reader.ReadHawkMessage<LoadUnloadSceneData>());
            }
        }

        public void Serialize(HawkNetWriter writer)
        {
            writer.Write(activeSceneData);

            writer.Write((ushort)additiveScenesData.Count);

            for (int i = 0; i < additiveScenesData.Count; i++)
            {
                writer.Write(additiveScenesData[i]);
            }
        }
    }

    public struct HawkSpawnNetworkPrefab : IHawkMessage
    {
        public Guid prefabAssetid;
        public uint networkid;

        public bool bSendTransform;
        public bool bIsOwner;

        public Vector3 position;
        public Quaternion rotation;

        public void Deserialize(HawkNetReader reader)
        {
            prefabAssetid = reader.ReadGUID();
            networkid = reader.ReadPackedUInt32();
            // All eight flags are packed into one mask; only the first two are used, and the
            // remaining six are written as false and discarded on read.
            reader.ReadMask(out bSendTransform, out bIsOwner, out _,out _,out _,out _,out _,out _);

            // When the flag is false, position and rotation are not read and keep whatever values
            // the struct already held.
            if (bSendTransform)
            {
                position = reader.ReadVector3();
                rotation = reader.ReadQuaternion();
            }
        }

        public void Serialize(HawkNetWriter writer)
        {
            writer.Write(prefabAssetid);
            writer.WritePackedUInt32(networkid);
            writer.WriteMask(bSendTransform, bIsOwner, false, false, false, false, false, false);

            // Must test the same flag Deserialize tests, or the reader would misread the bytes
            // that follow.
            if (bSendTransform)
            {
                writer.Write(position);
                writer.Write(rotation);
            }
        }
    }

    //--  Manual Network Object Messages

    public struct HawkNetworkObjectLocalMessage : IHawkMessage
    {
        public byte messageid;
        public uint networkid;
        public ArraySegment<byte> payload;
        /// <summary>
        /// Sent as a single byte, so every Recievers value must fit in 0 to 255.
        /// </summary>
        public Recievers recievers;
        public bool bReliable;

        public void Deserialize(HawkNetReader reader)
        {
            networkid = reader.ReadPackedUInt32();
            messageid = reader.ReadByte();
            // Read in the same slot Serialize writes it: after messageid and before the payload.
            recievers = (Recievers)reader.ReadByte();
            payload = reader.ReadBytesAndSize();
            bReliable = reader.ReadBoolean();
        }

        public void Serialize(HawkNetWriter writer)
        {
            writer.WritePackedUInt32(networkid);
            writer.Write(messageid);
            writer.Write((byte)recievers);
            writer.WriteBytesAndSize(payload);
            writer.Write(bReliable);
        }
    }

    public struct HawkNetworkObjectMessage : IHawkMessage
    {
        public uint networkid;
        public ArraySegment<byte> payload;

        public void Deserialize(HawkNetReader reader)
        {
            // The network id is fixed-width here, not packed as in other messages, so both sides
            // must keep this form.
            networkid = reader.ReadUInt32();
            payload = reader.ReadBytesAndSize();
        }

        public void Serialize(HawkNetWriter writer)
        {
            writer.Write(networkid);
            writer.WriteBytesAndSize(payload);
        }
    }

    /// <summary>
    /// Two parallel lists sent as interleaved pairs: a packed network id, then its int scene code.
    /// </summary>
    public class HawkSceneObjectsMessage : IHawkMessage
    {
        public int sceneHash;
        public List<uint> networkids = new List<uint>();
        public List<int> unqiueSceneCodes = new List<int>();

        public void Deserialize(HawkNetReader reader)
        {
            sceneHash = reader.ReadInt32();

            networkids.Clear();

            unqiueSceneCodes.Clear();

            ushort count = reader.ReadUInt16();

            // Both capacities are set after their Clear calls, because Capacity cannot drop below
            // Count.
            networkids.Capacity = count;

            unqiueSceneCodes.Capacity = count;

            for (int i = 0; i < count; i++)
            {
                networkids.Add(reader.ReadPackedUInt32());

                unqiueSceneCodes.Add(reader.ReadInt32());
            }
        }

        public void Serialize(HawkNetWriter writer)
        {
            writer.Write(sceneHash);
            writer.Write((ushort)networkids.Count);
            // Indexes unqiueSceneCodes with each networkids index, so that list must be at least
            // as long as networkids.
            for (int i = 0; i < networkids.Count; i++)
            {
                writer.WritePackedUInt32(networkids[i]);
                writer.Write(unqiueSceneCodes[i]);
            }
        }
    }

    public struct HawkBaseMessage : IHawkMessage
    {
        public ArraySegment<byte> payload;
        public byte messageid;

        public void Deserialize(HawkNetReader reader)
        {
            payload = reader.ReadBytesAndSize();
            messageid = reader.ReadByte();
        }

        public void Serialize(HawkNetWriter writer)
        {
            writer.WriteBytesAndSize(payload);
            writer.Write(messageid);
        }
    }

    /// <summary>
    /// The whole message is one bool.
    /// </summary>
    struct HawkOwnershipMessage : IHawkMessage
    {
        public bool bIsOwner;

        public void Deserialize(HawkNetReader reader)
        {
            bIsOwner = reader.ReadBoolean();
        }

        public void Serialize(HawkNetWriter writer)
        {
            writer.Write(bIsOwner);
        }
    }

    /// <summary>
    /// A one-byte RPC index, so at most 256 distinct RPCs, followed by the payload with its size.
    /// </summary>
    struct HawkRPCMessage : IHawkMessage
    {
        public byte rpc;
        public ArraySegment<byte> payload;

        public void Deserialize(HawkNetReader reader)
        {
            rpc = reader.ReadByte();
            payload = reader.ReadBytesAndSize();
        }

        public void Serialize(HawkNetWriter writer)
        {
            writer.Write(rpc);
            writer.WriteBytesAndSize(payload);
        }
    }
}
