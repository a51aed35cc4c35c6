/*
 * Starts game clients with the example plugin and drives them through scripted menu clicks and
 * scene loads. The tests check the plugin's pages, its spawn patch before and after STOP PATCHES,
 * and its session player log. Only Ann's client loads the plugin.
 */
using System;
using System.IO;
using Xunit;

namespace MiSideMultiplayer.Tests
{
    /// <summary>Another plug-in (the README's example, SysaRelExample) through the SysaRel API.</summary>
    [Collection("relay")]
    public sealed class SysaRelTests
    {
        /// <summary>
        /// These extra launch arguments load the example plugin DLL from the test output directory.
        /// </summary>
        private static readonly string[] WithExample = { "--plugin", Path.Combine(AppContext.BaseDirectory, "SysaRelExample.dll") };

        public SysaRelTests(Servers servers)
        {
        }

        [Fact]
        public void ExamplePluginBuildsItsPagesAndPatchesTheGameUntilRemoved()
        {
            using Player ann = Flows.Start("Ann", null, WithExample);
            ann.Send("click SINGLEPLAYER", "click OPTIONS", "click MULTIPLAYER SETTINGS", "click EXAMPLE");
            ann.WaitForPage("[STOP PATCHES]");
            ann.Send("click ABOUT");
            ann.WaitForPage("ABOUT EXAMPLE");

            ann.Send("scene Scene 2 - InGame");
            ann.WaitFor("sceneLoaded 'Scene 2 - InGame'");
            // The scene's spawn of (0, 0.10, 0) plus Vector3.up gives 1.10, both in the
            // notification and in the field itself.
            Assert.Contains("text: Example: spawn raised to (0.00, 1.10, 0.00)", ann.Print("screen"));
            Assert.Contains("(0.00, 1.10, 0.00)", ann.Print("get World World.positionSpawn"));

            // Goes back to the menu to press STOP PATCHES before loading the game scene again.
            ann.Send("scene SceneMenu", "click SINGLEPLAYER", "click OPTIONS", "click MULTIPLAYER SETTINGS", "click EXAMPLE", "click STOP PATCHES");
            ann.WaitForPage("[STOP PATCHES]");
            ann.Send("scene Scene 2 - InGame");
            ann.WaitFor("sceneLoaded 'Scene 2 - InGame'");
            // With the patches removed, the newly started World keeps its unraised spawn height of
            // 0.10.
            Assert.Contains("(0.00, 0.10, 0.00)", ann.Print("get World World.positionSpawn"));
        }

        [Fact]
        public void ExamplePluginReadsTheSessionPlayersInALobby()
        {
            using Player ann = Flows.LoggedIn("Ann", null, WithExample);
            using Player bob = Flows.LoggedIn("Bob");
            Flows.HostPublic(ann);
            Flows.JoinPublic(bob, ann);
            ann.Send("click SCENE", "click PROLOGUE");
            // Either order of the names is accepted, because the plugin joins Players.Values in
            // whatever order they enumerate.
            ann.WaitFor("Example: players (Ann, Bob|Bob, Ann)");
        }
    }
}
