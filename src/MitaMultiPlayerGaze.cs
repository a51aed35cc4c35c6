/*
 * Makes each Mita that is not a game-card Mita aim her head, eyes and body at the nearest player
 * rather than only the local one. On the host, ForceClosest picks the closest player and stores
 * that player's id under the Mita's scene path in MitaGazeState. Remote clients turn that id back
 * into a head transform, so every screen shows the same target. ForceClosest runs from several
 * Update, LateUpdate and postfix hooks and rewrites look fields by reflection each time, while the
 * Look* prefixes redirect player-directed calls when they happen. The minigame and Cappie flags
 * are recomputed every half second, and transform paths are cached by instance id.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MiSideMultiplayer;

[HarmonyPatch]
public static class MitaMultiPlayerGaze
{
    /// <summary>
    /// Names of private Character_Look fields reached by reflection through API.SysaRel.Fields.
    /// Each must match the game's field name exactly.
    /// </summary>
    private const string FieldLookObject = "lookObject";
    private const string FieldLookObjectEyes = "lookObjectEyes";
    private const string FieldForwardPerson = "forwardPerson";
    private const string FieldOffLimit = "offLimitAngleLook";
    private const string FieldTimeLookEyes = "timeLookObjectEyes";
    private const string FieldTimeCheckEyes = "timeCheckEyes";
    private const string FieldEyesRandom = "eyesPositionRandom";
    private const string FieldRandomLook = "randomLook";
    private const string FieldPivotLegsRotate = "timeAnimationPivotLegsRotate";
    private const string FieldActive = "active";

    /// <summary>
    /// When true, ForceClosest and RedirectNmaIfNeeded write log lines at most once per second of
    /// unscaled time, because both share _nextLogTime.
    /// </summary>
    private static bool VerboseGazeLog = false;

    private static float _nextLogTime;

    /// <summary>
    /// Maps Transform.GetInstanceID to the result of LocalPlayerLocator.GetPath. Entries stay until
    /// ClearPathCache is called.
    /// </summary>
    private static readonly Dictionary<int, string> _pathByInstanceId = new Dictionary<int, string>();

    /// <summary>
    /// Type-name prefixes that count as an active minigame behaviour, matched with ordinal,
    /// case-sensitive comparison.
    /// </summary>
    private static readonly string[] MinigamePrefixes = { "TamagotchiGame_", "Tamagotchi_MiniGame" };

    /// <summary>
    /// Seconds of unscaled time between recomputes of the two cached flags. For example, a refresh
    /// at 10.2 s keeps the results until 10.7 s.
    /// </summary>
    private const float SceneFlagInterval = 0.5f;
    private static float _nextSceneFlagRefresh;
    private static bool _cachedMinigameActive;
    private static bool _cachedCappieInScene;

    // Путь трансформа сцены не меняется, а Update Мити идёт каждый кадр. GetPath заменена кэшем ПО InstanceID.
    public static void ClearPathCache() => _pathByInstanceId.Clear();

    /// <summary>
    /// Both flags are recomputed together. Unscaled time keeps the interval running even when
    /// Time.timeScale is 0.
    /// </summary>
    private static void RefreshSceneFlagsIfStale()
    {
        if (Time.unscaledTime < _nextSceneFlagRefresh) return;
        _nextSceneFlagRefresh = Time.unscaledTime + SceneFlagInterval;
        _cachedMinigameActive = ComputeMinigameActive();
        _cachedCappieInScene = ComputeCappieInScene();
    }

    /// <summary>
    /// Checks only behaviours that are enabled and active in the hierarchy. Any exception during
    /// the scan makes the result false.
    /// </summary>
    private static bool ComputeMinigameActive()
    {
        try
        {
            IList<MonoBehaviour> beh = MitaSceneCache.AllBehaviours;
            for (var i = 0; i < beh.Count; i++)
            {
                MonoBehaviour m = beh[i]; if (m == null || !m.enabled || !m.gameObject.activeInHierarchy) continue;
                string tn = m.GetType().Name;
                for (var p = 0; p < MinigamePrefixes.Length; p++)
                    if (tn.StartsWith(MinigamePrefixes[p], StringComparison.Ordinal)) return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// True when the path of any cached Mita transform contains either marker substring. Null
    /// entries are skipped, and an exception makes the result false.
    /// </summary>
    private static bool ComputeCappieInScene()
    {
        try
        {
            IList<Transform> all = MitaSceneCache.MitaTransforms;
            for (var i = 0; i < all.Count; i++)
            {
                Transform t = all[i]; if (t == null) continue;
                string p = GetCachedPath(t);
                if (p.Contains("Кепка") || p.Contains("Кеп")) return true;
            }
        }
        catch { }
        return false;
    }

    private static bool IsMinigameActive()
    {
        RefreshSceneFlagsIfStale();
        return _cachedMinigameActive;
    }

    private static bool IsCappieInScene()
    {
        RefreshSceneFlagsIfStale();
        return _cachedCappieInScene;
    }

    /// <summary>
    /// Returns empty for null, so callers can call Contains without their own null check. Otherwise
    /// each instance id's path is computed once and reused.
    /// </summary>
    private static string GetCachedPath(Transform t)
    {
        if (t == null) return "";
        int id = t.GetInstanceID();
        if (_pathByInstanceId.TryGetValue(id, out string cached)) return cached;
        string p = LocalPlayerLocator.GetPath(t);
        _pathByInstanceId[id] = p;
        return p;
    }

    /// <summary>
    /// Walks from the look component up through each parent and returns the first transform with a
    /// MitaPerson component, or null once it passes the root.
    /// </summary>
    private static Transform FindMitaTransform(Character_Look look)
    {
        if (look == null) return null;
        for (Transform transform = look.transform; transform != null; transform = transform.parent)
            if (transform.GetComponent("MitaPerson") != null) return transform;
        return null;
    }

    /// <summary>
    /// Used by the Look* prefixes. Null means the game keeps its own behaviour: no Mita owns this
    /// look, she is a game-card Mita, or no player target was found.
    /// </summary>
    private static Transform ClosestHeadOrNull(Character_Look look)
    {
        Transform mita = FindMitaTransform(look);
        if (mita == null || API.Players.MitaPlayerResolver.IsGameCardMita(mita)) return null;
        return API.Players.MitaPlayerResolver.ClosestLookTarget(mita.position);
    }

    /// <summary>
    /// Decided by the Mita's scene path rather than her type, so renaming her object in the
    /// hierarchy changes the result.
    /// </summary>
    private static bool IsKindMita(Transform mita)
    {
        if (mita == null) return false;
        string path = GetCachedPath(mita);
        return path.Contains("Добрая") || path.Contains("Добр");
    }

    /// <summary>
    /// Called several times per frame for each Mita. Every call picks the target again and rewrites
    /// the look fields, replacing whatever the game set since the last call.
    /// </summary>
    private static void ForceClosest(Character_Look look, string tag)
    {
        if (look == null) return;

        Transform mita = FindMitaTransform(look);
        if (mita == null || API.Players.MitaPlayerResolver.IsGameCardMita(mita)) return;
        string mitaPath = GetCachedPath(mita);
        if (string.IsNullOrEmpty(mitaPath)) return;
        // When the look component reports inactive, the host publishes an empty gaze so remotes
        // release their pinned player, and no fields are touched. ReadBool's fallback value here
        // is true.
        if (!API.SysaRel.Fields.ReadBool(look, FieldActive, true))
        {
            if (MitaHost.IsHost) MitaGazeState.SetCurrent(mitaPath, "");
            return;
        }
        // During minigames, and for the kind Mita while Cappie is present, control goes back to
        // the game. The host still clears the published gaze.
        if (IsMinigameActive()) { if (MitaHost.IsHost) MitaGazeState.SetCurrent(mitaPath, ""); return; }
        if (IsKindMita(mita) && IsCappieInScene()) { if (MitaHost.IsHost) MitaGazeState.SetCurrent(mitaPath, ""); return; }

        Transform closest;
        if (MitaHost.IsHost)
        {
            // HOST: authoritative pick of the closest local player, broadcast so remotes pin the same one.
            Transform raw = API.Players.MitaPlayerResolver.ClosestLookTarget(mita.position);
            if (raw != null)
            {
                // A null id is stored and compared as empty, so a run of frames with an unresolved
                // player does not repeat the log line.
                string pidNow = MitaHost.ResolvePlayerIdForTransform(raw);
                string prevGaze = MitaGazeState.GetCurrent(mitaPath);
                MitaGazeState.SetCurrent(mitaPath, pidNow ?? "");
                // Logs only when the chosen player changes, for example from one id to another or
                // to empty, not every frame.
                if (!string.Equals(prevGaze, pidNow ?? "", StringComparison.Ordinal))
                    DiagnosticLog.Info("[MITA-GAZE-TARGET] scene='" + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + "' mita='" + mitaPath + "' player='" + pidNow + "' roster=" + MitaPlayerRosterSync.GetKnownPlayerIds(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name).Count + ".");
            }
            else MitaGazeState.SetCurrent(mitaPath, "");
            closest = raw;
        }
        else
        {
            // REMOTE: pin to the gaze the host designated for this Mita (steady across all screens).
            Transform viaId = MitaHost.ResolveGazeTarget(MitaGazeState.GetRemote(mitaPath));
            // The host's id comes from GetRemote, is resolved to a transform and then to a head.
            // An empty or unknown id leaves closest null.
            closest = viaId != null ? API.Players.MitaPlayerResolver.ResolveHead(viaId) : null;
        }
        // With no target, both look targets are nulled instead of being left on a previous player.
        if (closest == null) { ClearPlayerLookTargets(look); return; }

        try
        {
            API.SysaRel.Fields.WriteRef(look, FieldLookObject, closest);
            API.SysaRel.Fields.WriteRef(look, FieldLookObjectEyes, closest);
            API.SysaRel.Fields.WriteBool(look, FieldRandomLook, false);
        }
        catch { }

        try
        {
            // Uses only the horizontal offset. StartRotate runs when the target is more than 0.2
            // units away (0.04 squared) and more than about 31.8 degrees off Mita's forward (dot
            // below 0.85). The legs pivot timer must also read at least 1, which is the fallback
            // when the field can't be read.
            Vector3 toTarget = closest.position - mita.position;
            toTarget.y = 0f;
            if (toTarget.sqrMagnitude > 0.04f)
            {
                float dot = Vector3.Dot(mita.forward, toTarget.normalized);
                float rotTimer = API.SysaRel.Fields.ReadFloat(look, FieldPivotLegsRotate, 1f);
                if (dot < 0.85f && rotTimer >= 1f)
                    look.StartRotate(closest.position);
            }
        }
        catch { }

        if (VerboseGazeLog && Time.unscaledTime >= _nextLogTime)
        {
            _nextLogTime = Time.unscaledTime + 1.0f;
            DiagnosticLog.Info($"Gaze[{tag}] mita={mita.name} path={mitaPath} -> {closest.name} at {closest.position:F2}");
        }
    }

    /// <summary>
    /// Nulls both targets and turns off random look. A reflection failure is ignored.
    /// </summary>
    private static void ClearPlayerLookTargets(Character_Look look)
    {
        if (look == null) return;
        try
        {
            API.SysaRel.Fields.WriteRef(look, FieldLookObject, null);
            API.SysaRel.Fields.WriteRef(look, FieldLookObjectEyes, null);
            API.SysaRel.Fields.WriteBool(look, FieldRandomLook, false);
        }
        catch { }
    }

    /// <summary>
    /// Host only. If the Mita's nav agent is heading within 2 units (4 squared) of the local
    /// player, it is sent to the player closest to her instead, but only when that player is more
    /// than 1 unit nearer. Example: local player 6 away, other player 4.5 away, 4.5 &lt; 5, so she
    /// is redirected; at 5.2 she is not.
    /// </summary>
    private static void RedirectNmaIfNeeded(MitaPerson mita)
    {
        if (mita == null) return;
        if (!MitaHost.IsHost) return;
        Transform mitaTransform = mita.transform;
        if (mitaTransform == null) return;
        if (API.Players.MitaPlayerResolver.IsGameCardMita(mitaTransform)) return;

        Transform localPlayer = LocalPlayerLocator.FindHardcodedPlayerPath();
        if (localPlayer == null) return;

        var nma = mita.nma;
        if (nma == null || !nma.enabled) return;

        Vector3 destination;
        // If reading the destination throws, the redirect is skipped for this frame.
        try { destination = nma.destination; }
        catch { return; }

        Vector3 headDelta = localPlayer.position - destination;
        if (headDelta.sqrMagnitude > 4f) return;

        Transform closest = API.Players.MitaPlayerResolver.ClosestTo(mitaTransform.position);
        if (closest == null || closest == localPlayer) return;
        float closestDist = Vector3.Distance(mitaTransform.position, localPlayer.position);
        float newDist = Vector3.Distance(mitaTransform.position, closest.position);
        if (newDist >= closestDist - 1.0f) return;

        try
        {
            nma.SetDestination(closest.position);
            if (VerboseGazeLog && Time.unscaledTime >= _nextLogTime)
            {
                _nextLogTime = Time.unscaledTime + 1.0f;
                DiagnosticLog.Info($"MitaWalk (nma): {mitaTransform.name} retargeted NMA from local to closest at {closest.position:F2}");
            }
        }
        catch { }
    }

    /// <summary>
    /// Runs ForceClosest before the look component's own Update and LateUpdate, so the target
    /// fields are already set when that logic runs.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character_Look), "Update")]
    public static void UpdatePrefix(Character_Look __instance) => ForceClosest(__instance, "Update-pre");

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character_Look), "LateUpdate")]
    public static void LateUpdatePrefix(Character_Look __instance) => ForceClosest(__instance, "LateUpdate-pre");

    // Ensure gaze override runs on all instances with lookLife (including idle/umbrella ones)
    // by hooking into MitaLifeEmotion.Update which drives the eye-contact cycle
    [HarmonyPrefix]
    [HarmonyPatch(typeof(MitaLifeEmotion), "Update")]
    public static bool MitaLifeEmotionUpdatePrefix(MitaLifeEmotion __instance)
    {
        // Returning false skips the original MitaLifeEmotion.Update. It runs only when the Mita
        // has an enabled nav agent, or when the component or MitaPerson is missing. Harmony still
        // runs the postfix below either way.
        if (__instance == null) return true;
        var mita = __instance.GetComponent<MitaPerson>();
        if (mita == null) return true;
        if (mita.nma != null && mita.nma.enabled)
            return true;
        return false;
    }

        // Re-apply gaze right after MitaLifeEmotion adjusts lookObjectEyes
    [HarmonyPostfix]
    [HarmonyPatch(typeof(MitaLifeEmotion), "Update")]
    public static void MitaLifeEmotionUpdatePostfix(MitaLifeEmotion __instance)
    {
        if (__instance == null) return;
        var mita = __instance.GetComponent<MitaPerson>();
        if (mita == null || mita.lookLife == null) return;
        ForceClosest(mita.lookLife, "MitaLifeEmotion-post");
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(MitaPerson), "Update")]
    public static void MitaPersonUpdatePostfix(MitaPerson __instance)
    {
        // Forces the gaze again after MitaPerson.Update has run, then checks whether the walk
        // target should be redirected.
        if (__instance == null) return;
        Character_Look look = __instance.lookLife;
        if (look != null) ForceClosest(look, "MitaPerson-post");
        RedirectNmaIfNeeded(__instance);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character_Look), "LookOnObject")]
    public static void LookOnObjectPrefix(Character_Look __instance, ref Transform _target)
    {
        // Only targets inside the local player's hierarchy are swapped. Because _target is passed
        // by ref, the original receives the closest head instead.
        if (_target == null) return;
        if (IsMinigameActive()) return;
        if (!API.Players.MitaPlayerResolver.IsInLocalHierarchy(_target)) return;
        Transform newTarget = ClosestHeadOrNull(__instance);
        if (newTarget == null) return;
        _target = newTarget;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character_Look), "LookOnObjectSmooth")]
    public static void LookOnObjectSmoothPrefix(Character_Look __instance, ref Transform _target)
    {
        // Same swap as LookOnObjectPrefix, applied to the smooth variant.
        if (_target == null) return;
        if (IsMinigameActive()) return;
        if (!API.Players.MitaPlayerResolver.IsInLocalHierarchy(_target)) return;
        Transform newTarget = ClosestHeadOrNull(__instance);
        if (newTarget == null) return;
        _target = newTarget;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character_Look), "LookOnPlayer")]
    public static bool LookOnPlayerPrefix(Character_Look __instance)
    {
        // Each player-directed prefix from here on lets the original run (returns true) during
        // minigames or when no closest head exists. Otherwise it repeats the method's effect on
        // the closest head and skips the original.
        if (IsMinigameActive()) return true;
        Transform closest = ClosestHeadOrNull(__instance);
        if (closest == null) return true;
        // This call also passes through LookOnObjectPrefix, which only swaps targets in the local
        // player's hierarchy.
        try { __instance.LookOnObject(closest); }
        catch { }
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character_Look), "LookOnPlayerAndRotate")]
    public static bool LookOnPlayerAndRotatePrefix(Character_Look __instance)
    {
        if (IsMinigameActive()) return true;
        Transform closest = ClosestHeadOrNull(__instance);
        if (closest == null) return true;
        try
        {
            __instance.StartRotate(closest.position);
            __instance.LookOnObject(closest);
        }
        catch { }
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character_Look), "LookRotatePriorityOnPlayer")]
    public static bool LookRotatePriorityOnPlayerPrefix(Character_Look __instance)
    {
        if (IsMinigameActive()) return true;
        Transform closest = ClosestHeadOrNull(__instance);
        if (closest == null) return true;
        try
        {
            __instance.StartRotate(closest.position);
            __instance.LookOnObject(closest);
            __instance.PriorityLook(closest);
        }
        catch { }
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character_Look), "PriorityLookOnPlayer")]
    public static bool PriorityLookOnPlayerPrefix(Character_Look __instance)
    {
        if (IsMinigameActive()) return true;
        Transform closest = ClosestHeadOrNull(__instance);
        if (closest == null) return true;
        try { __instance.PriorityLook(closest); }
        catch { }
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character_Look), "PriorityLookAndOnPlayer")]
    public static bool PriorityLookAndOnPlayerPrefix(Character_Look __instance)
    {
        if (IsMinigameActive()) return true;
        Transform closest = ClosestHeadOrNull(__instance);
        if (closest == null) return true;
        try
        {
            __instance.PriorityLook(closest);
            __instance.LookOnObject(closest);
        }
        catch { }
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character_Look), "EyesLookOnPlayer")]
    public static bool EyesLookOnPlayerPrefix(Character_Look __instance, float _time)
    {
        // Moves only the eye target. The next eye check is set 0.5 to 3 seconds after _time; for
        // example, _time 2 gives a value between 2.5 and 5. The random eye offset is zeroed.
        if (IsMinigameActive()) return true;
        Transform closest = ClosestHeadOrNull(__instance);
        if (closest == null) return true;
        try
        {
            API.SysaRel.Fields.WriteRef(__instance, FieldLookObjectEyes, closest);
            API.SysaRel.Fields.WriteFloat(__instance, FieldTimeLookEyes, _time);
            API.SysaRel.Fields.WriteFloat(__instance, FieldTimeCheckEyes,
                _time + UnityEngine.Random.Range(0.5f, 3f));
            API.SysaRel.Fields.WriteVector3(__instance, FieldEyesRandom, Vector3.zero);
        }
        catch { }
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character_Look), "CheckLookForEyes")]
    public static bool CheckLookForEyesPrefix(Character_Look __instance)
    {
        if (IsMinigameActive()) return true;
        Transform closest = ClosestHeadOrNull(__instance);
        if (closest == null) return true;
        try
        {
            Transform forwardPerson = API.SysaRel.Fields.ReadRef<Transform>(__instance, FieldForwardPerson);
            bool offLimit = API.SysaRel.Fields.ReadBool(__instance, FieldOffLimit, false);
            bool lookAtClosest = false;
            if (forwardPerson != null)
            {
                // The eyes switch when the closest head is within about 80 degrees of
                // forwardPerson's facing (dot above 0.18) or the off-limit flag is set. The
                // integer roll Range(0, 9) must also give 6, 7 or 8, a 3 in 9 chance. Without
                // forwardPerson the eyes never switch.
                lookAtClosest = (Vector3.Dot(forwardPerson.forward,
                    Vector3.Normalize(closest.position - forwardPerson.position)) > 0.18f
                    || offLimit) && UnityEngine.Random.Range(0, 9) > 5;
            }
            if (lookAtClosest)
            {
                API.SysaRel.Fields.WriteRef(__instance, FieldLookObjectEyes, closest);
                API.SysaRel.Fields.WriteFloat(__instance, FieldTimeLookEyes, UnityEngine.Random.Range(0.3f, 1f));
            }
            // Whether or not the eyes moved, the next check is set to 1 to 5 seconds and the
            // random eye offset is cleared.
            API.SysaRel.Fields.WriteFloat(__instance, FieldTimeCheckEyes, UnityEngine.Random.Range(1f, 5f));
            API.SysaRel.Fields.WriteVector3(__instance, FieldEyesRandom, Vector3.zero);
        }
        catch { }
        return false;
    }
}

/// <summary>
/// On the host, before each Update, replaces the follow component's private target with the player
/// closest to it. Game-card Mitas are left alone, as is any case where no closest player is found.
/// </summary>
[HarmonyPatch(typeof(Location5_MitaFollowPlayer))]
public static class MitaMultiPlayerWander
{
    /// <summary>
    /// Looked up once. If the field doesn't exist this is null, and Prefix returns at once.
    /// </summary>
    private static readonly FieldInfo _targetField =
        AccessTools.Field(typeof(Location5_MitaFollowPlayer), "target");

    [HarmonyPrefix]
    [HarmonyPatch("Update")]
    public static void Prefix(Location5_MitaFollowPlayer __instance)
    {
        if (__instance == null || _targetField == null) return;
        if (!MitaHost.IsHost) return;
        if (API.Players.MitaPlayerResolver.IsGameCardMita(__instance.transform)) return;
        Transform closest = API.Players.MitaPlayerResolver.ClosestTo(__instance.transform.position);
        if (closest != null) _targetField.SetValue(__instance, closest);
    }
}
