using System;
using System.Collections.Generic;
using System.Text.Json;
using MiSideMultiplayer.Runtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MiSideMultiplayer
{
    /// <summary>
    /// The host's door snapshot: every door of the World (a node whose name contains "Door", such as
    /// Scene 5's BasementDoorFrame and its BasementDoor) goes out as a WorldDoorState with its local
    /// rotation, and the other peers turn their doors to match. The loading pipeline asks for it
    /// (ActorHandshakeStage) while the destination is still held in SceneLoading, so the host sends
    /// it once that scene's World exists, and a client keeps the states until it is there too.
    /// </summary>
    public static class WorldDoorSync
    {
        public const string DoorSnapshotEvent = "miside.world.door.snapshot";
        private const string DoorNamePart = "Door";
        private const string LoadingSceneName = "SceneLoading";
        // A door turned further than this from its rotation when the world started is open.
        private const float OpenAngleDegrees = 1f;

        private static readonly JsonSerializerOptions JsonOptions =
            new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true };

        private static RpcDispatcher _dispatcher;
        private static string _localPlayerId;
        /// <summary>Host: the scene whose doors are still to be sent.</summary>
        private static string _pendingSnapshotScene;
        /// <summary>Client: the host's states, kept until their scene's World exists here.</summary>
        private static WorldDoorState[] _pendingStates;
        private static readonly Dictionary<string, Transform> _doors = new Dictionary<string, Transform>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Quaternion> _closedRotations = new Dictionary<string, Quaternion>(StringComparer.Ordinal);
        private static int _doorsVersion = -1;

        public static void Configure(RpcDispatcher dispatcher, string localPlayerId)
        {
            if (_dispatcher != null) _dispatcher.CustomMessageReceived -= OnCustomMessage;
            _dispatcher = dispatcher;
            _localPlayerId = localPlayerId ?? string.Empty;
            if (_dispatcher != null) _dispatcher.CustomMessageReceived += OnCustomMessage;
        }

        /// <summary>Host only: sends the doors of the loading destination as soon as its World exists.</summary>
        public static void BroadcastSnapshot()
        {
            if (_dispatcher == null || !MitaHost.IsHost) return;
            _pendingSnapshotScene = MultiplayerLoadingScene.TargetSceneName ?? SceneManager.GetActiveScene().name;
            TrySendSnapshot();
        }

        /// <summary>
        /// Called on World.Awake: forgets the old world's doors and takes the new world's door
        /// rotations as their closed ones. Pending snapshots are kept; they name their own scene.
        /// </summary>
        public static void ResetCachesForWorldChange()
        {
            _doors.Clear();
            _closedRotations.Clear();
            _doorsVersion = -1;
            RefreshDoors();
        }

        /// <summary>Every frame: sends or applies a snapshot that waits for its World.</summary>
        public static void Tick()
        {
            if (_pendingSnapshotScene != null) TrySendSnapshot();
            if (_pendingStates != null) TryApplyPending();
        }

        private static bool IsWorldReady(string sceneName)
        {
            return string.Equals(SceneManager.GetActiveScene().name, sceneName, StringComparison.Ordinal) &&
                   GameObject.Find("World") != null;
        }

        private static void RefreshDoors()
        {
            List<KeyValuePair<string, GameObject>> nodes = WorldObjectRegistry.Nodes;
            if (_doorsVersion == WorldObjectRegistry.Version) return;
            _doorsVersion = WorldObjectRegistry.Version;
            _doors.Clear();
            for (int i = 0; i < nodes.Count; i++)
            {
                GameObject go = nodes[i].Value;
                if (go == null || go.name.IndexOf(DoorNamePart, StringComparison.OrdinalIgnoreCase) < 0) continue;
                _doors[nodes[i].Key] = go.transform;
                _closedRotations.TryAdd(nodes[i].Key, go.transform.localRotation);
            }
        }

        private static void TrySendSnapshot()
        {
            try
            {
                string scene = _pendingSnapshotScene;
                if (_dispatcher == null || !IsWorldReady(scene)) return;
                _pendingSnapshotScene = null;
                RefreshDoors();
                var states = new List<WorldDoorState>(_doors.Count);
                int open = 0;
                foreach (KeyValuePair<string, Transform> door in _doors)
                {
                    if (door.Value == null) continue;
                    Quaternion rotation = door.Value.localRotation;
                    bool isOpen = _closedRotations.TryGetValue(door.Key, out Quaternion closed) &&
                                  Quaternion.Angle(closed, rotation) > OpenAngleDegrees;
                    if (isOpen) open++;
                    states.Add(new WorldDoorState
                    {
                        senderId = _localPlayerId,
                        sceneName = scene,
                        path = door.Key,
                        isOpen = isOpen,
                        localRotation = NetQuaternion.FromUnity(rotation)
                    });
                }
                _dispatcher.SendCustom(DoorSnapshotEvent, JsonSerializer.Serialize(states.ToArray(), JsonOptions));
                DiagnosticLog.Info("WorldDoorSync: sent door snapshot of " + states.Count + " door(s), " + open + " open, for '" + scene + "'.");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("WorldDoorSync: door snapshot failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static void OnCustomMessage(string eventName, string json)
        {
            if (eventName != DoorSnapshotEvent) return;
            try
            {
                WorldDoorState[] states = JsonSerializer.Deserialize<WorldDoorState[]>(json, JsonOptions);
                if (states == null || states.Length == 0 || states[0] == null) return;
                string sender = states[0].senderId;
                // Only the host's snapshot is applied, and never our own echo.
                if (string.IsNullOrEmpty(sender) || sender == _localPlayerId || sender != MitaHost.HostPlayerId) return;
                _pendingStates = states;
                TryApplyPending();
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("WorldDoorSync: bad door snapshot: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static void TryApplyPending()
        {
            WorldDoorState[] states = _pendingStates;
            string scene = states[0].sceneName;
            string active = SceneManager.GetActiveScene().name;
            if (!IsWorldReady(scene))
            {
                // Still on the way there (the loading scene) keeps it; anywhere else drops it.
                if (!string.Equals(active, LoadingSceneName, StringComparison.Ordinal) && !string.Equals(active, scene, StringComparison.Ordinal))
                    _pendingStates = null;
                return;
            }
            _pendingStates = null;
            RefreshDoors();
            int applied = 0, open = 0;
            for (int i = 0; i < states.Length; i++)
            {
                WorldDoorState state = states[i];
                if (state == null || state.path == null || !_doors.TryGetValue(state.path, out Transform door) || door == null) continue;
                door.localRotation = state.localRotation.ToUnity();
                applied++;
                if (state.isOpen) open++;
            }
            DiagnosticLog.Info("WorldDoorSync: applied host door snapshot in '" + scene + "': " + applied + "/" + states.Length + " door(s), " + open + " open.");
        }
    }
}
