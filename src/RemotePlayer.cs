/*
 * Tracks one remote co-op peer. AddState buffers timestamped position and yaw snapshots, and
 * Update plays them back 100ms behind by blending the two snapshots around that time and placing a
 * body there. The body is a copy of the local player's renderer cut down to visuals and dressed as
 * the peer's character, or a tinted capsule if that can't be built; while the capsule is in use,
 * Update retries the real model every two seconds. Setting Downed lays the body flat, disables its
 * renderer and shows a red sphere that LateUpdate bobs above the body. Destroy releases the body
 * and the marker.
 */
using System.Collections.Generic;
using Assets.Scripts.Actors.Player;
using BonkCoop.Net;
using BonkCoop.UI;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace BonkCoop;

public class RemotePlayer
{
    private struct Snapshot
    {
        public float Time;
        public Vector3 Pos;
        public float Yaw;
    }

    public ulong PeerId { get; }
    public string DisplayName { get; set; }
    public uint LastSeq { get; private set; }
    public int Hp { get; set; }
    public int MaxHp { get; set; }
    public string Character { get; set; } = "";
    public string Skin { get; set; } = "";
    private bool _downed;
    public bool Downed
    {
        get => _downed;
        set
        {
            if (_downed == value) return;
            _downed = value;
            RefreshDownedLook();
        }
    }
    public float LastHeard { get; private set; }

    private GameObject _marker;
    private GameObject _body;
    private bool _isCapsule;
    private PlayerRenderer _renderer;
    private Vector3 _lastPos;
    private bool _moving;
    private float _movingSince, _stoppedSince, _nextModelRetry;

    // Where the body is (for markers that need to aim at the player).
    public Vector3 CurrentPosition => _body != null ? _body.transform.position : Vector3.zero;
    public float CurrentYaw { get; private set; }

    /// <summary>The body's transform, for things pinned to the player.</summary>
    public Transform Root => _body != null ? _body.transform : null;

    /// <summary>The body's kinematic rigidbody.</summary>
    public Rigidbody Body { get; private set; }

    private readonly List<Renderer> _hiddenRenderers = new();

    private const float InterpDelay = 0.1f; // render 100ms behind their newest state
    private readonly List<Snapshot> _buffer = new();

    public RemotePlayer(ulong peerId, string name)
    {
        PeerId = peerId;
        DisplayName = name;
    }

    public void AddState(uint seq, Vector3 pos, float yaw)
    {
        // Drops repeated or older sequence numbers. While LastSeq is still 0 any sequence is
        // accepted, including further zeros. Each snapshot is stamped with the local receive time,
        // not the sender's clock.
        if (seq <= LastSeq && LastSeq != 0) return;
        LastSeq = seq;
        LastHeard = Time.unscaledTime;
        _buffer.Add(new Snapshot { Time = Time.unscaledTime, Pos = pos, Yaw = yaw });
        // Keeps at most 30 snapshots by dropping the oldest.
        if (_buffer.Count > 30) _buffer.RemoveAt(0);
    }

    public void Update()
    {
        if (_buffer.Count == 0) return;
        EnsureBody();

        float target = Time.unscaledTime - InterpDelay;
        Vector3 pos; float yaw;

        // Find the two snapshots we're between
        int i = _buffer.Count - 1;
        while (i > 0 && _buffer[i - 1].Time > target) i--;
        // Example: snapshots at 1.00, 1.05 and 1.10 with now at 1.17 give a target of 1.07. The
        // search stops at i=2, and 1.10 is past the target, so it blends 1.05 and 1.10 with t=0.4.
        // If the target is past the newest snapshot, or before the oldest (i==0), the newest pose
        // is used as is, with no extrapolation.
        if (i == 0 || _buffer[i].Time <= target)
        {
            var s = _buffer[_buffer.Count - 1];
            pos = s.Pos; yaw = s.Yaw;
        }
        else
        {
            var a = _buffer[i - 1]; var b = _buffer[i];
            float t = Mathf.InverseLerp(a.Time, b.Time, target);
            pos = Vector3.Lerp(a.Pos, b.Pos, t);
            yaw = Mathf.LerpAngle(a.Yaw, b.Yaw, t);
        }

        var tr = _body.transform;
        CurrentYaw = yaw;
        if (_downed)
        {
            // On the ground, feet near it, looking up at the sky.
            tr.position = pos + Vector3.up * (_isCapsule ? 0.5f : 0.25f);
            tr.rotation = Quaternion.Euler(0, yaw, 0) * Quaternion.Euler(-90, 0, 0);
        }
        else
        {
            tr.position = _isCapsule ? pos + Vector3.up : pos; // the capsule's pivot is at its middle
            tr.rotation = Quaternion.Euler(0, yaw, 0);
            Animate(pos, yaw);
            // Model retries happen only while upright, so a swap never has to handle the lying
            // pose.
            RetryRealModel();
        }
    }

