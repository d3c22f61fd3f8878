/*
 * Starts the example program as separate processes, each with a player name and a command, and
 * waits for its console lines: a host and a client sharing one session, then one offline player.
 */
using Xunit;

namespace HawkNetworking.Tests
{
    /// <summary>The example program, run as its users run it.</summary>
    public class ExampleTests : PeerTest
    {
        [Fact]
        public void HostAndClientSeeTheSessionFromBothEnds()
        {
            var host = Example("Hosty", "host Room 8");
            host.Expect("server created");
            var client = Example("Cli", "join Room 8");

            host.Expect("player accepted: Hosty");
            host.Expect("player accepted: Cli");
            client.Expect("connected");
            client.Expect("scene loaded: Scenes/Level1.unity");
            // Expect returns the matched line, so both ends must print the same scene object id.
            Assert.Equal(host.Expect("scene object network id:"), client.Expect("scene object network id:"));
            client.Expect("prefab spawned, owner: False");
            client.Expect("prefab spawned, owner: True");
            client.Expect("rpc received: hello Cli");
            host.Expect("rpc received: hello Cli");
            // The host quits by itself, after which the client reports the disconnect.
            Assert.True(host.WaitForExit(20), "the host ends by itself");
            client.Expect("disconnected");
        }

        [Fact]
        public void OfflineIsOneLocalPlayer()
        {
            var game = Example("Solo", "offline 1");

            // Waits for the exit first, so the expected lines are already printed.
            Assert.True(game.WaitForExit(20), "the game ends by itself");
            game.Expect("server created");
            game.Expect("player accepted: ");
            game.Expect("prefab spawned, owner: True");
            game.Expect("rpc received: hello");
        }
    }
}
