using System;
using UnityEngine;
using UnityEngine.UI;

namespace MiSideMultiplayer.API.Credits;

/// <summary>
/// BaseMeshEffect that lerps per-vertex colour between two tints along the vertical
/// axis of the RectTransform. IL2CPP constructor is the standard (IntPtr) ctor — required by Il2Cpp.
/// </summary>
public sealed class CreditsGradient : BaseMeshEffect
{
    public Color topColor = Color.white;
    public Color bottomColor = Color.white;

    public CreditsGradient(IntPtr ptr) : base(ptr) { }

    public override void ModifyMesh(VertexHelper vh)
    {
        try
        {
            if (!IsActive()) return;
            int count = vh.currentVertCount;
            if (count == 0) return;

            RectTransform rt = GetComponent<RectTransform>();
            if (rt == null) return;

            float yMax = rt.rect.yMax;
            float yMin = rt.rect.yMin;
            float height = yMax - yMin;
            // A zero-height rect would divide by zero in the lerp below.
            if (height <= 0.0001f) return;

            UIVertex v = new();
            for (int i = 0; i < count; i++)
            {
                vh.PopulateUIVertex(ref v, i);
                // t runs from 0 at the rect's bottom to 1 at its top. Vertices outside the rect
                // are clamped.
                float t = Mathf.Clamp01((v.position.y - yMin) / height);
                Color lerped = Color.Lerp(bottomColor, topColor, t);
                // The gradient multiplies the vertex colour, so the Text colour tints it. White
                // text halfway between white and (0.55, 0.65, 0.95) gets about (0.78, 0.83, 0.98).
                v.color = (Color32)((Color)v.color * lerped);
                vh.SetUIVertex(v, i);
            }
        }
        catch
        {
            // Never throw from a mesh effect.
        }
    }
}