    private void RetryRealModel()
    {
        // Throttles retries to one every two seconds, whether the last try threw or returned null.
        if (!_isCapsule || Time.unscaledTime < _nextModelRetry) return;
        _nextModelRetry = Time.unscaledTime + 2f;
        GameObject model = null;
        try { model = SpawnCharacterModel(); }
        catch (System.Exception e) { LogOnce.Warn("Model retry for " + DisplayName + ": " + e.Message); }
        if (model == null) return;
        var old = _body;
        _body = model;
        // Subtracting up undoes the capsule's one-unit pivot lift, so the model's feet land where
        // the capsule's did.
        _body.transform.SetPositionAndRotation(old.transform.position - Vector3.up, old.transform.rotation);
        Object.Destroy(old);
        Plugin.Log.LogInfo($"Replaced {DisplayName}'s stand-in with their {Character} model");
        // The new body needs its own kinematic rigidbody and the current downed look.
        AttachBody();
    }

    /// <summary>Give the remote player's real model their own animator drive: real walk cycle and facing.</summary>
    private void Animate(Vector3 pos, float yaw)
    {
        if (_renderer == null) return;
        // A leftover hit flash would keep strobing the model's colors.
        try { if (_renderer.isDamageFlash) _renderer.ResetMaterial(); } catch { }
        // Keeps the speed division finite on a zero-length frame.
        float dt = Mathf.Max(Time.deltaTime, 0.0001f);
        // Speed comes from how far the interpolated position moved since the last frame, ignoring
        // vertical motion.
        Vector3 horizontal = Vector3.ProjectOnPlane(pos - _lastPos, Vector3.up);
        float speed = horizontal.magnitude / dt;
        _lastPos = pos;

        // Debounce walk/stand switches so a single odd frame doesn't flip the animation.
        bool walking = speed > 0.6f;
        if (walking) _stoppedSince = Time.time; else _movingSince = Time.time;

        // _movingSince is the last frame that read as standing, and _stoppedSince the last that
        // read as walking. A switch therefore happens only after the new state has held for more
        // than 0.08s.
        if (walking != _moving && (walking ? Time.time - _movingSince : Time.time - _stoppedSince) > 0.08f)
        {
            _moving = walking;
            try { _renderer.ForceMoving(_moving); } catch { }
        }

        // Face the way the remote player is facing.
        try { _renderer.ForceRotation(Quaternion.Euler(0, yaw, 0) * Vector3.forward); } catch { }
    }

    private void EnsureBody()
    {
        if (_body != null) return;
        try { _body = SpawnCharacterModel(); }
        catch (System.Exception e)
        {
            // SpawnCharacterModel already destroys its own partial copy on failure, and _body is
            // still null here because the assignment never completed.
            Plugin.Log.LogWarning($"Couldn't build character model for {DisplayName}: {e.Message}");
            if (_body != null) Object.Destroy(_body);
            _body = null; _renderer = null;
        }
        // Both a thrown failure and a null return (unknown character, local model not ready) fall
        // back to the capsule.
        if (_body == null) MakeCapsule();
        AttachBody();
    }

    private void AttachBody()
    {
        // The body is kinematic with gravity off, so it moves only where Update puts it.
        Body = _body.GetComponent<Rigidbody>();
        if (Body == null) Body = _body.AddComponent<Rigidbody>();
        Body.isKinematic = true;
        Body.useGravity = false;
        RefreshDownedLook();
    }

