using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using MiSideMultiplayer.Runtime.Menu;
using MiSideMultiplayer.Runtime.Menu.UI;
using MiSideMultiplayer.Runtime.Lobby;
using UnityEngine;
using UnityEngine.UI;

namespace MiSideMultiplayer;

/// <summary>
/// Per-frame name label shown just below the screen centre while the local
/// camera is looking at another player's puppet.
/// </summary>
public sealed class PlayerDisplayName
{
    private const float MaxLookDistance = 15f;
    private const float FadeInSeconds = 0.15f;
    private const float FadeOutSeconds = 0.25f;
    private const int FontSize = 18;
    private const int CanvasSortOrder = 32000;

    /// <summary>
    /// Distinct colours assigned by join order. Join orders outside the
    /// pool fall back to white.
    /// </summary>
    private static readonly Color[] ColorPool =
    {
        new Color32(232,  0,   3,  255),  // red
        new Color32(228,149, 236,  255),  // magenta
        new Color32( 24,158, 246,  255),  // bright blue
        new Color32(127,  9,  94,  255),  // rose
    };

    private GameObject? canvasRoot;
    private Canvas? canvas;
    private Text? label;
    private TextFader? fader;

    private bool built;
    private bool buildFailed;

    // Currently displayed entity. Tracked so we only rebuild the UI on
    // transitions (entering view, switching player).
    private PuppetController? currentTarget;
    private string? currentName;

    // REFLECTION: PuppetController.displayName/playerId are private. Resolve
    // once and cache.
    private static FieldInfo? displayNameField;
    private static FieldInfo? playerIdField;
    private static bool displayNameFieldResolved;
    private static bool playerIdFieldResolved;

    // Scratch list reused every tick to avoid GC churn.
    private readonly System.Collections.Generic.List<PuppetController> lookupScratch
        = new(8);


    /// <summary>
    /// Raycast from the camera forward, ask Unity which collider it hit, then
    /// test membership. We do this instead of a distance loop over all
    /// candidates because the camera's forward ray tells us direction-of-gaze
    /// not just proximity — walking past a puppet at 1 metre shouldn't count
    /// as "looking at".
    /// </summary>
    public void Tick()
    {
        if (buildFailed) return;
        if (!built && !TryBuild()) return;

        var cam = Camera.main;
        if (cam == null)
        {
            Dismiss();
            return;
        }

        // Build the puppet candidate list. Only puppets whose GameObject
        // is still alive are tested.
        lookupScratch.Clear();
        foreach (var candidate in PuppetRegistry.AllPuppets)
        {
            if (candidate == null) continue;

            var go = candidate.GameObject;
            // Puppets whose GameObject is gone are left out so the ray test never touches them.
            if (go != null) lookupScratch.Add(candidate);
        }
        if (lookupScratch.Count == 0)
        {
            Dismiss();
            return;
        }

        var target = RaycastPuppet(cam);
        if (target == null)
        {
            Dismiss();
            return;
        }

        // Same puppet as last frame, so no re-fade. A name or colour change on that puppet is only
        // picked up after the gaze leaves it and comes back.
        if (ReferenceEquals(target, currentTarget))
        {
            // Already showing this entity. Nothing to do.
            return;
        }

        // New target — resolve its name and colour, then fade in.
        var name = GetDisplayName(target);
        // Fallback text when the name field is missing, unreadable or empty.
        if (string.IsNullOrEmpty(name)) name = "Player";

        var color = GetAssignedColor(target);
        // Keep the alpha the fader currently holds so switching colour between targets doesn't
        // snap the label to full opacity or hide it mid-fade; the fader alone owns alpha.
        color.a = label!.color.a;
        label.color = color;

        currentTarget = target;
        currentName = name;
        label.text = name;
        fader!.FadeTo(1f, FadeInSeconds);
    }

    public void Dispose()
    {
        // The cast makes the check use Unity's null test, which also treats an already destroyed
        // object as null.
        if ((UnityEngine.Object?)canvasRoot != null)
        {
            try { UnityEngine.Object.Destroy(canvasRoot); } catch (Exception) { }
        }

        canvasRoot = null;
        canvas = null;
        label = null;
        fader = null;
        // Lets the next Tick rebuild the canvas. buildFailed is not reset here.
        built = false;
        currentTarget = null;
        currentName = null;
    }

