/*
 * Builds and runs a menu page for connecting straight to a host, with editable IP and port rows, a
 * CONNECT button and an optional BACK button. While a row is in edit mode, DrawGui takes key-down
 * events and writes them into shared static edit state. Tick redraws the row labels on each call
 * during editing so typed text and the blinking cursor show. OnConnect checks the committed
 * values, asks the plugin to connect and records a pending connection. Tick then polls until the
 * relay is ready and joins room "default" as a client, or gives up after 15 seconds. Tick does
 * nothing until Build has stored a page.
 */
using System;
using System.Net;
using MiSideMultiplayer.API;
using MiSideMultiplayer.API.Factories;
using UnityEngine;

namespace MiSideMultiplayer.Runtime.Menu
{
    /// <summary>
    /// All state is static, so every caller shares one page, and Build reuses a page that already
    /// exists instead of making a second one.
    /// </summary>
    internal static class MultiplayerDirectConnectMenu
    {
        /// <summary>
        /// Used both as the object name at build time and as the key for MenuManager.Find, so the
        /// reuse check in Build depends on the two matching.
        /// </summary>
        public const string PageName = "Location Multiplayer Direct Connect";
        public const string PageTitle = "DIRECT CONNECT";
        /// <summary>
        /// Anchored Y position given to the BACK button after it is built.
        /// </summary>
        private const float BackY = -650f;

        private static GameMenu _menu;
        private static GameMenu _lobbyMenu;
        private static MenuOption _rowIp;
        private static MenuOption _rowPort;
        /// <summary>
        /// Committed values, changed only by CommitEdit after they pass validation. The empty
        /// default IP fails IPAddress.TryParse, so CONNECT reports an invalid address until one is
        /// entered.
        /// </summary>
        private static string _ip = "";
        private static string _portText = "24805";

        /// <summary>
        /// The key is "ip", "port" or null when no row is being edited. The value is the unsaved
        /// text, and the cursor is an insertion index from 0 to the value's length.
        /// </summary>
        private static string _editingKey;
        private static string _editingValue;
        private static int _editingCursor;

        /// <summary>
        /// Clearing the record stops Tick from polling for relay readiness or timing out. Nothing
        /// else is undone here.
        /// </summary>
        public static void AbortPendingConnection()
        {
            _pendingConnect = null;
        }

        /// <summary>
        /// StartedAt uses unscaled time, so the 15 second timeout in Tick does not change with
        /// Time.timeScale.
        /// </summary>
        private sealed class PendingConnect
        {
            public string Host;
            public int Port;
            public float StartedAt;
        }

        private static PendingConnect _pendingConnect;

        /// <summary>
        /// Returns null when there is no MenuManager or the factory fails. On the reuse path only
        /// _lobbyMenu is updated, and the row fields keep whatever an earlier build stored.
        /// </summary>
        public static GameMenu Build(GameMenu playMenu, GameMenu lobbyMenu)
        {
            if (MenuManager.Instance == null) return null;

            var existing = MenuManager.Instance.Find(PageName);
            if (existing != null)
            {
                _menu = existing;
                _lobbyMenu = lobbyMenu;
                return existing;
            }

            GameMenu menu = new MenuFactory()
                .SetObjectName(PageName)
                .SetTitle(PageTitle)
                .Build();
            if (menu == null) return null;
            _menu = menu;
            _lobbyMenu = lobbyMenu;

            // A row can be null if BuildRow failed. RefreshLabels and Neutralize both skip null
            // rows.
            _rowIp = BuildRow(menu, "IP: " + _ip,
                   new Action(OnIpClicked));
            _rowPort = BuildRow(menu, "PORT: " + _portText,
                   new Action(OnPortClicked));

            // The target is the lobby when one is given. Without a lobby, the target is this page
            // and the button loses its MenuNextLocation component, so a click only runs OnConnect.
            MenuOption connectButton = new MenuOptionFactory()
                .SetName("CONNECT")
                .SetParent(menu)
                .SetNextLocation(_lobbyMenu != null ? _lobbyMenu : menu)
                .SetOnClick(new Action(OnConnect))
                .Build();
            if (_lobbyMenu == null && connectButton != null && connectButton.OptionObject != null)
                Neutralize(connectButton);

            if (playMenu != null)
            {
                MenuOption backButton = new MenuOptionFactory()
                    .SetName("BACK")
                    .SetParent(menu)
                    .SetNextLocation(playMenu)
                    .Build();
                if (backButton != null && backButton.OptionObject != null)
                {
                    RectTransform rt = backButton.OptionObject.GetComponent<RectTransform>();
                    if (rt != null)
                    {
                        // Vector2 is a struct, so the position is copied, changed and assigned
                        // back. Setting anchoredPosition.y directly would not compile.
                        Vector2 p = rt.anchoredPosition;
                        p.y = BackY;
                        rt.anchoredPosition = p;
                    }
                }
            }

            // Sets the first row text from the committed IP and port.
            RefreshLabels();
            DiagnosticLog.Info("MultiplayerDirectConnectMenu: built 'Location Multiplayer Direct Connect'.");
            return menu;
        }

