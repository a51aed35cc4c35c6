/*
 * Provides a private-lobby page where the player types a join code and joins the matching room
 * through a staged relay handshake. Clicking the code row toggles an inline editor: DrawGui feeds
 * key presses into the edit buffer, Tick redraws the label while editing, and CommitEdit stores
 * the trimmed, upper-cased code. JOIN connects to the default central relay and stores a
 * PendingJoin that Tick advances. When the relay is ready, Tick has SessionDirectory resolve the
 * code, tries other relay endpoints if the code is not a private lobby there, then reconnects to
 * the room's endpoint and hands off to MultiplayerLobbyMenu as a client. All state is static, and
 * a join only progresses while Tick keeps being called.
 */
using System.Collections.Generic;
using MiSideMultiplayer.API;
using MiSideMultiplayer.API.Factories;
using MiSideMultiplayer.Runtime.Lobby;
using MiSideMultiplayer.Runtime.UI;
using UnityEngine;

namespace MiSideMultiplayer.Runtime.Menu;

internal static class MultiplayerPrivateLobbyMenu
{
    public const string PageName  = "Location Multiplayer Private Lobby";
    public const string PageTitle = "PRIVATE LOBBY";

    private const float BackY = -650f;
    /// <summary>
    /// Each stage gets 6 seconds per relay endpoint plus 8; with an EndpointCount of 3, for
    /// example, that is 6 * 3 + 8 = 26 seconds.
    /// </summary>
    private static readonly float CentralStageTimeoutSeconds = 6f * QBRelayFailover.EndpointCount + 8f;

    private static GameMenu?   _menu;
    private static GameMenu?   _lobbyMenu;

    /// <summary>
    /// The committed code; empty means none has been entered, and the row then shows "--".
    /// </summary>
    private static string _code = "";

    private static MenuOption? _rowCode;

    /// <summary>
    /// A non-null key means an edit is in progress; only "code" is used here, with the buffer and a
    /// cursor kept between 0 and the buffer length.
    /// </summary>
    private static string? _editingKey;
    private static string? _editingValue;
    private static int _editingCursor;

    /// <summary>
    /// Holds one join attempt across frames; TriedEndpointIndices records relays already asked, so
    /// the endpoint search ends once every index is in it.
    /// </summary>
    private sealed class PendingJoin
    {
        public string Code = "";
        public string? RoomId;
        public PendingJoinStage Stage;
        public float StageStartedAt;
        public HashSet<int> TriedEndpointIndices = new HashSet<int>();
    }

    private enum PendingJoinStage
    {
        ConnectingToDirectory,
        ResolvingCode,
        ConnectingToRoom
    }

    /// <summary>
    /// At most one join is pending, and callbacks compare against this reference to drop results
    /// from a replaced or aborted attempt.
    /// </summary>
    private static PendingJoin? _pendingJoin;

    /// <summary>
    /// Clearing the reference stops Tick from advancing the attempt and makes a late code reply
    /// fail the reference check in OnCodeResolved.
    /// </summary>
    public static void AbortPendingConnection()
    {
        _pendingJoin = null;
    }

    public static GameMenu? Build(GameMenu? playMenu, GameMenu? lobbyMenu)
    {
        if (MenuManager.Instance == null) return null;

        var existing = MenuManager.Instance.Find(PageName);
        if (existing != null)
        {
            // On reuse, only the static page and lobby target are re-pointed; the code row from
            // the first build stays in _rowCode.
            _menu      = existing;
            _lobbyMenu = lobbyMenu;
            return existing;
        }

        var menu = new MenuFactory()
            .SetObjectName(PageName)
            .SetTitle(PageTitle)
            .Build();
        if (menu == null) return null;

        _menu      = menu;
        _lobbyMenu = lobbyMenu;

        _rowCode = BuildRow(menu, "CODE: --", OnCodeClicked);

        var join = new MenuOptionFactory()
            .SetName("JOIN")
            .SetParent(menu)
            .SetNextLocation(_lobbyMenu ?? menu)
            .SetOnClick(OnJoin)
            .Build();
        // Without a lobby target, JOIN loses its navigation component, and OnJoin then only logs
        // and returns.
        if (_lobbyMenu == null && join != null && join.OptionObject != null) Neutralize(join);

        if (playMenu != null)
        {
            var back = new MenuOptionFactory()
                .SetName("BACK")
                .SetParent(menu)
                .SetNextLocation(playMenu)
                .Build();
            if (back != null && back.OptionObject != null)
            {
                var rt = back.OptionObject.GetComponent<RectTransform>();
                if (rt != null)
                {
                    var p = rt.anchoredPosition; p.y = BackY; rt.anchoredPosition = p;
                }
            }
        }

        RefreshLabels();
        DiagnosticLog.Info("MultiplayerPrivateLobbyMenu: built '" + PageName + "'.");
        return menu;
    }

