/*
 * The host finds the active Mita objects in the active scene and publishes each one's pose, bones,
 * navigation, gaze, emotion and magnet state through the RPC dispatcher. Configure stores the
 * instance in a static slot that the static entry points read. Tick detects scene changes and
 * rescans the hierarchy at most every 2 seconds. LateTick drains pending Mita events and sends one
 * state per entry, at 10 Hz or sooner when that entry has events. SendFullSnapshot sends a
 * numbered batch of records under one id, followed by a completion message, and skips game-card
 * paths just as LateTick does.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MiSideMultiplayer;

public sealed class MitaSampler
{
    /// <summary>
    /// Stays null until Configure runs, so every static entry point returns without doing anything
    /// before then.
    /// </summary>
    private static MitaSampler _active;

    /// <summary>
    /// Every send path checks this and returns early while it is null.
    /// </summary>
    private RpcDispatcher rpcDispatcher;
    private string localPlayerId;

    /// <summary>
    /// Minimum gap between state sends for one entry, which gives 10 Hz. An entry with pending
    /// events is sent sooner.
    /// </summary>
    private const float StateHeartbeatSeconds = 0.1f;
    /// <summary>
    /// Throttles the empty-bone warning in CreateState to one per entry every 5 seconds.
    /// </summary>
    private const float SyncDiagnosticIntervalSeconds = 5f;

    /// <summary>
    /// Keyed by MitaBoneSync network path. When two objects share a path, the one the scan visits
    /// last holds the slot.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new();
    /// <summary>
    /// Reused by every RefreshInstances walk, so the scan does not allocate a new stack each time.
    /// </summary>
    private readonly List<Transform> _scanStack = new(256);

    /// <summary>
    /// Holds an unscaled-time deadline. Setting it to 0 makes the next Tick rescan at once.
    /// </summary>
    private float nextFindTime;
    /// <summary>
    /// Compared with the active scene's name to detect a scene change. RefreshInstances also sets
    /// it.
    /// </summary>
    private string lastSceneName;
    private const float FindInterval = 2f;

    public void Configure(RpcDispatcher dispatcher, string playerId, float rate)
    {
        rpcDispatcher = dispatcher;
        localPlayerId = playerId;
        MitaEventSync.Configure(dispatcher, playerId);
        MitaSnapshotSync.Configure(dispatcher);
        // The most recent Configure call wins. Earlier instances stop receiving the static calls.
        _active = this;
    }

    /// <summary>
    /// Host only. Zeroing both gates lets Tick rescan immediately and lets LateTick send every
    /// surviving entry, even inside its 0.1 s window. If the scene changed, Tick clears the entries
    /// and the new bindings start with a zero send time.
    /// </summary>
    public static void SendSnapshotNow()
    {
        MitaSampler active = _active;
        if (active == null || !MitaHost.IsHost)
        {
            return;
        }

        // Re-discover the instances in Tick below, then publish a fresh state sample for
        // every entry we track.
        active.nextFindTime = 0;

        foreach (Entry entry in active._entries.Values)
        {
            if (entry != null)
            {
                entry.NextSendTime = 0; // ignore the 10 Hz gate
            }
        }

        // Tick must run first so that newly bound instances exist before LateTick samples them.
        active.Tick();
        active.LateTick();
    }

    /// <summary>
    /// Drains the pending Mita events and broadcasts state.
    /// </summary>
    public static void TickLate()
    {
        MitaSampler active = _active;
        if (active != null)
        {
            active.LateTick();
        }
    }

    /// <summary>
    /// Unlike LateTick, this ignores the send-time gates and sends every valid entry in a single
    /// batch. Each record carries the shared snapshot id, its index, the record count and the
    /// current event sequence.
    /// </summary>
    public static void SendFullSnapshot()
    {
        MitaSampler active = _active;
        if (active == null || active.rpcDispatcher == null || !MitaHost.IsHost)
        {
            return;
        }

        try
        {
            string sceneName = SceneManager.GetActiveScene().name;
            // Applies the same scene-change reset as Tick, so the snapshot never carries bindings
            // from the previous scene.
            if (sceneName != active.lastSceneName)
            {
                active.lastSceneName = sceneName;
                active._entries.Clear();
                MitaBoneSync.ClearBindings();
                MitaEventSync.ResetForScene(sceneName);
            }

            active.nextFindTime = 0;
            // Forces a rescan now, so the snapshot reflects the current hierarchy instead of the
            // result of the last 2-second scan.
            active.RefreshInstances();

            List<KeyValuePair<string, Entry>> records = new();
            foreach (KeyValuePair<string, Entry> pair in active._entries)
            {
                Entry entry = pair.Value;
                if (MinigameSync.IsGameCardMitaPath(pair.Key))
                {
                    continue;
                }

                if (entry != null && entry.MitaPerson != null && entry.MitaRoot != null)
                {
                    if (!entry.MitaPerson.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    // The pose root is refreshed before the finite check, so the check and the
                    // sampled pose both use the current rig.
                    RefreshPersonRoot(entry);
                    if (!HasFiniteRootPose(entry))
                    {
                        WarnInvalidRootPose(entry, pair.Key);
                        continue;
                    }

                    records.Add(pair);
                }
            }

            // Move-to events for all records are emitted before the snapshot id and the sequence
            // floor are taken. The 0.15 m dedupe in EmitMoveTargetChange still applies here.
            for (int i = 0; i < records.Count; i++)
            {
                string path = records[i].Key;
                Entry entry = records[i].Value;
                EmitMoveTargetChange(path, entry);
            }

            // The "N" format gives 32 hex digits with no hyphens. The same id goes on every record
            // and on the completion message.
            string snapshotId = System.Guid.NewGuid().ToString("N");
            // Read once, so every record in this snapshot reports the same sequence value.
            long sequenceFloor = MitaEventSync.LastSequence;

            for (int i = 0; i < records.Count; i++)
            {
                var pair = records[i];
                MitaState state = active.CreateState(pair.Key, pair.Value, true);
                state.sceneName = sceneName;
                state.isFullSnapshot = true;
                state.snapshotId = snapshotId;
                // The index starts at 0. For 3 records the indices are 0, 1 and 2, the count is 3,
                // and the log shows 1/3 through 3/3.
                state.snapshotIndex = i;
                state.snapshotCount = records.Count;
                state.lastEventSequence = sequenceFloor;
                state.events = MitaEventSync.GetSnapshotEvents(pair.Key);
                active.rpcDispatcher.SendMitaState(state);
                DiagnosticLog.Verbose("MitaSampler: sent snapshot record " + (i + 1) + "/" + records.Count +
                    " path='" + pair.Key + "' pos=" + state.position.ToUnity() +
                    " bones=" + (state.Bones == null ? 0 : state.Bones.Count) +
                    " events=" + (state.events == null ? 0 : state.events.Length) + ".");
            }

            // Sent even when no records qualified, in which case the count is 0.
            MitaSnapshotSync.SendComplete(snapshotId, sceneName, records.Count);

            DiagnosticLog.Info("MitaSampler: sent host snapshot '" + snapshotId +
                "' with " + records.Count + " Mita state record(s) for '" + sceneName + "'.");
        }
        catch (System.Exception ex)
        {
            DiagnosticLog.Warning("MitaSampler.SendFullSnapshot failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Not limited to the host. It always drops the entries and bone bindings, but it resets event
    /// state only when the scene name has changed.
    /// </summary>
    public static void ForceRescan()
    {
        MitaSampler active = _active;
        if (active == null)
        {
            return;
        }

        active._entries.Clear();
        active.nextFindTime = 0;
        string sceneName = SceneManager.GetActiveScene().name;
        if (sceneName != active.lastSceneName)
        {
            MitaEventSync.ResetForScene(sceneName);
        }

        active.lastSceneName = sceneName;
        MitaBoneSync.ClearBindings();
        active.RefreshInstances();
        DiagnosticLog.Info("MitaSampler: ForceRescan complete — " + active._entries.Count + " instance(s).");
    }

    /// <summary>
    /// Host only. A scene change clears the bindings and forces an immediate rescan. Otherwise
    /// scans run at most every FindInterval seconds.
    /// </summary>
    public void Tick()
    {
        if (rpcDispatcher == null)
        {
            return;
        }

        if (!MitaHost.IsHost)
        {
            return;
        }

        string sceneName = SceneManager.GetActiveScene().name;
        if (sceneName != lastSceneName)
        {
            lastSceneName = sceneName;
            _entries.Clear();
            MitaBoneSync.ClearBindings();
            nextFindTime = 0;
            MitaEventSync.ResetForScene(sceneName);
        }

        if (Time.unscaledTime >= nextFindTime)
        {
            // For example, a scan at t=10.0 schedules the next one for t=12.0.
            nextFindTime = Time.unscaledTime + FindInterval;
            RefreshInstances();
        }
    }

    public void LateTick()
    {
        bool isHost = MitaHost.IsHost;
        if (rpcDispatcher == null || !isHost)
        {
            return;
        }

        // Returning here also leaves the pending events undrained until some entry exists.
        if (_entries.Count == 0)
        {
            return;
        }

        float interval = StateHeartbeatSeconds;
        // Drained once per call, then split by path. Events whose path matches no entry sent in
        // this call are not sent.
        MitaEvent[] pendingEvents = MitaEventSync.DrainPending(isHost);

        foreach (KeyValuePair<string, Entry> pair in _entries)
        {
            string path = pair.Key;
            Entry entry = pair.Value;
            if (entry == null || entry.MitaPerson == null || entry.MitaRoot == null)
            {
                continue;
            }

            // Game-card state is authored by the game-card wire. Keep it out of
            // the continuous-state path so a deferred/denied dealer create is
            // not immediately followed by a generic Mita sample of the dealer.
            if (MinigameSync.IsGameCardMitaPath(path))
            {
                continue;
            }

            try
            {
                if (!entry.MitaPerson.gameObject.activeInHierarchy)
                {
                    continue;
                }

                RefreshPersonRoot(entry);
                if (!HasFiniteRootPose(entry))
                {
                    WarnInvalidRootPose(entry, path);
                    continue;
                }

                MitaEvent[] entryEvents = FilterEvents(pendingEvents, path);
                // Skips the entry while it is inside its window and has no events. For example,
                // after a send at 3.00 the next is due at 3.10. At 3.05 with no events the entry
                // is skipped. At 3.05 with an event it is sent, and the window moves to 3.15.
                if (Time.unscaledTime < entry.NextSendTime && entryEvents.Length == 0)
                {
                    continue;
                }
                entry.NextSendTime = Time.unscaledTime + interval;

                if (isHost)
                {
                    EmitMoveTargetChange(path, entry);
                }

                MitaState state = CreateState(path, entry, true);
                state.events = isHost ? entryEvents : new MitaEvent[0];
                rpcDispatcher.SendMitaState(state);

                // Throttles the TX log to one line per entry every 5 seconds.
                if (Time.unscaledTime >= entry.NextHeartbeatLogTime)
                {
                    entry.NextHeartbeatLogTime = Time.unscaledTime + 5f;
                    DiagnosticLog.Info(
                        "[MITA-SYNC TX] authority='" + localPlayerId + "' scene='" + state.sceneName +
                        "' path='" + path + "' pos=" + state.position.ToUnity() +
                        " bones=" + (state.Bones == null ? 0 : state.Bones.Count) +
                        " lifeEmotion=" + (state.lifeEmotion != null) +
                        " sentToDispatcher=true.");
                }
            }
            catch (System.Exception ex)
            {
                // A failure in one entry is logged, and the loop continues with the remaining
                // entries.
                DiagnosticLog.Warning("MitaSampler.Tick failed for '" + path + "': " + ex.Message);
            }
        }
    }


    /// <summary>
    /// Position and rotation come from PersonRoot when it is bound and from MitaRoot otherwise, the
    /// same choice HasFiniteRootPose checks.
    /// </summary>
    private MitaState CreateState(string path, Entry entry, bool includeBones)
    {
        MitaState state = new()
        {
            senderId = localPlayerId,
            hostSendTime = Time.unscaledTime,
            sceneName = lastSceneName,
            mitaPath = path,
            position = NetVector3.FromUnity(entry.PersonRoot != null ? entry.PersonRoot.position : entry.MitaRoot.position),
            rotation = NetQuaternion.FromUnity(entry.PersonRoot != null ? entry.PersonRoot.rotation : entry.MitaRoot.rotation),
            lifeEmotion = MitaLifeEmotionSync.Capture(entry.GO),
        };

        if (includeBones)
        {
            Dictionary<string, BoneTransformData> sampledBones = SampleBones(entry.PersonRoot);
            if (sampledBones != null && sampledBones.Count > 0)
            {
                // Keep the last complete host pose for the snapshot window. The
                // initial snapshot can race Mita's rig rebuild; without this
                // memory the host keeps retrying while remote gameplay proceeds
                // with a zero-bone Mita that can only offer a server/rubber-band
                // correction.
                entry.LastGoodBones = sampledBones;
                entry.LastGoodBoneSampleTime = Time.unscaledTime;
                state.Bones = sampledBones;
            }
            else
            {
                // Falls back to the last complete pose. This is null if no sample for this entry
                // ever had bones.
                state.Bones = entry.LastGoodBones;
                // Staleness is reported as "unknown" while LastGoodBoneSampleTime is still 0,
                // meaning no good sample has been taken yet.
                if (Time.unscaledTime >= entry.NextEmptyBoneSampleLogTime)
                {
                    entry.NextEmptyBoneSampleLogTime = Time.unscaledTime + SyncDiagnosticIntervalSeconds;
                    int rigTransforms = MitaBoneSync.CountSyncTransforms(entry.PersonRoot);
                    DiagnosticLog.Warning(
                        "[MITA-SYNC SAMPLE] path='" + path + "' sampledBones=0 rigTransforms=" + rigTransforms +
                        " lastGoodBones=" + (entry.LastGoodBones == null ? 0 : entry.LastGoodBones.Count) +
                        " staleSeconds=" + (entry.LastGoodBoneSampleTime <= 0f
                            ? "unknown"
                            : (Time.unscaledTime - entry.LastGoodBoneSampleTime).ToString("F2")) +
                        "; holding the last host pose during rig rebuild and retrying. " +
                        MitaBoneSync.DescribeRig(entry.PersonRoot));
                }
            }
        }
        else
        {
            state.Bones = null;
        }

        // The gaze target is read from MitaGazeState by path. RefreshInstances clears it when the
        // entry goes away.
        state.gazeTargetPlayerId = MitaGazeState.GetCurrent(path);

        if (entry.Nma != null)
        {
            state.navEnabled = entry.Nma.enabled;
            // On a non-finite destination navDestination keeps its default. The warning fires once
            // per entry and shares its flag with EmitMoveTargetChange.
            if (TryGetFiniteAgentDestination(entry.Nma, out Vector3 destination))
            {
                state.navDestination = NetVector3.FromUnity(destination);
            }
            else if (HasAgentPath(entry.Nma) && !entry.WarnedInvalidDestination)
            {
                entry.WarnedInvalidDestination = true;
                DiagnosticLog.Warning(
                    "[MITA-SYNC NAV] path='" + path + "' NavMeshAgent reported a non-finite destination; using the zero default.");
            }
        }

        if (entry.MagnetTargetField != null)
        {
            // Reads the non-public instance field "magnetTarget" from the game component.
            // magnetActive stays at its default when the field is null or its pose is not finite.
            Transform magnetTarget = entry.MagnetTargetField.GetValue(entry.MitaPerson) as Transform;
            if (magnetTarget != null && IsFinite(magnetTarget.position) && IsFinite(magnetTarget.rotation))
            {
                state.magnetActive = true;
                state.magnetTargetPos = NetVector3.FromUnity(magnetTarget.position);
                state.magnetTargetRot = NetQuaternion.FromUnity(magnetTarget.rotation);
            }
        }

        return state;
    }

    /// <summary>
    /// Keeps the input order and returns an empty array rather than null. The list is allocated
    /// only when the first match is found.
    /// </summary>
    private static MitaEvent[] FilterEvents(MitaEvent[] all, string path)
    {
        if (all == null || all.Length == 0)
        {
            return System.Array.Empty<MitaEvent>();
        }

        List<MitaEvent> list = null;
        for (int i = 0; i < all.Length; i++)
        {
            MitaEvent ev = all[i];
            if (ev != null && ev.mitaPath == path)
            {
                if (list == null)
                {
                    list = new List<MitaEvent>();
                }
                list.Add(ev);
            }
        }

        return list != null ? list.ToArray() : System.Array.Empty<MitaEvent>();
    }


    /// <summary>
    /// An iterative depth-first walk over the active scene's hierarchy. Roots and children are
    /// pushed in reverse, so they pop in index order. Each object carrying a "MitaPerson" component
    /// is bound by its network path, and entries the walk did not find are removed afterwards.
    /// </summary>
    private void RefreshInstances()
    {
        try
        {
            Scene active = SceneManager.GetActiveScene();
            // A scene that is still loading is skipped, and the existing bindings stay as they
            // are.
            if (!active.IsValid() || !active.isLoaded)
            {
                return;
            }

            lastSceneName = active.name;
            HashSet<string> found = new();

            GameObject[] roots = active.GetRootGameObjects();
            _scanStack.Clear();
            for (int i = roots.Length - 1; i >= 0; i--)
            {
                GameObject root = roots[i];
                if (root != null)
                {
                    _scanStack.Add(root.transform);
                }
            }

            while (_scanStack.Count > 0)
            {
                int index = _scanStack.Count - 1;
                Transform t = _scanStack[index];
                _scanStack.RemoveAt(index);

                if (t == null)
                {
                    continue;
                }

                GameObject go = t.gameObject;
                if (go == null || !go.activeInHierarchy)
                {
                    // Inactive objects are not expanded, which prunes their whole subtree, since
                    // its descendants are inactive in the hierarchy as well.
                    continue;
                }

                // Resolve the game's component by its type name.
                Component cppObj = go.GetComponent("MitaPerson");
                if (cppObj != null)
                {
                    string path = MitaBoneSync.GetNetworkPath(go.transform);
                    if (!found.Add(path))
                    {
                        DiagnosticLog.Warning("MitaSampler: duplicate Mita network path '" + path + "'; hierarchy identity is ambiguous on this scene.");
                    }

                    // An entry is rebuilt only for a new path or a different component. A
                    // surviving entry keeps its timers, last good bones and warning flags.
                    if (!_entries.TryGetValue(path, out Entry existing) || existing.MitaPerson != cppObj)
                    {
                        Entry entry = new()
                        {
                            GO = go,
                            MitaPerson = cppObj,
                            MitaRoot = go.transform,
                            PersonRoot = MitaBoneSync.FindPersonRoot(go.transform),
                            Nma = MitaUnityAccess.ResolveAgent(cppObj, go),
                            MagnetTargetField = cppObj.GetType().GetField("magnetTarget",
                                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic),
                            NextSendTime = 0,
                        };

                        _entries[path] = entry;
                        int syncTransforms = MitaBoneSync.CountSyncTransforms(entry.PersonRoot);
                        DiagnosticLog.Info(
                            "MitaSampler: bound to '" + go.name +
                            "' at '" + path + "' personRoot='" + (entry.PersonRoot != null ? entry.PersonRoot.name : "<missing>") +
                            "' poseRoot='" + (entry.PersonRoot != null ? MitaBoneSync.GetNetworkPath(entry.PersonRoot) : "<missing>") +
                            "' syncTransforms=" + syncTransforms +
                            " agent=" + (entry.Nma != null ? "bound" : "<missing>") + ".");
                        // Zero transforms means the remote pose can never update, so it is flagged
                        // once when the entry is bound.
                        if (syncTransforms == 0)
                        {
                            DiagnosticLog.Warning("MitaSampler: no Armature transforms found under '" + path + "'; remote pose will not update.");
                        }
                    }
                }

                for (int i = t.childCount - 1; i >= 0; i--)
                {
                    Transform child = t.GetChild(i);
                    if (child != null)
                    {
                        _scanStack.Add(child);
                    }
                }
            }

            // Paths are collected first and removed after the loop, because a Dictionary cannot be
            // modified during its own foreach.
            List<string> toRemove = null;
            foreach (KeyValuePair<string, Entry> pair in _entries)
            {
                if (!found.Contains(pair.Key))
                {
                    if (toRemove == null)
                    {
                        toRemove = new List<string>();
                    }
                    toRemove.Add(pair.Key);
                }
            }

            if (toRemove != null)
            {
                for (int i = 0; i < toRemove.Count; i++)
                {
                    _entries.Remove(toRemove[i]);
                    // Also clears the stored gaze target, so a later instance at the same path
                    // starts without a stale gaze target.
                    MitaGazeState.ClearCurrent(toRemove[i]);
                    DiagnosticLog.Info("MitaSampler: unbind '" + toRemove[i] + "' (gone).");
                }
            }
        }
        catch (System.Exception ex)
        {
            // An exception thrown mid-walk also skips the removal step, so every existing binding
            // survives until the next successful scan.
            DiagnosticLog.Warning("MitaSampler.RefreshInstances failed in scene '" + SceneManager.GetActiveScene().name +
                "': " + ex.GetType().Name + ": " + ex.Message + "; keeping current bindings and retrying.");
        }
    }

    /// <summary>
    /// Sends a move-to event only when the agent has a path and the finite destination has moved
    /// more than 0.15 m since the last one sent. For example, with a last destination of (0,0,0),
    /// (0.1,0,0) is ignored, while (0.2,0,0) is sent and becomes the new baseline.
    /// </summary>
    private static void EmitMoveTargetChange(string path, Entry entry)
    {
        if (!HasAgentPath(entry.Nma))
        {
            return;
        }

        if (!TryGetFiniteAgentDestination(entry.Nma, out Vector3 current))
        {
            if (!entry.WarnedInvalidDestination)
            {
                entry.WarnedInvalidDestination = true;
                DiagnosticLog.Warning("[MITA-SYNC NAV] path='" + path + "' ignored a non-finite NavMeshAgent destination.");
            }
            return;
        }

        if (entry.HasNavDestination &&
            Vector3.Distance(entry.LastNavDestination, current) <= 0.15f)
        {
            return;
        }

        entry.HasNavDestination = true;
        entry.LastNavDestination = current;
        // The node name is passed as an empty string, so only the position identifies the target.
        MitaEventSync.SendMoveToNode(path, "", current);
    }

    private static Dictionary<string, BoneTransformData> SampleBones(Transform personRoot)
    {
        return MitaBoneSync.Sample(personRoot);
    }

    /// <summary>
    /// Some Mita rigs are rebuilt while their Actor/root GameObject remains
    /// active. A path can therefore remain valid while pointing at a stale
    /// Armature/Pelvis subtree with no live bone writer. Periodically recompute
    /// the render/pose actor and switch to it when it differs from the bound one.
    /// </summary>
    private static void RefreshPersonRoot(Entry entry)
    {
        if (entry == null || entry.MitaRoot == null)
        {
            return;
        }

        // While a root is bound, rescans happen at most every 0.5 s. A null root is retried on
        // every call.
        if (entry.PersonRoot != null && Time.unscaledTime < entry.NextPersonRootScanTime)
        {
            return;
        }
        entry.NextPersonRootScanTime = Time.unscaledTime + 0.5f;

        Transform oldRoot = entry.PersonRoot;
        Transform newRoot = MitaBoneSync.FindPersonRoot(entry.MitaRoot);
        // When no root is found, the previous one, possibly stale, is kept rather than cleared.
        if (newRoot == null || newRoot == oldRoot)
        {
            return;
        }

        entry.PersonRoot = newRoot;
        DiagnosticLog.Info(
            "[MITA-SYNC RIG] host refreshed pose root at '" + MitaBoneSync.GetNetworkPath(entry.MitaRoot) +
            "' to '" + MitaBoneSync.GetNetworkPath(newRoot) + "' with " +
            MitaBoneSync.CountSyncTransforms(newRoot) + " current rig transforms.");
    }

    private static bool HasFiniteRootPose(Entry entry)
    {
        // Uses the same PersonRoot-else-MitaRoot choice as CreateState, so the checked transform
        // is the one that gets published.
        Transform root = entry == null ? null : (entry.PersonRoot != null ? entry.PersonRoot : entry.MitaRoot);
        return root != null && IsFinite(root.position) && IsFinite(root.rotation);
    }

    private static void WarnInvalidRootPose(Entry entry, string path)
    {
        // Warns once per entry. The flag is never reset, but an entry rebuilt by RefreshInstances
        // starts over.
        if (entry == null || entry.WarnedInvalidRootPose)
        {
            return;
        }

        entry.WarnedInvalidRootPose = true;
        DiagnosticLog.Warning("[MITA-SYNC ROOT] path='" + path + "' has a non-finite root position/rotation; snapshot skipped.");
    }

    /// <summary>
    /// Returns false, with destination left at zero, when there is no path, the value is non-finite
    /// or the agent throws.
    /// </summary>
    private static bool TryGetFiniteAgentDestination(NavMeshAgent agent, out Vector3 destination)
    {
        destination = Vector3.zero;
        if (!HasAgentPath(agent))
        {
            return false;
        }

        try
        {
            Vector3 reported = agent.destination;
            if (!IsFinite(reported))
            {
                return false;
            }
            destination = reported;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool HasAgentPath(NavMeshAgent agent)
    {
        if (agent == null)
        {
            return false;
        }

        try
        {
            // All three conditions must hold. An exception from the agent counts as having no
            // path.
            return agent.enabled && agent.isOnNavMesh && agent.hasPath;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsFinite(Vector3 value)
    {
        return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
    }

    private static bool IsFinite(Quaternion value)
    {
        return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z) && IsFinite(value.w);
    }

    private static bool IsFinite(float value)
    {
        // Rejects NaN as well as positive and negative infinity.
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// The per-instance binding, together with the send, log and rescan timers held as unscaled
    /// times.
    /// </summary>
    private sealed class Entry
    {
        public Component MitaPerson;
        public Transform MitaRoot;
        public Transform PersonRoot;
        public NavMeshAgent Nma;
        public System.Reflection.FieldInfo MagnetTargetField;
        public GameObject GO;
        public float NextSendTime;
        /// <summary>
        /// Stays false until the first move-to event, so the first valid destination is always
        /// sent.
        /// </summary>
        public bool HasNavDestination;
        public bool WarnedInvalidDestination;
        /// <summary>
        /// Set once by WarnInvalidRootPose and never cleared on this entry.
        /// </summary>
        public bool WarnedInvalidRootPose;
        // Previous accepted host pose. Protect remote gameplay during a brief
        // rig rebuild without publishing old bones forever.
        public Dictionary<string, BoneTransformData> LastGoodBones;
        /// <summary>
        /// 0 means no good sample yet, which CreateState reports as "unknown" staleness.
        /// </summary>
        public float LastGoodBoneSampleTime;
        /// <summary>
        /// The baseline for the 0.15 m dedupe in EmitMoveTargetChange.
        /// </summary>
        public Vector3 LastNavDestination;
        public float NextHeartbeatLogTime;
        public float NextEmptyBoneSampleLogTime;
        /// <summary>
        /// Only consulted while PersonRoot is non-null.
        /// </summary>
        public float NextPersonRootScanTime;
    }
}
