// Stand-in for the engine (UnityEngine): only the members the plug-in calls; no rendering, physics or game logic.
// GUI and GUILayout record each drawn label and button text; a button returns true when the host's script clicks it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 ,
        R8,
        BC4,
}

    public class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        public static Texture2D whiteTexture { get; } = Filled(Color.white);
        public static Texture2D blackTexture { get; } = Filled(Color.black);
        static Texture2D Filled(Color c) { var t = new Texture2D(4, 4); for (int i = 0; i < t.pixels.Length; i++) t.pixels[i] = c; return t; }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        /// <summary>
        /// Coordinates out of range are always clamped here, whatever wrapMode says; Unity repeats
        /// them when the mode is Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public void SetPixels(Color[] colors) { Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length)); }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < Math.Min(colors.Length, pixels.Length); i++) pixels[i] = colors[i]; }
        public void Apply() { }
        public void Apply(bool mips, bool noLongerReadable = false) { }
        /// <summary>
        /// Only checks that bytes were given: nothing is decoded and the size stays as it was,
        /// whereas Unity decodes PNG or JPG data, resizes the texture and returns false on bad
        /// data.
        /// </summary>
        public bool LoadImage(byte[] data) => data != null && data.Length > 0;
            /// <summary>
            /// This constructor stores no size and no pixel buffer, so width and height stay 0,
            /// unlike Unity, which creates a texture of the given size.
            /// </summary>
            public Texture2D(int p0, int p1, object p2, bool p3, bool p4) { }
        public global::UnityEngine.Color[] GetPixels(int x, int y, int blockWidth, int blockHeight) { var block = new global::UnityEngine.Color[blockWidth * blockHeight]; for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) block[j * blockWidth + i] = GetPixel(x + i, y + j); return block; }
        /// <summary>
        /// ReadPixels and LoadRawTextureData ignore their input and GetPixels32 gives an empty
        /// array, while Unity copies screen pixels in, loads the raw bytes and returns width times
        /// height colours.
        /// </summary>
        public void ReadPixels(global::UnityEngine.Rect p0, int p1, int p2, bool p3) { }
        public global::UnityEngine.Color32[] GetPixels32() { return global::System.Array.Empty<global::UnityEngine.Color32>(); }
        public void LoadRawTextureData(byte[] p0) { }
    }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public string[] fontNames => new[] { name };
        public bool HasCharacter(char c) => true;
        public static Font CreateDynamicFontFromOSFont(string name, int size) => new Font(name);
        public static Font CreateDynamicFontFromOSFont(string[] names, int size) => new Font(names != null && names.Length > 0 ? names[0] : null);
        public static string[] GetOSInstalledFontNames() => new string[0];
    }

    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip, Ellipsis }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIStyleState { public Color textColor = Color.white; public Texture2D background; }

    public class GUIContent
    {
        public string text = "", tooltip = "";
        public Texture image;
        public static GUIContent none => new GUIContent("");
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, string tooltip) : this(text) { this.tooltip = tooltip ?? ""; }
        public GUIContent(string text, Texture image) : this(text) { this.image = image; }
        public GUIContent(string text, Texture image, string tooltip) : this(text, tooltip) { this.image = image; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(GUIContent source) : this(source.text, source.image, source.tooltip) { }
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap; alignment = other.alignment;
            clipping = other.clipping; richText = other.richText; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight; imagePosition = other.imagePosition; contentOffset = other.contentOffset;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            overflow = new RectOffset(other.overflow.left, other.overflow.right, other.overflow.top, other.overflow.bottom);
            foreach (var (to, from) in new[] { (normal, other.normal), (hover, other.hover), (active, other.active), (focused, other.focused), (onNormal, other.onNormal), (onHover, other.onHover), (onActive, other.onActive), (onFocused, other.onFocused) }) { to.textColor = from.textColor; to.background = from.background; }
        }
        public static GUIStyle none => new GUIStyle();
        public string name { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; }
        public bool stretchHeight { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public float lineHeight => Size;
        int Size => fontSize > 0 ? fontSize : 13;
        /// <summary>A fixed-advance estimate: 0.55 of the font size per character, one line per newline.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (content?.text ?? "").Split('\n');
            // Example: fontSize 0 counts as 13, so "abcd" is 4 * 13 * 0.55 = 28.6 wide and 13 *
            // 1.2 = 15.6 tall before padding; Unity measures real glyphs.
            float width = lines.Max(l => l.Length) * Size * 0.55f + padding.horizontal;
            float height = lines.Length * Size * 1.2f + padding.vertical;
            return new Vector2(fixedWidth > 0 ? fixedWidth : width, fixedHeight > 0 ? fixedHeight : height);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            string text = content?.text ?? "";
            float perLine = Math.Max(1f, (width - padding.horizontal) / (Size * 0.55f));
            // With wordWrap each line takes at least one row; at width 100, size 13 and no
            // padding, perLine is about 13.99, so a 30-character line takes 3 rows, 46.8 high.
            int lines = wordWrap ? text.Split('\n').Sum(l => Math.Max(1, (int)Math.Ceiling(l.Length / perLine))) : text.Split('\n').Length;
            return lines * Size * 1.2f + padding.vertical;
        }
        public void CalcMinMaxWidth(GUIContent content, out float min, out float max) { min = max = CalcSize(content).x; }
    }

    public sealed class GUISkin : Object
    {
        public Font font { get; set; }
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true };
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle toggle { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
        public GUIStyle textArea { get; set; } = new GUIStyle();
        public GUIStyle window { get; set; } = new GUIStyle();
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle();
        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbarThumb { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbarUpButton { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbarDownButton { get; set; } = new GUIStyle();
        public GUIStyle horizontalScrollbar { get; set; } = new GUIStyle();
        public GUIStyle scrollView { get; set; } = new GUIStyle();
        public GUISettings settings { get; } = new GUISettings();
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12, Ignore = 11 }
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8 }

    public sealed class Event
    {
        /// <summary>Set by the host for each OnGUI pass.</summary>
        public static Event current { get; set; } = new Event { type = EventType.Repaint };
        public EventType type { get; set; }
        public EventType rawType => type;
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isMouse => type <= EventType.MouseDrag;
        public void Use() { type = EventType.Used; }
        /// <summary>
        /// Only a bare key name is parsed, ignoring case, and anything else gives KeyCode.None;
        /// Unity also reads modifier prefixes such as ^ or # and sets modifiers.
        /// </summary>
        public static Event KeyboardEvent(string key) => new Event { type = EventType.KeyDown, keyCode = Enum.TryParse(key, true, out KeyCode k) ? k : KeyCode.None };
    }

    public sealed class ExitGUIException : Exception { }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        public static void ExitGUI() => throw new ExitGUIException();
        public static Vector2 GUIToScreenPoint(Vector2 p) => GUI.matrix.MultiplyPoint(p);
        public static Vector2 ScreenToGUIPoint(Vector2 p) => GUI.matrix.inverse.MultiplyPoint(p);
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivot) =>
            GUI.matrix = Matrix4x4.TRS(pivot, Quaternion.identity, new Vector3(scale.x, scale.y, 1)) * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one) * GUI.matrix;
    }

    public static class GUI
    {
        /// <summary>Each label, box, button and field text drawn since the host last cleared it.</summary>
        public static readonly List<string> Drawn = new List<string>();
        static readonly List<string> clicks = new List<string>();
        /// <summary>Host script: the next button whose text or tooltip equals this returns true once.</summary>
        public static void Click(string label) => clicks.Add(label);
        public static IReadOnlyList<string> PendingClicks => clicks;
        static string focusName = "";
        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static string tooltip { get; set; } = "";
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        internal static void Record(string kind, GUIContent content)
        {
            string text = content?.text ?? "";
            // An entry needs text or a tooltip, so an image-only label is never listed; text wins,
            // and a tooltip alone is shown in brackets.
            if (text.Length == 0 && string.IsNullOrEmpty(content?.tooltip)) return;
            Drawn.Add(kind + ": " + (text.Length > 0 ? text : "(" + content.tooltip + ")"));
        }
        internal static bool Pressed(GUIContent content)
        {
            Record("button", content);
            // Unlike Unity, which answers mouse clicks, a press comes from the host's queue; it is
            // recorded even when disabled, and no click is spent in a Layout pass, so a later pass
            // can take it.
            if (!enabled || Event.current == null || Event.current.type == EventType.Layout) return false;
            // The first non-empty queued label equal to the text, the tooltip or one whole line of
            // a multi-line text matches; only that entry is removed, so a label queued twice
            // clicks twice.
            int i = clicks.FindIndex(c => c.Length > 0 && (c == content?.text || c == content?.tooltip || (content?.text?.Split((char)10).Contains(c) ?? false)));
            if (i < 0) return false;
            clicks.RemoveAt(i); changed = true;
            return true;
        }
        public static void Label(Rect r, string text) => Record("label", new GUIContent(text));
        public static void Label(Rect r, string text, GUIStyle style) => Record("label", new GUIContent(text));
        public static void Label(Rect r, GUIContent content) => Record("label", content);
        public static void Label(Rect r, Texture image, GUIStyle style) => Record("label", new GUIContent { image = image });
        public static void Label(Rect r, GUIContent content, GUIStyle style) => Record("label", content);
        public static void Box(Rect r, string text) => Record("box", new GUIContent(text));
        public static void Box(Rect r, string text, GUIStyle style) => Record("box", new GUIContent(text));
        public static void Box(Rect r, GUIContent content, GUIStyle style) => Record("box", content);
        public static bool Button(Rect r, string text) => Pressed(new GUIContent(text));
        public static bool Button(Rect r, string text, GUIStyle style) => Pressed(new GUIContent(text));
        public static bool Button(Rect r, GUIContent content) => Pressed(content);
        public static bool Button(Rect r, GUIContent content, GUIStyle style) => Pressed(content);
        public static bool Toggle(Rect r, bool value, string text) => Pressed(new GUIContent(text)) ? !value : value;
        public static string TextField(Rect r, string text) => TextField(r, text, int.MaxValue);
        /// <summary>
        /// Returns the text unchanged, as no typing reaches it; Unity returns the edited text.
        /// </summary>
        public static string TextField(Rect r, string text, int maxLength) { Record("field", new GUIContent(text)); return text; }
        /// <summary>
        /// Sliders and scroll views hand back the value they were given, since no dragging is
        /// simulated here, unlike Unity.
        /// </summary>
        public static float HorizontalSlider(Rect r, float value, float min, float max) => value;
        public static float HorizontalSlider(Rect r, float value, float min, float max, GUIStyle slider, GUIStyle thumb) => value;
        public static void DrawTexture(Rect r, Texture t) { }
        public static void DrawTexture(Rect r, Texture t, ScaleMode mode) { }
        public static void DrawTexture(Rect r, Texture t, ScaleMode mode, bool alphaBlend) { }
        public static void DrawTexture(Rect r, Texture t, ScaleMode mode, bool alphaBlend, float aspect) { }
        public static void DrawTextureWithTexCoords(Rect r, Texture t, Rect uv) { }
        public static void DrawTextureWithTexCoords(Rect r, Texture t, Rect uv, bool alphaBlend) { }
        public static void BeginGroup(Rect r) { }
        public static void EndGroup() { }
        public static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view) => scroll;
        public static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view, bool h, bool v) => scroll;
        public static void EndScrollView() { }
        public static void SetNextControlName(string name) { }
        public static void FocusControl(string name) { focusName = name ?? ""; }
        public static string GetNameOfFocusedControl() => focusName;
    }

    public sealed class GUILayoutOption
    {
        internal readonly string Kind; internal readonly object Value;
        internal GUILayoutOption(string kind, object value) { Kind = kind; Value = value; }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float w) => new GUILayoutOption("width", w);
        public static GUILayoutOption Height(float h) => new GUILayoutOption("height", h);
        public static GUILayoutOption MinWidth(float w) => new GUILayoutOption("minWidth", w);
        public static GUILayoutOption MaxWidth(float w) => new GUILayoutOption("maxWidth", w);
        public static GUILayoutOption MinHeight(float h) => new GUILayoutOption("minHeight", h);
        public static GUILayoutOption ExpandWidth(bool e) => new GUILayoutOption("expandWidth", e);
        public static GUILayoutOption ExpandHeight(bool e) => new GUILayoutOption("expandHeight", e);
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Record("label", new GUIContent(text));
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record("label", new GUIContent(text));
        public static void Label(GUIContent content, params GUILayoutOption[] options) => GUI.Record("label", content);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Record("label", content);
        public static void Box(string text, params GUILayoutOption[] options) => GUI.Record("box", new GUIContent(text));
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Pressed(new GUIContent(text));
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Pressed(new GUIContent(text));
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Pressed(content);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.Pressed(new GUIContent(text)) ? !value : value;
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Pressed(new GUIContent(text)) ? !value : value;
        public static string TextField(string text, params GUILayoutOption[] options) => GUI.TextField(default, text);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => GUI.TextField(default, text, maxLength);
        public static float HorizontalSlider(float value, float min, float max, params GUILayoutOption[] options) => value;
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginArea(Rect r) { }
        public static void BeginArea(Rect r, GUIStyle style) { }
        public static void EndArea() { }
        public static Vector2 BeginScrollView(Vector2 scroll, params GUILayoutOption[] options) => scroll;
        public static Vector2 BeginScrollView(Vector2 scroll, GUIStyle style, params GUILayoutOption[] options) => scroll;
        public static void EndScrollView() { }
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// Rects here are fixed: GetLastRect is always 0,0,1,1 and the four-argument GetRect gives
        /// a zero rect, where Unity returns rects from its layout pass.
        /// </summary>
        public static Rect GetLastRect() => new Rect(0, 0, 1, 1);
        public static Rect GetRect(float width, float height) => new Rect(0, 0, width, height);
            public static global::UnityEngine.Rect GetRect(global::UnityEngine.GUIContent p0, global::UnityEngine.GUIStyle p1, global::UnityEngine.GUILayoutOption p2, global::UnityEngine.GUILayoutOption p3) { return default; }
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0, 0, width, height);
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }
    public abstract class BaseInputModule : UIBehaviour
    {
        public abstract void Process();
    }
    /// <summary>The one input module this stand-in has; Process does nothing but can be patched.</summary>
    public class StandaloneInputModule : BaseInputModule
    {
        public int Processed;
        /// <summary>
        /// Only counts calls so the host can see how often input was processed; Unity's module
        /// handles input events here.
        /// </summary>
        public override void Process() { Processed++; }

        public bool allowMouseInput;
}
    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();
        public GameObject currentSelectedGameObject { get; private set; }
        public bool sendNavigationEvents { get; set; } = true;
        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }
        void OnEnable() { if (current == null) current = this; }
        void OnDisable() { if (current == this) current = null; }
    }
}
