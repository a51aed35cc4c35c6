/*
 * Runs the multiplayer lobby page: it builds the rows once, binds one SessionController at a time,
 * and turns that controller's roster, scene, start and host-left events into row labels and
 * navigation. ConfigureAsHost or ConfigureAsClient creates a controller and passes it to
 * AttachSession. AttachSession first tears down any previous controller through
 * ReleaseSessionOnly, then hooks the events and broadcasts hello. Every event funnels into
 * Refresh, which rewrites all row labels from the controller's state. Exit, host departure and
 * connection failure all end in ReleaseSessionOnly, which aborts loading stages, unhooks handlers
 * and disposes the controller. All state is static, so only one lobby and one session exist per
 * process.
 */
using System;
using System.Collections.Generic;
using MiSideMultiplayer.API;
using MiSideMultiplayer.API.Factories;
using MiSideMultiplayer.Runtime.Lobby;
using MiSideMultiplayer.Runtime.Menu.UI;
using UnityEngine;
using UnityEngine.UI;

namespace MiSideMultiplayer.Runtime.Menu
{
    /// <summary>
    /// "Location Multiplayer Lobby" page. Shows the current roster + ready state, lets the
    /// host pick a scene and press Start, or any client press Ready. <para/>
    ///
    /// One <see cref="SessionController"/> is attached at a time (host or client). It hooks
    /// dispatcher events and exposes verbs the row clicks dispatch to. The same
    /// page works for both host and client - <see cref="_rowScene"/> and
    /// <see cref="_rowAction"/> labels update via the session's roster delegate so we never
    /// show a "press Start" label on the client or a "ready?" toggle on the host.
    /// </summary>
    internal static class MultiplayerLobbyMenu
    {
        public const string PageName = "Location Multiplayer Lobby";
        public const string PageTitle = "LOBBY";
        private const float BackY = -650f;

        /// <summary>
        /// Page returned by Build and used as the parent of every row; Refresh and
        /// NavigateToExitTarget do nothing while it is null.
        /// </summary>
        private static GameMenu _menu;
        /// <summary>
        /// Menu the exit row navigates to after a confirmed leave; it is replaced on every Build
        /// call.
        /// </summary>
        private static GameMenu _exitTarget;
        /// <summary>
        /// The single attached controller; null between ReleaseSessionOnly and the next
        /// AttachSession, and every handler checks for that.
        /// </summary>
        private static SessionController _session;
        /// <summary>
        /// Last visibility reported for the page; faders created later start in this state so they
        /// match rows built earlier.
        /// </summary>
        private static bool _lobbyMenuVisible;
        private static MenuOption _rowScene;
        private static MenuOption _rowPrivateCode;
        private static MenuOption _rowAction;
        private static MenuOption _rowExit;
        /// <summary>
        /// True after the first exit click; any scene or action click or a session release disarms
        /// it, so only two exit clicks in a row leave.
        /// </summary>
        private static bool _exitConfirmArmed;
        /// <summary>
        /// Re-entrancy guard so the direct host-left event and the dispatcher fallback cannot both
        /// tear down and show the error.
        /// </summary>
        private static bool _handlingHostLeft;
        /// <summary>
        /// Reset on every attach so each session handles its start exactly once, however many times
        /// the start event is delivered.
        /// </summary>
        private static bool _sessionStartHandled;
        /// <summary>
        /// Dispatcher currently holding the host-left fallback handler, kept so the handler can be
        /// removed from that same instance.
        /// </summary>
        private static RpcDispatcher _hostLeftDispatcher;
        private static string _roomId;
        /// <summary>
        /// Set once the host's room has been unregistered and reset by both Configure methods, so
        /// each hosted room is unregistered at most once.
        /// </summary>
        private static bool _hostDepartureNotified;

        /// <summary>Returns the currently-attached lobby session, or null if none.</summary>
        public static SessionController Session { get { return _session; } }

        /// <summary>
        /// Called when a client's connection attempt fails. Releases the attached session.
        /// </summary>
        public static void AbortForConnectionFailure()
        {
            // Releases without navigating anywhere, unlike the exit path.
            ReleaseSessionOnly();
        }

