/*
 * Logs the local player's held-item state at most once every two seconds, reading the PlayerMove
 * component by reflection. Tick finds the player through LocalPlayerLocator, then passes the
 * component, its runtime Type and one shared BindingFlags set to the private helpers. Those
 * helpers dump named members, the transforms returned by the two hand-bone methods, and the ring
 * member of Player_Ring. ReadMember sits under every Dump helper and reports through its out kind
 * whether a field, a property or nothing was found. Any exception inside Tick is caught and logged
 * as a warning, so a failure ends only that one dump.
 */
using System;
using UnityEngine;
using System.Reflection;

namespace MiSideMultiplayer;

public static class HeldItemProbe
{
    // Throttle: one dump every 2s while the feature is being diagnosed. Not
    // a permanent log line.
    private static float _nextDumpTime = 0f;

    public static void Tick()
    {
        // Time.unscaledTime ignores timeScale, so a paused game still dumps. Because _nextDumpTime
        // starts at 0, the first call runs at once.
        if (Time.unscaledTime < _nextDumpTime) return;
        // The next window is set before any work is done, so a dump that returns early or throws
        // still waits the full interval. For example, a call at 10.3s blocks every call until
        // 12.3s.
        _nextDumpTime = Time.unscaledTime + 2.0f; // Dump every 2s. Quiet enough to tail.

        try
        {
            Transform? player = LocalPlayerLocator.FindHardcodedPlayerPath();
            // No player means a silent return, unlike the missing-component case, which logs a
            // line.
            if (player == null) return;

            // The lookup uses the type name as a string, so the component needs no compile-time
            // reference and comes back null when absent.
            Component? playerMove = player.GetComponent("PlayerMove");
            if (playerMove == null)
            {
                DiagnosticLog.Info("[HELD-ITEM] PlayerMove component not found on GameController/Player.");
                return;
            }

            Type t = playerMove.GetType();
            // Only instance members are matched, so a static member with one of these names logs
            // as not found.
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

            DiagnosticLog.Info("[HELD-ITEM] ───── PlayerMove state ─────");

            // 'item' is likely the item picked up (flashlight).
            DumpGameObjectMember(playerMove, t, flags, "item");

            // DumpBoolMember prints raw.ToString() without checking the type, so any member with
            // these names is printed.
            string[] boolFields = new string[]
            {
                "keepItem",
                "hideItem",
                "animationHandRun"
            };
            foreach (string fname in boolFields)
            {
                DumpBoolMember(playerMove, t, flags, fname);
            }

            string[] objectFields = new string[]
            {
                "objectCast",
                "objectCastInteractive",
                "objectCastHandInteractive"
            };
            foreach (string fname in objectFields)
            {
                DumpGameObjectMember(playerMove, t, flags, fname);
            }

            DumpStringMember(playerMove, t, flags, "nameStatePlayNow");

            // Enumerate hand-anchor bone children — one of them may be the held item
            // in its own subtree rather than via playerMove.item.
            Transform? rightHand = InvokeTransformMethod(playerMove, t, flags, "GetBoneRightItem");
            Transform? leftHand = InvokeTransformMethod(playerMove, t, flags, "GetBoneLeftItem");
            // "<null>" here covers a missing method, a thrown call and a result that is not a
            // Transform alike.
            DiagnosticLog.Info($"  GetBoneRightItem() = {(rightHand != null ? LocalPlayerLocator.GetPath(rightHand) : "<null>")}");
            DiagnosticLog.Info($"  GetBoneLeftItem()  = {(leftHand != null ? LocalPlayerLocator.GetPath(leftHand) : "<null>")}");
            DumpHandChildren("right hand", rightHand);
            DumpHandChildren("left hand", leftHand);

            // Also check Player_Ring.ring (another candidate held item).
            Component? playerRing = player.GetComponent("Player_Ring");
            if (playerRing != null)
            {
                DiagnosticLog.Info("  Player_Ring found:");
                DumpGameObjectMember(playerRing, playerRing.GetType(), flags, "ring");
            }
            else
            {
                DiagnosticLog.Info("  Player_Ring component not on GameController/Player.");
            }

            DiagnosticLog.Info("[HELD-ITEM] ─────────────────────────────");
        }
        catch (Exception ex)
        {
            // Only the exception's type name and message are logged, not the stack trace.
            DiagnosticLog.Warning("HeldItemProbe failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    // Reads a member as a general object. Works for fields and properties.
    // Returns null if nothing found OR if the read threw.
    private static object? ReadMember(
        object instance, Type t, BindingFlags flags, string name, out string? kind)
    {
        // A null kind tells callers "no such member", which is different from a member that exists
        // but holds null.
        kind = null;
        try
        {
            FieldInfo? f = t.GetField(name, flags);
            if (f != null)
            {
                kind = "field";
                // kind is set before the read, so a field whose GetValue throws returns null with
                // kind "field", unless a readable property of the same name follows.
                return f.GetValue(instance);
            }
        }
        catch { }
        try
        {
            // An ambiguous or failing property lookup lands in the empty catch and yields null.
            PropertyInfo? p = t.GetProperty(name, flags);
            // Indexed properties are skipped because they cannot be read without index arguments.
            if (p != null && p.GetIndexParameters().Length == 0)
            {
                kind = "property";
                return p.GetValue(instance, null);
            }
        }
        catch { }
        return null;
    }

    private static void DumpGameObjectMember(
        object instance, Type t, BindingFlags flags, string name)
    {
        object? raw = ReadMember(instance, t, flags, name, out string? kind);
        if (kind == null)
        {
            DiagnosticLog.Info($"  {name} = <field/property not found>");
            return;
        }
        // A value of any other type, such as a Component, also fails the cast and is logged as
        // "<null>".
        GameObject? go = raw as GameObject;
        if (go == null)
        {
            DiagnosticLog.Info($"  {name} = <null>  ({kind})");
            return;
        }
        string path = LocalPlayerLocator.GetPath(go.transform);
        string parentName = go.transform.parent != null ? go.transform.parent.name : "<no parent>";
        DiagnosticLog.Info($"  {name} = '{go.name}'  ({kind})  activeInHierarchy={go.activeInHierarchy}  activeSelf={go.activeSelf}  parent='{parentName}'  path={path}");

        // Dig one level deep — if the GameObject has children, enumerate them. Might
        // reveal the actual rendered mesh under an anchor transform.
        int kids = go.transform.childCount;
        DiagnosticLog.Info($"      children={kids}");
        // At most 8 children are listed, although the full childCount is printed above.
        for (int i = 0; i < kids && i < 8; i++)
        {
            Transform? kid = go.transform.GetChild(i);
            if (kid == null) continue;
            DiagnosticLog.Info($"        [{i}] '{kid.name}' activeSelf={kid.gameObject.activeSelf}");
        }

        // Also enumerate components on this GameObject — lets us spot things like
        // SkinnedMeshRenderer, MeshFilter, etc. even when children are inactive.
        var comps = go.GetComponents<Component>();
        DiagnosticLog.Info($"      components={comps.Length}");
        // At most 12 components are listed. Each type-name read has its own try, so one bad entry
        // does not stop the rest.
        for (int i = 0; i < comps.Length && i < 12; i++)
        {
            Component? c = comps[i];
            if (c == null) continue;
            try { DiagnosticLog.Info($"        [{i}] {c.GetType().Name}"); }
            catch { }
        }
    }

    private static void DumpBoolMember(
        object instance, Type t, BindingFlags flags, string name)
    {
        object? raw = ReadMember(instance, t, flags, name, out string? kind);
        // An absent member logs nothing here, whereas DumpGameObjectMember logs "not found".
        if (kind == null) return;
        DiagnosticLog.Info($"  {name} = {(raw == null ? "<null>" : raw.ToString())}  ({kind})");
    }

    private static void DumpStringMember(
        object instance, Type t, BindingFlags flags, string name)
    {
        object? raw = ReadMember(instance, t, flags, name, out string? kind);
        if (kind == null) return;
        DiagnosticLog.Info($"  {name} = '{(raw == null ? "<null>" : raw.ToString())}'  ({kind})");
    }

    private static Transform? InvokeTransformMethod(
        object instance, Type t, BindingFlags flags, string name)
    {
        try
        {
            // The lookup is by name only and the call passes no arguments. Overloaded or
            // parameterised methods therefore throw, and the catch turns that into null.
            MethodInfo? m = t.GetMethod(name, flags);
            if (m == null) return null;
            object? result = m.Invoke(instance, null);
            return result as Transform;
        }
        catch { return null; }
    }

    private static void DumpHandChildren(string label, Transform? hand)
    {
        if (hand == null)
        {
            DiagnosticLog.Info($"  {label}: <no hand transform>");
            return;
        }
        DiagnosticLog.Info($"  {label} '{hand.name}' direct children:");
        int kids = hand.childCount;
        // Unlike DumpGameObjectMember, there is no cap here, so every direct child is logged.
        for (int i = 0; i < kids; i++)
        {
            Transform? kid = hand.GetChild(i);
            if (kid == null) continue;
            DiagnosticLog.Info($"    [{i}] '{kid.name}' activeSelf={kid.gameObject.activeSelf}");
        }
    }
}
