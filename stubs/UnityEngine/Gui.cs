// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, Event, Font ...): lays nothing out, records the controls drawn (engine not available here)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine;

/// <summary>
/// Nothing is laid out or drawn: each control is only recorded. Buttons, text fields and sliders
/// react to clicks queued by label and matched in a mouse-up pass, never to a pointer position as
/// in Unity.
/// </summary>
public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
public enum TextAnchor { MiddleLeft = 3, MiddleCenter = 4 }
public enum FontStyle { Bold = 1 }

public sealed class Event
{
    public static Event current { get; set; }
    public EventType type { get; set; }
    public EventType rawType { get; internal set; }
    public KeyCode keyCode { get; set; }
    public int button { get; set; }
    public Vector2 mousePosition { get; set; }
    public bool isMouse => type is EventType.MouseDown or EventType.MouseUp or EventType.MouseMove or EventType.MouseDrag;
    public bool isKey => type is EventType.KeyDown or EventType.KeyUp;
    internal Event(EventType t) { type = rawType = t; mousePosition = new Vector2(-1000f, -1000f); }
    public void Use() { if (type is EventType.Repaint or EventType.Layout) return; type = EventType.Used; }
}

public sealed class ExitGUIException : Exception
{
    internal ExitGUIException() { }
}

public class GUIContent
{
    public static GUIContent none => new("");
    public string text { get; set; } = "";
    public string tooltip { get; set; } = "";
    public GUIContent(string text) { this.text = text ?? ""; }
    public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
}

public sealed class GUIStyleState
{
    public Texture2D background { get; set; }
    public Color textColor { get; set; } = Color.black;
    internal GUIStyleState Copy() => new() { background = background, textColor = textColor };
}

public sealed class GUIStyle
{
    public static GUIStyle none => new() { name = "none" };
    public string name { get; set; } = "";
    public GUIStyleState normal { get; set; } = new();
    public GUIStyleState hover { get; set; } = new();
    public GUIStyleState active { get; set; } = new();
    public GUIStyleState focused { get; set; } = new();
    public GUIStyleState onNormal { get; set; } = new();
    public GUIStyleState onHover { get; set; } = new();
    public GUIStyleState onActive { get; set; } = new();
    public GUIStyleState onFocused { get; set; } = new();
    public RectOffset border { get; set; } = new();
    public RectOffset margin { get; set; } = new();
    public RectOffset padding { get; set; } = new();
    public Font font { get; set; }
    public int fontSize { get; set; }
    public FontStyle fontStyle { get; set; }
    public TextAnchor alignment { get; set; }
    public bool wordWrap { get; set; }
    public float fixedWidth { get; set; }
    public float fixedHeight { get; set; }
    public bool stretchHeight { get; set; }
    public GUIStyle() { }
    public GUIStyle(GUIStyle other)
    {
        if (other is null) return;
        name = other.name;
        normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
        onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
        border = Copy(other.border); margin = Copy(other.margin); padding = Copy(other.padding);
        font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
        fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight; stretchHeight = other.stretchHeight;
    }
    static RectOffset Copy(RectOffset r) => r is null ? new RectOffset() : new RectOffset(r.left, r.right, r.top, r.bottom);

    float Size => fontSize > 0 ? fontSize : 13f;
    public float lineHeight => Mathf.Round(Size * 1.2f);
    float TextWidth(string s) => (s ?? "").Length * Size * 0.55f;
    public float CalcHeight(GUIContent content, float width)
    {
        if (fixedHeight > 0) return fixedHeight;
        float inner = Mathf.Max(1f, width - padding.horizontal);
        int lines = 0;
        foreach (var line in (content?.text ?? "").Split('\n'))
            lines += wordWrap ? Math.Max(1, Mathf.CeilToInt(TextWidth(line) / inner)) : 1;
        return lines * lineHeight + padding.vertical;
    }
    public override string ToString() => $"GUIStyle '{name}'";
}

