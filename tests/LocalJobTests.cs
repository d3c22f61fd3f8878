/*
 * Drives one offline game process through console commands to check the serializer thread, actions
 * queued for the main thread and counted loads of a shared asset.
 */
using System.Linq;
using Xunit;

namespace HawkNetworking.Tests
{
    /// <summary>The helpers that run with the engine: background (de)serialization, main-thread queues and shared asset loads.</summary>
    public class LocalJobTests : PeerTest
    {
        /// <summary>
        /// Takes the number after the last '=' in a line, the frame that line reports.
        /// </summary>
        static int Frame(string line) => int.Parse(line.Split('=').Last());

        [Fact]
        public void TheSerializerThreadHandsResultsToTheWorkerOrTheMainThread()
        {
            var game = Start("Solo");

            // Creating the serializer twice keeps one and destroys the duplicate with a warning.
            game.Do("serializer twice").Expect("Warning: Destroying duplicate object SerializerDeserializerThread");
            game.Do("serialize main").Expect("serialized Ann main=True");
            game.Do("serialize worker").Expect("serialized Ann main=False");
            game.Do("deserialize main type").Expect("deserialized 7 3,4 same=False main=True");
            // Deserializing on the worker into a cached object reports same=True; the main-thread
            // type path reports a new object.
            game.Do("deserialize worker cached").Expect("deserialized 7 3,4 same=True main=False");
            // Data that can't be read is dropped, and the worker goes on.
            game.Do("deserialize worker broken").Expect("Error: System.IO.EndOfStreamException");
            // Count 2 because the same line appeared earlier; seeing it again shows the thread
            // survived the broken read.
            game.Do("deserialize main type").Expect("deserialized 7 3,4 same=False main=True", 2);
        }

        [Fact]
        public void QueuedActionsRunOnTheMainThreadAtTheirPace()
        {
            var game = Start("Solo");

            game.Do("perframe 5").Expect("perframe 4");
            var frames = game.Lines("perframe ").Select(Frame).ToArray();
            // Five queued actions run two per frame: frames 0, 0, 1, 1, 2 relative to the first.
            Assert.Equal(new[] { 0, 0, 1, 1, 2 }, frames.Select(x => x - frames[0]));
            game.Do("mainthread").Expect("late main=True");
            string fixedStep = game.Expect("fixed main=True");
            // Exactly one fixed and one late line are logged.
            Assert.Equal(new[] { fixedStep, game.Expect("late") }, game.Lines("fixed ").Concat(game.Lines("late ")));
            // The fixed-step and late actions run in the same frame.
            Assert.Equal(Frame(fixedStep), Frame(game.Expect("late")));
        }

        [Fact]
        public void SharedAssetLoadsAreCountedUntilTheLastRelease()
        {
            var game = Start("Solo");

            game.Do("asset load; asset load").Expect("asset Ball loaded=True", 2);
            // Two loads of the same asset register one prefab.
            game.Do("prefabs").Expect("prefabs 1");
            game.Do("asset release").Expect("asset released loaded=True");
            // Only the second release unloads the asset.
            game.Do("asset release").Expect("asset released loaded=False");
            game.Do("asset load").Expect("asset Ball loaded=True", 3);
            // A load that failed is started again by the next request.
            game.Do("asset load late").Expect("asset  loaded=");
            game.Do("asset make late; asset load late").Expect("asset Late loaded=True");
        }
    }
}
