/*
 * Adds a multiplayer settings section to a game menu page and keeps its values in sync with the
 * plugin config. Populate builds three rows (display name, read-only player id, debug toggle) on
 * the first open and reuses them afterwards. Clicking the display-name row starts inline editing.
 * OnGui feeds key presses into an edit buffer, and Tick redraws the labels every frame so the
 * typed text and blinking cursor stay current. Committing an edit or toggling debug writes to
 * config at once, and Dispose commits any pending edit and detaches the page.
 */
using System;
using UnityEngine;
using MiSideMultiplayer.API;
using MiSideMultiplayer.API.Factories;

namespace MiSideMultiplayer.Runtime.Settings
{
    public sealed class MultiplayerSettingsController
    {
        /// <summary>
        /// True from a Populate call with a non-null page until Dispose clears _page.
        /// </summary>
        public bool IsOpen => _page != null;

        // ── lifecycle ──

        public void Populate(GameMenu page)
        {
            // A null page is logged and ignored, so any page stored earlier stays in place.
            if (page == null)
            {
                DiagnosticLog.Warning("MultiplayerSettingsController: Populate called with null page.");
                return;
            }
            // The page is stored even when the rows already exist, which makes IsOpen true again
            // on a reopen after Dispose.
            _page = page;

            // build rows once; subsequent opens reuse the same options.
            if (_rowDisplayName != null && _rowDisplayName.OptionObject != null)
                return;

            // Config is read only when rows are built. Later opens show the cached values.
            LoadFromConfig();

            // If building the display-name row failed, this field is null, so the next Populate
            // reloads config and builds all three rows again.
            _rowDisplayName = BuildRow("DISPLAY NAME", RowDisplayName(), () => OnDisplayNameClicked());
            _rowPlayerId    = BuildRow("PLAYER ID", RowPlayerId(), null);
            _rowDebug       = BuildRow("DEBUG LOGGING", RowToggle(_debugLogging), () => OnDebugClicked());

            // This call dereferences page.MenuObject without a null check.
            DiagnosticLog.Info("MultiplayerSettingsController: rows populated on '" + page.MenuObject.name + "'.");
        }

        private void LoadFromConfig()
        {
            // The player id is only read here; SaveToConfig never writes it back.
            _displayName = MiSideMultiplayerPlugin.GetDisplayName();
            _playerId    = MiSideMultiplayerPlugin.GetLocalPlayerId();
            _debugLogging = MiSideMultiplayerPlugin.GetDebugLogging();
        }

        private void SaveToConfig()
        {
            MiSideMultiplayerPlugin.SetDisplayName(_displayName);
            MiSideMultiplayerPlugin.SetDebugLogging(_debugLogging);
        }

        // ── row factory ──

        private MenuOption BuildRow(string label, string display, Action onClick)
        {
            try
            {
                // The label uses the same "LABEL: value" format that RefreshLabel writes later, so
                // refreshed rows look identical to freshly built ones.
                var f = new MenuOptionFactory()
                    .SetName(label + ": " + display)
                    .SetParent(_page)
                    .SetNextLocation(_page);
                if (onClick != null)
                    f = f.SetOnClick(new Action(() => onClick()));

                var option = f.Build();
                // This has to run after Build, because the factory wires up the next-location link
                // during construction.
                NeutralizeNavigation(option);
                return option;
            }
            catch (Exception e)
            {
                // A failed row yields null, and RefreshLabel skips null rows, so the other rows
                // keep working.
                DiagnosticLog.Warning("MultiplayerSettingsController: row '" + label + "' failed: " + e.Message);
                return null;
            }
        }

        // Blank the nextLocation link and disable its MenuNextLocation
        // component after construction so Confirm just fires the action
        // and stays put.
        private static void NeutralizeNavigation(MenuOption option)
        {
            if (option == null || option.OptionObject == null) return;
            try
            {
                var nl = option.OptionObject.GetComponent<MenuNextLocation>();
                if (nl != null)
                {
                    // With the target cleared and the component disabled, Confirm runs only the
                    // click action.
                    nl.nextLocation = null;
                    nl.enabled = false;
                }
            }
            catch {}
        }

        // ── label refresh ──

        private void RefreshAllLabels()
        {
            RefreshLabel(_rowDisplayName, "DISPLAY NAME", RowDisplayName());
            RefreshLabel(_rowPlayerId,    "PLAYER ID",    RowPlayerId());
            RefreshLabel(_rowDebug,       "DEBUG LOGGING", RowToggle(_debugLogging));
        }

        private static void RefreshLabel(MenuOption option, string label, string display)
        {
            if (option == null || option.OptionObject == null) return;
            // Exceptions from setting the text are swallowed so that a destroyed option cannot
            // break the refresh of the other rows.
            try { option.Text = label + ": " + display; } catch {}
        }

        // ── row content ──

        private string RowDisplayName()
        {
            // While this row is being edited, the label shows the uncommitted buffer with a cursor
            // instead of the saved name.
            if (_editingKey == "displayName")
                return Cursorize(_editingValue, _editingCursor);
            return string.IsNullOrEmpty(_displayName) ? "<empty>" : _displayName;
        }

        private string RowPlayerId()
        {
            return string.IsNullOrEmpty(_playerId) ? "<none>" : _playerId;
        }

        private string RowToggle(bool b)
        {
            return b ? "ON" : "OFF";
        }