        /// <summary>
        /// Builds the page once. Safe to call repeatedly - returns the existing menu on
        /// subsequent invocations. Does NOT attach a session - that happens after build,
        /// once it is known whether this process is host or client.
        /// </summary>
        public static GameMenu Build(GameMenu exitTarget)
        {
            // Without the menu manager neither Find nor the factories can work, so the page is not
            // built and callers get null.
            if (MenuManager.Instance == null)
            {
                DiagnosticLog.Warning("MultiplayerLobbyMenu: MenuManager not initialized.");
                return null;
            }

            // Build the multiplayer error window page now. Wrapped in try/catch.
            try { MultiplayerErrorWindowMenu.Build(); }
            catch (System.Exception e)
            {
                DiagnosticLog.Warning("MultiplayerLobbyMenu: error window build failed: " + e.Message);
            }

            // Idempotence comes from looking the page up by name. On a hit only the exit target
            // and scene picker are refreshed, and the static row arrays keep the rows made by the
            // first build.
            GameMenu existing = MenuManager.Instance.Find(PageName);
            if (existing != null)
            {
                _menu = existing;
                _exitTarget = exitTarget;
                EnsureScenePickerBuilt();
                return existing;
            }

            GameMenu menu = new MenuFactory()
                .SetObjectName(PageName)
                .SetTitle(PageTitle)
                .Build();
            if (menu == null)
            {
                DiagnosticLog.Warning("MultiplayerLobbyMenu: MenuFactory.Build returned null.");
                return null;
            }

            _menu = menu;
            _exitTarget = exitTarget;

            // Four fixed player rows come first, so they sit at the top of the page; a row that
            // fails to build stays null and is skipped later.
            for (int i = 0; i < MaxPlayerRows; i++)
            {
                _playerRows[i] = BuildRow(menu, "", OnHeaderClicked);
                InitializePlayerRowFader(i, _playerRows[i]);
            }
            // Private-code row: hidden until a private session exists;
            // clicking it copies the code to the clipboard.
            _rowPrivateCode = BuildRow(menu, "", OnPrivateCodeClicked);
            // The scene and exit rows keep their MenuNextLocation: the scene row is later pointed
            // at the picker, and the exit row is driven by NavigateToExitTarget.
            _rowScene = BuildRow(menu, "SCENE: PROLOGUE", OnSceneClicked, true);
            _rowAction = BuildRow(menu, "READY UP!", OnActionClicked);
            // The exit row keeps its MenuNextLocation disabled: NavigateToExitTarget enables it,
            // points it at the exit target and clicks it.
            _rowExit = BuildRow(menu, "LEAVE LOBBY", OnExitClicked, true);
            // Disabled so a plain click on the exit row runs only OnExitClicked and the two-step
            // confirm, without navigating.
            if (_rowExit != null) _rowExit.OptionObject.GetComponent<MenuNextLocation>().enabled = false;

            // The picker is built after the rows because OnSceneClicked retargets the scene row at
            // the picker's menu object.
            EnsureScenePickerBuilt();

            DiagnosticLog.Info("MultiplayerLobbyMenu: built 'Location Multiplayer Lobby'.");
            return menu;
        }

        /// <summary>
        /// Pushes visibility to each player-row fader; rows whose fader setup failed have no status
        /// and are skipped, and fader errors are swallowed.
        /// </summary>
        public static void OnLobbyMenuVisibilityChanged(bool visible)
        {
            _lobbyMenuVisible = visible;
            for (int i = 0; i < MaxPlayerRows; i++)
            {
                PlayerRowStatus status = _playerRowStatuses[i];
                if (status == null || status.Fader == null) { continue; }
                try { status.Fader.SetVisible(visible); }
                catch { }
            }
        }

        public static void OnMenuNavigationStarted(GameObject destination)
        {
            // The page counts as visible when the navigation target is this page by exact name or
            // a name with a parenthesised suffix; any other destination, or null, reports it
            // hidden.
            OnLobbyMenuVisibilityChanged(destination != null
                && (destination.name == PageName
                    || destination.name.StartsWith("Location Multiplayer Lobby(", StringComparison.Ordinal)));
        }

