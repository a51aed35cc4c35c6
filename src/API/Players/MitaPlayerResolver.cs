/*
 * Resolves player transforms for targeting: the local player, remote puppets, the nearest player
 * to a point, and a head transform to look at. While a session is active, nearest and enumeration
 * queries use a candidate list built from the scene's known roster. That list is produced only
 * when every listed id maps to an active local root or a puppet with a fresh scene position.
 * Otherwise the query yields nothing and logs a throttled warning. Without a session, the code
 * falls back to the local player plus every registered puppet, using live transform positions.
 * Head lookups are cached per root instance id, and a child anchor is created when no head bone is
 * found.
 */
using System;
using System.Collections.Generic;
using MiSideMultiplayer.Runtime;
using MiSideMultiplayer.Runtime.Lobby;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MiSideMultiplayer.API.Players
{
    public static class MitaPlayerResolver
    {
        /// <summary>
        /// These two fields throttle WaitForRoster's warning: the last reason logged, and the
        /// unscaled time after which the same reason may be logged again.
        /// </summary>
        private static string _lastRosterWaitReason = "";
        private static float _nextRosterWaitLogTime;
        /// <summary>
        /// The key is the root's instance id. A cached head whose object was destroyed fails the
        /// Unity null check in ResolveHead and is resolved again.
        /// </summary>
        private static readonly Dictionary<int, Transform> _headCache = new Dictionary<int, Transform>();
        /// <summary>
        /// Holds anchors created by ResolveHead, so a root that has lost its cache entry reuses its
        /// anchor instead of getting another GameObject.
        /// </summary>
        private static readonly Dictionary<int, Transform> _syntheticAnchors = new Dictionary<int, Transform>();

        /// <summary>
        /// For puppets, Position comes from TryGetPositionForTargeting and may differ from
        /// Root.position. The session-mode distance checks use Position.
        /// </summary>
        private struct Candidate
        {
            public Transform Root;
            public Vector3 Position;
        }

        /// <summary>
        /// Returns the local player hierarchy.
        /// </summary>
        public static Transform Local()
        {
            return LocalPlayerLocator.FindHardcodedPlayerPath();
        }

        public static bool IsGameCardMita(Transform mita)
        {
            if (mita == null) return false;
            try
            {
                var p = LocalPlayerLocator.GetPath(mita);
                if (string.IsNullOrEmpty(p)) return false;
                // For example, "Game Card\MitaGame\Body" becomes "/Game Card/MitaGame/Body/". The
                // added slashes make only whole path segments match, including a path that ends at
                // MitaGame itself. The match ignores case.
                var normalized = "/" + p.Replace('\\', '/').Trim('/') + "/";
                return normalized.IndexOf("/Game Card/MitaGame/", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// The method is an iterator, so SessionController.Active is read when enumeration starts,
        /// not when All is called. In a session it yields either the whole roster or nothing.
        /// </summary>
        public static IEnumerable<Transform> All()
        {
            if (SessionController.Active != null)
            {
                List<Candidate> candidates;
                // If the roster is not ready, nothing is yielded at all, rather than a partial set
                // of players.
                if (!TryBuildKnownCandidates(out candidates))
                    yield break;
                for (var i = 0; i < candidates.Count; i++)
                    if (candidates[i].Root != null) yield return candidates[i].Root;
                yield break;
            }
            var local = Local();
            if (local != null) yield return local;
            foreach (var p in PuppetRegistry.AllPuppets)
            {
                if (p != null && p.GameObject != null)
                    yield return p.GameObject.transform;
            }
        }

        public static IEnumerable<Transform> AllExcept(Transform exclude)
        {
            foreach (var t in All())
            {
                if (t == null) continue;
                if (t == exclude) continue;
                yield return t;
            }
        }

        /// <summary>
        /// The session path compares roster positions. The fallback compares live transform
        /// positions. In both paths a tie keeps the earlier player, and the local player can be the
        /// result.
        /// </summary>
        public static Transform ClosestTo(Vector3 position)
        {
            if (SessionController.Active != null)
                return ClosestKnownTo(position, null, false);
            Transform best = null;
            var bestDist = float.MaxValue;
            foreach (var t in All())
            {
                if (t == null) continue;
                var d = Vector3.Distance(position, t.position);
                if (d < bestDist) { bestDist = d; best = t; }
            }
            return best;
        }

        public static Transform ClosestTo(Vector3 position, Transform exclude)
        {
            if (SessionController.Active != null)
                return ClosestKnownTo(position, exclude, false);
            Transform best = null;
            var bestDist = float.MaxValue;
            foreach (var t in AllExcept(exclude))
            {
                if (t == null) continue;
                var d = Vector3.Distance(position, t.position);
                if (d < bestDist) { bestDist = d; best = t; }
            }
            return best;
        }

        /// <summary>
        /// Local is excluded in both modes. The fallback matches the local player against puppets
        /// by reference only.
        /// </summary>
        public static Transform ClosestRemoteTo(Vector3 position)
        {
            if (SessionController.Active != null)
                return ClosestKnownTo(position, Local(), true);
            var local = Local();
            Transform best = null;
            var bestDist = float.MaxValue;
            foreach (var p in PuppetRegistry.AllPuppets)
            {
                if (p == null || p.GameObject == null) continue;
                var t = p.GameObject.transform;
                if (t == local) continue;
                var d = Vector3.Distance(position, t.position);
                if (d < bestDist) { bestDist = d; best = t; }
            }
            return best;
        }
        /// <summary>
        /// Returns null when the roster is not ready.
        /// </summary>
        private static Transform ClosestKnownTo(Vector3 position, Transform exclude, bool excludeLocal)
        {
            List<Candidate> candidates;
            if (!TryBuildKnownCandidates(out candidates))
                return null;
            var local = Local();
            Transform best = null;
            var bestDist = float.PositiveInfinity;
            for (var i = 0; i < candidates.Count; i++)
            {
                var candidate = candidates[i];
                var root = candidate.Root;
                if (root == null || root == exclude || (excludeLocal && root == local))
                    continue;
                // Squared distance keeps the same order as real distance without a square root.
                // For example, an offset of (3,4,0) gives 25 rather than 5.
                var distance = (candidate.Position - position).sqrMagnitude;
                // This check skips a distance that overflowed to infinity or became NaN, so such a
                // candidate can never be picked.
                if (IsFinite(distance) && distance < bestDist)
                {
                    bestDist = distance;
                    best = root;
                }
            }
            return best;
        }

        /// <summary>
        /// The build is all-or-nothing. A single participant without a usable root or position
        /// aborts the whole list, so no target is chosen from a partial roster. The list may still
        /// hold the entries added before the failure, but the method returns false.
        /// </summary>
        private static bool TryBuildKnownCandidates(out List<Candidate> candidates)
        {
            candidates = new List<Candidate>();
            var session = SessionController.Active;
            if (session == null)
                return false;
            var scene = SceneManager.GetActiveScene().name;
            var ids = MitaPlayerRosterSync.GetKnownPlayerIds(scene);
            // An empty roster counts as not ready, not as a session with no players.
            if (ids.Count == 0)
                return WaitForRoster("session roster is empty");
            var local = Local();
            for (var i = 0; i < ids.Count; i++)
            {
                var id = ids[i];
                Transform root = null;
                Vector3 position = Vector3.zero;
                // The local id is matched by ordinal comparison. The local root must also be
                // active in the hierarchy, not merely exist.
                if (string.Equals(id, session.LocalPlayerId, StringComparison.Ordinal))
                {
                    root = local;
                    if (root == null || !root.gameObject.activeInHierarchy)
                        return WaitForRoster("local player '" + id + "' has no active root");
                    position = root.position;
                }
                else
                {
                    var puppet = FindPuppet(id);
                    if (puppet == null || puppet.GameObject == null
                        || !puppet.TryGetPositionForTargeting(scene, out position))
                        return WaitForRoster("participant '" + id + "' has no fresh scene position");
                    root = puppet.GameObject.transform;
                }
                if (root == null || !IsFinite(position))
                    return WaitForRoster("participant '" + id + "' has an invalid transform");
                candidates.Add(new Candidate { Root = root, Position = position });
            }
            // Clearing the stored reason on success means the next failure is logged at once, even
            // if it has the same reason as before.
            _lastRosterWaitReason = "";
            return true;
        }

        private static PuppetController FindPuppet(string playerId)
        {
            foreach (var puppet in PuppetRegistry.AllPuppets)
            {
                if (puppet != null && puppet.GameObject != null
                    && string.Equals(puppet.PlayerId, playerId, StringComparison.Ordinal))
                    return puppet;
            }
            return null;
        }

        /// <summary>
        /// Logs only when the reason changes or 5 seconds of unscaled time have passed, so a
        /// timeScale of 0 does not freeze the throttle. It always returns false, so callers can
        /// return its result directly.
        /// </summary>
        private static bool WaitForRoster(string reason)
        {
            if (reason != _lastRosterWaitReason || Time.unscaledTime >= _nextRosterWaitLogTime)
            {
                _lastRosterWaitReason = reason;
                _nextRosterWaitLogTime = Time.unscaledTime + 5f;
                DiagnosticLog.Warning("MitaPlayerResolver: withholding nearest-player target until "
                    + "the complete roster is position-ready (" + reason + ").");
            }
            return false;
        }

        private static bool IsFinite(Vector3 value)
        {
            return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        public static bool IsLocal(Transform t)
        {
            if (t == null) return false;
            var local = Local();
            return local != null && t == local;
        }

        /// <summary>
        /// A non-local transform is returned unchanged. A null or local transform is replaced by
        /// the nearest player, and that result can still be the local player, because ClosestTo
        /// does not exclude it.
        /// </summary>
        public static Transform OrClosest(Transform maybeLocal, Vector3 position)
        {
            if (maybeLocal == null) return ClosestTo(position);
            if (IsLocal(maybeLocal)) return ClosestTo(position);
            return maybeLocal;
        }

        public static bool IsInLocalHierarchy(Transform t)
        {
            if (t == null) return false;
            var localRoot = Local();
            return localRoot != null && IsUnder(t, localRoot);
        }

        public static bool IsInAnyPuppetHierarchy(Transform t)
        {
            if (t == null) return false;
            foreach (var puppet in PuppetRegistry.AllPuppets)
            {
                if (puppet != null && puppet.GameObject != null
                    && IsUnder(t, puppet.GameObject.transform))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsInAnyPlayerHierarchy(Transform t)
        {
            return IsInLocalHierarchy(t) || IsInAnyPuppetHierarchy(t);
        }

        /// <summary>
        /// Walks up the parent chain, and the root itself counts as under itself.
        /// </summary>
        private static bool IsUnder(Transform t, Transform root)
        {
            if (t == null || root == null) return false;
            while (t != null)
            {
                if (t == root) return true;
                t = t.parent;
            }
            return false;
        }

        public static Transform ClosestLookTarget(Vector3 position)
        {
            var root = ClosestTo(position);
            if (root == null) return null;
            return ResolveHead(root);
        }

        /// <summary>
        /// Lookups run from most to least specific: named head objects first, then fixed armature
        /// paths, then a depth-limited search for Neck1 and after that for Head. So a Neck1
        /// anywhere in range wins over a Head found only by the recursive search.
        /// </summary>
        public static Transform ResolveHead(Transform root)
        {
            if (root == null) return null;
            int id = root.GetInstanceID();
            if (_headCache.TryGetValue(id, out var cached) && cached != null)
                return cached;

            Transform head = null;
            head = root.Find("HeadPlayer");
            if (head == null) head = root.Find("HeadMirror");
            if (head == null) head = root.Find("Person/HeadMirror");

            if (head == null) head = root.Find("Person/Armature/Hips/Spine/Chest/Neck2/Neck1/Head");
            if (head == null) head = root.Find("Armature/Hips/Spine/Chest/Neck2/Neck1/Head");
            if (head == null) head = root.Find("Armature/Hips/Spine/Chest/Neck1/Head");
            if (head == null) head = root.Find("Armature/Hips/Spine/Chest/Neck/Head");
            if (head == null) head = FindByNameRecursive(root, "Neck1", 8);
            if (head == null) head = FindByNameRecursive(root, "Head", 8);

            // This fallback makes the method return non-null for any non-null root.
            if (head == null)
            {
                if (_syntheticAnchors.TryGetValue(id, out var anchor) && anchor != null)
                {
                    head = anchor;
                }
                else
                {
                    var go = new GameObject("MitaLookHeadAnchor");
                    // Because worldPositionStays is false, the localPosition below places the
                    // anchor 1.55 units above the root's origin in the root's own local space.
                    go.transform.SetParent(root, false);
                    go.transform.localPosition = new Vector3(0f, 1.55f, 0f);
                    anchor = go.transform;
                    _syntheticAnchors[id] = anchor;
                    head = anchor;
                }
            }

            // Synthetic anchors are cached too, so later calls skip every Find attempt for this
            // root.
            _headCache[id] = head;
            return head;
        }

        /// <summary>
        /// The search is depth-first. Each child's name is checked before descending into it, and
        /// maxDepth 8 reaches descendants at most eight levels below the starting transform.
        /// </summary>
        private static Transform FindByNameRecursive(Transform t, string name, int maxDepth)
        {
            if (t == null || maxDepth <= 0) return null;
            for (int i = 0; i < t.childCount; i++)
            {
                var child = t.GetChild(i);
                if (child == null) continue;
                if (child.name == name) return child;
                var found = FindByNameRecursive(child, name, maxDepth - 1);
                if (found != null) return found;
            }
            return null;
        }
    }
}
