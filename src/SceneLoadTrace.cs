/*
 * Logs how level transitions unfold, from the game's request through to Unity's scene events,
 * purely for diagnosis. Initialize runs once and dumps the declared members of four game types. It
 * also pre-resolves the SceneLoading members read later, subscribes to SceneManager's loaded,
 * unloaded and active-changed events, and hooks BlackScreen.NextLevel and SceneLoading.Start and
 * Update through Harmony. The hooks read SceneLoading's state through FieldProbe and log only when
 * a value changes. The scene events queue delayed snapshot probes, which Tick must drain on later
 * frames. All state is static: hit counters, per-instance loader state and the pending probe list.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MiSideMultiplayer.API;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Il2CppInterop.Runtime;

namespace MiSideMultiplayer;

// Scene-load / level-transition trace.
//
// Two complementary signals are used:
//   1) harmony patch  BlackScreen.NextLevel(string)      — which level transition
//                      was REQUESTED; SceneLoading.Start/Update for the loader state.
//   2) SceneManager.sceneLoaded / activeSceneChanged     — ground truth for which scene
//                      Unity actually loaded.
internal static class SceneLoadTrace
{
    /// <summary>
    /// Printed in the initialization lines so the log shows which build is running.
    /// </summary>
    private const string Version = "v4";

    // Proof-of-life budget: log the first N real invocations of each patched method
    // unconditionally at Info, then drop back to Verbose so a noisy patch can never
    // wash out the log.
    private const int ProofOfLifeLimit = 4;

    // Snapshots to re-capture a scene's surviving roots after Unity's own work has
    // settled. Each tick re-reads the CURRENTLY ACTIVE scene (SceneManager.GetActiveScene),
    // never a captured name, so stale polls cannot leak into a different level.
    private static readonly float[] ProbeDelays = { 0.0f, 0.1f, 0.5f, 1.5f, 5.0f };

    /// <summary>
    /// One queued snapshot: the scene it was queued for, a label such as sceneLoaded+0.50s, and the
    /// unscaled time from which Tick may run it.
    /// </summary>
    private sealed class ScheduledProbe
    {
        public string SceneName;
        public string Reason;
        public float DueAt;
    }

    /// <summary>
    /// Last values logged for one SceneLoading instance. The nullable flags start as null, so the
    /// first successful read of each always logs. ProgressBucket starts at 0, the same value as a
    /// missing asyncLoad, so progress is first logged once an operation exists.
    /// </summary>
    private sealed class SceneLoadingState
    {
        public int ProgressBucket;
        public bool? LoadReady;
        public bool? Go;
        public bool? ActivationIssued;
    }

    private static bool _initialized;

    /// <summary>
    /// The converted IL2CPP delegates are stored in static fields, which keeps them reachable after
    /// SubscribeSceneEvents returns.
    /// </summary>
    private static UnityAction<Scene, LoadSceneMode> _sceneLoadedHandler;
    private static UnityAction<Scene> _sceneUnloadedHandler;
    private static UnityAction<Scene, Scene> _activeSceneChangedHandler;

    /// <summary>
    /// Count the proof-of-life Info lines per hook; each counter stops growing at ProofOfLifeLimit.
    /// </summary>
    private static int _sceneLoadingStartHits;
    private static int _sceneLoadingUpdateHits;
    private static int _blackScreenHits;

    /// <summary>
    /// Keyed by Unity instance ID, so each SceneLoading object keeps its own change history.
    /// </summary>
    private static readonly Dictionary<int, SceneLoadingState> SceneLoadingStates =
        new Dictionary<int, SceneLoadingState>();
    /// <summary>
    /// Filled by ScheduleSceneProbes from the scene event handlers and drained by Tick.
    /// </summary>
    private static readonly List<ScheduledProbe> PendingProbes = new List<ScheduledProbe>();

    public static void Initialize(Harmony harmony)
    {
        // A second call returns at once, so the hooks and event handlers are never installed
        // twice.
        if (_initialized)
        {
            return;
        }
        _initialized = true;
        DiagnosticLog.Info("SceneLoadTrace " + Version + ": initializing.");

        // Read-only reflection dumps.
        DumpType(typeof(SceneLoading), "SceneLoading");
        DumpType(typeof(GameController), "GameController");
        DumpType(typeof(Scene_Load), "Scene_Load");
        DumpType(typeof(BlackScreen), "BlackScreen");

        // Resolve the SceneLoading members once up front; missing ones are recorded
        // in FieldProbe's known-missing cache and never probed again.
        FieldProbe.Preseed(typeof(SceneLoading),
            "asyncLoad", "levelLoadName", "loadReady", "go", "sceneAcyncGo");

        // Runtime scene event subscriptions.
        SubscribeSceneEvents();

        // Harmony patches.
        PatchLifecycle(
            harmony,
            typeof(BlackScreen),
            "NextLevel",
            "BlackScreenNextLevelPrefix",
            null);

        // Handler names are passed as strings and looked up in PatchLifecycle with Static and
        // NonPublic flags. Renaming a handler, or making it public or non-static, means that
        // lookup no longer finds it.
        PatchLifecycle(
            harmony,
            typeof(SceneLoading),
            "Start",
            null,
            "SceneLoadingStartPostfix");

        PatchLifecycle(
            harmony,
            typeof(SceneLoading),
            "Update",
            null,
            "SceneLoadingUpdatePostfix");

        DiagnosticLog.Info(
            "SceneLoadTrace " + Version + ": initialization complete. If you do not see this line, the DLL is stale.");
    }

    // Advances the snapshot probe queue. Re-reads the ACTIVE scene each time a probe
    // comes due; if the scene changed between scheduling and firing, the probe is
    // simply dropped (Verbose) instead of being attributed to the wrong scene.
    public static void Tick()
    {
        // Walks backwards so RemoveAt does not shift entries that have not been visited yet. A due
        // probe is removed whether it is logged or dropped. Example: probes queued at t=10 come
        // due at 10.0, 10.1, 10.5, 11.5 and 15.0.
        for (int i = PendingProbes.Count - 1; i >= 0; i--)
        {
            ScheduledProbe probe = PendingProbes[i];
            if (Time.unscaledTime < probe.DueAt)
            {
                continue;
            }
            PendingProbes.RemoveAt(i);
            string active = SafeActiveSceneName();
            if (!string.Equals(active, probe.SceneName, StringComparison.Ordinal))
            {
                DiagnosticLog.Verbose(
                    "[SCENE-TRACE] probe '" + probe.Reason + "' expected active='" + probe.SceneName +
                    "' but active='" + active + "'.");
                continue;
            }
            LogSceneSnapshot(probe.Reason);
        }
    }

    // ------------------------------------------------------------------
    // Reflection dump
    // ------------------------------------------------------------------

    private static void DumpType(Type type, string label)
    {
        if (type == null)
        {
            DiagnosticLog.Info("[SCENE-TRACE] DUMP " + label + ": <type null>.");
            return;
        }
        try
        {
            // DeclaredOnly limits the dump to members of the type itself and leaves out inherited
            // ones.
            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic
                | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

            MethodInfo[] methods = type.GetMethods(flags);
            FieldInfo[] fields = type.GetFields(flags);
            PropertyInfo[] properties = type.GetProperties(flags);

            DiagnosticLog.Info(
                "[SCENE-TRACE] DUMP " + label + " (" + type.FullName +
                "): methods=" + methods.Length +
                " fields=" + fields.Length +
                " properties=" + properties.Length + ".");

            if (fields.Length == 0)
            {
                DiagnosticLog.Info("[SCENE-TRACE]   (no declared fields)");
            }
            else
            {
                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo field = fields[i];
                    DiagnosticLog.Info(
                        "[SCENE-TRACE]   field " + field.FieldType.Name + " " + field.Name + ".");
                }
            }

            if (properties.Length == 0)
            {
                DiagnosticLog.Info("[SCENE-TRACE]   (no declared properties)");
            }
            else
            {
                for (int i = 0; i < properties.Length; i++)
                {
                    PropertyInfo property = properties[i];
                    DiagnosticLog.Info(
                        "[SCENE-TRACE]   property " + property.PropertyType.Name + " " +
                        property.Name + ".");
                }
            }

            if (methods.Length == 0)
            {
                DiagnosticLog.Info("[SCENE-TRACE]   (no declared methods)");
            }
            else
            {
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    string parameterSignature = string.Empty;
                    // A parameter list that cannot be read is shown as <?> instead of aborting the
                    // dump of the remaining methods.
                    try
                    {
                        ParameterInfo[] parameters = method.GetParameters();
                        if (parameters != null && parameters.Length > 0)
                        {
                            string[] parts = new string[parameters.Length];
                            for (int p = 0; p < parameters.Length; p++)
                            {
                                parts[p] = parameters[p].ParameterType.Name + " " + parameters[p].Name;
                            }
                            parameterSignature = string.Join(", ", parts);
                        }
                    }
                    catch
                    {
                        parameterSignature = "<?>";
                    }
                    DiagnosticLog.Info(
                        "[SCENE-TRACE]   method " + method.ReturnType.Name + " " + method.Name +
                        "(" + parameterSignature + ").");
                }
            }
        }
        catch (Exception exception)
        {
            DiagnosticLog.Warning(
                "SceneLoadTrace: DUMP " + label + " failed: " + exception.GetType().Name +
                ": " + exception.Message);
        }
    }

    // ------------------------------------------------------------------
    // Runtime scene event subscriptions
    // ------------------------------------------------------------------

    private static void SubscribeSceneEvents()
    {
        try
        {
            // Managed Action delegates are converted into the IL2CPP UnityAction types that
            // SceneManager's events accept.
            _sceneLoadedHandler = DelegateSupport.ConvertDelegate<UnityAction<Scene, LoadSceneMode>>(
                (Action<Scene, LoadSceneMode>)OnSceneLoaded);
            _sceneUnloadedHandler = DelegateSupport.ConvertDelegate<UnityAction<Scene>>(
                (Action<Scene>)OnSceneUnloaded);
            _activeSceneChangedHandler = DelegateSupport.ConvertDelegate<UnityAction<Scene, Scene>>(
                (Action<Scene, Scene>)OnActiveSceneChanged);

            SceneManager.sceneLoaded += _sceneLoadedHandler;
            SceneManager.sceneUnloaded += _sceneUnloadedHandler;
            SceneManager.activeSceneChanged += _activeSceneChangedHandler;
            DiagnosticLog.Info("SceneLoadTrace " + Version + ": SceneManager events subscribed.");
        }
        catch (Exception exception)
        {
            // If subscribing fails, no scene events arrive and no probes are queued, but
            // Initialize still goes on to install the Harmony hooks.
            DiagnosticLog.Warning(
                "SceneLoadTrace: could not subscribe scene events: " + exception.GetType().Name +
                ": " + exception.Message);
        }
    }

    // ------------------------------------------------------------------
    // Harmony lifecycle
    // ------------------------------------------------------------------

    private static void PatchLifecycle(
        Harmony harmony,
        Type type,
        string originalName,
        string prefixName,
        string postfixName)
    {
        // Returns silently when either the Harmony instance or the type is missing.
        if (harmony == null || type == null)
        {
            return;
        }
        try
        {
            // Looked up by name only; if the type declares overloads of that name, GetMethod
            // throws and the catch below logs a warning instead of patching.
            MethodInfo original = type.GetMethod(
                originalName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (original == null)
            {
                DiagnosticLog.Info(
                    "SceneLoadTrace " + Version + ": " + type.Name + "." + originalName + "() not found; patch skipped.");
                return;
            }
            // An empty handler name means that side of the patch is not installed.
            HarmonyMethod prefix = string.IsNullOrEmpty(prefixName)
                ? null
                : new HarmonyMethod(typeof(SceneLoadTrace).GetMethod(
                    prefixName,
                    BindingFlags.Static | BindingFlags.NonPublic));
            HarmonyMethod postfix = string.IsNullOrEmpty(postfixName)
                ? null
                : new HarmonyMethod(typeof(SceneLoadTrace).GetMethod(
                    postfixName,
                    BindingFlags.Static | BindingFlags.NonPublic));
            harmony.Patch(original, prefix: prefix, postfix: postfix);
            DiagnosticLog.Info(
                "SceneLoadTrace " + Version + ": patched " + type.Name + "." + originalName + "() " +
                "(prefix=" + (prefix != null) + ", postfix=" + (postfix != null) + ").");
        }
        catch (Exception exception)
        {
            DiagnosticLog.Warning(
                "SceneLoadTrace: patch " + type.Name + "." + originalName + " failed: " +
                exception.GetType().Name + ": " + exception.Message);
        }
    }

    // ------------------------------------------------------------------
    // Harmony handlers
    // ------------------------------------------------------------------

    private static void BlackScreenNextLevelPrefix(string level)
    {
        // Harmony fills level with NextLevel's argument by matching the parameter name. The first
        // four calls each add an Info line, and every call also logs at Verbose.
        if (_blackScreenHits < ProofOfLifeLimit)
        {
            _blackScreenHits++;
            DiagnosticLog.Info(
                "[SCENE-TRACE] PROOF BlackScreen.NextLevel target='" + level + "' active='" +
                SafeActiveSceneName() + "' (hit " + _blackScreenHits + "/" + ProofOfLifeLimit + ").");
        }
        DiagnosticLog.Verbose(
            "[SCENE-TRACE] BlackScreen.NextLevel target='" + level + "' active='" +
            SafeActiveSceneName() + "'.");
    }

    /// <summary>
    /// __instance is Harmony's name for the patched object, and this postfix runs after Start has
    /// returned.
    /// </summary>
    private static void SceneLoadingStartPostfix(SceneLoading __instance)
    {
        if (_sceneLoadingStartHits < ProofOfLifeLimit)
        {
            _sceneLoadingStartHits++;
            DiagnosticLog.Info(
                "[SCENE-TRACE] PROOF SceneLoading.Start active='" + SafeActiveSceneName() +
                "' (hit " + _sceneLoadingStartHits + "/" + ProofOfLifeLimit + ").");
        }
        DiagnosticLog.Verbose(
            "[SCENE-TRACE] SceneLoading.Start active='" + SafeActiveSceneName() +
            "' GlobalGame.LoadingLevel='" + SafeLoadingLevel() + "'.");
        ObserveSceneLoading(__instance, "Start");
    }

    private static void SceneLoadingUpdatePostfix(SceneLoading __instance)
    {
        if (_sceneLoadingUpdateHits < ProofOfLifeLimit)
        {
            _sceneLoadingUpdateHits++;
            DiagnosticLog.Info(
                "[SCENE-TRACE] PROOF SceneLoading.Update active='" + SafeActiveSceneName() +
                "' (hit " + _sceneLoadingUpdateHits + "/" + ProofOfLifeLimit + ").");
        }
        // Update runs every frame, so apart from the first four proof lines it logs only through
        // ObserveSceneLoading's change detection.
        ObserveSceneLoading(__instance, "Update");
    }

    // ------------------------------------------------------------------
    // SceneManager event handlers
    // ------------------------------------------------------------------

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        int loadingCount = 0;
        int controllerCount = 0;
        // Each count is guarded on its own; a failed lookup leaves that count at 0 instead of
        // skipping the log line.
        try { loadingCount = UnityEngine.Object.FindObjectsOfType<SceneLoading>().Length; }
        catch { }
        try { controllerCount = UnityEngine.Object.FindObjectsOfType<GameController>().Length; }
        catch { }
        DiagnosticLog.Info(
            "[SCENE-TRACE] sceneLoaded '" + scene.name + "' mode=" + mode +
            " active='" + SafeActiveSceneName() + "' SceneLoading=" + loadingCount +
            " GameController=" + controllerCount + ".");
        ScheduleSceneProbes(scene.name, "sceneLoaded");
    }

    private static void OnSceneUnloaded(Scene scene)
    {
        DiagnosticLog.Info(
            "[SCENE-TRACE] sceneUnloaded '" + scene.name + "' active='" + SafeActiveSceneName() + "'.");
    }

    private static void OnActiveSceneChanged(Scene previous, Scene next)
    {
        DiagnosticLog.Info(
            "[SCENE-TRACE] activeSceneChanged '" + previous.name + "' -> '" + next.name + "'.");
        int loadingCount = 0;
        try { loadingCount = UnityEngine.Object.FindObjectsOfType<SceneLoading>().Length; }
        catch { }
        DiagnosticLog.Info(
            "[SCENE-TRACE]   SceneLoading components present in new scene: " + loadingCount + ".");
        // A load that also makes its scene active queues probes from both handlers, ten in all;
        // Tick drops any whose scene is no longer active when they come due.
        ScheduleSceneProbes(next.name, "activeSceneChanged");
    }

    // ------------------------------------------------------------------
    // Snapshot probes
    // ------------------------------------------------------------------

    private static void ScheduleSceneProbes(string sceneName, string reason)
    {
        // A null or empty name schedules nothing.
        if (string.IsNullOrEmpty(sceneName))
        {
            return;
        }
        float now = Time.unscaledTime;
        for (int i = 0; i < ProbeDelays.Length; i++)
        {
            PendingProbes.Add(
                new ScheduledProbe
                {
                    SceneName = sceneName,
                    Reason = reason + "+" + ProbeDelays[i].ToString("0.00") + "s",
                    DueAt = now + ProbeDelays[i]
                });
        }
    }

    private static void ObserveSceneLoading(SceneLoading instance, string reason)
    {
        if (instance == null)
        {
            return;
        }
        int id = instance.GetInstanceID();
        SceneLoadingState state;
        // State is created the first time an instance is seen.
        if (!SceneLoadingStates.TryGetValue(id, out state))
        {
            state = new SceneLoadingState();
            SceneLoadingStates[id] = state;
        }

        // asyncLoad: AsyncOperation. Only the coarse progress bucket is tracked so
        // this never chatters.
        AsyncOperation asyncLoad = null;
        // A failed read leaves asyncLoad null, which maps to bucket 0.
        FieldProbe.TryGet(instance, "asyncLoad", out asyncLoad);
        int bucket = ProgressBucket(asyncLoad);
        // Logs only when the coarse bucket moves, for example from 2 to 3 as progress crosses 0.5;
        // levelLoadName is read only at that point.
        if (bucket != state.ProgressBucket)
        {
            state.ProgressBucket = bucket;
            string target = null;
            // TryGet leaves target null when the member is missing, unreadable, null or not a
            // string, and each of these prints as <unreadable>.
            FieldProbe.TryGet(instance, "levelLoadName", out target);
            DiagnosticLog.Verbose(
                "[SCENE-TRACE] SceneLoading." + reason + " async=" + DescribeProgress(asyncLoad) +
                " target='" + (target ?? "<unreadable>") + "'.");
        }

        // Each flag has its own slot in the state, passed by reference so ObserveBool can update
        // it.
        ObserveBool(instance, "loadReady", ref state.LoadReady);
        ObserveBool(instance, "go", ref state.Go);
        ObserveBool(instance, "sceneAcyncGo", ref state.ActivationIssued);
    }

    private static void ObserveBool(SceneLoading instance, string name, ref bool? last)
    {
        bool value;
        // A failed read leaves the last value untouched, so it is neither logged nor counted as a
        // change.
        if (!FieldProbe.TryGet(instance, name, out value))
        {
            return;
        }
        if (last.HasValue && last.Value == value)
        {
            return;
        }
        last = value;
        AsyncOperation asyncLoad = null;
        FieldProbe.TryGet(instance, "asyncLoad", out asyncLoad);
        DiagnosticLog.Verbose(
            "[SCENE-TRACE] SceneLoading." + name + "=" + value +
            " progress=" + DescribeProgress(asyncLoad) + ".");
    }

    /// <summary>
    /// Maps progress to 0 for no operation, 1 below 0.1, 2 below 0.5, 3 below 0.9 and 4 from 0.9
    /// up; for example, 0.3 gives 2. Unity's load progress holds at 0.9 while scene activation is
    /// not allowed, so bucket 4 covers both waiting and finished loads.
    /// </summary>
    private static int ProgressBucket(AsyncOperation operation)
    {
        if (operation == null)
        {
            return 0;
        }
        float progress = operation.progress;
        if (progress >= 0.9f)
        {
            return 4;
        }
        if (progress >= 0.5f)
        {
            return 3;
        }
        if (progress >= 0.1f)
        {
            return 2;
        }
        return 1;
    }

    private static void LogSceneSnapshot(string reason)
    {
        try
        {
            Scene active = SceneManager.GetActiveScene();
            // An invalid or unloaded active scene is reported with zero roots instead of failing.
            GameObject[] roots = active.IsValid() && active.isLoaded
                ? (GameObject[])active.GetRootGameObjects()
                : new GameObject[0];

            // FindObjectsOfType counts only active objects, across all loaded scenes and not just
            // the active one.
            int loadingType = UnityEngine.Object.FindObjectsOfType<SceneLoading>().Length;
            int controllerType = UnityEngine.Object.FindObjectsOfType<GameController>().Length;
            int cameraType = UnityEngine.Object.FindObjectsOfType<Camera>().Length;

            DiagnosticLog.Verbose(
                "[SCENE-TRACE] snapshot " + reason + " scene='" + active.name + "' loaded=" + active.isLoaded +
                " roots=" + roots.Length +
                " GlobalGame.play=" + GlobalGame.play +
                " GlobalGame.playWorld=" + GlobalGame.playWorld +
                " objects{SceneLoading=" + loadingType + ",GameController=" + controllerType +
                ",Camera=" + cameraType + "}.");
        }
        catch (Exception exception)
        {
            DiagnosticLog.Warning(
                "SceneLoadTrace: snapshot failed: " + exception.GetType().Name + ": " + exception.Message);
        }
    }

    private static string SafeLoadingLevel()
    {
        // These helpers turn a null into a placeholder and an exception into <unavailable>, so
        // building a log line never throws on these values.
        try { return GlobalGame.LoadingLevel ?? "<null>"; }
        catch { return "<unavailable>"; }
    }

    private static string SafeActiveSceneName()
    {
        try { Scene active = SceneManager.GetActiveScene(); return active.name ?? "<unnamed>"; }
        catch { return "<unavailable>"; }
    }

    private static string DescribeProgress(AsyncOperation operation)
    {
        if (operation == null)
        {
            return "<none>";
        }
        // Produces text such as 0.900 done=False allowActivation=False.
        return operation.progress.ToString("0.000") +
               " done=" + operation.isDone +
               " allowActivation=" + operation.allowSceneActivation;
    }

    // ==================================================================
    // Reflection member access
    //
    // Every member is resolved once per (type, name), cached, and read through an
    // exception-swallowing helper. Members that resolve neither as field nor as
    // property are recorded in a per-session "known-missing" cache and never
    // probed again.
    private static class FieldProbe
    {
        /// <summary>
        /// Holds the reflected field or, when no field exists, the property for one member name.
        /// </summary>
        private sealed class Member
        {
            public FieldInfo Field;
            public PropertyInfo Property;

            /// <summary>
            /// A field is preferred over a property. A property without a getter, or any exception
            /// during the read, gives false.
            /// </summary>
            public bool TryRead(object instance, out object value)
            {
                value = null;
                try
                {
                    if (Field != null)
                    {
                        value = Field.GetValue(instance);
                        return true;
                    }
                    if (Property != null && Property.CanRead)
                    {
                        value = Property.GetValue(instance);
                        return true;
                    }
                }
                catch
                {
                }
                return false;
            }
        }

        /// <summary>
        /// The outer key is the type and the inner key the member name; a null entry marks a name
        /// that did not resolve.
        /// </summary>
        private static readonly Dictionary<Type, Dictionary<string, Member>> Cache =
            new Dictionary<Type, Dictionary<string, Member>>();

        /// <summary>
        /// Keys are the type's full name, a dot, and the member name, matching the key built in
        /// Resolve.
        /// </summary>
        private static readonly HashSet<string> KnownDead = new HashSet<string>();

        // Resolve once per (type, name) and cache the outcome for the whole session.
        public static void Preseed(Type type, params string[] names)
        {
            if (type == null || names == null)
            {
                return;
            }
            for (int i = 0; i < names.Length; i++)
            {
                Resolve(type, names[i]);
            }
        }

        /// <summary>
        /// Returns false with default(T) when the instance is null, the member is missing, the read
        /// fails or the value is not a T. A null value also gives false, since null is never a T.
        /// </summary>
        public static bool TryGet<T>(object instance, string name, out T value)
        {
            value = default;
            if (instance == null)
            {
                return false;
            }
            // Resolution uses the instance's runtime type, so the Preseed entries for SceneLoading
            // are reused only when that is exactly the runtime type; a subclass gets entries of
            // its own.
            Member member = Resolve(instance.GetType(), name);
            if (member == null)
            {
                return false;
            }
            object raw;
            if (!member.TryRead(instance, out raw))
            {
                return false;
            }
            if (raw is T)
            {
                value = (T)raw;
                return true;
            }
            return false;
        }

        private static Member Resolve(Type type, string name)
        {
            string key = type.FullName + "." + name;
            // Names already known to be missing return at once, with no new lookup and no log
            // line.
            if (KnownDead.Contains(key))
            {
                return null;
            }

            Dictionary<string, Member> residentTypeMembers;
            if (Cache.TryGetValue(type, out residentTypeMembers))
            {
                Member residentItem;
                if (residentTypeMembers.TryGetValue(name, out residentItem))
                {
                    return residentItem;
                }
            }
            else
            {
                residentTypeMembers = new Dictionary<string, Member>();
                Cache[type] = residentTypeMembers;
            }

            Member member = new Member();
            // Looked up through HarmonyLib's AccessTools, first as a field and only then as a
            // property; an exception counts as not found.
            try { member.Field = AccessTools.Field(type, name); }
            catch { member.Field = null; }

            if (member.Field == null)
            {
                try { member.Property = AccessTools.Property(type, name); }
                catch { member.Property = null; }
            }

            // A failure is logged once per key, and both caches record it.
            if (member.Field == null && member.Property == null)
            {
                residentTypeMembers[name] = null;
                KnownDead.Add(key);
                DiagnosticLog.Info(
                    "[SCENE-TRACE] member " + key + " not in IL2CPP metadata as field or property; suppressed.");
                return null;
            }

            residentTypeMembers[name] = member;
            DiagnosticLog.Info(
                "[SCENE-TRACE] member " + key + " resolved as " +
                (member.Field != null ? "field" : "property") + ".");
            return member;
        }
    }
}
