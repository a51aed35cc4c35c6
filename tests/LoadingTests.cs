/*
 * Runs the shared loading pipeline from lobby to level once, with debug logging, and reads both
 * players' logs afterwards. The logs must show every named stage and the barrier counts that gate
 * each stage. They must also show the host finishing its pipeline and the door snapshot going from
 * host to client. After that, it takes a fresh slice of each log over a fixed wait to check that
 * the client stops resending its ready message and that the host's hello keeps a steady pace.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace MiSideMultiplayer.Tests
{
    [Collection("relay")]
    public sealed class LoadingTests
    {
        public LoadingTests(Servers servers)
        {
        }

        [Fact]
        public void SharedLoadingPassesEachStageWithBothPlayersAndSyncsTheDoors()
        {
            // Passes no scene choice, plus a settings override that turns on debug logging for
            // both players.
            var (ann, bob) = Flows.InLevel(null, "--set", "General.DebugLogging=true");
            using (ann)
            using (bob)
            {
                // Each stage label must appear in both logs as a "gui:" line. Only presence is
                // checked here, not the order.
                foreach (string stage in new[] { "Waiting For Players...", "Syncing States...", "Syncing World...", "Downloading Mita State...", "Validating...", "Finishing up..." })
                {
                    Assert.Contains("gui: " + stage, ann.Log);
                    Assert.Contains("gui: " + stage, bob.Log);
                }
                // Each barrier counts the players who finished it and advances as the last one does;
                // the last shows them all.
                Assert.Contains("(Loaded Players: 1/2)", bob.Log);
                Assert.Contains("gui: Finishing up... | (Loaded Players: 2/2)", ann.Log);
                Assert.Contains("gui: Finishing up... | (Loaded Players: 2/2)", bob.Log);
                Assert.DoesNotContain("timed out waiting for players", ann.Log);
                Assert.Contains("LoadingStageManager: host pipeline complete", ann.Log);
                Assert.Contains("WorldDoorSync: sent door snapshot", ann.Log);
                Assert.Contains("WorldDoorSync: applied host door snapshot", bob.Log);
                // The loading overlay must be gone once the level is shown, on both screens.
                string screen = bob.Print("screen");
                Assert.Contains("scene 'Scene 1 - RealRoom'", screen);
                Assert.DoesNotContain("gui:", screen);
                Assert.DoesNotContain("gui:", ann.Print("screen"));

                // The client's last stage ends with the host's done, and hello goes out every 2 s.
                int arrived = bob.Log.Length, since = ann.Log.Length;
                // At one hello every 2 s, 4.5 s should hold about two broadcasts. The range 1 to 3
                // allows for where the wait falls in the cycle.
                System.Threading.Thread.Sleep(4500);
                Assert.DoesNotContain("retrying client-ready", bob.Log.Substring(arrived));
                Assert.InRange(Regex.Matches(ann.Log.Substring(since), "broadcasting hello").Count, 1, 3);
            }
        }
    }
}
