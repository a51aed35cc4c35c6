/*
 * Samples a character rig's transforms into a dictionary keyed by path, with one BoneTransformData
 * per entry, and writes such a dictionary back onto a matching local rig. It also blends two
 * received poses and locates the person root, its Armature and its head bone. Sample and Apply
 * each keep a PoseBinding cache keyed by the person root's instance ID, so steady frames read and
 * write cached Transforms without path lookups. A cached binding is rechecked at most every
 * quarter second of unscaled time. It is rebuilt when the rig root leaves or deactivates, the
 * subtree fingerprint changes, targets were missing, or a target falls outside its allowed
 * subtree. Paths join child names with "/", add "~index" only where siblings share a name, and use
 * special keys for the rig root's local and world pose, wrapper transforms and head entries.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MiSideMultiplayer
{
    /// <summary>
    /// Static, so both binding caches and the failure-log timers are shared by every caller;
    /// ClearBindings is the only reset.
    /// </summary>
    internal static class MitaBoneSync
    {
        /// <summary>
        /// Key for the rig root's local pose. Sample emits it after the wrapper entries, and Apply
        /// writes it in the local pass before the world entry overwrites the same transform.
        /// </summary>
        private const string RigRootPosePath = "$armature";
        /// <summary>
        /// Key for the rig root's world pose, the only entry read with position and rotation
        /// instead of localPosition and localRotation; Apply writes it last with
        /// SetPositionAndRotation.
        /// </summary>
        private const string RigWorldPosePath = "$armature-world";
        /// <summary>
        /// Prefix for transforms strictly between the person root and the rig root; the remainder
        /// is a path relative to the person root, e.g. "$model:Model/Body".
        /// </summary>
        private const string ModelPosePathPrefix = "$model:";
        /// <summary>
        /// Prefix for head entries, whose remainder resolves from the person root rather than the
        /// rig root; Apply's local pass skips them.
        /// </summary>
        private const string HeadPosePathPrefix = "$head:";
        /// <summary>
        /// Seconds of unscaled time between full revalidations of a cached binding; between checks
        /// the cached targets are used without inspection.
        /// </summary>
        private const float BindingValidationInterval = 0.25f;
        /// <summary>
        /// Compared against the name after spaces and underscores are removed and it is lowercased.
        /// </summary>
        private static readonly string[] ExplicitHeadBoneNames =
        {
            "head", "headbone", "neck", "neck1", "neck2", "jaw", "eye", "eyes"
        };

        /// <summary>
        /// Sample bindings keyed by person root instance ID; PruneBindings drops entries for
        /// destroyed roots once the count exceeds 32.
        /// </summary>
        private static readonly Dictionary<int, PoseBinding> SampleBindings = new Dictionary<int, PoseBinding>();
        /// <summary>
        /// Apply bindings with the same keying; each one also carries the latest received values,
        /// in path order.
        /// </summary>
        private static readonly Dictionary<int, PoseBinding> ApplyBindings = new Dictionary<int, PoseBinding>();
        /// <summary>
        /// Unscaled time before which further Sample failure warnings are suppressed, giving at
        /// most one warning per five seconds.
        /// </summary>
        private static float _nextSampleFailureLogTime;
        /// <summary>
        /// Same five-second limit for Apply failure warnings.
        /// </summary>
        private static float _nextApplyFailureLogTime;

        /// <summary>
        /// Resolved mapping for one person root. Paths[i], Targets[i] and Values[i] describe the
        /// same entry, so the three arrays must keep equal length and order.
        /// </summary>
        private sealed class PoseBinding
        {
            /// <summary>
            /// Root the binding was built for; a mismatch with the caller's root, or a destroyed
            /// root, makes it stale.
            /// </summary>
            public Transform PersonRoot;
            /// <summary>
            /// Armature or fallback transform that plain bone paths are relative to.
            /// </summary>
            public Transform RigRoot;
            /// <summary>
            /// Sample builds these as wrappers, rig-root local, rig-root world, then descendants in
            /// pre-order; Apply copies the received dictionary's key order.
            /// </summary>
            public string[] Paths;
            /// <summary>
            /// Null where a path did not resolve; Apply still runs while at most 10% are null.
            /// </summary>
            public Transform[] Targets;
            /// <summary>
            /// Filled only for apply bindings, and refreshed from the current dictionary by every
            /// GetApplyBinding call.
            /// </summary>
            public BoneTransformData[] Values;
            /// <summary>
            /// Dictionary whose values were last copied in; when a different instance arrives, its
            /// keys are checked against Paths.
            /// </summary>
            public Dictionary<string, BoneTransformData> Source;
            /// <summary>
            /// Written by the latest Sample or Apply pass; any nonzero value forces a rebuild at
            /// the next validation.
            /// </summary>
            public int MissingTargets;
            /// <summary>
            /// ComputeHierarchyFingerprint of the person root at build time, compared against a
            /// fresh hash at each validation.
            /// </summary>
            public int HierarchyFingerprint;
            /// <summary>
            /// Unscaled time of the next validation; until then GetSampleBinding and
            /// GetApplyBinding skip the expensive checks.
            /// </summary>
            public float NextValidationTime;
        }

        /// <summary>
        /// Drops every cached binding, so the next Sample and Apply resolve all paths from scratch.
        /// </summary>
        internal static void ClearBindings()
        {
            SampleBindings.Clear();
            ApplyBindings.Clear();
        }

        /// <summary>
        /// Counts keys carrying the head prefix; a null dictionary counts as zero.
        /// </summary>
        internal static int CountExplicitHeadPoseEntries(Dictionary<string, BoneTransformData> boneData)
        {
            if (boneData == null)
                return 0;

            int count = 0;
            foreach (string path in boneData.Keys)
            {
                if (IsHeadPosePath(path))
                    count++;
            }

            return count;
        }

        /// <summary>
        /// Picks the best head-like node under the skeleton and reports its path relative to the
        /// person root, with its local pose. Returns false on null input, on any exception, when
        /// the winner is the person root itself, or when the pose is non-finite or degenerate.
        /// </summary>
        internal static bool TryCaptureHeadPose(Transform personRoot, out string path,
            out Vector3 localPosition, out Quaternion localRotation)
        {
            path = null;
            localPosition = Vector3.zero;
            localRotation = Quaternion.identity;
            if (personRoot == null)
                return false;

            try
            {
                // Searching under the selected Armature keeps the walk to skeleton nodes; with no
                // Armature the whole person root is scanned.
                Transform skeletonRoot = GetSkeletonRoot(personRoot);
                if (skeletonRoot == null)
                    skeletonRoot = personRoot;

                Transform headNode = null;
                int bestScore = -1;
                int bestDepth = -1;
                // Explicit stack for a depth-first walk, avoiding recursion on deep rigs.
                List<Transform> stack = new List<Transform>();
                stack.Add(skeletonRoot);
                while (stack.Count > 0)
                {
                    int lastIndex = stack.Count - 1;
                    Transform current = stack[lastIndex];
                    stack.RemoveAt(lastIndex);
                    if (current == null)
                        continue;

                    int score = GetHeadBoneScore(current.name);
                    int depth = GetDepthFromRoot(skeletonRoot, current);
                    // Higher score wins, and equal scores go to the deeper node. Both start at -1,
                    // so when no name scores, the deepest unscored node wins. Example: "Neck" (50,
                    // depth 4) loses to "Head" (100, depth 5).
                    if (score > bestScore || (score == bestScore && depth > bestDepth))
                    {
                        headNode = current;
                        bestScore = score;
                        bestDepth = depth;
                    }

                    // Children are pushed in reverse so they pop in index order; with strict
                    // comparisons, the first node visited keeps a tie at equal score and depth.
                    for (int i = current.childCount - 1; i >= 0; i--)
                    {
                        Transform child = current.GetChild(i);
                        if (child != null)
                            stack.Add(child);
                    }
                }

                // The person root has no relative path, so it cannot be sent as a head entry.
                if (headNode == null || headNode == personRoot)
                    return false;

                // Path uses the same "~index" rules as sampled bone paths, so FindRelativePath can
                // resolve it on the other side.
                path = BuildRelativePath(personRoot, headNode);
                if (string.IsNullOrEmpty(path))
                    return false;

                localPosition = headNode.localPosition;
                localRotation = headNode.localRotation;
                // Dot(q, q) is the squared length; requiring more than 0.0001 rejects quaternions
                // shorter than 0.01 that could not be normalized meaningfully.
                return IsFinite(localPosition) && IsFinite(localRotation) &&
                    Quaternion.Dot(localRotation, localRotation) > 0.0001f;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes a received head pose onto the node at the path under the person root. Returns
        /// false for invalid input, an unresolved path, the person root itself, or any exception.
        /// </summary>
        internal static bool ApplyHeadPose(Transform personRoot, string path,
            Vector3 localPosition, Quaternion localRotation)
        {
            if (personRoot == null || string.IsNullOrEmpty(path) ||
                !IsFinite(localPosition) || !IsFinite(localRotation) ||
                Quaternion.Dot(localRotation, localRotation) <= 0.0001f)
            {
                return false;
            }

            try
            {
                // Sibling fallback lets a path whose "~index" no longer matches still reach the
                // first child with that name.
                Transform head = FindRelativePath(personRoot, path, true);
                if (head == null || head == personRoot || !head.IsChildOf(personRoot))
                    return false;

                // Normalizing before assignment removes scale drift that interpolation or
                // transport may have introduced into the quaternion.
                localRotation = localRotation.normalized;
                head.localPosition = localPosition;
                head.localRotation = localRotation;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the head entry stored under the head prefix plus the given path, applying the same
        /// finiteness and length checks as capture.
        /// </summary>
        internal static bool TryGetHeadPose(Dictionary<string, BoneTransformData> pose,
            string path, out Vector3 localPosition, out Quaternion localRotation)
        {
            localPosition = Vector3.zero;
            localRotation = Quaternion.identity;
            if (pose == null || string.IsNullOrEmpty(path))
                return false;

            BoneTransformData value;
            // Head entries are keyed with the prefix, so a bare bone path never matches here.
            if (!pose.TryGetValue(HeadPosePathPrefix + path, out value))
                return false;

            localPosition = new Vector3(value.PosX, value.PosY, value.PosZ);
            localRotation = new Quaternion(value.RotX, value.RotY, value.RotZ, value.RotW);
            return IsFinite(localPosition) && IsFinite(localRotation) &&
                Quaternion.Dot(localRotation, localRotation) > 0.0001f;
        }

        /// <summary>
        /// Normalizes by removing spaces, underscores and hyphens and lowercasing, then ranks.
        /// "Head_01" becomes "head01" (95), "HeadTop_End" becomes "headtopend" (90), "L-Head"
        /// becomes "lhead" (85), "Neck" scores 50, and "Neck_01" becomes "neck01" (-1).
        /// </summary>
        private static int GetHeadBoneScore(string name)
        {
            if (string.IsNullOrEmpty(name))
                return -1;

            string normalized = name.Replace(" ", string.Empty).Replace("_", string.Empty).Replace("-", string.Empty).ToLowerInvariant();
            if (normalized == "head")
                return 100;
            if (normalized == "headbone" || normalized == "head01" || normalized == "mixamorig:head")
                return 95;
            if (normalized.StartsWith("head", StringComparison.Ordinal))
                return 90;
            if (normalized.EndsWith("head", StringComparison.Ordinal))
                return 85;
            if (normalized == "neck" || normalized == "neck1" || normalized == "neck2")
                return 50;
            return -1;
        }

        /// <summary>
        /// Counts parent hops from target up to root, e.g. root/Hips/Spine gives 2 for Spine;
        /// returns -1 if the walk reaches the scene root without meeting root.
        /// </summary>
        private static int GetDepthFromRoot(Transform root, Transform target)
        {
            int depth = 0;
            Transform current = target;
            while (current != null && current != root)
            {
                depth++;
                current = current.parent;
            }

            return current == root ? depth : -1;
        }

        /// <summary>
        /// Blends two poses key by key, using LerpUnclamped for position and SlerpUnclamped for
        /// rotation. Keys only in latest pass through unchanged, and keys only in previous are
        /// dropped. The destination is cleared and refilled, so it must not be either input.
        /// </summary>
        internal static Dictionary<string, BoneTransformData> Interpolate(
            Dictionary<string, BoneTransformData> previous,
            Dictionary<string, BoneTransformData> latest,
            float amount,
            Dictionary<string, BoneTransformData> destination)
        {
            // A missing side or an identical instance leaves nothing to blend, so latest is
            // returned as is.
            if (latest == null || previous == null || object.ReferenceEquals(previous, latest))
                return latest;
            // At or beyond the endpoints an input dictionary itself is returned, not a copy in
            // destination, so callers must not modify the result expecting it to be scratch space.
            if (amount <= 0f)
                return previous;
            if (amount >= 1f)
                return latest;

            if (destination == null)
                destination = new Dictionary<string, BoneTransformData>(latest.Count);
            else
                destination.Clear();

            foreach (var pair in latest)
            {
                BoneTransformData previousValue;
                // No previous sample for this key means there is no start point, so the latest
                // value is used without blending.
                if (!previous.TryGetValue(pair.Key, out previousValue))
                {
                    destination[pair.Key] = pair.Value;
                    continue;
                }

                BoneTransformData latestValue = pair.Value;
                Vector3 previousPos = new Vector3(previousValue.PosX, previousValue.PosY, previousValue.PosZ);
                Vector3 latestPos = new Vector3(latestValue.PosX, latestValue.PosY, latestValue.PosZ);
                Quaternion previousRot = new Quaternion(previousValue.RotX, previousValue.RotY, previousValue.RotZ, previousValue.RotW);
                Quaternion latestRot = new Quaternion(latestValue.RotX, latestValue.RotY, latestValue.RotZ, latestValue.RotW);
                // Example: with amount 0.25 and PosX going from 0 to 4, the blended PosX is 1;
                // values outside 0..1 never reach here because of the early returns.
                Vector3 position = Vector3.LerpUnclamped(previousPos, latestPos, amount);
                Quaternion rotation = Quaternion.SlerpUnclamped(previousRot, latestRot, amount);

                // Only position and rotation are overwritten, so any other fields of
                // BoneTransformData keep the latest value.
                latestValue.PosX = position.x;
                latestValue.PosY = position.y;
                latestValue.PosZ = position.z;
                latestValue.RotX = rotation.x;
                latestValue.RotY = rotation.y;
                latestValue.RotZ = rotation.z;
                latestValue.RotW = rotation.w;
                destination[pair.Key] = latestValue;
            }

            return destination;
        }

        /// <summary>
        /// Builds a scene path from the outermost root down, e.g. "World/Mita~3/Armature". A
        /// "~index" suffix is added only when the parent, or the scene's root list for a root
        /// object, holds more than one object with that name.
        /// </summary>
        internal static string GetNetworkPath(Transform transform)
        {
            if (transform == null)
                return string.Empty;

            List<string> segments = new List<string>();
            Transform current = transform;
            while (current != null)
            {
                string segment = current.name;
                if (current.parent != null)
                {
                    if (CountSameNameChildren(current.parent, current.name) > 1)
                        segment += "~" + current.GetSiblingIndex().ToString();
                }
                else
                {
                    Scene scene = current.gameObject.scene;
                    // For a root object the siblings are the scene's root objects, and
                    // GetSiblingIndex gives the position among them.
                    GameObject[] roots = (GameObject[])(scene.IsValid() ? scene.GetRootGameObjects() : null);
                    if (roots != null && CountSameNameRoots(roots, current.name) > 1)
                        segment += "~" + current.GetSiblingIndex().ToString();
                }

                segments.Add(segment);
                current = current.parent;
            }
            // Segments were collected leaf-first, so they are reversed before joining.
            segments.Reverse();
            return string.Join("/", segments.ToArray());
        }

        /// <summary>
        /// Resolves a path from GetNetworkPath in the active scene only; returns null when the
        /// scene is not loaded or any segment fails to match.
        /// </summary>
        internal static GameObject FindGameObjectByNetworkPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            string[] segments = path.Split('/');
            if (segments.Length == 0)
                return null;

            Scene scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            if (!scene.IsValid() || !scene.isLoaded)
                return null;

            GameObject[] roots = (GameObject[])scene.GetRootGameObjects();
            string expectedName;
            int expectedIndex;
            // The root segment is tried by index first, accepted only when the name at that index
            // also matches; otherwise the first root with that name is taken.
            SplitSegment(segments[0], out expectedName, out expectedIndex);

            Transform current = null;
            if (expectedIndex >= 0 && expectedIndex < roots.Length &&
                roots[expectedIndex] != null && roots[expectedIndex].name == expectedName)
            {
                current = roots[expectedIndex].transform;
            }
            else
            {
                for (int i = 0; i < roots.Length; i++)
                {
                    if (roots[i] != null && roots[i].name == expectedName)
                    {
                        current = roots[i].transform;
                        break;
                    }
                }
            }

            // Stops as soon as a segment fails, leaving current null.
            for (int i = 1; i < segments.Length && current != null; i++)
            {
                string childName;
                int childIndex;
                SplitSegment(segments[i], out childName, out childIndex);

                // The stored sibling index is trusted only if the child there still has the
                // expected name.
                if (childIndex >= 0 && childIndex < current.childCount)
                {
                    Transform indexedChild = current.GetChild(childIndex);
                    if (indexedChild != null && indexedChild.name == childName)
                    {
                        current = indexedChild;
                        continue;
                    }
                }

                // Name-only fallback: Transform.Find with a plain name returns the first direct
                // child so named, or null.
                current = current.Find(childName);
            }

            return current != null ? current.gameObject : null;
        }

        /// <summary>
        /// Counts direct children named exactly name; decides whether a path segment needs a
        /// "~index" suffix.
        /// </summary>
        private static int CountSameNameChildren(Transform parent, string name)
        {
            if (parent == null)
                return 0;

            int count = 0;
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child != null && child.name == name)
                    count++;
            }

            return count;
        }

        /// <summary>
        /// Same count over scene root objects, for segments at the top of a network path.
        /// </summary>
        private static int CountSameNameRoots(GameObject[] roots, string name)
        {
            if (roots == null)
                return 0;

            int count = 0;
            for (int i = 0; i < roots.Length; i++)
            {
                if (roots[i] != null && roots[i].name == name)
                    count++;
            }

            return count;
        }

        /// <summary>
        /// Splits "Bone~2" into "Bone" and 2. "Bone~x", "Bone" and "~2" stay whole with index -1,
        /// since the suffix must parse as an int and the "~" must not be the first character.
        /// </summary>
        private static void SplitSegment(string segment, out string name, out int index)
        {
            name = segment ?? string.Empty;
            index = -1;
            int separator = name.LastIndexOf('~');
            int parsedIndex;
            if (separator <= 0 || !int.TryParse(name.Substring(separator + 1), out parsedIndex))
                return;

            index = parsedIndex;
            name = name.Substring(0, separator);
        }

        /// <summary>
        /// Returns root when it holds an active Armature with at least 32 descendants. Otherwise it
        /// returns the best matching character elsewhere in the active scene, or root if none
        /// exists.
        /// </summary>
        internal static Transform FindPersonRoot(Transform root)
        {
            if (root == null)
                return null;

            List<Transform> candidates = new List<Transform>();
            CollectArmatures(root, candidates);
            for (int i = 0; i < candidates.Count; i++)
            {
                if (candidates[i] != null && candidates[i].gameObject.activeInHierarchy &&
                    CountDescendants(candidates[i]) >= 32)
                {
                    // The candidate only qualifies root; root itself, not the Armature, is
                    // returned.
                    return root;
                }
            }

            // Without a usable rig under the given root, fall back to a loaded
            // Mita object elsewhere in the scene that owns a visible mesh.
            Transform external = FindExternalMitaVisualRoot(root);
            if (external != null)
                return external;

            return root;
        }

        /// <summary>
        /// Walks every active object in the active scene outside sourceRoot whose name contains
        /// "Mita", ignoring case. A match qualifies when it has an active Armature with at least 32
        /// descendants and any SkinnedMeshRenderer, inactive ones included. Names containing
        /// "MitaPerson" rank first, then distance to sourceRoot.
        /// </summary>
        private static Transform FindExternalMitaVisualRoot(Transform sourceRoot)
        {
            if (sourceRoot == null)
                return null;

            Scene scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            if (!scene.IsValid() || !scene.isLoaded)
                return null;

            Transform best = null;
            float bestDistance = float.MaxValue;
            int bestNameScore = -1;
            List<Transform> pending = new List<Transform>(256);
            GameObject[] roots = (GameObject[])scene.GetRootGameObjects();
            // Roots are pushed in reverse so the stack pops them in scene order.
            for (int i = roots.Length - 1; i >= 0; i--)
            {
                if (roots[i] != null)
                    pending.Add(roots[i].transform);
            }

            while (pending.Count > 0)
            {
                int lastIndex = pending.Count - 1;
                Transform current = pending[lastIndex];
                pending.RemoveAt(lastIndex);
                // Skipping an inactive node also skips its subtree, which is consistent because
                // descendants of an inactive object are inactive in the hierarchy.
                if (current == null || !current.gameObject.activeInHierarchy)
                    continue;

                // Excludes sourceRoot and its own descendants, so the search cannot return the
                // object it is replacing.
                if (current != sourceRoot && !current.IsChildOf(sourceRoot) &&
                    current.name.IndexOf("Mita", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    List<Transform> armatures = new List<Transform>();
                    CollectArmatures(current, armatures);
                    int qualifyingArmatures = 0;
                    for (int i = 0; i < armatures.Count; i++)
                    {
                        Transform candidate = armatures[i];
                        if (candidate != null && candidate.gameObject.activeInHierarchy &&
                            CountDescendants(candidate) >= 32)
                        {
                            qualifyingArmatures++;
                        }
                    }

                    if (qualifyingArmatures > 0 &&
                        current.GetComponentInChildren<SkinnedMeshRenderer>(true) != null)
                    {
                        float distance = Vector3.Distance(sourceRoot.position, current.position);
                        int nameScore = current.name.IndexOf("MitaPerson", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0;
                        // Name score dominates distance: a "MitaPerson" match 50 units away beats
                        // a plain match 1 unit away.
                        if (best == null || nameScore > bestNameScore ||
                            (nameScore == bestNameScore && distance < bestDistance))
                        {
                            best = current;
                            bestDistance = distance;
                            bestNameScore = nameScore;
                        }
                    }
                }

                // Traversal continues below a match, so a nested object that also qualifies can
                // still be compared and chosen.
                for (int i = current.childCount - 1; i >= 0; i--)
                {
                    Transform child = current.GetChild(i);
                    if (child != null)
                        pending.Add(child);
                }
            }

            return best;
        }

        /// <summary>
        /// Counts how many of the first 16 BoneSyncData.BonePaths resolve under the person root via
        /// Transform.Find; empty entries are skipped.
        /// </summary>
        internal static int CountMatchingBones(Transform personRoot)
        {
            if (personRoot == null)
                return 0;

            int count = 0;
            for (int i = 0; i < 16; i++)
            {
                string path = BoneSyncData.BonePaths[i];
                if (!string.IsNullOrEmpty(path) && personRoot.Find(path) != null)
                    count++;
            }

            return count;
        }

        /// <summary>
        /// Number of transforms under the selected skeleton root, excluding the root itself.
        /// </summary>
        internal static int CountSyncTransforms(Transform personRoot)
        {
            if (personRoot == null)
                return 0;

            return CountDescendants(GetSkeletonRoot(personRoot));
        }

        /// <summary>
        /// One-line diagnostic of the person root and up to five of its Armature nodes, each with
        /// scene path, active state and descendant count; exceptions are folded into the returned
        /// text.
        /// </summary>
        internal static string DescribeRig(Transform personRoot)
        {
            if (personRoot == null)
                return "personRoot=<null>";

            try
            {
                List<Transform> candidates = new List<Transform>();
                CollectArmatures(personRoot, candidates);

                StringBuilder details = new StringBuilder();
                details.Append("personRoot='").Append(personRoot.name)
                    .Append("' active=").Append(personRoot.gameObject.activeInHierarchy)
                    .Append("' armatures=").Append(candidates.Count);

                const int MaxArmatures = 5;
                int listed = 0;
                for (int i = 0; i < candidates.Count && listed < MaxArmatures; i++)
                {
                    Transform candidate = candidates[i];
                    if (candidate == null)
                        continue;

                    details.Append(" [")
                        .Append(GetNetworkPath(candidate))
                        .Append(" active=").Append(candidate.gameObject.activeInHierarchy)
                        .Append(" descendants=").Append(CountDescendants(candidate))
                        .Append("]");
                    listed++;
                }

                return details.ToString();
            }
            catch (Exception rigException)
            {
                return "personRoot='" + personRoot.name + "' rig-description-failed=" +
                    rigException.GetType().Name + ": " + rigException.Message;
            }
        }

        /// <summary>
        /// Diagnoses why Apply may fail to map. It lists up to five Armature candidates with exact
        /// and sibling-fallback match counts and the root FindBestSkeletonRoot selects. It also
        /// lists up to six plain bone paths that do not resolve under that root, even with sibling
        /// fallback.
        /// </summary>
        internal static string DescribeApplyCandidates(Transform personRoot,
            Dictionary<string, BoneTransformData> boneData)
        {
            if (personRoot == null)
                return "personRoot=<null>";
            if (boneData == null)
                return "boneData=<null>";

            try
            {
                List<Transform> candidates = new List<Transform>();
                CollectArmatures(personRoot, candidates);

                StringBuilder summary = new StringBuilder();
                summary.Append("root='").Append(personRoot.name).Append("' candidates=");
                if (candidates.Count == 0)
                    summary.Append("<none>");

                // The limit counts list positions, so null candidates still use one of the five
                // slots.
                for (int i = 0; i < candidates.Count && i < 5; i++)
                {
                    Transform candidate = candidates[i];
                    if (candidate == null)
                        continue;

                    summary.Append(i == 0 ? "" : "; ")
                        .Append(GetNetworkPath(candidate))
                        .Append(" active=").Append(candidate.gameObject.activeInHierarchy)
                        .Append(" exact=").Append(CountMatchingPaths(candidate, boneData, false))
                        .Append(" relaxed=").Append(CountMatchingPaths(candidate, boneData, true))
                        .Append(" descendants=").Append(CountDescendants(candidate));
                }

                Transform selected = FindBestSkeletonRoot(personRoot, boneData);
                summary.Append(" selected='")
                    .Append(selected != null ? GetNetworkPath(selected) : "<none>")
                    .Append("'");

                if (selected != null)
                {
                    summary.Append(" unmapped=");
                    int listed = 0;
                    foreach (string path in boneData.Keys)
                    {
                        // Special keys are not bone paths under the rig root, so they are never
                        // reported as unmapped.
                        if (string.IsNullOrEmpty(path) || path == RigRootPosePath ||
                            path == RigWorldPosePath || IsModelPosePath(path) ||
                            IsHeadPosePath(path) ||
                            FindRelativePath(selected, path, true) != null)
                        {
                            continue;
                        }

                        if (listed > 0)
                            summary.Append(",");
                        summary.Append(path);
                        listed++;
                        if (listed >= 6)
                            break;
                    }

                    if (listed == 0)
                        summary.Append("<none>");
                }

                return summary.ToString();
            }
            catch (Exception exception)
            {
                return "apply-diagnostics-failed=" + exception.GetType().Name +
                    ": " + exception.Message;
            }
        }

        /// <summary>
        /// Recursive count of all transforms below root, e.g. Armature/Hips/Spine gives 2;
        /// recursion depth equals hierarchy depth.
        /// </summary>
        private static int CountDescendants(Transform root)
        {
            if (root == null)
                return 0;

            int count = 0;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                if (child == null)
                    continue;

                count++;
                count += CountDescendants(child);
            }

            return count;
        }

        /// <summary>
        /// Chooses among every "Armature" node under the person root, falling back to the person
        /// root itself when none exists.
        /// </summary>
        private static Transform GetSkeletonRoot(Transform personRoot)
        {
            if (personRoot == null)
                return null;

            Transform bestArmature = null;
            int bestCount = -1;
            bool bestArmatureActive = false;
            FindArmatures(personRoot, ref bestArmature, ref bestCount, ref bestArmatureActive);
            return bestArmature != null ? bestArmature : personRoot;
        }

        private static void FindArmatures(Transform current, ref Transform bestArmature,
            ref int bestCount, ref bool bestArmatureActive)
        {
            if (current == null)
                return;

            if (current.name == "Armature")
            {
                bool active = current.gameObject.activeInHierarchy;
                int count = CountDescendants(current);
                // An active Armature beats any inactive one, and within the same active state the
                // larger subtree wins. Equal counts keep the earlier one in pre-order because the
                // comparison is strict.
                if (bestArmature == null || (active && !bestArmatureActive) ||
                    (active == bestArmatureActive && count > bestCount))
                {
                    bestArmature = current;
                    bestCount = count;
                    bestArmatureActive = active;
                }
            }

            for (int i = 0; i < current.childCount; i++)
                FindArmatures(current.GetChild(i), ref bestArmature, ref bestCount, ref bestArmatureActive);
        }

        /// <summary>
        /// Samples every bound transform into a new dictionary. Returns null on null input, when no
        /// binding is available, or on any exception, which is logged at most once per five
        /// seconds.
        /// </summary>
        internal static Dictionary<string, BoneTransformData> Sample(Transform personRoot)
        {
            if (personRoot == null)
                return null;

            try
            {
                PoseBinding binding = GetSampleBinding(personRoot);
                if (binding == null || binding.Paths == null || binding.Targets == null)
                    return null;

                Dictionary<string, BoneTransformData> result =
                    new Dictionary<string, BoneTransformData>(binding.Paths.Length);
                int missing = 0;
                for (int i = 0; i < binding.Paths.Length; i++)
                {
                    Transform target = binding.Targets[i];
                    if (target == null)
                    {
                        missing++;
                        continue;
                    }

                    // Only the world-pose key reads world space; every other entry, including
                    // wrappers and the rig-root local entry, is sampled locally.
                    bool world = binding.Paths[i] == RigWorldPosePath;
                    Vector3 position = world ? target.position : target.localPosition;
                    Quaternion rotation = world ? target.rotation : target.localRotation;
                    // Non-finite values are dropped without counting as missing, so the result can
                    // have fewer keys than the binding has paths.
                    if (!IsFinite(position) || !IsFinite(rotation))
                        continue;

                    // Head entries and nodes in a head chain are sent with identity rotation, so
                    // only their positions carry information; Apply likewise leaves rotation alone
                    // on head-chain nodes.
                    if (!world && IsHeadPosePath(binding.Paths[i]))
                        rotation = Quaternion.identity;
                    else if (!world && IsInsideHeadChain(target, binding.RigRoot))
                        rotation = Quaternion.identity;

                    BoneTransformData data = new BoneTransformData();
                    data.PosX = position.x;
                    data.PosY = position.y;
                    data.PosZ = position.z;
                    data.RotX = rotation.x;
                    data.RotY = rotation.y;
                    data.RotZ = rotation.z;
                    data.RotW = rotation.w;
                    result[binding.Paths[i]] = data;
                }

                // Recording the count lets the next validation force a rebuild even if the
                // immediate one below does not replace the binding.
                binding.MissingTargets = missing;
                if (missing > 0)
                {
                    // Destroyed targets trigger an immediate rebuild. The new binding is sampled
                    // and returned if it has paths and records no missing targets; otherwise the
                    // partial result from the old binding is returned.
                    PoseBinding rebuilt = BuildSampleBinding(personRoot);
                    if (rebuilt != null)
                    {
                        SampleBindings[personRoot.GetInstanceID()] = rebuilt;
                        if (rebuilt.Paths != null && rebuilt.Paths.Length > 0 && rebuilt.MissingTargets == 0)
                            return SampleBinding(rebuilt);
                    }
                }

                return result;
            }
            catch (Exception exception)
            {
                if (Time.unscaledTime >= _nextSampleFailureLogTime)
                {
                    _nextSampleFailureLogTime = Time.unscaledTime + 5f;
                    DiagnosticLog.Warning("MitaBoneSync.Sample failed for '" + personRoot.name + "': " +
                        exception.GetType().Name + ": " + exception.Message + ". " +
                        DescribeRig(personRoot));
                }
                return null;
            }
        }

        /// <summary>
        /// Same sampling pass as Sample, on a binding already known to be current, with no rebuild
        /// step; keep the two loops in step when changing what is sent.
        /// </summary>
        private static Dictionary<string, BoneTransformData> SampleBinding(PoseBinding binding)
        {
            Dictionary<string, BoneTransformData> result = new Dictionary<string, BoneTransformData>(binding.Paths.Length);
            int missing = 0;
            for (int i = 0; i < binding.Paths.Length; i++)
            {
                Transform target = binding.Targets[i];
                if (target == null)
                {
                    missing++;
                    continue;
                }

                bool world = binding.Paths[i] == RigWorldPosePath;
                Vector3 position = world ? target.position : target.localPosition;
                Quaternion rotation = world ? target.rotation : target.localRotation;
                if (!IsFinite(position) || !IsFinite(rotation))
                    continue;

                if (!world && IsHeadPosePath(binding.Paths[i]))
                    rotation = Quaternion.identity;
                else if (!world && IsInsideHeadChain(target, binding.RigRoot))
                    rotation = Quaternion.identity;

                BoneTransformData data = new BoneTransformData();
                data.PosX = position.x;
                data.PosY = position.y;
                data.PosZ = position.z;
                data.RotX = rotation.x;
                data.RotY = rotation.y;
                data.RotZ = rotation.z;
                data.RotW = rotation.w;
                result[binding.Paths[i]] = data;
            }

            binding.MissingTargets = missing;
            return result;
        }

        /// <summary>
        /// Returns the cached sample binding for the root or rebuilds it. Full validation runs only
        /// when the binding's next validation time has passed; otherwise a present, non-empty
        /// binding is reused unchecked.
        /// </summary>
        private static PoseBinding GetSampleBinding(Transform personRoot)
        {
            int rootId = personRoot.GetInstanceID();
            PoseBinding binding;
            // Zero paths count as stale, so a rig with no descendants is rebuilt on every call.
            bool rebuild = !SampleBindings.TryGetValue(rootId, out binding) ||
                binding == null || binding.PersonRoot != personRoot ||
                binding.RigRoot == null || binding.Paths == null || binding.Paths.Length == 0;
            if (!rebuild && Time.unscaledTime >= binding.NextValidationTime)
            {
                // The next check is scheduled before validating, so a binding that passes is not
                // rechecked for another quarter second.
                binding.NextValidationTime = Time.unscaledTime + BindingValidationInterval;
                if (!IsSameOrChild(binding.RigRoot, personRoot) ||
                    !binding.RigRoot.gameObject.activeInHierarchy ||
                    ComputeHierarchyFingerprint(personRoot) != binding.HierarchyFingerprint ||
                    binding.MissingTargets > 0)
                {
                    rebuild = true;
                }

                // Per-target checks run only if the cheaper checks passed, and stop at the first
                // invalid target.
                for (int i = 0; !rebuild && i < binding.Targets.Length; i++)
                {
                    Transform target = binding.Targets[i];
                    if (!IsValidPoseTarget(binding, binding.Paths[i], target))
                        rebuild = true;
                }
            }

            if (rebuild)
            {
                binding = BuildSampleBinding(personRoot);
                if (binding != null)
                    SampleBindings[rootId] = binding;
                // Pruning happens only on rebuild, so the cache grows only when new roots appear.
                PruneBindings(SampleBindings);
            }

            return binding;
        }

        /// <summary>
        /// Builds a sample binding from the skeleton root chosen by GetSkeletonRoot. With a rig of
        /// zero descendants it returns an empty binding rather than null.
        /// </summary>
        private static PoseBinding BuildSampleBinding(Transform personRoot)
        {
            if (personRoot == null)
                return null;

            Transform rigRoot = GetSkeletonRoot(personRoot);
            if (rigRoot == null)
                return null;

            int descendantCount = CountDescendants(rigRoot);
            int modelWrapperCount = CountModelWrappers(personRoot, rigRoot);
            // Capacity covers descendants, wrappers and one special entry; the second special key
            // may cause one growth, which is harmless.
            List<string> paths = new List<string>(descendantCount + modelWrapperCount + 1);
            List<Transform> targets = new List<Transform>(descendantCount + modelWrapperCount + 1);
            if (descendantCount > 0)
            {
                // Order is wrappers outermost first, then rig-root local, rig-root world, then
                // every descendant in pre-order.
                CollectModelWrappers(personRoot, rigRoot, paths, targets);
                paths.Add(RigRootPosePath);
                targets.Add(rigRoot);
                paths.Add(RigWorldPosePath);
                targets.Add(rigRoot);
                CollectSampleChildren(rigRoot, string.Empty, paths, targets);
            }

            return new PoseBinding
            {
                PersonRoot = personRoot,
                RigRoot = rigRoot,
                Paths = paths.ToArray(),
                Targets = targets.ToArray(),
                HierarchyFingerprint = ComputeHierarchyFingerprint(personRoot),
                NextValidationTime = Time.unscaledTime + BindingValidationInterval
            };
        }

        /// <summary>
        /// Counts transforms strictly between rigRoot and personRoot, e.g.
        /// personRoot/Model/Body/Armature gives 2. Returns 0 if rigRoot is not under personRoot.
        /// Used only to size lists.
        /// </summary>
        private static int CountModelWrappers(Transform personRoot, Transform rigRoot)
        {
            if (personRoot == null || rigRoot == null || rigRoot == personRoot)
                return 0;

            int count = 0;
            Transform cursor = rigRoot.parent;
            while (cursor != null && cursor != personRoot)
            {
                count++;
                cursor = cursor.parent;
            }

            return cursor == personRoot ? count : 0;
        }

        /// <summary>
        /// Adds one "$model:" entry per wrapper between personRoot and rigRoot. Nothing is added if
        /// walking up from rigRoot never reaches personRoot.
        /// </summary>
        private static void CollectModelWrappers(Transform personRoot, Transform rigRoot,
            List<string> paths, List<Transform> targets)
        {
            if (personRoot == null || rigRoot == null || paths == null || targets == null)
                return;

            List<Transform> wrappers = new List<Transform>();
            Transform cursor = rigRoot.parent;
            while (cursor != null && cursor != personRoot)
            {
                wrappers.Add(cursor);
                cursor = cursor.parent;
            }
            if (cursor != personRoot)
                return;

            // Wrappers were gathered innermost first; reversing yields e.g. "Model" before
            // "Model/Body", so outer transforms appear first.
            wrappers.Reverse();
            for (int i = 0; i < wrappers.Count; i++)
            {
                string relative = BuildRelativePath(personRoot, wrappers[i]);
                if (!string.IsNullOrEmpty(relative))
                {
                    paths.Add(ModelPosePathPrefix + relative);
                    targets.Add(wrappers[i]);
                }
            }
        }

        /// <summary>
        /// Path from root to target, root excluded, e.g. "Hips/Spine~1" when Spine has a same-named
        /// sibling. Empty when target is root, is not under root, or either is null.
        /// </summary>
        private static string BuildRelativePath(Transform root, Transform target)
        {
            if (root == null || target == null || target == root || !target.IsChildOf(root))
                return string.Empty;

            List<string> reversed = new List<string>();
            Transform cursor = target;
            while (cursor != null && cursor != root)
            {
                string segment = cursor.name;
                // Same suffix rule as CollectSampleChildren, so paths built here and there agree
                // for the same node.
                if (cursor.parent != null && CountSameNameChildren(cursor.parent, cursor.name) > 1)
                    segment += "~" + cursor.GetSiblingIndex().ToString();

                reversed.Add(segment);
                cursor = cursor.parent;
            }
            if (cursor != root)
                return string.Empty;

            reversed.Reverse();
            return string.Join("/", reversed.ToArray());
        }

        /// <summary>
        /// Ordinal prefix check; an empty or null path never matches.
        /// </summary>
        private static bool IsModelPosePath(string path)
        {
            return !string.IsNullOrEmpty(path) &&
                path.StartsWith(ModelPosePathPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Ordinal prefix check for head entries; an empty or null path never matches.
        /// </summary>
        private static bool IsHeadPosePath(string path)
        {
            return !string.IsNullOrEmpty(path) &&
                path.StartsWith(HeadPosePathPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// True for names starting with head, neck, jaw or eye after removing spaces and
        /// underscores and lowercasing, e.g. "Eye_L", "NeckTwist", "JawBone". Hyphens are kept,
        /// unlike GetHeadBoneScore.
        /// </summary>
        private static bool IsExplicitHeadBoneName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;

            string normalized = name.Replace(" ", string.Empty).Replace("_", string.Empty).ToLowerInvariant();
            if (normalized.StartsWith("head", StringComparison.Ordinal) ||
                normalized.StartsWith("neck", StringComparison.Ordinal) ||
                normalized.StartsWith("jaw", StringComparison.Ordinal) ||
                normalized.StartsWith("eye", StringComparison.Ordinal))
            {
                return true;
            }

            for (int i = 0; i < ExplicitHeadBoneNames.Length; i++)
            {
                if (normalized == ExplicitHeadBoneNames[i])
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Walks from target up to rigRoot, excluding rigRoot, and reports whether any node on the
        /// way has a head-like name. Descendants of a head bone therefore count as inside the
        /// chain. If target is outside rigRoot, the walk runs to the scene root.
        /// </summary>
        private static bool IsInsideHeadChain(Transform target, Transform rigRoot)
        {
            Transform cursor = target;
            while (cursor != null && cursor != rigRoot)
            {
                if (IsExplicitHeadBoneName(cursor.name))
                    return true;
                cursor = cursor.parent;
            }

            return false;
        }

        /// <summary>
        /// Pre-order walk that adds a head-prefixed entry for every node at or below the first
        /// head-like name. Once a node matches, all of its descendants are added too; root itself
        /// is never added.
        /// </summary>
        private static void CollectExplicitHeadTargets(Transform root, Transform current,
            bool insideHeadChain, List<string> paths, List<Transform> targets)
        {
            if (root == null || current == null || paths == null || targets == null)
                return;

            bool currentInsideHeadChain = insideHeadChain || IsExplicitHeadBoneName(current.name);
            if (current != root && currentInsideHeadChain)
            {
                string relative = BuildRelativePath(root, current);
                if (!string.IsNullOrEmpty(relative))
                {
                    paths.Add(HeadPosePathPrefix + relative);
                    targets.Add(current);
                }
            }

            for (int i = 0; i < current.childCount; i++)
                CollectExplicitHeadTargets(root, current.GetChild(i), currentInsideHeadChain, paths, targets);
        }

        /// <summary>
        /// Checks that a cached target still sits where its kind of path allows.
        /// </summary>
        private static bool IsValidPoseTarget(PoseBinding binding, string path, Transform target)
        {
            if (binding == null || target == null)
                return false;

            // Rig-root keys must still point at the binding's rig root itself.
            if (path == RigRootPosePath || path == RigWorldPosePath)
                return target == binding.RigRoot;

            // A wrapper must be the person root or under it, and must still contain the rig root.
            if (IsModelPosePath(path))
            {
                return IsSameOrChild(target, binding.PersonRoot) &&
                    (target == binding.PersonRoot || binding.RigRoot.IsChildOf(target));
            }

            // Head entries need only stay within the person root.
            if (IsHeadPosePath(path))
                return IsSameOrChild(target, binding.PersonRoot);

            // Plain bone entries must be the rig root or inside it.
            return target == binding.RigRoot || target.IsChildOf(binding.RigRoot);
        }

        /// <summary>
        /// Pre-order walk adding every descendant with a path relative to the original rig root,
        /// e.g. "Hips", "Hips/Spine", "Hips/Spine/Chest".
        /// </summary>
        private static void CollectSampleChildren(Transform parent, string parentPath, List<string> paths, List<Transform> targets)
        {
            if (parent == null)
                return;

            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child == null)
                    continue;

                string segment = child.name;
                // The suffix is the child's current sibling index, e.g. "Bone~2" for the third
                // child when two children are named "Bone"; the receiver verifies the name at that
                // index.
                if (CountSameNameChildren(parent, child.name) > 1)
                    segment += "~" + child.GetSiblingIndex().ToString();

                string path = string.IsNullOrEmpty(parentPath) ? segment : parentPath + "/" + segment;
                paths.Add(path);
                targets.Add(child);
                CollectSampleChildren(child, path, paths, targets);
            }
        }

        /// <summary>
        /// Writes a received pose onto the local rig and returns how many entries were applied.
        /// Returns 0 on null input, too few resolved targets, or any exception, which is logged at
        /// most once per five seconds.
        /// </summary>
        internal static int Apply(Transform personRoot, Dictionary<string, BoneTransformData> boneData)
        {
            if (personRoot == null || boneData == null)
                return 0;

            try
            {
                PoseBinding binding = GetApplyBinding(personRoot, boneData);
                if (binding == null || binding.Targets == null || binding.Values == null)
                    return 0;

                int resolvedTargets = 0;
                for (int i = 0; i < binding.Targets.Length; i++)
                {
                    if (binding.Targets[i] != null)
                        resolvedTargets++;
                }

                // Only apply when at least 90% of the received paths resolve
                // on the local rig.
                int requiredTargets = Mathf.Max(1,
                    Mathf.CeilToInt(binding.Targets.Length * 0.9f));
                // Example: 50 entries require ceil(45.0) = 45 resolved; with 44 nothing is written
                // and the shortfall is recorded so the next validation rebuilds. The minimum of 1
                // means an empty binding never applies.
                if (resolvedTargets < requiredTargets)
                {
                    binding.MissingTargets = binding.Targets.Length - resolvedTargets;
                    return 0;
                }

                int applied = 0;
                int missingTargets = 0;

                // Apply all local poses first; the rig root's world pose and
                // head entries are skipped here.
                for (int i = 0; i < binding.Targets.Length; i++)
                {
                    // The world entry is deferred so it lands after the rig-root local entry,
                    // which targets the same transform; head entries are skipped here.
                    if (binding.Paths[i] == RigWorldPosePath || IsHeadPosePath(binding.Paths[i]))
                        continue;

                    Transform target = binding.Targets[i];
                    if (target == null)
                    {
                        missingTargets++;
                        continue;
                    }

                    // Values were refreshed by GetApplyBinding for this call. A key missing from
                    // the dictionary leaves a default value here.
                    BoneTransformData data = binding.Values[i];
                    Vector3 position = new Vector3(
                        data.PosX,
                        data.PosY,
                        data.PosZ);
                    Quaternion rotation = new Quaternion(
                        data.RotX,
                        data.RotY,
                        data.RotZ,
                        data.RotW);

                    if (!IsFinite(position) || !IsFinite(rotation))
                        continue;

                    // Never copy rotation into a node inside the head chain;
                    // the local head keeps its own rotation.
                    Vector3 localPosition = target.localPosition;
                    Quaternion localRotation = target.localRotation;
                    // Writes only when the position moved more than 0.0001 units (squared 1e-8),
                    // avoiding needless transform updates.
                    if ((localPosition - position).sqrMagnitude > 1e-08f)
                        target.localPosition = position;
                    // The absolute dot treats q and -q as the same rotation; rotations within
                    // about 1e-6 of the current one are left untouched.
                    if (!IsInsideHeadChain(target, binding.RigRoot) &&
                        1f - Mathf.Abs(Quaternion.Dot(localRotation, rotation)) > 1e-06f)
                        target.localRotation = rotation;
                    // Counted even when neither write was needed, so the return value reflects
                    // processed entries, not changed ones.
                    applied++;
                }

                // Finally apply the remote world pose of the rig root.
                for (int i = 0; i < binding.Targets.Length; i++)
                {
                    // Only the world-pose entry is handled in this pass.
                    if (binding.Paths[i] != RigWorldPosePath)
                        continue;

                    Transform target = binding.Targets[i];
                    if (target == null)
                    {
                        missingTargets++;
                        continue;
                    }

                    BoneTransformData data = binding.Values[i];
                    Vector3 position = new Vector3(
                        data.PosX,
                        data.PosY,
                        data.PosZ);
                    Quaternion rotation = new Quaternion(
                        data.RotX,
                        data.RotY,
                        data.RotZ,
                        data.RotW);

                    if (IsFinite(position) && IsFinite(rotation))
                    {
                        // World placement last makes the rig root land exactly on the sender's
                        // world pose, regardless of the local values written for it earlier.
                        target.SetPositionAndRotation(position, rotation);
                        applied++;
                    }
                }

                // Nonzero forces a rebuild at the next validation.
                binding.MissingTargets = missingTargets;
                return applied;
            }
            catch (Exception exception)
            {
                if (Time.unscaledTime >= _nextApplyFailureLogTime)
                {
                    _nextApplyFailureLogTime = Time.unscaledTime + 5f;
                    DiagnosticLog.Warning("MitaBoneSync.Apply failed for '" + personRoot.name + "': " +
                        exception.GetType().Name + ": " + exception.Message + ". " +
                        DescribeRig(personRoot));
                }
                return 0;
            }
        }

        /// <summary>
        /// Returns the cached apply binding or rebuilds it, then copies the current values into
        /// Values in path order. Returns null only if building fails.
        /// </summary>
        private static PoseBinding GetApplyBinding(Transform personRoot, Dictionary<string, BoneTransformData> boneData)
        {
            int rootId = personRoot.GetInstanceID();
            PoseBinding binding;
            // A change in entry count always forces a rebuild, whatever the validation timer says.
            bool rebuild = !ApplyBindings.TryGetValue(rootId, out binding) ||
                binding == null || binding.PersonRoot != personRoot ||
                binding.RigRoot == null || binding.Paths == null ||
                binding.Paths.Length != boneData.Count;
            if (!rebuild && Time.unscaledTime >= binding.NextValidationTime)
            {
                binding.NextValidationTime = Time.unscaledTime + BindingValidationInterval;
                // Same staleness rules as the sample cache.
                if (!IsSameOrChild(binding.RigRoot, personRoot) ||
                    !binding.RigRoot.gameObject.activeInHierarchy ||
                    ComputeHierarchyFingerprint(personRoot) != binding.HierarchyFingerprint ||
                    binding.MissingTargets > 0)
                {
                    rebuild = true;
                }

                for (int i = 0; !rebuild && i < binding.Targets.Length; i++)
                {
                    Transform target = binding.Targets[i];
                    if (!IsValidPoseTarget(binding, binding.Paths[i], target))
                        rebuild = true;
                }
            }

            if (rebuild)
            {
                binding = BuildApplyBinding(personRoot, boneData);
                if (binding == null)
                    return null;
                ApplyBindings[rootId] = binding;
                PruneBindings(ApplyBindings);
            }

            // A new dictionary instance with the same count but different keys gets a fresh
            // binding. Reusing an instance skips the key check.
            if (!object.ReferenceEquals(binding.Source, boneData) &&
                !ContainsAllPaths(binding.Paths, boneData))
            {
                binding = BuildApplyBinding(personRoot, boneData);
                if (binding == null)
                    return null;
                ApplyBindings[rootId] = binding;
            }

            // Lookup by key makes the copy independent of the new dictionary's enumeration order.
            for (int i = 0; i < binding.Paths.Length; i++)
            {
                BoneTransformData value;
                binding.Values[i] = boneData.TryGetValue(binding.Paths[i], out value)
                    ? value
                    : new BoneTransformData();
            }
            binding.Source = boneData;
            return binding;
        }

        /// <summary>
        /// Resolves every received key against the local rig once. The rig root is the Armature
        /// that best matches the received paths, not necessarily the largest. Unresolved keys keep
        /// a null target.
        /// </summary>
        private static PoseBinding BuildApplyBinding(Transform personRoot, Dictionary<string, BoneTransformData> boneData)
        {
            if (personRoot == null || boneData == null)
                return null;

            Transform rigRoot = FindBestSkeletonRoot(personRoot, boneData);
            if (rigRoot == null)
                return null;

            // Resolve paths once when the rig layout changes; steady state then
            // touches only cached transforms.
            string[] paths = new string[boneData.Count];
            Transform[] targets = new Transform[boneData.Count];
            BoneTransformData[] values = new BoneTransformData[boneData.Count];
            int index = 0;
            int missing = 0;
            // Array positions follow the dictionary's enumeration order; only Paths and Targets
            // need to stay aligned, since Values are refilled by key later.
            foreach (KeyValuePair<string, BoneTransformData> pair in boneData)
            {
                paths[index] = pair.Key;
                Transform target;
                if (string.IsNullOrEmpty(pair.Key))
                    target = null;
                else if (pair.Key == RigRootPosePath || pair.Key == RigWorldPosePath)
                    target = rigRoot;
                else if (IsModelPosePath(pair.Key))
                    target = FindRelativePath(personRoot, pair.Key.Substring(ModelPosePathPrefix.Length));
                else if (IsHeadPosePath(pair.Key))
                    target = FindRelativePath(personRoot, pair.Key.Substring(HeadPosePathPrefix.Length));
                else
                    target = FindRelativePath(rigRoot, pair.Key);
                // If a wrapper path does not resolve but its last segment, with any "~index"
                // removed, equals the local person root's name, the person root is used as that
                // wrapper's target.
                if (target == null && IsModelPosePath(pair.Key))
                {
                    string relative = pair.Key.Substring(ModelPosePathPrefix.Length);
                    int lastSlash = relative.LastIndexOf('/');
                    string expectedName;
                    int expectedIndex;
                    SplitSegment(lastSlash >= 0 ? relative.Substring(lastSlash + 1) : relative,
                        out expectedName, out expectedIndex);
                    if (personRoot.name == expectedName)
                        target = personRoot;
                }
                // Only plain bone paths get a second, name-only attempt, which tolerates reordered
                // siblings with duplicate names.
                if (target == null && !string.IsNullOrEmpty(pair.Key) &&
                    pair.Key != RigRootPosePath && pair.Key != RigWorldPosePath &&
                    !IsModelPosePath(pair.Key) && !IsHeadPosePath(pair.Key))
                {
                    target = FindRelativePath(rigRoot, pair.Key, true);
                }

                targets[index] = target;
                if (target == null)
                    missing++;

                values[index] = pair.Value;
                index++;
            }

            return new PoseBinding
            {
                PersonRoot = personRoot,
                RigRoot = rigRoot,
                Paths = paths,
                Targets = targets,
                Values = values,
                Source = boneData,
                MissingTargets = missing,
                HierarchyFingerprint = ComputeHierarchyFingerprint(personRoot),
                NextValidationTime = Time.unscaledTime + BindingValidationInterval
            };
        }

        /// <summary>
        /// True only if counts match and every cached path, none empty, exists in the dictionary;
        /// equal counts make this a full key-set match.
        /// </summary>
        private static bool ContainsAllPaths(string[] paths, Dictionary<string, BoneTransformData> boneData)
        {
            if (paths == null || boneData == null || paths.Length != boneData.Count)
                return false;

            for (int i = 0; i < paths.Length; i++)
            {
                if (string.IsNullOrEmpty(paths[i]) || !boneData.ContainsKey(paths[i]))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Runs only above 32 entries. It removes bindings whose root is null, which Unity's
        /// overloaded equality also reports for destroyed objects; live roots are never evicted.
        /// </summary>
        private static void PruneBindings(Dictionary<int, PoseBinding> bindings)
        {
            if (bindings.Count <= 32)
                return;

            List<int> dead = null;
            foreach (KeyValuePair<int, PoseBinding> pair in bindings)
            {
                if (pair.Value == null || pair.Value.PersonRoot == null)
                {
                    if (dead == null)
                        dead = new List<int>();
                    dead.Add(pair.Key);
                }
            }

            if (dead == null)
                return;

            for (int i = 0; i < dead.Count; i++)
                bindings.Remove(dead[i]);
        }

        /// <summary>
        /// Ranks Armature candidates, plus the person root when no rig-root key was received, by
        /// how many plain bone paths resolve under each.
        /// </summary>
        private static Transform FindBestSkeletonRoot(Transform personRoot, Dictionary<string, BoneTransformData> boneData)
        {
            if (personRoot == null || boneData == null)
                return null;

            List<Transform> candidates = new List<Transform>();
            CollectArmatures(personRoot, candidates);
            // Without a rig-root key the sender's paths may be relative to the person root itself,
            // so it is tried first.
            if (!boneData.ContainsKey(RigRootPosePath))
                candidates.Insert(0, personRoot);
            if (candidates.Count == 0)
                return null;

            Transform best = null;
            int bestExact = 0;
            int bestRelaxed = 0;
            int bestDescendants = -1;
            for (int i = 0; i < candidates.Count; i++)
            {
                Transform candidate = candidates[i];
                // The person root is considered even when inactive; Armatures must be active in
                // the hierarchy.
                if (candidate == null || (candidate != personRoot &&
                    !candidate.gameObject.activeInHierarchy))
                {
                    continue;
                }

                int exact = CountMatchingPaths(candidate, boneData, false);
                int nonRootPaths = CountNonRigRootPaths(boneData);
                // A candidate that resolves every plain path exactly is returned immediately,
                // ahead of any later candidate.
                if (nonRootPaths > 0 && exact == nonRootPaths)
                    return candidate;

                int relaxed = CountMatchingPaths(candidate, boneData, true);
                int descendants = CountDescendants(candidate);
                // A candidate matching nothing is skipped. If all are skipped the result is null
                // and BuildApplyBinding fails.
                if (nonRootPaths > 0 && exact == 0 && relaxed == 0)
                    continue;
                // Ranking is by exact matches, then sibling-fallback matches, then descendant
                // count. With no plain paths every count is 0, so the candidate with the most
                // descendants wins.
                if (best == null || exact > bestExact || (exact == bestExact && relaxed > bestRelaxed) ||
                    (exact == bestExact && relaxed == bestRelaxed && descendants > bestDescendants))
                {
                    best = candidate;
                    bestExact = exact;
                    bestRelaxed = relaxed;
                    bestDescendants = descendants;
                }
            }

            return best;
        }

        /// <summary>
        /// Order-dependent hash over a pre-order walk of names, instance IDs, child counts and
        /// active flags. Renaming, adding, removing, reparenting, reordering or toggling any node
        /// changes it in practice; unchecked arithmetic wraps on overflow instead of throwing.
        /// </summary>
        private static int ComputeHierarchyFingerprint(Transform root)
        {
            if (root == null)
                return 0;

            unchecked
            {
                int hash = 17;
                Stack<Transform> stack = new Stack<Transform>();
                stack.Push(root);
                while (stack.Count > 0)
                {
                    Transform current = stack.Pop();
                    if (current == null)
                    {
                        hash = hash * 31 + 1;
                        continue;
                    }

                    string name = current.name ?? string.Empty;
                    for (int i = 0; i < name.Length; i++)
                        hash = hash * 31 + name[i];
                    // Including the instance ID makes a replaced object with the same name and
                    // shape still change the fingerprint.
                    hash = hash * 31 + current.GetInstanceID();
                    hash = hash * 31 + current.childCount;
                    hash = hash * 31 + (current.gameObject.activeInHierarchy ? 1 : 0);
                    for (int i = current.childCount - 1; i >= 0; i--)
                        stack.Push(current.GetChild(i));
                }

                return hash;
            }
        }

        /// <summary>
        /// Collects every node named exactly "Armature" in pre-order, including current itself.
        /// </summary>
        private static void CollectArmatures(Transform current, List<Transform> candidates)
        {
            if (current == null || candidates == null)
                return;

            if (current.name == "Armature")
                candidates.Add(current);

            for (int i = 0; i < current.childCount; i++)
                CollectArmatures(current.GetChild(i), candidates);
        }

        /// <summary>
        /// Counts plain bone paths resolving under root, either strictly by "~index" or with
        /// sibling fallback; special and prefixed keys are excluded, so exact matches can at most
        /// equal CountNonRigRootPaths.
        /// </summary>
        private static int CountMatchingPaths(Transform root, Dictionary<string, BoneTransformData> boneData,
            bool allowSiblingFallback)
        {
            if (root == null || boneData == null)
                return 0;

            int matches = 0;
            foreach (string path in boneData.Keys)
            {
                if (!string.IsNullOrEmpty(path) && path != RigRootPosePath &&
                    path != RigWorldPosePath && !IsModelPosePath(path) &&
                    !IsHeadPosePath(path) &&
                    FindRelativePath(root, path, allowSiblingFallback) != null)
                {
                    matches++;
                }
            }

            return matches;
        }

        /// <summary>
        /// Counts keys FindBestSkeletonRoot expects to resolve under a rig root, i.e. every key
        /// that is not empty, a rig-root key or prefixed.
        /// </summary>
        private static int CountNonRigRootPaths(Dictionary<string, BoneTransformData> boneData)
        {
            if (boneData == null)
                return 0;

            int count = 0;
            foreach (string path in boneData.Keys)
            {
                if (!string.IsNullOrEmpty(path) && path != RigRootPosePath &&
                    path != RigWorldPosePath && !IsModelPosePath(path) &&
                    !IsHeadPosePath(path))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Inclusive ancestry check; false when either side is null.
        /// </summary>
        private static bool IsSameOrChild(Transform candidate, Transform parent)
        {
            return candidate != null && parent != null && (candidate == parent || candidate.IsChildOf(parent));
        }

        private static Transform FindRelativePath(Transform root, string path)
        {
            return FindRelativePath(root, path, false);
        }

        /// <summary>
        /// Resolves a "/" path one segment at a time. An indexed segment must match the name at
        /// that child index; with sibling fallback it then takes the first child with that name. An
        /// unindexed segment always takes the first same-named child.
        /// </summary>
        private static Transform FindRelativePath(Transform root, string path, bool allowSiblingFallback)
        {
            if (root == null || string.IsNullOrEmpty(path))
                return null;

            string[] segments = path.Split('/');
            Transform current = root;
            for (int segmentIndex = 0; segmentIndex < segments.Length && current != null; segmentIndex++)
            {
                string childName;
                int childIndex;
                SplitSegment(segments[segmentIndex], out childName, out childIndex);
                Transform next = null;

                // Example: "Bone~2" accepts child 2 only if it is named "Bone"; if children were
                // reordered, only the relaxed mode still finds a "Bone".
                if (childIndex >= 0)
                {
                    if (childIndex < current.childCount)
                    {
                        Transform indexedChild = current.GetChild(childIndex);
                        if (indexedChild != null && indexedChild.name == childName)
                            next = indexedChild;
                    }

                    if (next == null && allowSiblingFallback)
                    {
                        // Fall back to the first child with a matching name.
                        for (int i = 0; i < current.childCount; i++)
                        {
                            Transform child = current.GetChild(i);
                            if (child != null && child.name == childName)
                            {
                                next = child;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < current.childCount; i++)
                    {
                        Transform child = current.GetChild(i);
                        if (child != null && child.name == childName)
                        {
                            next = child;
                            break;
                        }
                    }
                }

                // A miss sets current to null, which ends the loop and makes the whole lookup
                // return null.
                current = next;
            }

            return current;
        }

        private static bool IsFinite(Vector3 value)
        {
            // Vector variant; all three components must be finite.
            return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
        }

        private static bool IsFinite(Quaternion value)
        {
            // Quaternion variant; all four components must be finite. This says nothing about
            // length, which callers check separately.
            return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z) && IsFinite(value.w);
        }

        private static bool IsFinite(float value)
        {
            // Rejects NaN and both infinities, which would otherwise corrupt transforms when
            // assigned.
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
