/*
 * Runs hosts and clients as separate processes and checks lobby listing, authentication, kicks,
 * the player limit and a locked joinable state through their console lines. Expect with a count
 * waits for that occurrence of a line, used wherever the same line was already printed by an
 * earlier list or join.
 */
using System.IO;
using Xunit;

namespace HawkNetworking.Tests
{
    /// <summary>Lobbies, authentication, kicks and the host leaving, between processes.</summary>
    public class LobbyTests : PeerTest
    {
        [Fact]
        public void ListingShowsTheHostsNameVersionAndCountsWhilePublicAndJoinable()
        {
            // A lobby that the service fails to create fails the host, which can host again.
            var host = Start("Hosty").Do("info");
            // Without the lobbies directory the next host attempt fails with "server bind failed"
            // and no server is created.
            Directory.Delete(lobbies, true);
            host.Do("host Room 3").Expect("server bind failed");
            Assert.Empty(host.Lines("server created"));
            Directory.CreateDirectory(lobbies);
            host.Do("host Room 3").Expect("server created");
            host.Do("version 1.2");
            var lister = Start("Lister");

            lister.Do("list").Expect("lobby Room version=1.2 players=1/4");
            host.Do("public Private");
            lister.Do("list").Expect("Lobbies found: 0");
            host.Do("public Public").Do("joinable false");
            // Count 2 because the same line already appeared after the earlier list.
            lister.Do("list").Expect("Lobbies found: 0", 2);
            host.Do("joinable true");
            // The lobby is listed again only once it is both Public and joinable.
            lister.Do("list").Expect("lobby Room", 2);
        }

        [Fact]
        public void AuthenticationAcceptsTheRightResponseAndRejectsWithAReason()
        {
            var host = Host().Do("auth secret");
            var good = Start("Good").Do("auth secret").Do("join Room");
            var bad = Start("Bad").Do("auth guess").Do("join Room");

            good.Expect("connected");
            host.Expect("accepted Good");
            // The rejected player gets the reason text, is disconnected, and is never accepted by
            // the host.
            bad.Expect("rejected: wrong key");
            bad.Expect("disconnected");
            Assert.Empty(host.Lines("accepted Bad"));
            Assert.Empty(bad.Lines("connected"));
        }

        [Fact]
        public void KickingSendsTheReasonAndTheHostLeavingDisconnectsEveryone()
        {
            var host = Host().Do("each send 101 unreliable others state");
            var kicked = Join("Kicked");
            var leaver = Join("Leaver");
            var stays = Join("Stays");

            host.Do("kick Kicked 7");
            // The kick reason 7 reaches both the kicked client and the host's log.
            kicked.Expect("kicked 7");
            kicked.Expect("disconnected");
            host.Expect("server kicked Kicked 7");
            host.Expect("player left Kicked");
            leaver.Do("disconnect");
            host.Expect("player left Leaver");
            // Both come back from the same process and are accepted as before.
            kicked.Do("join Room").Expect("connected", 2);
            leaver.Do("join Room").Expect("connected", 2);
            host.Expect("accepted Kicked", 2);
            host.Expect("accepted Leaver", 2);
            host.Do("disconnect");
            // The host leaving gives the remaining player only a disconnect, with no kick line.
            stays.Expect("disconnected");
            Assert.Empty(stays.Lines("kicked"));
        }

        [Fact]
        public void ThePlayerLimitAndDisconnectAllTurnPlayersAway()
        {
            var host = Host("host Room 2").Do("each send 101 unreliable others state");
            var first = Join("First");
            first.Do("info").Expect("info max=2");
            // With max=2 and one client joined, this join is turned away without being accepted.
            var over = Start("Over").Do("join Room");

            over.Expect("disconnected");
            Assert.Empty(host.Lines("accepted Over"));
            host.Do("kickall");
            first.Expect("disconnected");
            // kickall disconnects players without a kick line.
            Assert.Empty(first.Lines("kicked"));
            first.Do("join Room").Expect("connected", 2);
            host.Expect("accepted First", 2);
        }

        [Fact]
        public void ALockedJoinableStateIgnoresSetJoinable()
        {
            // After lock, joinable false has no effect, so a late player is still accepted.
            var host = Host().Do("lock").Do("joinable false");

            Join("Late");
            host.Expect("accepted Late");
        }
    }
}
