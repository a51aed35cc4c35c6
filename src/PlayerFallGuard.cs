/*
 * Teleports the local player back to a safe point once they have stayed below a fixed height for a
 * while. Initialize arms the guard and resets its state, and Tick is then called repeatedly; Tick
 * does nothing until Initialize has run. Each tick records the latest position at or above the
 * threshold as a fallback. Once both the dwell time and the cooldown have passed, Tick asks
 * TryRescue for a target. TryRescue tries World spawn points, then the World root, then that
 * remembered position, before ApplyRespawn moves the player.
 */
using System;
using Il2CppInterop.Runtime;
using MiSideMultiplayer.API;
using static MiSideMultiplayer.API.SysaRel;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MiSideMultiplayer;

// Player fell through the level / "fell into the void".
//
// This guard watches the LOCAL player only. It never touches other state. It only
// moves the player back to a safe point once they have stayed below the fall
// threshold for a while. This is a purely local respawn.
public static class PlayerFallGuard
{
    // Y below which the player is definitely out of the playable area.
    private const float FallThresholdY = -15f;
    // How long the player must stay below the threshold before we rescue.
    private const float FallDwellSeconds = 1.5f;
    // Cooldown between two consecutive rescues so we never ping-pong.
    private const float RescueCooldownSeconds = 3f;
    // Respawn below this is ignored — don't teleport somewhere worse.
    private const float MinSafeSpawnY = -5f;

    /// <summary>
    /// Gate for Tick, set only by Initialize, so any ticks before it are ignored.
    /// </summary>
    private static bool _initialized;
    /// <summary>
    /// Unscaled time at which the player was first seen below the threshold. -1 means not currently
    /// below it; unscaled time is never negative, so the sentinel cannot clash with a real reading.
    /// </summary>
    private static float _belowThresholdSince = -1f;
    /// <summary>
    /// Starts at -100 so the cooldown check in Tick passes on the very first fall: with now = 0, 0
    /// - (-100) = 100, well above 3.
    /// </summary>
    private static float _lastRescueTime = -100f;
    /// <summary>
    /// Last position seen at or above the fall threshold in the current scene. It only counts while
    /// _hasLastKnownGood is true, and a scene change or Initialize clears that flag, so a point
    /// from a previous level is not reused.
    /// </summary>
    private static Vector3 _lastKnownGoodPosition;
    private static bool _hasLastKnownGood;
    /// <summary>
    /// Name of the scene seen on the previous tick. It is null after Initialize, so the first tick
    /// always counts as a scene change.
    /// </summary>
    private static string _lastSceneName;

    /// <summary>
    /// Can be called again to reset all tracking. The stored position itself is left as is but is
    /// ignored until _hasLastKnownGood is set again.
    /// </summary>
    public static void Initialize()
    {
        _initialized = true;
        _belowThresholdSince = -1f;
        _lastRescueTime = -100f;
        _hasLastKnownGood = false;
        _lastSceneName = null;
    }

    public static void Tick()
    {
        if (!_initialized)
        {
            return;
        }
        try
        {
            string sceneName = SceneManager.GetActiveScene().name;
            // On a level change, a running fall timer and the remembered safe position belong to
            // the old scene, so both are dropped.
            if (sceneName != _lastSceneName)
            {
                _lastSceneName = sceneName;
                _belowThresholdSince = -1f;
                _hasLastKnownGood = false;
            }

            Transform local = LocalPlayerLocator.FindHardcodedPlayerPath();
            // With no player found, the dwell timer is cleared so a later fall starts timing from
            // scratch.
            if (local == null)
            {
                _belowThresholdSince = -1f;
                return;
            }

            Vector3 position = local.position;
            // Unscaled time keeps the dwell and the cooldown in real seconds even when the game's
            // time scale is changed or zero.
            float now = Time.unscaledTime;
            // A height at or above -15 counts as safe, and this is the only place a fallback
            // position is captured.
            if (position.y >= FallThresholdY)
            {
                _belowThresholdSince = -1f;
                _lastKnownGoodPosition = position;
                _hasLastKnownGood = true;
                return;
            }

            // The first tick below the threshold only starts the timer; no rescue happens on that
            // same tick.
            if (_belowThresholdSince < 0f)
            {
                _belowThresholdSince = now;
                return;
            }
            // Example: first seen below at t=10.0, so ticks before t=11.5 return here and the
            // first tick at or after 11.5 moves on.
            if (now - _belowThresholdSince < FallDwellSeconds)
            {
                return;
            }
            // A rescue within the last 3 seconds blocks another one. The dwell timer is not reset
            // here, so a rescue follows as soon as the cooldown ends if the player is still below.
            if (now - _lastRescueTime < RescueCooldownSeconds)
            {
                return;
            }

            // Only a successful rescue restarts the cooldown and clears the timer. On failure both
            // stay as they are, so TryRescue runs again on each following tick while the player
            // stays below.
            if (TryRescue(local, position))
            {
                _lastRescueTime = now;
                _belowThresholdSince = -1f;
            }
        }
        catch (Exception exception)
        {
            DiagnosticLog.Warning("PlayerFallGuard.Tick failed: " + exception.Message);
        }
    }