        /// <summary>
        /// Attaches a canvas-group fader to a player row's text so its status fades
        /// with the lobby page's visibility.
        /// </summary>
        private static void InitializePlayerRowFader(int index, MenuOption row)
        {
            // Out-of-range indexes and rows that failed to build are ignored, leaving no status
            // entry, so SetPlayerRowText falls back to row.Text.
            if (index < 0 || index >= MaxPlayerRows || row == null) { return; }

            try
            {
                GameObject optionObject = row.OptionObject;
                if (optionObject == null) { return; }

                // Includes inactive children, so a row whose label object is currently inactive
                // still gets a fader.
                Text text = optionObject.GetComponentInChildren<Text>(true);
                if (text == null) { return; }

                CanvasGroup canvasGroup = text.GetComponent<CanvasGroup>();
                // Existing components are reused, so running this again on the same text does not
                // stack extra CanvasGroups or faders.
                if (canvasGroup == null) { canvasGroup = text.gameObject.AddComponent<CanvasGroup>(); }
                // Alpha is set directly to the current visibility, so a row built while the page
                // is hidden starts invisible instead of flashing before the fader runs.
                canvasGroup.alpha = _lobbyMenuVisible ? 1f : 0f;

                CanvasGroupFader fader = text.GetComponent<CanvasGroupFader>();
                if (fader == null) { fader = text.gameObject.AddComponent<CanvasGroupFader>(); }
                fader.FadeDuration = PlayerStatusFadeDuration;
                fader.Initialize(canvasGroup, _lobbyMenuVisible);

                // Caching the Text here lets SetPlayerRowText write to exactly the object the
                // fader controls.
                _playerRowStatuses[index] = new PlayerRowStatus
                {
                    RowText = text,
                    Fader = fader
                };
            }
            catch { }
        }

        private static void EnsureScenePickerBuilt()
        {
            // A picker failure is logged and the lobby is still usable; OnSceneClicked later finds
            // a null picker menu and refuses to open it.
            try { MultiplayerScenePickerMenu.Build(_menu); }
            catch (Exception e)
            {
                DiagnosticLog.Warning("MultiplayerLobbyMenu: scene picker build failed: " + e.Message);
            }
        }

        /// <summary>
        /// Each row is created with a next-location pointing back at its own page and then
        /// neutralised; any failure returns null, and every caller checks for null.
        /// </summary>
        private static MenuOption BuildRow(GameMenu parent, string label, Action onClick, bool keepNavigation = false)
        {
            try
            {
                MenuOption opt = new MenuOptionFactory()
                    .SetName(label)
                    .SetParent(parent)
                    .SetNextLocation(parent)
                    .SetOnClick(onClick)
                    .Build();
                // Unless keepNavigation is set, this removes that self-pointing navigation so the
                // row acts only through its click callback.
                Neutralize(opt, keepNavigation);
                return opt;
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning("MultiplayerLobbyMenu: row '" + label + "' failed: " + e.Message);
                return null;
            }
        }

        private static void Neutralize(MenuOption opt, bool keepNavigation)
        {
            if (opt == null || opt.OptionObject == null) { return; }
            // Strip the navigation component added by SetNextLocation so clicking the row
            // doesn't navigate back to this same page.
            if (!keepNavigation)
            {
                MenuNextLocation next = opt.OptionObject.GetComponent<MenuNextLocation>();
                // Object.Destroy is deferred to the end of the frame, so the component still
                // exists for the rest of this call.
                if (next != null) { UnityEngine.Object.Destroy(next); }
            }
            // Enable rich text so the ready-state color tags render.
            try
            {
                // Rich text is switched on for every row, not only player rows, because labels
                // carry color tags.
                Text text = opt.OptionObject.GetComponentInChildren<Text>();
                if (text != null) { text.supportRichText = true; }
            }
            catch { }
        }

