/*
 * Drives test players through the game's menus the way a person would, by sending click and key
 * commands and waiting for log lines or pages. Each step builds on the one before. Start waits for
 * the mode screen, and LoggedIn opens the multiplayer home. HostPublic and JoinPublic bring a host
 * and a client into one lobby, and InLevel runs all of these for two players and starts the
 * session. Eventually polls a condition, and Code reads a lobby's private code.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;

namespace MiSideMultiplayer.Tests
{
    /// <summary>What a player does to get somewhere, the way a person clicks through the menus.</summary>
    internal static class Flows
    {
        public const string Home = "page 'Location Multiplayer Home'";
        public const string Lobby = "page 'Location Multiplayer Lobby'";

        public static Player Start(string name, string config = null, params string[] extra)
        {
            var player = new Player(name, config, extra);
            player.WaitFor("^commands:", 30);
            player.WaitForPage("SELECT MODE", 20);
            return player;
        }

        public static Player LoggedIn(string name, string config = null, params string[] extra)
        {
            Player player = Start(name, config, extra);
            player.Send("click MULTIPLAYER", "key Return");
            player.WaitForPage(Home, 20);
            return player;
        }

        public static void HostPublic(Player host)
        {
            host.Send("click PLAY", "click HOST GAME", "click START HOSTING");
            host.WaitFor("host selected scene");
            host.WaitForPage(Lobby);
        }

        public static void JoinPublic(Player client, Player host)
        {
            client.Send("click PLAY", "click PUBLIC LOBBY");
            client.WaitForPage(host.Name + "'s Game", 30);
            client.Send("click " + host.Name + "'s Game");
            client.WaitFor("joined session as non-host");
            // The join counts only once the host's lobby page lists the client as not ready, so
            // both sides have seen it.
            host.WaitForPage("[" + client.Name + "   Not Ready]");
        }

        /// <summary>Both in a session in the level chosen by its picker label, loaded and synced.</summary>
        public static (Player Host, Player Client) InLevel(string sceneLabel = null, params string[] extra)
        {
            Player host = LoggedIn("Ann", null, extra);
            Player client = LoggedIn("Bob", null, extra);
            HostPublic(host);
            JoinPublic(client, host);
            // The scene is picked before the client readies, and only when a label is given.
            if (sceneLabel != null) host.Send("click SCENE", "click " + sceneLabel);
            client.Send("click READY", "watch on");
            host.WaitForPage("[START SESSION]");
            host.Send("watch on");
            host.Send("click START SESSION");
            // Returns only after the host has released its post-load barrier and the client has
            // applied the host's snapshot.
            host.WaitFor("post-load snapshot barrier released", 60);
            client.WaitFor("applied complete host hierarchy snapshot", 60);
            host.Send("watch off");
            client.Send("watch off");
            return (host, client);
        }

        /// <summary>Polls until the condition holds (what one player did reaches the other).</summary>
        public static void Eventually(Func<bool> condition, string what, double seconds = 10)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            // The condition is tested before the deadline, so one that is already true returns at
            // once. After that it is retried every 200 ms and fails only after the deadline has
            // passed.
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) throw new Xunit.Sdk.XunitException("never: " + what);
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Gives the six capitals or digits after the label, for example AB12CD from "PRIVATE CODE:
        /// AB12CD", and an empty string if the page has no such code.
        /// </summary>
        public static string Code(string lobbyPage) => Regex.Match(lobbyPage, @"PRIVATE CODE: ([A-Z0-9]{6})").Groups[1].Value;
    }
}
