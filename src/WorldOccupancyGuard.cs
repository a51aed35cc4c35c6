/*
 * Keeps tracked World roots from being switched off while occupied, using Harmony patches that
 * Initialize installs once. The World.Start postfix builds a record per World component and fills
 * a reverse index from object id to world id. The record holds the owned instance ids, the
 * collider bounds and the start time. Tick then refreshes the bounds and the Occupied flag at most
 * every 0.2 s per world, and the SetActive prefix only reads that cached flag rather than testing
 * positions itself. Every SetActive call, in either direction, also opens a SceneActivityProbe
 * trace in the prefix that the postfix completes through Harmony's __state. Invalidate drops all
 * three caches, and afterwards a world is tracked again only when its Start runs.
 */
using HarmonyLib;
using Il2CppInterop.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace MiSideMultiplayer
{
    /// <summary>
    /// Prevents the 'World' root object from being deactivated while the local player or any puppet
    /// is within its bounds.
    ///
    /// World.Start (postfix) records which objects belong to the World subtree and the bounds of
    /// their colliders. GameObject.SetActive (prefix) blocks deactivation of a tracked World root
    /// once the grace period has passed and a player or puppet is inside those bounds.
    /// </summary>
    public static class WorldOccupancyGuard
    {
        /// <summary>
        /// Set on the first Initialize call even if patching later fails, so later calls never
        /// retry.
        /// </summary>
        private static bool _initialized;
        private static Harmony _harmony;

        // How long after World.Start the World root may be deactivated regardless of occupancy.
        private const float ActivationGraceSeconds = 60f;

        // Re-check interval for bounds recomputation (if World objects move at runtime).
        private const float OccupancyCheckInterval = 0.2f;

        // World instance id -> record
        private static readonly Dictionary<int, WorldRecord> _worldsById = new Dictionary<int, WorldRecord>();
        // child GameObject id -> world id (reverse index for SetActive interception)
        private static readonly Dictionary<int, int> _objectToWorldId = new Dictionary<int, int>();
        /// <summary>
        /// Instance ids whose parent chain had no World component when they were first deactivated;
        /// later deactivations of those ids skip the hierarchy walk until Invalidate clears the
        /// set.
        /// </summary>
        private static readonly HashSet<int> _notWorldOwned = new HashSet<int>();

        /// <summary>
        /// Per-World state keyed by the World component's instance id, not the root GameObject's.
        /// </summary>
        private sealed class WorldRecord
        {
            public Component WorldComponent;
            public GameObject WorldRoot;
            /// <summary>
            /// Ids of the root and of every descendant that existed when Start ran; rebuilt on each
            /// Start of the same component.
            /// </summary>
            public readonly HashSet<int> OwnedObjectIds = new HashSet<int>();
            public Bounds Bounds;
            /// <summary>
            /// Cached result of the last Tick check, which SetActivePrefix trusts, so it can lag
            /// real positions by up to OccupancyCheckInterval; it stays false until a Tick sees
            /// someone inside.
            /// </summary>
            public bool Occupied;
            /// <summary>
            /// Starts at 0, so the first Tick after the record is created always runs a check.
            /// </summary>
            public float LastOccupancyCheckTime;
            /// <summary>
            /// Reset on every Start, so the grace window counts from the latest one.
            /// </summary>
            public float ActivatedAt;
        }

        public static void Initialize(Harmony harmony)
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            _harmony = harmony;

            try
            {
                // Patch World.Start (postfix) — records which objects belong to this world.
                Type worldType = FindType("World");
                if (worldType == null)
                {
                    DiagnosticLog.Warning("WorldOccupancyGuard: World type NOT FOUND.");
                    return;
                }

                // Only a parameterless instance Start is patched; an overload that takes arguments
                // is not matched.
                MethodInfo worldStart = worldType.GetMethod("Start", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (worldStart != null)
                {
                    MethodInfo post = typeof(WorldOccupancyGuard).GetMethod(nameof(WorldStartPostfix), BindingFlags.Static | BindingFlags.NonPublic);
                    harmony.Patch(worldStart, postfix: new HarmonyMethod(post));
                    DiagnosticLog.Info("WorldOccupancyGuard: patched World.Start.");
                }
                else
                {
                    DiagnosticLog.Warning("WorldOccupancyGuard: World.Start not found.");
                }

                // Patch GameObject.SetActive (prefix + postfix) — intercept World root deactivation.
                MethodInfo setActive = typeof(GameObject).GetMethod("SetActive", new[] { typeof(bool) });
                if (setActive != null)
                {
                    MethodInfo pre = typeof(WorldOccupancyGuard).GetMethod(nameof(SetActivePrefix), BindingFlags.Static | BindingFlags.NonPublic);
                    MethodInfo post = typeof(WorldOccupancyGuard).GetMethod(nameof(SetActivePostfix), BindingFlags.Static | BindingFlags.NonPublic);
                    // Prefix and postfix both declare __state, which Harmony uses to carry the
                    // probe trace from one to the other within the same call.
                    harmony.Patch(setActive, prefix: new HarmonyMethod(pre), postfix: new HarmonyMethod(post));
                    DiagnosticLog.Info("WorldOccupancyGuard: patched GameObject.SetActive.");
                }
                else
                {
                    DiagnosticLog.Warning("WorldOccupancyGuard: GameObject.SetActive not found.");
                }
            }
            catch (Exception ex)
            {
                // On an exception here, _initialized stays true and whatever patches were already
                // applied remain in place.
                DiagnosticLog.Warning($"WorldOccupancyGuard: init failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Existing worlds lose their records, so SetActivePrefix allows their deactivation until
        /// their World.Start runs again.
        /// </summary>
        public static void Invalidate()
        {
            _worldsById.Clear();
            _objectToWorldId.Clear();
            _notWorldOwned.Clear();
        }

        /// <summary>Call from OnAfterUpdate to recompute bounds & occupancy for live worlds.</summary>
        public static void Tick()
        {
            if (_worldsById.Count == 0)
            {
                return;
            }

            // Unscaled time keeps both the throttle and the grace window advancing while
            // Time.timeScale is 0.
            float now = Time.unscaledTime;
            foreach (KeyValuePair<int, WorldRecord> kv in _worldsById)
            {
                WorldRecord record = kv.Value;
                // Unity's overloaded == makes a destroyed World component compare equal to null,
                // so destroyed worlds are skipped but stay in the dictionary.
                if (record == null || record.WorldComponent == null)
                {
                    continue;
                }

                // Example: last check at 10.0 s and now 10.15 s gives 0.15 < 0.2, so this world
                // waits for a later Tick.
                if (now - record.LastOccupancyCheckTime < OccupancyCheckInterval)
                {
                    continue;
                }

                record.LastOccupancyCheckTime = now;

                // Recompute bounds in case objects moved
                if (record.WorldRoot != null)
                {
                    // ComputeBounds counts all colliders and falls back to a 20 m cube, whereas
                    // Start first uses enabled colliders only, so the bounds can change after the
                    // first Tick.
                    record.Bounds = ComputeBounds(record.WorldRoot.transform);
                }

                // Occupancy is still tested against the stored bounds when WorldRoot is gone.
                record.Occupied = IsAnyPlayerInside(record.Bounds);
            }
        }

        // ---- World.Start postfix: enumerate owned objects ----

        private static void WorldStartPostfix(Component __instance)
        {
            if (__instance == null)
            {
                return;
            }

            try
            {
                GameObject worldGo = __instance.gameObject;
                int worldId = __instance.GetInstanceID();

                // A repeated Start for the same component reuses its record, keeping its Occupied
                // flag and last check time.
                if (!_worldsById.TryGetValue(worldId, out WorldRecord record) || record == null)
                {
                    record = new WorldRecord
                    {
                        WorldComponent = __instance,
                        WorldRoot = worldGo,
                    };
                    _worldsById[worldId] = record;
                }

                record.ActivatedAt = Time.unscaledTime;
                // Old ids leave the set, but their entries in _objectToWorldId are not removed and
                // keep pointing at this world.
                record.OwnedObjectIds.Clear();

                // Bounds: enclose enabled colliders in the subtree, else fall back to all colliders
                Bounds bounds = new Bounds(worldGo.transform.position, Vector3.zero);
                // The seed bounds at the root position matter only if no enabled collider is
                // found, and then they are replaced by ComputeBounds.
                bool hasBounds = false;
                CollectSubtree(worldGo.transform, record.OwnedObjectIds, ref bounds, ref hasBounds);

                record.Bounds = hasBounds ? bounds : ComputeBounds(worldGo.transform);
                foreach (int id in record.OwnedObjectIds)
                {
                    // Later entries overwrite earlier ones, so an object inside two tracked World
                    // subtrees maps to whichever Start ran last.
                    _objectToWorldId[id] = worldId;
                }

                DiagnosticLog.Info(
                    $"WorldOccupancyGuard: tracked world '{worldGo.name}' id={worldId} " +
                    $"objects={record.OwnedObjectIds.Count} boundsCenter={record.Bounds.center.ToString("F1")} boundsSize={record.Bounds.size.ToString("F1")} " +
                    $"graceUntil=+{ActivationGraceSeconds:F0}s");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning($"WorldOccupancyGuard: WorldStartPostfix failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Depth-first walk that adds every node's id, whether active or not, and grows the bounds
        /// from the first enabled Collider on each node; the first one found replaces the seed
        /// rather than merging with it, so the root position is not pulled into the box.
        /// </summary>
        private static void CollectSubtree(Transform node, HashSet<int> ids, ref Bounds bounds, ref bool haveAny)
        {
            if (node == null)
            {
                return;
            }

            ids.Add(node.gameObject.GetInstanceID());

            Collider c = node.GetComponent<Collider>();
            if (c != null && c.enabled)
            {
                if (!haveAny)
                {
                    bounds = c.bounds;
                    haveAny = true;
                }
                else
                {
                    bounds.Encapsulate(c.bounds);
                }
            }

            int n = node.childCount;
            for (int i = 0; i < n; i++)
            {
                CollectSubtree(node.GetChild(i), ids, ref bounds, ref haveAny);
            }
        }

        /// <summary>
        /// Unlike CollectSubtree, this counts colliders on inactive objects and disabled colliders
        /// too. Example: colliders spanning x from -5 to 5 and from 0 to 30 merge to center x 12.5
        /// and size 35.
        /// </summary>
        private static Bounds ComputeBounds(Transform root)
        {
            if (root == null)
            {
                return new Bounds(Vector3.zero, Vector3.zero);
            }

            Bounds bounds = new Bounds(root.position, Vector3.zero);
            bool haveAny = false;
            Collider[] colliders = root.GetComponentsInChildren<Collider>(true);
            if (colliders != null)
            {
                for (int i = 0; i < colliders.Length; i++)
                {
                    Collider c = colliders[i];
                    if (c == null)
                    {
                        continue;
                    }

                    if (!haveAny)
                    {
                        bounds = c.bounds;
                        haveAny = true;
                    }
                    else
                    {
                        bounds.Encapsulate(c.bounds);
                    }
                }
            }

            // Degenerate: give it a 20m cube centered on the root so we don't false-negative
            // on worlds with no colliders.
            if (!haveAny)
            {
                // A 20 m cube reaches 10 m from the root on each axis.
                bounds = new Bounds(root.position, new Vector3(20f, 20f, 20f));
            }

            return bounds;
        }

        // ---- GameObject.SetActive interception ----

        private static bool SetActivePrefix(GameObject __instance, bool value, ref SceneActivityProbe.ActiveCallTrace __state)
        {
            // The trace starts before any early return, so the postfix can complete it for
            // activation calls and null instances too.
            __state = SceneActivityProbe.BeginSetActiveTrace(__instance, value);
            if (__instance == null)
            {
                return true;
            }

            // Only intercept deactivation requests on the 'World' root.
            if (value)
            {
                return true; // activation is always allowed
            }

            int instanceId;
            try
            {
                // A failed id lookup falls through to the original call rather than blocking it.
                instanceId = __instance.GetInstanceID();
            }
            catch
            {
                return true;
            }

            if (_notWorldOwned.Contains(instanceId))
            {
                return true;
            }

            int worldId;
            // An id that is not in the index, such as an object created after Start or moved under
            // a World, is resolved by walking its parents, and the result is cached either way.
            if (!_objectToWorldId.TryGetValue(instanceId, out worldId))
            {
                // Walk up the hierarchy to find an owning World component.
                if (FindOwningWorldId(__instance.transform, out worldId))
                {
                    _objectToWorldId[instanceId] = worldId;
                }
                else
                {
                    _notWorldOwned.Add(instanceId);
                    return true;
                }
            }

            WorldRecord record;
            // A World found by the walk whose Start never ran, or whose record Invalidate dropped,
            // has no record and is never blocked.
            if (!_worldsById.TryGetValue(worldId, out record) || record == null)
            {
                return true;
            }

            // Only block deactivation of the World root itself, not children.
            if (record.WorldRoot == null)
            {
                return true;
            }

            int rootId;
            try
            {
                rootId = record.WorldRoot.GetInstanceID();
            }
            catch
            {
                return true;
            }

            if (instanceId != rootId)
            {
                return true; // it's a child, not the root — allow normally
            }

            // Grace period: the game's own logic may deactivate the World freely right after it starts.
            float elapsed = Time.unscaledTime - record.ActivatedAt;
            // Example: Start at 100 s and SetActive(false) at 130 s gives 30 < 60, so the call
            // goes through even if the world is occupied.
            if (elapsed < ActivationGraceSeconds)
            {
                return true;
            }

            // The key check: is a player/puppet inside the world bounds?
            if (!record.Occupied)
            {
                return true; // world is empty — allow deactivation
            }

            // Recorded before returning false so the probe trace marks this call as suppressed;
            // Harmony still runs the postfix, which completes the trace.
            SceneActivityProbe.RecordSetActiveBlocked(__state, "WorldOccupancyGuard kept the occupied World root active");

            // Block the deactivation.
            return false;
        }

        private static void SetActivePostfix(GameObject __instance, bool value, SceneActivityProbe.ActiveCallTrace __state)
        {
            SceneActivityProbe.CompleteSetActiveTrace(__state, __instance);
        }

        /// <summary>
        /// Climbs from the object itself toward the scene root and returns the nearest component
        /// found under the type name World, so a nested World takes precedence over an outer one.
        /// </summary>
        private static bool FindOwningWorldId(Transform t, out int worldId)
        {
            worldId = 0;
            Transform current = t;
            while (current != null)
            {
                Component w = current.GetComponent("World");
                if (w != null)
                {
                    worldId = w.GetInstanceID();
                    return true;
                }
                current = current.parent;
            }
            return false;
        }

        private static bool IsAnyPlayerInside(Bounds worldBounds)
        {
            // Zero-size bounds contain only their exact center point, so they are treated as
            // unoccupied.
            if (worldBounds.size == Vector3.zero)
            {
                return false;
            }

            // Local player
            Transform local = LocalPlayerLocator.FindHardcodedPlayerPath();
            // Only the transform position is tested, not any collider on the player.
            if (local != null && worldBounds.Contains(local.position))
            {
                return true;
            }

            // Puppets (remote players)
            foreach (PuppetController puppet in PuppetRegistry.AllPuppets)
            {
                if (puppet == null || puppet.GameObject == null)
                {
                    continue;
                }

                if (worldBounds.Contains(puppet.GameObject.transform.position))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first match across loaded assemblies; the name is unqualified, so only a
        /// type named World with no namespace matches. Assemblies that throw during lookup are
        /// skipped.
        /// </summary>
        private static Type FindType(string name)
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    Type t = asm.GetType(name, throwOnError: false);
                    if (t != null)
                    {
                        return t;
                    }
                }
                catch
                {
                }
            }
            return null;
        }
    }
}