        /// <summary>Prep the lobby page in host or client mode.</summary>
        public static void ConfigureAsHost(string roomId, string sessionName,
            SessionVisibility vis, int maxPlayers, string code)
        {
            // Without a dispatcher the method returns before touching any state, so a previously
            // attached session stays in place.
            RpcDispatcher dispatcher = MiSideMultiplayerPlugin.GetRpcDispatcher();
            if (dispatcher == null)
            {
                DiagnosticLog.Warning("MultiplayerLobbyMenu: no dispatcher.");
                return;
            }

            SessionController s = new SessionController(
                dispatcher,
                MiSideMultiplayerPlugin.GetLocalPlayerId(),
                MiSideMultiplayerPlugin.GetDisplayName(),
                "1.0.2-beta.1",
                new[] { "SceneAihasto" },
                vis, sessionName, code, maxPlayers, /*isHost*/ true);
            // The code is shown only for private sessions and is normalised first: for example "
            // ab12 " becomes "AB12". A null code becomes empty, which hides the code row.
            _privateCode = vis == SessionVisibility.Private
                ? (code ?? string.Empty).Trim().ToUpperInvariant()
                : string.Empty;
            // Default scene selection.
            try { s.SelectScene("Scene 1 - RealRoom"); } catch { }
            AttachSession(s);
            // The room id is set after AttachSession, because the release inside it leaves the id
            // alone, and the host-departure flag is cleared for the new room.
            _roomId = roomId;
            _hostDepartureNotified = false;
            // A second refresh after the room fields are set; AttachSession has already refreshed
            // once.
            Refresh();
        }

        public static void ConfigureAsClient(string roomId, SessionVisibility vis)
        {
            // Cleared before the dispatcher check, so a client never shows or copies a code left
            // over from hosting, even if setup stops early.
            _privateCode = string.Empty;
            RpcDispatcher dispatcher = MiSideMultiplayerPlugin.GetRpcDispatcher();
            if (dispatcher == null)
            {
                DiagnosticLog.Warning("MultiplayerLobbyMenu: no dispatcher.");
                return;
            }
            SessionController s = new SessionController(
                dispatcher,
                MiSideMultiplayerPlugin.GetLocalPlayerId(),
                MiSideMultiplayerPlugin.GetDisplayName(),
                "1.0.2-beta.1",
                new[] { "SceneAihasto" },
                vis, "Remote Session", "", 4, /*isHost*/ false);
            AttachSession(s);
            _roomId = roomId;
            _hostDepartureNotified = false;
            // The join goes out only after the session is attached and its handlers are hooked.
            SessionDirectory.SendJoin(roomId);
        }

        /// <summary>
        /// Unregisters the local host's room before the connection is closed.
        /// Public and Private sessions share this path.
        /// </summary>
        public static void NotifyLocalHostLeaving()
        {
            // Runs only for an attached local host with a known room, and only once per room;
            // clients and repeat calls return at once.
            if (_hostDepartureNotified || _session == null || !_session.IsLocalHost || string.IsNullOrEmpty(_roomId))
            {
                return;
            }

            // Clear any locally queued loading/map transition.
            Loading.LoadingStageManager.AbortForSessionExit();
            // The flag is set before the send, so a failed unregister is logged and not retried.
            _hostDepartureNotified = true;
            DiagnosticLog.Info("MultiplayerLobbyMenu: host departure announced for room '" + _roomId + "' before menu transition.");
            try { SessionDirectory.UnregisterHost(_roomId); }
            catch (Exception e) { DiagnosticLog.Warning("MultiplayerLobbyMenu: host unregister send failed: " + e.Message); }
        }

        /// <summary>Hook the session controller into the page; call after the controller exists.</summary>
        public static void AttachSession(SessionController session)
        {
            // Releasing first keeps the one-session rule: the old controller's handlers are
            // removed and it is disposed before the new one is stored.
            ReleaseSessionOnly();
            _sessionStartHandled = false;
            _session = session;
            if (_session != null)
            {
                // The fallback is hooked before the session's own events. It catches the host-left
                // message from the dispatcher directly, in case the controller's OnHostLeft event
                // does not reach the page.
                SubscribeHostLeftFallback();
                _session.OnRosterChanged += OnRosterChanged;
                _session.OnSessionStarting += OnSessionStarting;
                _session.OnSceneSelected += OnSceneSelectedChanged;
                _session.OnHostLeft += OnHostLeft;
                // Hello is broadcast only after all handlers are attached, so replies that change
                // the roster already reach OnRosterChanged.
                _session.BroadcastHello();
                Refresh();
            }
        }

