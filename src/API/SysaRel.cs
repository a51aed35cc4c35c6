/*
 * SysaRel is a static entry point that groups menu access, session state, network status,
 * notifications, Harmony patching, raw IL2CPP field access and credits builders, mostly by
 * forwarding to other managers. Session members read SessionController.Active on every access and
 * fall back to false, zero, an empty string or an empty dictionary when there is no session. The
 * Fields helpers first resolve a field name to a handle, then read or write bytes at the
 * instance's native pointer plus the handle's offset. When the instance is null or the field
 * cannot be resolved, they return null, false or the caller's fallback.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MiSideMultiplayer.API.Credits;
using MiSideMultiplayer.API.Events;
using MiSideMultiplayer.API.Factories;
using MiSideMultiplayer.API.Notifications;
using MiSideMultiplayer.API.Patches;
using MiSideMultiplayer.Runtime.Lobby;
using UnityEngine;

namespace MiSideMultiplayer.API
{
    public static partial class SysaRel
    {
        public static MenuManager Menu => MenuManager.Instance;

        /// <summary>
        /// The null-conditional returns null when no MenuManager instance exists yet, rather than
        /// throwing.
        /// </summary>
        public static GameMenu FindMenu(string name) => MenuManager.Instance?.Find(name);

        public static GameMenu GetModMenu(string modName) => SettingsMenuManager.GetModMenu(modName);

        /// <summary>
        /// The listener runs whenever MultiplayerMenuBootstrap.Build reaches its end, which can
        /// happen more than once.
        /// </summary>
        public static void OnInitialized(Action listener) => InitializedEvent.AddEventListener(listener);

        public static MenuFactory NewMenu() => new MenuFactory();

        public static MenuOptionFactory NewOption() => new MenuOptionFactory();

        public static class Session
        {
            /// <summary>
            /// This is returned by Players when no session is active, so callers can enumerate
            /// without a null check. Its keys use ordinal, case-sensitive comparison.
            /// </summary>
            private static readonly IReadOnlyDictionary<string, SessionPlayer> EmptyPlayers =
                new System.Collections.ObjectModel.ReadOnlyDictionary<string, SessionPlayer>(
                    new Dictionary<string, SessionPlayer>(StringComparer.Ordinal));

            /// <summary>
            /// Every member below re-reads Active, so two reads in a row can disagree if the
            /// session ends between them.
            /// </summary>
            public static SessionController Current => SessionController.Active;

            public static bool IsInSession => Current != null;

            public static bool HasStarted => Current != null && Current.SessionStarted;

            public static bool IsHost => Current != null && Current.IsHost;

            public static string LocalPlayerId => Current == null ? string.Empty : Current.LocalPlayerId;

            /// <summary>
            /// Counts entries in the controller's Players dictionary, giving 0 outside a session.
            /// </summary>
            public static int PlayerCount => Current == null ? 0 : Current.Players.Count;

            /// <summary>
            /// Inside a session, the controller's own dictionary is returned as it is. Otherwise
            /// the shared empty one is returned.
            /// </summary>
            public static IReadOnlyDictionary<string, SessionPlayer> Players =>
                Current == null ? EmptyPlayers : Current.Players;
        }

        public static class Network
        {
            /// <summary>
            /// These properties call the plugin on every read and cache nothing here.
            /// </summary>
            public static bool IsConnected => MiSideMultiplayerPlugin.IsRelayConnected();

            public static bool IsLowConnection => MiSideMultiplayerPlugin.IsLowConnection();

            public static RpcDispatcher Dispatcher => MiSideMultiplayerPlugin.GetRpcDispatcher();
        }

        public static class Notifications
        {
            public static bool Show(
                string text,
                float durationSeconds = 5f,
                string deduplicationKey = null,
                float cooldownSeconds = 0f)
            {
                // Returns Enqueue's result unchanged. Any deduplication and cooldown handling
                // happens in NotificationManager.
                return NotificationManager.Enqueue(text, durationSeconds, deduplicationKey, cooldownSeconds);
            }

            public static bool ShowMinigameInProgress()
            {
                // Every call shares one fixed key, unlike the overload below, which builds a key
                // for each minigame and player.
                return Show("A player is already in this minigame.", durationSeconds: 4f, deduplicationKey: "sysarel.minigame-in-progress", cooldownSeconds: 2f);
            }

            public static bool ShowMinigameInProgress(string playerName, string minigameId)
            {
                // Blank inputs fall back to placeholders so the text and key stay well-formed. For
                // example, " P1 " with a null minigameId gives "P1 is in this minigame." and the
                // key "sysarel.minigame-in-progress.unknown.P1".
                string normalizedPlayerName = string.IsNullOrWhiteSpace(playerName) ? "A player" : playerName.Trim();
                string normalizedMinigameId = string.IsNullOrWhiteSpace(minigameId) ? "unknown" : minigameId.Trim();
                return Show(
                    $"{normalizedPlayerName} is in this minigame.",
                    durationSeconds: 4f,
                    deduplicationKey: $"sysarel.minigame-in-progress.{normalizedMinigameId}.{normalizedPlayerName}",
                    cooldownSeconds: 2f);
            }

            public static bool ShowLowConnection()
            {
                // This uses the same key that HideLowConnection clears, so the two strings must
                // stay identical for the notice to be removed.
                return NotificationManager.EnqueuePersistent("Low connection", "sysarel.low-connection");
            }

            public static void HideLowConnection()
            {
                NotificationManager.ClearPersistent("sysarel.low-connection");
            }

            public static bool ShowPlayerLeft(string playerName)
            {
                // Blank names become "Player" and the others are trimmed. For example, null gives
                // the text "Player left." and the key "sysarel.player-left.Player", so repeat
                // departures of the same name share one key.
                string normalizedPlayerName = string.IsNullOrWhiteSpace(playerName) ? "Player" : playerName.Trim();
                return Show(
                    $"{normalizedPlayerName} left.",
                    durationSeconds: 4f,
                    deduplicationKey: $"sysarel.player-left.{normalizedPlayerName}",
                    cooldownSeconds: 1f);
            }

            public static IDisposable RegisterPeriodic(
                Func<string> textFactory,
                float intervalSeconds,
                string deduplicationKey = null,
                float durationSeconds = 5f,
                float cooldownSeconds = 0f,
                bool showImmediately = false)
            {
                // The arguments are passed on in the same order, and textFactory is not called
                // here. The returned IDisposable comes straight from NotificationManager.
                return NotificationManager.RegisterPeriodic(
                    textFactory,
                    intervalSeconds,
                    deduplicationKey,
                    durationSeconds,
                    cooldownSeconds,
                    showImmediately);
            }
        }

        public static class Patches
        {
            /// <summary>
            /// Each helper forwards to SysaRelPatches under the given ownerId. Remove takes only
            /// that id, so the same id must be used when patches are applied and when they are
            /// removed.
            /// </summary>
            public static Harmony Create(string ownerId) => SysaRelPatches.Create(ownerId);

            public static Harmony ApplyAll(string ownerId, Assembly patchAssembly) => SysaRelPatches.ApplyAll(ownerId, patchAssembly);

            public static Harmony ApplyAll(string ownerId, Type patchType) => SysaRelPatches.ApplyAll(ownerId, patchType);

            public static bool Remove(string ownerId) => SysaRelPatches.Remove(ownerId);
        }

        public static partial class Fields
        {
            // Name → metadata cache shared by all helpers below.
            private sealed class FieldHandle
            {
                public nint Klass;
                public nint Field;
                /// <summary>
                /// This is the byte offset that every helper below adds to the instance's native
                /// pointer to reach the field's data.
                /// </summary>
                public int Offset;
            }

            private static readonly Dictionary<string, FieldHandle> _cache = new Dictionary<string, FieldHandle>();
            private static readonly object _lock = new object();

            // ── Read / write IL2CPP object reference fields ────────────────

            public static bool Exists(Il2CppSystem.Object instance, string fieldName)
            {
                // This is true whenever Resolve yields a handle, whatever the field currently
                // holds. The field's value is never read here.
                return Resolve(instance, fieldName) != null;
            }

            // Returns typed managed wrapper for an IL2CPP object reference field.
            public static T ReadRef<T>(Il2CppSystem.Object instance, string fieldName)
                where T : Il2CppSystem.Object
            {
                // A null instance or an unresolved field gives null, not an exception.
                if (instance is null) return null;
                var handle = Resolve(instance, fieldName);
                if (handle is null)   return null;
                try
                {
                    var instancePtr = instance.Pointer;
                    if (instancePtr == IntPtr.Zero) return null;
                    // This reads one pointer-sized slot at the instance address plus the offset.
                    // For example, an instance at 0x1000 with an offset of 0x18 is read at 0x1018.
                    var fieldPtr = System.Runtime.InteropServices.Marshal.ReadIntPtr(
                        (nint)((long)instancePtr + handle.Offset));
                    // A zero slot means the field holds no object, so null is returned instead of
                    // a wrapper around a zero pointer.
                    if (fieldPtr == IntPtr.Zero) return null;
                    // T must have a public (IntPtr) constructor — true for all Il2Cpp types
                    return (T)System.Activator.CreateInstance(typeof(T), fieldPtr);
                }
                catch (Exception ex)
                {
                    // Failures are logged with the field name and turned into null, so callers
                    // only need a null check.
                    DiagnosticLog.Warning($"SysaRel.Fields.ReadRef '{fieldName}' failed: {ex.Message}");
                    return null;
                }
            }

            public static bool WriteRef(Il2CppSystem.Object instance, string fieldName, Il2CppSystem.Object value)
            {
                if (instance is null) return false;
                var handle = Resolve(instance, fieldName);
                if (handle is null)   return false;
                try
                {
                    var instancePtr = instance.Pointer;
                    if (instancePtr == IntPtr.Zero) return false;
                    var fieldDataPtr = (nint)((long)instancePtr + handle.Offset);
                    // A null value writes a zero pointer, which leaves the field holding no
                    // object.
                    var valuePtr     = value is not null ? value.Pointer : IntPtr.Zero;
                    System.Runtime.InteropServices.Marshal.WriteIntPtr(fieldDataPtr, valuePtr);
                    return true;
                }
                catch (Exception ex)
                {
                    // Failures are logged here, while the bool, float and Vector3 helpers below
                    // swallow exceptions silently.
                    DiagnosticLog.Warning($"SysaRel.Fields.WriteRef '{fieldName}' failed: {ex.Message}");
                    return false;
                }
            }

            // ── Bool / float / Vector3 — direct memory access ─────────────

            public static bool ReadBool(Il2CppSystem.Object instance, string fieldName, bool fallback = false)
            {
                if (instance is null) return fallback;
                var handle = Resolve(instance, fieldName);
                if (handle is null)   return fallback;
                // Any exception while computing the address or reading memory returns the fallback
                // without logging.
                try
                {
                    var ptr = (nint)((long)instance.Pointer + handle.Offset);
                    // One byte is read, and any nonzero value counts as true.
                    return System.Runtime.InteropServices.Marshal.ReadByte(ptr) != 0;
                }
                catch { return fallback; }
            }

            public static bool WriteBool(Il2CppSystem.Object instance, string fieldName, bool value)
            {
                if (instance is null) return false;
                var handle = Resolve(instance, fieldName);
                if (handle is null)   return false;
                try
                {
                    var ptr = (nint)((long)instance.Pointer + handle.Offset);
                    // This writes exactly one byte, 1 or 0, matching the single-byte read in
                    // ReadBool.
                    System.Runtime.InteropServices.Marshal.WriteByte(ptr, value ? (byte)1 : (byte)0);
                    return true;
                }
                catch { return false; }
            }

            public static float ReadFloat(Il2CppSystem.Object instance, string fieldName, float fallback = 0f)
            {
                if (instance is null) return fallback;
                var handle = Resolve(instance, fieldName);
                if (handle is null)   return fallback;
                try
                {
                    var ptr   = (nint)((long)instance.Pointer + handle.Offset);
                    var bytes = new byte[4];
                    // Four bytes are copied and reinterpreted by BitConverter in the machine's
                    // byte order. WriteFloat writes them back the same way, so a round trip keeps
                    // the value.
                    System.Runtime.InteropServices.Marshal.Copy(ptr, bytes, 0, 4);
                    return BitConverter.ToSingle(bytes, 0);
                }
                catch { return fallback; }
            }

            public static bool WriteFloat(Il2CppSystem.Object instance, string fieldName, float value)
            {
                if (instance is null) return false;
                var handle = Resolve(instance, fieldName);
                if (handle is null)   return false;
                try
                {
                    var ptr = (nint)((long)instance.Pointer + handle.Offset);
                    // This copies the four bytes of value straight into the field, with the same
                    // layout that ReadFloat expects.
                    System.Runtime.InteropServices.Marshal.Copy(BitConverter.GetBytes(value), 0, ptr, 4);
                    return true;
                }
                catch { return false; }
            }

            public static Vector3 ReadVector3(Il2CppSystem.Object instance, string fieldName, Vector3 fallback = default)
            {
                if (instance is null) return fallback;
                var handle = Resolve(instance, fieldName);
                if (handle is null)   return fallback;
                try
                {
                    var ptr   = (nint)((long)instance.Pointer + handle.Offset);
                    var bytes = new byte[12];
                    // The 12 bytes hold x, y and z as consecutive floats at offsets 0, 4 and 8,
                    // the layout that WriteVector3 produces.
                    System.Runtime.InteropServices.Marshal.Copy(ptr, bytes, 0, 12);
                    return new Vector3(
                        BitConverter.ToSingle(bytes, 0),
                        BitConverter.ToSingle(bytes, 4),
                        BitConverter.ToSingle(bytes, 8));
                }
                catch { return fallback; }
            }

            public static bool WriteVector3(Il2CppSystem.Object instance, string fieldName, Vector3 value)
            {
                if (instance is null) return false;
                var handle = Resolve(instance, fieldName);
                if (handle is null)   return false;
                try
                {
                    var ptr   = (nint)((long)instance.Pointer + handle.Offset);
                    var bytes = new byte[12];
                    // This builds the same 0, 4, 8 layout that ReadVector3 decodes, then copies
                    // all 12 bytes in a single call.
                    System.Buffer.BlockCopy(BitConverter.GetBytes(value.x), 0, bytes, 0, 4);
                    System.Buffer.BlockCopy(BitConverter.GetBytes(value.y), 0, bytes, 4, 4);
                    System.Buffer.BlockCopy(BitConverter.GetBytes(value.z), 0, bytes, 8, 4);
                    System.Runtime.InteropServices.Marshal.Copy(bytes, 0, ptr, 12);
                    return true;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Both builders forward their arguments unchanged to SysaRelCredits and return its result.
        /// </summary>
        public static class Credits
        {
            /// <summary>
            /// style may be null and is passed on unchanged to SysaRelCredits.
            /// </summary>
            public static GameMenu BuildMenu(string menuName, string menuTitle, GameMenu backTarget,
                System.Collections.Generic.List<MiSideMultiplayer.API.Credits.CreditEntry> entries,
                MiSideMultiplayer.API.Credits.CreditsStyle style = null)
                => SysaRelCredits.BuildMenu(menuName, menuTitle, backTarget, entries, style);

            /// <summary>
            /// Unlike BuildMenu, this takes an existing RectTransform as the parent instead of a
            /// menu name, title and back target.
            /// </summary>
            public static UnityEngine.RectTransform BuildSection(UnityEngine.RectTransform parent,
                System.Collections.Generic.List<MiSideMultiplayer.API.Credits.CreditEntry> entries,
                MiSideMultiplayer.API.Credits.CreditsStyle style = null)
                => SysaRelCredits.BuildSection(parent, entries, style);
        }
    }
}
