using System.Collections.Generic;
using Assets.Scripts.Actors.Player;
using BonkCoop.Net;
using BonkCoop.Steam;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace BonkCoop.UI;

/// <summary>
/// Lines up each lobby member's chosen character on the main menu in place of the game's display model,
/// dressed in their own character and skin, with a name tag above. The model is the game's own
/// CharacterDisplay body, cloned and re-dressed; it doesn't spin.
/// </summary>
public static class LobbyLineup
{
    private const float Spacing = 1.9f;
    private class Slot
    {
        public GameObject Model;
        public TextMeshProUGUI Tag;
        public string Character = "";
        public string Skin = "";
    }
    private static readonly Dictionary<ulong, Slot> _slots = new();
    private static CharacterDisplay _display;
    private static GameObject _template;
    private static Vector3 _basePos;
    private static Quaternion _baseRot;
    private static bool _shown;

    /// <summary>Call every frame from the custom tab while it's up.</summary>
    public static void Tick(RectTransform tagParent, Canvas canvas)
    {
        if (!FindTemplate()) return;
        // The first shown frame records the display model's pose before hiding it. The lineup is
        // centred on that pose.
        if (!_shown) { _shown = true; _basePos = _template.transform.position; _baseRot = _template.transform.rotation; _template.SetActive(false); }
        if (_template.activeSelf) _template.SetActive(false); // the game switches it back on, and ours would clash with that one

        var live = new HashSet<ulong>();
        foreach (var m in SteamLobby.Members) live.Add(m.Id);
        var gone = new List<ulong>();
        // Keys are collected first, because removing from the dictionary while enumerating it
        // would throw.
        foreach (var k in _slots.Keys) if (!live.Contains(k)) gone.Add(k);
        foreach (var k in gone) { DestroySlot(_slots[k]); _slots.Remove(k); }

        // Slots only for members who've actually picked someone. Unset ones get none.
        var chosen = new List<SteamLobby.Member>();
        foreach (var m in SteamLobby.Members) if (m.Character.Length > 0) chosen.Add(m);

        var cam = Camera.main;
        // The camera's right is flattened, so the lineup stays level even when the camera looks
        // down.
        Vector3 right = cam != null ? Vector3.ProjectOnPlane(cam.transform.right, Vector3.up).normalized : Vector3.right;

        for (int i = 0; i < chosen.Count; i++)
        {
            var m = chosen[i];
            if (!_slots.TryGetValue(m.Id, out var s)) _slots[m.Id] = s = new Slot();

            // A change of character or skin throws the old model away and builds a new one.
            if (s.Model == null || s.Character != m.Character || s.Skin != m.SkinName)
            {
                if (s.Model != null) Object.Destroy(s.Model);
                s.Model = SpawnModel(m.Character, m.SkinName);
                s.Character = m.Character; s.Skin = m.SkinName;
            }
            // A failed spawn leaves Model null, so it is tried again next frame.
            if (s.Model == null) continue;

            // With 3 members the offsets are -1.9, 0 and 1.9, so the row stays centred on the
            // original spot.
            float offsetX = (i - (chosen.Count - 1) / 2f) * Spacing;
            Vector3 pos = _basePos + right * offsetX;
            s.Model.transform.position = pos;
            if (cam != null)
            {
                Vector3 toCam = Vector3.ProjectOnPlane(cam.transform.position - pos, Vector3.up);
                // Skipped when the camera is almost straight overhead, where the flattened
                // direction is near zero.
                if (toCam.sqrMagnitude > 0.01f) s.Model.transform.rotation = Quaternion.LookRotation(toCam);
            }
            else s.Model.transform.rotation = _baseRot;
            s.Model.SetActive(true);

            UpdateTag(s, m, tagParent, canvas, cam);
        }

        // Members who've cleared their pick lose their slot.
        foreach (var m in SteamLobby.Members)
            if (m.Character.Length == 0 && _slots.TryGetValue(m.Id, out var gotOne)) { DestroySlot(gotOne); _slots.Remove(m.Id); }
    }

    /// <summary>Put the slots away and bring back the game's display model.</summary>
    public static void Hide()
    {
        foreach (var s in _slots.Values) DestroySlot(s);
        _slots.Clear();
        // The display model is only switched back on if this lineup hid it.
        if (_shown && _template != null) _template.SetActive(true);
        _shown = false;
    }