        /// <summary>
        /// Shared teardown for exit, host-left, connection failure and re-attach. It does not clear
        /// the room id or departure flag; the Configure methods reset those.
        /// </summary>
        private static void ReleaseSessionOnly()
        {
            // Abort any in-flight loading stages BEFORE disposing the session.
            try { Loading.LoadingStageManager.AbortForSessionExit(); }
            catch (Exception e)
            {
                DiagnosticLog.Warning("MultiplayerLobbyMenu: multiplayer load cleanup threw:\n" + e.ToString());
            }
            UnsubscribeHostLeftFallback();
            if (_session != null)
            {
                try
                {
                    // Handlers are removed before Dispose, so events raised while the controller
                    // shuts down do not reach this page.
                    _session.OnRosterChanged -= OnRosterChanged;
                    _session.OnSessionStarting -= OnSessionStarting;
                    _session.OnSceneSelected -= OnSceneSelectedChanged;
                    _session.OnHostLeft -= OnHostLeft;
                    _session.Dispose();
                }
                catch (Exception e)
                {
                    DiagnosticLog.Warning("MultiplayerLobbyMenu: session dispose threw:\n" + e.ToString());
                }
                // Cleared even when Dispose throws, so a failed dispose can never leave a
                // half-released controller attached.
                _session = null;
            }
            _exitConfirmArmed = false;
        }

        /// <summary>
        /// Forwards the per-frame tick; with no session attached it does nothing.
        /// </summary>
        public static void Tick()
        {
            if (_session != null) { _session.Tick(); }
        }

        private static void OnRosterChanged() { Refresh(); }

        private static void OnSceneSelectedChanged(string sceneName) { Refresh(); }

        /// <summary>
        /// Rebuilds every label from the session's state; with no session the player rows become
        /// empty. The whole body is guarded so a bad roster entry cannot break the caller's event.
        /// </summary>
        private static void Refresh()
        {
            if (_menu == null) { return; }
            try
            {
                // Build a sorted roster list: host first, then by playerId for stability.
                List<SessionPlayer> roster = new List<SessionPlayer>();
                if (_session != null)
                {
                    foreach (var kv in _session.Players)
                    {
                        if (kv.Value != null) { roster.Add(kv.Value); }
                    }
                }
                // Host first, then ordinal by playerId, so order does not depend on dictionary
                // order. For example, host "z" with clients "b" and "a" gives z, a, b; null ids
                // sort as empty.
                roster.Sort(delegate (SessionPlayer a, SessionPlayer b)
                {
                    if (a.isHost != b.isHost) { return a.isHost ? -1 : 1; }
                    return string.CompareOrdinal(a.playerId ?? "", b.playerId ?? "");
                });

                for (int i = 0; i < MaxPlayerRows; i++)
                {
                    MenuOption row = _playerRows[i];
                    if (row == null) { continue; }
                    string label = string.Empty;
                    // Rows past the roster size get an empty label, and players after the fourth
                    // are not shown.
                    if (i < roster.Count)
                    {
                        SessionPlayer p = roster[i];
                        // Name + ready status only.
                        string name = p.displayName ?? string.Empty;
                        // Players without a display name leave their row blank. Otherwise the
                        // label looks like: P1, three spaces, then Ready in green or Not Ready in
                        // red inside a color tag.
                        if (!string.IsNullOrEmpty(name))
                        {
                            string stateHex = p.isReady ? GreenHex : RedHex;
                            string stateText = p.isReady ? "Ready" : "Not Ready";
                            label = name + "   <color=" + stateHex + ">" + stateText + "</color>";
                        }
                    }
                    SetPlayerRowText(i, row, label);
                }

                // Private code display. Visible only on a
                // Private session; click copies it.
                if (_rowPrivateCode != null)
                {
                    // The same four conditions guard OnPrivateCodeClicked, so the code row is
                    // clickable only when it is shown.
                    bool showCode = _session != null
                        && _session.IsLocalHost
                        && _session.Visibility == SessionVisibility.Private
                        && !string.IsNullOrWhiteSpace(_privateCode);
                    if (_rowPrivateCode.OptionObject != null)
                    {
                        _rowPrivateCode.OptionObject.SetActive(showCode);
                    }
                    if (showCode)
                    {
                        _rowPrivateCode.Text = "PRIVATE CODE: " + _privateCode + "  (CLICK TO COPY)";
                    }
                }

                // Scene row label.
                if (_rowScene != null)
                {
                    string sceneKey = null;
                    if (_session != null) { sceneKey = _session.SelectedScene; }
                    // An empty selection falls back to the same default key the host selects, so
                    // the row never shows a blank scene.
                    string display = MultiplayerScenePickerMenu.GetDisplayName(
                        string.IsNullOrEmpty(sceneKey) ? "Scene 1 - RealRoom" : sceneKey);
                    try { _rowScene.Text = "SCENE: " + display; }
                    catch { }
                }

                // Action row label depends on host vs. client.
                if (_rowAction != null && _session != null)
                {
                    if (_session.IsLocalHost)
                    {
                        // The host's label only reflects AllReady; OnActionClicked checks AllReady
                        // again before starting.
                        string label = _session.AllReady
                            ? "START SESSION"
                            : "WAITING FOR PLAYERS...";
                        try { _rowAction.Text = label; } catch { }
                    }
                    else
                    {
                        bool localReady = false;
                        SessionPlayer me;
                        // A client whose own entry is not in the roster yet is treated as not
                        // ready and shown READY UP!.
                        if (_session.Players.TryGetValue(_session.LocalPlayerId, out me) && me != null)
                        {
                            localReady = me.isReady;
                        }
                        string label = localReady ? "UNREADY" : "READY UP!";
                        try { _rowAction.Text = label; } catch { }
                    }
                }

                if (_rowExit != null)
                {
                    // Redraws the exit label from the armed flag, so a release or another click
                    // that disarms the confirm also resets the label.
                    try { _rowExit.Text = _exitConfirmArmed ? "PRESS AGAIN TO EXIT" : "EXIT"; }
                    catch { }
                }
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning("MultiplayerLobbyMenu: Refresh threw:\n" + e.ToString());
            }
        }

