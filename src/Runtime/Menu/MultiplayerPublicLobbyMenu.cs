using System;
using System.Collections.Generic;
using MiSideMultiplayer.API;
using MiSideMultiplayer.API.Factories;
using MiSideMultiplayer.Runtime.Lobby;
using MiSideMultiplayer.Runtime.UI;
using UnityEngine;

namespace MiSideMultiplayer.Runtime.Menu
{
    /// <summary>
    /// Browseable list of joinable sessions currently hosted on the
    /// relay. Built lazily as a child of the multiplayer lobby hub.
    ///
    /// The page opens and closes per visit, so every list request
    /// to the relay has to fire on the closed→open edge. That's why
    /// all the network work lives in <see cref="Tick"/> behind a
    /// transition detector.
    /// </summary>
    internal static class MultiplayerPublicLobbyMenu
    {
        public const string PageName = "Location Multiplayer Public Lobby";
        public const string PageTitle = "PUBLIC LOBBIES";

        private const float RowSpacing = 55f;

        private static GameMenu _menu;
        private static GameMenu _lobbyMenu;
        private static MenuOption _refreshRow;
        private static MenuOption _backRow;

        private static readonly List<SessionRow> _sessionRows = new();
        private static int _visibleSessionRowCount;

        private static bool _directoryScanActive;
        private static PendingJoin _pendingJoin;

        /// <summary>
        /// Drop any outstanding join-in-flight promise, any
        /// "requested transport" state and any running directory scan.
        /// </summary>
        public static void AbortPendingConnection()
        {
            _pendingJoin = null;
            _transportRequested = false;
            _transportUp = false;
            _listRequestPending = false;
            SessionDirectory.CancelPendingListRequest();
            _refreshRequested = false;
            _directoryScanActive = false;
            _visitedDirectoryEndpoints.Clear();
            _directoryResults.Clear();
            _requestedDirectoryEndpointIndex = -1;
            ClearSessionRows();
        }

        // Transport-connect state machine for "we need to dial the
        // relay before we can list." Dials once, then polls until the
        // transport reports up. The timeout is a hard backstop so the
        // page doesn't stay wedged.
        private static bool _transportRequested;
        private static bool _transportUp;
        private static float _transportRequestedAt;
        private const float RetryDelaySeconds = 1.0f;

        // List-request timeout, so a stuck relay doesn't pin the page
        // on "requesting".
        private static bool _listRequestPending;
        private static float _listRequestedAt;
        private const float ListTimeoutSeconds = 5f;

        // Refresh state. Set on the closed→open edge and by REFRESH so
        // the request goes out from Tick once transport is up.
        private static bool _refreshRequested;
        private static float _nextListRetryAt;

        // Open-edge detector. Page is "active" when MenuLocation.active.
        private static bool _pageWasActive;

        /// <summary>
        /// Idempotent builder. Returns the existing page if already
        /// built.
        /// </summary>
        public static GameMenu Build(GameMenu playMenu, GameMenu lobbyMenu)
        {
            if (MenuManager.Instance == null) return null;

            // Rebuilding over an existing page rebinds the static references. Resetting
            // _pageWasActive makes the next active tick count as an open edge.
            var existing = MenuManager.Instance.Find(PageName);
            if (existing != null)
            {
                _menu = existing;
                _lobbyMenu = lobbyMenu;
                _refreshRow = _menu.Find("REFRESH");
                _backRow = _menu.Find("BACK");
                _pageWasActive = false;
                return existing;
            }

            _menu = new MenuFactory()
                .SetObjectName(PageName)
                .SetTitle(PageTitle)
                .Build();
            if (_menu == null) return null;
            _lobbyMenu = lobbyMenu;

            // REFRESH is a click action that stays on this page.
            _refreshRow = BuildRow("REFRESH", OnRefresh);

            // BACK navigates to the play menu.
            if (playMenu != null)
            {
                _backRow = new MenuOptionFactory()
                    .SetName("BACK")
                    .SetParent(_menu)
                    .SetNextLocation(playMenu)
                    .Build();
            }

            LayoutRows();
            DiagnosticLog.Info("MultiplayerPublicLobbyMenu: built '" + PageName + "'.");
            return _menu;
        }

