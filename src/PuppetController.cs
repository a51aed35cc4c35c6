using System;
using UnityEngine;

namespace MiSideMultiplayer
{
    /// <summary>
    /// Another player shown in the local player's scene: a copy of the local player's visual rig
    /// that follows the states that player sends. Callers key dictionaries by the instance, so
    /// equality stays by reference.
    /// </summary>
    public sealed class PuppetController
    {
        /// <summary>A position older than this is not used to pick the nearest player.</summary>
        private const float FreshSeconds = 2f;
        /// <summary>Share of the remaining way covered per second (exponential follow).</summary>
        private const float FollowRate = 12f;
        /// <summary>A jump farther than this (a respawn) is taken at once instead of glided.</summary>
        private const float SnapDistance = 5f;

        private static readonly string[] ItemBonePaths =
        {
            "Person/Armature/Hips/Spine/Chest/Right shoulder/Right arm/Right elbow/Right wrist/Right item",
            "Person/Armature/Hips/Spine/Chest/Left shoulder/Left arm/Left elbow/Left wrist/Left item"
        };

        // Read by reflection under these names (PlayerDisplayName, HeldItemSync, MitaHost).
        private readonly string playerId;
        private string displayName;
        private RemotePlayerState latestState;

        private float lastStateTime;
        private TextMesh nameTag;

        public GameObject GameObject { get; private set; }

        public string PlayerId => playerId;

        /// <summary>
        /// Builds the puppet in the active scene from the first visual root candidate (a path under
        /// the local player, e.g. "Person") that exists.
        /// </summary>
        internal PuppetController(RemotePlayerState state, Transform localPlayer, string[] visualRootCandidates)
        {
            playerId = state.playerId;
            displayName = state.displayName ?? "";
            GameObject root = new GameObject("MiSidePuppet_" + playerId);
            // Built inactive, so nothing copied from the local player wakes before it is stripped.
            root.SetActive(false);
            GameObject = root;

            Transform source = null;
            for (int i = 0; i < visualRootCandidates.Length && source == null; i++)
                source = localPlayer.Find(visualRootCandidates[i]);
            if (source != null)
            {
                GameObject visual = UnityEngine.Object.Instantiate(source.gameObject, root.transform, false);
                visual.name = source.name;
                visual.transform.localPosition = localPlayer.InverseTransformPoint(source.position);
                visual.transform.localRotation = Quaternion.Inverse(localPlayer.rotation) * source.rotation;
                visual.SetActive(true);
                StripLocalPlayerParts(visual.transform);
            }
            else
            {
                DiagnosticLog.Warning("PuppetController: none of the visual roots '" + string.Join(",", visualRootCandidates)
                    + "' exists under the local player; puppet '" + playerId + "' has no body.");
            }

            // The name label's raycast needs a solid collider.
            CapsuleCollider body = root.AddComponent<CapsuleCollider>();
            body.center = new Vector3(0f, 0.9f, 0f);
            body.height = 1.8f;
            body.radius = 0.3f;

            // Carries the name for readers such as MitaWalkRedirect; the on-screen label is
            // PlayerDisplayName's, so the tag itself stays hidden.
            GameObject tag = new GameObject("NameTag_" + displayName);
            tag.transform.SetParent(root.transform, false);
            tag.transform.localPosition = new Vector3(0f, 2.1f, 0f);
            nameTag = tag.AddComponent<TextMesh>();
            nameTag.text = displayName;
            tag.SetActive(false);

            Apply(state);
            root.transform.SetPositionAndRotation(state.position.ToUnity(), state.rotation.ToUnity());
            root.SetActive(true);
            DiagnosticLog.Info("PuppetController: spawned puppet for '" + displayName + "' (" + playerId + ") in '"
                + state.sceneName + "'.");
        }

        /// <summary>
        /// The copy must not act as a second local player: no controller, camera or listener,
        /// and not the item the local player holds.
        /// </summary>
        private static void StripLocalPlayerParts(Transform visual)
        {
            foreach (Camera c in visual.GetComponentsInChildren<Camera>(true)) UnityEngine.Object.DestroyImmediate(c);
            foreach (AudioListener a in visual.GetComponentsInChildren<AudioListener>(true)) UnityEngine.Object.DestroyImmediate(a);
            foreach (PlayerMove m in visual.GetComponentsInChildren<PlayerMove>(true)) UnityEngine.Object.DestroyImmediate(m);
            foreach (CharacterController c in visual.GetComponentsInChildren<CharacterController>(true)) UnityEngine.Object.DestroyImmediate(c);
            foreach (string path in ItemBonePaths)
            {
                Transform bone = visual.parent.Find(path);
                if (bone == null) continue;
                for (int i = bone.childCount - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(bone.GetChild(i).gameObject);
            }
        }

        internal void Apply(RemotePlayerState state)
        {
            latestState = state;
            lastStateTime = Time.unscaledTime;
            string name = state.displayName ?? "";
            if (name != displayName && nameTag != null)
            {
                displayName = name;
                nameTag.text = name;
                nameTag.gameObject.name = "NameTag_" + name;
            }
            HeldItemState.Record(this, state);
        }

        internal string SceneName => latestState != null ? latestState.sceneName : null;

        internal float SecondsSinceState => Time.unscaledTime - lastStateTime;

        /// <summary>Each frame: glides towards the last received pose.</summary>
        internal void Tick()
        {
            if (GameObject == null || latestState == null) return;
            Transform t = GameObject.transform;
            Vector3 target = latestState.position.ToUnity();
            Quaternion rotation = latestState.rotation.ToUnity();
            if ((target - t.position).sqrMagnitude > SnapDistance * SnapDistance)
            {
                t.SetPositionAndRotation(target, rotation);
                return;
            }
            float k = 1f - Mathf.Exp(-FollowRate * Time.deltaTime);
            t.SetPositionAndRotation(Vector3.Lerp(t.position, target, k), Quaternion.Slerp(t.rotation, rotation, k));
        }

        /// <summary>The last received position, when it is recent and from that scene.</summary>
        public bool TryGetPositionForTargeting(string sceneName, out Vector3 position)
        {
            position = Vector3.zero;
            RemotePlayerState state = latestState;
            if (state == null || SecondsSinceState > FreshSeconds
                || !string.Equals(state.sceneName, sceneName, StringComparison.Ordinal))
                return false;
            position = state.position.ToUnity();
            return true;
        }

        internal void Destroy()
        {
            HeldItemState.Remove(this);
            if (GameObject != null) UnityEngine.Object.Destroy(GameObject);
            DiagnosticLog.Info("PuppetController: removed puppet for '" + displayName + "' (" + playerId + ").");
        }
    }
}
