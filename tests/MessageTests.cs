/*
 * Round-trips the Hawk message types through SerializeNonAlloc and Deserialize, including nested
 * payloads, lists read into already-filled instances, scene data and RPC arguments read back in
 * order. The tests also check that an earlier serialized segment stays readable after later calls,
 * that reads stop at a segment's end, and that a queued batch unpacks into its separate messages.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Mode = LoadUnloadSceneData.LoadUnloadSceneMode;

namespace HawkNetworking.Tests
{
    public class MessageTests
    {
        /// <summary>
        /// Serializes the message and reads it back into a fresh T.
        /// </summary>
        static T Trip<T>(T message) where T : IHawkMessage, new() => message.SerializeNonAlloc().Deserialize<T>();

        [Fact]
        public void MessagesRoundTripAndEarlierResultsStayValid()
        {
            // Serialized first and read only at 632, after many other SerializeNonAlloc calls, so
            // those calls must not overwrite this segment.
            var kick = new HawkPlayerKickMessage { reason = -7 }.SerializeNonAlloc();
            // Covers non-ASCII text and ulong.MaxValue.
            Assert.Equal((200, "Jöe 名", ulong.MaxValue, true), (Trip(new HawkServerInformationMessage { maxPlayers = 200 }).maxPlayers, Trip(new HawkPlayerInfoMessage { PlayerName = "Jöe 名" }).PlayerName, Trip(new HawkTimestepMessage { timestep = ulong.MaxValue }).timestep, Trip(new HawkOwnershipMessage { bIsOwner = true }).bIsOwner));
            var destroy = new HawkDestroyNetworkObjectBatchMessage { pendNetworkObjectIDs = { 127, 128, uint.MaxValue } };
            var cache = new HawkDestroyNetworkObjectBatchMessage { pendNetworkObjectIDs = { 9 } };
            // The cache starts holding 9; reading must replace its list rather than append to it.
            cache = cache.Deserialize(destroy.SerializeNonAlloc());
            Assert.Equal(destroy.pendNetworkObjectIDs, cache.pendNetworkObjectIDs);
            var scenes = new HawkScenesDestroyObjects { sceneIndex = 3, uniqueSceneCodes = { -1, int.MaxValue } };
            // Reading from the bare array works because the data starts at index 0.
            var read = scenes.SerializeNonAlloc().Array.Deserialize<HawkScenesDestroyObjects>();
            Assert.Equal(3, read.sceneIndex);
            Assert.Equal(scenes.uniqueSceneCodes, read.uniqueSceneCodes);
            var objects = new HawkSceneObjectsMessage { sceneHash = -42, networkids = { 5, 300 }, unqiueSceneCodes = { 11, -12 } };
            var objCache = new HawkSceneObjectsMessage { networkids = { 1 }, unqiueSceneCodes = { 1 } };
            // The return value is ignored, so the cache must be filled in place.
            objCache.Deserialize(objects.SerializeNonAlloc());
            Assert.Equal(-42, objCache.sceneHash);
            Assert.Equal(objects.networkids, objCache.networkids);
            Assert.Equal(objects.unqiueSceneCodes, objCache.unqiueSceneCodes);
            Assert.Equal(-7, kick.Deserialize<HawkPlayerKickMessage>().reason);
        }

        [Fact]
        public void SceneBatchCarriesSceneData()
        {
            var batch = new HawkSceneBatchMessage { activeSceneData = new LoadUnloadSceneData("Scenes/Level1") { mode = Mode.Load }, additiveScenesData = { new LoadUnloadSceneData("Extra", true, LoadSceneMode.Additive) { mode = Mode.Unload } } };
            // The stale additive entry must be replaced, leaving only Extra.
            var cache = new HawkSceneBatchMessage { additiveScenesData = { new LoadUnloadSceneData("Stale") } };
            cache.Deserialize(batch.SerializeNonAlloc());
            // GetName drops the directory part; GetPath adds the .unity extension.
            Assert.Equal(("Level1", Mode.Load), (cache.activeSceneData.GetName(), cache.activeSceneData.mode));
            var extra = Assert.Single(cache.additiveScenesData);
            Assert.Equal(("Extra.unity", Mode.Unload, true, LoadSceneMode.Additive), (extra.GetPath(), extra.mode, extra.bAddressables, extra.loadMode));

            // A default scene data round-trips as invalid with an empty raw path.
            var empty = new LoadUnloadSceneData().SerializeNonAlloc().Array.Deserialize<LoadUnloadSceneData>();
            Assert.False(empty.IsValid());
            Assert.Equal("", empty.GetPathRaw());
        }

        [Theory]
        [InlineData("Scenes/Level1", "Level1", "Scenes/Level1.unity")]
        [InlineData("Level1", "Level1", "Level1.unity")]
        [InlineData("Scenes/Level1.unity", "Level1.unity", "Scenes/Level1.unity")]
        public void SetPathDerivesNameAndPath(string raw, string name, string path)
        {
            // The name is the part after the last '/', and .unity is added to the path only when
            // missing, so "Scenes/Level1.unity" keeps the extension in its name.
            var data = new LoadUnloadSceneData(raw);
            Assert.Equal((name, path, true), (data.GetName(), data.GetPath(), data.IsValid()));
        }

        [Theory]
        [InlineData(true, 47)]
        [InlineData(false, 19)]
        public void SpawnCarriesTransformOnlyWhenAsked(bool sendTransform, int size)
        {
            var spawn = new HawkSpawnNetworkPrefab { prefabAssetid = Guid.NewGuid(), networkid = 1000, bSendTransform = sendTransform, bIsOwner = true, position = new Vector3(1, 2, 3), rotation = new Quaternion(0, 0.6f, 0, 0.8f) };
            var data = spawn.SerializeNonAlloc();
            var read = data.Array.Deserialize<HawkSpawnNetworkPrefab>();
            // 47 - 19 = 28 bytes, three position floats plus four rotation floats, are written
            // only when bSendTransform is set.
            Assert.Equal(size, data.Count);
            Assert.Equal((spawn.prefabAssetid, 1000u, true), (read.prefabAssetid, read.networkid, read.bIsOwner));
            // Without the transform, position and rotation read back as defaults.
            Assert.Equal(sendTransform ? spawn.position : default, read.position);
            Assert.Equal(sendTransform ? spawn.rotation : default, read.rotation);
        }

        [Fact]
        public void RpcArgumentsTravelNestedAndReadBackInOrder()
        {
            var guid = Guid.NewGuid();
            var args = new object[] { true, (byte)200, (ushort)65000, -5, 4000000000u, "hé", new Vector3(1, 2, 3), new Quaternion(0.5f, 0.5f, 0.5f, 0.5f), guid, (HawkVector3Type)new Vector3(-1, 0, 9) };
            // The arguments sit three layers deep, RPC inside local object message inside base
            // message, and are unpacked one layer at a time below.
            var rpc = new HawkRPCMessage { rpc = 4, payload = args.SerializeNonAlloc() };
            var local = new HawkNetworkObjectLocalMessage { networkid = 77, messageid = 2, recievers = Recievers.Others, payload = rpc.SerializeNonAlloc(), bReliable = true };
            var baseRead = new HawkBaseMessage { messageid = 9, payload = local.SerializeNonAlloc() }.SerializeNonAlloc().Deserialize<HawkBaseMessage>();
            var localCache = new HawkNetworkObjectLocalMessage();
            localCache = localCache.Deserialize(baseRead.payload);
            var rpcCache = SerializerDeserializerExtensions.Deserialize<HawkRPCMessage>(new HawkRPCMessage(), localCache.payload);
            Assert.Equal(((byte)9, 77u, (byte)2, Recievers.Others, true, (byte)4), (baseRead.messageid, localCache.networkid, localCache.messageid, localCache.recievers, localCache.bReliable, rpcCache.rpc));
            // Values must be read in the order and types written; the last is read back as a Hawk
            // message.
            rpcCache.payload.Deserialize(reader =>
            {
                Assert.Equal((true, (byte)200, (ushort)65000, -5, 4000000000u, "hé"), (reader.ReadBoolean(), reader.ReadByte(), reader.ReadUInt16(), reader.ReadInt32(), reader.ReadUInt32(), reader.ReadString()));
                Assert.Equal((new Vector3(1, 2, 3), new Quaternion(0.5f, 0.5f, 0.5f, 0.5f), guid), (reader.ReadVector3(), reader.ReadQuaternion(), reader.ReadGUID()));
                Assert.Equal(new Vector3(-1, 0, 9), (Vector3)reader.ReadHawkMessage<HawkVector3Type>());
            });
            // A float argument is not supported and throws.
            Assert.Throws<NotSupportedException>(() => new object[] { 1, 2.5f }.SerializeNonAlloc());
        }

        [Fact]
        public void DefaultPayloadWritesSizeZeroAndReadsStopAtSegmentEnd()
        {
            var data = new HawkNetworkObjectMessage { networkid = uint.MaxValue }.SerializeNonAlloc();
            // The empty payload still adds bytes; 4 of the 6 are the uint id.
            Assert.Equal(6, data.Count);
            var read = data.Deserialize<HawkNetworkObjectMessage>();
            Assert.Equal((uint.MaxValue, 0), (read.networkid, read.payload.Count));
            // Same backing array but one byte short, so the read must throw instead of using bytes
            // past the segment.
            var cut = new ArraySegment<byte>(data.Array, 0, 5);
            Assert.Throws<EndOfStreamException>(() => cut.Deserialize<HawkNetworkObjectMessage>());
        }

        /// <summary>
        /// Builds a received batch: each serialized message must fit the 1200-byte queue, then the
        /// count and data are wrapped in a queued message, serialized and loaded into a reader.
        /// </summary>
        static HawkNetReader Queue(params HawkBaseMessage[] messages)
        {
            var batch = new QueuePacketsData(1200);
            foreach (var message in messages)
            {
                Assert.True(batch.Append(message.SerializeNonAlloc()));
            }
            var data = new HawkQueuedMessagesMessage(0) { count = batch.GetMessageCount(), data = batch.GetArraySegment() }.SerializeNonAlloc();
            var reader = new HawkNetReader();
            reader.Replace(data.Array, data.Count);
            return reader;
        }

        [Fact]
        public void QueuedBatchReadsBackEachMessage()
        {
            var received = new HawkQueuedMessagesMessage(3600);
            received.Deserialize(Queue(new HawkBaseMessage { messageid = 1, payload = new ArraySegment<byte>(new byte[] { 1, 2, 3 }) }, new HawkBaseMessage { messageid = 2 }));
            Assert.Equal(2, received.messages.Count);
            Assert.Equal<byte>(new byte[] { 1, 2, 3 }, received.messages[0].payload);
            // The second message had no payload and reads back with Count 0.
            Assert.Equal(((byte)1, 0, (byte)2), (received.messages[0].messageid, received.messages[1].payload.Count, received.messages[1].messageid));
            // The same kind of batch, read by a receiver constructed with 2 rather than 3600, is
            // expected to throw.
            Assert.Throws<EndOfStreamException>(() => new HawkQueuedMessagesMessage(2).Deserialize(Queue(received.messages[0])));
        }
    }
}