    // Order of preference for a safe respawn:
    //   1. World.positionSpawn of the World nearest the fall point.
    //   2. the "World" root object's position + up*2.
    //   3. the last position seen at or above the fall threshold.
    //   4. give up and log — do NOT blindly teleport to the level origin.
    private static bool TryRescue(Transform localPlayer, Vector3 currentPos)
    {
        // Each candidate is also checked against MinSafeSpawnY; a spawn point below -5 falls
        // through to the next option instead of ending the search.
        if (TryGetNearestWorldSpawn(currentPos, out Vector3 spawn))
        {
            if (spawn.y >= MinSafeSpawnY)
            {
                ApplyRespawn(localPlayer, spawn, "World.positionSpawn");
                return true;
            }
        }

        GameObject world = GameObject.Find("World");
        if (world != null)
        {
            // Two units above the World root's pivot.
            Vector3 candidate = world.transform.position + Vector3.up * 2f;
            if (candidate.y >= MinSafeSpawnY)
            {
                ApplyRespawn(localPlayer, candidate, "World root + 2m");
                return true;
            }
        }

        if (_hasLastKnownGood && _lastKnownGoodPosition.y >= MinSafeSpawnY)
        {
            ApplyRespawn(localPlayer, _lastKnownGoodPosition, "last known good");
            return true;
        }

        DiagnosticLog.Warning(
            "PlayerFallGuard: player is falling at y=" + currentPos.y.ToString("F1")
            + " but no safe respawn point could be resolved. Not teleporting.");
        return false;
    }

    private static void ApplyRespawn(Transform localPlayer, Vector3 target, string source)
    {
        try
        {
            // The position is set before the physics components are touched, and written again
            // below while a CharacterController is disabled.
            localPlayer.position = target;
            Rigidbody rigidbody = localPlayer.GetComponent<Rigidbody>();
            if (rigidbody != null)
            {
                Vector3 velocity = rigidbody.velocity;
                // Only the vertical velocity is cleared, so the fall speed is not carried into the
                // respawn while horizontal motion is kept.
                rigidbody.velocity = new Vector3(velocity.x, 0f, velocity.z);
            }
            CharacterController controller = localPlayer.GetComponent<CharacterController>();
            if (controller != null)
            {
                // The controller is disabled while the position is written again, because an
                // enabled CharacterController can hold its own position and undo a direct
                // transform move. Its previous enabled state is restored afterwards.
                bool wasEnabled = controller.enabled;
                if (wasEnabled) { controller.enabled = false; }
                localPlayer.position = target;
                if (wasEnabled) { controller.enabled = true; }
            }
            DiagnosticLog.Info(
                "PlayerFallGuard: rescued local player from the void → " + target.ToString("F2")
                + " (via " + source + ")");
        }
        catch (Exception exception)
        {
            DiagnosticLog.Warning("PlayerFallGuard.ApplyRespawn failed: " + exception.Message);
        }
    }

    private static bool TryGetNearestWorldSpawn(Vector3 fromPos, out Vector3 spawn)
    {
        spawn = Vector3.zero;
        bool found = false;
        float best = float.MaxValue;
        try
        {
            // Searches every GameObject Unity knows of, including inactive ones and assets, by
            // passing GameObject's IL2CPP type; the checks below keep only active objects in
            // loaded scenes.
            UnityEngine.Object[] raw = Resources.FindObjectsOfTypeAll(Il2CppType.Of<GameObject>());
            for (int i = 0; i < raw.Length; i++)
            {
                GameObject candidate = raw[i].TryCast<GameObject>();
                // Prefab assets have no valid scene, and this check skips them.
                if (candidate == null || !candidate.scene.IsValid())
                {
                    continue;
                }
                if (!candidate.scene.isLoaded || !candidate.activeInHierarchy)
                {
                    continue;
                }
                // Looked up by type name, so any component named World qualifies.
                Component worldComponent = candidate.GetComponent("World");
                if (worldComponent == null)
                {
                    continue;
                }
                Vector3 worldSpawn = TryReadPositionSpawn(worldComponent);
                // A positionSpawn of exactly zero is skipped as unset; zero is also what
                // TryReadPositionSpawn returns when the read fails.
                if (worldSpawn == Vector3.zero)
                {
                    continue;
                }
                float distance = Vector3.Distance(fromPos, worldSpawn);
                // Keeps the spawn nearest the fall point: with two World objects at distances 8
                // and 20, the one at 8 wins.
                if (distance < best)
                {
                    best = distance;
                    spawn = worldSpawn;
                    found = true;
                }
            }
        }
        catch
        {
        }
        // If the scan throws partway, the best spawn found up to that point is still returned.
        return found;
    }

    /// <summary>
    /// Reads positionSpawn through Fields.ReadVector3 with zero as the default and also maps any
    /// exception to zero, so callers get one value for both unset and unreadable.
    /// </summary>
    private static Vector3 TryReadPositionSpawn(Component world)
    {
        try
        {
            return Fields.ReadVector3(world, "positionSpawn", Vector3.zero);
        }
        catch
        {
            return Vector3.zero;
        }
    }
}
