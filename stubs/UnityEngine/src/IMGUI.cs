// Stand-in for the Unity engine: immediate-mode GUI. Nothing is drawn; every control returns what
// it was given (text, toggle, slider, scroll position), and a button returns true (a toggle flips)
// only for a click the host set (Engine.ClickButton); the focused (or else the next) text field takes the text a
// host typed (Engine.TypeText), the slider under a named label the value a host set
// (Engine.Slide). Event.current carries the pass (Layout, input, Repaint).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Every control goes through GUI.Show, Clicked, Typed or Slid, which share the static pending
    /// click, text and slider value that a host sets beforehand. Each pending input is used up by
    /// the first matching control drawn outside a Layout pass. The texts shown during Repaint
    /// collect in s_Shown, which nothing here ever clears.
    /// </summary>
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12,
    }

    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class Event
    {
        private EventType m_Type;

        public static Event current { get; set; }

        public EventType type { get => m_Type; set => m_Type = value; }
        public EventType rawType { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public bool shift { get; set; }

        public void Use() => m_Type = EventType.Used;
    }

    public class Font : Object { }

    public sealed class GUILayoutOption
    {
        internal readonly string m_Kind;
        internal readonly float m_Value;
        internal GUILayoutOption(string kind, float value) { m_Kind = kind; m_Value = value; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
        public Texture2D background { get; set; }
    }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent("");

        public GUIContent() : this("") { }
        public GUIContent(string text) : this(text, null, "") { }
        public GUIContent(string text, string tooltip) : this(text, null, tooltip) { }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text; this.image = image; this.tooltip = tooltip; }

        public string text { get; set; }
        public Texture image { get; set; }
        public string tooltip { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        /// <summary>
        /// The GUIStyleState and RectOffset objects are shared by reference, so changing the copy's
        /// normal.textColor or padding changes the source style too, unlike Unity, whose copy is
        /// independent.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = other.normal; hover = other.hover; focused = other.focused; onNormal = other.onNormal;
            padding = other.padding; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
        }

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }

        private float LineHeight => (fontSize > 0 ? fontSize : 13) * 1.3f;
        private float CharWidth => (fontSize > 0 ? fontSize : 13) * 0.55f;

        /// <summary>An estimate from the character count and font size (no font is loaded).</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = (content?.text ?? "").Split('\n');
            float width = 0f;
            foreach (var line in lines) width = Math.Max(width, line.Length * CharWidth);
            return new Vector2(width + padding.horizontal, lines.Length * LineHeight + padding.vertical);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            var lines = (content?.text ?? "").Split('\n');
            float inner = Math.Max(1f, width - padding.horizontal);
            int count = 0;
            foreach (var line in lines)
                count += wordWrap ? Math.Max(1, (int)Math.Ceiling(line.Length * CharWidth / inner)) : 1;
            return count * LineHeight + padding.vertical;
        }
    }

    public class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter };
        public GUIStyle textField { get; set; } = new GUIStyle();
    }

    public class GUI
    {
        internal static string s_PendingClick, s_PendingText;
        internal static readonly System.Collections.Generic.List<string> s_Shown = new System.Collections.Generic.List<string>();

        /// <summary>Nothing is drawn, but the texts of the Repaint pass are kept: what the screen would show.</summary>
        internal static void Show(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            s_LastText = text;
            if (Event.current?.type == EventType.Repaint) s_Shown.Add(text);
        }
        private static string s_FocusedControl = "", s_NextControlName, s_LastText = "";
        internal static string s_PendingSlider;
        internal static float s_PendingSliderValue;

        public static GUISkin skin { get; set; } = new GUISkin();
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static int depth { get; set; }

        internal static void ResetForCall()
        {
            enabled = true;
            color = contentColor = backgroundColor = Color.white;
            matrix = Matrix4x4.identity;
        }

        /// <summary>True once for the button whose text the host clicked, outside the Layout pass.</summary>
        internal static bool Clicked(string text)
        {
            Show(text);
            if (s_PendingClick == null || text != s_PendingClick || !enabled || Event.current?.type == EventType.Layout) return false;
            s_PendingClick = null;
            return true;
        }

        /// <summary>
        /// The text the host typed goes into the text field that has the keyboard (the one named
        /// as the focused control) or, while no named control has it, into the next text field
        /// drawn outside the Layout pass.
        /// </summary>
        internal static string Typed(string text)
        {
            Show(text);
            string name = s_NextControlName;
            s_NextControlName = null;
            if (s_PendingText == null || !enabled || Event.current?.type == EventType.Layout
                || s_FocusedControl.Length > 0 && name != s_FocusedControl) return text;
            text = s_PendingText;
            s_PendingText = null;
            return text;
        }

        public static bool Button(Rect position, string text) => Clicked(text);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Clicked(content?.text);
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style) => Clicked(content?.text) != value;
        /// <summary>
        /// maxLength is ignored, so typed text is never cut to that length, unlike Unity, which
        /// truncates the field's text to maxLength.
        /// </summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => Typed(text);
        public static void Label(Rect position, string text) => Show(text);
        public static void Label(Rect position, string text, GUIStyle style) => Show(text);
        public static void Label(Rect position, GUIContent content) => Show(content?.text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Show(content?.text);
        public static void Box(Rect position, string text) => Show(text);
        public static void Box(Rect position, string text, GUIStyle style) => Show(text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Show(content?.text);
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void BeginGroup(Rect position) { }
        public static void EndGroup() { }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;
        public static void EndScrollView() { }
        /// <summary>The slider drawn under the last text that starts with the label the host named (Engine.Slide) takes the host's value once.</summary>
        internal static float Slid(float value, float leftValue, float rightValue)
        {
            if (s_PendingSlider == null || !enabled || Event.current?.type == EventType.Layout
                || !s_LastText.StartsWith(s_PendingSlider, StringComparison.Ordinal)) return value;
            s_PendingSlider = null;
            return Mathf.Clamp(s_PendingSliderValue, Math.Min(leftValue, rightValue), Math.Max(leftValue, rightValue));
        }

        public static void SetNextControlName(string name) => s_NextControlName = name;
        public static void FocusControl(string name) => s_FocusedControl = name ?? "";
        public static string GetNameOfFocusedControl() => s_FocusedControl;
    }

    public class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption("width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("height", height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption("minWidth", minWidth);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("expandWidth", expand ? 1 : 0);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("expandHeight", expand ? 1 : 0);

        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Clicked(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Clicked(text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.Clicked(text) != value;
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Clicked(text) != value;
        /// <summary>Each tab is a button: the one the host clicked is selected.</summary>
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options)
        {
            for (int i = 0; i < texts.Length; i++)
                if (GUI.Clicked(texts[i])) selected = i;
            return selected;
        }
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => GUI.Typed(text);
        public static string TextArea(string text, params GUILayoutOption[] options) => GUI.Typed(text);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => GUI.Slid(value, leftValue, rightValue);
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Show(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Show(text);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => GUI.Show(content?.text);
        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Show(content?.text);
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
    }

    public class GUILayoutUtility
    {
        private static Rect s_Last;

        private static Rect Sized(float width, float height, GUILayoutOption[] options)
        {
            foreach (var o in options ?? Array.Empty<GUILayoutOption>())
            {
                if (o.m_Kind == "width") width = o.m_Value;
                else if (o.m_Kind == "height") height = o.m_Value;
            }
            // The rect always starts at the origin, unlike Unity, where layout gives each rect its
            // position in the current group.
            return s_Last = new Rect(0f, 0f, width, height);
        }

        public static Rect GetLastRect() => s_Last;
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            var size = (style ?? GUI.skin.label).CalcSize(content);
            return Sized(size.x, size.y, options);
        }
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => Sized(width, height, options);
        /// <summary>
        /// Only the minimum width and height are used here, and no layout picks a size between the
        /// minimum and maximum.
        /// </summary>
        public static Rect GetRect(float minWidth, float maxWidth, float minHeight, float maxHeight, params GUILayoutOption[] options)
            => Sized(minWidth, minHeight, options);
    }

    public class GUIUtility
    {
        private static int s_NextControlId;

        public static int hotControl { get; set; }
        private static int s_KeyboardControl;

        /// <summary>Setting 0 takes the keyboard from every control, the named one too.</summary>
        public static int keyboardControl
        {
            get => s_KeyboardControl;
            set { s_KeyboardControl = value; if (value == 0) GUI.FocusControl(null); }
        }
        /// <summary>
        /// The counter never resets, so the same control gets a new id on every call, unlike Unity,
        /// which restarts ids on each GUI pass so a control keeps one id from Layout to Repaint.
        /// </summary>
        public static int GetControlID(FocusType focus) => ++s_NextControlId;
        public static int GetControlID(int hint, FocusType focusType, Rect rect) => ++s_NextControlId;
        /// <summary>
        /// The point comes back unchanged, while Unity adds the current group offset and applies
        /// GUI.matrix.
        /// </summary>
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => guiPoint;
        /// <summary>
        /// Nothing happens in this stub, unlike Unity, where this call rotates GUI.matrix around
        /// the pivot.
        /// </summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) { }
    }
}
