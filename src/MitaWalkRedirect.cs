/*
 * Patches MitaPerson's walk-to-target methods with Harmony, so that on the host, walks aimed at
 * players are handled for multiplayer. EnsureRunning creates the single instance, resolves
 * MitaPerson and its fields by reflection, patches four overloads, and attaches a persistent
 * driver. The driver's Update calls Tick, which logs at most once a second how far the local
 * player and the nearest puppet are from the first cached Mita. The prefix cancels walks toward
 * any player for the Mita matched by IsKindMita. The postfix sends other Mitas walking toward the
 * local player to whichever player MitaPlayerResolver finds closest, subject to a short cooldown.
 * Destroying the driver disposes the instance and removes the patches.
 */
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using MiSideMultiplayer.API.Players;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace MiSideMultiplayer
{
    public sealed class MitaWalkRedirect : System.IDisposable
    {
        /// <summary>
        /// Singleton read by the static Harmony patches; it is null until EnsureRunning runs and is
        /// cleared again by Dispose.
        /// </summary>
        private static MitaWalkRedirect instance;
        /// <summary>
        /// Il2Cpp registration is attempted until it succeeds once, even if the instance is
        /// recreated after Dispose.
        /// </summary>
        private static bool driverTypeRegistered;

        private Harmony harmony;
        private bool initialized;
        private string localDisplayName = "LocalPlayer";

        private int walkCallLogCount;
        /// <summary>
        /// The WalkCall diagnostic line is written only for the first 60 walk calls.
        /// </summary>
        private const int WalkCallLogLimit = 60;

        private float nextClosestLogTime;
        private const float ClosestLogInterval = 1f;

        private float nextRedirectAllowedTime;
        /// <summary>
        /// Redirects must be at least 0.05 s of unscaled time apart, so a burst of walk calls
        /// produces at most one redirect per window.
        /// </summary>
        private const float RedirectCooldown = 0.05f;

        /// <summary>
        /// Reflected MitaPerson fields. Any of them stays null if it was not found, and ReIssueWalk
        /// skips null fields.
        /// </summary>
        private FieldInfo nmaField;
        private FieldInfo tTargetField;
        private FieldInfo targetMoveToField;

        public static void EnsureRunning(string localDisplayName)
        {
            // Later calls do nothing, so the display name passed to them is not applied.
            if (instance != null) return;

            var r = new MitaWalkRedirect();
            r.Configure(localDisplayName);

            if (!driverTypeRegistered)
            {
                try
                {
                    ClassInjector.RegisterTypeInIl2Cpp<MitaWalkRedirectDriver>();
                    driverTypeRegistered = true;
                }
                catch (System.Exception ex)
                {
                    DiagnosticLog.Warning("MitaWalkRedirect: driver registration failed: " + ex.Message);
                }
            }

            // The driver survives scene loads so Tick keeps running. Without a driver, the patches
            // still work but Tick never runs.
            var go = new GameObject("MiSideMultiplayer.MitaWalkRedirectDriver");
            Object.DontDestroyOnLoad(go);
            MitaWalkRedirectDriver driver = null;
            try { driver = go.AddComponent<MitaWalkRedirectDriver>(); }
            catch (System.Exception ex)
            {
                DiagnosticLog.Warning("MitaWalkRedirect: AddComponent<Driver> failed: " + ex.GetType().Name + ": " + ex.Message);
            }

            if (driver != null)
            {
                driver.Owner = r;
            }
            else
            {
                DiagnosticLog.Warning("MitaWalkRedirect: driver component was null; Tick will not run.");
            }

            instance = r;
        }

        private MitaWalkRedirect()
        {
        }

        private void Configure(string configuredLocalDisplayName)
        {
            localDisplayName = string.IsNullOrEmpty(configuredLocalDisplayName)
                ? "LocalPlayer"
                : configuredLocalDisplayName;

            // The display name is updated on every call, but type lookup and patching happen at
            // most once per instance.
            if (initialized) return;
            initialized = true;

            try
            {
                var mitaType = FindType("MitaPerson");
                if (mitaType == null)
                {
                    DiagnosticLog.Warning("MitaWalkRedirect: MitaPerson NOT FOUND. Redirect disabled.");
                    return;
                }

                nmaField = mitaType.GetField("nma", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // tTarget and targetMoveTo are searched among non-public fields only, while nma is
                // searched among public and non-public fields.
                tTargetField = mitaType.GetField("tTarget", BindingFlags.NonPublic | BindingFlags.Instance);
                targetMoveToField = mitaType.GetField("targetMoveTo", BindingFlags.NonPublic | BindingFlags.Instance);

                // The patch methods are found by name, so renaming WalkPrefix or WalkPostfix would
                // hand HarmonyMethod a null method.
                var prefixMethod = typeof(MitaWalkRedirect).GetMethod("WalkPrefix", BindingFlags.Static | BindingFlags.NonPublic);
                var postfixMethod = typeof(MitaWalkRedirect).GetMethod("WalkPostfix", BindingFlags.Static | BindingFlags.NonPublic);
                var prefix = new HarmonyMethod(prefixMethod);
                var postfix = new HarmonyMethod(postfixMethod);

                harmony = new Harmony("com.miside.multiplayer.mitawalkredirect");

                int patched = 0;
                // Each overload is patched on its own. A missing or failing overload adds 0, so
                // the log shows how many of the four were patched.
                patched += Patch(mitaType, "AiWalkToTarget", new[] { typeof(Transform), typeof(UnityEngine.Events.UnityEvent) }, prefix, postfix);
                patched += Patch(mitaType, "AiWalkToTarget", new[] { typeof(Transform), typeof(UnityEngine.Events.UnityEvent), typeof(AnimationClip) }, prefix, postfix);
                patched += Patch(mitaType, "AiWalkToTargetTranform", new[] { typeof(Transform), typeof(UnityEngine.Events.UnityEvent) }, prefix, postfix);
                patched += Patch(mitaType, "AiWalkToTargetRotate", new[] { typeof(Transform), typeof(UnityEngine.Events.UnityEvent) }, prefix, postfix);

                DiagnosticLog.Info($"MitaWalkRedirect: patched {patched} walk overload(s).");
            }
            catch (System.Exception ex)
            {
                DiagnosticLog.Warning($"MitaWalkRedirect: init failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        private int Patch(System.Type type, string name, System.Type[] parameters, HarmonyMethod prefix, HarmonyMethod postfix)
        {
            // Exact parameter-type matching selects one overload; a different signature returns
            // null.
            var method = type.GetMethod(
                name,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null,
                parameters,
                null);

            if (method == null)
            {
                DiagnosticLog.Warning($"MitaWalkRedirect: {name}({parameters.Length} args) NOT FOUND.");
                return 0;
            }

            try
            {
                harmony.Patch(method, prefix, postfix);
                return 1;
            }
            catch (System.Exception ex)
            {
                DiagnosticLog.Warning($"MitaWalkRedirect: failed to patch {name}: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Harmony binds __instance to the patched MitaPerson and _target to the original parameter
        /// of the same name. Returning true lets the original run.
        /// </summary>
        private static bool WalkPrefix(object __instance, Transform _target)
        {
            if (__instance == null) return true;
            if (!MitaHost.IsHost) return true;

            var mitaTransform = GetMitaTransform(__instance);
            if (mitaTransform == null) return true;

            if (!IsKindMita(mitaTransform)) return true;

            if (_target == null) return true;

            if (!MitaPlayerResolver.IsInAnyPlayerHierarchy(_target)) return true;

            // On the host, the Mita matched by IsKindMita does not start walks toward the local
            // player or a puppet. Harmony still runs WalkPostfix after a skipped original.
            return false;
        }

        private static void WalkPostfix(object __instance, Transform _target)
        {
            var self = instance;
            if (self == null) return;
            if (!MitaHost.IsHost) return;

            try
            {
                // The logging runs in its own try block, so a failure while building the message
                // cannot block the redirect below.
                if (self.walkCallLogCount < WalkCallLogLimit && __instance != null)
                {
                    self.walkCallLogCount++;
                    var mt = GetMitaTransform(__instance);
                    DiagnosticLog.Info(
                        $"WalkCall #{self.walkCallLogCount}: " +
                        $"mita={(mt != null ? mt.name : "?")} " +
                        $"target={(_target != null ? _target.name : "null")} " +
                        $"targetPath={(_target != null ? LocalPlayerLocator.GetPath(_target) : "-")} " +
                        $"isLocal={(_target != null ? MitaPlayerResolver.IsInLocalHierarchy(_target).ToString() : "n/a")} " +
                        $"caller={DescribeCaller()}");
                }
            }
            catch { }

            try
            {
                if (__instance == null || _target == null) return;
                var mitaTransform = GetMitaTransform(__instance);
                if (mitaTransform == null) return;

                // Mitas matched by IsGameCardMita are never redirected. The IsKindMita Mita is
                // left alone because the prefix already handles it.
                if (MitaPlayerResolver.IsGameCardMita(mitaTransform)) return;

                if (IsKindMita(mitaTransform)) return;

                // Only walks aimed at the local player are redirected; walks toward puppets or
                // other objects are unchanged.
                if (!MitaPlayerResolver.IsInLocalHierarchy(_target)) return;

                if (Time.unscaledTime < self.nextRedirectAllowedTime) return;

                var closest = self.FindClosestTo(mitaTransform);
                if (closest == null) return;

                var local = LocalPlayerLocator.FindHardcodedPlayerPath();
                // If the local player is still the closest, the original walk stands.
                if (closest == local) return;

                // The cooldown starts before the walk is re-issued, so even a failed ReIssueWalk
                // uses up the window.
                self.nextRedirectAllowedTime = Time.unscaledTime + RedirectCooldown;
                self.ReIssueWalk(__instance, closest);

                DiagnosticLog.Info($"MitaWalkRedirect: redirected walk from {self.localDisplayName} (local) to {self.DescribePlayer(closest)}.");
            }
            catch (System.Exception ex)
            {
                DiagnosticLog.Warning($"MitaWalkRedirect.WalkPostfix failed: {ex.Message}");
            }
        }

        /// <summary>
        /// The check looks for either literal as a substring of the Mita's hierarchy path from
        /// LocalPlayerLocator; a null Transform gives false.
        /// </summary>
        private static bool IsKindMita(Transform mita)
        {
            if (mita == null) return false;
            string path = LocalPlayerLocator.GetPath(mita);
            return path.Contains("Добрая") || path.Contains("Добр");
        }

        /// <summary>
        /// Both target fields are pointed at the chosen player's Transform, and the NavMeshAgent,
        /// re-enabled if it was off, gets that player's current position. The destination is set
        /// once and does not follow the player afterwards.
        /// </summary>
        private void ReIssueWalk(object mitaPerson, Transform closest)
        {
            try
            {
                if (tTargetField != null)
                    tTargetField.SetValue(mitaPerson, closest);

                if (targetMoveToField != null)
                    targetMoveToField.SetValue(mitaPerson, closest);

                if (nmaField != null)
                {
                    var nma = nmaField.GetValue(mitaPerson) as NavMeshAgent;
                    if (nma != null)
                    {
                        if (!nma.enabled) nma.enabled = true;
                        nma.SetDestination(closest.position);
                    }
                }
            }
            catch (System.Exception ex)
            {
                DiagnosticLog.Warning($"MitaWalkRedirect.ReIssueWalk failed: {ex.Message}");
            }
        }

        private static Transform GetMitaTransform(object mitaPerson)
        {
            var comp = mitaPerson as Component;
            return comp != null ? comp.transform : null;
        }

        private Transform FindClosestTo(Transform mitaTransform)
        {
            if (mitaTransform == null) return null;
            return MitaPlayerResolver.ClosestTo(mitaTransform.position);
        }

        /// <summary>
        /// Returns the text of the first child whose name starts with NameTag_ and has a non-empty
        /// TextMesh, or the GameObject name when there is none or the lookup throws.
        /// </summary>
        private static string GetPuppetDisplayName(GameObject puppetGO)
        {
            if (puppetGO == null) return "?";
            try
            {
                for (int i = 0; i < puppetGO.transform.childCount; i++)
                {
                    var child = puppetGO.transform.GetChild(i);
                    if (child == null) continue;
                    if (!child.name.StartsWith("NameTag_", System.StringComparison.Ordinal)) continue;
                    var tm = child.GetComponent<TextMesh>();
                    if (tm != null && !string.IsNullOrEmpty(tm.text)) return tm.text;
                }
            }
            catch { }
            return puppetGO.name;
        }

        private string DescribePlayer(Transform t)
        {
            if (t == null) return "null";

            var local = LocalPlayerLocator.FindHardcodedPlayerPath();
            if (local == t) return localDisplayName + " (local)";

            // Puppets are matched by Transform identity with their root GameObject; an unmatched
            // Transform falls back to its GameObject name.
            foreach (var p in PuppetRegistry.AllPuppets)
            {
                if (p == null || p.GameObject == null) continue;
                if (p.GameObject.transform == t) return GetPuppetDisplayName(p.GameObject) + " (puppet)";
            }

            return t.gameObject.name;
        }

        public void Tick()
        {
            // The driver calls this every frame, but this throttle lets it do its work at most
            // once per ClosestLogInterval.
            if (Time.unscaledTime < nextClosestLogTime) return;
            nextClosestLogTime = Time.unscaledTime + ClosestLogInterval;

            var mitaTransform = FindMitaTransform();
            if (mitaTransform == null) return;

            var mitaPos = mitaTransform.position;

            // float.MaxValue marks a missing local player and is printed as n/a.
            float localDist = float.MaxValue;
            var local = LocalPlayerLocator.FindHardcodedPlayerPath();
            if (local != null) localDist = Vector3.Distance(mitaPos, local.position);

            string summary = $"MitaWalkRedirect: closest to Mita — {localDisplayName} (local, dist={(localDist == float.MaxValue ? "n/a" : localDist.ToString("F2"))})";

            int pCount = 0;
            float bestPupDist = float.MaxValue;
            string bestPupName = null;
            foreach (var p in PuppetRegistry.AllPuppets)
            {
                if (p == null || p.GameObject == null) continue;
                pCount++;
                float d = Vector3.Distance(mitaPos, p.GameObject.transform.position);
                if (d < bestPupDist)
                {
                    bestPupDist = d;
                    bestPupName = GetPuppetDisplayName(p.GameObject);
                }
            }

            if (pCount == 0) summary += "; no puppets";
            else summary += $"; nearest puppet {bestPupName} (dist={bestPupDist.ToString("F2")})";

            DiagnosticLog.Info(summary);
        }

        private static Transform FindMitaTransform()
        {
            try
            {
                // Only the first cached Mita is measured; an empty cache or an exception returns
                // null.
                var mitas = MitaSceneCache.MitaTransforms;
                if (mitas.Count > 0) return mitas[0];
            }
            catch { }
            return null;
        }

        private static string DescribeCaller()
        {
            try
            {
                var st = new System.Diagnostics.StackTrace(false);
                // Starts at frame 2 to step past this method and its immediate caller, checks at
                // most four frames, skips frames declared on MitaPerson or this class, and returns
                // the first other Type.Method.
                for (int i = 2; i < st.FrameCount && i < 6; i++)
                {
                    var m = st.GetFrame(i).GetMethod();
                    if (m == null) continue;
                    var t = m.DeclaringType != null ? m.DeclaringType.Name : "?";
                    if (t == "MitaPerson" || t == "MitaWalkRedirect") continue;
                    return $"{t}.{m.Name}";
                }
            }
            catch { }
            return "unknown";
        }

        public void Dispose()
        {
            if (harmony != null)
            {
                // UnpatchSelf removes the patches registered under this Harmony id; a failure is
                // ignored.
                try { harmony.UnpatchSelf(); } catch { }
                harmony = null;
            }
            // The singleton is cleared only if it is this object, so EnsureRunning can create a
            // fresh instance.
            if (instance == this) instance = null;
        }

        private static System.Type FindType(string name)
        {
            // Returns the type from the first loaded assembly that resolves the name; assemblies
            // that throw are skipped.
            var assemblies = System.AppDomain.CurrentDomain.GetAssemblies();
            foreach (var assembly in assemblies)
            {
                try
                {
                    var t = assembly.GetType(name, false);
                    if (t != null) return t;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// MonoBehaviour registered in Il2Cpp by EnsureRunning; it exists only to forward Unity's
        /// Update and OnDestroy to its owner.
        /// </summary>
        public sealed class MitaWalkRedirectDriver : MonoBehaviour
        {
            public MitaWalkRedirect Owner;

            private void Update()
            {
                if (Owner != null) Owner.Tick();
            }

            private void OnDestroy()
            {
                // Destroying the driver disposes the owner and removes the patches; Owner is
                // cleared so this happens once.
                if (Owner != null)
                {
                    Owner.Dispose();
                    Owner = null;
                }
            }
        }
    }
}
