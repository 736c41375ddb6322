using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BonkCoop.UI;

/// <summary>
/// Shared look for all custom menus, captured from the game's own main menu
/// so everything matches: the same font, the same button sprites and the
/// same panels as the real menu UI.
/// </summary>
public static class UiKit
{
    public static TMP_FontAsset Font;
    public static Material FontMaterial;

    public static Color TextColor = Color.white;
    public static Sprite ButtonSprite;
    public static Color ButtonColor = Color.white;
    public static Sprite PanelSprite;
    public static Color PanelColor = new(0.10f, 0.10f, 0.10f, 0.92f);
    private static readonly List<RectTransform> _hoverTargets = new();

    /// <summary>
    /// Reads the live main menu, so call this once it exists. Each capture is independent: a
    /// missing label, button image or leaderboards panel leaves that field at its default, and
    /// later builders fall back to plain colours.
    /// </summary>
    public static void Capture(MainMenu menu)
    {
        var labelSrc = menu.btnPlay.gameObject.GetComponentInChildren<TMP_Text>(true);
        if (labelSrc != null)
        {
            Font = labelSrc.font;
            FontMaterial = labelSrc.fontSharedMaterial;
            TextColor = labelSrc.color;
        }

        var btnImg = LargestImage(menu.btnPlay.gameObject);
        if (btnImg != null)
        {
            ButtonSprite = btnImg.sprite;
            ButtonColor = btnImg.color;
        }

        if (menu.leaderboards != null)
        {
            var panelImg = LargestImage(menu.leaderboards);
            if (panelImg != null)
            {
                PanelSprite = panelImg.sprite;
                PanelColor = panelImg.color;
            }
        }

        Plugin.Log.LogInfo($"UiKit captured: font={Font != null}, button={ButtonSprite != null}, panel={PanelSprite != null}");
    }

    /// <summary>Biggest sprite image under a game object (heuristic for panel/button art).</summary>
    private static Image LargestImage(GameObject root)
    {
        Image best = null;
        float bestArea = 0;
        // Includes inactive children. Images with no sprite are skipped, and only a strictly
        // larger area replaces the current best, so among equal sizes the first one found wins and
        // a root with no sprite image returns null.
        foreach (var img in root.GetComponentsInChildren<Image>(true))
        {
            if (img.sprite == null)
            {
                continue;
            }

            var r = img.rectTransform.rect;
            var area = r.width * r.height;
            if (area > bestArea)
            {
                bestArea = area;
                best = img;
            }
        }

        return best;
    }

    /// <summary>
    /// Removes every Il2Cpp behaviour that isn't a UI widget. When a game
    /// object (a menu entry, lobby slot...) is cloned, the clone must carry
    /// nothing of the original, otherwise the game's own scripts hook into
    /// the clone and start driving it. Call this on every clone before
    /// using it.
    /// </summary>
    public static void StripGameScripts(GameObject go)
    {
        foreach (var c in go.GetComponentsInChildren<Component>(true))
        {
            if (c == null)
            {
                continue;
            }

            // A component with no namespace is treated as the empty string, so it fails every
            // prefix test below and is destroyed.
            var ns = c.GetIl2CppType().Namespace ?? "";
            // && binds tighter than ||: keep UnityEngine types except UnityEngine.Localization
            // ones, and always keep TMPro ones.
            if (ns.StartsWith("UnityEngine") &&
                !ns.StartsWith("UnityEngine.Localization") || ns.StartsWith("TMPro"))
            {
                continue; // keep plain UI
            }

            // Immediate rather than deferred so the game's scripts are gone before the clone is
            // used in the same frame.
            UnityEngine.Object.DestroyImmediate(c);
        }
    }

    public static void SetText(GameObject go, string text)
    {
        foreach (var t in go.GetComponentsInChildren<TMP_Text>(true))
        {
            // The original font size becomes the auto-size ceiling, so long text shrinks instead
            // of overflowing. The floor is 18, or the original size if that is smaller. A label
            // that already auto-sizes keeps its ceiling, since its font size is the shrunk one.
            var size = t.enableAutoSizing ? t.fontSizeMax : t.fontSize;
            t.text = text;
            t.enableAutoSizing = true;
            t.fontSizeMax = size;
            t.fontSizeMin = Mathf.Min(18, size);
        }
    }

    public static RectTransform MakeRect(string name, Transform parent, float x, float y, float w, float h)
    {
        var rt = new GameObject(name).AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        // Top-left pivot and anchors: x grows right and y grows up, so rows below the top edge
        // need negative y.
        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(w, h);
        return rt;
    }

    public static Image MakePanel(Transform parent, float x, float y, float w, float h)
    {
        var rt = MakeRect("Panel", parent, x, y, w, h);
        var img = rt.gameObject.AddComponent<Image>();
        img.sprite = PanelSprite;
        // Sliced only with a captured sprite; with none the image stays Simple and gets a flat
        // dark fallback colour.
        img.type = PanelSprite != null ? Image.Type.Sliced : Image.Type.Simple;
        img.color = PanelSprite != null ? PanelColor : new Color(0.08f, 0.08f, 0.08f, 0.9f);
        return img;
    }

