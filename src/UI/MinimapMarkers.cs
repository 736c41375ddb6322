using System.Collections.Generic;
using UnityEngine;

namespace BonkCoop.UI;

public static class MinimapMarkers
{
    private class Marker
    {
        public GameObject Root;
        public Material Fill;
        public Material Outline;
        public Transform ArrowTarget;
    }

    // Playerish display colors for up to 3 teammates, in roster order.
    private static readonly Color[] Palette =
    {
        new(0.35f, 1.00f, 0.45f),
        new(1.00f, 0.85f, 0.20f),
        new(0.80f, 0.50f, 1.00f),
    };

    // Downed markers are forced red in both branches and the edge arrow pointing at
    // them uses the same red, so the "they're down" cue stays consistent everywhere.
    private static readonly Color DownColor = new(1f, 0.2f, 0.15f);

    private static Assets.Scripts.Camera.MinimapCamera _cam;
    private static float _nextCamLookup;

    private static readonly Dictionary<ulong, Marker> _markers = new();
    private static Mesh _arrowMesh;
    private static Shader _shader;

    public static Color ColorFor(ulong id)
    {
        // Counts only remote members, so the palette index matches the remote's position in the
        // roster; past three remotes the colours wrap. An unknown id gets the first colour.
        int i = 0;
        foreach (var m in Steam.SteamLobby.Members)
        {
            if (m.IsMe) continue;
            if (m.Id == id) return Palette[i % Palette.Length];
            i++;
        }
        return Palette[0];
    }

    public static void Tick(Assets.Scripts.Actors.Player.MyPlayer player)
    {
        if (player == null)
        {
            Clear();
            return;
        }
        try
        {
            if (_cam == null)
            {
                // Retry the camera search at most once per second of unscaled time, so a scene
                // without a minimap does not run FindObjectOfType every frame, and pausing does
                // not stall the retry.
                if (Time.unscaledTime < _nextCamLookup) return;
                _nextCamLookup = Time.unscaledTime + 1f;
                _cam = UnityEngine.Object.FindObjectOfType<Assets.Scripts.Camera.MinimapCamera>();
                if (_cam == null) return;
            }
            Transform icon = _cam.playerIcon;
            if (icon == null) return;

            var iconRenderer = icon.GetComponentInChildren<Renderer>(true);
            int layer = iconRenderer != null ? iconRenderer.gameObject.layer : icon.gameObject.layer;
            // Vertical offset of the player icon above the player; adding it to each teammate's
            // height puts their markers in the same plane as the icon the minimap camera already
            // renders.
            float markerY = (iconRenderer != null ? iconRenderer.transform.position.y : icon.position.y)
                            - player.transform.position.y;

            float iconScale = 6f;
            if (iconRenderer != null)
            {
                var b = iconRenderer.bounds.size;
                // Size markers from the icon's horizontal footprint, clamped to 1..60; if no
                // renderer is found, fall back to 6. With a width of 9, s = 9 / 1.8 = 5.
                iconScale = Mathf.Clamp(Mathf.Max(b.x, b.z), 1f, 60f);
            }

            var aliveIds = new HashSet<ulong>();
            foreach (var rp in CoopManager.Remotes)
            {
                if (rp.Root == null) continue;
                aliveIds.Add(rp.PeerId);

                // Rebuild the marker if Unity destroyed its root, for example on a scene change,
                // even though the dictionary entry is still there.
                if (!_markers.TryGetValue(rp.PeerId, out var mk) || mk.Root == null)
                {
                    if (mk != null) Remove(rp.PeerId);
                    mk = Make(layer);
                    _markers[rp.PeerId] = mk;
                }

                var mt = mk.Root.transform;
                var pp = rp.CurrentPosition;
                // The extra 0.05 lifts the marker slightly above the icon plane so it is not
                // hidden in the same depth.
                mt.position = new Vector3(pp.x, pp.y + markerY + 0.05f, pp.z);
                mt.rotation = Quaternion.Euler(0f, rp.CurrentYaw, 0f);

                float s = iconScale / 1.8f;
                if (rp.Downed)
                    s *= 1f + 0.25f * Mathf.Sin(Time.unscaledTime * 6f);
                mt.localScale = Vector3.one * s;

                // Roster order -> predefined color; downed forced red.
                mk.Fill.color = rp.Downed ? DownColor : ColorFor(rp.PeerId);

                UpdateEdgeArrow(mk, rp.Downed ? rp.Root : null);
            }

            List<ulong> dead = null;
            // Collect stale ids first and remove them afterwards; calling Remove inside this loop
            // would modify the dictionary while it is being enumerated and throw.
            foreach (var id in _markers.Keys)
                if (!aliveIds.Contains(id)) (dead ??= new()).Add(id);
            if (dead != null) foreach (var id in dead) Remove(id);
        }
        catch (System.Exception e)
        {
            Net.LogOnce.Error("Minimap markers", e);
        }
    }