public sealed class GUISkin : ScriptableObject
{
    public Font font { get; set; }
    public GUIStyle box { get; set; } = new() { name = "box" };
    public GUIStyle label { get; set; } = new() { name = "label", wordWrap = true };
    public GUIStyle button { get; set; } = new() { name = "button" };
    public GUIStyle toggle { get; set; } = new() { name = "toggle" };
    public GUIStyle window { get; set; } = new() { name = "window" };
    public GUIStyle textField { get; set; } = new() { name = "textfield" };
    public GUIStyle textArea { get; set; } = new() { name = "textarea" };
    public GUIStyle horizontalSlider { get; set; } = new() { name = "horizontalslider" };
    public GUIStyle horizontalSliderThumb { get; set; } = new() { name = "horizontalsliderthumb" };
    public GUIStyle verticalScrollbar { get; set; } = new() { name = "verticalscrollbar" };
    public GUIStyle verticalScrollbarThumb { get; set; } = new() { name = "verticalscrollbarthumb" };
    public GUIStyle verticalScrollbarUpButton { get; set; } = new() { name = "verticalscrollbarupbutton" };
    public GUIStyle verticalScrollbarDownButton { get; set; } = new() { name = "verticalscrollbardownbutton" };
    internal override Object CloneObject()
    {
        var s = (GUISkin)base.CloneObject();
        s.box = new(box); s.label = new(label); s.button = new(button); s.toggle = new(toggle); s.window = new(window);
        s.textField = new(textField); s.textArea = new(textArea); s.horizontalSlider = new(horizontalSlider); s.horizontalSliderThumb = new(horizontalSliderThumb);
        s.verticalScrollbar = new(verticalScrollbar); s.verticalScrollbarThumb = new(verticalScrollbarThumb);
        s.verticalScrollbarUpButton = new(verticalScrollbarUpButton); s.verticalScrollbarDownButton = new(verticalScrollbarDownButton);
        return s;
    }
}

public sealed class Font : Object
{
    static readonly string[] installed = { "Arial", "DejaVu Sans", "Liberation Sans", "Noto Sans", "Noto Sans CJK SC" };
    readonly string family;
    public Font(string name) { this.name = family = name; }
    public int fontSize { get; private set; } = 16;
    /// <summary>
    /// Returns a fixed list of names here, where Unity asks the operating system.
    /// </summary>
    public static string[] GetOSInstalledFontNames() => (string[])installed.Clone();
    public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new(fontname) { fontSize = size };
    // Latin, Greek, Cyrillic and common symbols in every font; CJK only in the CJK families.
    public bool HasCharacter(char c)
    {
        // Decided by range and family name alone, unlike Unity, which looks in the font itself.
        if (c < 0x0250 || (c >= 0x0370 && c < 0x0530) || (c >= 0x2000 && c < 0x2700)) return true;
        if ((c >= 0x3000 && c < 0x3040) || (c >= 0x4E00 && c < 0xA000) || (c >= 0xFF00 && c < 0xFFF0))
            return new[] { "CJK", "YaHei", "Hei", "SimSun", "PingFang", "Unicode" }.Any(k => family.Contains(k, StringComparison.OrdinalIgnoreCase));
        return false;
    }
}

public sealed class GuiControl
{
    public string Kind, Label, Value;
    public bool Enabled;
    public override string ToString() => $"{Kind} \"{Label}\"" + (Value != null ? $" = {Value}" : "") + (Enabled ? "" : " (disabled)");
}

// Records the controls of one OnGUI pass and answers the queued clicks.
internal static class GuiRecorder
{
    internal sealed class PendingClick { public string Label, Value; }
    internal static readonly List<PendingClick> Pending = new();
    internal static List<GuiControl> Current = new();
    static readonly List<string> captions = new();
    // The colour of the last texture drawn: a button without text over it is shown as that colour swatch.
    internal static Color? Fill;

    internal static void BeginPass() { Current = new List<GuiControl>(); captions.Clear(); Fill = null; }
    static bool Same(string a, string b) => a != null && b != null && (a == b || a.Trim() == b.Trim());

    // Records the control; returns the click aimed at it, if one is pending.
    internal static PendingClick Record(string kind, string text, string tooltip, string value, bool clickable)
    {
        List<string> names;
        string label;
        if (kind is "Slider" or "TextField")
        {
            names = captions.ToList();
            label = string.Join(" | ", captions.TakeLast(2));
            captions.Clear();
        }
        else
        {
            if (kind == "Button" && string.IsNullOrEmpty(text) && string.IsNullOrEmpty(tooltip) && Fill is Color c)
                text = "■ #" + ((Color32)c).r.ToString("X2") + ((Color32)c).g.ToString("X2") + ((Color32)c).b.ToString("X2");
            names = new List<string> { text, tooltip };
            label = text ?? "";
        }
        Fill = null;
        if (kind == "Label" && !string.IsNullOrWhiteSpace(text)) captions.Add(text);
        bool enabled = GUI.enabled;
        Current.Add(new GuiControl { Kind = kind, Label = label, Value = value, Enabled = enabled });
        if (!clickable || !enabled || Event.current?.rawType != EventType.MouseUp) return null;
        // A click with a value goes to a slider or text field only: a field named by its current text may follow a button of that text.
        var hit = Pending.FirstOrDefault(p => (p.Value == null || kind is "Slider" or "TextField")
            && (names.Any(n => Same(n, p.Label)) || Same(label, p.Label) || (kind == "TextField" && Same(value, p.Label))));
        if (hit != null) { Pending.Remove(hit); GUI.changed = true; }
        return hit;
    }
    internal static void ResetCaptions() => captions.Clear();
}