        private static void SetPlayerRowText(int index, MenuOption row, string label)
        {
            // Writes go to the cached Text when fader setup succeeded; otherwise they go through
            // row.Text, as long as the row object exists.
            if (index < 0 || index >= MaxPlayerRows || row == null) { return; }
            try
            {
                PlayerRowStatus status = _playerRowStatuses[index];
                if (status != null && status.RowText != null)
                {
                    status.RowText.text = label ?? string.Empty;
                }
                else if (row.OptionObject != null)
                {
                    row.Text = label ?? string.Empty;
                }
            }
            catch { }
        }

        // ---- private-lobby code copy ("click to copy").
        private static string _privateCode = string.Empty;
        /// <summary>
        /// Sized by the MaxPlayerRows constant; constants are fixed values at compile time, so the
        /// size is known before any static method runs.
        /// </summary>
        private static readonly MenuOption[] _playerRows = new MenuOption[MaxPlayerRows];
        /// <summary>
        /// Parallel to _playerRows by index; an entry stays null when fader setup failed for that
        /// row.
        /// </summary>
        private static readonly PlayerRowStatus[] _playerRowStatuses = new PlayerRowStatus[MaxPlayerRows];

        private sealed class PlayerRowStatus
        {
            public Text RowText;
            public CanvasGroupFader Fader;
        }
        /// <summary>
        /// Fade length in seconds for player status text.
        /// </summary>
        private const float PlayerStatusFadeDuration = 0.32f;
        /// <summary>
        /// Number of player rows and the most players shown; it bounds both arrays and every row
        /// loop.
        /// </summary>
        private const int MaxPlayerRows = 4;
        private const string GreenHex = "#00FF66";
        private const string RedHex = "#FF3355";

        /// <summary>
        /// Player rows do nothing when clicked; they only display status.
        /// </summary>
        private static void OnHeaderClicked() { /* no-op header */ }