    private static bool FindTemplate()
    {
        if (_template != null) return true;
        _display = Object.FindObjectOfType<CharacterDisplay>();
        if (_display == null || _display.playerRenderer == null) return false;
        _template = _display.playerRenderer.gameObject;
        return true;
    }

    /// <summary>Clone the display body, strip its spinning scripts and dress it as the character.</summary>
    private static GameObject SpawnModel(string character, string skinName)
    {
        var data = UiKit.FindCharacter(character);
        if (data == null) { LogOnce.Warn($"Unknown character '{character}'"); return null; }

        bool wasActive = _template.activeSelf;
        _template.SetActive(true); // Instantiate under an inactive parent comes out inactive too, and ours never fires Start
        var go = Object.Instantiate(_template, _template.transform.parent);
        // Puts the template back as it was, since only the clone needed to be created active.
        _template.SetActive(wasActive);
        go.name = "BonkCoop_Lobby_" + character;

        foreach (var script in go.GetComponentsInChildren<MonoBehaviour>(true))
        {
            string n = script.GetIl2CppType().Name;
            // Removed immediately, so they are gone before the clone's Start would run.
            if (n == "CharacterDisplay" || n == "CharacterSpin" || n == "SpinAroundCharacter") Object.DestroyImmediate(script);
        }

        var pr = go.GetComponent<PlayerRenderer>();
        if (pr != null)
        {
            try { UiKit.DressModel(go, pr, data, UiKit.FindSkin(skinName)); }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Couldn't dress lobby model: {e.Message}"); }
        }
        return go;
    }

    private static void UpdateTag(Slot slot, SteamLobby.Member m, RectTransform parent, Canvas canvas, Camera cam)
    {
        if (slot.Tag == null)
        {
            slot.Tag = UiKit.MakeLabel(parent, "", 0, 0, 320, 70, 28, TextAlignmentOptions.Bottom);
            var rt = slot.Tag.rectTransform; rt.anchorMin = rt.anchorMax = Vector2.zero;
            // Anchored to the canvas's bottom-left, so anchoredPosition is a screen point in
            // canvas units.
            rt.pivot = new Vector2(0.5f, 0); // anchored at the feet, grows upward with the text
        }
        string status = MultiplayerScreen.StatusText(m, out var color);
        slot.Tag.text = $"{m.Name}\n<size=70%><color=#{Hex(color)}>{status}</color></size>";
        if (cam == null) return;
        // Places the tag 0.25 units above the top of the visible model.
        Vector3 screen = cam.WorldToScreenPoint(HeadTop(slot.Model) + Vector3.up * 0.25f);
        // A z of zero or less means the point is behind the camera, so the tag is hidden.
        slot.Tag.gameObject.SetActive(screen.z > 0);
        float scale = canvas != null ? canvas.scaleFactor : 1f;
        // Screen pixels are divided by the canvas scale. At a scale of 1.5, x 960 becomes 640.
        slot.Tag.rectTransform.anchoredPosition = new Vector2(screen.x / scale, screen.y / scale);
    }

    /// <summary>Top of the model's visible geometry, in world space.</summary>
    private static Vector3 HeadTop(GameObject model)
    {
        bool any = false;
        Bounds b = default;
        foreach (var r in model.GetComponentsInChildren<Renderer>())
        {
            // Disabled renderers are left out, so hidden parts don't push the tag up.
            if (!r.enabled) continue;
            if (!any) { b = r.bounds; any = true; }
            else b.Encapsulate(r.bounds);
        }
        // Falls back to a fixed height when nothing visible is found.
        if (!any) return model.transform.position + Vector3.up * 2.3f;
        return new Vector3(b.center.x, b.max.y, b.center.z);
    }

    private static string Hex(Color c) =>
        $"{(int)(Mathf.Clamp01(c.r) * 255):X2}{(int)(Mathf.Clamp01(c.g) * 255):X2}{(int)(Mathf.Clamp01(c.b) * 255):X2}";

    private static void DestroySlot(Slot s)
    {
        if (s.Model != null) Object.Destroy(s.Model);
        if (s.Tag != null) Object.Destroy(s.Tag.gameObject);
    }
}
