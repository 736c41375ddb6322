/*
 * Draws an overlay with HP frames for teammates during play, a party list that adds the local
 * player on the pause screen, and centred notice, countdown and status labels. Each Tick call gets
 * the local player, or null when out of game. At most every 0.1 s of unscaled time it rebuilds the
 * teammate list from lobby members matched to connected remote players. It then shows or hides the
 * roots, and only on those refreshes resizes and fills the frames. EnsureCanvas builds the canvas
 * on first need and keeps it across scene loads; Notice and Tick share the static state.
 */
using System.Collections.Generic;
using Assets.Scripts.Actors.Player;
using BonkCoop.Steam;
using BonkCoop.Sync;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using MyTime = Assets.Scripts.Utility.MyTime;

namespace BonkCoop.UI;

// Party frames: teammate portraits + HP bars while playing, full party list on the pause screen.
public static class PartyHud
{
    private static GameObject _canvas;
    private static RectTransform _framesRoot;
    private static RectTransform _pauseRoot;
    private static PauseUi _pauseUi;
    /// <summary>
    /// Unscaled time before which IsPaused may not search the scene for a PauseUi again.
    /// </summary>
    private static float _nextPauseLookup;
    /// <summary>
    /// Unscaled time of the next teammate-list rebuild and frame update in Tick.
    /// </summary>
    private static float _nextRefresh;

    private const float FrameW = 300f;
    private const float FrameH = 64f;
    private const float IconSize = 56f;
    private const float BarW = 220f;
    private const float BarH = 16f;
    private static readonly Color HpRed = new(0.86f, 0.05f, 0.05f, 1f);
    private static readonly Color HpBack = new(0f, 0f, 0f, 0.55f);

    /// <summary>
    /// Handles for one row; Character caches the character whose icon is shown, so Fill looks up
    /// the icon only when it changes.
    /// </summary>
    private class Frame
    {
        public GameObject Root;
        public RawImage Icon;
        public TextMeshProUGUI Name;
        public RectTransform HpFill;
        public TextMeshProUGUI HpText;
        public string Character;
    }

    /// <summary>
    /// Pooled rows; after SyncFrames, row i displays entry i.
    /// </summary>
    private static readonly List<Frame> _frames = [];
    private static readonly List<Frame> _pauseRows = [];

    /// <summary>
    /// Snapshot of one player for display; Connecting marks a lobby member with no matching remote
    /// player, whose Hp and MaxHp stay 0.
    /// </summary>
    private struct Entry
    {
        public string Name, Character;
        public int Hp, MaxHp;
        public bool IsMe, Downed, Connecting;
        public ulong Id;
    }
    private static List<Entry> _others = [];

    public static string CenterText;
    public static string CountdownText;
    private static TextMeshProUGUI _center, _notice, _countdown;
    private static float _noticeUntil;

    /// <summary>
    /// Unscaled time keeps the 3.5 s notice timer running while timeScale is zero; the canvas is
    /// created first because _notice may not exist yet.
    /// </summary>
    public static void Notice(string text)
    {
        EnsureCanvas();
        _notice.text = text;
        _noticeUntil = Time.unscaledTime + 3.5f;
    }

    /// <summary>
    /// In a lobby, lists each non-local member in lobby order with HP from the remote of the same
    /// PeerId; outside a lobby, lists every remote directly.
    /// </summary>
    private static List<Entry> Teammates()
    {
        var list = new List<Entry>();
        var byId = new Dictionary<ulong, RemotePlayer>();
        // If two remotes share a PeerId, the later one wins.
        foreach (var r in CoopManager.Remotes) byId[r.PeerId] = r;

        if (SteamLobby.InLobby)
            foreach (var m in SteamLobby.Members)
            {
                if (m.IsMe) continue;
                if (byId.TryGetValue(m.Id, out var r))
                    list.Add(new Entry { Name = m.Name, Character = m.Character, Hp = r.Hp, MaxHp = r.MaxHp, Downed = r.Downed, Id = m.Id });
                else
                    list.Add(new Entry { Name = m.Name, Character = m.Character, Connecting = true, Id = m.Id });
            }
        else
            foreach (var r in byId.Values)
                list.Add(new Entry { Name = r.DisplayName, Character = r.Character, Hp = r.Hp, MaxHp = r.MaxHp, Downed = r.Downed, Id = r.PeerId });

        return list;
    }