        /// <summary>
        /// Any exception is logged and null is returned, so a row that fails does not stop the rest
        /// of Build.
        /// </summary>
        private static MenuOption BuildRow(GameMenu parent, string label, Action onClick)
        {
            try
            {
                MenuOption option = new MenuOptionFactory()
                    .SetName(label)
                    .SetParent(parent)
                    .SetNextLocation(parent)
                    .SetOnClick(onClick)
                    .Build();
                // Rows point at their own page and have their MenuNextLocation removed, so a click
                // toggles edit mode in place.
                Neutralize(option);
                return option;
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning("MultiplayerDirectConnectMenu: row '" + label + "' failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Unity's Object.Destroy removes the component at the end of the current frame, not
        /// immediately.
        /// </summary>
        private static void Neutralize(MenuOption opt)
        {
            if (opt == null || opt.OptionObject == null) return;
            MenuNextLocation nl = opt.OptionObject.GetComponent<MenuNextLocation>();
            if (nl != null) UnityEngine.Object.Destroy(nl);
        }

        public static void Tick()
        {
            if (_menu == null) return;

            // Labels are refreshed on every call during an edit so the cursor blink and the typed
            // text stay current.
            if (_editingKey != null)
                RefreshLabels();

            if (_pendingConnect != null)
            {
                if (MiSideMultiplayerPlugin.IsRelayReady())
                {
                    PendingConnect pending = _pendingConnect;
                    // Clearing the record before the handoff makes sure the join runs only once
                    // per connect.
                    _pendingConnect = null;
                    DiagnosticLog.Info("MultiplayerDirectConnectMenu: relay handshake complete at "
                        + pending.Host + ":" + pending.Port.ToString() + "; joining room 'default'.");
                    MiSideMultiplayer.Runtime.UI.MultiplayerConnectingOverlay.Hide();
                    MultiplayerLobbyMenu.ConfigureAsClient("default",
                        MiSideMultiplayer.Runtime.Lobby.SessionVisibility.DirectConnect);
                }
                else if (Time.unscaledTime - _pendingConnect.StartedAt > 15f)
                {
                    DiagnosticLog.Warning("MultiplayerDirectConnectMenu: transport never came up; giving up.");
                    MultiplayerConnectionErrorHandler.HandleRelayFailure(
                        RelayFailureKind.TimedOut, isDirectConnection: true);
                }
            }
        }

        /// <summary>
        /// Reads the IMGUI Event.current, which Unity only fills in during OnGUI.
        /// </summary>
        public static void DrawGui()
        {
            if (_editingKey == null) return;
            Event e = Event.current;
            if (e == null || e.type != EventType.KeyDown) return;

            // Escape commits the edit just as Enter does. There is no separate cancel.
            if (e.keyCode == KeyCode.Escape || e.keyCode == KeyCode.Return
                || e.keyCode == KeyCode.KeypadEnter)
            {
                CommitEdit();
                e.Use();
                return;
            }

            // Example: with value "192.168" and cursor 7, Backspace gives "192.16" with cursor 6.
            string value = _editingValue ?? "";
            if (e.keyCode == KeyCode.Backspace)
            {
                if (_editingCursor > 0)
                {
                    value = value.Remove(_editingCursor - 1, 1);
                    _editingCursor--;
                }
            }
            else if (e.keyCode == KeyCode.Delete)
            {
                if (_editingCursor < value.Length)
                    value = value.Remove(_editingCursor, 1);
            }
            else if (e.keyCode == KeyCode.LeftArrow)
            {
                _editingCursor = Mathf.Max(0, _editingCursor - 1);
            }
            else if (e.keyCode == KeyCode.RightArrow)
            {
                _editingCursor = Mathf.Min(value.Length, _editingCursor + 1);
            }
            else if (e.character != '\0' && !char.IsControl(e.character)
                     && value.Length < 64)
            {
                bool accepted = false;
                if (_editingKey == "ip"
                    && (char.IsLetterOrDigit(e.character) || e.character == '.'
                        || e.character == ':'))
                    accepted = true;
                else if (_editingKey == "port" && char.IsDigit(e.character)
                         && value.Length < 5)
                    accepted = true;
                if (accepted)
                {
                    value = value.Insert(_editingCursor, e.character.ToString());
                    _editingCursor++;
                }
                else
                {
                    return;
                }
            }
            else
            {
                // Keys not handled here are left unconsumed.
                return;
            }

            // The arrow keys also reach this point, so cursor moves consume their event too.
            _editingValue = value;
            e.Use();
        }

        private static void RefreshLabels()
        {
            if (_rowIp != null)
            {
                if (_editingKey == "ip")
                    _rowIp.Text = "> IP: " + Cursorize(_editingValue, _editingCursor);
                else
                    _rowIp.Text = "IP: " + _ip;
            }
            if (_rowPort != null)
            {
                if (_editingKey == "port")
                    _rowPort.Text = "> PORT: " + Cursorize(_editingValue, _editingCursor);
                else
                    _rowPort.Text = "PORT: " + _portText;
            }
        }

        /// <summary>
        /// unscaledTime * 2, floored, changes parity every half second. At 1.3 s it is 2, so "_"
        /// shows; at 1.6 s it is 3, so a space shows. With value "10.0" and cursor 2, the result is
        /// "10_.0".
        /// </summary>
        private static string Cursorize(string value, int cursor)
        {
            value = value ?? "";
            cursor = Mathf.Clamp(cursor, 0, value.Length);
            const string blink = "_";
            bool visible = (Mathf.FloorToInt(Time.unscaledTime * 2f) % 2) == 0;
            string cursorChar = visible ? blink : " ";
            return value.Insert(cursor, cursorChar);
        }

        /// <summary>
        /// Switching from the other row commits that row first, so its input is not lost. The
        /// cursor starts at the end, and the mouse cursor is unlocked and shown.
        /// </summary>
        private static void BeginEdit(string key, string initial)
        {
            if (_editingKey != null && _editingKey != key)
                CommitEdit();
            _editingKey = key;
            _editingValue = initial ?? "";
            _editingCursor = _editingValue.Length;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            RefreshLabels();
        }

        /// <summary>
        /// Invalid input leaves the previous committed value in place, but the edit state is
        /// cleared in either case. The port is normalised: "080" is stored as "80". A port of "0"
        /// is dropped without any log.
        /// </summary>
        private static void CommitEdit()
        {
            if (_editingKey == null) return;
            if (_editingKey == "ip")
            {
                string value = (_editingValue ?? "").Trim();
                // IPAddress.TryParse accepts IPv4 and IPv6 text but not host names, even though
                // the editor allows letters and ':'.
                if (IPAddress.TryParse(value, out _))
                {
                    _ip = value;
                }
                else
                {
                    DiagnosticLog.Warning("MultiplayerDirectConnectMenu: invalid IP address '"
                        + value + "'.");
                }
            }
            else if (_editingKey == "port")
            {
                int port;
                if (int.TryParse((_editingValue ?? "").Trim(), out port)
                    && port > 0 && port < 65536)
                    _portText = port.ToString();
            }
            _editingKey = null;
            _editingValue = null;
            _editingCursor = 0;
            RefreshLabels();
        }

        /// <summary>
        /// Clicking the row that is being edited commits it. Otherwise editing starts with the
        /// current value.
        /// </summary>
        private static void OnIpClicked()
        {
            if (_editingKey == "ip") { CommitEdit(); return; }
            BeginEdit("ip", _ip);
        }

        private static void OnPortClicked()
        {
            if (_editingKey == "port") { CommitEdit(); return; }
            BeginEdit("port", _portText);
        }

        private static void OnConnect()
        {
            // Commits an open edit so the typed text is what gets checked and used.
            if (_editingKey != null) CommitEdit();

            int port;
            // The port is checked before the IP, so when both are bad only the port error is
            // shown.
            if (!int.TryParse(_portText, out port) || port <= 0 || port > 65535)
            {
                DiagnosticLog.Warning("MultiplayerDirectConnectMenu: invalid port '" + _portText + "'.");
                MultiplayerConnectionErrorHandler.ShowInvalidDirectEndpoint(
                    "Enter a port between 1 and 65535.");
                return;
            }
            System.Net.IPAddress address;
            if (!System.Net.IPAddress.TryParse(_ip, out address))
            {
                DiagnosticLog.Warning("MultiplayerDirectConnectMenu: invalid IP address '" + _ip + "'.");
                MultiplayerConnectionErrorHandler.ShowInvalidDirectEndpoint(
                    "Enter a valid IP address.");
                return;
            }

            DiagnosticLog.Info("MultiplayerDirectConnectMenu: CONNECT → " + _ip
                + ":" + port.ToString());
            // The overlay is shown before ConnectTo runs. The success path in Tick hides it.
            MiSideMultiplayer.Runtime.UI.MultiplayerConnectingOverlay.Show(
                "CONNECTING", "PLEASE WAIT");

            if (!MiSideMultiplayerPlugin.ConnectTo(_ip, port, "default"))
            {
                DiagnosticLog.Warning("MultiplayerDirectConnectMenu: connect request rejected.");
                MultiplayerConnectionErrorHandler.HandleRelayFailure(
                    RelayFailureKind.ConnectionError, isDirectConnection: true);
                return;
            }

            // A pending record is made only after ConnectTo accepts the request. Tick then handles
            // it.
            _pendingConnect = new PendingConnect
            {
                Host = _ip,
                Port = port,
                StartedAt = Time.unscaledTime
            };
        }
    }
}