public sealed class GUILayoutOption { }

public static class GUI
{
    static GUISkin defaultSkin, current;
    public static GUISkin skin
    {
        get
        {
            if (!current)
            {
                if (!defaultSkin) defaultSkin = new GUISkin { name = "GameSkin", font = new Font("LegacyRuntime"), hideFlags = HideFlags.HideAndDontSave };
                current = defaultSkin;
            }
            return current;
        }
        set => current = value;
    }
    public static Color color { get; set; } = Color.white;
    public static bool enabled { get; set; } = true;
    public static bool changed { get; set; }
    public static int depth { get; set; }
    public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
    internal static void ResetState()
    {
        color = Color.white;
        enabled = true;
        changed = false;
        depth = 0;
        matrix = Matrix4x4.identity;
        current = null;
        GuiRecorder.ResetCaptions();
    }

    public static void Label(Rect r, string text, GUIStyle style) => GuiRecorder.Record("Label", text, null, null, false);
    /// <summary>
    /// The rect is ignored. The result is true only in the mouse-up pass that answers a queued
    /// click by this text or tooltip.
    /// </summary>
    public static bool Button(Rect r, GUIContent content, GUIStyle style) => GuiRecorder.Record("Button", content?.text, content?.tooltip, null, true) != null;
    internal static string EditText(string text, int maxLength)
    {
        var hit = GuiRecorder.Record("TextField", null, null, text ?? "", true);
        if (hit == null) return text;
        string v = hit.Value ?? "";
        return maxLength >= 0 && v.Length > maxLength ? v.Substring(0, maxLength) : v;
    }
    internal static float Slide(float value, float left, float right)
    {
        var hit = GuiRecorder.Record("Slider", null, null, value.ToString("R", CultureInfo.InvariantCulture), true);
        if (hit == null) return value;
        return Mathf.Clamp(float.Parse(hit.Value, CultureInfo.InvariantCulture), Mathf.Min(left, right), Mathf.Max(left, right));
    }
    public static void DrawTexture(Rect r, Texture image) => GuiRecorder.Fill = color;
    /// <summary>
    /// Only null clears keyboard focus here. Any other name does nothing, where Unity moves focus
    /// to the named control.
    /// </summary>
    public static void FocusControl(string name) { if (name == null) GUIUtility.keyboardControl = 0; }
}

public static class GUILayout
{
    public static GUILayoutOption Width(float w) => new();
    public static GUILayoutOption Height(float h) => new();
    public static GUILayoutOption MinWidth(float w) => new();
    public static GUILayoutOption ExpandWidth(bool e) => new();

    public static void Label(string text, params GUILayoutOption[] options) => Label(new GUIContent(text), GUI.skin.label, options);
    public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(new GUIContent(text), style, options);
    public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GuiRecorder.Record("Label", content?.text, content?.tooltip, null, false);
    public static bool Button(string text, params GUILayoutOption[] options) => Button(new GUIContent(text), GUI.skin.button, options);
    public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(new GUIContent(text), style, options);
    public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GuiRecorder.Record("Button", content?.text, content?.tooltip, null, true) != null;
    public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => GUI.EditText(text, maxLength);
    public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) => GUI.EditText(text, maxLength);
    public static float HorizontalSlider(float value, float left, float right, params GUILayoutOption[] options) => GUI.Slide(value, left, right);
    public static void Space(float pixels) { }
    public static void FlexibleSpace() { }
    public static void BeginHorizontal(params GUILayoutOption[] options) { }
    public static void EndHorizontal() { }
    public static void BeginArea(Rect r, GUIStyle style) { }
    public static void EndArea() { }
    /// <summary>
    /// Returns the scroll position unchanged, since nothing scrolls here.
    /// </summary>
    public static Vector2 BeginScrollView(Vector2 scroll, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) => scroll;
    public static void EndScrollView() { }
}

public static class GUILayoutUtility
{
    /// <summary>
    /// A rect at the origin here, not one placed by layout as in Unity.
    /// </summary>
    public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new(0f, 0f, width, height);
    public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => default;
}

public static class GUIUtility
{
    public static int hotControl { get; set; }
    public static int keyboardControl { get; set; }
    /// <summary>
    /// A plain string here, not the system clipboard.
    /// </summary>
    public static string systemCopyBuffer { get; set; } = "";
    public static void ExitGUI() => throw new ExitGUIException();
}
