using System;
using Il2CppInterop.Runtime.Attributes;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace MiSideMultiplayer.Runtime.UI
{
    /// <summary>
    /// Static overlay driven by a Hidden → Opening → Closing → Hidden cycle. Tick must run once per
    /// frame to advance it and fire queued callbacks; Draw must run from an IMGUI OnGUI pass
    /// because it uses GUI calls.
    /// </summary>
    internal static class MultiplayerConnectingOverlay
    {
        // ---------------- State machine ----------------

        private enum Phase
        {
            Hidden,
            Opening,
            Closing
        }

        /// <summary>
        /// Show always jumps to Opening, even from Closing, and resets alpha to 0. Queued callbacks
        /// are kept and fire at the next close.
        /// </summary>
        private static Phase _phase = Phase.Hidden;
        private static float _shownAt;
        private static float _closingAt;
        // Don't allow a Closing transition until this instant — keeps
        // the overlay on screen long enough to feel smooth.
        private static float _holdUntil;
        // True once the caller has released the hold. Until then we
        // ignore hold-timer expiry.
        private static bool _holdReleased = true;

        private static string _title = "CONNECTING";
        private static string _subtitle = "PLEASE WAIT";

        // Progress 0-1 = determinate arc fill, -1 = indeterminate ring (current default).
        private static float _progress = -1f;
        private static float _spin = 0f;

        /// <summary>
        /// Each action is invoked at most once. Its queue is emptied when flushed.
        /// </summary>
        private static readonly List<Action> _pendingOnHidden = new List<Action>();
        private static readonly List<Action> _pendingOnFading = new List<Action>();

        // ---------------- Visual constants ----------------

        private const int RingSize = 96;
        private const float RingThickness = 8f;
        private const float SpinSpeed = 5.2f;

        // Bottom-right positioning. Right/bottom MARGINS from screen edges.
        // The total row width is computed each frame from the title size,
        // so the ring + text block stay right-aligned regardless of how
        // long the title is.
        private const int MarginX = 40;
        private const int MarginY = 40;
        private const int GapToRing = 24;

        // Minimum time the overlay stays visible. The actual close is
        // gated by ReleaseHold() anyway. The 15s safety belt force-hides
        // if the handler hangs.
        private const float MinimumDisplayTime = 0.8f;
        private const float MaxDisplayTime = 15f;
        private const float FadeInDuration = 0.25f;
        private const float FadeOutDuration = 0.4f;
        // When the close animation crosses this alpha threshold, fire all
        // RunWhenFading callbacks, while the overlay is still partly opaque.
        private const float FadeEarlyTrigger = 0.35f;

        // Depth-of-Field settings for the background blur.
        private const float DofFocusDistance = 3.5f;
        private const float DofAperture = 8f;
        private const float DofFocalLength = 30f;

        // ---------------- Spin ring texture ----------------

        private static Texture2D _ringTex;
        private static Color32[] _pixels;

        private static void EnsureRingTexture()
        {
            // Created once and reused. Only its pixel contents change afterwards.
            if (_ringTex != null) return;
            _ringTex = new Texture2D(RingSize, RingSize, TextureFormat.ARGB32, mipChain: false);
            _ringTex.filterMode = FilterMode.Bilinear;
            _ringTex.wrapMode = TextureWrapMode.Clamp;
            _pixels = new Color32[RingSize * RingSize];
        }

        // forceIndeterminate: when true, always draws the indeterminate
        // arc regardless of _progress.
        private static void UpdateRingTexture(bool forceIndeterminate = false)
        {
            // Guard for calls made before EnsureRingTexture has run.
            if (_ringTex == null || _pixels == null) return;

            // With RingSize 96: c = 48, outerR = 46, innerR = 38. The painted band is radius
            // 38..46, plus 1 px of anti-alias slack on each side.
            var c = RingSize * 0.5f;
            var outerR = c - 2f;       // leave 2px margin for AA
            var innerR = outerR - RingThickness;

            var dimGray = new Color32(120, 120, 120, 255);
            var white = new Color32(255, 255, 255, 255);
            var transparent = new Color32(0, 0, 0, 0);

            // Indeterminate ring (default) just sweeps a quarter arc continuously.
            // Determinate fill paints [0, 2π*progress] from the gray bg.
            bool determinate = _progress >= 0f && !forceIndeterminate;
            // Example: progress 0.5 gives fillEnd = π, so the lower-angle half of the ring is
            // white and the rest gray.
            float fillEnd = determinate ? (Mathf.PI * 2f) * _progress : 0f;

            // Rebuilds all 96×96 = 9216 pixels and re-uploads them on every call. Draw calls this
            // on every IMGUI event while the overlay is visible.
            for (int y = 0; y < RingSize; y++)
            {
                for (int x = 0; x < RingSize; x++)
                {
                    // The +0.5 samples at the pixel centre, so the ring is symmetric about c.
                    float dx = x + 0.5f - c;
                    float dy = y + 0.5f - c;
                    var dist = Mathf.Sqrt(dx * dx + dy * dy);

                    int idx = y * RingSize + x;

                    // Pixels more than 1 px outside the band are cleared without the angle work.
                    // Every index is written on every pass, so stale pixels from the previous
                    // frame never survive.
                    if (dist < innerR - 1f || dist > outerR + 1f)
                    {
                        _pixels[idx] = transparent;
                        continue;
                    }

                    // Anti-alias the outer/inner edges by 1px each.
                    float outerAlpha = Mathf.Clamp01(outerR - dist + 0.5f);
                    // Coverage ramps linearly across the edge. Example: dist 46 gives outerAlpha
                    // 0.5, and dist 45.5 gives 1. Likewise dist 38 gives innerAlpha 0.5.
                    float innerAlpha = Mathf.Clamp01(dist - innerR + 0.5f);
                    float edgeAlpha = Mathf.Min(outerAlpha, innerAlpha);
                    // Only reachable in the slack pixels right at the band limits, where coverage
                    // rounds to nothing.
                    if (edgeAlpha <= 0f)
                    {
                        _pixels[idx] = transparent;
                        continue;
                    }

                    // Angle: 0 = right, going clockwise (counterclockwise in Unity's
                    // upward y-axis). Ring is drawn rotated by `_spin` outside.
                    float angle = Mathf.Atan2(dy, dx);
                    // Atan2 returns (-π, π]. Shifting into [0, 2π) keeps the fillEnd and
                    // quarter-arc comparisons continuous.
                    if (angle < 0f) angle += Mathf.PI * 2f;

                    Color32 baseColor = dimGray;
                    if (!determinate)
                    {
                        // Indeterminate: solid arc over first ~25% (90°), gray rest.
                        if (angle < Mathf.PI * 0.5f)
                        {
                            baseColor = white;
                        }
                    }
                    else
                    {
                        // Determinate: arc fill from 0 to fillEnd, gray rest.
                        if (angle < fillEnd)
                        {
                            baseColor = white;
                        }
                    }

                    // Edge coverage scales alpha only. RGB is not premultiplied.
                    byte a = (byte)(baseColor.a * edgeAlpha);
                    _pixels[idx] = new Color32(baseColor.r, baseColor.g, baseColor.b, a);
                }
            }

            _ringTex.SetPixels32(_pixels);
            // Apply uploads the pixel array to the GPU. Without it, SetPixels32 changes would not
            // be seen on screen.
            _ringTex.Apply();
        }

        // ---------------- Lobby-scan secondary spinner state ----------------
        // Uses the arc spinner (gray track + white arc).
        private static float _lobbyScanSpin = 0f;
        /// <summary>
        /// Fades toward _lobbyScanTargetAlpha in Tick, independent of the main overlay's phase.
        /// </summary>
        private static float _lobbyScanAlpha = 0f;
        private static float _lobbyScanTargetAlpha = 0f;
        private const float LobbyScanSpinSpeed = 5.2f;

        // Standard-loading-spinner ring (analytic arc), used only by
        // DrawLobbyScanIndicator. Separate texture from _ringTex so the
        // connecting overlay's determinate-aware ring is unaffected.
        private static Texture2D _lobbyScanRingTex;
        private static Color32[] _lobbyScanRingPixels;
        private static Texture2D _lobbyScanTrackTex;
        private static Color32[] _lobbyScanTrackPixels;

        // ---------------- Runtime background blur via PostProcessing ----------------
        //
        // A global PostProcessVolume with a depth-of-field profile blurs
        // the scene; its weight controls visibility:
        //
        //   show:  _blurVolume.weight = 1
        //   hide:  _blurVolume.weight = 0
        //
        // One-time setup adds the volume; afterwards only the weight changes.

        private static GameObject _blurRoot;
        private static PostProcessVolume _blurVolume;
        private static bool _blurInitFailed;

        /// <summary>
        /// One-shot setup. Any failure sets _blurInitFailed, and no retry is made afterwards. The
        /// overlay still draws without blur, because SetBlurWeight ignores a null volume.
        /// </summary>
        private static void EnsureBlurVolume()
        {
            if (_blurVolume != null) return;
            if (_blurInitFailed) return;

            try
            {
                // DontDestroyOnLoad keeps the volume across scene loads. HideAndDontSave keeps it
                // out of the hierarchy and out of saved scenes.
                _blurRoot = new GameObject("MiSideConnectingBlur");
                UnityEngine.Object.DontDestroyOnLoad(_blurRoot);
                _blurRoot.hideFlags = HideFlags.HideAndDontSave;

                // Match the volumeLayer of the first camera's PostProcessLayer
                // in the scene. Volumes only affect cameras whose
                // volumeLayer includes their layer.
                TryMatchVolumeLayer(_blurRoot);

                // The layer is picked at this first setup only, from cameras present at that
                // moment.
                _blurVolume = _blurRoot.AddComponent<PostProcessVolume>();
                if (_blurVolume == null)
                {
                    DiagnosticLog.Warning("ConnectingOverlay: PostProcessVolume AddComponent returned null.");
                    _blurInitFailed = true;
                    return;
                }
                _blurVolume.isGlobal = true;
                // A high priority lets this volume win the blend over the scene's own volumes.
                // Weight starts at 0 so nothing blurs until Show.
                _blurVolume.priority = 1000f;
                _blurVolume.weight = 0f;

                // Fullscreen DoF profile.
                var profile = ScriptableObject.CreateInstance<PostProcessProfile>();
                if (profile == null)
                {
                    DiagnosticLog.Warning("ConnectingOverlay: PostProcessProfile CreateInstance returned null.");
                    _blurInitFailed = true;
                    return;
                }
                profile.name = "MiSideConnectingBlurProfile";
                profile.hideFlags = HideFlags.HideAndDontSave;

                var dof = profile.AddSettings<DepthOfField>();
                if (dof == null)
                {
                    DiagnosticLog.Warning("ConnectingOverlay: DepthOfField AddSettings returned null.");
                    _blurInitFailed = true;
                    return;
                }
                // In the post-processing stack, a parameter whose overrideState is false is
                // ignored during volume blending. Every value set below needs it set to true.
                dof.enabled.overrideState = true;
                dof.enabled.value = true;
                dof.focusDistance.overrideState = true;
                dof.focusDistance.value = DofFocusDistance;
                dof.aperture.overrideState = true;
                dof.aperture.value = DofAperture;
                dof.focalLength.overrideState = true;
                dof.focalLength.value = DofFocalLength;
                dof.kernelSize.overrideState = true;
                // Small is the cheapest kernel size.
                dof.kernelSize.value = KernelSize.Small;

                _blurVolume.profile = profile;

                DiagnosticLog.Info(
                    "ConnectingOverlay: blur volume ready (focus=" + DofFocusDistance +
                    ", aperture=" + DofAperture + ", focal=" + DofFocalLength +
                    ", layer=" + _blurRoot.layer + ").");
            }
            catch (Exception e)
            {
                // Failure is latched, so the overlay runs without blur for the rest of the
                // session.
                DiagnosticLog.Warning("ConnectingOverlay: EnsureBlurVolume failed: " + e.Message);
                _blurInitFailed = true;
                _blurVolume = null;
            }
        }

        /// <summary>
        /// Puts the root on the lowest layer set in the volumeLayer mask of the first camera that
        /// has a PostProcessLayer with a non-empty mask. Example: mask 0x00000300 gives layer 8. If
        /// no camera qualifies, the root keeps the layer it was created with.
        /// </summary>
        private static void TryMatchVolumeLayer(GameObject root)
        {
            try
            {
                var cams = UnityEngine.Object.FindObjectsOfType<Camera>();
                if (cams == null) return;
                for (int i = 0; i < cams.Length; i++)
                {
                    var cam = cams[i];
                    if (cam == null) continue;
                    var postProcLayer = cam.GetComponent<PostProcessLayer>();
                    if (postProcLayer == null) continue;

                    int mask = postProcLayer.volumeLayer.value;
                    for (int bit = 0; bit < 32; bit++)
                    {
                        if ((mask & (1 << bit)) != 0)
                        {
                            root.layer = bit;
                            DiagnosticLog.Info(
                                "ConnectingOverlay: blur volume layer set to " + bit +
                                " (cam '" + cam.gameObject.name + "', mask=0x" + mask.ToString("X8") + ").");
                            // The first matching camera decides. Later cameras are not examined.
                            return;
                        }
                    }

                    DiagnosticLog.Warning(
                        "ConnectingOverlay: cam '" + cam.gameObject.name +
                        "' has PostProcessLayer with empty volumeLayer mask (0x" + mask.ToString("X8") + ").");
                }
                // Reached when no camera had a PostProcessLayer, or every one had an empty mask.
                DiagnosticLog.Warning("ConnectingOverlay: no camera with PostProcessLayer found.");
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning("ConnectingOverlay: TryMatchVolumeLayer failed: " + e.Message);
            }
        }

        private static void SetBlurWeight(float weight)
        {
            if (_blurVolume == null) return;
            // Exceptions are swallowed so that Show and Tick never throw on account of the blur.
            try { _blurVolume.weight = weight; } catch { }
        }

        /// <summary>
        /// Restarts the overlay even if it is mid-close, re-arming the hold. Null or empty text
        /// falls back to the defaults; other text is upper-cased invariantly.
        /// </summary>
        public static void Show(string title, string subtitle)
        {
            _title = string.IsNullOrEmpty(title) ? "CONNECTING" : title.ToUpperInvariant();
            _subtitle = string.IsNullOrEmpty(subtitle) ? "PLEASE WAIT" : subtitle.ToUpperInvariant();
            // Reset for each show: start indeterminate, sweep until SetProgress is called.
            _progress = -1f;
            _spin = 0f;
            _phase = Phase.Opening;
            _alpha = 0f;
            _shownAt = Time.unscaledTime;
            // Example: shown at t = 10 s, the overlay cannot start closing before 10.8 s, even if
            // ReleaseHold came earlier.
            _holdUntil = _shownAt + MinimumDisplayTime;
            // Any ReleaseHold made before this Show is discarded here. The caller must release
            // after Show.
            _holdReleased = false;
            // Immediately ramp blur to full so the player doesn't see scene
            // state mutating behind the spinner.
            EnsureBlurVolume();
            // Blur goes straight to full weight rather than fading with _alpha.
            SetBlurWeight(1f);
        }

        public static void SetProgress(float progress)
        {
            // Any negative value means indeterminate. Values above 1 clamp to a full ring. Show
            // resets this to -1.
            _progress = progress < 0f ? -1f : Mathf.Clamp01(progress);
        }

        /// <summary>
        /// Shows or hides the secondary lobby-scan spinner at bottom-right.
        /// Pass visible=true to show, false to hide.
        /// </summary>
        public static void SetLobbyScanVisible(bool visible)
        {
            // Only sets the target. Tick fades toward it over 0.2 s, and hiding keeps the
            // textures.
            _lobbyScanTargetAlpha = visible ? 1f : 0f;
            if (visible && _lobbyScanRingTex == null)
            {
                EnsureLobbyScanRingTexture();
            }
        }

        // True while the overlay is on screen (Opening or Closing).
        public static bool IsVisible => _phase != Phase.Hidden;

        // Run on next overlay hide (actual screen-clear moment).
        public static void RunWhenHidden(Action action)
        {
            if (action == null) return;
            // When nothing is on screen, the action runs synchronously on the caller's thread. Its
            // exceptions are logged, not rethrown.
            if (_phase == Phase.Hidden)
            {
                try { action(); }
                catch (Exception e) { DiagnosticLog.Warning("ConnectingOverlay.RunWhenHidden immediate: " + e.Message); }
                return;
            }
            _pendingOnHidden.Add(action);
        }

        // Run as soon as Closing reaches the early-trigger alpha threshold.
        // Use this for UI that should reveal itself before the overlay
        // fully fades.
        public static void RunWhenFading(Action action)
        {
            // Same immediate-run rule as RunWhenHidden when the overlay is already hidden.
            if (action == null) return;
            if (_phase == Phase.Hidden)
            {
                try { action(); }
                catch (Exception e) { DiagnosticLog.Warning("ConnectingOverlay.RunWhenFading immediate: " + e.Message); }
                return;
            }
            _pendingOnFading.Add(action);
        }

        // ReleaseHold lifts the hold so the overlay can move from Opening
        // to Closing once the minimum display time has passed.
        // Hide also drops the minimum display time.
        public static void ReleaseHold()
        {
            // Does not shorten the 0.8 s minimum. The phase change itself happens in the next
            // Tick.
            _holdReleased = true;
        }

        public static void Hide()
        {
            _holdReleased = true;
            // With _holdUntil at 0, the next Opening Tick passes the now >= _holdUntil test at
            // once, skipping the minimum display time.
            _holdUntil = 0f;
        }

        private static float _alpha = 0f;

        /// <summary>
        /// Uses unscaled time, so a timeScale of 0 does not freeze the fade, the spin or the
        /// timeouts.
        /// </summary>
        public static void Tick()
        {
            float now = Time.unscaledTime;
            switch (_phase)
            {
                case Phase.Opening:
                    // Fade-in takes 0.25 s. At 60 fps, each frame adds about 0.067 alpha.
                    if (_alpha < 1f)
                    {
                        _alpha += Time.unscaledDeltaTime / FadeInDuration;
                        if (_alpha > 1f) _alpha = 1f;
                    }
                    _spin += Time.unscaledDeltaTime * SpinSpeed;
                    // Wraps the spin so it stays in [0, 2π] and the float never grows without
                    // bound.
                    if (_spin > Mathf.PI * 2f) _spin -= Mathf.PI * 2f;

                    // Safety: force-hide after MaxDisplayTime so a
                    // never-firing ReleaseHold can't hang the overlay forever.
                    if (now - _shownAt >= MaxDisplayTime)
                    {
                        // Measured from Show, regardless of the hold. Example: shown at t = 10 s,
                        // close is forced at 25 s.
                        _holdReleased = true;
                        _holdUntil = 0f;
                        DiagnosticLog.Warning("ConnectingOverlay: max display time reached; forcing close (ReleaseHold was never called?).");
                    }

                    // Both conditions are required: a released hold and an expired minimum time.
                    if (_holdReleased && now >= _holdUntil)
                    {
                        _phase = Phase.Closing;
                        _closingAt = now;
                    }
                    break;

                case Phase.Closing:
                    // Fade-out takes 0.4 s. Example: 0.2 s into the close, t = 0.5 and alpha =
                    // 0.5. The 0.35 threshold is crossed at t = 0.65, which is 0.26 s in.
                    float t = (now - _closingAt) / FadeOutDuration;
                    float prevAlpha = _alpha;
                    _alpha = 1f - Mathf.Clamp01(t);

                    // Trigger "fading" callbacks once alpha crosses the
                    // trigger threshold downward — once per close cycle.
                    if (prevAlpha > FadeEarlyTrigger && _alpha <= FadeEarlyTrigger)
                    {
                        FlushQueue(_pendingOnFading, "RunWhenFading");
                    }

                    // Blur is dropped only here, once the overlay is fully transparent.
                    if (_alpha <= 0f)
                    {
                        _alpha = 0f;
                        _phase = Phase.Hidden;
                        // Snap blur weight to 0 and flush hidden-state callbacks.
                        SetBlurWeight(0f);
                        FlushQueue(_pendingOnHidden, "RunWhenHidden");
                    }
                    break;

                case Phase.Hidden:
                    break;
            }

            // Lobby-scan secondary spinner fade toward its target alpha.
            _lobbyScanAlpha = Mathf.MoveTowards(_lobbyScanAlpha, _lobbyScanTargetAlpha, Time.unscaledDeltaTime / 0.2f);
            // The MoveTowards above covers the full 0..1 alpha range in 0.2 s. The spin keeps
            // advancing even while the indicator is invisible.
            _lobbyScanSpin += Time.unscaledDeltaTime * LobbyScanSpinSpeed;
            if (_lobbyScanSpin > Mathf.PI * 2f) _lobbyScanSpin -= Mathf.PI * 2f;
        }

        /// <summary>
        /// Works on a copy cleared up front, so actions that queue new actions don't modify the
        /// list being iterated. A throwing action is logged and does not stop the rest.
        /// </summary>
        private static void FlushQueue(List<Action> queue, string tag)
        {
            if (queue.Count == 0) return;
            var copy = queue.ToArray();
            queue.Clear();
            for (int i = 0; i < copy.Length; i++)
            {
                try { copy[i]?.Invoke(); }
                catch (Exception e) { DiagnosticLog.Warning("ConnectingOverlay." + tag + " deferred: " + e.Message); }
            }
        }

        /// <summary>
        /// The lobby-scan indicator is drawn even while the main overlay is hidden.
        /// </summary>
        public static void Draw()
        {
            if (_phase != Phase.Hidden && _alpha > 0.001f)
            {
                int sw = Screen.width;
                int sh = Screen.height;

                EnsureRingTexture();
                // Rebuilt every call so progress changes show up immediately.
                UpdateRingTexture();

                var titleStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleRight,
                    fontSize = 42,
                    fontStyle = FontStyle.Bold
                };
                titleStyle.normal.textColor = new Color(1f, 1f, 1f, _alpha);

                var subtitleStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleRight,
                    fontSize = 20,
                    fontStyle = FontStyle.Bold
                };
                subtitleStyle.normal.textColor = new Color(0.9f, 0.9f, 0.9f, _alpha);

                // Measure title width so the whole title + ring block stays
                // pinned to bottom-right regardless of title length.
                var titleSize = titleStyle.CalcSize(new GUIContent(_title));
                // Example: a title 300 px wide gives blockWidth = 300 + 24 + 96 = 420.
                float blockWidth = titleSize.x + GapToRing + RingSize;

                float rightEdge = sw - MarginX;
                float bottomEdge = sh - MarginY;
                float titleX = rightEdge - blockWidth;
                // This equals bottomEdge - 48. Example: on a 1080-high screen, bottomEdge is 1040,
                // ringCenterY 992 and ringY 944.
                float ringCenterY = bottomEdge - RingSize + RingSize * 0.5f;
                // Title sits slightly above the ring's vertical center.
                float titleY = ringCenterY - 33.6f;
                // Places the ring flush at sw - MarginX - RingSize, the same x
                // DrawLobbyScanIndicator uses.
                float ringX = titleX + titleSize.x + GapToRing;
                float ringY = ringCenterY - RingSize * 0.5f;

                var titleRect = new Rect(titleX, titleY, titleSize.x + 2f, 58.8f);
                GUI.Label(titleRect, _title, titleStyle);

                // Ring colors multiply by `_alpha` so the whole block fades.
                var savedColor = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, _alpha);

                // Rotate around the ring center by current spin.
                var savedMatrix = GUI.matrix;
                UnityEngine.GUIUtility.RotateAroundPivot(
                    -_spin * Mathf.Rad2Deg,
                    new Vector2(ringX + RingSize * 0.5f, ringY + RingSize * 0.5f));
                GUI.DrawTexture(new Rect(ringX, ringY, RingSize, RingSize), _ringTex);
                // The matrix must be restored before the subtitle, or the subtitle would be drawn
                // rotated.
                GUI.matrix = savedMatrix;

                GUI.color = savedColor;

                // Subtitle below the title, right-aligned with it.
                var subRect = new Rect(titleX, titleY + 46.2f, titleSize.x + 2f, 28f);
                // Shares titleX and the title's width, so its right edge lines up with the
                // title's.
                GUI.Label(subRect, _subtitle, subtitleStyle);
            }

            // Lobby-scan secondary spinner drawn on top of everything else,
            // at the same bottom-right ring position.
            DrawLobbyScanIndicator();
        }

        /// <summary>
        /// Occupies the same ring position as the main overlay. Drawn after it, so it sits on top
        /// when both are visible.
        /// </summary>
        private static void DrawLobbyScanIndicator()
        {
            if (_lobbyScanAlpha <= 0.001f) return;

            EnsureLobbyScanRingTexture();
            // Texture creation can fail inside a try block. In that case nothing is drawn, not
            // even the text.
            if (_lobbyScanRingTex == null || _lobbyScanTrackTex == null) return;

            var style = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleRight,
                fontSize = 42,
                fontStyle = FontStyle.Bold
            };
            style.normal.textColor = new Color(1f, 1f, 1f, _lobbyScanAlpha);

            var content = new GUIContent("FINDING LOBBIES...");
            var size = style.CalcSize(content);

            // Matches the main overlay's ringX and ringY for the same MarginX, MarginY and
            // RingSize.
            float ringX = Screen.width - MarginX - RingSize;
            float ringY = Screen.height - MarginY - RingSize;

            // Text matches the main connecting overlay layout: 24px gap left of the ring.
            float textX = ringX - 24f - size.x;
            float textY = ringY + RingSize * 0.5f - 33.6f;
            var textRect = new Rect(textX, textY, size.x + 2f, 58.8f);
            GUI.Label(textRect, "FINDING LOBBIES...", style);

            // Standard loading spinner: gray track + rotating white arc.
            var savedColor = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, _lobbyScanAlpha);
            var savedMatrix = GUI.matrix;
            var ringRect = new Rect(ringX, ringY, RingSize, RingSize);
            // Track first (always visible, solid ring).
            GUI.DrawTexture(ringRect, _lobbyScanTrackTex);
            // Arc on top, rotated by _lobbyScanSpin.
            UnityEngine.GUIUtility.RotateAroundPivot(
                -_lobbyScanSpin * Mathf.Rad2Deg,
                new Vector2(ringX + RingSize * 0.5f, ringY + RingSize * 0.5f));
            // Only this arc is rotated. The track is drawn before RotateAroundPivot, so it stays
            // fixed.
            GUI.DrawTexture(ringRect, _lobbyScanRingTex);
            GUI.matrix = savedMatrix;
            GUI.color = savedColor;
        }

        /// <summary>
        /// Creates the standard loading-spinner ring + track textures on
        /// demand. No-op if both already exist.
        /// </summary>
        private static void EnsureLobbyScanRingTexture()
        {
            // Built once. Unlike _ringTex, these pixels never change: the animation is purely the
            // draw-time rotation.
            if (_lobbyScanRingTex != null && _lobbyScanTrackTex != null) return;
            try
            {
                if (_lobbyScanRingTex == null)
                {
                    var tex = new Texture2D(RingSize, RingSize, TextureFormat.ARGB32, mipChain: false);
                    tex.name = "MiSideLobbyScanArc";
                    tex.filterMode = FilterMode.Bilinear;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.hideFlags = HideFlags.HideAndDontSave;
                    _lobbyScanRingTex = tex;
                    _lobbyScanRingPixels = new Color32[RingSize * RingSize];
                }
                if (_lobbyScanTrackTex == null)
                {
                    var tex = new Texture2D(RingSize, RingSize, TextureFormat.ARGB32, mipChain: false);
                    tex.name = "MiSideLobbyScanTrack";
                    tex.filterMode = FilterMode.Bilinear;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.hideFlags = HideFlags.HideAndDontSave;
                    _lobbyScanTrackTex = tex;
                    _lobbyScanTrackPixels = new Color32[RingSize * RingSize];
                }

                float c = RingSize * 0.5f;
                float outerR = c - 2f;
                // The literal 8 must stay equal to RingThickness, so this ring matches the main
                // overlay's geometry.
                float innerR = outerR - 8f;

                var trackColor = new Color32(120, 120, 120, 255);
                var arcColor = new Color32(255, 255, 255, 255);
                var clear = new Color32(0, 0, 0, 0);

                for (int y = 0; y < RingSize; y++)
                {
                    for (int x = 0; x < RingSize; x++)
                    {
                        float dx = x + 0.5f - c;
                        float dy = y + 0.5f - c;
                        float dist = Mathf.Sqrt(dx * dx + dy * dy);

                        int idx = y * RingSize + x;

                        if (dist < innerR - 1f || dist > outerR + 1f)
                        {
                            _lobbyScanRingPixels[idx] = clear;
                            _lobbyScanTrackPixels[idx] = clear;
                            continue;
                        }

                        float outerAlpha = Mathf.Clamp01(outerR - dist + 0.5f);
                        float innerAlpha = Mathf.Clamp01(dist - innerR + 0.5f);
                        float edgeAlpha = Mathf.Min(outerAlpha, innerAlpha);
                        if (edgeAlpha <= 0f)
                        {
                            _lobbyScanRingPixels[idx] = clear;
                            _lobbyScanTrackPixels[idx] = clear;
                            continue;
                        }

                        // Angle: 0 = right, going clockwise (counterclockwise in
                        // Unity's upward y-axis). Ring is drawn rotated outside.
                        float angle = Mathf.Atan2(dy, dx);
                        if (angle < 0f) angle += Mathf.PI * 2f;

                        // Track: solid dim gray ring, always visible.
                        var track = new Color32(
                            trackColor.r, trackColor.g, trackColor.b,
                            (byte)(trackColor.a * edgeAlpha));
                        _lobbyScanTrackPixels[idx] = track;

                        // Arc: solid white from angle 0 to PI/2 (quarter),
                        // transparent elsewhere. The rotation animates this.
                        if (angle < Mathf.PI * 0.5f)
                        {
                            var arc = new Color32(
                                arcColor.r, arcColor.g, arcColor.b,
                                (byte)(arcColor.a * edgeAlpha));
                            _lobbyScanRingPixels[idx] = arc;
                        }
                        else
                        {
                            _lobbyScanRingPixels[idx] = clear;
                        }
                    }
                }

                _lobbyScanRingTex.SetPixels32(_lobbyScanRingPixels);
                _lobbyScanRingTex.Apply();

                _lobbyScanTrackTex.SetPixels32(_lobbyScanTrackPixels);
                _lobbyScanTrackTex.Apply();
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning("ConnectingOverlay: couldn't create the standard loading ring: " + e.Message);
            }
        }
    }
}
