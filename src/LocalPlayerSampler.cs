using System;
using System.Text.Json;
using MiSideMultiplayer.Runtime.Lobby;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MiSideMultiplayer.Runtime.Sync
{
    /// <summary>
    /// Sends the local player's state (scene, pose, held item) to the room during a session, for
    /// the other players' puppets (PuppetRegistry).
    /// </summary>
    public static class LocalPlayerSampler
    {
        public const string StateEvent = "miside.player.state";

        /// <summary>About 10 states per second.</summary>
        private const float SendIntervalSeconds = 0.1f;

        private static readonly JsonSerializerOptions JsonOptions =
            new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true };

        private static RpcDispatcher _dispatcher;
        private static string _localPlayerId = "";
        private static float _nextSendTime;

        public static void Configure(RpcDispatcher dispatcher, string localPlayerId)
        {
            _dispatcher = dispatcher;
            _localPlayerId = localPlayerId ?? "";
            _nextSendTime = 0f;
        }

        /// <summary>Every frame; sends at the steady rate.</summary>
        public static void Tick()
        {
            // Unscaled time keeps the rate while the game is paused.
            if (Time.unscaledTime < _nextSendTime) return;
            SendSnapshotNow();
        }

        /// <summary>Sends at once (ActorSetupStage) and restarts the rate from now.</summary>
        public static void SendSnapshotNow()
        {
            _nextSendTime = Time.unscaledTime + SendIntervalSeconds;
            RpcDispatcher dispatcher = _dispatcher;
            if (dispatcher == null || SessionController.Active == null) return;
            Transform local = LocalPlayerLocator.FindHardcodedPlayerPath();
            if (local == null) return;

            try
            {
                PlayerMove move = local.GetComponent<PlayerMove>();
                GameObject item = move != null ? move.item : null;
                RemotePlayerState state = new RemotePlayerState
                {
                    playerId = _localPlayerId,
                    displayName = MiSideMultiplayerPlugin.GetDisplayName(),
                    sceneName = SceneManager.GetActiveScene().name,
                    position = NetVector3.FromUnity(local.position),
                    rotation = NetQuaternion.FromUnity(local.rotation),
                    heldItemName = item != null ? item.name : "",
                    heldItemHidden = move != null && move.hideItem
                };
                dispatcher.SendCustom(StateEvent, JsonSerializer.Serialize(state, JsonOptions));
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("LocalPlayerSampler: send failed: " + ex.Message);
            }
        }
    }
}