    private GameObject SpawnCharacterModel()
    {
        var data = UiKit.FindCharacter(Character);

        var me = MyPlayer.Instance;
        if (data == null) { Plugin.Log.LogWarning($"No model for {DisplayName}: unknown character '{Character}'"); return null; }
        if (me == null || me.playerRenderer == null) { Plugin.Log.LogWarning($"No model for {DisplayName}: your own model isn't ready yet"); return null; }

        // Clone the shared body structure first, under a hidden holder, so we can strip the clone back to pure visuals.
        var holder = new GameObject("BonkCoop_ModelHolder");
        // Cloning under an inactive parent keeps the copy inactive, so its scripts don't start
        // before they are stripped.
        holder.SetActive(false);
        GameObject go = null;
        try
        {
            go = Object.Instantiate(me.playerRenderer.gameObject, holder.transform);
            go.name = $"BonkCoop_Remote_{PeerId}";

            // Keep the PlayerRenderer, outlines and Unity's own components, but drop colliders, rigidbodies
            // and the game's scripts, which would act on a player who isn't in this scene.
            foreach (var comp in go.GetComponentsInChildren<Component>(true))
            {
                if (comp == null) continue;
                var it = comp.GetIl2CppType();
                string ns = it.Namespace ?? "";
                string nm = it.Name;
                // The filter keeps PlayerRenderer and Outline by type name, and UnityEngine or
                // TMPro components unless they are colliders or rigidbodies. Everything else is
                // removed.
                bool unity = ns.StartsWith("UnityEngine") || ns.StartsWith("TMPro");
                if (nm == "PlayerRenderer" || nm == "Outline") continue;
                if (unity && comp.TryCast<Collider>() == null && comp.TryCast<Rigidbody>() == null) continue;
                // DestroyImmediate removes the component now, so the GetComponent calls below no
                // longer see it.
                Object.DestroyImmediate(comp);
            }

            // Unparenting keeps the world pose before the holder is destroyed and the copy is
            // activated.
            go.transform.SetParent(null, true);
            Object.Destroy(holder);
            go.SetActive(true);

            _renderer = go.GetComponent<PlayerRenderer>();
            if (_renderer != null)
            {
                // Cleared so the copied renderer stays detached from the local player's movement.
                _renderer.playerMovement = null;
                UiKit.DressModel(go, _renderer, data, UiKit.FindSkin(Skin));
            }
            else Plugin.Log.LogWarning($"Model copy for {DisplayName} has no character renderer");
        }
        catch
        {
            // A failed build leaves nothing behind: the holder, the half-built copy and its
            // renderer go, and the remote keeps (or gets) its capsule.
            Object.Destroy(holder);
            if (go != null) Object.Destroy(go);
            _renderer = null;
            throw;
        }
        // Reached only on success, which is what stops RetryRealModel from trying again.
        _isCapsule = false;
        Plugin.Log.LogInfo($"Built {Character} model for {DisplayName}");
        return go;
    }

    /// <summary>Stand-in body: a tinted capsule with a block for a face.</summary>
    private void MakeCapsule()
    {
        _isCapsule = true;
        _renderer = null;
        _body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        _body.name = $"BonkCoop_Remote_{PeerId}";
        // Only the capsule survives scene loads; a cloned model is not marked this way.
        Object.DontDestroyOnLoad(_body);
        var col = _body.GetComponent<Collider>();
        if (col != null) Object.Destroy(col);

        var r = _body.GetComponent<Renderer>();
        if (r != null)
        {
            var sh = Shader.Find("Unlit/Color");
            if (sh != null) r.material = new Material(sh);
            // The tint is applied even when the unlit shader isn't found, to the primitive's
            // default material.
            r.material.color = new Color(0.24f, 0.82f, 0.78f);
        }

        // Face: a small block on the front
        var face = GameObject.CreatePrimitive(PrimitiveType.Cube);
        var fc = face.GetComponent<Collider>(); if (fc != null) Object.Destroy(fc);
        face.transform.SetParent(_body.transform, false);
        // The face sits half a unit forward on local +z, so it turns with the yaw Update applies.
        face.transform.localPosition = new Vector3(0f, 0.5f, 0.5f);
        face.transform.localScale = new Vector3(0.3f, 0.3f, 0.4f);
    }

    /// <summary>Collapse the body and float a marker over them so teammates can see it.</summary>
    private void RefreshDownedLook()
    {
        if (_body == null) return;
        if (_renderer != null)
        {
            try
            {
                // Disabling the renderer stops its walk and facing drive while the body lies flat,
                // and moving is forced off first.
                _renderer.enabled = !_downed;
                if (_downed) _renderer.ForceMoving(false);
            }
            catch { }
        }

        // The marker is created once, on the first downing, and reused afterwards.
        if (_downed && _marker == null)
        {
            _marker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            _marker.name = "BonkCoop_DownedMarker";
            var c = _marker.GetComponent<Collider>();
            if (c != null) Object.Destroy(c);
            var r = _marker.GetComponent<Renderer>();
            var sh = Shader.Find("Unlit/Color");
            if (sh != null) r.material = new Material(sh);
            r.material.color = new Color(1f, 0.25f, 0.2f);
        }
        // Hides the marker again when the player gets up.
        if (_marker != null) _marker.SetActive(_downed);
    }

    public void LateUpdate()
    {
        if (_marker == null || !_downed || _body == null) return;
        // A ±0.15 sine bob at 3 rad/s keeps the marker between 2.05 and 2.35 units above the body.
        float bob = Mathf.Sin(Time.unscaledTime * 3f) * 0.15f;
        _marker.transform.position = CurrentPosition + Vector3.up * (2.2f + bob);
        _marker.transform.localScale = Vector3.one * 0.45f;
    }

    /// <summary>
    /// Safe to call more than once, since each object is null-checked. After it the buffer is
    /// empty, so Update returns early until new states arrive.
    /// </summary>
    public void Destroy()
    {
        if (_body != null) Object.Destroy(_body);
        if (_marker != null) Object.Destroy(_marker);
        _body = null; Body = null; _marker = null;
        _hiddenRenderers.Clear();
        _buffer.Clear();
    }
}