    public static TextMeshProUGUI MakeLabel(Transform parent, string text, float x, float y,
        float w, float h, float size = 30f, TextAlignmentOptions align = TextAlignmentOptions.Left,
        Color? color = null)
    {
        // `new GameObject(name, typeof(T))` crashes the runtime for TMP/Il2Cpp
        // types ("Type needs to derive from Component": it reads typeof(T) as
        // a RuntimeType). Let Il2CppInterop build the proper Il2Cpp type from
        // the C# type instead, then add the component.
        var go = new GameObject("Label");
        // Same top-left layout as MakeRect, built inline on the GameObject made just above.
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(w, h);
        var tmp = go.AddComponent<TextMeshProUGUI>();
        if (Font != null)
        {
            tmp.font = Font;
        }

        if (FontMaterial != null)
        {
            tmp.fontSharedMaterial = FontMaterial;
        }

        tmp.text = text;
        tmp.fontSize = size;
        tmp.enableAutoSizing = true;
        tmp.fontSizeMax = size;
        // Labels may shrink down to 14, or to their own size if that is smaller.
        tmp.fontSizeMin = Mathf.Min(14, size);
        tmp.alignment = align;
        tmp.color = color ?? TextColor;
        // Decorative labels must never catch clicks: an invisible raycast
        // surface would block the buttons on top of it.
        tmp.raycastTarget = false;
        return tmp;
    }

    public static Button MakeButton(Transform parent, string text, float x, float y,
        float w, float h, Action onClick, float textSize = 36f, bool interactable = true)
    {
        var rt = MakeRect("Btn_" + text, parent, x, y, w, h);
        var img = rt.gameObject.AddComponent<Image>();
        img.sprite = ButtonSprite;
        img.type = ButtonSprite != null ? Image.Type.Sliced : Image.Type.Simple;
        img.color = ButtonSprite != null ? ButtonColor : new Color(0.25f, 0.25f, 0.25f, 1f);
        var btn = rt.gameObject.AddComponent<Button>();
        btn.targetGraphic = img;
        var colors = btn.colors;
        // Above 1 brightens: Unity multiplies the graphic's colour by this tint.
        colors.highlightedColor = new Color(1.15f, 1.15f, 1.15f, 1f);
        colors.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
        colors.disabledColor = new Color(0.55f, 0.55f, 0.55f, 0.8f);
        btn.colors = colors;
        btn.interactable = interactable;
        if (onClick != null)
        {
            btn.onClick.AddListener((UnityAction)onClick);
        }

        // Label inside the sliced button, slightly inset.
        var label = MakeLabel(rt, text, 12, -4, w - 24, h - 8, textSize,
            TextAlignmentOptions.Center,
            interactable ? null : new Color(0.65f, 0.65f, 0.65f, 1f));
        // Stretch anchors with offsets override the rect set by MakeLabel, so the label follows
        // the button's size with a 12 by 4 inset.
        label.rectTransform.anchorMin = Vector2.zero;
        label.rectTransform.anchorMax = Vector2.one;
        label.rectTransform.pivot = new Vector2(0.5f, 0.5f);
        label.rectTransform.offsetMin = new Vector2(12, 4);
        label.rectTransform.offsetMax = new Vector2(-12, -4);
        // Only interactable buttons get the hover pop.
        if (interactable)
        {
            TrackHover(rt);
        }

        return btn;
    }

    private static readonly Dictionary<string, CharacterData> _characters = new();

    /// <summary>
    /// Finds a CharacterData by its character name, from a cache filled by a
    /// scan over every loaded CharacterData.
    /// </summary>
    public static CharacterData FindCharacter(string name)
    {
        // Null or empty names return null without a scan.
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        // Cache used entries so a menu that re-renders doesn't rescan Resources.
        if (_characters.TryGetValue(name, out var cached) && cached != null)
        {
            return cached;
        }

        // One full scan caches every name.
        foreach (var d in Resources.FindObjectsOfTypeAll<CharacterData>())
        {
            if (d != null)
            {
                // Keys are the character enum's name, so lookups must use eCharacter.ToString(),
                // not the asset name. A name that stays unknown rescans on every call.
                _characters[d.eCharacter.ToString()] = d;
            }
        }

        return _characters.TryGetValue(name, out cached) && cached != null ? cached : null;
    }

    private static readonly Dictionary<string, SkinData> _skins = new();

    public static SkinData FindSkin(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        // Any unknown name triggers a full rescan. Skins are keyed by asset name, unlike
        // characters.
        if (!_skins.ContainsKey(name))
        {
            foreach (var s in Resources.FindObjectsOfTypeAll<SkinData>())
            {
                if (s != null)
                {
                    _skins[s.name] = s;
                }
            }
        }

        return _skins.TryGetValue(name, out var skin) ? skin : null;
    }

