/*
 * Exercises networked objects across host and client processes, each test spawning Ball prefabs by
 * command and reading the lines the peers print. Spawn ids come from the host's "spawn done" lines
 * and are reused to match object, ownership, RPC and destruction lines on the other peers. Peers
 * that join later must see live objects and buffered RPCs, but nothing already destroyed.
 */
using System.Linq;
using Xunit;

namespace HawkNetworking.Tests
{
    /// <summary>Networked prefabs, RPCs, ownership and destruction, between processes.</summary>
    public class ObjectTests : PeerTest
    {
        /// <summary>
        /// The network id is the last word of a "spawn done" line.
        /// </summary>
        static string Id(string spawnDone) => spawnDone.Split(' ').Last();

        [Fact]
        public void PrefabsSpawnOnEveryPeerWithTheirOwnerAndReachLateJoiners()
        {
            var host = Host();
            var client = Join("Cli");

            string byGuid = Id(host.Do("spawn guid me").Expect("spawn done"));
            // Expect counts every matching line seen so far, so the second spawn's result is the
            // second "spawn done" line.
            string byAsset = Id(host.Do("spawn asset Cli").Expect("spawn done", 2));
            string byObject = Id(host.Do("spawn object Cli").Expect("spawn done", 3));
            // The host does not own the object it spawned for Cli.
            host.Expect($"object Ball(Clone)#{byAsset} owner=False");
            client.Expect($"object Ball(Clone)#{byGuid} owner=False");
            client.Expect($"object Ball(Clone)#{byAsset} owner=True");
            client.Expect($"sub start #{byObject}");
            var late = Join("Late");
            late.Expect($"object Ball(Clone)#{byGuid} owner=False");
            late.Expect($"object Ball(Clone)#{byObject} owner=False");
            host.Do("local").Expect("local spawned Ball(Clone) initialized=True networked=False");
            // After a second the client still has just its three object lines, so no spawn is
            // announced twice.
            Assert.Empty(client.Lines("object Ball(Clone)#", 1).Skip(3));
            Assert.Empty(host.Lines("Error"));
        }

        [Fact]
        public void RpcsReachTheirReceiversAndBufferedOnesReplayToLateJoiners()
        {
            var host = Host();
            var owner = Join("Owner");
            string ball = Id(host.Do("spawn object Owner").Expect("spawn done"));
            owner.Expect($"object Ball(Clone)#{ball}");

            host.Do($"rpc {ball} others to-others");
            owner.Expect($"rpc Ball(Clone)#{ball} to-others from host");
            owner.Do($"rpc {ball} server to-server");
            host.Expect($"rpc Ball(Clone)#{ball} to-server from Owner");
            host.Do($"rpc {ball} owner to-owner").Do($"rpc {ball} Owner to-one").Do($"rpc {ball} unreliable unreliable");
            owner.Expect($"rpc Ball(Clone)#{ball} to-owner");
            owner.Expect($"rpc Ball(Clone)#{ball} to-one");
            owner.Expect($"rpc Ball(Clone)#{ball} unreliable");
            host.Do($"subrpc {ball} all to-sub");
            owner.Expect($"sub rpc #{ball} to-sub");
            host.Do($"rpc {ball} allbuffered kept-1").Do($"rpc {ball} allbuffered kept-2");
            var late = Join("Late");
            late.Expect($"rpc Ball(Clone)#{ball} kept-1");
            late.Expect($"rpc Ball(Clone)#{ball} kept-2");
            // Only the two buffered RPCs replay, in the order sent; the earlier unbuffered ones do
            // not.
            Assert.Equal(new[] { "kept-1", "kept-2" }, late.Lines("rpc ").Select(x => x.Split(' ')[2]));
            host.Do($"clearbuffered {ball}");
            var last = Join("Last");
            last.Expect($"object Ball(Clone)#{ball}");
            // After clearing, a newer joiner gets the object but no RPC within a second.
            Assert.Empty(last.Lines("rpc ", 1));
            // The prefix matches to-others, to-owner and to-one, none of which should reach the
            // host.
            Assert.Empty(host.Lines($"rpc Ball(Clone)#{ball} to-o"));
        }

        [Fact]
        public void OwnershipChangesReachEveryPeer()
        {
            var host = Host();
            var first = Join("First");
            var second = Join("Second");
            string ball = Id(host.Do("spawn object me").Expect("spawn done"));
            // The host spawned it for itself, so the second client starts without ownership.
            second.Expect($"object Ball(Clone)#{ball} owner=False");

            host.Do($"assign {ball} First");
            first.Expect($"owner Ball(Clone)#{ball} True");
            host.Expect($"owner Ball(Clone)#{ball} False");
            // A client can take ownership itself, and the former owner hears that it lost it.
            second.Do($"take {ball}");
            second.Expect($"owner Ball(Clone)#{ball} True");
            first.Expect($"owner Ball(Clone)#{ball} False");
        }

        [Fact]
        public void DestroyedObjectsGoOnEveryPeer()
        {
            var host = Host();
            var client = Join("Cli");
            // The host's first network id is 0: destroyed before the client has spawned it.
            host.Do("spawn object me; destroybatch 0");
            client.Expect("destroyed Ball(Clone)#0");
            string now = Id(host.Do("spawn object me").Expect("spawn done", 2));
            string later = Id(host.Do("spawn object me").Expect("spawn done", 3));
            string batched = Id(host.Do("spawn object me").Expect("spawn done", 4));
            client.Expect($"object Ball(Clone)#{batched}");

            // One immediate destroy, one delayed by a second and one batched, all sent together.
            host.Do($"destroy {now}").Do($"destroy {later} 1").Do($"destroybatch {batched}");
            client.Expect($"destroyed Ball(Clone)#{now}");
            client.Expect($"destroyed Ball(Clone)#{batched}");
            host.Expect($"destroyed Ball(Clone)#{batched}");
            // Checked at once, before the one-second delay has run out; the next line then waits
            // for it.
            Assert.Empty(client.Lines($"destroyed Ball(Clone)#{later}"));
            client.Expect($"destroyed Ball(Clone)#{later}");
            // A peer joining after all these destructions gets none of the balls within two
            // seconds.
            Assert.Empty(Join("Late").Lines("object Ball", 2));
        }
    }
}
