/*
 * Runs a host and clients as separate processes to check ping, time following, the server dropping
 * a client paused by STOP while keeping a live one, and a client reporting a killed host as a
 * timeout.
 */
using System;
using Xunit;

namespace HawkNetworking.Tests
{
    /// <summary>Ping, the server's time, keep-alive and failures, between processes.</summary>
    public class LivenessTests : PeerTest
    {
        /// <summary>
        /// Parses the second space-separated word, e.g. "timestep 5000" gives 5000.
        /// </summary>
        static long Step(string line) => long.Parse(line.Split(' ')[1]);

        [Fact]
        public void ClientsPingAndFollowTheServersTimestep()
        {
            var host = Host();
            var client = Join("Cli");

            client.Expect("ping ");
            // Waiting for a second ping line shows that pinging repeats.
            client.Expect("ping ", 2);
            long server = Step(host.Do("timestep").Expect("timestep"));
            long local = Step(client.Do("timestep").Expect("timestep"));
            Assert.InRange(local - server, -1000, 1000);
        }

        [Fact]
        public void TheServerDropsASilentClientAndKeepsALiveOne()
        {
            var host = Host();
            var silent = Join("Silent");
            Join("Live");
            host.Do("timescale 10");

            // STOP pauses the process without closing its connection; the finally resumes it with
            // CONT.
            silent.Signal("STOP");
            try
            {
                host.Expect("player left Silent", seconds: 15);
                Assert.Empty(host.Lines("player left Live", 2));
            }
            finally
            {
                silent.Signal("CONT");
            }
        }

        [Fact]
        public void AClientReportsTheHostVanishingAsATimeout()
        {
            var host = Host();
            // A short P2P timeout lets the kill below show up quickly.
            var client = Join("Cli", p2pTimeout: "2");

            host.Signal("KILL");
            client.Expect("error TimedOut P2P Timedout");
            client.Expect("timed out P2P Timedout");
        }
    }
}