    /// <summary>
    /// Puts a PlayerRenderer on the given character and skin, then removes
    /// the renderers left over from the copied prefab.
    /// Detection never relies on names: every renderer already there is
    /// recorded BEFORE spawning, and those old ones (other than the parts the
    /// PlayerRenderer holds) are the leftover candidates.
    /// </summary>
    public static void DressModel(GameObject root, PlayerRenderer pr, CharacterData data, SkinData skin)
    {
        // Pointers are compared rather than wrappers, since two managed wrappers of one native
        // object are different references.
        var existing = new HashSet<IntPtr>();
        foreach (var old in root.GetComponentsInChildren<Renderer>(true))
        {
            if (old != null)
            {
                existing.Add(old.Pointer);
            }
        }

        pr.SetCharacter(data, null, root.transform.forward);
        if (skin != null)
        {
            pr.SetSkin(skin);
        }

        // Failures here are ignored so the cleanup below still runs.
        try
        {
            pr.ResetMaterial();
        }
        catch
        {
        }

        // Any skinned mesh that did not exist before spawning means the new character brought its
        // own rig; every leftover prefab renderer then goes.
        var hasNewRig = false;
        foreach (var smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (smr != null && !existing.Contains(smr.Pointer))
            {
                hasNewRig = true;
            }
        }

        // Keep the whole spawned model no matter where the game parents its parts:
        // anything we added is part of it and must never be swept.
        var keepPtr = pr.renderer != null ? pr.renderer.Pointer : IntPtr.Zero;
        var hatPtr = pr.hatRenderer != null ? pr.hatRenderer.Pointer : IntPtr.Zero;
        var spawnedHatParent = pr.hatTransform;
        var spawnedBodyParent = pr.rendererObject != null ? pr.rendererObject.transform : null;

        var removed = 0;
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            // Only renderers that existed before spawning are candidates. The renderer and hat
            // renderer the PlayerRenderer holds stay.
            if (r == null || !existing.Contains(r.Pointer) || r.Pointer == keepPtr || r.Pointer == hatPtr)
            {
                continue;
            }

            if (spawnedHatParent != null && r.transform.IsChildOf(spawnedHatParent))
            {
                continue;
            }

            var skinned = r.TryCast<SkinnedMeshRenderer>() != null;
            // With no new rig, only skinned meshes outside the spawned body are removed, so static
            // props stay.
            if (hasNewRig || (spawnedBodyParent != null && !r.transform.IsChildOf(spawnedBodyParent) && skinned))
            {
                // Destroy is deferred to the end of the frame, so removed parts still exist until
                // then.
                UnityEngine.Object.Destroy(r);
                removed++;
            }
        }

        if (removed > 0)
        {
            Plugin.Log.LogInfo($"Dressed model as {data.eCharacter}: removed {removed} leftover parts");
        }
    }

    /// <summary>
    /// Lobby safety net. Players are cloned from the host's prefab, so their
    /// model copies can still hold that prefab's own character meshes next to
    /// the spawned one. Every direct child of the root that holds a skinned
    /// mesh and is neither inside nor above the rendererObject is destroyed.
    /// </summary>
    public static void RemoveLeftoverModels(GameObject root, PlayerRenderer pr)
    {
        if (root == null || pr == null)
        {
            return;
        }

        var rendererObject = pr.rendererObject;
        if (rendererObject == null)
        {
            return;
        }

        var body = rendererObject.transform;
        // Walks backwards so destroying a child doesn't shift the children not yet visited.
        for (var i = root.transform.childCount - 1; i >= 0; i--)
        {
            var child = root.transform.GetChild(i);
            // Skips the body itself, its parents and its children, so the live model is never
            // destroyed.
            if (child.IsChildOf(body) || body.IsChildOf(child))
            {
                continue;
            }

            if (child.GetComponentInChildren<SkinnedMeshRenderer>(true) == null)
            {
                continue;
            }

            UnityEngine.Object.Destroy(child.gameObject);
        }
    }

    public static void TrackHover(RectTransform rt)
    {
        _hoverTargets.Add(rt);
    }

    /// <summary>Drives the 'slight pop' on every tracked, hovered button.</summary>
    public static void TickHover()
    {
        // The tracked list only grows through TrackHover and shrinks when its targets are
        // destroyed; inactive targets keep their scale.
        var mouse = (Vector2)Input.mousePosition;
        for (var i = _hoverTargets.Count - 1; i >= 0; i--)
        {
            var rt = _hoverTargets[i];
            if (rt == null)
            {
                _hoverTargets.RemoveAt(i);
                continue;
            }

            if (!rt.gameObject.activeInHierarchy)
            {
                continue;
            }

            var canvas = rt.GetComponentInParent<Canvas>();
            Camera cam = null;
            // Overlay canvases need a null camera for the hit test. Other modes use the root
            // canvas's world camera.
            if (canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
            {
                cam = canvas.rootCanvas.worldCamera;
            }

            var hovered = RectTransformUtility.RectangleContainsScreenPoint(rt, mouse, cam);
            var target = hovered ? 1.07f : 1f;
            // Frame-rate based easing on unscaled time, so the pop still works while the game is
            // paused. At 60 fps each frame closes about 23% of the gap.
            var cur = Mathf.Lerp(rt.localScale.x, target, Time.unscaledDeltaTime * 14f);
            rt.localScale = new Vector3(cur, cur, 1f);
        }
    }
}
