/*
 * Covers start-up and the menus before any session begins. It checks the mode-select page and the
 * hooks the plug-in reports installing, and moves between the single-player and multiplayer menus.
 * It also checks login against the version server, settings that persist through a saved config,
 * credits and the hosting and join pages, and the multiplayer entry in the game's options. Each
 * fact creates and disposes its own players. The login fact changes and stops the shared version
 * server, and always restores the default version in a finally block.
 */
using Xunit;

namespace MiSideMultiplayer.Tests
{
    [Collection("relay")]
    public sealed class StartAndMenuTests
    {
        private readonly Servers _servers;

        public StartAndMenuTests(Servers servers)
        {
            _servers = servers;
        }

        [Fact]
        public void StartOpensModeSelectAfterEveryInitialize()
        {
            using Player p = Flows.Start("Ann");
            string page = p.Page();
            Assert.Contains("SELECT MODE", page);
            // The entries must appear in this order, each on its own line with a two-space indent.
            Assert.Contains("[SINGLEPLAYER]\n  [MULTIPLAYER]\n  [EXIT]", page);
            // Each line is a start-up report that the hooks were installed, and every one must be
            // in the log after start.
            foreach (string line in new[]
            {
                "HostDepartureHook", "SceneLoadingHook: patched SceneLoading.LoadGo", "SceneManagerHook: veto installed",
                "SceneLoadTrace v4: initialization complete", "FastMenuMultiplayerPatch: patched GameController.FastMenuOpen",
                "StorySceneTransitionSync: patched BlackScreen.NextLevel", "WorldTransitionSync: patched World.Awake",
                "WorldStoryObjectSync: patched GameObject.SetActive", "WorldOccupancyGuard: patched World.Start",
                "WorldPlayerUpdateGuard: patched", "MitaEventSync: patched 13 event hook", "input hook setup complete installedAny=True",
                "MitaPlayerOverride: installed 2 AI patch class", "MitaWalkRedirect: patched 4 walk overload", "MenuPatch: redirected firstLocation"
            })
            {
                Assert.Contains(line, p.Log);
            }
        }

        [Fact]
        public void ModeSelectLeadsToTheGameMenuWhoseExitIsBack()
        {
            using Player p = Flows.Start("Ann");
            p.Send("click SINGLEPLAYER");
            Assert.Contains("[BACK]", p.WaitForPage("page 'Location Menu'"));
            // BACK from the game menu returns to mode select, as does declining the exit prompt.
            p.Send("click BACK");
            p.WaitForPage("SELECT MODE");
            p.Send("click EXIT");
            p.WaitForPage("page 'Location ExitGame'");
            p.Send("click NO");
            p.WaitForPage("SELECT MODE");
            p.Send("click MULTIPLAYER");
            Assert.Contains("(PRESS 'ENTER' TO CONTINUE)", p.WaitForPage("page 'Location Multiplayer'"));
        }

        [Fact]
        public void LoginPassesOnlyWithTheSupportedVersion()
        {
            using (Player p = Flows.LoggedIn("Ann"))
            {
                Assert.Contains("[PLAY]\n  [SETTINGS]\n  [DISCORD]\n  [CREDITS]\n  [BACK]", p.Page());
            }

            _servers.StartVersion("9.9.9");
            try
            {
                using Player p = Flows.Start("Ann");
                p.Send("click MULTIPLAYER", "key Return");
                p.WaitForPage("page 'Location Multiplayer Error' — Version Mismatch", 20);
            }
            finally
            {
                // Stopping the version server here leaves the next phase with nothing to answer
                // the login.
                _servers.Version.Stop();
            }

            try
            {
                using Player p = Flows.Start("Ann");
                p.Send("click MULTIPLAYER", "key Return");
                Assert.Contains("(Could not log in", p.WaitForPage("page 'Location Multiplayer Error' — Connection Error", 30));
            }
            finally
            {
                _servers.StartVersion(StandIn.Servers.Program.DefaultVersion);
            }
        }

        [Fact]
        public void SettingsKeepTheDisplayNameAndStillWorkAfterComingBack()
        {
            string config;
            using (Player p = Flows.LoggedIn("Ann"))
            {
                // The config is saved, and KeepConfig is set so that the second player below can
                // start from the same config.
                config = p.Config;
                p.KeepConfig = true;
                p.Send("click SETTINGS");
                // The first visit shows debug logging OFF. The toggle happens after leaving and
                // re-entering settings.
                p.WaitForPage("[DEBUG LOGGING: OFF]");
                p.Send("click BACK", "click SETTINGS", "click DEBUG LOGGING");
                p.WaitForPage("[DEBUG LOGGING: ON]");
                // Three backspaces clear "Ann", which is three letters, before "Zed" is typed.
                p.Send("click DISPLAY NAME", "key Backspace", "key Backspace", "key Backspace", "type Zed", "key Return");
                p.WaitForPage("[DISPLAY NAME: Zed]");
            }
            // A fresh player started with the saved config must show both changes.
            using (Player again = Flows.LoggedIn("Ann", config))
            {
                again.Send("click SETTINGS");
                Assert.Contains("[DEBUG LOGGING: ON]", again.WaitForPage("[DISPLAY NAME: Zed]"));
            }
        }

        [Fact]
        public void CreditsPlayPagesAndOptionsEntryOpen()
        {
            using Player p = Flows.LoggedIn("Ann");
            p.Send("click CREDITS");
            string credits = p.WaitForPage("page 'Location MPAuthor'");
            Assert.Contains("(Lead Developer)", credits);
            Assert.Contains("(Thank you for playing!)", credits);
            p.Send("click BACK", "click PLAY", "click HOST GAME");
            p.WaitForPage("[MAX PLAYERS: 4]");
            // One click on MAX PLAYERS moves it from 4 to 2, and one click on SESSION TYPE selects
            // private, which adds a code.
            p.Send("click MAX PLAYERS", "click SESSION TYPE");
            string setup = p.WaitForPage("[SESSION TYPE: PRIVATE]");
            Assert.Contains("[MAX PLAYERS: 2]", setup);
            // The code has six upper-case letters or digits.
            Assert.Matches(@"\[CODE: [A-Z0-9]{6}\]", setup);
            p.Send("click BACK", "click PRIVATE LOBBY");
            p.WaitForPage("[JOIN]");
            // CONNECT with no IP entered gives the invalid-address error, and OK returns to the
            // direct-connect page.
            p.Send("click BACK", "click DIRECT CONNECT", "click CONNECT");
            Assert.Contains("(Enter a valid IP address.)", p.WaitForPage("page 'Location Multiplayer Error' — Invalid Direct Connect Address"));
            p.Send("click OK");
            p.WaitForPage("page 'Location Multiplayer Direct Connect'");
        }

        [Fact]
        public void GameOptionsCarryTheMultiplayerSettingsEntry()
        {
            using Player p = Flows.LoggedIn("Ann");
            // From the multiplayer menu, BACK leads to mode select, then to the game's menu and
            // its options.
            p.Send("click BACK", "click SINGLEPLAYER", "click OPTIONS");
            p.WaitForPage("[MULTIPLAYER SETTINGS]");
            p.Send("click MULTIPLAYER SETTINGS");
            p.WaitForPage("page 'Location MainOptions Multiplayer' — MULTIPLAYER SETTINGS");
            p.Send("click BACK");
            p.WaitForPage("page 'Location MainOptions'");
        }
    }
}
