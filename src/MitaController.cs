/*
 * Makes local Mita characters follow poses streamed by a remote authority, keyed by a network path
 * string. OnRemoteMitaStateReceived filters incoming states and hands accepted ones to
 * ApplyRemoteState, which binds the path to a local MitaPerson, suppresses its native AI, records
 * a root target and buffers bone samples. Tick clears every binding on a scene change and keeps AI
 * suppressed or restored each frame. LateTick eases each root toward its target and writes the
 * delayed, interpolated bone pose. The static entry points act only after Configure has stored the
 * instance in _active. When a path doesn't resolve exactly, a local Mita is chosen by name score.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace MiSideMultiplayer
{
    /// <summary>
    /// Mita synchronisation. The host streams snapshots from MitaSampler. A joiner kinematically owns only
    /// bindings whose StateAuthorityId names the host: MitaPerson locomotion, NavMeshAgent and root-motion Animator
    /// drivers are disabled or frozen, and Armature transforms are overwritten by MitaBoneSync. Remote rendering is
    /// delayed by a short bounded buffer and the root has only a bounded convergence correction. During a Game Card
    /// session the owning participant drives the shared cards locally, so its own Mita AI remains active
    /// while the other participants suppress theirs.
    /// </summary>
    public sealed class MitaController
    {
        /// <summary>
        /// Holds an Animator's speed, root motion, culling mode and enabled flag as they were the
        /// first time FreezeLocalAnimation touched it, so RestoreLocalGameCardAI can write them
        /// back.
        /// </summary>
        private sealed class AnimatorRuntimeState
        {
            public Animator Animator;
            public float Speed;
            public bool ApplyRootMotion;
            public AnimatorCullingMode CullingMode;
            public bool Enabled;
        }

        /// <summary>
        /// One received bone pose stamped with local unscaled receive time; AddBonePoseSample keeps
        /// the stamps strictly increasing within an entry's buffer.
        /// </summary>
        private sealed class BonePoseSample
        {
            public float ReceivedAt;
            public Dictionary<string, BoneTransformData> Bones;
        }

        /// <summary>
        /// Per-path binding state. An entry whose MitaPerson is null is only a placeholder that
        /// remembers a missing-path warning was already logged; GetOrCreateEntry tries to resolve
        /// it again.
        /// </summary>
        private sealed class Entry
        {
            public Component MitaPerson;
            public Transform MitaRoot;
            public Transform PersonRoot;
            public NavMeshAgent Nma;
            public MethodInfo MagnetToTargetMethod;
            public MethodInfo MagnetOffMethod;
            public FieldInfo MagnetTargetField;
            public GameObject MagnetProxy;
            public GameObject GO;
            public Animator[] Animators;
            public Behaviour[] AiBehaviours;
            /// <summary>
            /// Summary of disabled behaviour types last logged; a different summary triggers a new
            /// log line.
            /// </summary>
            public string DisabledAiSignature;
            public bool HasState;
            public string LastSnapshotId;
            public bool WarnedMissing;
            /// <summary>
            /// True only when every discovered game behaviour stayed disabled and the NavMeshAgent
            /// is missing or disabled.
            /// </summary>
            public bool AiSuppressed;
            /// <summary>
            /// Set while the root is farther than the position or rotation threshold from its
            /// target; HasAppliedSnapshotState answers false while it is set.
            /// </summary>
            public bool HasCorrection;
            public bool AiComponentSuppressed;
            /// <summary>
            /// One-shot guard for RestoreLocalGameCardAI; SuppressLocalAI clears it so a later
            /// restore can run again.
            /// </summary>
            public bool LocalGameCardAIWasRestored;
            public bool LocalPuppetLockLogged;
            public bool AnimatorFreezeLogged;
            public int LastFrozenAnimatorCount;
            public Quaternion RootTargetRotation = Quaternion.identity;
            /// <summary>
            /// First-seen enabled flag per behaviour instance ID. It is written only when the ID is
            /// absent, so repeated suppression never records the already-disabled state as the
            /// original.
            /// </summary>
            public readonly Dictionary<int, bool> AiEnabledBeforePuppet = new Dictionary<int, bool>();
            /// <summary>
            /// Original Animator settings per instance ID, recorded once and reused by
            /// RestoreLocalGameCardAI.
            /// </summary>
            public readonly Dictionary<int, AnimatorRuntimeState> AnimatorStates = new Dictionary<int, AnimatorRuntimeState>();
            public Dictionary<string, BoneTransformData> LatestBones;
            /// <summary>
            /// Scratch dictionary handed back to MitaBoneSync.Interpolate for reuse; it is never
            /// one of the buffered sample dictionaries.
            /// </summary>
            public Dictionary<string, BoneTransformData> InterpolatedBones;
            public bool HasRootTarget;
            public Vector3 RootTargetPosition;
            /// <summary>
            /// SmoothDamp velocity state; it is zeroed whenever the root snaps or settles so the
            /// next correction starts from rest.
            /// </summary>
            public Vector3 RootPositionVelocity;
            public bool WarnedMissingBoneTargets;
            /// <summary>
            /// Sender of the last accepted state; a different sender empties the pose buffers and
            /// the stale-time record.
            /// </summary>
            public string StateAuthorityId;
            /// <summary>
            /// Together with the next field, records the NavMeshAgent's enabled flag once, before
            /// the first suppression, for RestoreLocalGameCardAI.
            /// </summary>
            public bool HasNavMeshEnabledState;
            public bool NavMeshEnabledBeforePuppet;
            public float NextBoneApplyLogTime;
            public float NextBoneMismatchLogTime;
            /// <summary>
            /// Unscaled-time deadlines that rate-limit Animator and behaviour rediscovery,
            /// person-root lookup and verbose logging.
            /// </summary>
            public float NextAnimatorScanTime;
            public float NextAiScanTime;
            public float NextPersonRootScanTime;
            public float NextVerboseStateLogTime;
            /// <summary>
            /// Oldest sample first; never holds more than MaxBufferedBoneSamples.
            /// </summary>
            public readonly List<BonePoseSample> BoneSamples = new List<BonePoseSample>(MaxBufferedBoneSamples);
        }

        /// <summary>
        /// Bindings keyed by the sender's mitaPath, compared ordinally; several keys can briefly
        /// point at one local Mita until RetireSupersededBindings removes the older ones.
        /// </summary>
        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();
        /// <summary>
        /// Last accepted hostSendTime keyed by the MitaPerson instance ID rather than the path, so
        /// two paths resolving to one local Mita share a single ordering check.
        /// </summary>
        private readonly Dictionary<int, float> _lastHostTimeByLocalMita = new Dictionary<int, float>();
        private string localPlayerId;
        /// <summary>
        /// Instance the static entry points act on; the most recent Configure call wins.
        /// </summary>
        private static MitaController _active;
        private string lastSceneName;
        private bool hasReceivedHostState;

        /// <summary>
        /// Root counts as converged within 5 mm and 0.15 degrees.
        /// </summary>
        private const float PositionCorrectionThreshold = 0.005f;
        private const float RotationCorrectionThresholdDegrees = 0.15f;
        /// <summary>
        /// SmoothDamp smooth time for root position; roughly the lag the root shows behind a moving
        /// target.
        /// </summary>
        private const float RootSmoothTimeSeconds = 0.075f;
        /// <summary>
        /// Root errors above 8 m snap instead of easing.
        /// </summary>
        private const float RootTeleportDistance = 8.0f;
        private const float SyncDiagnosticIntervalSeconds = 5f;
        /// <summary>
        /// Bones render 0.12 s in the past, so two buffered samples usually surround the render
        /// time.
        /// </summary>
        private const float BoneInterpolationDelaySeconds = 0.12f;
        private const int MaxBufferedBoneSamples = 8;

        /// <summary>
        /// Must run before any static entry point has an effect, since those read _active.
        /// </summary>
        public void Configure(string playerId)
        {
            localPlayerId = playerId;
            MitaHost.Configure(playerId, MitaPlayerOverride.ConfiguredHostId);
            _active = this;
        }

        /// <summary>
        /// Drops every binding, host-time record and bone-sync binding so the next states resolve
        /// their paths afresh.
        /// </summary>
        public static void ForceRescan() {
            var ctrl = _active;
            if (ctrl == null) return;

            ctrl._entries.Clear();
            ctrl._lastHostTimeByLocalMita.Clear();
            // Storing the current scene name stops the next Tick from treating it as a scene
            // change and clearing again.
            ctrl.lastSceneName = SceneManager.GetActiveScene().name;
            ctrl.hasReceivedHostState = false;
            MitaBoneSync.ClearBindings();
            MitaEventSync.ResetAppliedSequences();

            DiagnosticLog.Info("MitaController: ForceRescan complete.");
        }

        public static bool HasReceivedHostState
        {
            get { return _active != null && _active.hasReceivedHostState; }
        }

        /// <summary>
        /// True only when the path is bound to a live MitaPerson, has received state, its root has
        /// settled, and the last full snapshot applied carried the same id (ordinal compare).
        /// </summary>
        public static bool HasAppliedSnapshotState(string path, string snapshotId)
        {
            var controller = _active;
            if (controller == null || string.IsNullOrEmpty(path) || string.IsNullOrEmpty(snapshotId))
            {
                return false;
            }

            Entry entry;
            return controller._entries.TryGetValue(path, out entry)
                && entry != null
                && entry.MitaPerson != null
                && entry.HasState
                && !entry.HasCorrection
                && string.Equals(entry.LastSnapshotId, snapshotId, StringComparison.Ordinal);
        }

        /// <summary>Forwards one Game Card Mita state to the active controller.</summary>
        internal static void ReceiveGameCardMitaState(MitaState state)
        {
            // Game Card states arrive here and skip the sender, scene-mode and authority filters
            // of OnRemoteMitaStateReceived.
            var controller = _active;
            if (controller != null)
            {
                controller.ApplyRemoteState(state);
            }
        }

        /// <summary>
        /// Binds and suppresses every active, loaded MitaPerson under its own local path, so
        /// joiners stop native AI before any host state arrives.
        /// </summary>
        public static void SuppressLocalAIForAll() {
            var ctrl = _active;
            if (ctrl == null) return;
            // The host is the world's source of truth, so its bound Mita keep native AI and NavMeshAgent. In
            // Scene 5 shared mode every player runs the shared visitor's own AI, so it is exempt as well.
            // Locally owned Game Card replicas are also left untouched.
            if (MitaHost.IsHost || MitaHost.IsScene5SharedMode) return;
            try {
                var findType = Il2CppType.Of<GameObject>();
                // FindObjectsOfTypeAll also returns inactive and asset objects, which the
                // following checks discard.
                UnityEngine.Object[] allObjs = Resources.FindObjectsOfTypeAll(findType);
                foreach (var obj in allObjs) {
                    GameObject go = obj.TryCast<GameObject>();
                    if (go == null || !go.activeInHierarchy) continue;
                    if (!go.scene.IsValid() || !go.scene.isLoaded) continue;

                    Component mp = go.GetComponent("MitaPerson");
                    if (mp == null) continue;

                    string mitaPath = MitaBoneSync.GetNetworkPath(go.transform);
                    // A locally owned Game Card Mita keeps running its own AI.
                    if (MinigameSync.IsLocalGameCardMitaPath(mitaPath)) continue;
                    // The object's own position is the hint; resolution by its own path normally
                    // finds it exactly.
                    Entry e = ctrl.GetOrCreateEntry(mitaPath, go.transform.position);
                    if (e != null) ctrl.SuppressLocalAI(e);
                }
                DiagnosticLog.Info("MitaController: suppressed local Mita AI before authoritative host state arrived.");
            } catch (Exception ex) {
                DiagnosticLog.Warning("MitaController.SuppressLocalAIForAll failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Accepts a state only when it comes from the host, this client isn't the host, the path
        /// isn't a Game Card path, and in Scene 5 shared mode only if it is a full snapshot.
        /// </summary>
        public void OnRemoteMitaStateReceived(MitaState state)
        {
            if (state == null || string.IsNullOrEmpty(state.senderId)) {
                return;
            }

            // Our own broadcasts are a confirmation of the already-local simulation, not instructions.
            if (state.senderId == localPlayerId) {
                return;
            }

            // Game Card paths are handled only through ReceiveGameCardMitaState.
            if (MinigameSync.IsGameCardMitaPath(state.mitaPath))
            {
                return;
            }

            if (MitaHost.IsScene5SharedMode && !state.isFullSnapshot)
            {
                return;
            }

            if (!MitaHost.IsHost && state.senderId == MitaHost.HostPlayerId) {
                try {
                    ApplyRemoteState(state);
                } catch (Exception ex) {
                    // Never let this exception propagate into Unity's main-thread message pump.
                    DiagnosticLog.Warning("MitaController: failed to process host state for '" + (state.mitaPath ?? "<no path>") + "': " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Order matters: bind the path, reject stale or foreign-authority timing, retire aliases,
        /// refresh the rig, suppress AI, set the root target, buffer bones, then apply magnet and
        /// events.
        /// </summary>
        private void ApplyRemoteState(MitaState state) {
            if (string.IsNullOrEmpty(state.mitaPath)) {
                DiagnosticLog.Warning("MitaController: state with no mitaPath, ignoring.");
                return;
            }

            // A state with no scene name is applied in any scene; a named one must match the
            // active scene.
            if (!string.IsNullOrEmpty(state.sceneName))
            {
                Scene localScene = SceneManager.GetActiveScene();
                if (state.sceneName != localScene.name)
                {
                    return;
                }
            }

            // The state's position steers name-based resolution toward the nearest candidate when
            // the path doesn't match exactly.
            Entry e = GetOrCreateEntry(state.mitaPath, state.position.ToUnity());
            if (e == null) return;

            int mitaInstanceId;
            try
            {
                // Any exception reading the instance ID drops the state without a log.
                mitaInstanceId = e.MitaPerson.GetInstanceID();
            }
            catch
            {
                return;
            }

            // A new sender's clock and poses aren't comparable with the previous ones, so the
            // stale check and bone buffers restart.
            if (!string.Equals(e.StateAuthorityId, state.senderId, StringComparison.Ordinal))
            {
                _lastHostTimeByLocalMita.Remove(mitaInstanceId);
                e.BoneSamples.Clear();
                e.InterpolatedBones = null;
                e.LatestBones = null;
                e.StateAuthorityId = state.senderId;
            }

            // A non-positive hostSendTime skips ordering. The 1 ms tolerance accepts slight
            // reordering: with 10.000 stored, 9.9995 passes (9.9995 + 0.001 is not below 10.000)
            // while 9.998 is dropped.
            if (state.hostSendTime > 0f)
            {
                float previousHostTime;
                if (_lastHostTimeByLocalMita.TryGetValue(mitaInstanceId, out previousHostTime)
                    && state.hostSendTime + 0.001f < previousHostTime)
                {
                    DiagnosticLog.Verbose("MitaController: ignored stale host pose for '" + state.mitaPath + "' (host time " + state.hostSendTime.ToString("F3") + " < " + previousHostTime.ToString("F3") + ").");
                    return;
                }

                _lastHostTimeByLocalMita[mitaInstanceId] = state.hostSendTime;
            }

            // Removes other paths bound to the same component or root so only this path drives it.
            RetireSupersededBindings(state.mitaPath, e);
            RefreshPersonRoot(e, state.mitaPath);
            // The bound Mita is activated because only active objects take part in the later
            // rendering and scans.
            if (!e.MitaPerson.gameObject.activeInHierarchy) {
                e.MitaPerson.gameObject.SetActive(true);
            }

            // In Scene 5 shared mode the local AI keeps running and only the pose is written.
            if (!MitaHost.IsScene5SharedMode)
            {
                // Stop native scenario AI whenever the host is authoritative.
                SuppressLocalAI(e);
            }
            MitaLifeEmotionSync.Apply(e.GO, state.lifeEmotion);
            hasReceivedHostState = true;

            // Captured before HasState is set further down, so the first state snaps the root and
            // logs the binding.
            bool firstState = !e.HasState;
            Transform poseRoot = GetPoseRoot(e);
            if (poseRoot == null) {
                return;
            }

            // Measured before SetRootTarget moves the root, for the receive log only.
            float error = Vector3.Distance(poseRoot.position, state.position.ToUnity());

            // Root transforms remain coherent, but new poses enter a short bounded render buffer.
            SetRootTarget(e, state.position.ToUnity(), state.rotation.ToUnity(), firstState);

            // A state without bones leaves the buffer untouched, so the previous pose keeps
            // rendering.
            if (state.Bones != null && state.Bones.Count > 0) {
                e.LatestBones = state.Bones;
                AddBonePoseSample(e, state.Bones);
            }

            // Logs every full snapshot, the first state, and otherwise at most once per diagnostic
            // interval.
            if (state.isFullSnapshot || firstState || Time.unscaledTime >= e.NextVerboseStateLogTime) {
                e.NextVerboseStateLogTime = Time.unscaledTime + SyncDiagnosticIntervalSeconds;
                DiagnosticLog.Info("[MITA-SYNC RX] authority='" + state.senderId + "' scene='" + state.sceneName + "' path='" + state.mitaPath + "' pos=" + state.position.ToUnity() + " error=" + error.ToString("F2") + "m bones=" + (state.Bones == null ? 0 : state.Bones.Count) + " fullSnapshot=" + state.isFullSnapshot + " correctionPending=" + e.HasCorrection + " localAIStopped=" + e.AiSuppressed + ".");
            }

            if (firstState) {
                DiagnosticLog.Info("MitaController: syncing '" + state.mitaPath + "' from authority '" + state.senderId + "'.");
            }

            e.HasState = true;
            MitaGazeState.SetRemote(state.mitaPath, state.gazeTargetPlayerId);

            // Magnetization Sync (Local puppet pulse to the host-owned Mita)
            if (e.MagnetToTargetMethod != null && e.MagnetOffMethod != null && e.MagnetTargetField != null) {
                try {
                    Transform currentTarget = e.MagnetTargetField.GetValue(e.MitaPerson) as Transform;
                    if (state.magnetActive) {
                        if (e.MagnetProxy == null) {
                            // The proxy is hidden and not saved, so it is destroyed explicitly
                            // here, on scene change in Tick, and when a binding is retired.
                            e.MagnetProxy = new GameObject("MitaMagnetProxy_" + state.mitaPath.GetHashCode().ToString("X8"));
                            e.MagnetProxy.hideFlags = HideFlags.HideAndDontSave;
                        }
                        e.MagnetProxy.transform.position = state.magnetTargetPos.ToUnity();
                        e.MagnetProxy.transform.rotation = state.magnetTargetRot.ToUnity();

                        // The proxy was just moved, so when the current target is the proxy itself
                        // the positions match and MagnetToTarget is not invoked again each state.
                        if (currentTarget == null || currentTarget.position != e.MagnetProxy.transform.position) {
                            e.MagnetToTargetMethod.Invoke(e.MitaPerson, new object[] { e.MagnetProxy.transform });
                        }
                    } else {
                        if (currentTarget != null) {
                            e.MagnetOffMethod.Invoke(e.MitaPerson, null);
                        }
                        if (e.MagnetProxy != null) {
                            UnityEngine.Object.Destroy(e.MagnetProxy);
                            e.MagnetProxy = null;
                        }
                    }
                } catch {
                    // Ignore exceptions during magnet setup/toggle
                }
            }

            // A full snapshot replays its events up to lastEventSequence and records its id for
            // HasAppliedSnapshotState.
            if (state.isFullSnapshot)
            {
                MitaEventSync.ApplySnapshotEvents(state.mitaPath, state.events, state.lastEventSequence);
                e.LastSnapshotId = state.snapshotId;
                DiagnosticLog.Verbose("MitaController: applied snapshot record " + (state.snapshotIndex + 1) + "/" + state.snapshotCount + " path='" + state.mitaPath + "'.");
            }
            else if (state.events != null && state.events.Length > 0)
            {
                // Live events are applied only when they name this state's path.
                for (int i = 0; i < state.events.Length; i++)
                {
                    MitaEvent evt = state.events[i];
                    if (evt != null && evt.mitaPath == state.mitaPath)
                    {
                        MitaEventSync.ApplyLiveEvent(evt);
                    }
                }
            }
        }

        /// <summary>
        /// Disables the NavMeshAgent and game behaviours and freezes Animators, but for a locally
        /// owned Game Card Mita restores them instead.
        /// </summary>
        private void SuppressLocalAI(Entry e) {
            if (e == null || e.MitaPerson == null) return;
            // Checks the bound object's own local path, not the sender's path used as the
            // dictionary key.
            if (MinigameSync.IsLocalGameCardMitaPath(e.GO == null ? null : MitaBoneSync.GetNetworkPath(e.GO.transform))) {
                RestoreLocalGameCardAI(e);
                return;
            }

            try {
                // Clearing the guard lets RestoreLocalGameCardAI run again if ownership later
                // moves here.
                e.LocalGameCardAIWasRestored = false;

                if (e.Nma != null && e.Nma.enabled) {
                    // The agent's state is recorded only on the first suppression, before anything
                    // disabled it.
                    if (!e.HasNavMeshEnabledState) {
                        e.NavMeshEnabledBeforePuppet = e.Nma.enabled;
                        e.HasNavMeshEnabledState = true;
                    }
                    e.Nma.enabled = false;
                }
                SuppressGameMitaBehaviours(e);
                e.AiSuppressed = e.AiComponentSuppressed && (e.Nma == null || !e.Nma.enabled);
            } catch (Exception ex) {
                e.AiSuppressed = false;
                DiagnosticLog.Warning("MitaController.SuppressLocalAI failed: " + ex.Message);
            }

            // Animators are frozen even if AI suppression threw.
            FreezeLocalAnimation(e);
        }

        /// <summary>
        /// Rediscovers game behaviours at most every 0.25 s, records each one's original enabled
        /// flag, then disables it and checks it stayed off.
        /// </summary>
        private static void SuppressGameMitaBehaviours(Entry e) {
            if (e == null || e.GO == null) return;

            if (e.AiBehaviours == null || Time.unscaledTime >= e.NextAiScanTime) {
                e.NextAiScanTime = Time.unscaledTime + 0.25f;
                List<Behaviour> discovered = new List<Behaviour>();
                HashSet<int> seen = new HashSet<int>();
                // A bound scenario Mita may be one or two wrapper levels above its rendered Armature. Disable the
                // entire live logic tree, then let remote snapshots continue writing the visual pose roots.
                CollectGameMitaBehaviours(e.GO.transform, discovered, seen);
                // A person root outside GO's hierarchy is scanned separately; the shared seen set
                // prevents duplicates when both scans reach a component.
                if (e.PersonRoot != null && !e.PersonRoot.IsChildOf(e.GO.transform)) {
                    CollectGameMitaBehaviours(e.PersonRoot, discovered, seen);
                }
                e.AiBehaviours = discovered.ToArray();
            }

            bool allSuppressed = true;
            for (int i = 0; i < e.AiBehaviours.Length; i++) {
                Behaviour behaviour = e.AiBehaviours[i];
                if (behaviour == null) continue;

                try {
                    int id = behaviour.GetInstanceID();
                    if (!e.AiEnabledBeforePuppet.ContainsKey(id)) {
                        e.AiEnabledBeforePuppet[id] = behaviour.enabled;
                    }
                    if (behaviour.enabled) {
                        behaviour.enabled = false;
                    }
                    // Reading enabled again catches a behaviour that refused or reverted the
                    // write, which keeps AiComponentSuppressed false.
                    if (behaviour.enabled) {
                        allSuppressed = false;
                    }
                } catch {
                    allSuppressed = false;
                }
            }

            // With no behaviours found this is false, so AiSuppressed stays false as well.
            e.AiComponentSuppressed = allSuppressed && e.AiBehaviours.Length > 0;
            string summary = DescribeBehaviours(e.AiBehaviours);
            if (!e.LocalPuppetLockLogged || !string.Equals(summary, e.DisabledAiSignature, StringComparison.Ordinal)) {
                e.LocalPuppetLockLogged = true;
                e.DisabledAiSignature = summary;
                DiagnosticLog.Info("MitaController: joiner puppet lock on '" + e.GO.name + "'; disabled " + e.AiBehaviours.Length + " game Mita behaviour(s) across logic and visual roots [" + summary + "]; NavMeshAgent=" + (e.Nma == null ? "missing" : e.Nma.enabled.ToString()) + ". Remote Mita snapshots supply its pose.");
            }
        }


        /// <summary>
        /// Runs once per ownership change. It scans the hierarchy afresh rather than using the
        /// cached list, restores only behaviours whose original state was recorded, then the agent
        /// and Animators, and clears suppression and root-target flags.
        /// </summary>
        private static void RestoreLocalGameCardAI(Entry e)
        {
            if (e == null || e.GO == null || e.LocalGameCardAIWasRestored)
            {
                return;
            }

            try
            {
                var discovered = new List<Behaviour>();
                var seen = new HashSet<int>();
                CollectGameMitaBehaviours(e.GO.transform, discovered, seen);
                if (e.PersonRoot != null && !e.PersonRoot.IsChildOf(e.GO.transform))
                {
                    CollectGameMitaBehaviours(e.PersonRoot, discovered, seen);
                }

                if (discovered.Count > 0)
                {
                    for (int i = 0; i < discovered.Count; i++)
                    {
                        Behaviour behaviour = discovered[i];
                        if (behaviour == null) continue;
                        int instanceId = behaviour.GetInstanceID();
                        bool enabledBefore;
                        if (e.AiEnabledBeforePuppet.TryGetValue(instanceId, out enabledBefore) && behaviour.enabled != enabledBefore)
                        {
                            behaviour.enabled = enabledBefore;
                        }
                    }
                }

                if (e.Nma != null && e.HasNavMeshEnabledState && e.Nma.enabled != e.NavMeshEnabledBeforePuppet)
                {
                    e.Nma.enabled = e.NavMeshEnabledBeforePuppet;
                }

                foreach (KeyValuePair<int, AnimatorRuntimeState> kv in e.AnimatorStates)
                {
                    AnimatorRuntimeState state = kv.Value;
                    Animator animator = state == null ? null : state.Animator;
                    if (animator == null) continue;
                    animator.speed = state.Speed;
                    animator.applyRootMotion = state.ApplyRootMotion;
                    animator.cullingMode = state.CullingMode;
                    animator.enabled = state.Enabled;
                }

                e.AiSuppressed = false;
                e.AiComponentSuppressed = false;
                e.AnimatorFreezeLogged = false;
                e.LastFrozenAnimatorCount = 0;
                // Clearing HasRootTarget makes ApplyRemoteCorrections skip this entry and the next
                // SetRootTarget snap instead of easing.
                e.HasCorrection = false;
                e.HasRootTarget = false;
                e.LocalGameCardAIWasRestored = true;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("MitaController: restoring local Game Card Mita AI failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Collects components from the game's assemblies under root, inactive children included;
        /// Animator and NavMeshAgent are excluded because they are handled separately.
        /// </summary>
        private static void CollectGameMitaBehaviours(Transform root, List<Behaviour> result, HashSet<int> seen)
        {
            if (root == null || result == null || seen == null) return;

            Behaviour[] behaviours = root.GetComponentsInChildren<Behaviour>(true);
            if (behaviours == null) return;

            // The assembly that defines MitaPerson is taken as the game's code.
            string gameAssembly = typeof(MitaPerson).Assembly.GetName().Name;
            for (int i = 0; i < behaviours.Length; i++)
            {
                Behaviour candidate = behaviours[i];
                if (candidate == null
                    || candidate is Animator
                    || candidate is NavMeshAgent
                    || !IsGameMitaBehaviour(candidate, gameAssembly))
                {
                    continue;
                }

                int id;
                try { id = candidate.GetInstanceID(); } catch { continue; }
                if (seen.Add(id))
                {
                    result.Add(candidate);
                }
            }
        }

        /// <summary>
        /// Components from other assemblies, such as engine or plugin types, are never treated as
        /// Mita AI.
        /// </summary>
        private static bool IsGameMitaBehaviour(Behaviour behaviour, string gameAssembly)
        {
            try
            {
                string assembly = behaviour.GetType().Assembly.GetName().Name;
                return string.Equals(assembly, gameAssembly, StringComparison.Ordinal)
                    || assembly.StartsWith("Assembly-CSharp", StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lists distinct type names from at most the first 16 behaviours, in discovery order; an
        /// empty or null array gives "none found".
        /// </summary>
        private static string DescribeBehaviours(Behaviour[] behaviours)
        {
            if (behaviours == null || behaviours.Length == 0) return "none found";
            List<string> names = new List<string>();
            for (int i = 0; i < behaviours.Length && i < 16; i++)
            {
                Behaviour behaviour = behaviours[i];
                if (behaviour == null) continue;
                string name;
                try { name = behaviour.GetType().Name; }
                catch { name = "<unknown>"; }
                if (!names.Contains(name)) names.Add(name);
            }
            return string.Join(", ", names.ToArray());
        }

        /// <summary>
        /// Rediscovers Animators at most every 0.25 s but rewrites speed 0, no root motion,
        /// always-animate culling and enabled on every call.
        /// </summary>
        private static void FreezeLocalAnimation(Entry e) {
            if (e == null || e.GO == null) return;

            // Keep discovery rate-limited, but re-run the cheap native property writes every frame
            // so the local clip cannot drift.
            if (Time.unscaledTime >= e.NextAnimatorScanTime) {
                e.NextAnimatorScanTime = Time.unscaledTime + 0.25f;
                try {
                    // Searches the person root when known, otherwise the bound object.
                    Animator[] rediscovered = (e.PersonRoot != null ? e.PersonRoot : e.GO.transform).GetComponentsInChildren<Animator>(true);
                    // A different set or order of Animators resets the log flag so the new count
                    // is reported.
                    if (!SameAnimators(e.Animators, rediscovered)) {
                        e.Animators = rediscovered;
                        e.AnimatorFreezeLogged = false;
                    }
                } catch {
                    e.Animators = null;
                    e.AnimatorFreezeLogged = false;
                }
            }
            int frozenCount = 0;
            if (e.Animators != null) {
                for (int a = 0; a < e.Animators.Length; a++) {
                    Animator anim = e.Animators[a];
                    if (anim == null) continue;
                    try {
                        int id = anim.GetInstanceID();
                        // Original settings are captured only on first sight, before any freeze
                        // write.
                        if (!e.AnimatorStates.ContainsKey(id)) {
                            e.AnimatorStates[id] = new AnimatorRuntimeState {
                                Animator = anim,
                                Speed = anim.speed,
                                ApplyRootMotion = anim.applyRootMotion,
                                CullingMode = anim.cullingMode,
                                Enabled = anim.enabled
                            };
                        }

                        // The Animator stays enabled at speed 0, so the clip doesn't advance and
                        // the bone pose written in LateTick is the one shown.
                        if (anim.speed != 0f) anim.speed = 0f;
                        if (anim.applyRootMotion) anim.applyRootMotion = false;
                        // Keep even off-screen bound Mita alive, otherwise Unity/game code may legitimately
                        // advance that Animator and temporarily break transform ownership.
                        anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                        if (!anim.enabled) anim.enabled = true;
                        frozenCount++;
                    } catch {}
                }
            }

            // Logs only when the frozen count first becomes non-zero or changes.
            if (frozenCount > 0 && (!e.AnimatorFreezeLogged || e.LastFrozenAnimatorCount != frozenCount)) {
                    DiagnosticLog.Info("MitaController: locked " + frozenCount + " local Animator(s) at speed 0 for '" + (e.GO != null ? e.GO.name : "<Mita>") + "'; host BoneSync overwrites the pose in LateTick.");
            }
            e.AnimatorFreezeLogged = frozenCount > 0;
            e.LastFrozenAnimatorCount = frozenCount;
        }

        /// <summary>
        /// Element-wise, order-sensitive comparison; two null arrays are equal, one null is not.
        /// </summary>
        private static bool SameAnimators(Animator[] first, Animator[] second) {
            if (first == null || second == null) return first == second;
            if (first.Length != second.Length) return false;
            for (int i = 0; i < first.Length; i++) {
                if (first[i] != second[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Looks up the rig root under MitaRoot; while a root is known this runs at most every 0.5
        /// s, while none is known it runs on every call.
        /// </summary>
        private static void RefreshPersonRoot(Entry e, string path)
        {
            // A placeholder entry has neither root, so nothing is searched.
            if (e == null || GetPoseRoot(e) == null) return;
            if (e.PersonRoot != null && Time.unscaledTime < e.NextPersonRootScanTime) return;
            e.NextPersonRootScanTime = Time.unscaledTime + 0.50f;

            Transform previous = e.PersonRoot;
            Transform personRoot = MitaBoneSync.FindPersonRoot(e.MitaRoot);
            // A failed lookup keeps the previous root rather than clearing it.
            if (personRoot == null || personRoot == previous) return;

            e.PersonRoot = personRoot;
            e.WarnedMissingBoneTargets = false;
            DiagnosticLog.Info("[MITA-SYNC RIG] refreshed joiner rig root for '" + path + "' to '" + MitaBoneSync.GetNetworkPath(personRoot) + "'.");
        }



        /// <summary>
        /// Always stores the target. It snaps on the first state, when no target existed, or beyond
        /// 8 m; otherwise it only flags correction for LateTick. Example: root at 0, target 10 m
        /// away snaps; 0.5 m away sets HasCorrection and eases.
        /// </summary>
        private static void SetRootTarget(Entry e, Vector3 targetPosition, Quaternion targetRotation, bool firstState) {
            Transform root = GetPoseRoot(e);
            if (root == null) return;

            float error = Vector3.Distance(root.position, targetPosition);
            float angle = Quaternion.Angle(root.rotation, targetRotation);

            e.RootTargetPosition = targetPosition;
            e.RootTargetRotation = targetRotation;
            if (firstState || !e.HasRootTarget || error > RootTeleportDistance) {
                root.SetPositionAndRotation(targetPosition, targetRotation);
                e.RootPositionVelocity = Vector3.zero;
                e.HasRootTarget = true;
                e.HasCorrection = false;
                return;
            }

            e.HasRootTarget = true;
            e.HasCorrection = error > PositionCorrectionThreshold || angle > RotationCorrectionThresholdDegrees;
        }

        /// <summary>
        /// Bones and root corrections act on the rig root when found, falling back to the bound
        /// object.
        /// </summary>
        private static Transform GetPoseRoot(Entry e) {
            return e == null ? null : (e.PersonRoot != null ? e.PersonRoot : e.MitaRoot);
        }


        /// <summary>
        /// A scene change destroys magnet proxies and clears all bindings and timing, since paths
        /// from the old scene no longer resolve.
        /// </summary>
        public void Tick() {
            Scene scene = SceneManager.GetActiveScene();
            string currentName = scene.name;
            if (currentName != lastSceneName) {
                lastSceneName = currentName;
                MitaEventSync.ResetAppliedSequences();
                foreach (var kv in _entries) {
                    Entry e = kv.Value;
                    if (e != null && e.MagnetProxy != null) {
                        UnityEngine.Object.Destroy(e.MagnetProxy);
                        e.MagnetProxy = null;
                    }
                }
                _entries.Clear();
                _lastHostTimeByLocalMita.Clear();
                MitaBoneSync.ClearBindings();
                hasReceivedHostState = false;
            }

            // The host or any Scene 5 shared-mode client returns early unless another participant
            // owns a Game Card session.
            bool thisClientIsAuthority = MitaHost.IsHost || MitaHost.IsScene5SharedMode;
            bool remoteGameCardOwner = MinigameSync.HasRemoteGameCardOwner;
            if (thisClientIsAuthority && !remoteGameCardOwner)
            {
                return;
            }

            foreach (var kv in _entries) {
                string path = kv.Key;
                Entry e = kv.Value;
                if (e != null && e.MitaPerson != null) {
                    RefreshPersonRoot(e, path);
                    // Game Card paths follow ownership: the local owner restores AI, a viewer of a
                    // remote owner suppresses it, and neither case changes nothing.
                    if (MinigameSync.IsGameCardMitaPath(path))
                    {
                        if (MinigameSync.IsLocalGameCardOwner)
                        {
                            RestoreLocalGameCardAI(e);
                        }
                        else if (remoteGameCardOwner)
                        {
                            // A joiner may be a Game Card viewer after having originally hosted. A stale local host
                            // flag must not leave two active gameplay Mita; remote ownership suppresses local AI.
                            SuppressLocalAI(e);
                        }
                    }
                    else if (!thisClientIsAuthority)
                    {
                        SuppressLocalAI(e);
                    }
                }
            }
        }

        /// <summary>
        /// Run from <c>Application.LateUpdate</c> so a remote snapshot is the last transform writer before rendering.
        /// </summary>
        public static void LateTick() {
            MitaSampler.TickLate();
            var ctrl = _active;
            if (ctrl == null || MitaHost.IsScene5SharedMode || (MitaHost.IsHost && !MinigameSync.HasRemoteGameCardOwner)) return;
            ctrl.ApplyRemoteCorrections();
            ctrl.ApplyLatestBoneSnapshots();
        }

        /// <summary>
        /// Eases each root toward its target: SmoothDamp for position and a frame-rate-independent
        /// slerp for rotation, snapping exactly once both errors are within threshold.
        /// </summary>
        private void ApplyRemoteCorrections() {
            foreach (var kv in _entries) {
                Entry e = kv.Value;
                if (e == null || e.MitaPerson == null || !e.HasState || !e.HasRootTarget || GetPoseRoot(e) == null) continue;
                // A locally owned Game Card Mita keeps its own locomotion.
                if (MinigameSync.IsLocalGameCardMitaPath(kv.Key)) continue;

                try {
                    Transform root = GetPoseRoot(e);
                    // Unscaled time keeps convergence independent of Time.timeScale.
                    float dt = Time.unscaledDeltaTime;
                    // No step is taken on a zero or negative frame time.
                    if (dt <= 0f) continue;

                    float posError = Vector3.Distance(root.position, e.RootTargetPosition);
                    float rotError = Quaternion.Angle(root.rotation, e.RootTargetRotation);
                    e.HasCorrection = posError > PositionCorrectionThreshold || rotError > RotationCorrectionThresholdDegrees;
                    if (!e.HasCorrection) {
                        e.RootPositionVelocity = Vector3.zero;
                        continue;
                    }

                    root.position = Vector3.SmoothDamp(root.position, e.RootTargetPosition,
                        ref e.RootPositionVelocity, RootSmoothTimeSeconds, Mathf.Infinity, dt);
                    // Frame-rate independent: at 60 fps (dt 0.0167) the factor is about 0.33, at
                    // 30 fps about 0.55, and two 60 fps steps leave the same 45 % of error as one
                    // 30 fps step.
                    float blendFactor = 1f - Mathf.Exp(-24f * dt);
                    root.rotation = Quaternion.Slerp(root.rotation, e.RootTargetRotation, blendFactor);

                    float newerPosError = Vector3.Distance(root.position, e.RootTargetPosition);
                    float newerRotError = Quaternion.Angle(root.rotation, e.RootTargetRotation);
                    // The final snap ends the asymptotic tail so HasCorrection clears.
                    if (newerPosError <= PositionCorrectionThreshold && newerRotError <= RotationCorrectionThresholdDegrees) {
                        root.SetPositionAndRotation(e.RootTargetPosition, e.RootTargetRotation);
                        e.RootPositionVelocity = Vector3.zero;
                        e.HasCorrection = false;
                    }
                } catch (Exception ex) {
                    // Shares its deadline with bone-apply warnings, so both kinds together log at
                    // most once per interval per entry.
                    if (Time.unscaledTime >= e.NextBoneMismatchLogTime) {
                        e.NextBoneMismatchLogTime = Time.unscaledTime + SyncDiagnosticIntervalSeconds;
                        DiagnosticLog.Warning("MitaController: root correction failed for '" + kv.Key + "': " + ex.GetType().Name + ": " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the delayed, interpolated bone pose onto each bound rig, logging apply counts and
        /// name mismatches on a throttle.
        /// </summary>
        private void ApplyLatestBoneSnapshots() {
            foreach (var kv in _entries) {
                Entry e = kv.Value;
                if (e == null) continue;

                try {
                    string mitaPath = kv.Key;
                    // Restoring here is cheap after the first call because of the one-shot guard.
                    if (MinigameSync.IsLocalGameCardMitaPath(mitaPath))
                    {
                        RestoreLocalGameCardAI(e);
                        continue;
                    }

                    // Freezing runs every frame even before any state has arrived.
                    FreezeLocalAnimation(e);
                    RefreshPersonRoot(e, kv.Key);
                    // Bones need the rig root; the MitaRoot fallback used for root correction
                    // isn't used here.
                    if (!e.HasState || e.PersonRoot == null) continue;

                    // Falls back to the newest received pose when the buffer yields nothing.
                    Dictionary<string, BoneTransformData> pose =
                        GetBufferedBonePose(e) ?? e.LatestBones;
                    int applied = pose == null ? 0 : MitaBoneSync.Apply(e.PersonRoot, pose);
                    if (Time.unscaledTime >= e.NextBoneApplyLogTime) {
                        e.NextBoneApplyLogTime = Time.unscaledTime + SyncDiagnosticIntervalSeconds;
                        DiagnosticLog.Info("[MITA-SYNC APPLY] scene='" + SceneManager.GetActiveScene().name + "' path='" + kv.Key + "' matched=" + applied + "/" + (pose == null ? 0 : pose.Count) + " bufferedSamples=" + e.BoneSamples.Count + " hostBones=" + (pose == null ? 0 : pose.Count) + " rootPos=" + GetPoseRoot(e).position + " animatorLocked=" + e.AnimatorFreezeLogged + ".");
                    }

                    if (pose != null && applied < pose.Count && Time.unscaledTime >= e.NextBoneMismatchLogTime) {
                        e.NextBoneMismatchLogTime = Time.unscaledTime + SyncDiagnosticIntervalSeconds;
                        // The candidate description is built from the latest received bones, not
                        // the interpolated pose.
                        DiagnosticLog.Warning("[MITA-SYNC MISMATCH] path='" + kv.Key + "' hostSent=" + pose.Count + " joinerApplied=" + applied + " personRoot='" + e.PersonRoot.name + "'; " + MitaBoneSync.DescribeApplyCandidates(e.PersonRoot, e.LatestBones));
                    }
                } catch (Exception ex) {
                    if (Time.unscaledTime >= e.NextBoneMismatchLogTime) {
                        e.NextBoneMismatchLogTime = Time.unscaledTime + SyncDiagnosticIntervalSeconds;
                        DiagnosticLog.Warning("MitaController: bone apply failed for '" + kv.Key + "': " + ex.GetType().Name + ": " + ex.Message + ". " + MitaBoneSync.DescribeRig(e.PersonRoot));
                    }
                }
            }
        }

        /// <summary>
        /// Appends a sample, skipping a dictionary identical to the last one and bumping equal
        /// timestamps: two samples at 5.000 become 5.000 and 5.0001. The oldest samples are dropped
        /// beyond the cap.
        /// </summary>
        private static void AddBonePoseSample(Entry entry, Dictionary<string, BoneTransformData> bones) {
            if (entry == null || bones == null || bones.Count == 0) return;

            float now = Time.unscaledTime;
            if (entry.BoneSamples.Count > 0) {
                BonePoseSample last = entry.BoneSamples[entry.BoneSamples.Count - 1];
                // A single physical receive may update several Mita. Reusing its snapshot timestamp must not
                // collapse the delay buffer into zero effective delay.
                if (last != null && ReferenceEquals(last.Bones, bones)) return;
                if (last != null && now <= last.ReceivedAt) now = last.ReceivedAt + 0.0001f;
            }

            var sample = new BonePoseSample { ReceivedAt = now, Bones = bones };
            entry.BoneSamples.Add(sample);
            while (entry.BoneSamples.Count > MaxBufferedBoneSamples) {
                entry.BoneSamples.RemoveAt(0);
            }
        }

        /// <summary>
        /// Picks the pose at now minus 0.12 s. Example: samples at 1.00, 1.10, 1.20 and now 1.27
        /// give render time 1.15, between 1.10 and 1.20 with alpha 0.5. Before the first sample it
        /// returns the first, after the last it returns the last.
        /// </summary>
        private static Dictionary<string, BoneTransformData> GetBufferedBonePose(Entry entry) {
            if (entry == null || entry.BoneSamples.Count == 0) return null;
            if (entry.BoneSamples.Count == 1) return entry.BoneSamples[0].Bones;

            float renderTime = Time.unscaledTime - BoneInterpolationDelaySeconds;
            BonePoseSample first = entry.BoneSamples[0];
            if (renderTime <= first.ReceivedAt) return first.Bones;

            for (int i = 1; i < entry.BoneSamples.Count; i++) {
                BonePoseSample next = entry.BoneSamples[i];
                if (renderTime > next.ReceivedAt) continue;

                BonePoseSample prev = entry.BoneSamples[i - 1];
                float span = next.ReceivedAt - prev.ReceivedAt;
                // Samples closer than 0.1 ms can't be blended meaningfully, so the newer one is
                // used.
                if (span <= 0.0001f) return next.Bones;
                float alpha = Mathf.Clamp01((renderTime - prev.ReceivedAt) / span);
                Dictionary<string, BoneTransformData> blended =
                    MitaBoneSync.Interpolate(prev.Bones, next.Bones, alpha, entry.InterpolatedBones);
                // The scratch dictionary is kept only when Interpolate returned a new one, so a
                // sample's own dictionary is never offered for reuse.
                if (!ReferenceEquals(blended, prev.Bones) && !ReferenceEquals(blended, next.Bones)) {
                    entry.InterpolatedBones = blended;
                }
                return blended;
            }

            return entry.BoneSamples[entry.BoneSamples.Count - 1].Bones;
        }

        /// <summary>
        /// Returns the cached binding when it has a live MitaPerson; otherwise resolves the path,
        /// caching a placeholder to log a missing path only once, and builds a new binding with rig
        /// root, agent and magnet reflection handles.
        /// </summary>
        private Entry GetOrCreateEntry(string path, Vector3 expectedPosition) {
            if (_entries.TryGetValue(path, out Entry e) && e != null && e.MitaPerson != null) {
                return e;
            }

            GameObject go = FindMitaForHostPath(path, expectedPosition, useExpectedPosition: true);
            if (go == null) {
                if (e == null || !e.WarnedMissing) {
                    DiagnosticLog.Warning("MitaController: could not resolve mitaPath '" + path + "' locally.");
                    if (e == null) e = new Entry();
                    e.WarnedMissing = true;
                    // The placeholder has a null MitaPerson, so the next call for this path
                    // resolves again.
                    _entries[path] = e;
                }
                return null;
            }

            Component person = go.GetComponent("MitaPerson");
            if (person == null) {
                DiagnosticLog.Warning("MitaController: object at '" + path + "' has no MitaPerson.");
                // Return null so we can retry finding it on a subsequent packet
                return null;
            }

            Entry entry = new Entry { GO = go, MitaPerson = person, MitaRoot = go.transform, PersonRoot = MitaBoneSync.FindPersonRoot(go.transform) };
            entry.Nma = MitaUnityAccess.ResolveAgent(person, go);

            var type = person.GetType();
            // magnetTarget is read as a non-public instance field; the methods are looked up as
            // public. Any null here leaves magnet sync off for this binding.
            entry.MagnetTargetField = type.GetField("magnetTarget", BindingFlags.Instance | BindingFlags.NonPublic);
            entry.MagnetToTargetMethod = type.GetMethod("MagnetToTarget");
            entry.MagnetOffMethod = type.GetMethod("MagnetOff");

            _entries[path] = entry;

            int syncTransformCount = MitaBoneSync.CountSyncTransforms(entry.PersonRoot);
            DiagnosticLog.Info("MitaController: bound to '" + go.name + "' at '" + path + "' personRoot='" + (entry.PersonRoot != null ? entry.PersonRoot.name : "<missing>") + "' poseRoot='" + (entry.PersonRoot != null ? MitaBoneSync.GetNetworkPath(entry.PersonRoot) : "<missing>") + "' syncTransforms=" + syncTransformCount + " agent=" + (entry.Nma != null ? "bound" : "<missing>") + ".");
            // The binding is kept even without rig transforms; only a warning is logged.
            if (syncTransformCount == 0) {
                DiagnosticLog.Warning("MitaController: no Armature transforms found under '" + path + "'.");
            }
            return entry;
        }

        /// <summary>
        /// Removes every other path bound to the same MitaPerson or root and destroys its proxy.
        /// Keys are collected first because a Dictionary can't be modified while it is enumerated.
        /// </summary>
        private void RetireSupersededBindings(string activePath, Entry active)
        {
            if (active == null || active.MitaPerson == null)
            {
                return;
            }

            List<string> stale = null;
            foreach (KeyValuePair<string, Entry> candidate in _entries)
            {
                if (string.Equals(candidate.Key, activePath, StringComparison.Ordinal))
                {
                    continue;
                }

                Entry old = candidate.Value;
                if (old == null)
                {
                    continue;
                }

                bool sameComponent = old.MitaPerson == active.MitaPerson;
                bool sameRoot = old.MitaRoot != null && active.MitaRoot != null && old.MitaRoot == active.MitaRoot;
                if (!sameComponent && !sameRoot)
                {
                    continue;
                }

                if (old.MagnetProxy != null)
                {
                    UnityEngine.Object.Destroy(old.MagnetProxy);
                }

                if (stale == null)
                {
                    stale = new List<string>();
                }
                stale.Add(candidate.Key);
            }

            if (stale != null)
            {
                for (int i = 0; i < stale.Count; i++)
                {
                    _entries.Remove(stale[i]);
                }
            }
        }

        private static GameObject FindByPath(string path)
        {
            return MitaBoneSync.FindGameObjectByNetworkPath(path);
        }

        /// <summary>
        /// Prefers a cached binding's object, then name-based search without a position hint; with
        /// no controller only the exact path lookup is used.
        /// </summary>
        internal static GameObject ResolveLocalMitaGameObject(string hostPath)
        {
            var currentController = _active;
            if (currentController != null)
            {
                Entry entry;
                // A null path becomes an empty key because Dictionary lookups throw on null keys.
                if (currentController._entries.TryGetValue(hostPath ?? string.Empty, out entry)
                    && entry != null
                    && entry.GO != null)
                {
                    return entry.GO;
                }

                return currentController.FindMitaForHostPath(hostPath, Vector3.zero, useExpectedPosition: false);
            }

            return FindByPath(hostPath);
        }

        /// <summary>
        /// Uses the exact path when it names an active MitaPerson. Otherwise it scans loaded active
        /// MitaPersons, ranking non-aliases first, then name score, rig transform count and
        /// distance to the expected position.
        /// </summary>
        private GameObject FindMitaForHostPath(string hostPath, Vector3 expectedPosition, bool useExpectedPosition)
        {
            GameObject exact = FindByPath(hostPath);
            if (exact != null && exact.activeInHierarchy && exact.GetComponent("MitaPerson") != null)
            {
                return exact;
            }

            string wantedName = GetNormalizedMitaName(hostPath);
            // A path with no usable name can't be matched by name.
            if (string.IsNullOrEmpty(wantedName)) return null;

            UnityEngine.Object[] objects = Resources.FindObjectsOfTypeAll(Il2CppType.Of<GameObject>());
            GameObject best = null;
            Transform bestPersonRoot = null;
            int bestNameScore = 0;
            int bestSyncCount = -1;
            float bestDistance = float.MaxValue;
            bool bestReusedAlias = false;

            for (int i = 0; i < objects.Length; i++)
            {
                GameObject candidate = objects[i].TryCast<GameObject>();
                if (candidate == null || !candidate.activeInHierarchy) continue;
                if (!candidate.scene.IsValid() || !candidate.scene.isLoaded) continue;

                Component person = candidate.GetComponent("MitaPerson");
                if (person == null) continue;
                Transform personRoot = MitaBoneSync.FindPersonRoot(candidate.transform);
                bool reusedAlias;
                // Objects bound under another path are skipped unless they qualify as an alias of
                // this one.
                if (IsMitaAlreadyBoundToAnotherPath(
                        hostPath, candidate, person, expectedPosition, useExpectedPosition,
                        out reusedAlias)) continue;

                string candidateName = GetNormalizedMitaName(candidate.name);
                // An exact normalized name scores 2 and a containing name 1: wanted "mita" scores
                // 2 against "mita" and 1 against "mita short".
                int score = string.Equals(wantedName, candidateName, StringComparison.Ordinal) ? 2
                    : candidateName.IndexOf(wantedName, StringComparison.Ordinal) >= 0 ? 1 : 0;
                if (score == 0) continue;

                int syncCount = MitaBoneSync.CountSyncTransforms(personRoot);
                // Without a position hint every distance is 0, so ties fall to the earlier
                // candidate.
                float expectedDistance = useExpectedPosition && personRoot != null ? Vector3.Distance(personRoot.position, expectedPosition) : 0f;

                // An earlier candidate wins ties because only a strictly better one replaces it.
                if (best == null
                    || (bestReusedAlias && !reusedAlias)
                    || (bestReusedAlias == reusedAlias && score > bestNameScore)
                    || (bestReusedAlias == reusedAlias && score == bestNameScore && syncCount > bestSyncCount)
                    || (bestReusedAlias == reusedAlias && score == bestNameScore && syncCount == bestSyncCount && expectedDistance < bestDistance))
                {
                    best = candidate;
                    bestPersonRoot = personRoot;
                    bestNameScore = score;
                    bestSyncCount = syncCount;
                    bestDistance = expectedDistance;
                    bestReusedAlias = reusedAlias;
                }
            }

            if (best != null)
            {
                // Logged as a warning because any match reaching here came from the name fallback.
                DiagnosticLog.Warning("MitaController: mapped host Mita path '" + hostPath + "' to local '" + MitaBoneSync.GetNetworkPath(best.transform) + "' by character name; rigTransforms=" + bestSyncCount + (useExpectedPosition && bestPersonRoot != null ? " distance=" + bestDistance.ToString("F2") + "m." : "."));
            }
            return best;
        }

        /// <summary>
        /// Reports whether candidate is bound under another path. With a position hint, a binding
        /// with no root target yet or one within 2 m of the hint is an alias instead, allowed but
        /// ranked lower; without a hint any other binding excludes it.
        /// </summary>
        private bool IsMitaAlreadyBoundToAnotherPath(string hostPath, GameObject candidate, Component person, Vector3 expectedPosition, bool useExpectedPosition, out bool isReusedAlias)
        {
            isReusedAlias = false;
            foreach (KeyValuePair<string, Entry> existing in _entries)
            {
                if (string.Equals(existing.Key, hostPath, StringComparison.Ordinal)) continue;
                Entry boundEntry = existing.Value;
                if (boundEntry == null || boundEntry.MitaPerson == null) continue;
                if (boundEntry.MitaPerson != person
                    && boundEntry.MitaRoot != candidate.transform
                    && boundEntry.GO != candidate) continue;

                if (useExpectedPosition
                    && (!boundEntry.HasRootTarget
                        || Vector3.Distance(boundEntry.RootTargetPosition, expectedPosition) <= 2f))
                {
                    isReusedAlias = true;
                    continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Example: "A/B/MitaPerson Mita (Clone)~2" keeps the last segment, drops the numeric "~2",
        /// the " (Clone)" suffix and the "MitaPerson " prefix, giving "mita". A "~" in first
        /// position or a non-numeric suffix is kept.
        /// </summary>
        private static string GetNormalizedMitaName(string pathOrName)
        {
            if (string.IsNullOrEmpty(pathOrName)) return string.Empty;
            int slash = pathOrName.LastIndexOf('/');
            string name = slash >= 0 ? pathOrName.Substring(slash + 1) : pathOrName;
            int clone = name.LastIndexOf('~');
            int suffix;
            if (clone > 0 && int.TryParse(name.Substring(clone + 1), out suffix))
            {
                name = name.Substring(0, clone);
            }
            name = name.Trim();
            if (name.EndsWith(" (Clone)", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(0, name.Length - " (Clone)".Length).Trim();
            }
            if (name.StartsWith("MitaPerson ", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring("MitaPerson ".Length).Trim();
            }
            return name.ToLowerInvariant();
        }
    }
}
