/*
 * Checks custom messages across a host and a client process: delivery to the server, to others, to
 * all and to one named player, and that messages queued in one frame show up in the host's batched
 * counters before the sent counters and sent bytes grow.
 */
using System.Linq;
using Xunit;

namespace HawkNetworking.Tests
{
    /// <summary>The game's own messages, between processes.</summary>
    public class MessagingTests : PeerTest
    {
        /// <summary>
        /// Returns the numbers of a stats line in print order: reliable and unreliable sent,
        /// reliable and unreliable batched, then bytes sent and received.
        /// </summary>
        static long[] Counts(string stats) => stats.Split(' ', '=', '/').Skip(1).Where(x => long.TryParse(x, out _)).Select(long.Parse).ToArray();

        [Fact]
        public void CustomMessagesReachTheirReceiversBatchedAndCounted()
        {
            var host = Host();
            var client = Join("Cli");

            client.Do("send 101 reliable server up");
            host.Expect("message 101 up from Cli");
            // Queued in one frame: counted as batched, not yet as sent.
            host.Do("stats; send 102 unreliable others down; send 103 reliable all everyone; send 104 reliable Cli direct; stats");
            var before = Counts(host.Expect("stats"));
            var queued = Counts(host.Expect("stats", 2));
            Assert.Equal(new[] { before[0], before[1], before[2] + 2, before[3] + 1 }, queued.Take(4));
            client.Expect("message 102 down from host");
            client.Expect("message 103 everyone from host");
            client.Expect("message 104 direct from host");
            host.Expect("message 103 everyone from Hosty");
            // The host gets only the message sent to all, under its own name; the others and
            // direct messages skip it.
            Assert.Empty(host.Lines("message 102").Concat(host.Lines("message 104")));
            var sent = Counts(host.Do("stats").Expect("stats", 3));
            Assert.True(sent[0] > queued[0] && sent[4] > queued[4], "the batch is sent and its bytes counted");
        }
    }
}
