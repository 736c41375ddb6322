// Stand-in for TextMeshPro (TMPro: TMP_Text, TextMeshProUGUI, TMP_FontAsset and the option enums):
// text components keep their settings; DisplayedText is what the dump shows (rich-text tags removed).
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro;

public enum TextAlignmentOptions
{
    TopLeft = 257,
    Top = 258,
    TopRight = 260,
    Left = 513,
    Center = 514,
    Right = 516,
    BottomLeft = 1025,
    Bottom = 1026,
    BottomRight = 1028,
}

[System.Flags]
public enum FontStyles
{
    Normal = 0,
    Bold = 1,
    Italic = 2,
    Underline = 4,
    LowerCase = 8,
    UpperCase = 16,
    SmallCaps = 32,
    Strikethrough = 64,
}

/// <summary>A font asset: only its name matters here.</summary>
public class TMP_FontAsset : ScriptableObject
{
}

public abstract class TMP_Text : MaskableGraphic
{
    private static readonly Regex Tags = new(
        @"<(/?(b|i|u|s|size|color|alpha|mark|sup|sub|font|material|align|cspace|indent|link|lowercase|uppercase|allcaps|smallcaps|nobr|voffset|width|style|pos|line-height|margin|mspace|rotate)(=[^<>]*)?|#[0-9a-fA-F]{3,8})>",
        RegexOptions.IgnoreCase);

    public string text = "";
    public TMP_FontAsset font;
    public Material fontSharedMaterial;
    public float fontSize = 36f;
    public float fontSizeMin = 18f;
    public float fontSizeMax = 72f;
    public bool enableAutoSizing;
    public FontStyles fontStyle = FontStyles.Normal;
    public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
    public bool richText = true;

    /// <summary>Stand-in: the text as it reads on screen (tags applied, case styles applied).</summary>
    public string DisplayedText()
    {
        var s = text ?? "";
        if (richText)
        {
            s = Regex.Replace(s, "<br>", "\n", RegexOptions.IgnoreCase);
            s = Tags.Replace(s, "");
        }

        if ((fontStyle & FontStyles.UpperCase) != 0)
        {
            s = s.ToUpperInvariant();
        }
        else if ((fontStyle & FontStyles.LowerCase) != 0)
        {
            s = s.ToLowerInvariant();
        }

        return s;
    }
}

public class TextMeshProUGUI : TMP_Text
{
}