    public static void Tick(MyPlayer player)
    {
        bool ingame = player != null;
        bool refresh = Time.unscaledTime >= _nextRefresh;
        if (refresh)
        {
            _nextRefresh = Time.unscaledTime + 0.1f;
            // Out of game the list is emptied, so no stale teammates appear when play resumes.
            _others = ingame ? Teammates() : [];
        }

        var others = _others;
        bool noticeOn = _notice != null && Time.unscaledTime < _noticeUntil;
        bool countdownOn = !string.IsNullOrEmpty(CountdownText);
        // The canvas hides when out of game or when there is nothing to show; CenterText is
        // cleared so an old status does not return later.
        if (!ingame || (others.Count == 0 && !noticeOn && !countdownOn && string.IsNullOrEmpty(CenterText)))
        {
            if (_canvas != null) _canvas.SetActive(false);
            CenterText = null;
            return;
        }
        EnsureCanvas();
        _canvas.SetActive(true);
        _notice.gameObject.SetActive(noticeOn);
        _countdown.gameObject.SetActive(countdownOn);
        if (countdownOn) _countdown.text = CountdownText;
        _center.gameObject.SetActive(!string.IsNullOrEmpty(CenterText));
        if (!string.IsNullOrEmpty(CenterText)) _center.text = CenterText;

        bool paused = IsPaused();
        bool tabHeldTime = false;
        // Time stopped without the pause menu open hides the frames; any exception leaves this
        // false.
        try { tabHeldTime = MyTime.paused && !paused; } catch { }

        _pauseRoot.gameObject.SetActive(paused);
        _framesRoot.gameObject.SetActive(!paused && !tabHeldTime);

        // Between refreshes, frames keep their last layout and values.
        if (!refresh) return;

        // Frames stack down from the top of _framesRoot, 74 apart: three teammates sit at y 0, -74
        // and -148.
        SyncFrames(_frames, _framesRoot, others.Count, 0f, -74f, compact: true);
        for (int i = 0; i < others.Count; i++) Fill(_frames[i], others[i]);

        if (paused)
        {
            var rows = new List<Entry> { MyEntry(player) };
            rows.AddRange(others);
            // The height grows 76 per row after an 80-unit header: you plus two teammates gives 80
            // + 3*76 = 308.
            _pauseRoot.sizeDelta = new Vector2(360f, 80f + rows.Count * 76f);
            SyncFrames(_pauseRows, _pauseRoot, rows.Count, -64f, -76f, compact: false);
            for (int i = 0; i < rows.Count; i++) Fill(_pauseRows[i], rows[i]);
        }
    }

    /// <summary>
    /// If health can't be read, Hp and MaxHp stay 0, and Fill shows an empty bar with no number.
    /// </summary>
    private static Entry MyEntry(MyPlayer player)
    {
        int hp = 0, maxHp = 0;
        try { var ph = player.inventory?.playerHealth; if (ph != null) { hp = ph.hp; maxHp = ph.maxHp; } } catch { }
        string myName = SteamLobby.InLobby ? SteamLobby.NameOf(SteamLobby.MyId) : "You";
        return new Entry { Name = myName + " (you)", Character = SteamLobby.MyCharacter, Hp = hp, MaxHp = maxHp, IsMe = true, Downed = DownedSync.Downed };
    }

    /// <summary>
    /// Searches the scene for PauseUi at most once a second until one is found; counts as paused if
    /// it reports so or its main object is active, and any exception counts as not paused.
    /// </summary>
    private static bool IsPaused()
    {
        if (_pauseUi == null && Time.unscaledTime >= _nextPauseLookup)
        {
            _nextPauseLookup = Time.unscaledTime + 1f;
            _pauseUi = Object.FindObjectOfType<PauseUi>();
        }
        try
        {
            if (_pauseUi == null) return false;
            var main = _pauseUi.main;
            return _pauseUi.IsPaused() || (main != null && main.activeInHierarchy);
        }
        catch { return false; }
    }

    /// <summary>
    /// Overlay canvas at sorting order 60, scaled from a 1920x1080 reference that weighs width and
    /// height equally.
    /// </summary>
    private static void EnsureCanvas()
    {
        if (_canvas != null) return;
        _canvas = new GameObject("BonkCoop_PartyHud");
        Object.DontDestroyOnLoad(_canvas);
        var c = _canvas.AddComponent<Canvas>();
        c.renderMode = RenderMode.ScreenSpaceOverlay;
        c.sortingOrder = 60;
        var s = _canvas.AddComponent<CanvasScaler>();
        s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        s.referenceResolution = new Vector2(1920, 1080);
        s.matchWidthOrHeight = 0.5f;
        var root = _canvas.GetComponent<RectTransform>();

        _framesRoot = UiKit.MakeRect("Frames", root, 0f, -345f, FrameW, 400f);
        // Anchored to the top-right corner: frames sit 30 units in from the right edge and 395
        // down from the top, replacing the position passed to MakeRect.
        _framesRoot.pivot = _framesRoot.anchorMin = _framesRoot.anchorMax = new Vector2(1f, 1f);
        _framesRoot.anchoredPosition = new Vector2(-30f, -395f);

        var panel = UiKit.MakePanel(root, 60f, -530f, 360f, 200f);
        _pauseRoot = panel.rectTransform;
        // Keeps the panel from catching pointer raycasts.
        panel.raycastTarget = false;
        UiKit.MakeLabel(_pauseRoot, "Players", 20f, -10f, 300f, 46f, 34f, TextAlignmentOptions.BottomLeft);

        _center = UiKit.MakeLabel(root, "", 0f, 0f, 1000f, 120f, 40f, TextAlignmentOptions.Center);
        _center.rectTransform.pivot = _center.rectTransform.anchorMin = _center.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        _center.rectTransform.anchoredPosition = new Vector2(0f, -170f);
        _countdown = UiKit.MakeLabel(root, "", 0f, 0f, 1100f, 130f, 52f, TextAlignmentOptions.Center,
            new Color(0.55f, 0.85f, 1f));
        _countdown.rectTransform.pivot = _countdown.rectTransform.anchorMin = _countdown.rectTransform.anchorMax = new Vector2(0.5f, 1f);
        _countdown.rectTransform.anchoredPosition = new Vector2(0f, -190f);
        _notice = UiKit.MakeLabel(root, "", 0f, 0f, 1000f, 60f, 34f, TextAlignmentOptions.Center,
            new Color(1f, 0.85f, 0.3f));
        _notice.rectTransform.pivot = _notice.rectTransform.anchorMin = _notice.rectTransform.anchorMax = new Vector2(0.5f, 1f);
        _notice.rectTransform.anchoredPosition = new Vector2(0f, -140f);
    }

