/*
 * Fades puppet models toward translucency when they stand close to the local player on the
 * horizontal plane, and puts their own materials back when they move away. Each Tick finds the
 * local player and snapshots the registry's puppets. For each puppet it maps the XZ distance to a
 * target alpha, eases a per-puppet current alpha toward it and applies it. Fading builds
 * transparent clones of every renderer's shared materials, swaps them in while alpha is below
 * 0.999 and swaps the originals back once it reaches that. Per-puppet state lives in one
 * dictionary; entries for puppets missing from a tick's snapshot are restored, have their clones
 * destroyed and are removed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MiSideMultiplayer
{
    public sealed class PuppetProximityFade
    {
        /// <summary>
        /// Per-puppet fade bookkeeping: the root whose child renderers are faded, their saved and
        /// cloned materials, whether the clones are currently assigned, and the eased and target
        /// alpha.
        /// </summary>
        private sealed class PuppetFadeState
        {
            public GameObject RenderersOwner;
            /// <summary>
            /// Rebuilt from scratch by BuildFadedMaterials each time a puppet starts fading, so it
            /// holds the renderers present at that moment.
            /// </summary>
            public readonly List<RendererState> Renderers = new List<RendererState>();

            /// <summary>
            /// True only while the clone arrays are assigned to the renderers; ApplyAlpha uses it
            /// to choose between building clones and restoring originals.
            /// </summary>
            public bool MaterialsSwapped;
            /// <summary>
            /// The eased alpha actually written to materials; starting at 1 means a new puppet
            /// begins opaque and fades over several ticks.
            /// </summary>
            public float CurrentAlpha = 1f;
            public float TargetAlpha = 1f;
        }

        /// <summary>
        /// One renderer's materials: the shared array it had when clones were built and the
        /// matching transparent clones.
        /// </summary>
        private sealed class RendererState
        {
            public Renderer Renderer;
            public Material[] OriginalShared;
            public Material[] FadedShared;
            /// <summary>
            /// False when the renderer had no materials or any of its materials could not be
            /// cloned; such renderers keep their originals throughout.
            /// </summary>
            public bool CanFade;
        }

        /// <summary>
        /// Distances are horizontal world units; at 0.2 or more a puppet is fully opaque, and below
        /// that alpha falls linearly toward MinOpacity.
        /// </summary>
        private const float FullOpacityDistance = 0.2f;
        private const float MinOpacityDistance = 0.0f;
        private const float MinOpacity = 0.1f;
        /// <summary>
        /// Maximum alpha change per second passed to Mathf.MoveTowards; the full change from 1 to
        /// 0.1 takes 0.9 / 8, about 0.11 seconds.
        /// </summary>
        private const float LerpSpeed = 8f; // higher = snappier

        /// <summary>
        /// Keyed by puppet controller; entries are created on first sight in Tick and removed by
        /// PruneDestroyedPuppets or Dispose.
        /// </summary>
        private readonly Dictionary<PuppetController, PuppetFadeState> states =
            new Dictionary<PuppetController, PuppetFadeState>();

        /// <summary>
        /// Reads Time.deltaTime, so the easing rate is per second only when this is called once per
        /// frame.
        /// </summary>
        public void Tick()
        {
            Transform local = FindLocalPlayerTransform();
            // A missing local player returns every tracked puppet to its original materials and
            // opaque alpha, so nothing stays faded while there is no reference point.
            if (local == null)
            {
                // No local player: ensure materials restored to original state.
                RestoreAll();
                return;
            }

            Vector3 localPos = local.position;

            // IMPORTANT: iterate over a snapshot.
            List<PuppetController> puppets = new List<PuppetController>();
            // The snapshot doubles as the live set for pruning below: any state whose puppet is
            // null, has no GameObject or left the registry is dropped afterward.
            foreach (PuppetController p in PuppetRegistry.AllPuppets)
            {
                if (p == null || p.GameObject == null)
                    continue;
                puppets.Add(p);
            }

            for (int i = 0; i < puppets.Count; i++)
            {
                PuppetController puppet = puppets[i];
                if (puppet == null || puppet.GameObject == null)
                    continue;

                PuppetFadeState state = GetOrCreateState(puppet);
                if (state == null)
                    continue;

                Vector3 puppetPos = puppet.GameObject.transform.position;

                // XZ distance (ignore height so it works as "same map layer" opacity.
                float dx = puppetPos.x - localPos.x;
                float dz = puppetPos.z - localPos.z;
                // Example: puppet at (1, 5, 2) and player at (1.05, 0, 2.12) gives dx -0.05, dz
                // -0.12 and dist 0.13, despite the 5-unit height gap.
                float dist = Mathf.Sqrt(dx * dx + dz * dz);

                state.TargetAlpha = ComputeTargetAlpha(dist);
                // MoveTowards never overshoots the target. At 60 fps the step is 8 / 60, about
                // 0.133, so a puppet heading from 1 toward 0.55 reaches 0.867 on the first tick.
                state.CurrentAlpha = Mathf.MoveTowards(state.CurrentAlpha, state.TargetAlpha, LerpSpeed * Time.deltaTime);

                ApplyAlpha(puppet, state);
            }

            // Clean up old entries (e.g. puppets destroyed).
            PruneDestroyedPuppets(puppets);
        }

        /// <summary>
        /// Restores originals on every tracked puppet before forgetting all states, so a later Tick
        /// starts every puppet fresh at full opacity.
        /// </summary>
        public void Dispose()
        {
            // Best-effort: restore original materials.
            RestoreAll();
            states.Clear();
        }

        /// <summary>
        /// Linear ramp between MinOpacityDistance and FullOpacityDistance. Example: distance 0.1
        /// gives t = 0.1 / 0.2 = 0.5 and alpha Lerp(0.1, 1, 0.5) = 0.55; distance 0 returns 0.1
        /// directly.
        /// </summary>
        private static float ComputeTargetAlpha(float distance)
        {
            if (distance >= FullOpacityDistance)
                return 1f;

            if (distance <= MinOpacityDistance)
                return MinOpacity;

            float t = (distance - MinOpacityDistance) / (FullOpacityDistance - MinOpacityDistance);
            return Mathf.Lerp(MinOpacity, 1f, t);
        }

        /// <summary>
        /// Writes the eased alpha to a puppet's clone materials and manages the swap both ways.
        /// Near-opaque puts the originals back; anything lower first builds and assigns clones if
        /// they are not already assigned.
        /// </summary>
        private void ApplyAlpha(PuppetController puppet, PuppetFadeState state)
        {
            // If we're fully opaque, restore the original materials.
            if (state.CurrentAlpha >= 0.999f)
            {
                if (state.MaterialsSwapped)
                {
                    RestoreOriginalMaterials(state);
                    state.MaterialsSwapped = false;
                }
                return;
            }

            // Ensure we have fade clones (this may swap materials on the renderer).
            if (!state.MaterialsSwapped)
            {
                // Runs on every change from opaque to faded, rebuilding the clones from the
                // renderers' current shared materials.
                bool buildOk = BuildFadedMaterials(state);
                // When no renderer could be cloned, MaterialsSwapped stays false, so the build is
                // tried again on each later tick while alpha stays below 0.999.
                if (!buildOk)
                {
                    // Can't safely fade this puppet (e.g., unsupported shader). Leave as-is.
                    return;
                }

                SwapToFadedMaterials(state);
                state.MaterialsSwapped = true;
            }

            // Apply alpha to the faded clone materials.
            float a = state.CurrentAlpha;

            // Only renderers with clones are touched; the same alpha goes to every matching color
            // property below, and a shader may have more than one of them.
            for (int i = 0; i < state.Renderers.Count; i++)
            {
                RendererState rs = state.Renderers[i];
                if (rs == null || !rs.CanFade || rs.FadedShared == null)
                    continue;

                for (int j = 0; j < rs.FadedShared.Length; j++)
                {
                    Material mat = rs.FadedShared[j];
                    if (mat == null)
                        continue;

                    // Try the common Standard property.
                    try
                    {
                        if (mat.HasProperty("_Color"))
                        {
                            Color c = mat.GetColor("_Color");
                            c.a = a;
                            mat.SetColor("_Color", c);
                        }
                    }
                    catch { }

                    // Some shaders use _MainColor.
                    try
                    {
                        if (mat.HasProperty("_MainColor"))
                        {
                            Color c = mat.GetColor("_MainColor");
                            c.a = a;
                            mat.SetColor("_MainColor", c);
                        }
                    }
                    catch { }

                    // Some use _BaseColor.
                    try
                    {
                        if (mat.HasProperty("_BaseColor"))
                        {
                            Color c = mat.GetColor("_BaseColor");
                            c.a = a;
                            mat.SetColor("_BaseColor", c);
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Discards old clones and the previous renderer list, then walks every child Renderer,
        /// including inactive ones, recording its shared materials and cloning each into a
        /// transparent copy. A renderer is fadable only if all of its materials clone; otherwise
        /// its partial clones are destroyed. Returns true if at least one renderer is fadable.
        /// </summary>
        private static bool BuildFadedMaterials(PuppetFadeState state)
        {
            // Assumption: these visuals are rendered by MeshRenderer/SkinnedMeshRenderer.
            bool anyFadable = false;

            DestroyFadeClones(state);
            state.Renderers.Clear();

            // Called only while MaterialsSwapped is false, so the sharedMaterials read here are
            // not this class's clones.
            Renderer[] all = state.RenderersOwner.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < all.Length; i++)
            {
                Renderer r = all[i];
                if (r == null)
                    continue;

                RendererState rs = new RendererState();
                rs.Renderer = r;

                // Store original shared materials.
                rs.OriginalShared = r.sharedMaterials;

                // Material-less renderers are still listed but flagged, so the swap and alpha
                // passes skip them.
                if (rs.OriginalShared == null || rs.OriginalShared.Length == 0)
                {
                    rs.CanFade = false;
                    state.Renderers.Add(rs);
                    continue;
                }

                // Create clones for each shared material.
                Material[] clones = new Material[rs.OriginalShared.Length];
                bool success = true;

                for (int j = 0; j < rs.OriginalShared.Length; j++)
                {
                    Material src = rs.OriginalShared[j];
                    // A null slot or a material without a shader makes the whole renderer
                    // unfadable, because sharedMaterials is replaced as a single array.
                    if (src == null || src.shader == null)
                    {
                        success = false;
                        break;
                    }

                    if (!TryCreateTransparentClone(src, out Material clone))
                    {
                        success = false;
                        break;
                    }
                    clones[j] = clone;
                }

                if (success)
                {
                    rs.FadedShared = clones;
                    rs.CanFade = true;
                    anyFadable = true;
                }
                else
                {
                    // Destroy any created clones from earlier index.
                    if (clones != null)
                    {
                        for (int j = 0; j < clones.Length; j++)
                        {
                            if (clones[j] != null)
                            {
                                try { UnityEngine.Object.Destroy(clones[j]); } catch { }
                            }
                        }
                    }

                    rs.FadedShared = null;
                    rs.CanFade = false;
                }

                state.Renderers.Add(rs);
            }

            return anyFadable;
        }

        /// <summary>
        /// Copies src into a new material and moves RealToon-shaded sources to the built-in
        /// Standard shader, carrying over their main texture, main color and normal map. It then
        /// sets transparent blending properties. It returns false and destroys the copy only if the
        /// copy or the Standard lookup fails; blending setup errors are swallowed and still count
        /// as success.
        /// </summary>
        private static bool TryCreateTransparentClone(Material src, out Material clone)
        {
            clone = null;
            try
            {
                // Create clone from an existing material so we inherit proper GPU state for its shader.
                clone = new Material(src);
                clone.name = src.name + " (FadeClone)";

                // If it's RealToon, swap shader to Standard, extract key textures/colors, then override blend modes.
                if ((src.shader != null ? src.shader.name : "").StartsWith("RealToon", StringComparison.OrdinalIgnoreCase))
                {
                    Shader standard = Shader.Find("Standard");
                    if (standard == null)
                    {
                        UnityEngine.Object.Destroy(clone);
                        clone = null;
                        return false;
                    }

                    clone.shader = standard;

                    // Pull textures/colors in a defensive way. Different toon shaders name properties differently.
                    try
                    {
                        Texture tex = null;
                        if (src.HasProperty("_MainTex"))
                            tex = src.GetTexture("_MainTex");
                        if (tex != null)
                            clone.SetTexture("_MainTex", tex);
                    }
                    catch { }

                    try
                    {
                        if (src.HasProperty("_MainColor"))
                        {
                            Color mainColor = src.GetColor("_MainColor");
                            mainColor.a = 1f; // alpha will come later via fading
                            // RealToon's _MainColor is written to Standard's _Color, which
                            // ApplyAlpha later adjusts.
                            clone.SetColor("_Color", mainColor);
                        }
                    }
                    catch { }

                    try
                    {
                        // If there is a normal map property, copy it.
                        if (src.HasProperty("_NormalMap"))
                        {
                            Texture normal = src.GetTexture("_NormalMap");
                            if (normal != null)
                            {
                                // Standard reads its normal map from _BumpMap and needs the
                                // _NORMALMAP keyword to sample it.
                                clone.SetTexture("_BumpMap", normal);
                                clone.EnableKeyword("_NORMALMAP");
                            }
                        }
                    }
                    catch { }
                }

                // Convert to transparent blending (attempt common keywords; ignore failures).
                try
                {
                    clone.SetOverrideTag("RenderType", "Transparent");
                    // SrcAlpha with OneMinusSrcAlpha is ordinary alpha blending; depth writes are
                    // turned off so faded surfaces do not hide what lies behind them.
                    clone.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    clone.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    clone.SetInt("_ZWrite", 0);

                    // Use alpha blend keyword if supported by the shader.
                    // Overwrite mode (alpha test) off and premultiply off.
                    clone.DisableKeyword("_ALPHATEST_ON");
                    clone.EnableKeyword("_ALPHABLEND_ON");
                    clone.DisableKeyword("_ALPHAPREMULTIPLY_ON");

                    // Put in a transparent queue. (RenderQueue.Transparent == 3000)
                    clone.renderQueue = 3000;
                }
                catch { }

                // Some URP shaders use different keyword names; attempt extra-safe ones.
                try { clone.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); } catch { }
                try { clone.EnableKeyword("_ALPHABLEND_ON"); } catch { }
                try { clone.DisableKeyword("_ALPHATEST_ON"); } catch { }

                return true;
            }
            catch (Exception)
            {
                // Any failure after the copy exists destroys it, so no half-built material is
                // returned.
                if (clone != null)
                {
                    try { UnityEngine.Object.Destroy(clone); } catch { }
                }
                clone = null;
                return false;
            }
        }

        private static void SwapToFadedMaterials(PuppetFadeState state)
        {
            // Replace sharedMaterials on renderers with the fade clones.
            // Only renderers that can fade are swapped.
            for (int i = 0; i < state.Renderers.Count; i++)
            {
                RendererState rs = state.Renderers[i];
                if (rs == null || !rs.CanFade || rs.FadedShared == null)
                    continue;

                try
                {
                    // Assigns the clone array itself, so ApplyAlpha's later edits to the clones
                    // show on the renderer directly.
                    rs.Renderer.sharedMaterials = rs.FadedShared;
                }
                catch { }
            }
        }

        /// <summary>
        /// Puts back the arrays recorded at build time and keeps the clones, so FadedShared stays
        /// valid; renderers destroyed since then are skipped.
        /// </summary>
        private static void RestoreOriginalMaterials(PuppetFadeState state)
        {
            for (int i = 0; i < state.Renderers.Count; i++)
            {
                RendererState rs = state.Renderers[i];
                if (rs == null || rs.Renderer == null || rs.OriginalShared == null)
                    continue;

                try
                {
                    rs.Renderer.sharedMaterials = rs.OriginalShared;
                }
                catch { }
            }
        }

        /// <summary>
        /// Null entries are replaced; new states start opaque with MaterialsSwapped false, so
        /// nothing is built until the puppet first needs fading.
        /// </summary>
        private PuppetFadeState GetOrCreateState(PuppetController puppet)
        {
            if (states.TryGetValue(puppet, out PuppetFadeState s) && s != null)
                return s;

            s = new PuppetFadeState();
            s.RenderersOwner = puppet.GameObject;
            s.CurrentAlpha = 1f;
            s.TargetAlpha = 1f;

            states[puppet] = s;
            return s;
        }

        /// <summary>
        /// Membership is tested by reference against the tick's snapshot, with one linear scan per
        /// tracked state. Dead keys are gathered first because removing from a Dictionary during
        /// foreach throws.
        /// </summary>
        private void PruneDestroyedPuppets(List<PuppetController> livePuppets)
        {
            // Remove any states not present in livePuppets.
            // (Collect keys first to avoid mutation during iteration.)
            List<PuppetController> dead = null;

            foreach (KeyValuePair<PuppetController, PuppetFadeState> kv in states)
            {
                PuppetController key = kv.Key;

                bool exists = false;
                for (int i = 0; i < livePuppets.Count; i++)
                {
                    if (ReferenceEquals(livePuppets[i], key))
                    {
                        exists = true;
                        break;
                    }
                }

                if (!exists)
                {
                    if (dead == null)
                        dead = new List<PuppetController>();
                    dead.Add(key);
                }
            }

            if (dead == null)
                return;

            for (int i = 0; i < dead.Count; i++)
            {
                PuppetController key = dead[i];
                if (states.TryGetValue(key, out PuppetFadeState s) && s != null)
                {
                    if (s.MaterialsSwapped)
                    {
                        // Restore original materials so other systems can keep working.
                        RestoreOriginalMaterials(s);
                    }

                    // Runs after the restore so renderers never keep pointing at destroyed clones.
                    DestroyFadeClones(s);
                }

                // The key is removed even when its state was null.
                states.Remove(key);
            }
        }

        /// <summary>
        /// Object.Destroy is deferred to the end of the frame; nulling FadedShared makes later
        /// alpha and swap passes skip this renderer.
        /// </summary>
        private static void DestroyFadeClones(PuppetFadeState state)
        {
            for (int i = 0; i < state.Renderers.Count; i++)
            {
                RendererState rs = state.Renderers[i];
                if (rs == null || rs.FadedShared == null)
                    continue;

                for (int j = 0; j < rs.FadedShared.Length; j++)
                {
                    if (rs.FadedShared[j] != null)
                    {
                        try { UnityEngine.Object.Destroy(rs.FadedShared[j]); } catch { }
                    }
                }

                rs.FadedShared = null;
            }
        }

        /// <summary>
        /// Unlike pruning, this keeps each state and its clones. Resetting both alphas to 1 means a
        /// returning local player sees puppets fade from opaque rather than jump.
        /// </summary>
        private void RestoreAll()
        {
            foreach (KeyValuePair<PuppetController, PuppetFadeState> kv in states)
            {
                PuppetFadeState s = kv.Value;
                if (s == null)
                    continue;

                if (s.MaterialsSwapped)
                    RestoreOriginalMaterials(s);

                s.CurrentAlpha = 1f;
                s.TargetAlpha = 1f;
                s.MaterialsSwapped = false;
            }
        }

        /// <summary>
        /// Any exception from the lookup is treated as no local player, which makes Tick restore
        /// all puppets.
        /// </summary>
        private static Transform FindLocalPlayerTransform()
        {
            try
            {
                return LocalPlayerLocator.FindHardcodedPlayerPath();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
