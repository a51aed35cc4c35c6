/*
 * Each fact starts its own hosted level through Flows.InLevel, because it ends the session or
 * changes its level. The facts cover a player leaving, the host moving both players to a new
 * scene, minigame ownership, the fast menu and fall rescue, and a host returning to the menu. The
 * last fact stalls the relay process. It swaps the in-process relays and version server for a
 * child process running Servers.dll, pauses and resumes that process with Unix signals, and
 * restores the shared servers in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace MiSideMultiplayer.Tests
{
    /// <summary>Sessions that end or change level: each test loads its own.</summary>
    [Collection("relay")]
    public sealed class SessionTests
    {
        private readonly Servers _servers;

        public SessionTests(Servers servers)
        {
            _servers = servers;
        }

        [Fact]
        public void PlayerLeavingIsAnnouncedAndTheirPuppetGoes()
        {
            // Only ann is in a using block. bob is disposed inside the test, which is what makes
            // him leave.
            var (ann, bob) = Flows.InLevel();
            using (ann)
            {
                // The puppet may be spawned before the line InLevel waits for, so the whole log is read.
                Flows.Eventually(() => ann.Log.Contains("spawned puppet for 'Bob'"), "Bob's puppet", 20);
                bob.Dispose();
                ann.WaitFor("removed puppet for 'Bob'");
                Assert.Contains("text: Bob left.", ann.Print("screen"));
            }
        }

        [Fact]
        public void HostMoveToScene5BringsTheClientAndANewWorldClearsKeyItems()
        {
            var (ann, bob) = Flows.InLevel();
            using (ann)
            using (bob)
            {
                // Bob holds one key item before the move, so the later count of 0 shows it was
                // cleared.
                bob.Send("call GameController GameController.AddKeyItem World/Items/Phone");
                Assert.Contains("Count = 1", bob.Print("get GameController GameController.keyItems.Count"));
                // The host starts the level change. The client is expected to log that it follows
                // into the same scene.
                ann.Send("call GameController/Interface/BlackScreen BlackScreen.NextLevel \"Scene 5 - StartHorror\"");
                bob.WaitFor("following host into 'Scene 5 - StartHorror'", 20);
                bob.WaitFor("sceneLoaded 'Scene 5 - StartHorror'", 40);
                Assert.Contains("Count = 0", bob.Print("get GameController GameController.keyItems.Count"));
                // Both stay there past the shared load's 8 s fallback delay.
                Thread.Sleep(10000);
                Assert.Contains("scene 'Scene 5 - StartHorror'", bob.Print("screen"));
                Assert.Contains("scene 'Scene 5 - StartHorror'", ann.Print("screen"));
            }
        }

        [Fact]
        public void MinigameIsLockedToItsFirstPlayerUntilFinished()
        {
            // The scene choice "THINGS GET WEIRD" starts the session in a level that contains the
            // tamagotchi minigame.
            var (ann, bob) = Flows.InLevel("THINGS GET WEIRD");
            using (ann)
            using (bob)
            {
                const string game = "get \"World/Tamagotchi/Tamagotchi Game\" Tamagotchi_MiniGame.play";
                ann.Send("call World/Tamagotchi ObjectInteractive.Click");
                Assert.Contains("= True", ann.Print(game));
                // Ann's id is regex-escaped before being placed in the pattern.
                bob.WaitFor(@"applied state game='dynamic-minigame:tamagotchi.*owner='" + Regex.Escape(IdOf(ann)) + "'", 10);
                bob.Send("call World/Tamagotchi ObjectInteractive.Click");
                // Bob's click while Ann owns the game leaves play at False and shows a notice
                // naming her.
                Assert.Contains("= False", bob.Print(game));
                Assert.Contains("text: Ann is in this minigame.", bob.Print("screen"));

                ann.Send("call World/Tamagotchi Tamagotchi_Main.MiniGameStop");
                // Stopping the game resets the owner to 'none', which frees it for Bob.
                bob.WaitFor(@"applied state game='dynamic-minigame:tamagotchi.*owner='none'", 10);
                bob.Send("call World/Tamagotchi ObjectInteractive.Click");
                // Bob's start waits for the host's grant, so this check waits rather than
                // asserting at once.
                Flows.Eventually(() => bob.Print(game).Contains("= True"), "Bob's start granted by the host");
            }
        }

        [Fact]
        public void FastMenuLeavesTimeRunningAndTheFallGuardCatchesAFall()
        {
            var (ann, bob) = Flows.InLevel();
            using (ann)
            using (bob)
            {
                ann.Send("call GameController GameController.FastMenuOpen");
                // In multiplayer the fast menu keeps time running at scale 1 and stops mouse look
                // instead.
                Assert.Contains("timeScale 1", ann.Print("screen"));
                Assert.Contains("= True", ann.Print("get GameController/Player PlayerMove.stopMouseMove"));
                ann.Send("call GameController GameController.FastMenuClose");
                Assert.Contains("= False", ann.Print("get GameController/Player PlayerMove.stopMouseMove"));

                // Dropping Bob to y = -20 and waiting 2 puts him below the level for the fall
                // guard to catch.
                bob.Send("move 0 -20 0", "wait 2");
                bob.WaitFor("PlayerFallGuard: rescued local player from the void", 5);
                // The rescue puts him back at x = 0, z = 0, with a height between 0.00 and 0.99.
                Assert.Matches(@"at \(0\.00, 0\.\d\d, 0\.00\)", bob.Print("where GameController/Player"));
            }
        }

        [Fact]
        public void HostReturningToTheMenuIsNoLongerListed()
        {
            var (ann, bob) = Flows.InLevel();
            using (ann)
            using (bob)
            {
                ann.Send("call GameController/Interface/BlackScreen BlackScreen.NextLevel SceneMenu");
                ann.WaitFor("host departure announced", 10);
                Assert.Contains("Connection Error", bob.WaitForPage("(Ann left the session.)", 30));
                using Player cid = Flows.LoggedIn("Cid");
                cid.Send("click PLAY", "click PUBLIC LOBBY");
                cid.WaitFor("scanning Server", 20);
                // Ann's game is checked only after the list has been rendered, so its absence
                // counts.
                cid.WaitFor(@"rendered \d+ public session", 30);
                Assert.DoesNotContain("Ann's Game", cid.Page());
            }
        }

        [Fact]
        public void StalledRelayShowsLowConnectionUntilItAnswersAgain()
        {
            // The relays run in their own process here, so that it can be stalled.
            _servers.StopRelays();
            // The version server is stopped too, and the finally block restarts it with the
            // default version.
            _servers.Version.Stop();
            // Standard output is redirected so the child's output does not mix into the test run's
            // console.
            var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Servers.dll")) { RedirectStandardOutput = true };
            using Process relays = Process.Start(info);
            try
            {
                // Gives the child process time to start before the session is loaded through it.
                Thread.Sleep(1500);
                var (ann, bob) = Flows.InLevel();
                using (ann)
                using (bob)
                {
                    // SIGSTOP freezes the relay process without closing its sockets, so the
                    // players see a stall rather than a reset. SIGCONT lets it run again.
                    Signal("STOP", relays.Id);
                    Flows.Eventually(() => ann.Print("screen").Contains("text: Low connection"), "the low-connection notice");
                    Signal("CONT", relays.Id);
                    Flows.Eventually(() => !ann.Print("screen").Contains("Low connection"), "the notice gone");
                }
            }
            finally
            {
                // The child is killed and waited for before the in-process relays and version
                // server start again.
                relays.Kill();
                relays.WaitForExit();
                _servers.StartRelays();
                _servers.StartVersion(StandIn.Servers.Program.DefaultVersion);
            }
        }

        /// <summary>
        /// Sends the signal through the Unix kill command and waits for it to finish.
        /// </summary>
        private static void Signal(string signal, int pid) => Process.Start("kill", "-" + signal + " " + pid).WaitForExit();

        /// <summary>
        /// Reads the player id from the first "loaded (player id)" line of the log.
        /// </summary>
        private static string IdOf(Player p) => Regex.Match(p.Log, @"loaded \(player (\w+)\)").Groups[1].Value;
    }
}