    private static MenuOption? BuildRow(GameMenu parent, string label, System.Action onClick)
    {
        try
        {
            var row = new MenuOptionFactory()
                .SetName(label)
                .SetParent(parent)
                .SetNextLocation(parent)
                .SetOnClick(onClick)
                .Build();
            // Stripping the MenuNextLocation component leaves the onClick callback as the row's
            // action.
            Neutralize(row);
            return row;
        }
        catch (System.Exception ex)
        {
            DiagnosticLog.Warning("MultiplayerPrivateLobbyMenu: row '" + label + "' failed: " + ex.Message);
            return null;
        }
    }

    private static void Neutralize(MenuOption? opt)
    {
        if (opt == null || opt.OptionObject == null) return;
        var nav = opt.OptionObject.GetComponent<MenuNextLocation>();
        if (nav != null) Object.Destroy(nav);
    }

    public static void Tick()
    {
        if (_menu == null) return;

        // Redrawn each tick while editing so the blinking cursor from Cursorize keeps changing.
        if (_editingKey != null) RefreshLabels();

        var pending = _pendingJoin;
        if (pending == null) return;
        float elapsed = Time.unscaledTime - pending.StageStartedAt;

        if (pending.Stage == PendingJoinStage.ConnectingToDirectory && MiSideMultiplayerPlugin.IsRelayReady())
        {
            int readyEndpoint = MiSideMultiplayerPlugin.GetCurrentCentralEndpointIndex();
            // HashSet.Add returns false for an endpoint already tried, so the attempt moves to an
            // untried relay with a fresh stage timer, or reports not found when none is left; a
            // negative index skips this check.
            if (readyEndpoint >= 0 && !pending.TriedEndpointIndices.Add(readyEndpoint))
            {
                int next = FindUntestedEndpoint(pending);
                if (next >= 0)
                {
                    pending.StageStartedAt = Time.unscaledTime;
                    MiSideMultiplayerPlugin.ConnectToCentralAt(next, "default", false);
                    return;
                }
                FinishPrivateCodeNotFound(pending);
                return;
            }
            pending.Stage = PendingJoinStage.ResolvingCode;
            pending.StageStartedAt = Time.unscaledTime;
            DiagnosticLog.Info("MultiplayerPrivateLobbyMenu: directory relay " + readyEndpoint + " ready; resolving code.");

            // The lambda captures this pending object, so OnCodeResolved can tell whether its
            // reply still belongs to the current attempt.
            SessionDirectory.JoinByCode(pending.Code, response =>
            {
                OnCodeResolved(pending, response);
            });
        }
        else if (pending.Stage == PendingJoinStage.ConnectingToRoom && MiSideMultiplayerPlugin.IsRelayReady())
        {
            // Cleared before handing off, so later ticks do nothing more for this join.
            _pendingJoin = null;
            MultiplayerConnectingOverlay.Hide();
            DiagnosticLog.Info("MultiplayerPrivateLobbyMenu: private-room relay ready; joining room '" + pending.RoomId + "'.");
            MultiplayerLobbyMenu.ConfigureAsClient(pending.RoomId!, SessionVisibility.Private);
        }
        else if (elapsed > CentralStageTimeoutSeconds)
        {
            // Stage changes reset StageStartedAt, so the timeout applies per stage; only a
            // ResolvingCode timeout is reported as a relay failure, while the other stages just
            // hide the overlay.
            DiagnosticLog.Warning("MultiplayerPrivateLobbyMenu: " + pending.Stage + " timed out after " + elapsed.ToString("F1") + "s.");
            _pendingJoin = null;
            if (pending.Stage == PendingJoinStage.ResolvingCode)
            {
                MultiplayerConnectionErrorHandler.HandleRelayFailure(RelayFailureKind.TimedOut, isDirectConnection: false);
            }
            else
            {
                MultiplayerConnectingOverlay.Hide();
            }
        }
    }

