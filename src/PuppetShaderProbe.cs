/*
 * Logs the renderers, materials, shader names, shader property names and colour values of the
 * first usable puppet found in PuppetRegistry, once per session. Tick can be called every frame:
 * it does nothing once _ran is set. Until a puppet with a GameObject exists, it keeps waiting.
 * Most per-material reads have their own try, so one failing access logs a fallback and the dump
 * goes on.
 */
using System;
using UnityEngine;

namespace MiSideMultiplayer;

public static class PuppetShaderProbe
{
    private static bool _ran = false;

    public static void Tick()
    {
        if (_ran) return;
        try
        {
            foreach (PuppetController? puppet in PuppetRegistry.AllPuppets)
            {
                if (puppet == null || puppet.GameObject == null) continue;
                // The flag is set before dumping, so an exception partway through still prevents a
                // second attempt.
                _ran = true; // one shot per session
                // Passing true includes renderers on inactive children.
                Renderer[] rendererArr = puppet.GameObject.GetComponentsInChildren<Renderer>(true);
                DiagnosticLog.Info($"[SHADER-PROBE] {rendererArr.Length} renderer(s) on puppet '{puppet.GameObject.name}':");
                for (int ri = 0; ri < rendererArr.Length; ri++)
                {
                    Renderer? r = rendererArr[ri];
                    if (r == null) continue;
                    string path = LocalPlayerLocator.GetPath(r.transform);
                    DiagnosticLog.Info($"  [R] {path}  enabled={r.enabled}  type={r.GetType().Name}");
                    Material[]? mats = null;
                    try { mats = r.sharedMaterials; } catch { }
                    if (mats == null) { DiagnosticLog.Info($"    <no sharedMaterials>"); continue; }
                    for (int mi = 0; mi < mats.Length; mi++)
                    {
                        Material? m = mats[mi];
                        if (m == null) { DiagnosticLog.Info($"    [M{mi}] <null>"); continue; }
                        string shaderName = "?";
                        try { if (m.shader != null) shaderName = m.shader.name; } catch { }
                        // renderQueue is logged as 0 if reading it throws.
                        int rq = 0; try { rq = m.renderQueue; } catch { }
                        DiagnosticLog.Info($"    [M{mi}] '{m.name}'  shader='{shaderName}'  renderQueue={rq}");
                        try
                        {
                            int propCount = m.shader != null ? m.shader.GetPropertyCount() : 0;
                            if (propCount > 0)
                            {
                                string list = "";
                                for (int pi = 0; pi < propCount; pi++)
                                {
                                    if (pi > 0) list += ", ";
                                    // "?" keeps the list aligned with property indices when one
                                    // name fails to read.
                                    try { list += m.shader!.GetPropertyName(pi); } catch { list += "?"; }
                                }
                                DiagnosticLog.Info($"        props: {list}");
                            }
                        }
                        catch { }
                        // Each colour is only printed when the material declares that property.
                        try { if (m.HasProperty("_Color")) DiagnosticLog.Info($"        _Color    = {m.GetColor("_Color")}"); } catch { }
                        try { if (m.HasProperty("_BaseColor")) DiagnosticLog.Info($"        _BaseColor= {m.GetColor("_BaseColor")}"); } catch { }
                    }
                }
                // The loop stops after the first puppet that passed the null checks.
                break;
            }
        }
        catch (Exception ex)
        {
            // The probe is marked done even if the failure came before any puppet was dumped, so
            // it is never retried.
            _ran = true;
            DiagnosticLog.Warning("PuppetShaderProbe failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

}
