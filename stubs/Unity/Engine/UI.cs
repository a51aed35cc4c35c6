// Stand-in for Unity's uGUI (RectTransform, Canvas, CanvasGroup and UnityEngine.UI): only the
// members the plug-in calls, as plain data. Nothing is laid out or drawn; the host prints the
// texts of the active Text components.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    internal sealed class RectData
    {
        public Vector2 AnchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 AnchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 Pivot = new Vector2(0.5f, 0.5f);
        public Vector2 SizeDelta = new Vector2(100f, 100f);
    }

    /// <summary>anchoredPosition is kept as the local position's x and y.</summary>
    public sealed class RectTransform : Transform
    {
        internal RectData R = new RectData();

        public RectTransform() { }

        public RectTransform(IntPtr pointer) : base(pointer) { }

        public Vector2 anchorMin { get => R.AnchorMin; set => R.AnchorMin = value; }
        public Vector2 anchorMax { get => R.AnchorMax; set => R.AnchorMax = value; }
        public Vector2 pivot { get => R.Pivot; set => R.Pivot = value; }
        public Vector2 sizeDelta { get => R.SizeDelta; set => R.SizeDelta = value; }

        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        public Vector3 anchoredPosition3D
        {
            get => localPosition;
            set => localPosition = value;
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        /// <summary>
        /// The size is always sizeDelta, whatever the anchors. In Unity that holds only when
        /// anchorMin equals anchorMax, because stretched anchors add part of the parent's size.
        /// </summary>
        public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public Camera worldCamera { get; set; }

        /// <summary>
        /// Does nothing here, since there is no canvas to update.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// Screen-space UI: the canvas is centred on the screen and a RectTransform's world
        /// position is in canvas pixels.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            // cam is ignored, and so are rotation and stretched anchors. The box is sizeDelta
            // times lossyScale, placed around the pivot at the rect's world position.
            if (rect == null) return false;
            Vector3 origin = rect.root.position;
            Vector2 p = new Vector2(screenPoint.x - Screen.width / 2f + origin.x, screenPoint.y - Screen.height / 2f + origin.y);
            Vector3 center = rect.position;
            Vector3 s = rect.lossyScale;
            Vector2 size = new Vector2(rect.sizeDelta.x * s.x, rect.sizeDelta.y * s.y);
            Vector2 min = new Vector2(center.x - size.x * rect.pivot.x, center.y - size.y * rect.pivot.y);
            return p.x >= min.x && p.x <= min.x + size.x && p.y >= min.y && p.y <= min.y + size.y;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
    }

    public static class ColorUtility
    {
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = Color.white;
            // Only "#" followed by six or eight hex digits parses, and on failure the colour is
            // white. Unity also accepts #RGB, #RGBA and colour names such as red.
            if (string.IsNullOrEmpty(htmlString) || htmlString[0] != '#') return false;
            string hex = htmlString.Substring(1);
            if (hex.Length == 6) hex += "FF";
            if (hex.Length != 8 || !uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out uint v)) return false;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }

    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed class CanvasRenderer : Component
    {
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
    }
}

namespace UnityEngine.UI
{
    public enum HorizontalWrapMode
    {
        Wrap, Overflow
    }

    public enum VerticalWrapMode
    {
        Truncate, Overflow
    }

    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Material material { get; set; }

    }

    public class MaskableGraphic : Graphic
    {
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool supportRichText { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float fillAmount { get; set; } = 1f;
        public bool preserveAspect { get; set; }

        public enum Type
        {
            Simple, Sliced, Tiled, Filled
        }

        public enum FillMethod
        {
            Horizontal, Vertical, Radial90, Radial180, Radial360
        }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public struct Navigation
    {
        public Mode mode { get; set; }

        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };

        [Flags]
        public enum Mode
        {
            None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4
        }
    }

    public class Selectable : Behaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
    }

    public class Button : Selectable
    {
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public sealed class ButtonClickedEvent : UnityEvent
        {
        }
    }

    public sealed class Mask : Behaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public sealed class RectMask2D : Behaviour
    {
    }

    public sealed class ScrollRect : Behaviour
    {
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;

        public enum MovementType
        {
            Unrestricted, Elastic, Clamped
        }
    }

    public abstract class LayoutGroup : Behaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    public sealed class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public sealed class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public sealed class ContentSizeFitter : Behaviour
    {
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }

        public enum FitMode
        {
            Unconstrained, MinSize, PreferredSize
        }
    }

    public sealed class LayoutElement : Behaviour
    {
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Does nothing; Unity recalculates the layout under layoutRoot at once.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }

    public sealed class CanvasScaler : Behaviour
    {
        public ScaleMode uiScaleMode { get; set; }
        public float scaleFactor { get; set; } = 1f;

        public enum ScaleMode
        {
            ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize
        }
    }

    public sealed class GraphicRaycaster : Behaviour
    {
    }

    public sealed class VertexHelper
    {
        private readonly List<UIVertex> _vertices = new List<UIVertex>();

        /// <summary>
        /// No method here adds vertices, so the count stays zero and any index given to
        /// PopulateUIVertex or SetUIVertex throws. Unity's VertexHelper holds the mesh being built.
        /// </summary>
        public int currentVertCount => _vertices.Count;

        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = _vertices[i];
        public void SetUIVertex(UIVertex vertex, int i) => _vertices[i] = vertex;
        public void Clear() => _vertices.Clear();
    }

    public abstract class BaseMeshEffect : Behaviour
    {
        protected BaseMeshEffect() { }

        protected BaseMeshEffect(IntPtr pointer) : base(pointer) { }

        public abstract void ModifyMesh(VertexHelper vh);

        public bool IsActive() => isActiveAndEnabled;
    }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);

        /// <summary>
        /// Adds no vertices. Unity's Shadow copies the mesh, offset by effectDistance and tinted
        /// with effectColor, and Outline inherits this empty body.
        /// </summary>
        public override void ModifyMesh(VertexHelper vh) { }
    }

    public class Outline : Shadow
    {
    }
}