    private static void OnCodeResolved(PendingJoin pending, DirectoryJoinByCodeResponse? response)
    {
        // Ignores a reply for an attempt that was aborted, replaced or already moved past
        // resolving.
        if (!ReferenceEquals(_pendingJoin, pending) || pending.Stage != PendingJoinStage.ResolvingCode) return;

        // A found session that is public or has a blank id is treated like no match.
        bool isPrivateLobby = response != null
            && response.found
            && !string.IsNullOrWhiteSpace(response.sessionId)
            && response.visibility == SessionVisibility.Private;
        if (!isPrivateLobby)
        {
            // The current relay was added to TriedEndpointIndices in Tick, so this picks another
            // one and returns to the directory stage for Tick to resolve again.
            int next = FindUntestedEndpoint(pending);
            if (next >= 0)
            {
                pending.Stage = PendingJoinStage.ConnectingToDirectory;
                pending.StageStartedAt = Time.unscaledTime;
                DiagnosticLog.Info("MultiplayerPrivateLobbyMenu: code absent on this relay; checking relay " + next + ".");
                if (!MiSideMultiplayerPlugin.ConnectToCentralAt(next, "default", false))
                {
                    FinishPrivateCodeNotFound(pending);
                }
            }
            else
            {
                FinishPrivateCodeNotFound(pending);
            }
            return;
        }

        int endpoint = response!.relayEndpointIndex;
        // A negative index falls back to the active relay; if that is also negative, the log names
        // "unknown server" and the connect call still gets the negative index.
        if (endpoint < 0)
        {
            DiagnosticLog.Warning("MultiplayerPrivateLobbyMenu: code response omitted its source server; using the active relay.");
            endpoint = MiSideMultiplayerPlugin.GetCurrentCentralEndpointIndex();
        }

        pending.RoomId = response.sessionId;
        pending.Stage = PendingJoinStage.ConnectingToRoom;
        pending.StageStartedAt = Time.unscaledTime;

        string roomServer = endpoint >= 0
            ? MiSideMultiplayerPlugin.GetCentralEndpointName(endpoint)
            : "unknown server";
        DiagnosticLog.Info(
            "MultiplayerPrivateLobbyMenu: code resolved to private room '" + pending.RoomId +
            "' on " + roomServer + "; reconnecting to that room before joining.");

        // The room id is passed where the directory connect passes "default"; if the connect fails
        // the attempt is dropped and reported as a connection error.
        if (!MiSideMultiplayerPlugin.ConnectToCentralAt(endpoint, pending.RoomId, false))
        {
            _pendingJoin = null;
            MultiplayerConnectionErrorHandler.HandleRelayFailure(RelayFailureKind.ConnectionError, isDirectConnection: false);
        }
    }

    private static int FindUntestedEndpoint(PendingJoin? pending)
    {
        if (pending == null) return -1;
        // Returns the lowest untried index, or -1 when all are tried; with 3 endpoints and {0, 1}
        // tried, it returns 2.
        for (int i = 0; i < MiSideMultiplayerPlugin.GetCentralEndpointCount(); i++)
        {
            if (!pending.TriedEndpointIndices.Contains(i)) return i;
        }
        return -1;
    }

    private static void FinishPrivateCodeNotFound(PendingJoin pending)
    {
        // Only the still-current attempt may report not found, so a stale attempt cannot close the
        // overlay for a newer one.
        if (!ReferenceEquals(_pendingJoin, pending)) return;
        _pendingJoin = null;
        MultiplayerConnectingOverlay.Hide();
        DiagnosticLog.Warning("MultiplayerPrivateLobbyMenu: no active private lobby matches code '" + pending.Code + "'.");
        MultiplayerConnectionErrorHandler.ShowPrivateLobbyNotFound();
    }

