/*
 * Logs the structure of the game's SceneLoading transition during multiplayer loads, and later
 * changes to it, without changing any behaviour. Initialize patches SceneLoading.Start and Update
 * with postfixes. When the multiplayer load state is not idle, StartPostfix walks the whole
 * hierarchy under the loading screen's root transform, logs every component and registers selected
 * visual values in _watched. Tick then polls those values and logs the first change of each one,
 * while UpdatePostfix logs up to 90 frames of SceneLoading's load fields. All state is static and
 * shared between the patches and Tick, which stay silent until a Start dump sets
 * _dumpedThisInstance; Reset clears that dump so a later instance starts fresh.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Il2CppInterop.Runtime;

namespace MiSideMultiplayer.Runtime.Loading
{
    // Diagnostic-only probe for the game's own loading screen (the SceneLoading
    // transition). It maps the real structure and watches it change at runtime.
    //
    // Two parts, aimed at two different questions:
    //  1. STATIC: when SceneLoading.Start fires during a multiplayer load, walk
    //     the whole loading-screen hierarchy and log every component on every
    //     object, together with its current alpha / color / enabled /
    //     sortingOrder where available.
    //  2. LIVE: Tick() polls the components found above and logs when a value
    //     actually CHANGES, with the time. That tells us which component the
    //     game really drives.
    //
    // This is logging only, with NO behaviour change. If Initialize's patches
    // fail, the probe simply logs nothing.
    internal static class LoadingScreenProbe
    {
        /// <summary>
        /// Guards Initialize so the patches are applied at most once.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// True between a Start dump and Reset, and Tick and UpdatePostfix do nothing while it is
        /// false; it stays true even when the dump itself fails partway.
        /// </summary>
        private static bool _dumpedThisInstance;
        /// <summary>
        /// Instance id of the last SceneLoading that was dumped. It starts at 0 and Reset does not
        /// clear it, so the same instance is never dumped twice.
        /// </summary>
        private static int _lastDumpedInstanceId;

        /// <summary>
        /// One polled value, made of a component and the Kind string that ReadValue dispatches on;
        /// a component with three watched values produces three entries.
        /// </summary>
        private sealed class Watched
        {
            /// <summary>
            /// Tick skips the entry once this compares equal to null, which Unity's overloaded
            /// equality also reports for destroyed objects.
            /// </summary>
            public Component Component;
            public string Path;      // hierarchy path, for logging
            public string Kind;      // "CanvasGroup.alpha", "Image.color", ...
            /// <summary>
            /// Boxed value from the previous read. It is null for UIGradient members whose read
            /// threw, and the first non-null reading of such a member then counts as a change.
            /// </summary>
            public object LastValue;
            public bool Reported;    // set once a change has been logged
        }

        // Components/values found by the dump, polled by Tick().
        private static readonly List<Watched> _watched = new List<Watched>();
        /// <summary>
        /// Keys have the form "hierarchy path/type name", and RegisterWatch skips a key it has
        /// seen. Example: two siblings both named "Icon" under the same parent, each with an Image,
        /// share the key ".../Icon/Image", so only the first one is watched.
        /// </summary>
        private static readonly HashSet<string> _seenComponents = new HashSet<string>();
        // Upper bound on how many SceneLoading.Update calls we log, so a probe
        // left on can never flood the log if a transition spins for a long time.
        private static int _sceneLoadingUpdateHits;
        /// <summary>
        /// The counter restarts at 0 with each Start dump and with Reset, so the first 90 Update
        /// calls after a dump are logged, whichever SceneLoading instance makes them.
        /// </summary>
        private const int SceneLoadingUpdateLogLimit = 90;

        public static void Initialize(Harmony harmony)
        {
            if (_initialized)
            {
                return;
            }
            _initialized = true;

            // With no Harmony instance nothing is patched, and because _initialized is already
            // set, a later call with a valid instance also returns early.
            if (harmony == null)
            {
                return;
            }

            // SceneLoading is the game's transition controller. Its Start fires
            // when the loading screen object comes alive.
            try
            {
                // The lookup covers both visibilities, so a non-public Start is still found; if no
                // such method exists, no patch is made and nothing is logged.
                MethodInfo startMethod = typeof(SceneLoading).GetMethod(
                    "Start",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (startMethod != null)
                {
                    // Harmony calls this static postfix after the original and fills __instance
                    // with the patched object by parameter name; the method is non-public, hence
                    // the flags.
                    HarmonyMethod postfix = new HarmonyMethod(
                        typeof(LoadingScreenProbe).GetMethod(
                            nameof(StartPostfix),
                            BindingFlags.Static | BindingFlags.NonPublic));
                    harmony.Patch(startMethod, postfix: postfix);
                    DiagnosticLog.Info("[LS-PROBE] patched SceneLoading.Start (postfix).");
                }
            }
            catch (Exception ex)
            {
                // Each patch has its own try, so a failure here still lets the Update patch be
                // attempted.
                DiagnosticLog.Warning("[LS-PROBE] Start patch failed: "
                    + ex.GetType().Name + ": " + ex.Message);
            }

            // SceneLoading.Update is the per-frame driver of the state machine.
            // Logging its target scene / loadReady / progress shows how the
            // transition proceeds.
            try
            {
                // Same lookup as for Start; if Update is missing, only the Start dump remains.
                MethodInfo updateMethod = typeof(SceneLoading).GetMethod(
                    "Update",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (updateMethod != null)
                {
                    HarmonyMethod postfix = new HarmonyMethod(
                        typeof(LoadingScreenProbe).GetMethod(
                            nameof(UpdatePostfix),
                            BindingFlags.Static | BindingFlags.NonPublic));
                    harmony.Patch(updateMethod, postfix: postfix);
                    DiagnosticLog.Info("[LS-PROBE] patched SceneLoading.Update (postfix).");
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("[LS-PROBE] Update patch failed: "
                    + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Runs after the game's own Start, so the dumped values are those left after its
        /// initialisation. This is the only place that rebuilds the watch list and sets
        /// _dumpedThisInstance.
        /// </summary>
        private static void StartPostfix(SceneLoading __instance)
        {
            if (__instance == null)
            {
                return;
            }

            MultiplayerLoadingScene.LoadState state = MultiplayerLoadingScene.State;
            if (state == MultiplayerLoadingScene.LoadState.Idle)
            {
                // Not a multiplayer scene load -- don't pollute the log every
                // time the player hops between normal menu scenes.
                return;
            }

            // One dump per SceneLoading instance: Start can only fire once per
            // object life, but guard against repeats anyway.
            int instanceId = 0;
            // If reading the id throws, instanceId stays 0, and while _lastDumpedInstanceId is
            // still at its initial 0 the check below then skips the dump.
            try { instanceId = __instance.GetInstanceID(); } catch { }
            if (instanceId == _lastDumpedInstanceId)
            {
                return;
            }
            _lastDumpedInstanceId = instanceId;

            // State from a previous dump is dropped before the walk, so Tick only polls components
            // of this instance.
            _watched.Clear();
            _seenComponents.Clear();
            // Set before the walk, so Tick and UpdatePostfix are enabled even if the root lookup
            // or the walk below fails.
            _dumpedThisInstance = true;
            _sceneLoadingUpdateHits = 0;

            DiagnosticLog.Info("[LS-PROBE] ===== start dump (instance " + instanceId
                + ", state=" + state + ") =====");

            try
            {
                // transform.root is the topmost ancestor, so the dump covers the whole hierarchy
                // that contains the SceneLoading object, not just its own children.
                Transform root = __instance.transform.root;
                if (root == null)
                {
                    DiagnosticLog.Warning("[LS-PROBE] root transform is null");
                    return;
                }

                DiagnosticLog.Info("[LS-PROBE] root='" + root.name
                    + "' scene='" + SafeSceneName(root.gameObject) + "'");
                // DumpRecursive fills _watched as it goes, so the count logged next is the total
                // that was registered.
                DumpRecursive(root, 0);

                DiagnosticLog.Info("[LS-PROBE] ===== dump complete: " + _watched.Count
                    + " component(s) being watched =====");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("[LS-PROBE] dump threw: " + ex.ToString());
            }
        }

        /// <summary>
        /// Pre-order walk that logs an object and its components, then recurses into each child.
        /// Depths 0 to 12 are visited, and anything deeper is cut off without a log line.
        /// </summary>
        private static void DumpRecursive(Transform t, int depth)
        {
            if (t == null || depth > 12)
            {
                return;
            }

            GameObject go = t.gameObject;
            string path = SafePath(go);
            // Two spaces per level, capped at 24, which is reached exactly at depth 12, the
            // deepest level visited.
            string indent = new string(' ', Math.Min(depth * 2, 24));

            // Object-level flags show whether an object is present but hidden.
            DiagnosticLog.Info("[LS-PROBE] " + indent + "- '" + go.name + "'"
                + " activeSelf=" + go.activeSelf
                + " activeInHierarchy=" + go.activeInHierarchy
                + " scene='" + SafeSceneName(go) + "'");

            // If GetComponents throws, components stays null; the object's own line is already
            // logged and its children are still walked.
            Component[] components = null;
            try
            {
                components = go.GetComponents<Component>();
            }
            catch { }

            if (components != null)
            {
                foreach (Component c in components)
                {
                    // Null entries are logged as placeholders and are never registered.
                    if (c == null)
                    {
                        DiagnosticLog.Info("[LS-PROBE] " + indent + "    <null component>");
                        continue;
                    }

                    string typeName = SafeTypeName(c);
                    string detail = DescribeComponent(c);
                    DiagnosticLog.Info("[LS-PROBE] " + indent + "    [" + typeName + "] " + detail);

                    // Every component goes through RegisterWatch, including those
                    // DescribeComponent has no details for; only the kinds RegisterWatch
                    // recognises add entries.
                    RegisterWatch(c, path, typeName);
                }
            }

            int childCount = t.childCount;
            for (int i = 0; i < childCount; i++)
            {
                DumpRecursive(t.GetChild(i), depth + 1);
            }
        }

        // Pull out the interesting, visual-affecting values of a component and
        // remember them so Tick() can report changes later.
        private static void RegisterWatch(Component c, string path, string typeName)
        {
            // The key combines the path from SafePath, which may be truncated, with the IL2CPP
            // type name; a component whose key was already seen adds no entries.
            string key = path + "/" + typeName;
            if (_seenComponents.Contains(key))
            {
                return;
            }
            _seenComponents.Add(key);

            try
            {
                // TryCast returns null when the object is not of that type. The checks run in the
                // order CanvasGroup, Image, Canvas, Animator, RectTransform, and the first match
                // returns, so a component gets entries of one kind only. Starting values are read
                // now, so Tick compares against the state at dump time.
                CanvasGroup cg = c.TryCast<CanvasGroup>();
                if (cg != null)
                {
                    _watched.Add(new Watched { Component = c, Path = path, Kind = "CanvasGroup.alpha", LastValue = cg.alpha });
                    _watched.Add(new Watched { Component = c, Path = path, Kind = "CanvasGroup.interactable", LastValue = cg.interactable });
                    _watched.Add(new Watched { Component = c, Path = path, Kind = "CanvasGroup.blocksRaycasts", LastValue = cg.blocksRaycasts });
                    return;
                }

                Image img = c.TryCast<Image>();
                if (img != null)
                {
                    _watched.Add(new Watched { Component = c, Path = path, Kind = "Image.color", LastValue = img.color });
                    _watched.Add(new Watched { Component = c, Path = path, Kind = "Image.enabled", LastValue = img.enabled });
                    _watched.Add(new Watched { Component = c, Path = path, Kind = "Image.fillAmount", LastValue = img.fillAmount });
                    return;
                }

                Canvas canvas = c.TryCast<Canvas>();
                if (canvas != null)
                {
                    _watched.Add(new Watched { Component = c, Path = path, Kind = "Canvas.enabled", LastValue = canvas.enabled });
                    _watched.Add(new Watched { Component = c, Path = path, Kind = "Canvas.sortingOrder", LastValue = canvas.sortingOrder });
                    return;
                }

                Animator anim = c.TryCast<Animator>();
                if (anim != null)
                {
                    _watched.Add(new Watched { Component = c, Path = path, Kind = "Animator.speed", LastValue = anim.speed });
                    return;
                }

                RectTransform rt = c.TryCast<RectTransform>();
                if (rt != null)
                {
                    _watched.Add(new Watched { Component = c, Path = path, Kind = "RectTransform.localScale", LastValue = rt.localScale });
                    return;
                }

                // UIGradient: watch every public field and property that looks
                // like colour/gradient data.
                if (typeName == "UIGradient")
                {
                    // Members are listed from the managed type of c. Only public instance members
                    // whose type's short name is Color, Color32, Single, Boolean or Int32 are
                    // kept.
                    Type gt = c.GetType();
                    FieldInfo[] fields = gt.GetFields(BindingFlags.Public | BindingFlags.Instance);
                    for (int i = 0; i < fields.Length; i++)
                    {
                        string ft = fields[i].FieldType.Name;
                        if (ft == "Color" || ft == "Color32" || ft == "Single"
                            || ft == "Boolean" || ft == "Int32")
                        {
                            object gv = null;
                            // A field that throws when read is still watched, with a null starting
                            // value.
                            try { gv = fields[i].GetValue(c); } catch { }
                            _watched.Add(new Watched { Component = c, Path = path, Kind = "UIGradient." + fields[i].Name, LastValue = gv });
                        }
                    }
                    PropertyInfo[] props = gt.GetProperties(BindingFlags.Public | BindingFlags.Instance);
                    for (int i = 0; i < props.Length; i++)
                    {
                        // Write-only properties are skipped because there is nothing to poll.
                        if (!props[i].CanRead)
                        {
                            continue;
                        }
                        string pt = props[i].PropertyType.Name;
                        if (pt == "Color" || pt == "Color32" || pt == "Single"
                            || pt == "Boolean" || pt == "Int32")
                        {
                            object pv = null;
                            try { pv = props[i].GetValue(c); } catch { }
                            _watched.Add(new Watched { Component = c, Path = path, Kind = "UIGradient." + props[i].Name, LastValue = pv });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // If an exception happens after some entries were added, those entries are kept.
                // The key stays in _seenComponents, so the component is not retried.
                DiagnosticLog.Warning("[LS-PROBE] register watch for " + path + "/" + typeName
                    + " threw: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        // Polls every watched value and logs only on change, so the log stays
        // readable.
        public static void Tick()
        {
            // There is nothing to poll until StartPostfix has dumped an instance, and Reset turns
            // this off again.
            if (!_dumpedThisInstance)
            {
                return;
            }
            if (_watched.Count == 0)
            {
                return;
            }

            for (int i = 0; i < _watched.Count; i++)
            {
                Watched w = _watched[i];
                if (w.Reported || w.Component == null)
                {
                    continue;
                }

                // A null reading means the value could not be read (failed cast, unknown Kind or
                // an exception). The entry is not reported and is simply tried again on the next
                // call.
                object current = ReadValue(w);
                if (current == null)
                {
                    continue;
                }

                // Boxed values are compared with Equals, so floats and colours must match exactly;
                // an alpha change of 0.0001 is logged. The timestamp uses Time.unscaledTime, so it
                // keeps advancing when Time.timeScale is 0.
                if (!object.Equals(w.LastValue, current))
                {
                    w.Reported = true; // one line per watched value is plenty
                    DiagnosticLog.Info("[LS-PROBE] CHANGE " + w.Kind + " on '" + w.Path + "': "
                        + FormatValue(w.LastValue) + " -> " + FormatValue(current)
                        + " at t=" + Time.unscaledTime.ToString("0.000"));
                    // Kept up to date, although with Reported set this entry is never compared
                    // again.
                    w.LastValue = current;
                }
            }
        }

        /// <summary>
        /// Re-reads the live value by matching Kind against the exact strings that RegisterWatch
        /// writes. A new Kind needs a branch in both places; otherwise ReadValue returns null for
        /// it every time and it is never reported.
        /// </summary>
        private static object ReadValue(Watched w)
        {
            try
            {
                if (w.Kind == "CanvasGroup.alpha")
                {
                    CanvasGroup cg = w.Component.TryCast<CanvasGroup>();
                    return cg == null ? null : (object)cg.alpha;
                }
                if (w.Kind == "CanvasGroup.interactable")
                {
                    CanvasGroup cg = w.Component.TryCast<CanvasGroup>();
                    return cg == null ? null : (object)cg.interactable;
                }
                if (w.Kind == "CanvasGroup.blocksRaycasts")
                {
                    CanvasGroup cg = w.Component.TryCast<CanvasGroup>();
                    return cg == null ? null : (object)cg.blocksRaycasts;
                }
                if (w.Kind == "Image.color")
                {
                    Image img = w.Component.TryCast<Image>();
                    return img == null ? null : (object)img.color;
                }
                if (w.Kind == "Image.enabled")
                {
                    Image img = w.Component.TryCast<Image>();
                    return img == null ? null : (object)img.enabled;
                }
                if (w.Kind == "Image.fillAmount")
                {
                    Image img = w.Component.TryCast<Image>();
                    return img == null ? null : (object)img.fillAmount;
                }
                if (w.Kind == "Canvas.enabled")
                {
                    Canvas canvas = w.Component.TryCast<Canvas>();
                    return canvas == null ? null : (object)canvas.enabled;
                }
                if (w.Kind == "Canvas.sortingOrder")
                {
                    Canvas canvas = w.Component.TryCast<Canvas>();
                    return canvas == null ? null : (object)canvas.sortingOrder;
                }
                if (w.Kind == "Animator.speed")
                {
                    Animator anim = w.Component.TryCast<Animator>();
                    return anim == null ? null : (object)anim.speed;
                }
                if (w.Kind == "RectTransform.localScale")
                {
                    RectTransform rt = w.Component.TryCast<RectTransform>();
                    return rt == null ? null : (object)rt.localScale;
                }
                // The member name is taken back out of Kind and looked up as a field first, then
                // as a readable property, in the same order RegisterWatch used to find it.
                if (w.Kind.StartsWith("UIGradient."))
                {
                    string fname = w.Kind.Substring("UIGradient.".Length);
                    Type ut = w.Component.GetType();
                    FieldInfo fi = ut.GetField(fname, BindingFlags.Public | BindingFlags.Instance);
                    if (fi != null)
                    {
                        return fi.GetValue(w.Component);
                    }
                    PropertyInfo pi = ut.GetProperty(fname, BindingFlags.Public | BindingFlags.Instance);
                    if (pi != null && pi.CanRead)
                    {
                        return pi.GetValue(w.Component);
                    }
                }
            }
            catch { }
            // Reached for unknown kinds, failed casts, missing members and any exception; Tick
            // treats null as "no reading".
            return null;
        }

        // Logs what SceneLoading.Update sees, for the first few frames of a
        // transition, so the state machine's behaviour can be read off the log.
        private static void UpdatePostfix(SceneLoading __instance)
        {
            if (__instance == null)
            {
                return;
            }
            // Gate on our own per-instance dump so we know which transition
            // we're watching, but do NOT require a loading-screen state.
            if (!_dumpedThisInstance)
            {
                return;
            }
            // The counter is incremented before the log line, so frames are numbered 1 to 90, and
            // this check stops output after exactly 90 lines per dump.
            if (_sceneLoadingUpdateHits >= SceneLoadingUpdateLogLimit)
            {
                return;
            }
            _sceneLoadingUpdateHits++;

            try
            {
                string targetScene = null;
                // Each field is read in its own try, so one unreadable member shows its default
                // ("?", or "<null>" for the target scene) while the others are still logged.
                try { targetScene = __instance.levelLoadName; } catch { }

                string loadReady = "?";
                try { loadReady = __instance.loadReady.ToString(); } catch { }

                string async = "<none>";
                try
                {
                    AsyncOperation op = __instance.asyncLoad;
                    if (op != null)
                    {
                        async = op.progress.ToString("0.000");
                    }
                }
                catch
                {
                    async = "<unreadable>";
                }

                string sceneAcync = "?";
                try { sceneAcync = __instance.sceneAcyncGo.ToString(); } catch { }

                string goFlag = "?";
                try { goFlag = __instance.go.ToString(); } catch { }

                DiagnosticLog.Info("[LS-PROBE] SceneLoading.Update frame="
                    + _sceneLoadingUpdateHits
                    + " target='" + (targetScene ?? "<null>")
                    + "' go=" + goFlag
                    + " loadReady=" + loadReady
                    + " sceneAcyncGo=" + sceneAcync
                    + " asyncProgress=" + async);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("[LS-PROBE] Update postfix threw: "
                    + ex.GetType().Name + ": " + ex.Message);
            }
        }

        // Forget the previous dump so the next loading-screen instance gets a
        // fresh map.
        public static void Reset()
        {
            // Clears the watch list and the Update counter, and keeps Tick and UpdatePostfix off
            // until the next Start dump. _initialized and _lastDumpedInstanceId are kept, so the
            // patches stay in place.
            _watched.Clear();
            _seenComponents.Clear();
            _dumpedThisInstance = false;
            _sceneLoadingUpdateHits = 0;
        }

        /// <summary>
        /// Builds the one-line detail for the dump log, checking types in the same order as
        /// RegisterWatch but with no Animator branch. Animators, any other type and components
        /// whose reads throw all get an empty string.
        /// </summary>
        private static string DescribeComponent(Component c)
        {
            try
            {
                CanvasGroup cg = c.TryCast<CanvasGroup>();
                if (cg != null)
                {
                    return "alpha=" + cg.alpha + " interactable=" + cg.interactable;
                }

                Image img = c.TryCast<Image>();
                if (img != null)
                {
                    return "color=" + img.color + " enabled=" + img.enabled
                        + " fill=" + img.fillAmount
                        + " sprite=" + (img.sprite != null ? img.sprite.name : "<null>");
                }

                Canvas canvas = c.TryCast<Canvas>();
                if (canvas != null)
                {
                    return "enabled=" + canvas.enabled + " sortingOrder=" + canvas.sortingOrder
                        + " overrideSorting=" + canvas.overrideSorting;
                }

                RectTransform rt = c.TryCast<RectTransform>();
                if (rt != null)
                {
                    return "scale=" + rt.localScale + " anchoredPos=" + rt.anchoredPosition
                        + " sizeDelta=" + rt.sizeDelta;
                }
            }
            catch { }
            return "";
        }

        private static string FormatValue(object v)
        {
            if (v == null) { return "<null>"; }
            return v.ToString();
        }

        private static string SafeTypeName(Component c)
        {
            // Takes the name from the object's IL2CPP runtime type; RegisterWatch's "UIGradient"
            // check compares against this name.
            try { return c.GetIl2CppType().Name; }
            catch { return "<unknown>"; }
        }

        private static string SafePath(GameObject go)
        {
            try
            {
                if (go == null) { return "<null>"; }
                string p = go.name;
                Transform t = go.transform.parent;
                int hops = 0;
                // Prepends at most 12 ancestors, since the post-increment lets hops 0 through 11
                // pass. For an object 14 levels below the root, the path starts at its 12th
                // ancestor and does not reach the root.
                while (t != null && hops++ < 12)
                {
                    p = t.name + "/" + p;
                    t = t.parent;
                }
                return p;
            }
            catch { return "<unreadable>"; }
        }

        private static string SafeSceneName(GameObject go)
        {
            try
            {
                if (go == null) { return "<null>"; }
                Scene scene = go.scene;
                // go.scene is a struct, so the null check above covers only the GameObject; the
                // scene's validity is checked separately here.
                return scene.IsValid() ? scene.name : "<invalid>";
            }
            catch { return "<unreadable>"; }
        }
    }
}