    // Keep Bonk's own off-screen attention arrow pointed at whichever player is
    // downed; toggled (cheaply) only when a marker's target actually changes.
    private static void UpdateEdgeArrow(Marker mk, Transform target)
    {
        // Compare native pointers rather than the wrappers, so a different wrapper around the same
        // object does not count as a change and cause a remove-and-re-add every frame.
        System.IntPtr curPtr = mk.ArrowTarget != null ? mk.ArrowTarget.Pointer : System.IntPtr.Zero;
        System.IntPtr tgtPtr = target != null ? target.Pointer : System.IntPtr.Zero;
        if (curPtr == tgtPtr) return;
        try
        {
            if (mk.ArrowTarget != null && _cam != null)
                _cam.RemoveArrow(mk.ArrowTarget);
            mk.ArrowTarget = null;
            if (target != null && _cam != null)
            {
                _cam.AddArrow(target, DownColor);
                mk.ArrowTarget = target;
            }
        }
        catch (System.Exception e)
        {
            Net.LogOnce.Warn("Minimap edge arrow: " + e.Message);
            // Record the target even on failure so the pointer comparison matches next frame and
            // this path is not retried every frame.
            mk.ArrowTarget = target;
        }
    }

    // Foreground colored arrow over a big contrasting black one: the minimap is tiny and
    // the contrast between the black/white map and the colored arrow keeps it even more visible.
    private static Marker Make(int layer)
    {
        if (_shader is null) _shader = Shader.Find("Unlit/Color");
        if (_arrowMesh is null) _arrowMesh = BuildArrowMesh();

        var root = new GameObject("BonkCoop_MinimapTeammate");
        root.layer = layer;

        var outline = MakePart(root.transform, layer, new Color(0f, 0f, 0f, 1f));
        outline.transform.localScale = Vector3.one * 1.3f;
        // Pushed slightly down and back so the black outline draws beneath the fill and shows
        // mostly behind the tail.
        outline.transform.localPosition = new Vector3(0f, -0.02f, -0.05f);

        var fill = MakePart(root.transform, layer, Palette[0]);

        return new Marker
        {
            Root = root,
            Fill = fill.GetComponent<MeshRenderer>().sharedMaterial,
            Outline = outline.GetComponent<MeshRenderer>().sharedMaterial,
        };
    }

    private static GameObject MakePart(Transform parent, int layer, Color color)
    {
        var go = new GameObject("Arrow") { layer = layer };
        go.transform.SetParent(parent, false);
        var mf = go.AddComponent<MeshFilter>();
        mf.sharedMesh = _arrowMesh;
        var mr = go.AddComponent<MeshRenderer>();
        // If the Unlit/Color shader is not found, the built-in sprite shader, which builds include
        // by default, is used instead: a fresh renderer has no material to copy.
        var mat = new Material(_shader != null ? _shader : Shader.Find("Sprites/Default"));
        mat.color = color;
        mr.material = mat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        return go;
    }

    private static Mesh BuildArrowMesh()
    {
        var mesh = new Mesh { name = "BonkCoop_Arrow" };
        // Lying flat (+Y up); vertex 0 = nose at +Z (which is facing in Bonk's minimap), tail
        // at -Z. Yaw maps straight into facing on the map.
        mesh.vertices = new[] {
            new Vector3( 0.0f, 0f,  1.0f),  // 0 nose
            new Vector3( 0.7f, 0f, -0.8f),  // 1 tail right
            new Vector3( 0.0f, 0f, -0.35f), // 2 tail center notch
            new Vector3(-0.7f, 0f, -0.8f),  // 3 tail left
        };
        // Each face is listed in both windings so the arrow stays visible whichever side the
        // camera sees.
        mesh.triangles = new[] { 0, 1, 2, 0, 2, 3, 0, 2, 1, 0, 3, 2 }; // double-sided
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    private static void Remove(ulong id)
    {
        if (!_markers.TryGetValue(id, out var mk)) return;
        try
        {
            if (mk.ArrowTarget != null && _cam != null)
                _cam.RemoveArrow(mk.ArrowTarget);
        }
        catch { }
        if (mk.Root != null) UnityEngine.Object.Destroy(mk.Root);
        // Each marker made its own two materials, which go with it.
        UnityEngine.Object.Destroy(mk.Fill);
        UnityEngine.Object.Destroy(mk.Outline);
        _markers.Remove(id);
    }

    public static void Clear()
    {
        if (_markers.Count == 0) return;
        // Iterate over a copy of the keys, because Remove deletes entries from the dictionary.
        foreach (var id in new List<ulong>(_markers.Keys))
            Remove(id);
        // Drop the cached camera so the next Tick looks it up again, since the old one may belong
        // to an unloaded scene.
        _cam = null;
    }
}
