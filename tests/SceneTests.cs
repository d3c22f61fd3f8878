/*
 * Three xUnit tests send commands to peers and check their output lines. In the first, scene loads
 * and unloads on a host reach a joining client, and the client reports them back. In the second,
 * scene objects keep the same id on every peer, and a crate destroyed on the host shows up as
 * destroyed, never as an object, for a later joiner. In the third, an offline game runs an unload
 * after the loads queued before it. Id pulls object ids out of output lines so that peers can be
 * compared.
 */
using System.Linq;
using Xunit;

namespace HawkNetworking.Tests
{
    /// <summary>Scene objects and scene loading, between processes and in one.</summary>
    public class SceneTests : PeerTest
    {
        /// <summary>
        /// Takes the text between the first '#' and the next space, so "object Crate B#7 x" gives
        /// "7"; a line without '#' throws IndexOutOfRangeException.
        /// </summary>
        static string Id(string objectLine) => objectLine.Split('#')[1].Split(' ')[0];

        [Fact]
        public void ClientsFollowTheServersScenesAndTheServerHearsOfIt()
        {
            var host = Host().Do("load Scenes/Arena").Do("load Scenes/Extra additive addressables");
            string crate = Id(host.Expect("object Crate B#"));
            host.Expect("object Lamp#");
            var client = Join("Cli");

            client.Expect("scene loaded Scenes/Arena.unity");
            client.Expect("scene loaded Scenes/Extra.unity");
            Assert.Equal(crate, Id(client.Expect("object Crate B#")));
            client.Expect("object Lamp#");
            host.Expect("player Cli loaded Scenes/Extra.unity");
            host.Do("unload Scenes/Extra addressables");
            client.Expect("scene unloaded Scenes/Extra.unity");
            host.Expect("player Cli unloaded Scenes/Extra.unity");
            // Loading Arena again without "additive" makes the client run a scene change, ending
            // in a second Arena load line.
            host.Do("load Scenes/Arena");
            client.Expect("scene changing started");
            host.Expect("scene changing finished");
            client.Expect("scene changing finished");
            client.Expect("scene loaded Scenes/Arena.unity", 2);
        }

        [Fact]
        public void SceneObjectsMatchOnEveryPeerAndThoseDestroyedOnTheServerStayDestroyedForLateJoiners()
        {
            // The scene is loaded before hosting, while the manager hasn't flushed.
            var host = Start("Hosty").Do("load Scenes/Arena");
            host.Expect("scene loaded Scenes/Arena.unity");
            host.Do("host Room").Expect("server created");
            string crateA = Id(host.Expect("object Crate A#"));
            string crateB = Id(host.Expect("object Crate B#"));
            var first = Join("First");
            Assert.Equal(crateA, Id(first.Expect("object Crate A#")));
            Assert.Equal(crateB, Id(first.Expect("object Crate B#")));

            // The id taken from the host's line names the crate in the destroy command.
            host.Do($"destroy {crateA}").Expect("destroyed Crate A#" + crateA);
            var client = Join("Cli");
            Assert.Equal(crateB, Id(client.Expect("object Crate B#")));
            client.Expect("destroyed Crate A#");
            Assert.Empty(client.Lines("object Crate A#"));
        }

        [Fact]
        public void AnUnloadWaitsForTheLoadsBeforeIt()
        {
            var game = Start("Solo").Do("offline");

            game.Do("load Scenes/Extra additive; load Scenes/Extra additive; unload Scenes/Extra");
            game.Expect("scene unloaded Scenes/Extra.unity");
            // Two loads of the same scene yield one loaded line, and the unload line follows it.
            Assert.Equal(new[] { "scene loaded Scenes/Extra.unity", "scene unloaded Scenes/Extra.unity" }, game.Lines("scene "));
            // A scene requested by its name alone.
            game.Do("load Extra additive").Expect("scene loaded Extra.unity");
            // Unloading by bare name still reports the full scene path.
            game.Do("unload Extra").Expect("scene unloaded Scenes/Extra.unity", 2);
        }
    }
}
