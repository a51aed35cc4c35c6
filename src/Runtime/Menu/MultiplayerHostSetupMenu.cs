using System;
using System.Collections.Generic;
using System.Net;
using MiSideMultiplayer.API;
using MiSideMultiplayer.API.Factories;
using MiSideMultiplayer.Runtime.Lobby;
using MiSideMultiplayer.Runtime.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MiSideMultiplayer.Runtime.Menu;

/// <summary>
/// The "PLAY -> HOST GAME" setup page: configures a session (max players, session
/// type, name, invite code and an optional custom Direct Connect endpoint).
///
/// START HOSTING connects to the relay (central, or the Direct Connect endpoint);
/// once the relay is ready the session is registered with the session directory
/// and the lobby page is configured as host.
/// </summary>
internal static class MultiplayerHostSetupMenu
{
    public const string PageName = "Location Multiplayer Host Setup";
    public const string PageTitle = "HOST GAME";

    /// <summary>Host-setup BACK row's y position.</summary>
    private const float BackY = -650f;

    // ------------------------------------------------------------------
    // The setup page, the lobby page it leads to, and its live option rows.
    // ------------------------------------------------------------------

    private static GameMenu _menu;
    private static GameMenu _lobbyMenu;

    // Live rows, kept so labels can refresh when a value or edit changes.
    private static MenuOption _rowMaxPlayers, _rowVisibility, _rowSessionName, _rowRandomName,
                              _rowCode, _rowCustomDirectEndpoint, _rowDirectIp, _rowDirectPort;

    // Editable setup state.
    private static int _maxPlayers = 4;
    private static SessionVisibility _visibility = SessionVisibility.Public;
    private static string _sessionName = "";
    private static string _code = "";

    /// <summary>
    /// When false, a Direct Connect host uses the local relay at 127.0.0.1.
    /// </summary>
    private static bool _useCustomDirectEndpoint;
    private static string _directIp = "127.0.0.1";
    private static string _directPortText = "24805";

    /// <summary>Worst-case central relay connect time: a base window plus one
    /// failover window per configured endpoint.</summary>
    private static readonly float CentralConnectTimeoutSeconds =
        QBRelayFailover.EndpointCount * 6f + 8f;

    /// <summary>Invite codes are at most 6 valid characters.</summary>
    private const int MaxCodeLength = 6;

    // Pending host connection, waiting for the relay to become ready.
    private static PendingHostSetup _pendingHostSetup;

    /// <summary>
    /// Snapshot of the setup taken at START HOSTING, so edits made while connecting do not change
    /// what gets registered.
    /// </summary>
    private sealed class PendingHostSetup
    {
        public string RoomId, Host, SessionName, Code;
        public int Port, MaxPlayers;
        public SessionVisibility Visibility;
        public float StartedAt;
    }

    /// <summary>
    /// Cancels the pending host connection.
    /// </summary>
    public static void AbortPendingConnection()
    {
        // Only drops the record: Tick then neither registers the session nor reports a timeout for
        // it.
        _pendingHostSetup = null;
    }

