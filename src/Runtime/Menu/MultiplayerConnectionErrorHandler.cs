/*
 * Turns connection, lobby and version-check failures into a single error popup, choosing a title,
 * a player-facing message and the menu page to return to. Every public entry point funnels into
 * Show. Show lets one failure through at a time, aborts pending connection work in the multiplayer
 * menus and loading, and disconnects the relay. Outside SceneMenu the failure is stored and a
 * return to the menu scene starts; Tick presents it once that scene and MenuManager are ready. The
 * one-at-a-time flag is cleared only by the popup's callback or by a failed scene return.
 */
using System;
using MiSideMultiplayer.API;
using MiSideMultiplayer.Runtime.Loading;
using MiSideMultiplayer.Runtime.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MiSideMultiplayer.Runtime.Menu
{
    internal static class MultiplayerConnectionErrorHandler
    {
        /// <summary>
        /// Holds one failure across the scene change until Tick can present it.
        /// </summary>
        private sealed class PendingFailure
        {
            public string Title;
            public string Message;
            public string ReturnPageName;
        }

        // Client-facing problem wording for the error popup. Relay and direct-connect
        // failures all use these so players never see raw diagnostics/HTTP errors.
        private const string GeneralMessage =
            "Couldn't connect to the server. Please check your internet connection and try again.";

        // Direct Connect explains the usual causes of an unresponsive address (wrong IP or port,
        // the relay not running, or a firewall dropping the reply).
        private const string DirectMessage =
            "No server was found at that IP and port. Check the IP and port, confirm the Direct Connect relay is running, and allow both the relay server and MiSide Multiplayer through your firewall.";

        private const string TimeoutMessage = "Timed out.";
        private const string VersionMismatchMessage = "Your version of MiSide Multiplayer is outdated. Update to the supported version and try again.";
        private const string ConnectionResetMessage = "SysaRel.Network.QBServException: connection reset";
        private const string UnknownErrorMessage = "Unknown Error. Contact Multiplayer Support if this persists.";
        private const string VersionCheckMessage = "Could not log in. Check your internet connection, or for server or API outages and try again later.";

        /// <summary>
        /// Set in Show and cleared by the popup callback; while set, every further Show call is
        /// dropped.
        /// </summary>
        private static bool _showingFailure;
        /// <summary>
        /// Set only when Show runs outside SceneMenu; a single slot, consumed by Tick.
        /// </summary>
        private static PendingFailure _pendingFailure;

        public static void HandleRelayFailure(RelayFailureKind failure, bool isDirectConnection)
        {
            // Returns before any wording is chosen; Show repeats the same check.
            if (_showingFailure) return;

            // On a reset, direct connections get the direct-connect message and return to that
            // page. Relay connections get the fixed reset text under "Internal Exception" and
            // return to Home.
            if (failure == RelayFailureKind.ConnectionReset)
            {
                Show(
                    isDirectConnection ? "Direct Connect Failed" : "Internal Exception",
                    isDirectConnection ? DirectMessage : ConnectionResetMessage,
                    isDirectConnection ? "Location Multiplayer Direct Connect" : "Location Multiplayer Home");
                return;
            }

            // For every other kind, direct connections always get DirectMessage. Relay connections
            // that timed out return to Mode Select; all others get the general message and return
            // to Home.
            bool timedOut = failure == RelayFailureKind.TimedOut;
            Show(
                isDirectConnection ? "Direct Connect Failed" : "Connection Error",
                isDirectConnection ? DirectMessage : (timedOut ? TimeoutMessage : GeneralMessage),
                isDirectConnection
                    ? "Location Multiplayer Direct Connect"
                    : (timedOut ? "Location Mode Select" : "Location Multiplayer Home"));
        }

        public static void ShowPrivateLobbyNotFound()
        {
            Show(
                "Private Lobby Not Found",
                "No active private lobby uses that code. Check the code shown by the host and try again.",
                "Location Multiplayer Private Lobby");
        }

        public static void ShowInvalidDirectEndpoint(string message)
        {
            // Only a null message is replaced; an empty string is shown as given.
            Show(
                "Invalid Direct Connect Address",
                message ?? "Enter a valid IP address and port.",
                "Location Multiplayer Direct Connect");
        }

        public static void ShowRegistrationRejected(string reason, bool directConnection)
        {
            // Null or whitespace becomes "unknown"; anything else is trimmed and lower-cased, e.g.
            // " Server_Mode_Mismatch " becomes "server_mode_mismatch".
            string normalized = string.IsNullOrWhiteSpace(reason) ? "unknown" : reason.Trim().ToLowerInvariant();
            if (normalized == "server_mode_mismatch")
            {
                Show(
                    directConnection ? "Direct Connect Server Required" : "Lobby Registration Failed",
                    directConnection
                        ? "This server is not in Direct Connect mode. Start the relay with --directconnect, or use a Public/Private server."
                        : "This relay is reserved for Direct Connect lobbies.",
                    "Location Multiplayer Host Setup");
                return;
            }

            // Unrecognised reasons are echoed inside the message, e.g. "(unknown)" when none was
            // given.
            string message = normalized == "already_reserved"
                ? "That lobby code or room is already in use. Choose a different private code and try again."
                : "The relay rejected this lobby registration (" + normalized + ").";

            Show("Lobby Registration Failed", message, "Location Multiplayer Host Setup");
        }

        public static void ShowJoinRejected(string reason)
        {
            string normalized = string.IsNullOrWhiteSpace(reason) ? "unknown" : reason.Trim().ToLowerInvariant();
            // Underscores and hyphens become spaces, so "lobby-full" turns into "lobby full" and
            // matches the first branch.
            string friendly = normalized.Replace('_', ' ').Replace('-', ' ');

            if (normalized == "lobby_full" || friendly == "lobby full" || friendly == "lobby is full" || friendly == "full")
            {
                Show("Unable to Join", "Lobby is full.", "Location Multiplayer Home");
            }
            else if (normalized == "locked_ingame" || normalized == "game_in_progress" || normalized == "in_progress" || normalized == "in_game"
                || friendly == "locked ingame" || friendly == "game in progress" || friendly == "in progress" || friendly == "already playing")
            {
                Show("Unable to Join", "A game is in progress.", "Location Multiplayer Home");
            }
            else if (normalized == "server_mode_mismatch")
            {
                // The two direct-connect reasons send the player back to the Direct Connect page;
                // the other outcomes return to Home.
                Show("Wrong Server Type", "This server is not hosting Direct Connect lobbies. Check the host's IP and port.", "Location Multiplayer Direct Connect");
            }
            else if (normalized == "no_such_room")
            {
                Show("No Direct Connect Lobby", "A relay answered at that address, but no Direct Connect lobby is open there. Check with the host.", "Location Multiplayer Direct Connect");
            }
            else
            {
                // Any other reason, including "unknown", gets the generic error text.
                Show("Error", UnknownErrorMessage, "Location Multiplayer Home");
            }
        }

        public static void ShowVersionMismatch()
        {
            Show("Version Mismatch", VersionMismatchMessage, "Location Mode Select");
        }

        public static void ShowVersionMismatch(string supportedVersion)
        {
            // A blank version keeps the generic text; otherwise the trimmed version is inserted
            // into the message.
            string message = string.IsNullOrWhiteSpace(supportedVersion)
                ? VersionMismatchMessage
                : "Your version of MiSide Multiplayer is outdated. The supported version is " + supportedVersion.Trim() + ". Update and try again.";
            Show("Version Mismatch", message, "Location Mode Select");
        }

        public static void ShowVersionCheckConnectionError()
        {
            Show("Connection Error", VersionCheckMessage, "Location Mode Select");
        }

        public static void ShowConnectionTimeout()
        {
            Show("Connection Error", TimeoutMessage, "Location Mode Select");
        }

        public static void ShowHostLeft(string hostName)
        {
            // Only null or empty names fall back to "The host"; a whitespace name is used as
            // given.
            string host = string.IsNullOrEmpty(hostName) ? "The host" : hostName;
            Show("Connection Error", host + " left the session.", "Location Multiplayer Home");
        }

        internal static void Tick()
        {
            // Waits until a failure is pending, the active scene is SceneMenu and MenuManager
            // exists.
            if (_pendingFailure == null || !IsSceneMenu() || MenuManager.Instance == null) return;
            PendingFailure failure = _pendingFailure;
            // Cleared before Present, so each stored failure is shown once.
            _pendingFailure = null;
            Present(failure.Title, failure.Message, failure.ReturnPageName);
        }

        private static void Show(string title, string message, string returnPageName)
        {
            if (_showingFailure) return;
            _showingFailure = true;
            DiagnosticLog.Warning("MultiplayerConnectionErrorHandler: " + title + " — " + message);

            // Cleanup runs before the scene check, so connections stop even when the popup has to
            // wait for the menu scene.
            MultiplayerConnectingOverlay.Hide();
            MultiplayerDirectConnectMenu.AbortPendingConnection();
            MultiplayerPrivateLobbyMenu.AbortPendingConnection();
            MultiplayerPublicLobbyMenu.AbortPendingConnection();
            MultiplayerHostSetupMenu.AbortPendingConnection();
            MultiplayerLobbyMenu.AbortForConnectionFailure();
            // Each of these calls is guarded, so one that throws does not stop the rest or the
            // popup.
            try { SceneLoadingHook.CancelNativeTeardown(); } catch { }
            try { MultiplayerLoadingScene.Abort(); } catch { }
            try { MiSideMultiplayerPlugin.DisconnectRelay(); } catch { }

            if (!IsSceneMenu())
            {
                // Stored before the scene change starts. _showingFailure stays set, so failures
                // raised during the transition are dropped.
                _pendingFailure = new PendingFailure { Title = title, Message = message, ReturnPageName = returnPageName };
                DiagnosticLog.Info("MultiplayerConnectionErrorHandler: returning to SceneMenu before showing error.");
                try
                {
                    ReturnToSceneMenu();
                }
                catch (Exception ex)
                {
                    // If the return throws, both fields are reset; this failure is never shown,
                    // but a later one can be.
                    _pendingFailure = null;
                    _showingFailure = false;
                    DiagnosticLog.Warning("MultiplayerConnectionErrorHandler: SceneMenu return failed: " + ex.Message);
                }
                return;
            }

            Present(title, message, returnPageName);
        }

        private static bool IsSceneMenu()
        {
            try
            {
                // Any exception counts as not being in SceneMenu.
                Scene active = SceneManager.GetActiveScene();
                return active.name == "SceneMenu";
            }
            catch { return false; }
        }

        private static void ReturnToSceneMenu()
        {
            // Prefers the BlackScreen under the object tagged "Game" to change level; if it is
            // missing, SceneMenu loads directly.
            GameObject game = GameObject.FindWithTag("Game");
            Transform blackT = game == null ? null : game.transform.Find("Interface/BlackScreen");
            BlackScreen black = blackT == null ? null : blackT.GetComponent<BlackScreen>();
            if (black != null)
            {
                black.NextLevel("SceneMenu");
                return;
            }
            SceneManager.LoadScene("SceneMenu");
        }

        /// <summary>
        /// The popup callback clears _showingFailure, which lets the next failure be shown.
        /// </summary>
        private static void Present(string title, string message, string returnPageName)
        {
            GameMenu returnPage = null;
            try
            {
                // returnPage stays null when MenuManager is missing, the lookup throws or no page
                // has that name, and it is passed on as null.
                if (MenuManager.Instance != null)
                    returnPage = MenuManager.Instance.Find(returnPageName);
            }
            catch { }

            // OK routes back to the page that originally initiated the action, NOT the error window.
            MultiplayerErrorWindowMenu.Show(returnPage, message, ErrorWindowButtons.OK,
                _ => { _showingFailure = false; }, title);
        }
    }
}
