/*
 * Keeps co-op players moving between stages together. When someone enters a portal, the game's own
 * portal use is blocked: the host starts a countdown and broadcasts it, and a client instead asks
 * the host to start one. When the countdown ends, the host uses its portal and sends NextStage,
 * and clients follow with their own portal or a direct stage load. The host also re-announces
 * active portals every two seconds so clients can reveal matching portals and trigger requests by
 * distance. Tick runs per frame with the local player and Handle routes incoming packets; all
 * state is static and the portal lists reset whenever the stage index changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Managers;
using BonkCoop.Net;
using UnityEngine;

namespace BonkCoop.Sync;

public static class StageSync
{
    public const float CountdownSeconds = 10f;

    /// <summary>
    /// While _executing is set, OnLocalPortal returns true, so the portal interaction started by
    /// Execute or ClientFollow goes through instead of being intercepted again.
    /// </summary>
    static bool _counting, _final, _executing;
    static float _endTime, _requestCooldown, _nextPortalCheck;
    static int _fromStage = -1;
    static string _who = "";
    /// <summary>
    /// Portal type names and positions reported by the host for the current stage; a client's
    /// proximity checks and NextStage follow-up rely on this list.
    /// </summary>
    static readonly List<(string, Vector3)> _hostPortals = new List<(string, Vector3)>();
    /// <summary>
    /// Native pointers of portals this client has reactivated because the host reported them.
    /// </summary>
    static readonly HashSet<nint> _openedLocally = new HashSet<nint>();
    static int _portalStage = -1;

    
    /// <summary>
    /// Returns whether the game should go on with its portal use. In co-op it returns false unless
    /// a synchronized move is running. A client's requests are limited to one per 3 seconds of
    /// unscaled time.
    /// </summary>
    public static bool OnLocalPortal(bool final)
    {
        if (!CoopNet.InCoop || _executing) return true;
        if (_counting) return false;

        if (CoopNet.IsHost) StartCountdown(final, Steam.SteamLobby.MyId);
        else
        {
            if (Time.unscaledTime < _requestCooldown) return false;
            _requestCooldown = Time.unscaledTime + 3f;
            // Layout: type byte, then 1 for the final portal or 0 otherwise.
            CoopNet.Send(new byte[] { (byte)PacketType.RequestNextStage, (byte)(final ? 1 : 0) }, true);
            Plugin.Log.LogInfo("Told host I entered the portal");
        }
        return false;
    }

    static void StartCountdown(bool final, ulong who)
    {
        if (_counting) return;
        // The stage is sent along so a client on a different stage ignores the countdown.
        int stage = SafeStage();

        BeginLocal(final, stage, CountdownSeconds, who);

        // Layout of 18 bytes is type, bool, int32 stage, float seconds and uint64 player id, which
        // is the order Handle reads for StageCountdown.
        using var ms = new MemoryStream(24);
        using var w = new BinaryWriter(ms);
        w.Write((byte)PacketType.StageCountdown);
        w.Write(final);
        w.Write(stage);
        w.Write(CountdownSeconds);
        w.Write(who);
        w.Flush();
        CoopNet.Send(ms.ToArray(), true);
        Plugin.Log.LogInfo($"Portal countdown started by {_who} (stage {stage}, final={final})");
    }

    static void BeginLocal(bool final, int stage, float seconds, ulong who)
    {
        _counting = true;
        _final = final;
        _fromStage = stage;
        // Unscaled time keeps the countdown length independent of the game's time scale.
        _endTime = Time.unscaledTime + seconds;
        // If the name lookup throws or returns empty, a generic label is used instead.
        try { _who = Steam.SteamLobby.NameOf(who); } catch { _who = "A player"; }
        if (string.IsNullOrEmpty(_who)) _who = "A player";
    }

    public static void Tick(MyPlayer player)
    {
        // Cleared each frame so the HUD text only shows while a countdown is running.
        UI.PartyHud.CountdownText = null;

        int stage = SafeStage();
        if (stage != _portalStage)
        {
            _portalStage = stage;
            _hostPortals.Clear();
            _openedLocally.Clear();
        }

        if (player != null && CoopNet.InCoop && CoopNet.IsHost)
        {
            try { AnnouncePortals(); }
            catch (Exception e) { LogOnce.Error("Portal announce", e); }
        }

        // A client treats coming within 3.5 units of a host-announced portal (squared distance
        // under 12.25) as entering it. Only the first match is used, and the check is skipped
        // during a countdown.
        if (player != null && CoopNet.InCoop && !CoopNet.IsHost && !_counting && _hostPortals.Count > 0)
        {
            try
            {
                Vector3 myPos = player.playerRenderer != null
                    ? player.playerRenderer.transform.position
                    : player.transform.position;
                foreach (var (type, pos) in _hostPortals)
                {
                    const float Trigger = 3.5f;
                    if ((pos - myPos).sqrMagnitude < Trigger * Trigger)
                    {
                        OnLocalPortal(type == "InteractablePortalFinal");
                        break;
                    }
                }
            }
            catch (Exception e) { LogOnce.Error("Portal proximity", e); }
        }

        if (!_counting) return;

        // Losing the player or changing stage ends the countdown without moving anyone.
        if (player == null || SafeStage() != _fromStage)
        {
            _counting = false;
            return;
        }

        float left = _endTime - Time.unscaledTime;
        // Rounded up for display: 2.3 seconds left shows 3, and -0.4 gives 0.
        int seconds = Mathf.Max(0, Mathf.CeilToInt(left));
        UI.PartyHud.CountdownText = $"{_who} entered the portal\nNext stage in {seconds}";

        if (left > 0f) return;

        if (CoopNet.IsHost)
        {
            Execute();
        }
        else if (left < -6f)
        {
            _counting = false;
            Plugin.Log.LogWarning("No teleport from host after the countdown, going to the next stage alone");
            Load(_final);
        }
    }

    static void Execute()
    {
        _counting = false;
        int stage = SafeStage();

        // Six bytes: type, final flag and the int32 stage at offset 2, which Handle reads for
        // ClientFollow.
        var pkt = new byte[2 + 4];
        pkt[0] = (byte)PacketType.NextStage;
        pkt[1] = (byte)(_final ? 1 : 0);
        BitConverter.GetBytes(stage).CopyTo(pkt, 2);
        CoopNet.Send(pkt, true);
        Plugin.Log.LogInfo($"Countdown over: everyone to the next stage (from {stage}, final={_final})");

        // The flag must be set before Interact so the portal's own call into OnLocalPortal is
        // allowed; finally clears it even if something throws.
        _executing = true;
        try
        {
            BaseInteractable portal = _final
                ? UnityEngine.Object.FindObjectOfType<InteractablePortalFinal>()
                : UnityEngine.Object.FindObjectOfType<InteractablePortal>();

            bool used = false;
            if (portal != null)
            {
                try { used = portal.Interact(); }
                catch (Exception e) { Plugin.Log.LogWarning($"Portal use failed: {e.Message}"); }
            }

            // Loads directly if no portal was found, Interact returned false, or it threw.
            if (!used) Load(_final);
        }
        finally
        {
            _executing = false;
        }
    }

    static void Load(bool final)
    {
        if (final) MapController.LoadFinalStage();
        else MapController.LoadNextStage();
    }

    /// <summary>
    /// Returns true for the four stage packet types, even when this side ignores them, and false
    /// for anything else. Only the host acts on requests, and only clients act on countdown,
    /// next-stage and portal-opened packets.
    /// </summary>
    public static bool Handle(PacketType type, BinaryReader r, ulong from)
    {
        switch (type)
        {
            case PacketType.RequestNextStage:
                if (CoopNet.IsHost) StartCountdown(r.ReadByte() == 1, from);
                return true;

            case PacketType.StageCountdown:
                if (!CoopNet.IsHost)
                {
                    bool final = r.ReadBoolean();
                    int st = r.ReadInt32();
                    float sec = r.ReadSingle();
                    ulong who = r.ReadUInt64();
                    // A countdown for another stage, or one arriving during a running countdown,
                    // is dropped.
                    if (st == SafeStage() && !_counting) BeginLocal(final, st, sec, who);
                }
                return true;

            case PacketType.NextStage:
                if (!CoopNet.IsHost) ClientFollow(r.ReadByte() == 1, r.ReadInt32());
                return true;

            case PacketType.PortalOpened:
                if (!CoopNet.IsHost)
                {
                    int st = r.ReadInt32();
                    string portalType = r.ReadString();
                    var pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    OnPortalOpened(st, portalType, pos);
                }
                return true;
        }
        return false;
    }

    static void ClientFollow(bool final, int fromStage)
    {
        int stage = SafeStage();
        // A NextStage sent from a stage this client has already left is ignored.
        if (stage != fromStage)
        {
            Plugin.Log.LogInfo($"Ignoring stage change from {fromStage}, I'm on {stage}");
            return;
        }

        _counting = false;
        Plugin.Log.LogInfo($"Host teleported everyone (final={final}), following");

        string type = final ? "InteractablePortalFinal" : "InteractablePortal";
        BaseInteractable portal = null;
        // Prefers the active local portal nearest the host's announced position for that type,
        // then falls back to any active portal of the type.
        foreach (var (hostType, pos) in _hostPortals)
            if (hostType == type) { portal = FindPortal(type, pos, includeHidden: false); break; }

        if (portal == null)
            portal = final
                ? UnityEngine.Object.FindObjectOfType<InteractablePortalFinal>()
                : UnityEngine.Object.FindObjectOfType<InteractablePortal>();

        bool used = false;
        if (portal != null)
        {
            _executing = true;
            try { used = portal.Interact(); }
            catch (Exception e) { Plugin.Log.LogWarning($"Own portal use failed: {e.Message}"); }
            finally { _executing = false; }
        }

        if (!used) Load(final);
    }

    /// <summary>
    /// True when the interactable has the same type name as a host-announced portal and lies within
    /// 8 units of it (squared distance under 64).
    /// </summary>
    public static bool HostOpened(BaseInteractable interactable)
    {
        if (interactable == null || _hostPortals.Count == 0) return false;

        string type = interactable.GetIl2CppType().Name;
        Vector3 pos = interactable.transform.position;
        foreach (var (hostType, hostPos) in _hostPortals)
            if (hostType == type && (hostPos - pos).sqrMagnitude < 64f) return true;
        return false;
    }

    static void AnnouncePortals()
    {
        // Runs at most every 2 seconds and re-sends every active portal each time; clients discard
        // positions they already know.
        if (Time.unscaledTime < _nextPortalCheck) return;
        _nextPortalCheck = Time.unscaledTime + 2f;

        foreach (var portal in UnityEngine.Object.FindObjectsOfType<InteractablePortal>())
            Announce(portal, "InteractablePortal");
        foreach (var portal in UnityEngine.Object.FindObjectsOfType<InteractablePortalFinal>())
            Announce(portal, "InteractablePortalFinal");
    }

    static void Announce(BaseInteractable portal, string type)
    {
        if (portal == null || !portal.gameObject.activeInHierarchy) return;

        Vector3 pos = portal.transform.position;
        using var ms = new MemoryStream(48);
        using var w = new BinaryWriter(ms);
        w.Write((byte)PacketType.PortalOpened);
        w.Write(SafeStage());
        // BinaryWriter writes the string with a length prefix, which matches ReadString in Handle.
        w.Write(type);
        w.Write(pos.x);
        w.Write(pos.y);
        w.Write(pos.z);
        w.Flush();
        CoopNet.Send(ms.ToArray(), true);
    }

    static void OnPortalOpened(int stage, string type, Vector3 pos)
    {
        if (stage != SafeStage()) return;

        bool known = false;
        foreach (var (hostType, hostPos) in _hostPortals)
            if (hostType == type && (hostPos - pos).sqrMagnitude < 1f) known = true;
        if (!known) _hostPortals.Add((type, pos));

        BaseInteractable portal = FindPortal(type, pos, includeHidden: true);
        if (portal == null)
        {
            LogOnce.Warn($"Host opened a {type} at {pos}, but I couldn't find mine");
            return;
        }

        // A portal already opened and still active is left alone; if it was deactivated again, it
        // is reactivated below.
        if (_openedLocally.Contains(portal.Pointer) && portal.gameObject.activeInHierarchy) return;

        // Activates the portal and each inactive ancestor, since an inactive parent would still
        // hide it.
        for (Transform tr = portal.transform; tr != null; tr = tr.parent)
            if (!tr.gameObject.activeSelf) tr.gameObject.SetActive(true);

        _openedLocally.Add(portal.Pointer);
        // The notice only appears the first time a position is reported.
        if (!known)
        {
            UI.PartyHud.Notice("The exit portal is open!");
            Plugin.Log.LogInfo($"Opened {type} at {pos} because the host's portal opened");
        }
    }

    /// <summary>
    /// Returns the candidate with the exact type name that lies nearest to pos within 8 units, or
    /// null. With includeHidden, inactive objects are searched too, and the scene check skips
    /// objects that belong to no valid scene.
    /// </summary>
    static BaseInteractable FindPortal(string type, Vector3 pos, bool includeHidden)
    {
        BaseInteractable best = null;
        float bestDist = 64f;

        IEnumerable<BaseInteractable> candidates;
        if (includeHidden) candidates = Resources.FindObjectsOfTypeAll<BaseInteractable>();
        else candidates = UnityEngine.Object.FindObjectsOfType<BaseInteractable>();

        foreach (var candidate in candidates)
        {
            if (candidate == null) continue;
            if (!candidate.gameObject.scene.IsValid() || candidate.GetIl2CppType().Name != type) continue;

            float dist = (candidate.transform.position - pos).sqrMagnitude;
            if (dist < bestDist)
            {
                bestDist = dist;
                best = candidate;
            }
        }
        return best;
    }

    /// <summary>
    /// Returns -1 when the stage index cannot be read, so two failed reads compare as the same
    /// stage.
    /// </summary>
    static int SafeStage()
    {
        try { return MapController.GetStageIndex(); }
        catch { return -1; }
    }
}