        public static void DrawGui()
        {
            // No custom GUI overlay — the menu stack handles all rendering.
        }

        private static MenuOption BuildRow(string label, Action onClick, bool navigate = false)
        {
            try
            {
                var factory = new MenuOptionFactory()
                    .SetName(label)
                    .SetParent(_menu)
                    .SetNextLocation(navigate && _lobbyMenu != null ? _lobbyMenu : _menu);
                if (onClick != null) factory = factory.SetOnClick(onClick);
                var row = factory.Build();

                // Strip auto-added MenuNextLocation so REFRESH stays
                // on-page (the row is a click action, not a navigator).
                if (row != null && row.OptionObject != null && !navigate)
                {
                    var nl = row.OptionObject.GetComponent<MenuNextLocation>();
                    if (nl != null) UnityEngine.Object.Destroy(nl);
                }

                return row;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("MultiplayerPublicLobbyMenu: row '" + label + "' failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// "Is the player standing on this page right now?" Resolved
        /// off the MenuLocation component's `active` flag rather than
        /// the GameObject activeInHierarchy — a deep submenu being
        /// open doesn't make this page's GameObject inactive in our
        /// flat-array menu system, but the user has left the page.
        /// </summary>
        private static bool IsPageActive()
        {
            if (_menu == null || _menu.MenuObject == null) return false;

            bool objectActive = _menu.MenuObject.activeInHierarchy;
            try
            {
                // The component is looked up by type name. Any failure falls back to the
                // GameObject's hierarchy state.
                var loc = _menu.MenuObject.GetComponent("MenuLocation");
                if (loc == null) return objectActive;
                return SysaRel.Fields.ReadBool(loc, "active", objectActive);
            }
            catch
            {
                return objectActive;
            }
        }

        private static void RequestTransport()
        {
            // Transport is already up — skip the duplicate dial.
            if (_transportUp && MiSideMultiplayerPlugin.IsRelayReady())
                return;

            if (_transportRequested) return;
            _transportRequested = true;
            _transportRequestedAt = UnityEngine.Time.unscaledTime;
            DiagnosticLog.Info("MultiplayerPublicLobbyMenu: requesting transport to central relay.");
            // A failed dial leaves _transportRequested set, so no redial happens until the
            // transport timeout clears it.
            if (!MiSideMultiplayerPlugin.ConnectToCentral("default"))
            {
                DiagnosticLog.Warning("MultiplayerPublicLobbyMenu: ConnectTo failed.");
                MultiplayerConnectionErrorHandler.HandleRelayFailure(RelayFailureKind.ConnectionError, false);
            }
        }

        /// <summary>
        /// Drive the page's network lifecycle. Three responsibilities:
        /// (1) detect open/close edges and call RequestRefresh on open;
        /// (2) when a refreshRequested flag is set, push the next
        ///     listing pass once transport is up;
        /// (3) tear down stale state if transport drops or list
        ///     requests time out, so the player isn't left on a
        ///     spinning page.
        /// </summary>
        public static void Tick()
        {
            if (_menu == null) return;

            bool pageActive = IsPageActive();
            // This is recomputed every tick, so leaving the page or ending the scan hides the scan
            // overlay.
            MultiplayerConnectingOverlay.SetLobbyScanVisible(pageActive && _directoryScanActive);

            // Only the first active tick after being inactive triggers a refresh.
            if (pageActive && !_pageWasActive)
            {
                _pageWasActive = true;
                DiagnosticLog.Info("MultiplayerPublicLobbyMenu: entered public-lobby page; refreshing.");
                RequestRefresh();
            }
            else if (!pageActive)
            {
                // While the page is not active, only the pending join is polled. Transport and
                // list timeouts are not checked until the page is entered again.
                _pageWasActive = false;
                TickPendingJoin();
                return;
            }

            // Every tick we re-check whether the relay is ready and
            // whether we still need to dial.
            bool ready = MiSideMultiplayerPlugin.IsRelayReady();
            if (ready && !_transportUp)
            {
                _transportUp = true;
                _transportRequested = false;
                DiagnosticLog.Info("MultiplayerPublicLobbyMenu: transport up.");
            }
            else if (!ready && _transportUp)
            {
                _transportUp = false;
                _listRequestPending = false;
                _refreshRequested = true;
                _nextListRetryAt = UnityEngine.Time.unscaledTime;
                DiagnosticLog.Warning("MultiplayerPublicLobbyMenu: transport disconnected while listing; retrying.");
            }

            // When no transport arrives in time, the requested endpoint counts as visited and the
            // scan moves to the next endpoint, or renders whatever was collected.
            if (_transportRequested && !_transportUp
                && UnityEngine.Time.unscaledTime - _transportRequestedAt > TransportTimeoutSeconds)
            {
                DiagnosticLog.Warning("MultiplayerPublicLobbyMenu: transport never came up within " + TransportTimeoutSeconds.ToString() + "s.");
                _transportRequested = false;
                _refreshRequested = false;
                if (_requestedDirectoryEndpointIndex >= 0)
                    _visitedDirectoryEndpoints.Add(_requestedDirectoryEndpointIndex);
                _requestedDirectoryEndpointIndex = -1;
                ContinueDirectoryScan();
            }

            // On a list timeout, both the connected and the requested endpoint count as visited,
            // so the scan never retries them. It then moves to the next endpoint, or renders
            // whatever was collected.
            if (_listRequestPending
                && UnityEngine.Time.unscaledTime - _listRequestedAt > ListTimeoutSeconds)
            {
                DiagnosticLog.Warning("MultiplayerPublicLobbyMenu: list request timed out.");
                _listRequestPending = false;
                SessionDirectory.CancelPendingListRequest();

                int current = MiSideMultiplayerPlugin.GetCurrentCentralEndpointIndex();
                if (current >= 0)
                    _visitedDirectoryEndpoints.Add(current);
                if (_requestedDirectoryEndpointIndex >= 0)
                    _visitedDirectoryEndpoints.Add(_requestedDirectoryEndpointIndex);

                _requestedDirectoryEndpointIndex = -1;
                ContinueDirectoryScan();
            }

            if (_refreshRequested && UnityEngine.Time.unscaledTime >= _nextListRetryAt)
            {
                // If a dial is already outstanding, nothing happens here. Only the transport
                // timeout above clears _transportRequested.
                if (_transportUp) SendListRequest();
                else if (!_transportRequested) RequestTransport();
            }

            TickPendingJoin();
        }

        private static void TickPendingJoin()
        {
            if (_pendingJoin != null)
            {
                if (MiSideMultiplayerPlugin.IsRelayReady())
                {
                    // The join is cleared before ConfigureAsClient, so the client setup runs only
                    // once per join.
                    var pj = _pendingJoin;
                    _pendingJoin = null;
                    MultiplayerConnectingOverlay.Hide();
                    MultiplayerLobbyMenu.ConfigureAsClient(pj.RoomId, pj.Visibility);
                }
                else if (UnityEngine.Time.unscaledTime - _pendingJoin.StartedAt > TransportTimeoutSeconds)
                {
                    DiagnosticLog.Warning("MultiplayerPublicLobbyMenu: transport never came up; giving up.");
                    _pendingJoin = null;
                    MultiplayerConnectingOverlay.Hide();
                }
            }
        }

        // The directory scan tries configured endpoints in order. Each
        // failed timeout or finished poll advances to the next endpoint
        // that hasn't been visited yet.
        private static readonly float TransportTimeoutSeconds = 6f * QBRelayFailover.EndpointCount + 6f;
        private static readonly HashSet<int> _visitedDirectoryEndpoints = new();
        private static readonly List<DirectorySessionEntry> _directoryResults = new();
        /// <summary>
        /// -1 means no endpoint is currently being asked for a list.
        /// </summary>
        private static int _requestedDirectoryEndpointIndex = -1;

        /// <summary>
        /// REFRESH callback. Goes through the same path as entering
        /// the page.
        /// </summary>
        private static void OnRefresh()
        {
            RequestRefresh();
        }

        private static void RequestRefresh()
        {
            if (_menu == null) return;

            // While a list request is in flight, the visited set and partial results are kept, so
            // the running scan carries on instead of restarting.
            if (!_listRequestPending)
            {
                _visitedDirectoryEndpoints.Clear();
                _directoryResults.Clear();
                _directoryScanActive = true;
            }

            _refreshRequested = true;
            _nextListRetryAt = UnityEngine.Time.unscaledTime;

            if (_listRequestPending)
            {
                DiagnosticLog.Verbose("MultiplayerPublicLobbyMenu: refresh queued behind active list request.");
                return;
            }

            // Rebuild the dynamic rows from the server's response.
            ClearSessionRows();

            // Marking the transport up here keeps Tick from treating an already-ready relay as a
            // new up edge.
            if (MiSideMultiplayerPlugin.IsRelayReady())
            {
                _transportUp = true;
                SendListRequest();
            }
            else if (!_transportRequested)
            {
                _transportUp = false;
                RequestTransport();
            }
        }

        private static void SendListRequest()
        {
            // At most one list request is outstanding. Clearing the refresh flag here keeps Tick
            // from re-sending it every frame.
            if (!_refreshRequested || _listRequestPending)
                return;

            ClearSessionRows();
            _refreshRequested = false;
            _listRequestPending = true;
            _listRequestedAt = UnityEngine.Time.unscaledTime;

            // The index is already set when ContinueDirectoryScan chose the endpoint. Otherwise
            // the first pass is attributed to whichever endpoint is currently connected.
            if (_requestedDirectoryEndpointIndex < 0)
                _requestedDirectoryEndpointIndex = MiSideMultiplayerPlugin.GetCurrentCentralEndpointIndex();

            DiagnosticLog.Info("MultiplayerPublicLobbyMenu: requesting public-session list.");
            // The callback marks as visited the endpoint now connected, every endpoint a returned
            // session reports, and the endpoint that was requested. So one relay listing sessions
            // from other endpoints spares the scan a dial to them. With 3 endpoints and sessions
            // on 0 and 2, only endpoint 1 is still scanned.
            SessionDirectory.ListPublicSessions(sessions =>
            {
                _listRequestPending = false;
                int current = MiSideMultiplayerPlugin.GetCurrentCentralEndpointIndex();
                if (current >= 0)
                    _visitedDirectoryEndpoints.Add(current);
                if (sessions != null)
                {
                    foreach (var session in sessions)
                    {
                        if (session != null && session.relayEndpointIndex >= 0)
                            _visitedDirectoryEndpoints.Add(session.relayEndpointIndex);
                    }
                }
                if (_requestedDirectoryEndpointIndex >= 0)
                    _visitedDirectoryEndpoints.Add(_requestedDirectoryEndpointIndex);
                _requestedDirectoryEndpointIndex = -1;
                if (sessions != null)
                    _directoryResults.AddRange(sessions);
                ContinueDirectoryScan();
            });
        }

        /// <summary>
        /// The scan dials the lowest endpoint index not yet visited and returns. Tick sends the
        /// list once that transport is up. When every index is visited, the accumulated results are
        /// rendered once and the scan ends.
        /// </summary>
        private static void ContinueDirectoryScan()
        {
            // A late list callback or timeout after the scan was abandoned or aborted returns here
            // without rendering.
            if (!_directoryScanActive) return;

            int endpointCount = MiSideMultiplayerPlugin.GetCentralEndpointCount();
            for (int i = 0; i < endpointCount; i++)
            {
                if (_visitedDirectoryEndpoints.Contains(i)) continue;
                _refreshRequested = true;
                _nextListRetryAt = UnityEngine.Time.unscaledTime;
                _transportUp = false;
                // The transport is marked as requested with a fresh timestamp. RequestTransport
                // then will not redial the default relay, and the transport timeout in Tick covers
                // this endpoint.
                _transportRequested = true;
                _transportRequestedAt = UnityEngine.Time.unscaledTime;
                _requestedDirectoryEndpointIndex = i;
                DiagnosticLog.Info("MultiplayerPublicLobbyMenu: scanning " + MiSideMultiplayerPlugin.GetCentralEndpointName(i) + " for public lobbies.");
                if (!MiSideMultiplayerPlugin.ConnectToCentralAt(i, "default", true))
                {
                    _transportRequested = false;
                    _visitedDirectoryEndpoints.Add(i);
                    _requestedDirectoryEndpointIndex = -1;
                    // Each failed dial adds one index to the visited set before recursing, so the
                    // recursion depth never exceeds the endpoint count.
                    ContinueDirectoryScan();
                }
                return;
            }

            _directoryScanActive = false;
            _refreshRequested = false;
            MultiplayerConnectingOverlay.SetLobbyScanVisible(false);
            RenderSessions(_directoryResults);
        }

        private static void RenderSessions(List<DirectorySessionEntry> sessions)
        {
            // Sessions are de-duplicated by id, ignoring case, and the first occurrence wins. For
            // example, "Abc" and "ABC" yield one row. Null entries, non-public entries and blank
            // ids are dropped.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var unique = new List<DirectorySessionEntry>();
            if (sessions != null)
            {
                foreach (var session in sessions)
                {
                    if (session == null || session.visibility != SessionVisibility.Public)
                        continue;
                    if (string.IsNullOrWhiteSpace(session.sessionId))
                        continue;
                    if (!seen.Add(session.sessionId))
                        continue;
                    unique.Add(session);
                }
            }

            EnsureRowCapacity(unique.Count);
            _visibleSessionRowCount = 0;
            // The loop is bounded by both counts because EnsureRowCapacity stops early when a row
            // fails to build.
            for (int i = 0; i < unique.Count && i < _sessionRows.Count; i++)
            {
                var binding = _sessionRows[i];
                if (binding == null || binding.Option == null || binding.Option.OptionObject == null)
                    continue;

                binding.Entry = unique[i];
                binding.Option.Text = FormatSessionLabel(binding.Entry);
                binding.Option.OptionObject.SetActive(true);
                _visibleSessionRowCount++;
            }

            // Surplus rows are unbound as well as hidden, so a reused row never joins a session
            // from an earlier listing.
            for (int i = _visibleSessionRowCount; i < _sessionRows.Count; i++)
            {
                var binding = _sessionRows[i];
                if (binding == null)
                    continue;
                binding.Entry = null;
                try
                {
                    if (binding.Option != null && binding.Option.OptionObject != null)
                        binding.Option.OptionObject.SetActive(false);
                }
                catch { }
            }

            LayoutRows();

            DiagnosticLog.Info("MultiplayerPublicLobbyMenu: rendered " + _visibleSessionRowCount.ToString() + " public session(s).");
        }

        private static void ClearSessionRows()
        {
            _visibleSessionRowCount = 0;
            foreach (var binding in _sessionRows)
            {
                try
                {
                    if (binding == null) continue;
                    binding.Entry = null;
                    if (binding.Option != null && binding.Option.OptionObject != null)
                        binding.Option.OptionObject.SetActive(false);
                }
                catch { }
            }
            LayoutRows();
        }

        private static void EnsureRowCapacity(int requiredCount)
        {
            // Rows whose Unity objects are gone are pruned. Iterating backwards keeps the
            // remaining indices valid while removing.
            for (int i = _sessionRows.Count - 1; i >= 0; i--)
            {
                var binding = _sessionRows[i];
                if (binding == null || binding.Option == null || binding.Option.OptionObject == null)
                    _sessionRows.RemoveAt(i);
            }

            while (_sessionRows.Count < requiredCount)
            {
                var binding = new SessionRow();
                // The click handler reads binding.Entry at click time, so a row object can be
                // reused across refreshes with a different session. Session rows keep their next
                // location only when a lobby menu exists.
                binding.Option = BuildRow(string.Empty, () => OnJoinSession(binding.Entry), _lobbyMenu != null);
                if (binding.Option == null || binding.Option.OptionObject == null)
                    break;
                binding.Option.OptionObject.SetActive(false);
                _sessionRows.Add(binding);
            }
        }

        private static string FormatSessionLabel(DirectorySessionEntry entry)
        {
            string name = string.IsNullOrWhiteSpace(entry.sessionName) ? "Session" : entry.sessionName;
            string host = string.IsNullOrWhiteSpace(entry.hostDisplayName) ? "Player" : entry.hostDisplayName;
            // Cap the displayed players value at maxPlayers so a
            // transiently high playerCount doesn't render as [2/1].
            int max = Mathf.Max(1, entry.maxPlayers);
            int players = Mathf.Clamp(entry.playerCount, 0, max);
            return name + "  [" + players.ToString() + "/" + max.ToString() + "]  by " + host;
        }

        private static void LayoutRows()
        {
            // Session rows stack below REFRESH in 55-unit steps. BACK sits two steps below the
            // last of them. With REFRESH at -100 and 2 sessions, rows are at -155 and -210 and
            // BACK at -100 - 55 * 4 = -320.
            float baseY = -100f;
            if (_refreshRow != null && _refreshRow.OptionObject != null)
            {
                var rt = _refreshRow.OptionObject.GetComponent<RectTransform>();
                if (rt != null)
                    baseY = rt.anchoredPosition.y;
            }

            // This assumes the visible rows are the first _visibleSessionRowCount entries of
            // _sessionRows, which RenderSessions keeps.
            for (int i = 0; i < _visibleSessionRowCount; i++)
            {
                var binding = _sessionRows[i];
                if (binding == null || binding.Option == null || binding.Option.OptionObject == null)
                    continue;
                var rt = binding.Option.OptionObject.GetComponent<RectTransform>();
                if (rt != null)
                {
                    var p = rt.anchoredPosition;
                    p.y = baseY - (RowSpacing * (i + 1));
                    rt.anchoredPosition = p;
                }
            }

            if (_backRow != null && _backRow.OptionObject != null)
            {
                var rt = _backRow.OptionObject.GetComponent<RectTransform>();
                if (rt != null)
                {
                    var p = rt.anchoredPosition;
                    p.y = baseY - (RowSpacing * (_visibleSessionRowCount + 2));
                    rt.anchoredPosition = p;
                }
            }
        }

        private static void OnJoinSession(DirectorySessionEntry entry)
        {
            if (entry == null || _lobbyMenu == null) return;

            string serverName = entry.relayEndpointIndex >= 0
                ? MiSideMultiplayerPlugin.GetCentralEndpointName(entry.relayEndpointIndex)
                : "unknown server";

            DiagnosticLog.Info("PublicLobby: joining '" + entry.sessionName + "' room='" + entry.sessionId + "' on " + serverName + ".");

            // Dial the relay endpoint that hosts the chosen session.
            MultiplayerConnectingOverlay.Show("CONNECTING", "PLEASE WAIT");
            if (!MiSideMultiplayerPlugin.ConnectToCentralAt(entry.relayEndpointIndex, entry.sessionId, false))
            {
                DiagnosticLog.Warning("PublicLobby: ConnectTo failed.");
                MultiplayerConnectionErrorHandler.HandleRelayFailure(RelayFailureKind.ConnectionError, false);
                return;
            }

            // A pending join is recorded only after the dial was accepted. A failed dial goes
            // straight to the error handler.
            _pendingJoin = new PendingJoin
            {
                RoomId = entry.sessionId,
                Visibility = SessionVisibility.Public,
                StartedAt = UnityEngine.Time.unscaledTime,
            };
        }

        /// <summary>
        /// One row in the dynamic session list, bound to the session
        /// entry it currently shows.
        /// </summary>
        private sealed class SessionRow
        {
            public MenuOption Option;
            public DirectorySessionEntry Entry;
        }

        private sealed class PendingJoin
        {
            public string RoomId;
            public SessionVisibility Visibility;
            public float StartedAt;
        }
    }
}
