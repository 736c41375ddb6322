// Stand-in for Unity's UI canvas module (Canvas, CanvasGroup, RectTransformUtility, CanvasScaler,
// GraphicRaycaster) plus StandInUi, which turns the live canvases into the text dump that replaces
// the renderer and clicks their buttons by label. No layout engine: values are stored.
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>
    /// Canvases keep their settings as stored fields, and a root canvas sizes its RectTransform to
    /// the screen divided by the CanvasScaler's scale. RectTransformUtility maps rects to screen
    /// pixels through anchors, pivots and scales. StandInUi walks the active root canvases in
    /// sorting order, skipping hidden subtrees, to list text and buttons and to invoke a button's
    /// onClick by its trimmed label.
    /// </summary>
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2,
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        private static long _created;
        [NonSerialized]
        internal readonly long Seq = ++_created;

        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder;
        public Camera worldCamera;

        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;

        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null)
                    {
                        root = c;
                    }
                }

                return root;
            }
        }

        /// <summary>Screen pixels per canvas unit, from the root's CanvasScaler (1 without one).</summary>
        public float scaleFactor
        {
            get
            {
                var root = rootCanvas;
                var scaler = root.GetComponent<UI.CanvasScaler>();
                return scaler != null && scaler.enabled ? scaler.ComputeScale() : 1f;
            }
        }

        /// <summary>What a root canvas does to its own RectTransform: it covers the screen.</summary>
        internal void PlaceOnScreen()
        {
            if (isRootCanvas && transform is RectTransform rt)
            {
                var s = scaleFactor;
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(Screen.width / s, Screen.height / s);
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
        public bool ignoreParentGroups;

        /// <summary>Walks the enabled groups from t upwards, as Unity does, until one ignores its parents.</summary>
        internal static bool All(Transform t, Func<CanvasGroup, bool> test)
        {
            for (; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g == null || !g.enabled)
                {
                    continue;
                }

                if (!test(g))
                {
                    return false;
                }

                if (g.ignoreParentGroups)
                {
                    break;
                }
            }

            return true;
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// Whether a screen point falls in the rect. Screen-space canvases cover the screen whatever
        /// the camera, so the rect is placed through its anchors up to the root canvas.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            var own = rect.GetComponentInParent<Canvas>();
            if (own != null)
            {
                own.rootCanvas.PlaceOnScreen();
            }

            var r = rect.rect;
            Vector2 a = r.min, b = r.max;
            // Only anchors, pivot, anchoredPosition and localScale are applied, not rotation.
            // Neither renderMode nor cam is consulted, so a world-space canvas is treated like an
            // overlay here, whereas Unity projects it through the camera.
            for (var rt = rect; ; rt = (RectTransform)rt.parent)
            {
                var canvas = rt.GetComponent<Canvas>();
                if (canvas != null && canvas.isRootCanvas || !(rt.parent is RectTransform parent))
                {
                    var s = canvas != null ? canvas.scaleFactor : 1f;
                    var mid = new Vector2(Screen.width / 2f, Screen.height / 2f);
                    a = a * s + mid;
                    b = b * s + mid;
                    break;
                }

                // The pivot sits between the anchors (inside the parent's rect) plus anchoredPosition.
                var pr = parent.rect;
                var lo = pr.min + Vector2.Scale(pr.size, rt.anchorMin);
                var hi = pr.min + Vector2.Scale(pr.size, rt.anchorMax);
                var at = lo + Vector2.Scale(hi - lo, rt.pivot) + rt.anchoredPosition;
                Vector2 k = rt.localScale;
                a = Vector2.Scale(a, k) + at;
                b = Vector2.Scale(b, k) + at;
            }

            return screenPoint.x >= Mathf.Min(a.x, b.x) && screenPoint.x <= Mathf.Max(a.x, b.x)
                && screenPoint.y >= Mathf.Min(a.y, b.y) && screenPoint.y <= Mathf.Max(a.y, b.y);
        }
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize,
            ConstantPhysicalSize,
        }

        public ScaleMode uiScaleMode = ScaleMode.ConstantPixelSize;
        public float scaleFactor = 1f;
        public Vector2 referenceResolution = new(800f, 600f);
        public float matchWidthOrHeight;

        internal float ComputeScale()
        {
            // ConstantPhysicalSize returns scaleFactor here instead of Unity's DPI-based scale,
            // and ScaleWithScreenSize always matches width or height, ignoring Unity's Expand and
            // Shrink modes.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize || referenceResolution.x <= 0 || referenceResolution.y <= 0)
            {
                return scaleFactor;
            }

            // Unity's "match width or height": a log-space blend of the two axis ratios.
            var w = Math.Log(Screen.width / referenceResolution.x, 2);
            var h = Math.Log(Screen.height / referenceResolution.y, 2);
            return (float)Math.Pow(2, w + (h - w) * matchWidthOrHeight);
        }
    }

    /// <summary>
    /// Empty here: it performs no raycasts, unlike Unity's GraphicRaycaster.
    /// </summary>
    public class GraphicRaycaster : UIBehaviour
    {
    }

    /// <summary>Stand-in only: the uGUI part of the text screen and of clicking by label.</summary>
    public static class StandInUi
    {
        private sealed class Item
        {
            public string Text;
            public Button Button;
            public bool Reachable;
        }

        /// <summary>Active root canvases, lowest sortingOrder first, then in creation order.</summary>
        private static List<Canvas> RootCanvases()
        {
            var list = new List<Canvas>();
            foreach (var c in Object.FindObjectsOfType<Canvas>())
            {
                if (c != null && c.enabled && c.gameObject.activeInHierarchy && c.isRootCanvas)
                {
                    list.Add(c);
                }
            }

            list.Sort((a, b) => a.sortingOrder != b.sortingOrder
                ? a.sortingOrder.CompareTo(b.sortingOrder)
                : a.Seq.CompareTo(b.Seq));
            return list;
        }

        public static void DumpCanvases(StringBuilder sb)
        {
            foreach (var canvas in RootCanvases())
            {
                sb.Append("[canvas ").Append(canvas.gameObject.name).Append("]\n");
                var items = new List<Item>();
                Walk(canvas.transform, items, new HashSet<TMP_Text>(), true);
                foreach (var it in items)
                {
                    if (it.Button == null)
                    {
                        foreach (var line in it.Text.Split('\n'))
                        {
                            sb.Append("  ").Append(line.TrimEnd()).Append('\n');
                        }
                    }
                    else
                    {
                        sb.Append(it.Button.IsInteractable() ? "  [button] " : "  [button, disabled] ")
                            .Append(it.Text).Append('\n');
                    }
                }
            }
        }

        public static bool Click(string label)
        {
            label = (label ?? "").Trim();
            var blocked = false;
            foreach (var canvas in RootCanvases())
            {
                var items = new List<Item>();
                Walk(canvas.transform, items, new HashSet<TMP_Text>(), true);
                foreach (var it in items)
                {
                    if (it.Button == null || it.Text.Trim() != label)
                    {
                        continue;
                    }

                    if (!it.Reachable || !it.Button.IsInteractable())
                    {
                        blocked = true;
                        continue;
                    }

                    try
                    {
                        // Calls the listeners directly, so no pointer events, selection or
                        // transitions happen, unlike a real click through Unity's event system.
                        it.Button.onClick.Invoke();
                    }
                    catch (Exception e)
                    {
                        // Unity's event system logs a listener's exception and carries on.
                        Console.WriteLine($"[click] '{label}' threw: {e}");
                    }

                    return true;
                }
            }

            if (blocked)
            {
                Console.WriteLine($"[click] '{label}' is not interactable");
            }

            return false;
        }

        // Active hierarchy in sibling order; a CanvasGroup at alpha 0 hides its subtree, one that
        // doesn't block raycasts leaves its buttons visible but unclickable.
        private static void Walk(Transform t, List<Item> items, HashSet<TMP_Text> used, bool reachable)
        {
            if (!t.gameObject.activeSelf)
            {
                return;
            }

            var group = t.GetComponent<CanvasGroup>();
            if (group != null && group.enabled)
            {
                if (group.alpha <= 0f)
                {
                    return;
                }

                reachable = group.ignoreParentGroups ? group.blocksRaycasts : reachable && group.blocksRaycasts;
            }

            var nested = t.GetComponent<Canvas>();
            if (nested != null && !nested.enabled)
            {
                return;
            }

            var button = t.GetComponent<Button>();
            if (button != null && button.enabled)
            {
                var label = FirstText(t);
                if (label != null)
                {
                    used.Add(label);
                }

                var text = label != null ? label.DisplayedText().Replace('\n', ' ').Trim() : "";
                items.Add(new Item { Text = text, Button = button, Reachable = reachable });
            }

            var tmp = t.GetComponent<TMP_Text>();
            if (tmp != null && tmp.enabled && !used.Contains(tmp))
            {
                var text = tmp.DisplayedText();
                if (text.Trim().Length > 0)
                {
                    items.Add(new Item { Text = text });
                }
            }

            for (var i = 0; i < t.childCount; i++)
            {
                Walk(t.GetChild(i), items, used, reachable);
            }
        }

        // The first shown, non-empty text at or under t: a button's label.
        private static TMP_Text FirstText(Transform t)
        {
            if (!t.gameObject.activeSelf)
            {
                return null;
            }

            var tmp = t.GetComponent<TMP_Text>();
            if (tmp != null && tmp.enabled && tmp.DisplayedText().Trim().Length > 0)
            {
                return tmp;
            }

            for (var i = 0; i < t.childCount; i++)
            {
                var found = FirstText(t.GetChild(i));
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }
}
