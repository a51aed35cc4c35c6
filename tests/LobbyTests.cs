/*
 * Drives two logged-in players through the multiplayer lobby. It covers public, private-code and
 * direct-connect joins, readying and choosing a scene, leaving, and relay trouble. Each fact
 * creates its own players with Flows.LoggedIn and disposes them at the end of the fact. Facts that
 * stop relays restart them in a finally block, so the shared Servers fixture is whole again for
 * the next test in the "relay" collection. Progress is checked by waiting for page text and log
 * lines rather than by sleeping.
 */
using Xunit;

namespace MiSideMultiplayer.Tests
{
    [Collection("relay")]
    public sealed class LobbyTests
    {
        /// <summary>
        /// The collection's shared servers, used here to stop and restart relays.
        /// </summary>
        private readonly Servers _servers;

        public LobbyTests(Servers servers)
        {
            _servers = servers;
        }

        [Fact]
        public void PublicGameIsListedJoinedAndShownInBothLobbies()
        {
            using Player ann = Flows.LoggedIn("Ann");
            using Player bob = Flows.LoggedIn("Bob");
            Flows.HostPublic(ann);
            Flows.JoinPublic(bob, ann);
            // The spaces inside "[Bob   Not Ready]" are matched exactly as the lobby page lays
            // them out.
            string page = bob.WaitForPage("[Bob   Not Ready]");
            Assert.Contains("[Ann   Ready]", page);
            Assert.Contains("[READY UP!]", page);
            Assert.Contains("[WAITING FOR PLAYERS...]", ann.Page());
        }

        [Fact]
        public void PrivateGameIsJoinedByItsCode()
        {
            using Player ann = Flows.LoggedIn("Ann");
            using Player bob = Flows.LoggedIn("Bob");
            // One click on SESSION TYPE moves hosting from public to private, so a join code is
            // generated.
            ann.Send("click PLAY", "click HOST GAME", "click SESSION TYPE", "click START HOSTING");
            string code = Flows.Code(ann.WaitForPage("PRIVATE CODE:"));
            // Bob first tries to join before typing any code, which must give the Not Found error
            // page.
            bob.Send("click PLAY", "click PRIVATE LOBBY", "click JOIN");
            bob.WaitForPage("page 'Location Multiplayer Error' — Private Lobby Not Found");
            bob.Send("click OK");
            bob.WaitForPage("page 'Location Multiplayer Private Lobby'");
            // Return confirms the typed code, and the second JOIN uses it. Joining is given 30 to
            // complete.
            bob.Send("click CODE", "type " + code, "key Return", "click JOIN");
            Assert.Contains("[Ann   Ready]", bob.WaitForPage("[Bob   Not Ready]", 30));
            ann.WaitForPage("[Bob   Not Ready]");
        }

        [Fact]
        public void DirectConnectJoinsTheHostOnTheDirectRelay()
        {
            using Player ann = Flows.LoggedIn("Ann");
            using Player bob = Flows.LoggedIn("Bob");
            // Two clicks on SESSION TYPE cycle past private to direct connect.
            ann.Send("click PLAY", "click HOST GAME", "click SESSION TYPE", "click SESSION TYPE");
            ann.WaitForPage("[SESSION TYPE: DIRECT CONNECT]");
            ann.Send("click START HOSTING");
            ann.WaitForPage("[Ann   Ready]");
            bob.Send("click PLAY", "click DIRECT CONNECT", "click IP", "type 127.0.0.1", "key Return", "click CONNECT");
            bob.WaitForPage("[Bob   Not Ready]");
            ann.WaitForPage("[Bob   Not Ready]");
            // The joiner's dispatcher connects to the loopback address on the direct relay's port
            // and room.
            Assert.Contains("RpcDispatcher: ready on 127.0.0.1:24805 room default", bob.Log);
        }