    // ------------------------------------------------------------------
    // Internals
    // ------------------------------------------------------------------

    private void Dismiss()
    {
        // No-op when nothing is shown, so looking at empty space doesn't restart the fade-out
        // every frame.
        if (currentTarget == null) return;

        // The fader may not exist yet if the build has not completed.
        currentTarget = null;
        currentName = null;
        if (fader != null) fader.FadeTo(0f, FadeOutSeconds);
    }

    /// <summary>
    /// Performs a short raycast from the active camera along its forward axis
    /// and returns the puppet owning the hit collider, or null if the ray
    /// hit nothing or a non-puppet surface.
    /// </summary>
    private PuppetController? RaycastPuppet(Camera cam)
    {
        Ray ray = new(cam.transform.position, cam.transform.forward);
        // Triggers are ignored so trigger volumes neither block nor count as a hit. Only the
        // nearest hit within MaxLookDistance is used, so any wall in front of a puppet hides its
        // name.
        if (!Physics.Raycast(ray, out var hit, MaxLookDistance, layerMask: -1,
                QueryTriggerInteraction.Ignore))
            return null;

        Transform? hitTransform = hit.transform;
        if (hitTransform == null) return null;

        // Walk the hit collider's transform chain looking for any candidate's
        // root GameObject, so colliders on child transforms of the puppet
        // are found as well.
        for (int i = 0; i < lookupScratch.Count; i++)
        {
            var candidate = lookupScratch[i];
            if (candidate == null) continue;
            if (candidate.GameObject == null) continue;

            var candidateGo = candidate.GameObject.transform;
            // A hit on a child collider (a limb, say) climbs parents until it reaches a
            // candidate's root transform.
            for (Transform t = hitTransform; t != null; t = t.parent)
            {
                if (t == candidateGo)
                    return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Reads PuppetController.displayName via reflection (it's a non-public
    /// field). The FieldInfo is resolved once and cached.
    /// </summary>
    private static string? GetDisplayName(PuppetController puppet)
    {
        if (puppet == null) return null;

        if (!displayNameFieldResolved)
        {
            // Flag is set before the lookup, so a missing or failing field is tried once. It is
            // static, so the result is shared by every instance.
            displayNameFieldResolved = true;
            try
            {
                displayNameField = typeof(PuppetController).GetField(
                    "displayName",
                    BindingFlags.Instance | BindingFlags.NonPublic);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning($"PlayerDisplayName: failed to resolve PuppetController.displayName: {ex.Message}");
                displayNameField = null;
            }
        }

        if (displayNameField == null) return null;
        try { return displayNameField.GetValue(puppet) as string; }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Same pattern as GetDisplayName but resolves PuppetController.playerId.
    /// Paired with SessionPlayer.joinOrder to derive the per-player color.
    /// </summary>
    private static string? GetPlayerId(PuppetController puppet)
    {
        if (puppet == null) return null;

        if (!playerIdFieldResolved)
        {
            // Resolved once for all instances, as with displayNameField; a failed lookup leaves
            // every later colour white.
            playerIdFieldResolved = true;
            try
            {
                playerIdField = typeof(PuppetController).GetField(
                    "playerId",
                    BindingFlags.Instance | BindingFlags.NonPublic);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning($"PlayerDisplayName: failed to resolve PuppetController.playerId: {ex.Message}");
                playerIdField = null;
            }
        }

        if (playerIdField == null) return null;
        try { return playerIdField.GetValue(puppet) as string; }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Returns the display colour for the puppet based on its player's
    /// assigned palette slot. Draws the player id off the puppet, looks it
    /// up in the live SessionController roster, gets its joinOrder, and
    /// indexes into ColorPool; slots outside the pool get white.
    /// </summary>
    private static Color GetAssignedColor(PuppetController puppet)
    {
        string? playerId = GetPlayerId(puppet);
        if (string.IsNullOrEmpty(playerId)) return Color.white;

        var session = SessionController.Active;
        if (session == null) return Color.white;

        // playerId is known non-empty here, which is why the null-forgiving operator holds.
        if (!session.Players.TryGetValue(playerId!, out var player) || player == null)
            return Color.white;

        int slot = player.joinOrder;
        // joinOrder 0..3 picks red, magenta, bright blue, rose; 4 or -1 gives white.
        if (slot < 0 || slot >= ColorPool.Length) return Color.white;

        return ColorPool[slot];
    }

    private bool TryBuild()
    {
        // Set before the attempt so a build that throws is not retried every frame. Together with
        // buildFailed, which nothing clears, a failure turns the label off for the life of this
        // instance.
        built = true;
        try
        {
            canvasRoot = new GameObject("MiSideMultiplayer.PlayerDisplayName");
            UnityEngine.Object.DontDestroyOnLoad(canvasRoot);
            // Survives scene loads and is neither listed in the hierarchy nor saved with a scene.
            canvasRoot.hideFlags = HideFlags.HideAndDontSave;

            canvas = canvasRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // High sorting order draws this overlay above overlay canvases with lower orders.
            canvas.sortingOrder = CanvasSortOrder;

            var scaler = canvasRoot.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            scaler.scaleFactor = 1f;

            var labelGo = new GameObject("Label");
            labelGo.transform.SetParent(canvasRoot.transform, false);
            var labelRt = labelGo.AddComponent<RectTransform>();
            labelRt.anchorMin = new Vector2(0.5f, 0.5f);
            labelRt.anchorMax = new Vector2(0.5f, 0.5f);
            labelRt.pivot = new Vector2(0.5f, 0.5f);
            // 28 pixels below screen centre. ConstantPixelSize at scale 1 keeps the offset and
            // font size in raw pixels at every resolution.
            labelRt.anchoredPosition = new Vector2(0f, -28f);
            // Width generously accommodates player names at the configured
            // font size.
            labelRt.sizeDelta = new Vector2(400f, 32f);

            label = labelGo.AddComponent<Text>();
            label.alignment = TextAnchor.MiddleCenter;
            // Base color is a placeholder -- the visible colour is set from
            // the assigned per-player color when a target is found.
            label.color = Color.white;
            label.fontSize = FontSize;
            // The label must not swallow clicks meant for other UI.
            label.raycastTarget = false;
            // Leave the text empty until a target is found.
            label.text = string.Empty;

            label.font = ResolveFont();
            if (label.font == null)
            {
                DiagnosticLog.Warning("PlayerDisplayName: no usable Font found; label will not render.");
                buildFailed = true;
                return false;
            }

            fader = labelGo.AddComponent<TextFader>();
            fader.Initialize(label);
            // Starts fully transparent; Tick fades it in only once a target is found.
            fader.SetAlpha(0f);

            return true;
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning($"PlayerDisplayName: failed to build canvas: {ex.GetType().Name}: {ex.Message}");
            buildFailed = true;
            return false;
        }
    }

    private static Font? ResolveFont()
    {
        // Try the built-in Arial first, then borrow a font from any loaded
        // text component, then fall back to an OS font.
        try
        {
            var builtin = Resources.GetBuiltinResource<Font>("Arial.ttf");
            if (builtin != null) return builtin;
        }
        catch (Exception) { }

        try
        {
            // Borrows a font from any loaded UI Text when the built-in Arial is unavailable.
            var texts = UnityEngine.Object.FindObjectsOfType<Text>();
            for (int i = 0; i < texts.Length; i++)
                if (texts[i] != null && texts[i].font != null) return texts[i].font;
        }
        catch (Exception) { }

        try
        {
            var tms = UnityEngine.Object.FindObjectsOfType<TextMesh>();
            for (int i = 0; i < tms.Length; i++)
                if (tms[i] != null && tms[i].font != null) return tms[i].font;
        }
        catch (Exception) { }

        try
        {
            // Last resort: an Arial font built from the operating system's installed fonts.
            var dynamicFont = Font.CreateDynamicFontFromOSFont("Arial", FontSize);
            if (dynamicFont != null) return dynamicFont;
        }
        catch (Exception) { }

        return null;
    }
}