    public static void DrawGui()
    {
        // Acts only on KeyDown while editing; handled keys are marked used so other handlers skip
        // them.
        if (_editingKey == null) return;

        var e = Event.current;
        if (e == null || e.type != EventType.KeyDown) return;

        // Escape commits like Enter; there is no cancel path.
        if (e.keyCode == KeyCode.Escape || e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
        {
            CommitEdit();
            e.Use();
            return;
        }

        string v = _editingValue ?? "";
        if (e.keyCode == KeyCode.Backspace)
        {
            if (_editingCursor > 0)
            {
                // Backspace removes the character left of the cursor: "ABC" with the cursor at 2
                // becomes "AC" with the cursor at 1.
                v = v.Remove(_editingCursor - 1, 1);
                _editingCursor--;
            }
        }
        else if (e.keyCode == KeyCode.Delete)
        {
            if (_editingCursor < v.Length)
            {
                v = v.Remove(_editingCursor, 1);
            }
        }
        else if (e.keyCode == KeyCode.LeftArrow)
        {
            _editingCursor = Mathf.Max(0, _editingCursor - 1);
        }
        else if (e.keyCode == KeyCode.RightArrow)
        {
            _editingCursor = Mathf.Min(v.Length, _editingCursor + 1);
        }
        else if (e.character != '\0' && !char.IsControl(e.character)
            && v.Length < 6 && SessionDirectory.IsValidCodeChar(e.character))
        {
            v = v.Insert(_editingCursor, char.ToUpperInvariant(e.character).ToString());
            _editingCursor++;
        }
        else
        {
            // Any other key is left unused for other handlers.
            return;
        }

        _editingValue = v;
        e.Use();
    }

    private static void RefreshLabels()
    {
        if (_rowCode != null)
        {
            if (_editingKey == "code")
                _rowCode.Text = "> CODE: " + Cursorize(_editingValue, _editingCursor);
            else
                _rowCode.Text = "CODE: " + (string.IsNullOrEmpty(_code) ? "--" : _code);
        }
    }

    private static string Cursorize(string? value, int cursor)
    {
        value = value ?? "";
        cursor = Mathf.Clamp(cursor, 0, value.Length);
        // Alternates every half second: at 1.3 s, floor(2.6) = 2 gives "_", and at 1.6 s,
        // floor(3.2) = 3 gives a space.
        string c = (Mathf.FloorToInt(Time.unscaledTime * 2f) % 2 == 0) ? "_" : " ";
        return value.Insert(cursor, c);
    }

    private static void BeginEdit(string key, string? initial)
    {
        // Switching to a different key commits the previous edit first.
        if (_editingKey != null && _editingKey != key) CommitEdit();
        string text = initial ?? "";
        if (key == "code" && text.Length > 6)
        {
            text = text.Substring(0, 6);
        }
        _editingKey   = key;
        _editingValue = text;
        _editingCursor = _editingValue.Length;
        // The mouse cursor is shown and unlocked while the code is edited.
        Cursor.visible   = true;
        Cursor.lockState = CursorLockMode.None;
        RefreshLabels();
    }

    private static void CommitEdit()
    {
        if (_editingKey == null) return;
        if (_editingKey == "code")
        {
            // Trimmed and capped at 6 again, since BeginEdit or earlier state may hold longer
            // text.
            var u = (_editingValue ?? "").ToUpperInvariant().Trim();
            if (u.Length > 6)
            {
                u = u.Substring(0, 6);
            }
            _code = u;
        }
        _editingKey   = null;
        _editingValue = null;
        _editingCursor = 0;
        RefreshLabels();
    }

    private static void OnCodeClicked()
    {
        // A second click on the row while editing commits, so the row toggles editing on and off.
        if (_editingKey == "code") { CommitEdit(); return; }
        BeginEdit("code", _code);
    }

    private static void OnJoin()
    {
        if (_editingKey != null) CommitEdit();
        // An empty code shows the not-found message without any relay connection.
        if (string.IsNullOrEmpty(_code))
        {
            DiagnosticLog.Warning("MultiplayerPrivateLobbyMenu: JOIN — no code entered.");
            MultiplayerConnectionErrorHandler.ShowPrivateLobbyNotFound();
            return;
        }
        if (_lobbyMenu == null)
        {
            DiagnosticLog.Warning("MultiplayerPrivateLobbyMenu: no lobby target.");
            return;
        }
        MultiplayerConnectingOverlay.Show("CONNECTING", "PLEASE WAIT");
        // The pending join is created only after the connect call succeeds; Tick then waits in
        // ConnectingToDirectory for the relay.
        if (!MiSideMultiplayerPlugin.ConnectToCentral("default"))
        {
            DiagnosticLog.Warning("MultiplayerPrivateLobbyMenu: ConnectTo failed.");
            MultiplayerConnectionErrorHandler.HandleRelayFailure(RelayFailureKind.ConnectionError, isDirectConnection: false);
            return;
        }
        _pendingJoin = new PendingJoin
        {
            Code = _code.Trim().ToUpperInvariant(),
            Stage = PendingJoinStage.ConnectingToDirectory,
            StageStartedAt = Time.unscaledTime
        };
    }
}
