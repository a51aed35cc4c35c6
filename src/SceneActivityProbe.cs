using System;
using UnityEngine;

namespace MiSideMultiplayer
{
    /// <summary>
    /// Log trace of GameObject.SetActive calls on the scene-root "World" objects, taken by
    /// WorldOccupancyGuard's SetActive prefix and postfix: what was asked, whether the guard blocked
    /// it, and what the root ended up as. The prefix runs on every SetActive in the game, so any
    /// other object gets no trace (null) after a name check.
    /// </summary>
    public static class SceneActivityProbe
    {
        private const string WorldRootName = "World";

        /// <summary>
        /// A class, not a struct: the prefix's blocked record must reach the postfix's copy.
        /// </summary>
        public sealed class ActiveCallTrace
        {
            public string SceneName;
            public bool Requested;
            public bool WasActive;
            public string BlockedReason;
        }

        public static ActiveCallTrace BeginSetActiveTrace(GameObject go, bool value)
        {
            if (go == null) return null;
            try
            {
                if (!string.Equals(go.name, WorldRootName, StringComparison.Ordinal) || go.transform.parent != null)
                    return null;
                return new ActiveCallTrace { SceneName = go.scene.name, Requested = value, WasActive = go.activeSelf };
            }
            catch
            {
                // A destroyed native object can throw on access; such a call is not traced.
                return null;
            }
        }

        public static void RecordSetActiveBlocked(ActiveCallTrace trace, string reason)
        {
            if (trace != null) trace.BlockedReason = reason;
        }

        public static void CompleteSetActiveTrace(ActiveCallTrace trace, GameObject go)
        {
            if (trace == null) return;
            bool now;
            try { now = go != null && go.activeSelf; }
            catch { now = false; }
            string call = "SceneActivityProbe: World root in '" + trace.SceneName + "' SetActive(" + trace.Requested + ")";
            if (trace.BlockedReason != null)
                DiagnosticLog.Info(call + " blocked: " + trace.BlockedReason + " (activeSelf stays " + now + ").");
            else if (now != trace.WasActive)
                DiagnosticLog.Info(call + ": activeSelf " + trace.WasActive + " -> " + now + ".");
            else
                DiagnosticLog.Verbose(call + ": no change (activeSelf " + now + ").");
        }
    }
}
