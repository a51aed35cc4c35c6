using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using MiSideMultiplayer.Runtime.Lobby;
using MiSideMultiplayer.Runtime.Sync;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MiSideMultiplayer
{
    /// <summary>
    /// The puppets of the other players in the local player's scene, made and moved from the
    /// states LocalPlayerSampler sends. A puppet goes when its player leaves, changes scene or
    /// falls silent, and all go when the session ends.
    /// </summary>
    public static class PuppetRegistry
    {
        /// <summary>A player silent this long (crashed, or stuck loading) loses its puppet.</summary>
        private const float StaleSeconds = 10f;

        private static readonly JsonSerializerOptions JsonOptions =
            new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true };

        private static readonly Dictionary<string, PuppetController> Puppets =
            new Dictionary<string, PuppetController>(StringComparer.Ordinal);

        /// <summary>
        /// Replaced, never changed, on every add and remove, so callers may enumerate it several
        /// times per frame while puppets come and go.
        /// </summary>
        private static PuppetController[] _snapshot = new PuppetController[0];

        private static RpcDispatcher _dispatcher;
        private static string _localPlayerId = "";
        private static string[] _visualRootCandidates = new string[0];

        public static IEnumerable<PuppetController> AllPuppets => _snapshot;

        /// <summary>
        /// visualRootCandidates is the Puppets.VisualRootCandidates setting: paths under the local
        /// player, separated by ',' or ';', the first that exists being copied as the body.
        /// </summary>
        public static void Configure(RpcDispatcher dispatcher, string localPlayerId, string visualRootCandidates)
        {
            _localPlayerId = localPlayerId ?? "";
            _visualRootCandidates = (visualRootCandidates ?? "")
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            if (ReferenceEquals(_dispatcher, dispatcher)) return;
            if (_dispatcher != null)
            {
                _dispatcher.CustomMessageReceived -= OnCustomMessage;
                _dispatcher.RemotePlayerLeft -= OnRemotePlayerLeft;
            }
            // Puppets fed by the old link would never hear of their players again.
            Clear();
            _dispatcher = dispatcher;
            if (_dispatcher != null)
            {
                _dispatcher.CustomMessageReceived += OnCustomMessage;
                _dispatcher.RemotePlayerLeft += OnRemotePlayerLeft;
            }
        }

        /// <summary>Every frame: drops the puppets that no longer belong here and moves the rest.</summary>
        public static void Tick()
        {
            if (Puppets.Count == 0) return;
            if (SessionController.Active == null)
            {
                Clear();
                return;
            }
            string scene = SceneManager.GetActiveScene().name;
            foreach (PuppetController puppet in _snapshot)
            {
                // A puppet dies with its scene when the local player loads another one.
                if (puppet.GameObject == null || puppet.SceneName != scene || puppet.SecondsSinceState > StaleSeconds)
                    Remove(puppet.PlayerId);
                else
                    puppet.Tick();
            }
        }

        /// <summary>Removes every puppet (session left, plug-in disposed).</summary>
        public static void Clear()
        {
            foreach (PuppetController puppet in _snapshot) puppet.Destroy();
            Puppets.Clear();
            _snapshot = new PuppetController[0];
        }

        private static void OnCustomMessage(string eventName, string json)
        {
            if (eventName != LocalPlayerSampler.StateEvent || SessionController.Active == null) return;
            RemotePlayerState state;
            try { state = JsonSerializer.Deserialize<RemotePlayerState>(json, JsonOptions); }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("PuppetRegistry: bad player state: " + ex.Message);
                return;
            }
            // The relay echoes our own states back.
            if (state == null || string.IsNullOrEmpty(state.playerId)
                || string.Equals(state.playerId, _localPlayerId, StringComparison.Ordinal))
                return;

            Puppets.TryGetValue(state.playerId, out PuppetController puppet);
            if (!string.Equals(state.sceneName, SceneManager.GetActiveScene().name, StringComparison.Ordinal))
            {
                if (puppet != null) Remove(state.playerId);
                return;
            }
            if (puppet != null && puppet.GameObject != null)
            {
                puppet.Apply(state);
                return;
            }
            // Without a local player there is no rig to copy; the next state tries again.
            Transform local = LocalPlayerLocator.FindHardcodedPlayerPath();
            if (local == null) return;
            if (puppet != null) Remove(state.playerId);
            Puppets[state.playerId] = new PuppetController(state, local, _visualRootCandidates);
            _snapshot = Puppets.Values.ToArray();
        }

        private static void OnRemotePlayerLeft(string playerId)
        {
            if (playerId != null) Remove(playerId);
        }

        private static void Remove(string playerId)
        {
            if (!Puppets.TryGetValue(playerId, out PuppetController puppet)) return;
            Puppets.Remove(playerId);
            _snapshot = Puppets.Values.ToArray();
            puppet.Destroy();
        }
    }
}