        [Fact]
        public void ReadySceneChoiceAndStartBeginTheLoadingOnBoth()
        {
            using Player ann = Flows.LoggedIn("Ann");
            using Player bob = Flows.LoggedIn("Bob");
            Flows.HostPublic(ann);
            Flows.JoinPublic(bob, ann);
            ann.Send("click SCENE");
            Assert.Contains("[REBOOT]", ann.WaitForPage("SELECT SCENE"));
            ann.Send("click TOGETHER AT LAST");
            bob.WaitForPage("[SCENE: TOGETHER AT LAST]");
            // The host's START SESSION option is waited for only after Bob has readied.
            bob.Send("click READY");
            ann.WaitForPage("[START SESSION]");
            ann.Send("click START SESSION");
            // "expected=2" shows the host's pipeline waiting for both players.
            ann.WaitFor("pipeline started \\(host=True, expected=2\\)");
            bob.WaitFor("pipeline started \\(host=False");
            // The scene TOGETHER AT LAST loads as 'Scene 3 - WeTogether', with up to 60 allowed
            // for the load.
            bob.WaitFor("sceneLoaded 'Scene 3 - WeTogether'", 60);
        }

        [Fact]
        public void LeavingTheLobbyReturnsToPlayAndTheHostLeavingTellsTheClient()
        {
            using Player ann = Flows.LoggedIn("Ann");
            using Player bob = Flows.LoggedIn("Bob");
            Flows.HostPublic(ann);
            Flows.JoinPublic(bob, ann);
            // Leaving takes two clicks: EXIT, then the confirm option.
            bob.Send("click EXIT", "click PRESS AGAIN TO EXIT");
            bob.WaitForPage("page 'Location Multiplayer Play'");
            Assert.DoesNotContain("[Bob", ann.WaitForPage("[START SESSION]"));

            // Bob rejoins the same game, so it is the host's exit that he sees next.
            Flows.JoinPublic(bob, ann);
            ann.Send("click EXIT", "click PRESS AGAIN TO EXIT");
            ann.WaitForPage("page 'Location Multiplayer Play'");
            Assert.Contains("Connection Error", bob.WaitForPage("(Ann left the session.)"));
        }

        [Fact]
        public void HostingFailsOverToTheNextRelayWhenItsOwnIsDown()
        {
            // A fixed player id makes the starting relay known before Ann starts, so that exact
            // relay can be stopped.
            const string id = "failover-player";
            int own = QBRelayFailover.GetStableStartIndex(id);
            _servers.StopRelay(own);
            try
            {
                using Player ann = Flows.LoggedIn("Ann", null, "--set", "General.PlayerId=" + id);
                Flows.HostPublic(ann);
                Assert.Contains(QBRelayFailover.GetName(own) + " did not answer; trying the next relay", ann.Log);
                // own + 1 is the next relay in the ring. GetPort wraps indices, as RuleTests
                // shows, so this holds even when own is the last endpoint.
                Assert.Contains("RpcDispatcher: ready on 127.0.0.1:" + QBRelayFailover.GetPort(own + 1), ann.Log);

                // The lobby list passes over the relay that is down and still shows Ann's game.
                using Player bob = Flows.LoggedIn("Bob");
                bob.Send("click PLAY", "click PUBLIC LOBBY");
                // Up to 90 is allowed, because the lobby scan has to get past the stopped relay
                // first.
                bob.WaitForPage("Ann's Game", 90);
            }
            finally
            {
                // Stopping all relays and then starting them all restores the full set, including
                // the one stopped above.
                _servers.StopRelays();
                _servers.StartRelays();
            }
        }

        [Fact]
        public void StoppingTheRelayShowsEachTheConnectionError()
        {
            using Player ann = Flows.LoggedIn("Ann");
            using Player bob = Flows.LoggedIn("Bob");
            Flows.HostPublic(ann);
            Flows.JoinPublic(bob, ann);
            // Both players are connected when the relays go down. The finally block brings them
            // back whether or not the asserts pass.
            _servers.StopRelays();
            try
            {
                Assert.Contains("connection reset", ann.WaitForPage("Internal Exception"));
                Assert.Contains("connection reset", bob.WaitForPage("Internal Exception"));
            }
            finally
            {
                _servers.StartRelays();
            }
        }
    }
}