        private static void OnPrivateCodeClicked()
        {
            if (_session == null || !_session.IsLocalHost
                || _session.Visibility != SessionVisibility.Private
                || string.IsNullOrWhiteSpace(_privateCode))
            {
                return;
            }
            try
            {
                // Writes the normalised code, not the raw input, to the system clipboard.
                GUIUtility.systemCopyBuffer = _privateCode;
                DiagnosticLog.Info("MultiplayerLobbyMenu: private lobby code copied to clipboard.");
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning("MultiplayerLobbyMenu: couldn't copy private lobby code: " + e.Message);
            }
        }

        private static void OnSceneClicked()
        {
            // Any scene-row click cancels a pending exit confirmation, even when the click is then
            // ignored.
            _exitConfirmArmed = false;
            if (_session == null)
            {
                DiagnosticLog.Warning("MultiplayerLobbyMenu: scene row clicked with no session.");
                return;
            }
            // Only the host may choose a scene; clients see the label change through
            // OnSceneSelected.
            if (!_session.IsLocalHost)
            {
                DiagnosticLog.Info("MultiplayerLobbyMenu: scene row clicked by non-host; ignored.");
                return;
            }
            GameMenu pickerMenu = MultiplayerScenePickerMenu.Menu;
            if (pickerMenu == null)
            {
                DiagnosticLog.Warning("MultiplayerLobbyMenu: scene picker not built.");
                return;
            }
            // Point _rowScene's next-location at the picker.
            DiagnosticLog.Info("MultiplayerLobbyMenu: host opening scene picker.");
            try
            {
                if (_rowScene != null && _rowScene.OptionObject != null)
                {
                    MenuNextLocation nextLoc = _rowScene.OptionObject.GetComponent<MenuNextLocation>();
                    // Retargets the scene row's kept navigation component at the picker's menu
                    // object; without that component the row cannot reach the picker.
                    if (nextLoc != null) { nextLoc.nextLocation = pickerMenu.MenuObject; }
                    else { DiagnosticLog.Warning("MultiplayerLobbyMenu: scene row lost MenuNextLocation."); }
                }
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning("MultiplayerLobbyMenu: scene picker navigation failed: " + e.Message);
            }
        }

        private static void OnActionClicked()
        {
            if (_session == null)
            {
                DiagnosticLog.Warning("MultiplayerLobbyMenu: OnActionClicked with no session.");
                return;
            }
            // Only disarmed once a session exists, unlike the scene row, which disarms first.
            _exitConfirmArmed = false;
            try
            {
                if (_session.IsLocalHost)
                {
                    DiagnosticLog.Info("MultiplayerLobbyMenu: START SESSION clicked. AllReady=" + _session.AllReady + ".");
                    // A host click while players are still unready is logged and does nothing
                    // else.
                    if (_session.AllReady)
                    {
                        _session.StartSession();
                    }
                }
                else
                {
                    // Clients toggle their own ready state; the label follows through the roster
                    // event and Refresh.
                    _session.ToggleReady();
                }
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning("MultiplayerLobbyMenu: OnActionClicked threw:\n" + e.ToString());
            }
        }

        private static void OnExitClicked()
        {
            // Without a session the exit row does nothing, so the confirm never arms.
            if (_session == null) { return; }
            // First click arms and relabels; only a second click with no scene or action click in
            // between carries on.
            if (!_exitConfirmArmed)
            {
                _exitConfirmArmed = true;
                if (_rowExit != null) { _rowExit.Text = "PRESS AGAIN TO EXIT"; }
                return;
            }
            DiagnosticLog.Info("MultiplayerLobbyMenu: exit confirmed.");
            _exitConfirmArmed = false;
            // Unregister the room first if this process is the host.
            NotifyLocalHostLeaving();
            // Then tear down the session and the relay connection.
            ReleaseSessionOnly();
            // Relay disconnect errors are swallowed so navigation still happens.
            try { MiSideMultiplayerPlugin.DisconnectRelay(); }
            catch { }
            NavigateToExitTarget();
        }

