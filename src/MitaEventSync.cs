/*
 * Mirrors Mita's face, state, walking, stop and knife commands across peers. Harmony prefixes on
 * the game's methods turn each call into a MitaEvent on the authoritative side (the host, or any
 * peer while IsScene5SharedMode is set). SendEvent numbers each event, caches it per slot and
 * broadcasts it as JSON under MitaRpcEvent. On other peers the prefix returns false, so the game's
 * own call is skipped. OnCustomMessage filters incoming events, and ApplyEvent replays them by
 * reflection while raising a depth counter, so the replayed calls run but are not broadcast again.
 * Initialize must run for any hook to exist, and until Configure supplies a dispatcher, events go
 * to the pending queue instead of the network.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace MiSideMultiplayer
{
    public static class MitaEventSync
    {
        /// <summary>
        /// Event name on the dispatcher's custom channel; OnCustomMessage ignores every other name.
        /// </summary>
        public const string MitaRpcEvent = "miside.mita.rpc";

        /// <summary>
        /// Holds events produced while no dispatcher is set, capped at 256 with the oldest dropped.
        /// DrainPending hands them out and empties the list.
        /// </summary>
        private static readonly List<MitaEvent> _pending = new List<MitaEvent>();
        /// <summary>
        /// Guards _pending, the sequence counter and the cached-event and watermark dictionaries
        /// declared at the end of the class.
        /// </summary>
        private static readonly object _pendingLock = new object();

        private static bool _initialized;
        private static Harmony _harmony;
        private static RpcDispatcher _dispatcher;
        /// <summary>
        /// Last sequence number handed out. SendEvent pre-increments it, so the first event after a
        /// reset gets 1.
        /// </summary>
        private static long _nextEventSequence;

        /// <summary>
        /// Resolved once in Initialize. InvokeMitaPerson returns early while the name is null, so
        /// no received event is applied unless a MitaPerson type was found.
        /// </summary>
        private static Type _mitaPersonType;
        private static string _mitaPersonTypeName;

        // Re-entrancy guard. Our Harmony patches fire whenever
        // the game's Mita methods run, which applying a received
        // event also does. While an event is being applied this
        // depth is non-zero, so the resulting calls are not
        // broadcast again.
        private static int _applyingHostEventDepth;

        public static void Initialize(Harmony harmony)
        {
            // The flag is set before the try, so a failed attempt is not retried by a later call.
            if (_initialized) return;
            _initialized = true;
            _harmony = harmony;

            try
            {
                // FindType looks up the exact name given, so MitaPerson must resolve with no
                // namespace. A null result makes every patch call below return 0.
                _mitaPersonType = FindType("MitaPerson");
                _mitaPersonTypeName = _mitaPersonType != null ? _mitaPersonType.Name : null;

                int patched = 0;
                // The six face hooks use PatchMethod, which logs a warning when the method is
                // absent; the rest use PatchOptionalMethod, which skips it silently. Each call
                // adds 1 only when Harmony accepted the patch.
                patched += PatchMethod(_mitaPersonType, "FaceEmotion", new Type[] { typeof(string) }, nameof(FaceEmotionPrefix));
                patched += PatchMethod(_mitaPersonType, "FaceEmotionFast", new Type[] { typeof(string) }, nameof(FaceEmotionFastPrefix));
                patched += PatchMethod(_mitaPersonType, "FaceEmotionOff", Type.EmptyTypes, nameof(FaceEmotionOffPrefix));
                patched += PatchMethod(_mitaPersonType, "FaceEmotionFastOff", Type.EmptyTypes, nameof(FaceEmotionFastOffPrefix));
                patched += PatchMethod(_mitaPersonType, "FaceLayer", new Type[] { typeof(int) }, nameof(FaceLayerPrefix));
                patched += PatchMethod(_mitaPersonType, "FaceLayerFast", new Type[] { typeof(int) }, nameof(FaceLayerFastPrefix));
                patched += PatchOptionalMethod(_mitaPersonType, "SetState", new Type[] { typeof(int) }, nameof(SetStatePrefix));
                // Both AiWalkToTarget overloads and the two walk variants share one prefix, which
                // reads the target from __args[0], so their differing parameter lists all work.
                patched += PatchOptionalMethod(
                    _mitaPersonType,
                    "AiWalkToTarget",
                    new Type[] { typeof(Transform), typeof(UnityEvent) },
                    nameof(AiWalkToTargetPrefix));
                patched += PatchOptionalMethod(
                    _mitaPersonType,
                    "AiWalkToTarget",
                    new Type[] { typeof(Transform), typeof(UnityEvent), typeof(AnimationClip) },
                    nameof(AiWalkToTargetPrefix));
                patched += PatchOptionalMethod(
                    _mitaPersonType,
                    "AiWalkToTargetTranform",
                    new Type[] { typeof(Transform), typeof(UnityEvent) },
                    nameof(AiWalkToTargetPrefix));
                patched += PatchOptionalMethod(
                    _mitaPersonType,
                    "AiWalkToTargetRotate",
                    new Type[] { typeof(Transform), typeof(UnityEvent) },
                    nameof(AiWalkToTargetPrefix));
                patched += PatchOptionalMethod(_mitaPersonType, "AiShraplyStop", Type.EmptyTypes, nameof(AiShraplyStopPrefix));
                // MitaKnife lives on a different component type, so on receipt it is applied
                // through InvokeComponentMethod rather than InvokeMitaPerson.
                patched += PatchOptionalMethod(FindType("Location5_World"), "MitaKnife", Type.EmptyTypes, nameof(MitaKnifePrefix));

                DiagnosticLog.Info("MitaEventSync: patched " + patched + " event hook(s).");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("MitaEventSync: init failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        public static void Configure(RpcDispatcher dispatcher, string playerId)
        {
            // The id is refreshed on every call, even when the dispatcher is unchanged. It stamps
            // senderId on outgoing events and lets OnCustomMessage drop this peer's own echoes.
            _localPlayerId = playerId ?? "";

            if (ReferenceEquals(_dispatcher, dispatcher))
            {
                return;
            }

            // Unsubscribing from the old dispatcher first keeps OnCustomMessage from being
            // attached twice or left on a stale dispatcher.
            if (_dispatcher != null)
            {
                _dispatcher.CustomMessageReceived -= OnCustomMessage;
            }

            _dispatcher = dispatcher;

            if (_dispatcher != null)
            {
                _dispatcher.CustomMessageReceived += OnCustomMessage;
            }
        }

        /// <summary>
        /// Returns a shared empty array when nothing is queued; otherwise returns a copy and clears
        /// the queue.
        /// </summary>
        public static MitaEvent[] DrainPending(bool hostAuthority)
        {
            lock (_pendingLock)
            {
                if (_pending.Count == 0) return Array.Empty<MitaEvent>();
                var arr = _pending.ToArray();
                _pending.Clear();
                return arr;
            }
        }

        public static long LastSequence
        {
            get
            {
                // Read under the lock because SendEvent updates the counter inside it.
                lock (_pendingLock) return _nextEventSequence;
            }
        }

        /// <summary>
        /// Builds a replay set for one Mita from the newest cached event in each slot, ordered by
        /// sequence. For example, cached emotion #7, movement #3 and setState #5 come back as 3, 5,
        /// 7. Unknown or empty paths give an empty array.
        /// </summary>
        public static MitaEvent[] GetSnapshotEvents(string mitaPath)
        {
            if (string.IsNullOrEmpty(mitaPath))
            {
                return Array.Empty<MitaEvent>();
            }

            lock (_pendingLock)
            {
                if (!_latestEventsByMita.TryGetValue(mitaPath, out Dictionary<string, MitaEvent> latest) ||
                    latest == null ||
                    latest.Count == 0)
                {
                    return Array.Empty<MitaEvent>();
                }

                List<MitaEvent> events = new List<MitaEvent>(latest.Values);
                events.Sort((a, b) => a.sequence.CompareTo(b.sequence));
                return events.ToArray();
            }
        }

        /// <summary>
        /// Clears queued events, cached snapshots, applied watermarks and last move targets, and
        /// restarts numbering at 0, so sequences from the previous scene cannot block new ones.
        /// </summary>
        public static void ResetForScene(string sceneName)
        {
            lock (_pendingLock)
            {
                _pending.Clear();
                _latestEventsByMita.Clear();
                _lastAppliedSequenceByMita.Clear();
                _lastMoveTargetByMita.Clear();
                _nextEventSequence = 0L;
            }
        }

        /// <summary>
        /// Drops only the receive-side watermarks, so the next event from any sender is applied
        /// whatever its sequence.
        /// </summary>
        public static void ResetAppliedSequences()
        {
            lock (_pendingLock)
            {
                _lastAppliedSequenceByMita.Clear();
            }
        }

        /// <summary>
        /// Builds the event directly rather than through a Harmony prefix, but SendEvent still
        /// drops it unless this peer is authoritative.
        /// </summary>
        public static void SendSetState(string mitaPath, int stateId)
        {
            SendEvent(CreateEvent(mitaPath, "setState", null, stateId));
        }

        public static void SendMoveToNode(string mitaPath, string targetPath, Vector3 targetPosition)
        {
            SendMoveToNode(mitaPath, targetPath, null, targetPosition);
        }

        /// <summary>
        /// intValue carries a hash of the target (see StableNodeId) and targetPosition the raw
        /// coordinates. targetPlayerId is set when the target is a player rather than a scene node.
        /// </summary>
        public static void SendMoveToNode(string mitaPath, string targetPath, string targetPlayerId, Vector3 targetPosition)
        {
            MitaEvent evt = CreateEvent(
                mitaPath,
                "moveToNode",
                targetPath,
                StableNodeId(targetPath, targetPosition));
            evt.targetPlayerId = targetPlayerId;
            evt.targetPosition = NetVector3.FromUnity(targetPosition);
            SendEvent(evt);
        }

        /// <summary>
        /// Stamps the local id and active scene so receivers can reject their own echoes and events
        /// from another scene. The sequence stays 0 for SendEvent to assign.
        /// </summary>
        private static MitaEvent CreateEvent(string mitaPath, string kind, string stringValue, int intValue)
        {
            return new MitaEvent
            {
                senderId = _localPlayerId,
                sceneName = SceneManager.GetActiveScene().name,
                mitaPath = mitaPath,
                kind = kind,
                stringValue = stringValue,
                intValue = intValue
            };
        }

        private static void Record(string mitaPath, string kind, string stringValue = null, int intValue = 0)
        {
            // An early exit that skips building the event. SendEvent repeats the same check for
            // callers that bypass Record.
            if ((!MitaHost.IsHost && !MitaHost.IsScene5SharedMode) || _applyingHostEventDepth > 0) return;
            SendEvent(CreateEvent(mitaPath, kind, stringValue, intValue));
        }

        private static void SendEvent(MitaEvent ev)
        {
            // Non-authoritative peers send nothing, and neither do calls made while a received
            // event is being applied.
            if (ev == null || ((!MitaHost.IsHost && !MitaHost.IsScene5SharedMode) || _applyingHostEventDepth > 0)) return;
            RpcDispatcher dispatcher = _dispatcher;
            lock (_pendingLock)
            {
                // A new event gets the next number; with the counter at 4 it gets 5. A preset
                // higher sequence such as 9 moves the counter up to 9, so later events keep
                // increasing.
                if (ev.sequence <= 0)
                {
                    ev.sequence = ++_nextEventSequence;
                }
                else if (ev.sequence > _nextEventSequence)
                {
                    _nextEventSequence = ev.sequence;
                }
                // The event is cached before sending, so the snapshot includes it even if the send
                // below fails.
                CacheLatestEvent(ev);
            }

            if (dispatcher == null)
            {
                // Stashed for the next drain; not lost.
                lock (_pendingLock)
                {
                    if (_pending.Count >= 256) _pending.RemoveAt(0);
                    _pending.Add(ev);
                }
                return;
            }

            try
            {
                // Serialization or send errors are logged and swallowed. The event stays cached
                // but is not queued for a retry.
                string json = JsonSerializer.Serialize(ev, JsonOptions);
                dispatcher.SendCustom(MitaRpcEvent, json);
                DiagnosticLog.Verbose(
                    "MitaEventSync: sent " +
                    (MitaHost.IsHost ? "host" : "peer") +
                    " RPC kind='" + ev.kind + "' path='" + ev.mitaPath +
                    "' sequence=" + ev.sequence + ".");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("MitaEventSync: failed to send '" + ev.kind + "': " + ex.Message);
            }
        }

        private static void OnCustomMessage(string eventName, string json)
        {
            if (eventName != MitaRpcEvent) return;
            try
            {
                MitaEvent ev = JsonSerializer.Deserialize<MitaEvent>(json, JsonOptions);
                // In shared mode, an event from any other peer is accepted. Otherwise only a
                // non-host peer accepts events, and only from the known host id.
                bool hostAuthority = MitaHost.IsScene5SharedMode;
                // Events missing a kind, path or sender, or sent by this peer, are dropped before
                // any scene check.
                if (ev == null ||
                    string.IsNullOrEmpty(ev.kind) ||
                    string.IsNullOrEmpty(ev.mitaPath) ||
                    string.IsNullOrEmpty(ev.senderId) ||
                    ev.senderId == _localPlayerId ||
                    (!hostAuthority && (MitaHost.IsHost ||
                     string.IsNullOrEmpty(MitaHost.HostPlayerId) ||
                     ev.senderId != MitaHost.HostPlayerId)))
                    return;
                // An event without a scene name is applied whatever the local scene is; one naming
                // another scene is ignored.
                if (!string.IsNullOrEmpty(ev.sceneName))
                {
                    string localSceneName = SceneManager.GetActiveScene().name;
                    if (ev.sceneName != localSceneName)
                    {
                        return;
                    }
                }

                ApplyLiveEvent(ev);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("MitaEventSync: receive failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Drops stale or duplicate events per sender and Mita. With lastApplied 7 for a key,
        /// sequence 7 or lower is skipped, while 8 is applied and becomes the new mark. Events with
        /// sequence 0 or less bypass the check.
        /// </summary>
        public static void ApplyLiveEvent(MitaEvent ev)
        {
            if (ev == null)
            {
                return;
            }

            if (ev.sequence > 0)
            {
                lock (_pendingLock)
                {
                    string key = SequenceKey(ev.senderId, ev.mitaPath);
                    if (_lastAppliedSequenceByMita.TryGetValue(key, out long lastApplied) &&
                        ev.sequence <= lastApplied)
                    {
                        return;
                    }

                    // The mark is raised before applying, so an event that throws inside
                    // ApplyEvent is not applied again.
                    _lastAppliedSequenceByMita[key] = ev.sequence;
                }
            }

            ApplyEvent(ev);
        }

        /// <summary>
        /// Replays only the events for this path, in sequence order, by calling ApplyEvent
        /// directly, so snapshot events skip the watermark check.
        /// </summary>
        public static void ApplySnapshotEvents(string mitaPath, MitaEvent[] events, long lastEventSequence)
        {
            if (!string.IsNullOrEmpty(mitaPath) && events != null && events.Length > 0)
            {
                List<MitaEvent> ordered = new List<MitaEvent>();
                for (int i = 0; i < events.Length; i++)
                {
                    MitaEvent ev = events[i];
                    if (ev != null && ev.mitaPath == mitaPath)
                    {
                        ordered.Add(ev);
                    }
                }

                ordered.Sort((a, b) => a.sequence.CompareTo(b.sequence));
                for (int i = 0; i < ordered.Count; i++)
                {
                    ApplyEvent(ordered[i]);
                }
            }

            // Then raises the host's watermark for this Mita to lastEventSequence, never lowering
            // it, so live events the snapshot already covers are dropped. With 12 here, a late
            // live 11 is ignored and 13 applies.
            if (string.IsNullOrEmpty(mitaPath) || lastEventSequence <= 0)
            {
                return;
            }

            lock (_pendingLock)
            {
                // Keyed on HostPlayerId, so this matches the key ApplyLiveEvent uses only for
                // events the host sent.
                string key = SequenceKey(MitaHost.HostPlayerId, mitaPath);
                if (!_lastAppliedSequenceByMita.TryGetValue(key, out long lastApplied) ||
                    lastEventSequence > lastApplied)
                {
                    _lastAppliedSequenceByMita[key] = lastEventSequence;
                }
            }
        }

        private static void CacheLatestEvent(MitaEvent ev)
        {
            // Callers hold _pendingLock. Events with no path are not cached.
            string mitaPath = ev.mitaPath ?? "";
            if (mitaPath.Length == 0)
            {
                return;
            }

            if (!_latestEventsByMita.TryGetValue(mitaPath, out Dictionary<string, MitaEvent> latest) ||
                latest == null)
            {
                latest = new Dictionary<string, MitaEvent>();
                _latestEventsByMita[mitaPath] = latest;
            }

            // Kinds that overwrite each other share a slot, so only the last one is kept. For
            // example, faceEmotion followed by faceEmotionFastOff leaves just the off event in the
            // emotion slot. Any other kind, such as setState or mitaKnife, gets a slot under its
            // own name.
            string slot;
            switch (ev.kind)
            {
                case "faceEmotion":
                case "faceEmotionFast":
                case "faceEmotionOff":
                case "faceEmotionFastOff":
                    slot = "emotion";
                    break;
                case "faceLayer":
                case "faceLayerFast":
                    slot = "faceLayer";
                    break;
                case "stopWalking":
                case "moveToNode":
                    slot = "movement";
                    break;
                default:
                    slot = ev.kind ?? "";
                    break;
            }

            latest[slot] = ev;
        }

        // ---- Harmony patches ------------------------------------

        private static int PatchMethod(Type type, string methodName, Type[] args, string prefixName)
        {
            // Looks for an instance method of any visibility with exactly these parameter types.
            // Returns 1 when patched and 0 otherwise, so Initialize can add up the results.
            if (type == null) return 0;
            MethodInfo target = type.GetMethod(
                methodName,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null, args, null);
            if (target == null)
            {
                DiagnosticLog.Warning(
                    "MitaEventSync: " + type.Name + "." + methodName + " NOT FOUND.");
                return 0;
            }
            return PatchResolvedMethod(target, methodName, prefixName);
        }

        private static int PatchOptionalMethod(Type type, string methodName, Type[] args, string prefixName)
        {
            // Does the same lookup as PatchMethod but returns 0 without a warning when the method
            // is absent.
            if (type == null) return 0;
            MethodInfo target = type.GetMethod(
                methodName,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null, args, null);
            return target != null ? PatchResolvedMethod(target, methodName, prefixName) : 0;
        }

        private static int PatchResolvedMethod(MethodInfo target, string methodName, string prefixName)
        {
            // Prefixes are found by name among this class's non-public static methods, which is
            // why Initialize passes them with nameof.
            MethodInfo prefix = typeof(MitaEventSync).GetMethod(
                prefixName,
                BindingFlags.Static | BindingFlags.NonPublic);
            try
            {
                // Harmony exceptions are caught for each method, so one failed hook does not stop
                // the rest from being installed.
                _harmony.Patch(target,
                    prefix: new HarmonyMethod(prefix), postfix: null,
                    transpiler: null, finalizer: null);
                return 1;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(
                    "MitaEventSync: failed to patch " + methodName + ": " + ex.Message);
                return 0;
            }
        }

        // ---- Patch prefixes -------------------------------------
        // Each captures the instance + call args, records an
        // event (only on the authoritative side, no-op otherwise
        // via Record's guard), and returns whether the original
        // should run.

        private static string PathOf(Component component)
        {
            // The network path identifies the Mita across peers. A null component gives an empty
            // path, which CacheLatestEvent skips and receivers reject.
            return component == null ? "" : MitaBoneSync.GetNetworkPath(component.transform);
        }

        /// <summary>
        /// Harmony binds __instance and _name by parameter name, so these names must match the
        /// patched method's parameters.
        /// </summary>
        private static bool FaceEmotionPrefix(Component __instance, string _name)
        {
            Record(PathOf(__instance), "faceEmotion", _name, 0);
            return ShouldRunMitaCommand();
        }

        private static bool FaceEmotionFastPrefix(Component __instance, string _name)
        {
            Record(PathOf(__instance), "faceEmotionFast", _name, 0);
            return ShouldRunMitaCommand();
        }

        private static bool FaceEmotionOffPrefix(Component __instance)
        {
            Record(PathOf(__instance), "faceEmotionOff", null, 0);
            return ShouldRunMitaCommand();
        }

        private static bool FaceEmotionFastOffPrefix(Component __instance)
        {
            Record(PathOf(__instance), "faceEmotionFastOff", null, 0);
            return ShouldRunMitaCommand();
        }

        private static bool FaceLayerPrefix(Component __instance, int _index)
        {
            Record(PathOf(__instance), "faceLayer", null, _index);
            return ShouldRunMitaCommand();
        }

        private static bool FaceLayerFastPrefix(Component __instance, int _index)
        {
            Record(PathOf(__instance), "faceLayerFast", null, _index);
            return ShouldRunMitaCommand();
        }

        private static bool SetStatePrefix(Component __instance, int _stateId)
        {
            Record(PathOf(__instance), "setState", null, _stateId);
            return ShouldRunMitaCommand();
        }

        private static bool AiShraplyStopPrefix(Component __instance)
        {
            // Shares the movement slot with moveToNode, so a cached stop replaces any cached move
            // target.
            Record(PathOf(__instance), "stopWalking", null, 0);
            return ShouldRunMitaCommand();
        }

        private static bool MitaKnifePrefix(Component __instance)
        {
            Record(PathOf(__instance), "mitaKnife", null, 0);
            return ShouldRunMitaCommand();
        }

        /// <summary>
        /// On a non-authoritative peer this only decides whether the walk runs. On the
        /// authoritative side the original always runs, and a moveToNode is sent at most once per
        /// distinct target.
        /// </summary>
        private static bool AiWalkToTargetPrefix(Component __instance, object[] __args)
        {
            if (!MitaHost.IsHost && !MitaHost.IsScene5SharedMode)
            {
                return ShouldRunMitaCommand();
            }

            if (__args == null || __args.Length == 0)
            {
                return true;
            }

            Transform target = __args[0] as Transform;
            if (target == null)
            {
                return true;
            }

            string mitaPath = PathOf(__instance);
            // A player target is sent as its player id with an empty path, so StableNodeId falls
            // back to hashing the position. Any other target needs a path from LocalPlayerLocator,
            // or nothing is sent.
            string targetPlayer = MitaHost.ResolvePlayerIdForTransform(target);
            string targetPath = string.IsNullOrEmpty(targetPlayer) ? LocalPlayerLocator.GetPath(target) : "";
            if (string.IsNullOrEmpty(mitaPath) ||
                (string.IsNullOrEmpty(targetPath) && string.IsNullOrEmpty(targetPlayer)))
            {
                return true;
            }

            // The key combines scene and path, and player targets get a 'player:' prefix, so
            // repeat calls toward the same target send nothing. Walking to node A twice sends one
            // event; walking to A and then B sends two.
            string key = SceneManager.GetActiveScene().name + "\n" + mitaPath;
            string lastTarget;
            string effectiveTarget = string.IsNullOrEmpty(targetPlayer) ? targetPath : "player:" + targetPlayer;
            if (_lastMoveTargetByMita.TryGetValue(key, out lastTarget) &&
                string.Equals(lastTarget, effectiveTarget, StringComparison.Ordinal))
            {
                return true;
            }

            // Stored before sending, so a failed send is not retried for the same target.
            _lastMoveTargetByMita[key] = effectiveTarget;
            SendMoveToNode(mitaPath, targetPath, targetPlayer, target.position);
            return true;
        }

        /// <summary>
        /// Returning false from a Harmony prefix skips the original method, so peers without
        /// authority only run Mita commands that arrive through ApplyEvent.
        /// </summary>
        private static bool ShouldRunMitaCommand()
        {
            return MitaHost.IsHost ||
                   MitaHost.IsScene5SharedMode ||
                   _applyingHostEventDepth > 0;
        }

        private static string SequenceKey(string senderId, string mitaPath)
        {
            // The newline keeps sender and path apart within a single string key.
            return (senderId ?? string.Empty) + "\n" + (mitaPath ?? string.Empty);
        }

        // ---- Receive: apply a remote event ----------------------

        public static void ApplyEvent(MitaEvent ev)
        {
            if (ev == null || string.IsNullOrEmpty(ev.kind)) return;
            _applyingHostEventDepth++;
            try
            {
                DiagnosticLog.Verbose(
                    "MitaEventSync: applying host RPC kind='" + ev.kind +
                    "' path='" + ev.mitaPath + "' sequence=" + ev.sequence + ".");
                switch (ev.kind)
                {
                    case "faceEmotion":
                        InvokeMitaPerson(ev.mitaPath, "FaceEmotion", new object[] { ev.stringValue ?? "" });
                        break;
                    case "faceEmotionFast":
                        InvokeMitaPerson(ev.mitaPath, "FaceEmotionFast", new object[] { ev.stringValue ?? "" });
                        break;
                    case "faceEmotionOff":
                        InvokeMitaPerson(ev.mitaPath, "FaceEmotionFastOff", null);
                        break;
                    case "faceEmotionFastOff":
                        InvokeMitaPerson(ev.mitaPath, "FaceEmotionFastOff", null);
                        break;
                    case "faceLayer":
                        InvokeMitaPerson(ev.mitaPath, "FaceLayerFast", new object[] { ev.intValue });
                        break;
                    case "faceLayerFast":
                        InvokeMitaPerson(ev.mitaPath, "FaceLayerFast", new object[] { ev.intValue });
                        break;
                    case "setState":
                        InvokeMitaPerson(ev.mitaPath, "SetState", new object[] { ev.intValue });
                        break;
                    case "moveToNode":
                        ApplyMoveToNode(ev);
                        break;
                    case "stopWalking":
                        InvokeMitaPerson(ev.mitaPath, "AiShraplyStop", null);
                        break;
                    case "mitaKnife":
                        InvokeComponentMethod(ev.mitaPath, "Location5_World", "MitaKnife", null);
                        break;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("MitaEventSync.ApplyEvent('" + ev.kind + "') failed: " + ex.Message);
            }
            finally
            {
                _applyingHostEventDepth--;
            }
        }

        // The move target is only logged here; the position itself
        // follows from the authoritative position updates.
        private static void ApplyMoveToNode(MitaEvent ev)
        {
            GameObject mitaGo = FindByPath(ev.mitaPath);
            if (mitaGo == null) return;
            DiagnosticLog.Verbose(
                "MitaEventSync: received host move target for '" + ev.mitaPath +
                "'; awaiting authoritative position updates.");
        }

        // ---- Reflection helpers ---------------------------------

        private static void InvokeMitaPerson(string mitaPath, string methodName, object[] args)
        {
            // Finds the component by its type name on the object at the path, then picks the
            // method by name alone. If that name is overloaded, GetMethod throws
            // AmbiguousMatchException, which ApplyEvent catches and logs. A missing object,
            // component or method does nothing.
            if (string.IsNullOrEmpty(_mitaPersonTypeName)) return;
            GameObject go = FindByPath(mitaPath);
            if (go == null) return;
            Component person = go.GetComponent(_mitaPersonTypeName);
            if (person == null) return;
            MethodInfo m = person.GetType().GetMethod(
                methodName,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (m == null) return;
            m.Invoke(person, args);
        }

        /// <summary>
        /// Uses only the first component whose simple type name matches, and stops there even if
        /// that component lacks the method. Parameter types come from the runtime types of args.
        /// </summary>
        private static void InvokeComponentMethod(string objectPath, string typeName, string methodName, object[] args)
        {
            if (string.IsNullOrEmpty(typeName) || string.IsNullOrEmpty(methodName)) return;
            GameObject go = FindByPath(objectPath);
            if (go == null) return;
            Component[] components;
            try { components = go.GetComponents<Component>(); }
            catch { return; }
            if (components == null) return;
            for (int i = 0; i < components.Length; i++)
            {
                Component component = components[i];
                if (component == null) continue;
                if (!string.Equals(component.GetType().Name, typeName, StringComparison.Ordinal))
                {
                    continue;
                }

                MethodInfo method = component.GetType().GetMethod(
                    methodName,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null,
                    args == null ? Type.EmptyTypes : GetArgumentTypes(args),
                    null);
                if (method == null) return;
                method.Invoke(component, args);
                return;
            }
        }

        /// <summary>
        /// Null arguments are matched as object, so a method whose parameter has a more specific
        /// type will not be found for them.
        /// </summary>
        private static Type[] GetArgumentTypes(object[] args)
        {
            Type[] types = new Type[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                types[i] = args[i] != null ? args[i].GetType() : typeof(object);
            }
            return types;
        }

        private static GameObject FindByPath(string path)
        {
            // Tries the controller's own resolution first and falls back to the bone-sync path
            // lookup.
            return MitaController.ResolveLocalMitaGameObject(path) ?? MitaBoneSync.FindGameObjectByNetworkPath(path);
        }

        // Returns a stable identifier for a target — if the
        // caller gave us a scene path use that, otherwise hash
        // the position. Both sides compute the same hash from the
        // same inputs as long as the rounding matches.
        private static int StableNodeId(string targetPath, Vector3 position)
        {
            // Rounding to one decimal with invariant formatting makes the key the same on every
            // machine; for example, (1.234, 0, -2.26) becomes '1.2,0,-2.3'.
            string key = !string.IsNullOrEmpty(targetPath)
                ? targetPath
                : (Math.Round(position.x, 1).ToString(CultureInfo.InvariantCulture) + "," +
                   Math.Round(position.y, 1).ToString(CultureInfo.InvariantCulture) + "," +
                   Math.Round(position.z, 1).ToString(CultureInfo.InvariantCulture));
            // Computes a 32-bit FNV-1a hash over the key's UTF-16 characters. unchecked lets the
            // multiply wrap, and the cast to int can give a negative result.
            unchecked
            {
                uint hash = 2166136261u;
                for (int i = 0; i < key.Length; i++)
                {
                    hash ^= key[i];
                    hash *= 16777619;
                }
                return (int)hash;
            }
        }

        /// <summary>
        /// Scans every loaded assembly and returns the first match; exceptions from any one
        /// assembly are swallowed.
        /// </summary>
        private static Type FindType(string name)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                try
                {
                    Type t = assemblies[i].GetType(name, false);
                    if (t != null) return t;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Last target sent for each scene and Mita, used by AiWalkToTargetPrefix to suppress
        /// repeats. It is accessed without _pendingLock.
        /// </summary>
        private static readonly Dictionary<string, string> _lastMoveTargetByMita =
            new Dictionary<string, string>();
        /// <summary>
        /// Maps each Mita path to the newest event in each slot. CacheLatestEvent fills it and
        /// GetSnapshotEvents reads it.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, MitaEvent>> _latestEventsByMita =
            new Dictionary<string, Dictionary<string, MitaEvent>>();
        /// <summary>
        /// Highest applied sequence for each SequenceKey(sender, path).
        /// </summary>
        private static readonly Dictionary<string, long> _lastAppliedSequenceByMita =
            new Dictionary<string, long>();

        /// <summary>
        /// IncludeFields makes public fields take part in serialization, and names match
        /// case-insensitively when reading.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            IncludeFields = true,
            PropertyNameCaseInsensitive = true,
        };
        /// <summary>
        /// Stays empty until Configure runs, so events created earlier carry an empty senderId,
        /// which receivers reject.
        /// </summary>
        private static string _localPlayerId = "";
    }
}
