/*
 * Stores the local player id and the configured host id, and installs the two Mita AI patch
 * classes on a given Harmony instance, logging how many installed. The remaining members return
 * fixed values or do nothing.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MiSideMultiplayer;

public static class MitaPlayerOverride
{
    private static string localPlayerId = "";

    public static string ConfiguredHostId { get; set; } = "";

    public static void Configure(string configuredLocalPlayerId)
    {
        localPlayerId = configuredLocalPlayerId ?? "";
    }

    public static void Initialize(Harmony harmony)
    {
        if (harmony == null) return;

        int installed = 0;
        installed += InstallPatch(harmony, typeof(MitaMultiPlayerWander));
        installed += InstallPatch(harmony, typeof(MitaMultiPlayerGaze));
        DiagnosticLog.Info($"MitaPlayerOverride: installed {installed} AI patch class(es).");
    }

    private static int InstallPatch(Harmony harmony, Type patchClass)
    {
        // Each class is patched on its own, so a failure in one leaves the other installed. The 1
        // or 0 result lets Initialize count successes, and errors are logged as warnings rather
        // than rethrown.
        try { harmony.CreateClassProcessor(patchClass).Patch(); return 1; }
        catch (Exception ex) { DiagnosticLog.Warning($"MitaPlayerOverride: failed to install {patchClass.Name}: {ex.Message}"); return 0; }
    }

    // Legacy single-slot gaze shim, retained only so older callers don't break; gaze now goes through MitaGazeState/SysaRel.
    public static string CurrentAttentionPlayerId => "";
    public static void ForceAttention(string path) { /* handled by MitaGazeState in the AI patches */ }
    public static void RestoreSwap() { /* no-op */ }
}