        private static string Cursorize(string value, int cursor)
        {
            value ??= "";
            // The clamp keeps Insert in range. For value "abcd" and cursor 2, the result is
            // "ab|cd" while floor(unscaledTime*2) is even (for example at 3.2s, giving 6) and "ab
            // cd" while it is odd (at 3.6s, giving 7).
            cursor = Mathf.Clamp(cursor, 0, value.Length);
            // Insert a vertical bar at cursor. Blink at ~2Hz so the cursor
            // is visibly "typing".
            string bar = (Mathf.FloorToInt(Time.unscaledTime * 2f) % 2 == 0) ? "|" : " ";
            return value.Insert(cursor, bar);
        }

        // ── click handlers ──

        private void OnDisplayNameClicked()
        {
            // A second click on the row being edited commits the edit, so clicking toggles edit
            // mode.
            if (_editingKey == "displayName")
            {
                CommitEdit();
                return;
            }
            // Any other active edit is committed first, so only one row is edited at a time.
            if (_editingKey != null) CommitEdit();
            BeginEdit("displayName", _displayName);
        }

        private void OnDebugClicked()
        {
            if (_editingKey != null) CommitEdit();
            // The toggle is saved right away and needs no commit step.
            _debugLogging = !_debugLogging;
            SaveToConfig();
            RefreshAllLabels();
        }

        // ── edit ──

        private void BeginEdit(string key, string initial)
        {
            _editingKey = key;
            // A null initial value becomes an empty buffer, and the cursor starts at its end.
            _editingValue = initial ?? "";
            _editingCursor = _editingValue.Length;
            // The mouse cursor is made visible and unlocked when editing begins.
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            RefreshAllLabels();
        }

        private void CommitEdit()
        {
            if (_editingKey == null) return;
            if (_editingKey == "displayName")
            {
                // Only the displayName key is saved; the buffer for any other key is dropped.
                _displayName = _editingValue ?? "";
                SaveToConfig();
            }
            // Clearing the key ends edit mode, so Tick stops refreshing and OnGui ignores keys.
            _editingKey = null;
            _editingValue = null;
            _editingCursor = 0;
            RefreshAllLabels();
        }

        // ── per-frame ──

        public void Tick()
        {
            // A refresh is needed every frame only while editing, so the cursor blink and the
            // typed text update.
            if (_editingKey != null)
                RefreshAllLabels();
        }

        // Handle text input while editing. Driven from the mod plugin's
        // OnGUI hook.
        public void OnGui()
        {
            if (_editingKey == null) return;

            Event ev = Event.current;
            if (ev == null) return;

            // Esc or Enter commits.
            if (ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Escape ||
                ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter))
            {
                // Escape, Return and KeypadEnter all keep the typed text; there is no cancel path.
                CommitEdit();
                ev.Use();
                return;
            }

            if (ev.type != EventType.KeyDown) return;

            string v = _editingValue ?? "";
            if (ev.keyCode == KeyCode.Backspace)
            {
                // Backspace removes the character before the cursor. For "abc" with the cursor at
                // 3, the buffer becomes "ab" and the cursor moves to 2. At 0 nothing changes.
                if (_editingCursor > 0) { v = v.Remove(_editingCursor - 1, 1); _editingCursor--; }
            }
            else if (ev.keyCode == KeyCode.Delete)
            {
                // Delete removes the character at the cursor and leaves the cursor where it is.
                if (_editingCursor < v.Length) v = v.Remove(_editingCursor, 1);
            }
            else if (ev.keyCode == KeyCode.LeftArrow)
            {
                _editingCursor = Mathf.Max(0, _editingCursor - 1);
            }
            else if (ev.keyCode == KeyCode.RightArrow)
            {
                _editingCursor = Mathf.Min(v.Length, _editingCursor + 1);
            }
            else if (ev.character != '\0' && !char.IsControl(ev.character))
            {
                // At 32 characters, further typing is ignored, and the early return leaves the
                // event unconsumed.
                if (v.Length >= 32) return; // arbitrary name cap
                v = v.Insert(_editingCursor, ev.character.ToString());
                _editingCursor++;
            }
            else
            {
                // Keys that are not handled are not consumed, so other GUI code still receives
                // them.
                return;
            }

            _editingValue = v;
            ev.Use();
        }

        public void Dispose()
        {
            // Closing mid-edit keeps and saves what was typed. The rows stay, so they still
            // work when the page is opened again.
            if (_editingKey != null) CommitEdit();
            // The rows and cached values are kept; only the page link is cleared, which makes
            // IsOpen false.
            _page = null;
        }

        // ── state ──

        private GameMenu _page;

        // Cached config values (read once on Populate, refresh on save).
        private string _displayName;
        private string _playerId;
        private bool _debugLogging;

        // Edit state.
        private string _editingKey;        // currently editing this row, or null
        private string _editingValue;
        /// <summary>
        /// This is an insertion index kept within 0 to the buffer length by the arrow and edit
        /// keys.
        /// </summary>
        private int    _editingCursor;

        // Row references for label refresh.
        private MenuOption _rowDisplayName;
        /// <summary>
        /// This stays null if BuildRow failed; RefreshLabel skips it.
        /// </summary>
        private MenuOption _rowPlayerId;
        private MenuOption _rowDebug;
    }
}
