/*
 * Hooks the game's World.Awake at runtime with a Harmony postfix found through reflection, and
 * treats each call as the signal that a new world has started. The postfix runs a fixed sequence
 * of per-world resets across the mod's caches, scanners and sync helpers. Each reset is wrapped on
 * its own, so a failure is logged and the rest still run. The sequence ends by removing every item
 * from the local player's inventory through the game's own RemoveKeyItem. A shared flag is raised
 * during that clearing so those removals can be told apart from normal inventory changes.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MiSideMultiplayer
{
    /// <summary>
    /// Detects world transitions via a World.Awake postfix and resets
    /// per-world caches and the local inventory when a world activates.
    /// </summary>
    public static class WorldTransitionSync
    {
        /// <summary>
        /// Set before patching, so Initialize attempts the patch at most once, even when a later
        /// step fails and returns early.
        /// </summary>
        private static bool _initialized;
        private static HarmonyLib.Harmony? _harmony;

        // Track last known active world for comparison
        private static string? _lastWorldName;

        public static void Initialize(HarmonyLib.Harmony harmony)
        {
            if (_initialized) return;
            _initialized = true;
            _harmony = harmony;

            try
            {
                // World is looked up by name across the loaded assemblies. If it is missing, the
                // method logs a warning and leaves the game unpatched.
                var worldType = FindType("World");
                if (worldType == null) { DiagnosticLog.Warning("WorldTransitionSync: World type NOT FOUND."); return; }

                // Only a parameterless instance Awake matches, public or not.
                var awakeM = worldType.GetMethod("Awake", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (awakeM == null) { DiagnosticLog.Warning("WorldTransitionSync: World.Awake NOT FOUND."); return; }

                // The postfix is private, so it is fetched with NonPublic binding. Harmony passes
                // the patched World object in through the __instance parameter.
                var postfix = typeof(WorldTransitionSync).GetMethod(nameof(WorldAwakePostfix), BindingFlags.NonPublic | BindingFlags.Static);
                _harmony.Patch(awakeM, postfix: new HarmonyMethod(postfix));
                DiagnosticLog.Info("WorldTransitionSync: patched World.Awake.");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning($"WorldTransitionSync: init failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        // ------------------------------------------------------------------
        // World.Awake postfix — fires when a World component initialises
        // ------------------------------------------------------------------

        private static void WorldAwakePostfix(Component __instance)
        {
            try
            {
                // A null instance is logged as ?, and the resets below still run.
                var worldName = __instance != null ? __instance.gameObject.name : "?";
                _lastWorldName = worldName;

                DiagnosticLog.Info($"WorldTransitionSync: world activated — '{worldName}' in scene '{SceneManager.GetActiveScene().name}'.");

                // The steps run in this order. Each one has its own try, so an exception in one is
                // logged and the next still runs.
                try { MitaPlayerOverride.RestoreSwap(); } catch (Exception ex) { DiagnosticLog.Warning($"WorldTransitionSync: RestoreSwap failed: {ex.Message}"); }
                try { MitaSceneCache.Invalidate(); } catch (Exception ex) { DiagnosticLog.Warning($"WorldTransitionSync: MitaSceneCache.Invalidate failed: {ex.Message}"); }
                try { WorldOccupancyGuard.Invalidate(); } catch (Exception ex) { DiagnosticLog.Warning($"WorldTransitionSync: WorldOccupancyGuard.Invalidate failed: {ex.Message}"); }
                try { MitaGazeState.ClearAll(); } catch (Exception ex) { DiagnosticLog.Warning($"WorldTransitionSync: MitaGazeState.ClearAll failed: {ex.Message}"); }
                try { MitaSampler.ForceRescan(); } catch (Exception ex) { DiagnosticLog.Warning($"WorldTransitionSync: MitaSampler.ForceRescan failed: {ex.Message}"); }
                try { MitaController.ForceRescan(); } catch (Exception ex) { DiagnosticLog.Warning($"WorldTransitionSync: MitaController.ForceRescan failed: {ex.Message}"); }
                try { WorldObjectRegistry.ForceRescan(); } catch (Exception ex) { DiagnosticLog.Warning($"WorldTransitionSync: WorldObjectRegistry.ForceRescan failed: {ex.Message}"); }
                try { WorldStoryObjectRegistry.ForceRescan(); } catch (Exception ex) { DiagnosticLog.Warning($"WorldTransitionSync: WorldStoryObjectRegistry.ForceRescan failed: {ex.Message}"); }
                try { WorldDoorSync.ResetCachesForWorldChange(); } catch (Exception ex) { DiagnosticLog.Warning($"WorldTransitionSync: WorldDoorSync reset failed: {ex.Message}"); }
                try { WorldStoryObjectSync.ResetCachesForWorldChange(); } catch (Exception ex) { DiagnosticLog.Warning($"WorldTransitionSync: WorldStoryObjectSync reset failed: {ex.Message}"); }
                try { InventorySharingController.ForceCacheClear(); } catch (Exception ex) { DiagnosticLog.Warning($"WorldTransitionSync: InventorySharingController.ForceCacheClear failed: {ex.Message}"); }
                // Physically drop locally-owned items too. BulkClearingInventory
                // is set while clearing so the resulting removals are not
                // treated as normal inventory updates.
                try { ClearLocalInventory(); } catch (Exception ex) { DiagnosticLog.Warning($"WorldTransitionSync: ClearLocalInventory failed: {ex.Message}"); }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning($"WorldTransitionSync postfix failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Physically removes every item currently in the local player's
        /// inventory via GameController.RemoveKeyItem. The keyItems list is
        /// read through SysaRel.Fields, and removal goes through the game's
        /// own RemoveKeyItem.
        /// </summary>
        private static void ClearLocalInventory()
        {
            // Locate the scene's GameController by tag, falling back to its name.
            GameObject? goRoot = null;
            // FindWithTag throws when the tag is not defined. Each lookup therefore swallows
            // exceptions and falls through to the search by name.
            try { goRoot = GameObject.FindWithTag("GameController"); } catch { }
            if (goRoot == null) { try { goRoot = GameObject.Find("GameController"); } catch { } }
            if (goRoot == null) return;

            GameController? gc = goRoot.GetComponent<GameController>();
            // If the GameController object or component is missing, there is nothing to clear, and
            // the method returns without logging.
            if (gc == null) return;

            bool keyItemsExists = false;
            // The field's existence is checked first, so a missing field ends with one clear
            // warning rather than a failed ReadRef.
            try { keyItemsExists = MiSideMultiplayer.API.SysaRel.Fields.Exists(gc, "keyItems"); }
            catch (Exception ex) { DiagnosticLog.Warning($"ClearLocalInventory: Fields.Exists failed: {ex.Message}"); }
            if (!keyItemsExists)
            {
                DiagnosticLog.Warning("WorldTransitionSync: GameController.keyItems field not found natively — cannot clear inventory via RemoveKeyItem.");
                return;
            }

            Il2CppSystem.Collections.Generic.List<GameObject>? list = null;
            try { list = MiSideMultiplayer.API.SysaRel.Fields.ReadRef<Il2CppSystem.Collections.Generic.List<GameObject>>(gc, "keyItems"); }
            catch (Exception ex) { DiagnosticLog.Warning($"ClearLocalInventory: Fields.ReadRef threw: {ex.Message}"); }
            if (list == null)
            {
                DiagnosticLog.Warning("WorldTransitionSync: keyItems present but ReadRef returned null — cannot clear inventory via RemoveKeyItem.");
                return;
            }

            int count = 0;
            // If reading Count fails, count stays 0, which ends the method the same way as an
            // empty list.
            try { count = list.Count; }
            catch (Exception ex) { DiagnosticLog.Warning($"ClearLocalInventory: Count threw: {ex.Message}"); }
            if (count == 0) return;

            // Backwards walk — RemoveKeyItem mutates the underlying list as it
            // removes, so indices must not shift under the iteration.
            InventorySharingController.BulkClearingInventory = true;
            try
            {
                // count is captured once before the loop and each index is read fresh. Null
                // entries and per-item failures are skipped without stopping the walk.
                for (int i = count - 1; i >= 0; i--)
                {
                    GameObject? item = null;
                    try { item = list[i]; } catch (Exception ex) { DiagnosticLog.Warning($"ClearLocalInventory: indexer threw at {i}: {ex.Message}"); continue; }
                    if (item == null) continue;
                    try { gc.RemoveKeyItem(item); } catch (Exception ex) { DiagnosticLog.Warning($"ClearLocalInventory: RemoveKeyItem threw: {ex.Message}"); }
                }
            }
            finally
            {
                // The finally makes sure the flag drops even if something escapes the loop, so
                // later inventory changes are handled normally again.
                InventorySharingController.BulkClearingInventory = false;
            }

            // The logged number is the list size read before the loop, not the number of
            // successful removals.
            DiagnosticLog.Info($"WorldTransitionSync: cleared {count} inventory item(s) on world change.");
        }

        // ------------------------------------------------------------------
        // Utilities
        // ------------------------------------------------------------------

        private static Type? FindType(string name)
        {
            // Assembly.GetType with a bare name matches only a type with exactly that full name.
            // The first assembly in load order that has it wins, and assemblies that throw are
            // skipped.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                try { var t = asm.GetType(name, false); if (t != null) return t; } catch { }
            return null;
        }
    }
}
