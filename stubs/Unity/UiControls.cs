// Stand-in for Unity's uGUI widgets (UnityEngine.UI: Graphic, Image, RawImage, Selectable, Button):
// they keep what they would draw; Button.onClick runs when StandInUi.Click picks the button.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

[RequireComponent(typeof(RectTransform))]
public abstract class Graphic : UIBehaviour
{
    public Color color = Color.white;
    public bool raycastTarget = true;

    public RectTransform rectTransform => transform as RectTransform;
}

public abstract class MaskableGraphic : Graphic
{
}

public class Image : MaskableGraphic
{
    public enum Type
    {
        Simple,
        Sliced,
        Tiled,
        Filled,
    }

    public Sprite sprite;
    public Type type = Type.Simple;
}

public class RawImage : MaskableGraphic
{
    public Texture texture;
}

public struct ColorBlock
{
    public Color normalColor;
    public Color highlightedColor;
    public Color pressedColor;
    public Color selectedColor;
    public Color disabledColor;
    public float colorMultiplier;
    public float fadeDuration;

    public static ColorBlock defaultColorBlock => new()
    {
        normalColor = Color.white,
        highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
        pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f),
        selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
        disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f),
        colorMultiplier = 1f,
        fadeDuration = 0.1f,
    };
}

public class Selectable : UIBehaviour
{
    public bool interactable = true;
    public Graphic targetGraphic;
    public ColorBlock colors = ColorBlock.defaultColorBlock;

    /// <summary>Its own flag and every enabled parent CanvasGroup up to one that ignores its parents.</summary>
    public virtual bool IsInteractable()
    {
        return interactable && CanvasGroup.All(transform, g => g.interactable);
    }
}

public class Button : Selectable
{
    public class ButtonClickedEvent : UnityEvent
    {
    }

    public ButtonClickedEvent onClick = new();
}