    /// <summary>Builds + registers the page under <paramref name="playMenu"/>.</summary>
    public static GameMenu Build(GameMenu playMenu, GameMenu lobbyMenu)
    {
        if (MenuManager.Instance == null) return null;

        GameMenu existing = MenuManager.Instance.Find(PageName);
        // The rows and the setup values are kept; only the cached page references are refreshed.
        if (existing != null) { _menu = existing; _lobbyMenu = lobbyMenu; return existing; }

        var menu = new MenuFactory().SetObjectName(PageName).SetTitle(PageTitle).Build();
        if (menu == null) return null;
        _menu = menu;
        _lobbyMenu = lobbyMenu;

        // Default name only when none is set yet, e.g. "Player's Game" when there is no display
        // name.
        if (string.IsNullOrEmpty(_sessionName))
        {
            string dn = MiSideMultiplayerPlugin.GetDisplayName();
            _sessionName = (string.IsNullOrEmpty(dn) ? "Player" : dn) + "'s Game";
        }

        // Each row's own navigation is removed; its click handler does the work.
        _rowMaxPlayers = BuildRow(menu, "MAX PLAYERS: " + _maxPlayers, OnMaxPlayers);
        _rowVisibility = BuildRow(menu, "SESSION TYPE: " + _visibility.DisplayName(), OnVisibility);
        _rowSessionName = BuildRow(menu, "NAME: " + _sessionName, OnSessionNameClicked);
        _rowRandomName = BuildRow(menu, "RANDOM NAME", OnRandomName);
        _rowCode = BuildRow(menu, string.Empty, OnCodeClicked);
        _rowCustomDirectEndpoint = BuildRow(menu, "CUSTOM SERVER ADDRESS: OFF", OnCustomDirectEndpoint);
        _rowDirectIp = BuildRow(menu, "SERVER IP: " + _directIp, OnDirectIpClicked);
        _rowDirectPort = BuildRow(menu, "SERVER PORT: " + _directPortText, OnDirectPortClicked);
        // If the lobby page is missing, the START HOSTING route points back here and is then
        // stripped.
        var startHostingOption = new MenuOptionFactory()
            .SetName("START HOSTING").SetParent(menu)
            .SetNextLocation(_lobbyMenu ?? menu)
            .SetOnClick(() => OnStartHosting(menu)).Build();
        // Without a lobby page, START HOSTING only runs its handler and the player stays on this
        // page.
        if (_lobbyMenu == null) Neutralize(startHostingOption);

        // BACK: lower row position. Its static route returns to the PLAY page.
        if (playMenu != null)
        {
            var backOption = new MenuOptionFactory()
                .SetName("BACK").SetParent(menu)
                .SetNextLocation(playMenu).Build();
            if (backOption != null && backOption.OptionObject != null)
            {
                var rt = backOption.OptionObject.GetComponent<RectTransform>();
                if (rt != null) { var p = rt.anchoredPosition; p.y = BackY; rt.anchoredPosition = p; }
            }
        }

        RefreshLabels();
        DiagnosticLog.Info("MultiplayerHostSetupMenu: built '" + PageName + "'.");
        return menu;
    }

