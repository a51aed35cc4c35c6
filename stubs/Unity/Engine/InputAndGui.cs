// Stand-in for Unity's Input, Event and IMGUI (GUI, GUIStyle, GUIUtility): only the members the
// plug-in calls. Input is fed by the host's typed keys, text and clicks; nothing is rendered,
// but the texts that OnGUI draws in the Repaint pass are kept so the host can print them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Delete = 127,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Home = 278,
        End = 279,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly List<Event> Events = new List<Event>();
        private static string _typed = "";

        public static Vector3 mousePosition { get; set; } = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);

        public static string inputString => _typed;

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        /// <summary>
        /// Held is never filled in this stub, so GetKey is true only in the frame a key was pressed
        /// or typed, whereas in Unity it stays true while the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => Held.Contains(key) || Down.Contains(key);

        public static bool GetMouseButtonDown(int button) => Down.Contains(KeyCode.Mouse0 + button);

        /// <summary>The host presses a key: down for the next frame, and a KeyDown event for OnGUI.</summary>
        public static void PressKey(KeyCode key)
        {
            Down.Add(key);
            char c = key == KeyCode.Return || key == KeyCode.KeypadEnter ? '\n' : key == KeyCode.Space ? ' ' : '\0';
            Events.Add(new Event { type = EventType.KeyDown, keyCode = key, character = c });
        }

        /// <summary>The host types text: one KeyDown event per character, and inputString.</summary>
        public static void TypeText(string text)
        {
            foreach (char ch in text)
            {
                KeyCode key = char.IsLetter(ch) ? KeyCode.A + (char.ToLowerInvariant(ch) - 'a')
                    : char.IsDigit(ch) ? KeyCode.Alpha0 + (ch - '0') : ch == ' ' ? KeyCode.Space : KeyCode.None;
                if (key != KeyCode.None) Down.Add(key);
                Events.Add(new Event { type = EventType.KeyDown, keyCode = KeyCode.None, character = ch });
            }
            _typed += text;
        }

        /// <summary>The host clicks at a screen point (origin bottom-left, as mousePosition).</summary>
        public static void Click(Vector2 screenPoint)
        {
            mousePosition = screenPoint;
            Down.Add(KeyCode.Mouse0);
            var gui = new Vector2(screenPoint.x, Screen.height - screenPoint.y);
            Events.Add(new Event { type = EventType.MouseDown, button = 0, mousePosition = gui });
            Events.Add(new Event { type = EventType.MouseUp, button = 0, mousePosition = gui });
        }

        internal static List<Event> TakeEvents()
        {
            var taken = Events.ToList();
            Events.Clear();
            return taken;
        }

        internal static void EndFrame()
        {
            Down.Clear();
            _typed = "";
        }
    }

    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        Used = 12
    }

    public enum EventModifiers
    {
        None = 0,
        Shift = 1,
        Control = 2,
        Alt = 4
    }

    public sealed class Event
    {
        public static Event current { get; set; }

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;

        public void Use() => type = EventType.Used;
    }

    public enum TextAnchor
    {
        UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight
    }

    public enum FontStyle
    {
        Normal, Bold, Italic, BoldAndItalic
    }

    public enum ScaleMode
    {
        StretchToFill, ScaleAndCrop, ScaleToFit
    }

    public enum TextClipping
    {
        Overflow, Clip
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset() { }

        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public sealed class GUIStyleState
    {
        public Color textColor = Color.white;
        public Texture2D background;
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }

        /// <summary>
        /// Copies only these fields: padding and margin start as new zero offsets, whereas Unity
        /// copies the whole style.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            clipping = other.clipping;
            font = other.font;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public Font font { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();

        /// <summary>
        /// Width is estimated as character count × font size × 0.55, using 13 when the size is
        /// unset, instead of being measured with the font as in Unity. For example, "Save" at size
        /// 20 gives 4 × 20 × 0.55 = 44 wide by 20 × 1.3 = 26 high.
        /// </summary>
        public Vector2 CalcSize(GUIContent content) =>
            new Vector2((content?.text?.Length ?? 0) * Math.Max(1, fontSize == 0 ? 13 : fontSize) * 0.55f, (fontSize == 0 ? 13 : fontSize) * 1.3f);

    }

    public sealed class GUIContent
    {
        public string text;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle { fontSize = 13 };
        public GUIStyle box { get; set; } = new GUIStyle { fontSize = 13 };
        public GUIStyle button { get; set; } = new GUIStyle { fontSize = 13 };
        public Font font { get; set; }
    }

    public static class GUI
    {
        private static readonly List<string> Drawing = new List<string>();
        private static List<string> _lastFrame = new List<string>();

        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; set; } = new GUISkin();

        /// <summary>The texts drawn by OnGUI in the last frame's Repaint pass, in drawing order.</summary>
        public static IReadOnlyList<string> DrawnTexts => _lastFrame;

        internal static void BeginFrame()
        {
            Drawing.Clear();
            matrix = Matrix4x4.identity;
            color = Color.white;
        }

        internal static void EndFrame() => _lastFrame = Drawing.ToList();

        private static void Record(string text)
        {
            if (Event.current != null && Event.current.type == EventType.Repaint && !string.IsNullOrEmpty(text) && color.a > 0.01f) Drawing.Add(text);
        }

        public static void Label(Rect position, string text) => Record(text);
        public static void Label(Rect position, string text, GUIStyle style) => Record(text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record(content?.text);
        public static void Box(Rect position, string text) => Record(text);
        public static void Box(Rect position, string text, GUIStyle style) => Record(text);
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }

        public static bool Button(Rect position, string text) => Button(position, text, skin.button);

        /// <summary>
        /// Returns true on any MouseUp inside the rect, even with no MouseDown before it, and
        /// ignores the style and GUI.enabled. In Unity the press must start on the button and the
        /// GUI must be enabled.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Record(text);
            Event e = Event.current;
            if (e != null && e.type == EventType.MouseUp && position.Contains(e.mousePosition))
            {
                e.Use();
                return true;
            }
            return false;
        }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// A plain string held in memory, not the system clipboard that Unity uses.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";

        /// <summary>
        /// The body is empty, so GUI.matrix is left unchanged, whereas Unity rotates it about the
        /// pivot.
        /// </summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
        }

    }
}