    /// <summary>
    /// Grows the pool with new frames or destroys frames from the end until it holds count, then
    /// lays out every frame; compact rows sit at x 0, full rows at x 30.
    /// </summary>
    private static void SyncFrames(List<Frame> list, RectTransform parent, int count, float startY, float step,
        bool compact)
    {
        while (list.Count < count) list.Add(MakeFrame(parent, compact));
        while (list.Count > count) { Object.Destroy(list[list.Count - 1].Root); list.RemoveAt(list.Count - 1); }
        for (int i = 0; i < list.Count; i++)
            list[i].Root.GetComponent<RectTransform>().anchoredPosition = new Vector2(compact ? 0f : 30f, startY + i * step);
    }

    /// <summary>
    /// Compact frames get a translucent dark backing; the name, bar and HP text sit right of the
    /// icon at x 70.
    /// </summary>
    private static Frame MakeFrame(RectTransform parent, bool compact)
    {
        var f = new Frame();
        var root = UiKit.MakeRect("Frame", parent, 0f, 0f, FrameW, FrameH);
        f.Root = root.gameObject;
        if (compact) { var bg = root.gameObject.AddComponent<Image>(); bg.color = new Color(0f, 0f, 0f, 0.45f); bg.raycastTarget = false; }

        var iconRt = UiKit.MakeRect("Icon", root, 4f, -4f, IconSize, IconSize);
        f.Icon = iconRt.gameObject.AddComponent<RawImage>();
        f.Icon.raycastTarget = false;

        const float textX = IconSize + 14f;
        f.Name = UiKit.MakeLabel(root, "", textX, -2f, BarW, 28f, 24f, TextAlignmentOptions.BottomLeft);
        var back = UiKit.MakeRect("HpBack", root, textX, -32f, BarW, BarH);
        var bgImg = back.gameObject.AddComponent<Image>(); bgImg.color = HpBack; bgImg.raycastTarget = false;
        // Starts at full bar width; Fill sets the width from the HP fraction.
        f.HpFill = UiKit.MakeRect("HpFill", back, 0f, 0f, BarW, BarH);
        var fillImg = f.HpFill.gameObject.AddComponent<Image>(); fillImg.color = HpRed; fillImg.raycastTarget = false;
        f.HpText = UiKit.MakeLabel(back, "", 0f, 1f, BarW, BarH, 15f, TextAlignmentOptions.Center);
        return f;
    }

    private static void Fill(Frame f, Entry e)
    {
        f.Name.text = e.Name;
        // White for you, light red when downed, otherwise a per-player colour keyed by Id.
        f.Name.color = e.IsMe ? Color.white : (e.Downed ? new Color(1f, 0.35f, 0.3f) : MinimapMarkers.ColorFor(e.Id));
        // Downed or unknown max HP gives an empty bar; 30/120 gives 0.25, a width of 55.
        float pct = e.Downed ? 0f : (e.MaxHp > 0 ? Mathf.Clamp01((float)e.Hp / e.MaxHp) : 0f);
        f.HpFill.sizeDelta = new Vector2(BarW * pct, BarH);
        // The first match wins: DOWN, then loading..., then hp/max, else blank.
        f.HpText.text = e.Downed ? "DOWN" : (e.Connecting ? "loading..." : (e.MaxHp > 0 ? $"{e.Hp}/{e.MaxHp}" : ""));
        if (f.Character != e.Character)
        {
            f.Character = e.Character;
            var cd = UiKit.FindCharacter(e.Character);
            f.Icon.texture = cd != null ? cd.icon : null;
            // An unknown character gets no texture and a faint 0.15-alpha tint as a placeholder.
            f.Icon.color = cd != null ? Color.white : new Color(1f, 1f, 1f, 0.15f);
        }
    }
}