    /// <summary>Creates one option row and strips its <see cref="MenuNextLocation"/>
    /// so clicking it only runs its handler.</summary>
    private static MenuOption BuildRow(GameMenu parent, string label, Action onClick)
    {
        try
        {
            var opt = new MenuOptionFactory()
                .SetName(label).SetParent(parent).SetNextLocation(parent)
                .SetOnClick(onClick).Build();
            // The factory needs a next location, so the row is routed to its own page and that
            // route is then removed.
            Neutralize(opt);
            return opt;
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning("MultiplayerHostSetupMenu: row '" + label + "' failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>Removes the option's <see cref="MenuNextLocation"/> component, if any.</summary>
    private static void Neutralize(MenuOption opt)
    {
        if (opt == null || opt.OptionObject == null) return;
        var next = opt.OptionObject.GetComponent<MenuNextLocation>();
        // Unity's Destroy is deferred to the end of the frame, so the component is still present
        // for the rest of this frame.
        if (next != null) UnityEngine.Object.Destroy(next);
    }

    // ------------------------------------------------------------------
    // Per-frame: inline edit refresh + pending-connect watchdog.
    // ------------------------------------------------------------------

    public static void Tick()
    {
        // Nothing to do before Build has run.
        if (_menu == null) return;

        if (_editingKey != null)
        {
            // Redrawn every frame while editing so the blinking caret and the typed text stay
            // current.
            RefreshLabels();   // keep the typed value + caret visible
        }

        // Pending host connection: once the relay is ready, register the session
        // and configure the lobby as host; give up after the connection window.
        if (_pendingHostSetup != null)
        {
            if (MiSideMultiplayerPlugin.IsRelayReady())
            {
                // Cleared before registering so the next Tick cannot register the same session
                // again while the callback is still outstanding.
                var pending = _pendingHostSetup;
                _pendingHostSetup = null;
                DiagnosticLog.Info("MultiplayerHostSetupMenu: relay ready at " + pending.Host + ":" + pending.Port
                    + ", registering " + pending.Visibility + " host in room '" + pending.RoomId + "'.");
                SessionDirectory.RegisterHostDetailed(pending.RoomId, pending.SessionName, pending.Visibility,
                    pending.MaxPlayers, pending.Code, (bool ok, string reason) =>
                    {
                        // On rejection the lobby is not configured; the error handler is told
                        // whether this was a Direct Connect session.
                        if (!ok)
                        {
                            DiagnosticLog.Warning("MultiplayerHostSetupMenu: registration rejected: " + reason);
                            MultiplayerConnectionErrorHandler.ShowRegistrationRejected(reason,
                                pending.Visibility == SessionVisibility.DirectConnect);
                            return;
                        }
                        MultiplayerConnectingOverlay.Hide();
                        MultiplayerLobbyMenu.ConfigureAsHost(pending.RoomId, pending.SessionName, pending.Visibility,
                            pending.MaxPlayers, pending.Code);
                    });
                return;
            }

            // unscaledTime keeps the window running even when the game's time scale is zero.
            if (Time.unscaledTime - _pendingHostSetup.StartedAt > CentralConnectTimeoutSeconds)
            {
                var stale = _pendingHostSetup;
                _pendingHostSetup = null;
                DiagnosticLog.Warning("MultiplayerHostSetupMenu: relay did not become ready before the connection window expired.");
                // Only Direct Connect reports the timeout as a relay failure; a central timeout
                // just hides the overlay.
                if (stale.Visibility == SessionVisibility.DirectConnect)
                    MultiplayerConnectionErrorHandler.HandleRelayFailure(RelayFailureKind.TimedOut, true);
                else
                    MultiplayerConnectingOverlay.Hide();
            }
        }
    }

    // ------------------------------------------------------------------
    // Inline keyboard editing (name, code, direct IP and port). ESC/Enter
    // commits; Backspace/Delete/arrows edit; printable characters are
    // inserted within each field's limits.
    // ------------------------------------------------------------------

    /// <summary>"sessionName" / "code" / "directIp" / "directPort" while an inline edit is open; else null.</summary>
    private static string _editingKey;
    private static string _editingValue;
    private static int _editingCursor;

    private static string Cursorize(string value, int cursor)
    {
        value = value ?? "";
        cursor = Mathf.Clamp(cursor, 0, value.Length);
        // The caret toggles every half second. Example: at t = 1.2 s, floor(2.4) = 2 is even, so
        // "_" is shown.
        bool visible = (Mathf.FloorToInt(Time.unscaledTime * 2f) % 2) == 0;
        return value.Insert(cursor, visible ? "_" : " ");
    }

    private static void BeginEdit(string key, string initial)
    {
        // Switching to another field commits the open one first, so its typed value is not lost.
        if (_editingKey != null && _editingKey != key) CommitEdit();
        string entered = initial ?? "";
        // An existing code longer than the limit is cut to 6 characters before editing starts.
        if (key == "code" && entered.Length > MaxCodeLength) entered = entered.Substring(0, MaxCodeLength);
        _editingKey = key;
        _editingValue = entered;
        _editingCursor = _editingValue.Length;

        // Free the mouse pointer while typing.
        Cursor.visible = true;
        Cursor.lockState = CursorLockMode.None;

        RefreshLabels();
    }

    /// <summary>
    /// Commits the open inline edit. Called on Enter/ESC and before any other
    /// setup action so a typed value is kept.
    /// </summary>
    private static void CommitEdit()
    {
        if (_editingKey == null) return;
        if (_editingKey == "sessionName")
        {
            string typed = _editingValue ?? "";
            // A blank or whitespace-only name keeps the previous one.
            if (!string.IsNullOrWhiteSpace(typed)) _sessionName = typed;
        }
        else if (_editingKey == "code")
        {
            // Codes are stored upper-case and trimmed; a blank entry keeps the previous code.
            string typed = (_editingValue ?? "").ToUpperInvariant().Trim();
            if (typed.Length > MaxCodeLength) typed = typed.Substring(0, MaxCodeLength);
            if (!string.IsNullOrWhiteSpace(typed)) _code = typed;
        }
        else if (_editingKey == "directIp")
        {
            string typed = (_editingValue ?? "").Trim();
            // An address that does not parse leaves the previous IP; the edit still closes.
            if (IPAddress.TryParse(typed, out _)) _directIp = typed;
            else DiagnosticLog.Warning("MultiplayerHostSetupMenu: invalid Direct Connect IP '" + typed + "'.");
        }
        else if (_editingKey == "directPort")
        {
            // Accepts only 1 to 65535 and stores the parsed number, so "00080" becomes "80".
            if (int.TryParse(_editingValue, out int port) && port > 0 && port < 65536)
                _directPortText = port.ToString();
            else
                DiagnosticLog.Warning("MultiplayerHostSetupMenu: invalid Direct Connect port '" + _editingValue + "'.");
        }

        _editingKey = null;
        _editingValue = null;
        _editingCursor = 0;
        RefreshLabels();
    }

    /// <summary>Typed-key capture while edit-mode is open. ESC/Enter commits; the
    /// fields use a bounded inline buffer.</summary>
    public static void DrawGui()
    {
        if (_editingKey == null) return;
        Event e = Event.current;
        // Only key presses are handled; all other events pass through untouched.
        if (e == null || e.type != EventType.KeyDown) return;

        if (e.keyCode == KeyCode.Escape || e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
        {
            CommitEdit();
            e.Use();
            return;
        }

        string s = _editingValue ?? "";
        if (e.keyCode == KeyCode.Backspace)
        {
            // Backspace deletes the character before the caret; Delete removes the one after it.
            if (_editingCursor > 0) { s = s.Remove(_editingCursor - 1, 1); _editingCursor--; }
        }
        else if (e.keyCode == KeyCode.Delete)
        {
            if (_editingCursor < s.Length) s = s.Remove(_editingCursor, 1);
        }
        else if (e.keyCode == KeyCode.LeftArrow)
        {
            _editingCursor = Mathf.Max(0, _editingCursor - 1);
        }
        else if (e.keyCode == KeyCode.RightArrow)
        {
            _editingCursor = Mathf.Min(s.Length, _editingCursor + 1);
        }
        else if (e.character != '\0' && !char.IsControl(e.character))
        {
            if (_editingKey == "sessionName")
            {
                if (s.Length < 32) { s = s.Insert(_editingCursor, e.character.ToString()); _editingCursor++; }
            }
            else if (_editingKey == "directIp" && s.Length < 64 &&
                (char.IsLetterOrDigit(e.character) || e.character == '.' || e.character == ':' || e.character == '-'))
            {
                s = s.Insert(_editingCursor, e.character.ToString()); _editingCursor++;
            }
            else if (_editingKey == "directPort" && char.IsDigit(e.character) && s.Length < 5)
            {
                s = s.Insert(_editingCursor, e.character.ToString()); _editingCursor++;
            }
            else if (_editingKey == "code" && s.Length < MaxCodeLength && SessionDirectory.IsValidCodeChar(e.character))
            {
                // Code characters are upper-cased as they are typed, so the buffer always matches
                // what CommitEdit stores.
                s = s.Insert(_editingCursor, char.ToUpperInvariant(e.character).ToString());
                _editingCursor++;
            }
        }
        else
        {
            // Other non-printable keys are left unconsumed for the rest of the UI.
            return;
        }

        _editingValue = s;
        e.Use();
    }

    // ------------------------------------------------------------------
    // Local mutations → refresh labels.
    // ------------------------------------------------------------------

    private static void RefreshLabels()
    {
        if (_rowMaxPlayers != null) _rowMaxPlayers.Text = "MAX PLAYERS: " + _maxPlayers;
        if (_rowVisibility != null) _rowVisibility.Text = "SESSION TYPE: " + _visibility.DisplayName();
        if (_rowSessionName != null)
        {
            if (_editingKey == "sessionName") _rowSessionName.Text = "> NAME: " + Cursorize(_editingValue, _editingCursor);
            else _rowSessionName.Text = "NAME: " + _sessionName;
        }

        if (_rowCode != null)
        {
            // Only PRIVATE sessions show the CODE row.
            bool central = _visibility == SessionVisibility.Private;
            if (_rowCode.OptionObject != null) _rowCode.OptionObject.SetActive(central);
            if (central)
            {
                // Generate a code once when none is set, then show it as is.
                if (string.IsNullOrEmpty(_code)) _code = SessionDirectory.GenerateCode();
                if (_editingKey == "code") _rowCode.Text = "> CODE: " + Cursorize(_editingValue, _editingCursor);
                else _rowCode.Text = "CODE: " + _code;
            }
            else
            {
                // Other session types: hidden, and any old code is discarded.
                _code = "";
                _rowCode.Text = "";
            }
        }

        // The server address rows apply only to Direct Connect; IP and port also need the custom
        // address switched on.
        bool direct = _visibility == SessionVisibility.DirectConnect;
        if (_rowCustomDirectEndpoint != null)
        {
            if (_rowCustomDirectEndpoint.OptionObject != null) _rowCustomDirectEndpoint.OptionObject.SetActive(direct);
            _rowCustomDirectEndpoint.Text = "CUSTOM SERVER ADDRESS: " + (_useCustomDirectEndpoint ? "ON" : "OFF");
        }
        if (_rowDirectIp != null)
        {
            if (_rowDirectIp.OptionObject != null) _rowDirectIp.OptionObject.SetActive(direct && _useCustomDirectEndpoint);
            _rowDirectIp.Text = _editingKey == "directIp" ? "> SERVER IP: " + Cursorize(_editingValue, _editingCursor) : "SERVER IP: " + _directIp;
        }
        if (_rowDirectPort != null)
        {
            if (_rowDirectPort.OptionObject != null) _rowDirectPort.OptionObject.SetActive(direct && _useCustomDirectEndpoint);
            _rowDirectPort.Text = _editingKey == "directPort" ? "> SERVER PORT: " + Cursorize(_editingValue, _editingCursor) : "SERVER PORT: " + _directPortText;
        }
    }

    // ------------------------------------------------------------------
    // Setup actions.
    // ------------------------------------------------------------------

    private static void OnMaxPlayers()
    {
        if (_editingKey != null) CommitEdit();
        _maxPlayers++;
        // Cycles 2, 3, 4, then back to 2.
        if (_maxPlayers > 4) _maxPlayers = 2;
        RefreshLabels();
    }

    private static void OnVisibility()
    {
        if (_editingKey != null) CommitEdit();
        // Steps through the underlying values 0, 1, 2 and wraps with % 3.
        _visibility = (SessionVisibility)(((int)_visibility + 1) % 3);
        RefreshLabels();
    }

    private static void OnSessionNameClicked()
    {
        // Clicking the field's row while it is being edited commits the edit.
        if (_editingKey == "sessionName") { CommitEdit(); return; }
        BeginEdit("sessionName", _sessionName);
    }

    private static void OnRandomName()
    {
        if (_editingKey != null) CommitEdit();
        _sessionName = GenerateRandomName();
        RefreshLabels();
    }

    private static void OnCodeClicked()
    {
        // Only reachable while PRIVATE is selected (non-PRIVATE hides the row);
        // a stale click in between is a no-op.
        if (_visibility != SessionVisibility.Private) return;
        if (_editingKey == "code") { CommitEdit(); return; }
        BeginEdit("code", _code);
    }

    private static void OnCustomDirectEndpoint()
    {
        if (_editingKey != null) CommitEdit();
        _useCustomDirectEndpoint = !_useCustomDirectEndpoint;
        RefreshLabels();
    }

    private static void OnDirectIpClicked()
    {
        if (_editingKey == "directIp") { CommitEdit(); return; }
        BeginEdit("directIp", _directIp);
    }

    private static void OnDirectPortClicked()
    {
        if (_editingKey == "directPort") { CommitEdit(); return; }
        BeginEdit("directPort", _directPortText);
    }

    // Word lists for random session names.
    private static readonly string[] Adjectives = new[] {
        "Purple", "Silent", "Cosmic", "Pale", "Neon", "Frozen", "Hollow", "Wild", "Broken",
        "Distant", "Crimson", "Lonely", "Radiant", "Ghostly", "Bitter"
    };
    private static readonly string[] Nouns = new[] {
        "Aihasto", "Signal", "Echo", "Harbor", "Vault", "Mirror", "Garden", "Circuit", "Rain",
        "Static", "Beacon", "Cabin", "Relay", "Dream", "Aperture"
    };

    private static string GenerateRandomName()
    {
        var rng = new System.Random();
        string adj = Adjectives[rng.Next(Adjectives.Length)];
        string noun = Nouns[rng.Next(Nouns.Length)];
        return adj + " " + noun;
    }

    /// <summary>START HOSTING: commits any open edit, picks the room and endpoint
    /// (central relay, or the local/custom Direct Connect endpoint), connects, and
    /// leaves the registration to <see cref="Tick"/> once the relay is ready.</summary>
    private static void OnStartHosting(GameMenu menu)
    {
        // Only one host connection can be pending; further clicks are ignored until it resolves or
        // is aborted.
        if (_pendingHostSetup != null)
        {
            DiagnosticLog.Warning("MultiplayerHostSetupMenu: host connection is already pending.");
            return;
        }

        // Commit any open inline edit first so the typed value is used.
        if (_editingKey != null) CommitEdit();

        bool directMode = _visibility == SessionVisibility.DirectConnect;
        // Direct Connect always uses the fixed room "default"; a central session gets a freshly
        // generated room ID.
        string roomId = directMode ? "default" : SessionDirectory.GenerateRoomId();
        string relayHost = MiSideMultiplayerPlugin.GetRelayHost();
        int relayPort = MiSideMultiplayerPlugin.GetRelayPort();
        if (directMode)
        {
            relayHost = _useCustomDirectEndpoint ? _directIp : "127.0.0.1";
            if (_useCustomDirectEndpoint)
            {
                if (!IPAddress.TryParse(_directIp, out _))
                {
                    DiagnosticLog.Warning("MultiplayerHostSetupMenu: invalid custom Direct Connect IP '" + _directIp + "'.");
                    MultiplayerConnectionErrorHandler.ShowInvalidDirectEndpoint("Enter the Direct Connect relay's valid IP address.");
                    return;
                }
                // Re-checked here because this is the value actually sent; an invalid endpoint
                // shows an error and does not connect.
                if (!int.TryParse(_directPortText, out relayPort) || relayPort <= 0 || relayPort > 65535)
                {
                    DiagnosticLog.Warning("MultiplayerHostSetupMenu: invalid custom Direct Connect port.");
                    MultiplayerConnectionErrorHandler.ShowInvalidDirectEndpoint("Enter a port between 1 and 65535.");
                    return;
                }
            }
        }

        DiagnosticLog.Info("MultiplayerHostSetupMenu: START HOSTING — endpoint=" + relayHost + ":"
            + relayPort + " room=" + roomId + " type=" + _visibility + " name='" + _sessionName + "' max=" + _maxPlayers
            + (_visibility == SessionVisibility.Private ? " code='" + _code + "'" : ""));

        // The overlay goes up before connecting; if the connection fails, the error handler takes
        // over from it.
        MultiplayerConnectingOverlay.Show("CONNECTING", "PLEASE WAIT");
        bool connected = directMode
            ? MiSideMultiplayerPlugin.ConnectTo(relayHost, relayPort, roomId)
            : MiSideMultiplayerPlugin.ConnectToCentral(roomId);
        // A failed connect leaves no pending record, so the next START HOSTING click is not
        // blocked.
        if (!connected)
        {
            DiagnosticLog.Warning("MultiplayerHostSetupMenu: ConnectTo failed.");
            MultiplayerConnectionErrorHandler.HandleRelayFailure(RelayFailureKind.ConnectionError, directMode);
            return;
        }

        // StartedAt uses unscaled time to match the watchdog check in Tick.
        _pendingHostSetup = new PendingHostSetup
        {
            RoomId = roomId, Host = relayHost, Port = relayPort,
            SessionName = _sessionName, Visibility = _visibility,
            MaxPlayers = _maxPlayers, Code = _code, StartedAt = Time.unscaledTime,
        };
    }

}