        private static void NavigateToExitTarget()
        {
            // Navigation needs both the built page and an exit target from Build; otherwise the
            // player stays on the lobby page.
            if (_exitTarget == null || _menu == null) { return; }
            try
            {
                MenuOption exitRow = _rowExit;
                if (exitRow != null && exitRow.OptionObject != null)
                {
                    MenuNextLocation next = exitRow.OptionObject.GetComponent<MenuNextLocation>();
                    if (next != null)
                    {
                        // The component is enabled only for this one programmatic click and
                        // disabled again, keeping ordinary exit-row clicks non-navigating.
                        next.nextLocation = _exitTarget.MenuObject;
                        next.enabled = true;
                        next.Click();
                        next.enabled = false;
                    }
                }
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning("MultiplayerLobbyMenu: exit navigation failed: " + e.Message);
            }
        }

        private static void SubscribeHostLeftFallback()
        {
            RpcDispatcher dispatcher = MiSideMultiplayerPlugin.GetRpcDispatcher();
            // Does nothing if the same dispatcher is already hooked, so the handler is never added
            // twice to one dispatcher.
            if (dispatcher == null || _hostLeftDispatcher == dispatcher) { return; }
            // Detaches from any earlier dispatcher first, so at most one dispatcher carries the
            // handler.
            UnsubscribeHostLeftFallback();
            dispatcher.CustomMessageReceived += OnDispatcherCustomMessage;
            _hostLeftDispatcher = dispatcher;
        }

        private static void UnsubscribeHostLeftFallback()
        {
            if (_hostLeftDispatcher == null) { return; }
            _hostLeftDispatcher.CustomMessageReceived -= OnDispatcherCustomMessage;
            _hostLeftDispatcher = null;
        }

        private static void OnDispatcherCustomMessage(string eventName, string json)
        {
            // Reacts only to the host-left event, only on clients with a live session, and not
            // while a host-left is already being handled.
            if (eventName != "miside.session.host.left" || _handlingHostLeft
                || _session == null || _session.IsLocalHost)
            {
                return;
            }

            DiagnosticLog.Warning("MultiplayerLobbyMenu: fallback received host-left; forcing lobby exit.");
            // The message carries no host name, so an empty name goes to the error display.
            OnHostLeft(string.Empty);
        }

        private static void OnHostLeft(string hostName)
        {
            // Returning when no session is attached makes a second delivery after the release do
            // nothing.
            if (_handlingHostLeft || _session == null) { return; }
            _handlingHostLeft = true;
            DiagnosticLog.Info("MultiplayerLobbyMenu: host left the session. Showing error.");
            // The session is released before the error is shown, so the error window never sits
            // over a live session.
            ReleaseSessionOnly();
            MultiplayerConnectionErrorHandler.ShowHostLeft(hostName);
            _handlingHostLeft = false;
        }

        /// <summary>
        /// Handles the session start once per attached session: opens the loading scene
        /// and begins the loading stages.
        /// </summary>
        private static void OnSessionStarting(string sceneName, int expectedPlayers)
        {
            // Ignore duplicate delivery.
            if (_sessionStartHandled) { DiagnosticLog.Verbose("MultiplayerLobbyMenu: ignoring redundant SessionStart delivery for scene '" + sceneName + "' (already started)."); return; }
            _sessionStartHandled = true;

            DiagnosticLog.Info("MultiplayerLobbyMenu: session starting → scene '" + sceneName + "'.");
            // The expected count is clamped to at least one, so a reported 0 or a negative value
            // becomes 1 before the stage manager gets it.
            int total = Mathf.Max(1, expectedPlayers);
            bool isHost = false;
            // Read before loading starts; if the lookup throws, the process is treated as a
            // client.
            try { isHost = _session != null && _session.IsLocalHost; } catch { }

            // Enter the loading scene before any stage timing starts.
            try { MultiplayerLoadingScene.Begin(sceneName); }
            catch (Exception e)
            {
                DiagnosticLog.Warning("MultiplayerLobbyMenu: MultiplayerLoadingScene.Begin threw:\n" + e.ToString());
            }

            try { Loading.LoadingStageManager.Begin(isHost, total); }
            catch (Exception e)
            {
                DiagnosticLog.Warning("MultiplayerLobbyMenu: LoadingStageManager.Begin threw:\n" + e.ToString());
            }
        }
    }
}
