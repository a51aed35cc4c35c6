using System;
using System.Reflection;
using System.Text.Json;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MiSideMultiplayer
{
    /// <summary>
    /// Shares key-item pickups and drops (GameController.AddKeyItem / RemoveKeyItem) with the other
    /// peers, so that every peer knows who holds the Scene 5 basement key: its holder owns the
    /// basement door in WorldStoryObjectSync. Nothing is sent while WorldTransitionSync empties the
    /// inventory on a world change (BulkClearingInventory); every peer forgets the owner then anyway
    /// (ForceCacheClear).
    /// </summary>
    public static class InventorySharingController
    {
        public const string KeyItemEvent = "miside.inventory.keyitem";
        private const string BasementKeyScene = "Scene 5 - StartHorror";
        // Key items of Scene 5 whose name holds this are the basement key.
        private const string BasementKeyNamePart = "Key";

        private static readonly JsonSerializerOptions JsonOptions =
            new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true };

        private static bool _initialized;
        private static RpcDispatcher _dispatcher;
        private static string _localPlayerId;

        /// <summary>The field names are the wire format.</summary>
        private sealed class KeyItemMessage
        {
            public string playerId;
            public string sceneName;
            public string itemName;
            public bool held;
        }

        public static bool BulkClearingInventory { get; set; }

        /// <summary>Null while nobody holds the Scene 5 basement key.</summary>
        public static string Scene5BasementKeyOwnerId { get; private set; }

        public static void Initialize(Harmony harmony)
        {
            if (_initialized || harmony == null) return;
            // Set before patching, so a failed patch is not retried.
            _initialized = true;
            PatchKeyItemMethod(harmony, "AddKeyItem", nameof(AddKeyItemPostfix));
            PatchKeyItemMethod(harmony, "RemoveKeyItem", nameof(RemoveKeyItemPostfix));
        }

        private static void PatchKeyItemMethod(Harmony harmony, string name, string postfixName)
        {
            try
            {
                MethodInfo target = typeof(GameController).GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(GameObject) }, null);
                if (target == null)
                {
                    DiagnosticLog.Warning("InventorySharingController: GameController." + name + "(GameObject) not found; key items are not shared.");
                    return;
                }
                harmony.Patch(target, postfix: new HarmonyMethod(typeof(InventorySharingController).GetMethod(postfixName, BindingFlags.Static | BindingFlags.NonPublic)));
                DiagnosticLog.Info("InventorySharingController: patched GameController." + name + ".");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("InventorySharingController: patching GameController." + name + " failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        public static void Configure(RpcDispatcher dispatcher, string localPlayerId)
        {
            if (_dispatcher != null)
            {
                _dispatcher.CustomMessageReceived -= OnCustomMessage;
                _dispatcher.RemotePlayerLeft -= OnRemotePlayerLeft;
            }
            _dispatcher = dispatcher;
            _localPlayerId = localPlayerId ?? string.Empty;
            if (_dispatcher != null)
            {
                _dispatcher.CustomMessageReceived += OnCustomMessage;
                _dispatcher.RemotePlayerLeft += OnRemotePlayerLeft;
            }
        }

        /// <summary>A new world starts with empty inventories on every peer.</summary>
        public static void ForceCacheClear()
        {
            if (Scene5BasementKeyOwnerId != null)
                DiagnosticLog.Info("InventorySharingController: basement key owner '" + Scene5BasementKeyOwnerId + "' cleared for the world change.");
            Scene5BasementKeyOwnerId = null;
        }

        // The game's parameter name is not relied on: __0 is the item.
        private static void AddKeyItemPostfix(GameObject __0) => OnLocalKeyItemChanged(__0, true);

        private static void RemoveKeyItemPostfix(GameObject __0) => OnLocalKeyItemChanged(__0, false);

        private static void OnLocalKeyItemChanged(GameObject item, bool held)
        {
            if (item == null || BulkClearingInventory) return;
            try
            {
                var message = new KeyItemMessage
                {
                    playerId = _localPlayerId ?? string.Empty,
                    sceneName = SceneManager.GetActiveScene().name,
                    itemName = item.name,
                    held = held
                };
                Apply(message);
                if (_dispatcher != null) _dispatcher.SendCustom(KeyItemEvent, JsonSerializer.Serialize(message, JsonOptions));
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("InventorySharingController: sharing a key item failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static void OnCustomMessage(string eventName, string json)
        {
            if (eventName != KeyItemEvent) return;
            try
            {
                KeyItemMessage message = JsonSerializer.Deserialize<KeyItemMessage>(json, JsonOptions);
                // The relay echoes our own message; it was applied when sent.
                if (message == null || string.IsNullOrEmpty(message.playerId) || message.playerId == _localPlayerId) return;
                Apply(message);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("InventorySharingController: bad key-item message: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static void Apply(KeyItemMessage message)
        {
            if (message.sceneName != BasementKeyScene || message.itemName == null ||
                message.itemName.IndexOf(BasementKeyNamePart, StringComparison.OrdinalIgnoreCase) < 0)
                return;
            if (message.held) Scene5BasementKeyOwnerId = message.playerId;
            else if (Scene5BasementKeyOwnerId == message.playerId) Scene5BasementKeyOwnerId = null;
            else return;
            DiagnosticLog.Info("InventorySharingController: '" + message.playerId + "' " + (message.held ? "took" : "dropped") +
                " the basement key '" + message.itemName + "'; door owner is now '" + (Scene5BasementKeyOwnerId ?? "<host>") + "'.");
        }

        /// <summary>A holder who leaves takes the key with them; the door goes back to the host.</summary>
        private static void OnRemotePlayerLeft(string playerId)
        {
            if (string.IsNullOrEmpty(playerId) || Scene5BasementKeyOwnerId != playerId) return;
            Scene5BasementKeyOwnerId = null;
            DiagnosticLog.Info("InventorySharingController: basement key holder '" + playerId + "' left; door owner is the host again.");
        }
    }
}
