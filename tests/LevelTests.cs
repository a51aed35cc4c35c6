/*
 * Tests a two-player session in one level by driving Ann's and Bob's player processes through
 * typed commands, then reading what each one prints or logs. The SessionInLevel fixture is built
 * once for the whole class, so every test shares the same two processes. Each test starts from the
 * positions, items and Mita state the previous test left behind. Conditions that change over time
 * go to Flows.Eventually with a description. The helpers below turn "where" output and log lines
 * into positions, ids and gaze targets.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace MiSideMultiplayer.Tests
{
    /// <summary>Ann hosts and Bob joins a session in "Scene 1 - RealRoom", loaded once for these tests.</summary>
    public sealed class SessionInLevel : IDisposable
    {
        /// <summary>
        /// Flows.InLevel hands back both players already in the level; Dispose quits them after the
        /// class's last test.
        /// </summary>
        public SessionInLevel()
        {
            (Ann, Bob) = Flows.InLevel();
        }

        public Player Ann { get; }

        public Player Bob { get; }

        public void Dispose()
        {
            Ann.Dispose();
            Bob.Dispose();
        }
    }

    /// <summary>
    /// Joining the "relay" collection shares the one Servers fixture, and since that collection
    /// disables parallelization, these tests run apart from any others.
    /// </summary>
    [Collection("relay")]
    public sealed class LevelTests : IClassFixture<SessionInLevel>
    {
        private readonly Player _ann;
        private readonly Player _bob;

        public LevelTests(SessionInLevel session)
        {
            _ann = session.Ann;
            _bob = session.Bob;
        }

        private static string PuppetOf(Player viewer, Player other)
        {
            // Captures the id in parentheses after the other player's name, so a line "spawned
            // puppet for 'Bob' (k3)" gives "MiSidePuppet_k3"; the assert fails the test when the
            // viewer never logged one.
            Match m = Regex.Match(viewer.Log, "spawned puppet for '" + other.Name + "' \\((\\w+)\\)");
            Assert.True(m.Success, viewer.Name + " has no puppet of " + other.Name);
            return "MiSidePuppet_" + m.Groups[1].Value;
        }

        [Fact]
        public void PuppetFollowsShowsTheNameHoldsTheItemAndFadesUpClose()
        {
            // Ann stands at the origin and Bob 5 units along z, so his puppet should show at (0,
            // 0, 5).
            _ann.Send("move 0 0 0", "look 0 1 5");
            _bob.Send("move 0 0 5", "set GameController/Player PlayerMove.hideItem false");
            string puppet = PuppetOf(_ann, _bob);
            Flows.Eventually(() => _ann.Print("where " + puppet).Contains("at (0.00, 0.00, 5.00)"), "Bob's puppet at Bob's place");
            Flows.Eventually(() => _ann.Print("screen").Contains("text: Bob "), "Bob's name under the crosshair");

            // Quoted because the path of the phone under the puppet's right-hand bones contains
            // spaces.
            string item = "\"" + puppet + "/Person/Armature/Hips/Spine/Chest/Right shoulder/Right arm/Right elbow/Right wrist/Right item/MiSidePuppet_Item_Phone\"";
            Assert.Contains("activeSelf = True", _ann.Print("get " + item + " Transform.gameObject.activeSelf"));
            _bob.Send("set GameController/Player PlayerMove.hideItem true");
            Flows.Eventually(() => _ann.Print("get " + item + " Transform.gameObject.activeSelf").Contains("= False"), "the item hidden");

            // This puts Bob about 0.07 from Ann. The next pattern counts the body as faded when it
            // is white with an alpha of 0.0 to 0.8x.
            _bob.Send("move 0.05 0 0.05");
            Flows.Eventually(() => Regex.IsMatch(_ann.Print("get " + puppet + "/Person/Body SkinnedMeshRenderer.sharedMaterial.color"), @"RGBA\(1\.000, 1\.000, 1\.000, 0\.[0-8]"), "the puppet faded");
            // Puts Bob back at z 5, since later tests start from where this one leaves him.
            _bob.Send("move 0 0 5");
        }

        [Fact]
        public void ClientMitaTakesTheHostMitaPoseAndFace()
        {
            _ann.Send("call Mita MitaPerson.AiWalkToTarget \"World/Mita Points/Point 1\" null");
            string arrived = null;
            // Holds only once two reads in a row agree, meaning Mita has stopped, and her x starts
            // with -3.
            Flows.Eventually(() => (arrived = Where(_ann, "Mita")) == Where(_ann, "Mita") && arrived.Contains("(-3."), "Ann's Mita at Point 1");
            Flows.Eventually(() => Where(_bob, "Mita") == arrived, "Bob's Mita where Ann's walked");
            // The logged 38/38 checks that Bob applied every matched part of Ann's Mita pose.
            Assert.Contains("[MITA-SYNC APPLY] scene='Scene 1 - RealRoom' path='Mita' matched=38/38", _bob.Log);

            _ann.Send("call Mita MitaPerson.FaceEmotion Smile");
            Flows.Eventually(() => _bob.Print("get Mita MitaPerson.emotionNow").Contains("= Smile"), "Ann's Mita smile replayed on Bob's");
            _bob.Send("call Mita MitaPerson.FaceEmotion Angry");
            // Read right after Bob's own Angry call, without waiting, to show that Bob's Mita
            // keeps the host's Smile.
            Assert.Contains("= Smile", _bob.Print("get Mita MitaPerson.emotionNow"));
        }

        [Fact]
        public void HostMitaLooksAtAndWalksToTheNearestPlayer()
        {
            // Ann stands 2 units from the origin and Bob 12 away on the other side; the second
            // pair swaps them, so the gaze must change.
            _ann.Send("move 0 0 2");
            _bob.Send("move 0 0 -12");
            Flows.Eventually(() => LastGaze(_ann) == IdOf(_ann), "Mita looking at Ann, the nearer");
            _ann.Send("move 0 0 -12");
            _bob.Send("move 0 0 2");
            Flows.Eventually(() => LastGaze(_ann) == IdOf(_bob), "Mita looking at Bob, now the nearer", 15);

            // A walk to the host's player goes to the nearer player.
            _ann.Send("call Mita MitaPerson.AiWalkToTarget GameController/Player null");
            _ann.WaitFor("redirected walk from Ann \\(local\\) to Bob \\(puppet\\)");
            // Bob stands at x 0, z 2, and Distance ignores y, so "at (0.30, 0.00, 2.40)" gives
            // 0.5, within 1.5.
            Flows.Eventually(() => Distance(Where(_ann, "Mita"), 0f, 2f) < 1.5f, "Mita beside Bob");

            // A player turned away from the game in progress is no participant the Mita waits for.
            using Player carol = Flows.LoggedIn("Carol");
            carol.Send("click PLAY", "click PUBLIC LOBBY");
            carol.WaitForPage("Ann's Game", 30);
            carol.Send("click Ann's Game");
            carol.WaitForPage("A game is in progress.");
            // Carol's id comes from her own log; Ann must log her removal yet never name her as a
            // participant.
            _ann.WaitFor("removed player '" + IdOf(carol) + "'");
            Assert.DoesNotContain("participant '" + IdOf(carol) + "'", _ann.Log);
        }

        /// <summary>
        /// Keeps just the "at (x, y, z)" part; an unmatched print gives an empty string.
        /// </summary>
        private static string Where(Player p, string path) => Regex.Match(p.Print("where " + path), @"at \(.*?\)").Value;

        private static float Distance(string at, float x, float z)
        {
            // The first and third numbers are x and z, parsed with the invariant culture so a
            // decimal point always reads as one.
            MatchCollection n = Regex.Matches(at, @"-?\d+\.\d+");
            float dx = float.Parse(n[0].Value, System.Globalization.CultureInfo.InvariantCulture) - x;
            float dz = float.Parse(n[2].Value, System.Globalization.CultureInfo.InvariantCulture) - z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        private static string LastGaze(Player host)
        {
            MatchCollection all = Regex.Matches(host.Log, @"\[MITA-GAZE-TARGET\].*player='(\w+)'");
            // Only the latest gaze line counts, since the log holds the whole session; returns
            // null before any gaze line appears.
            return all.Count == 0 ? null : all[all.Count - 1].Groups[1].Value;
        }

        /// <summary>
        /// The first "loaded (player id)" line in the player's log names that player's id.
        /// </summary>
        private static string IdOf(Player p) => Regex.Match(p.Log, @"loaded \(player (\w+)\)").Groups[1].Value;

        [Fact]
        public void QuestObjectsFollowTheHostAndThePrologueHintIsDismissedOnce()
        {
            const string hint = "\"World/Quests/Quest 1 - Взять телефон/Hint Table\"";
            _ann.Send("active " + hint + " on");
            Flows.Eventually(() => _bob.Print("get " + hint + " Transform.gameObject.activeSelf").Contains("= True"), "the quest object shown on Bob's side");
            _ann.Send("active " + hint + " off");
            Flows.Eventually(() => _bob.Print("get " + hint + " Transform.gameObject.activeSelf").Contains("= False"), "the quest object hidden on Bob's side");

            // Bob's whole log must show the tutorial dismissed exactly once, across all the tests
            // run so far.
            Assert.Single(Regex.Matches(_bob.Log, "PrologueLocalQuestSupport: dismissed the Scene 1 tutorial UI"));
            Assert.Contains("= False", _bob.Print("get \"World/Quests/Quest 1 - Взять телефон/Tutorial\" Location1Tutorial.hintOpen"));
        }
    }
}
