// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUISkin, GUIContent, GUIUtility): nothing is
// rendered; each OnGUI pass records what it draws (kind, rect, text) for StandInEngine.DumpScreen, and
// GUI.Button returns true on the pass after StandInEngine.Click named its text.
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>
/// Draw calls ignore their style, GUI.color and GUI.depth, and only append a kind, rect and text to
/// GUI.Drawn. A GUI.Button returns true when its text equals the armed text while GUI.enabled
/// holds. Unity instead renders with the style and reports a mouse release inside the rect.
/// </summary>
public enum TextAnchor
{
    UpperLeft,
    UpperCenter,
    UpperRight,
    MiddleLeft,
    MiddleCenter,
    MiddleRight,
    LowerLeft,
    LowerCenter,
    LowerRight,
}

public enum FontStyle
{
    Normal,
    Bold,
    Italic,
    BoldAndItalic,
}

public class GUIStyleState
{
    public Color textColor { get; set; } = Color.black;
    public Texture2D background { get; set; }
}

public class GUIStyle
{
    public GUIStyle() { }

    public GUIStyle(GUIStyle other)
    {
        name = other.name;
        fontSize = other.fontSize;
        fontStyle = other.fontStyle;
        alignment = other.alignment;
        wordWrap = other.wordWrap;
        richText = other.richText;
        normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
    }

    public string name { get; set; } = "";
    public int fontSize { get; set; }
    public FontStyle fontStyle { get; set; }
    public TextAnchor alignment { get; set; }
    public bool wordWrap { get; set; }
    public bool richText { get; set; } = true;
    public GUIStyleState normal { get; set; } = new();
}

public class GUIContent
{
    public GUIContent() { }

    public GUIContent(string text) => this.text = text;

    public string text { get; set; } = "";
}

public sealed class GUISkin : ScriptableObject
{
    public GUIStyle label { get; set; } = new() { name = "label", wordWrap = true, normal = new() { textColor = Color.white } };
    public GUIStyle box { get; set; } = new() { name = "box", alignment = TextAnchor.UpperCenter, normal = new() { textColor = Color.white } };
    public GUIStyle button { get; set; } = new() { name = "button", alignment = TextAnchor.MiddleCenter, normal = new() { textColor = Color.white } };
}

public static class GUI
{
    /// <summary>What the current OnGUI pass has drawn.</summary>
    internal static readonly List<(string Kind, Rect Rect, string Text)> Drawn = new();

    /// <summary>The button text StandInEngine.Click asked for; used up by the next OnGUI pass.</summary>
    internal static string Armed;

    public static GUISkin skin { get; set; } = new();
    public static Color color { get; set; } = Color.white;
    public static int depth { get; set; }
    public static bool enabled { get; set; } = true;

    public static void Label(Rect position, string text) => Label(position, text, skin.label);
    public static void Label(Rect position, GUIContent content) => Label(position, content.text, skin.label);
    public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(("label", position, text));

    public static void Box(Rect position, string text) => Box(position, text, skin.box);
    public static void Box(Rect position, string text, GUIStyle style) => Drawn.Add(("box", position, text));

    public static bool Button(Rect position, string text) => Button(position, text, skin.button);

    public static bool Button(Rect position, string text, GUIStyle style)
    {
        Drawn.Add(("gui button", position, text));
        // Clearing Armed means only the first button drawn with the matching text in a pass
        // returns true, and the rect plays no part.
        if (enabled && Armed != null && Armed == text)
        {
            Armed = null;
            return true;
        }
        return false;
    }
}

public static class GUIUtility
{
    /// <summary>The clipboard.</summary>
    public static string systemCopyBuffer { get; set; } = "";
}
