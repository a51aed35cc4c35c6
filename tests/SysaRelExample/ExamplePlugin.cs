/*
 * Loads a plugin that installs Harmony postfixes under one id and, once SysaRel reports
 * initialization, adds an "Example" mod page. That page has an ABOUT link and a STOP PATCHES
 * button that removes the patches for that id. One postfix logs the session's player names when a
 * menu location is activated; the other raises the world spawn point on World.Start.
 */
using System.Linq;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using MiSideMultiplayer.API;
using UnityEngine;

[BepInPlugin("example.sysarel", "SysaRel Example", "1.0.0")]
public class ExamplePlugin : BasePlugin
{
    public override void Load()
    {
        // Uses the same id string as the Remove call below, which is what ties the STOP PATCHES
        // option to these patches.
        SysaRel.Patches.ApplyAll("example.sysarel", typeof(ExamplePatches));
        // Pages are built inside this callback, so they are created only after SysaRel is
        // initialized.
        SysaRel.OnInitialized(() =>
        {
            GameMenu page = SysaRel.GetModMenu("Example");
            GameMenu about = SysaRel.NewMenu().SetObjectName("Location Example About").SetTitle("ABOUT EXAMPLE").Build();
            SysaRel.NewOption().SetName("ABOUT").SetParent(page).SetNextLocation(about).Build();
            SysaRel.NewOption().SetName("STOP PATCHES").SetParent(page)
                .SetOnClick(() => SysaRel.Patches.Remove("example.sysarel")).Build();
        });
    }
}

[HarmonyPatch]
public static class ExamplePatches
{
    [HarmonyPostfix, HarmonyPatch(typeof(MenuLocation), nameof(MenuLocation.Active))]
    private static void PageShown(bool x)
    {
        // Logs only when the location is being activated (true) during a session.
        if (x && SysaRel.Session.IsInSession)
            Debug.Log("Example: players " + string.Join(", ", SysaRel.Session.Players.Values.Select(p => p.displayName)));
    }

    [HarmonyPostfix, HarmonyPatch(typeof(World), nameof(World.Start))]
    private static void WorldStarted(World __instance)
    {
        // Adds one unit of height, so a spawn at (0, 0.10, 0) becomes (0, 1.10, 0); this repeats
        // on every World.Start while patched.
        Vector3 spawn = SysaRel.Fields.ReadVector3(__instance, "positionSpawn") + Vector3.up;
        SysaRel.Fields.WriteVector3(__instance, "positionSpawn", spawn);
        SysaRel.Notifications.Show("Example: spawn raised to " + spawn);
    }
}
