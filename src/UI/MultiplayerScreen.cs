/*
 * Builds a screen-space overlay for the multiplayer lobby and runs it on top of the game's main
 * menu. Open hides the menu tab and its selection arrows and moves the menu camera; Close and
 * CloseForRun undo this. While open, Tick polls friend lobbies every two seconds when not in a
 * lobby, builds a key string from lobby state, members and friend lobbies, and rebuilds the
 * widgets only when that key changes. During a character or map pick the overlay is hidden and the
 * game's own tab is shown; CheckPickCancelled watches for the game leaving that tab, and
 * ReturnFromPick brings the overlay back. All state is static, so there is one screen per process.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BonkCoop.Steam;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BonkCoop.UI;

public static class MultiplayerScreen
{
    /// <summary>
    /// Canvas object created once by EnsureRoot and reused; closing only deactivates it.
    /// </summary>
    private static GameObject _root;
    /// <summary>
    /// Full-screen child that holds every built widget; Rebuild destroys all of its children before
    /// drawing again.
    /// </summary>
    private static RectTransform _content;
    /// <summary>
    /// Captured in Open; the null checks in the pick, camera and menu-hiding helpers cover calls
    /// made before Open.
    /// </summary>
    private static MainMenu _menu;
    /// <summary>
    /// Key that was last drawn; setting it to null forces a rebuild on the next Tick, because no
    /// key StateKey returns is null.
    /// </summary>
    private static string _shownKey;
    /// <summary>
    /// Unscaled time of the next friend scan; zero makes the first Tick after Open scan at once.
    /// </summary>
    private static float _nextFriendScan;
    /// <summary>
    /// Result of the last successful scan; a failed scan keeps the previous list.
    /// </summary>
    private static List<SteamLobby.FriendLobby> _friendLobbies = new List<SteamLobby.FriendLobby>();
    private static bool _open;
    /// <summary>
    /// Unscaled time a pick began, used for the 0.75 second grace period in CheckPickCancelled.
    /// </summary>
    private static float _pickStarted;

    public static bool IsOpen
    {
        // Unity's null check on _root also treats a destroyed object as null, so the screen counts
        // as closed if its canvas is gone.
        get { return _open && _root != null; }
    }

    /// <summary>
    /// While true, the game's character select replaces the overlay; Tick only checks for a cancel,
    /// and LateTick leaves the cursor alone.
    /// </summary>
    public static bool PickingCharacter { get; private set; }

    public static bool PickingMap { get; private set; }

    // screen layout: a column of buttons on the left and a panel on the right
    private const float LeftX = 40f;
    /// <summary>
    /// Y of the first left button; each later one is BtnGap lower, so index 2 sits at -340 - 2 * 86
    /// = -512, in the 1920x1080 reference space set in EnsureRoot.
    /// </summary>
    private const float LeftTop = -340f;
    private const float BtnW = 300f;
    private const float BtnH = 72f;
    private const float BtnGap = 86f;
    /// <summary>
    /// Panel position and size, passed unchanged to UiKit.MakePanel by RightPanel.
    /// </summary>
    private const float PanelX = 1400f;
    private const float PanelY = -250f;
    private const float PanelW = 480f;
    private const float PanelH = 580f;

    private static readonly Color Red = new Color(1f, 0.35f, 0.30f);
    private static readonly Color Green = new Color(0.45f, 0.95f, 0.45f);
    private static readonly Color Gold = new Color(1f, 0.85f, 0.30f);
    private static readonly Color Grey = new Color(0.7f, 0.7f, 0.7f);

    // selection arrows hidden while we are open
    private static readonly List<GameObject> _hiddenArrows = new List<GameObject>();
    /// <summary>
    /// Only arrows that were active are recorded, so showing restores exactly those; arrows are
    /// already inactive after a hide, so a second hide adds nothing.
    /// </summary>
    private static void HideSelectionArrows(bool hide)
    {
        if (hide)
        {
            // the menu's selection arrows would otherwise show over our screen
            SelectionArrow[] arrows = UnityEngine.Object.FindObjectsOfType<SelectionArrow>();
            for (int i = 0; i < arrows.Length; i++)
            {
                if (arrows[i] == null || !arrows[i].gameObject.activeSelf)
                {
                    continue;
                }
                arrows[i].gameObject.SetActive(false);
                _hiddenArrows.Add(arrows[i].gameObject);
            }
        }
        else
        {
            for (int i = 0; i < _hiddenArrows.Count; i++)
            {
                if (_hiddenArrows[i] != null)
                {
                    _hiddenArrows[i].SetActive(true);
                }
            }
            // Emptied so the next hide starts a fresh record.
            _hiddenArrows.Clear();
        }
    }

    /// <summary>
    /// The CanvasGroup is added on first use and kept, so later calls only toggle alpha and input.
    /// </summary>
    private static void SetMenuHidden(bool hidden)
    {
        if (_menu == null || _menu.tabMenu == null)
        {
            return;
        }
        // the tab keeps its own state, we only fade it and make it stop taking clicks
        GameObject tab = _menu.tabMenu;
        CanvasGroup group = tab.GetComponent<CanvasGroup>();
        if (group == null)
        {
            group = tab.AddComponent<CanvasGroup>();
        }
        group.alpha = hidden ? 0f : 1f;
        group.interactable = !hidden;
        group.blocksRaycasts = !hidden;
    }

    /// <summary>
    /// EnsureRoot must come before _root.SetActive; clearing _shownKey and _nextFriendScan makes
    /// the first Tick scan and rebuild immediately.
    /// </summary>
    public static void Open(MainMenu menu)
    {
        _menu = menu;
        EnsureRoot();
        _open = true;
        PickingCharacter = false;
        PickingMap = false;
        SetMenuHidden(true);
        HideSelectionArrows(true);
        _root.SetActive(true);
        EnsureEventSystem();
        CameraToCharacters(true);
        _shownKey = null;
        _nextFriendScan = 0f;
    }

    /// <summary>
    /// Reverses Open and also returns the camera to the main view.
    /// </summary>
    public static void Close()
    {
        _open = false;
        PickingCharacter = false;
        PickingMap = false;
        LobbyLineup.Hide();
        CameraToCharacters(false);
        if (_root != null)
        {
            _root.SetActive(false);
        }
        SetMenuHidden(false);
        HideSelectionArrows(false);
    }

    /// <summary>
    /// _open stays true, so Tick keeps running and can detect a cancelled pick through
    /// CheckPickCancelled.
    /// </summary>
    private static void StartCharacterPick()
    {
        if (_menu == null)
        {
            return;
        }
        PickingCharacter = true;
        _pickStarted = Time.unscaledTime;
        // Paired with SetPicking(false) in ReturnFromPick, which only sends it while
        // PickingCharacter is still set.
        SteamLobby.SetPicking(true);
        LobbyLineup.Hide();
        _root.SetActive(false);
        // Arrows are restored so the game's own select screen has its usual ones.
        HideSelectionArrows(false);
        // the game shows its own character select screen
        _menu.GoToCharacterSelection();
    }

    /// <summary>
    /// Unlike the character pick, this does not call SteamLobby.SetPicking.
    /// </summary>
    private static void StartMapPick()
    {
        if (_menu == null)
        {
            return;
        }
        PickingMap = true;
        _pickStarted = Time.unscaledTime;
        LobbyLineup.Hide();
        _root.SetActive(false);
        HideSelectionArrows(false);
        _menu.GoToMapSelection();
    }

    // the host picked a map and the run starts, close ours without moving the camera
    public static void CloseForRun()
    {
        // Unlike Close, this sets the auto-open suppression and never calls
        // CameraToCharacters(false).
        MultiplayerMenu.SuppressAutoOpen = true;
        PickingMap = false;
        PickingCharacter = false;
        _open = false;
        LobbyLineup.Hide();
        if (_root != null)
        {
            _root.SetActive(false);
        }
        SetMenuHidden(false);
        HideSelectionArrows(false);
    }

    /// <summary>
    /// Stores the choice in the lobby, then reuses the same return path as a cancel.
    /// </summary>
    public static void OnCharacterPicked(string character, string skin)
    {
        Plugin.Log.LogInfo($"Picked {character} (skin {skin}) for the lobby");
        SteamLobby.SetCharacter(character, skin);
        ReturnFromPick();
    }

    // shared by a finished pick and a cancelled one, both lead back to the lobby screen
    private static void ReturnFromPick()
    {
        // stop advertising the character select screen
        if (PickingCharacter)
        {
            // Checked before PickingCharacter is cleared below; clearing first would skip this
            // call.
            SteamLobby.SetPicking(false);
        }
        PickingCharacter = false;
        PickingMap = false;
        if (_menu != null)
        {
            _menu.GoToMenu();
        }
        // GoToMenu runs first, and the tab is then hidden again so the overlay covers the menu.
        SetMenuHidden(true);
        HideSelectionArrows(true);
        _root.SetActive(true);
        CameraToCharacters(true);
        // Forces a rebuild so the screen reflects any change made while it was hidden.
        _shownKey = null;
    }

    /// <summary>
    /// True moves the camera to the character view, false to the main view; any exception is only
    /// logged, so Open and Close still finish.
    /// </summary>
    private static void CameraToCharacters(bool close)
    {
        try
        {
            MenuCamera cam = _menu != null ? _menu.menuCamera : null;
            if (cam == null)
            {
                return;
            }
            if (close)
            {
                cam.GoToCharacters();
            }
            else
            {
                cam.GoToMain();
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Camera move failed: {e.Message}");
        }
    }

    /// <summary>
    /// Picking takes precedence over Ready, so a member who is both shows "Choosing character" in
    /// grey.
    /// </summary>
    public static string StatusText(SteamLobby.Member m, out Color color)
    {
        if (m.Picking)
        {
            color = Grey;
            return "Choosing character";
        }
        if (m.Ready)
        {
            color = Green;
            return "Ready";
        }
        color = Grey;
        return "In menu";
    }

    // if the game left the pick tab without a pick, go back to the lobby screen
    private static void CheckPickCancelled()
    {
        if (!PickingCharacter && !PickingMap)
        {
            return;
        }
        // give the menu transition a moment to settle before checking
        if (Time.unscaledTime - _pickStarted < 0.75f || _menu == null)
        {
            // Example: a pick started at t = 10.0 is not checked until t = 10.75.
            return;
        }
        GameObject tab = _menu.currentTab;
        GameObject pickTab = PickingMap ? _menu.tabMaps : _menu.tabCharacters;
        // Any other current tab, or a missing one, counts as a cancel; the two tabs are compared
        // by their Pointer values.
        if (tab == null || pickTab == null || tab.Pointer != pickTab.Pointer)
        {
            ReturnFromPick();
        }
    }

    private static void EnsureEventSystem()
    {
        // scene changes often leave no active EventSystem, add one so clicks work anywhere
        if (EventSystem.current != null)
        {
            return;
        }
        GameObject go = new GameObject("BonkCoop_EventSystem");
        go.AddComponent<EventSystem>();
        go.AddComponent<StandaloneInputModule>();
        Plugin.Log.LogInfo("No EventSystem found, created one");
    }

    /// <summary>
    /// Runs only while the lobby screen itself is showing, leaving cursor control to the game
    /// during a pick.
    /// </summary>
    public static void LateTick()
    {
        if (!IsOpen || PickingCharacter || PickingMap)
        {
            return;
        }
        // whatever else runs on this scene leaves the game cursor locked, so
        // fix it after everything else has run
        Cursor.visible = true;
        Cursor.lockState = CursorLockMode.None;
    }

    private static void EnsureRoot()
    {
        if (_root != null)
        {
            return;
        }

        _root = new GameObject("BonkCoop_MultiplayerScreen");
        Canvas canvas = _root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Order 50 decides whether this overlay draws above or below other overlay canvases.
        canvas.sortingOrder = 50;
        CanvasScaler scaler = _root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // A match of 0.5 averages width and height scaling in log space; at 3840x1080 the factors
        // 2 and 1 give 2^0.5, about 1.41.
        scaler.matchWidthOrHeight = 0.5f;
        _root.AddComponent<GraphicRaycaster>();

        RectTransform rootRect = _root.GetComponent<RectTransform>();
        _content = UiKit.MakeRect("Content", rootRect, 0f, 0f, 1920f, 1080f);
        _content.anchorMin = Vector2.zero;
        _content.anchorMax = Vector2.one;
        // Anchors at the corners with zero offsets stretch the content over the whole canvas.
        _content.offsetMin = _content.offsetMax = Vector2.zero;
    }

    public static void Tick()
    {
        if (!IsOpen)
        {
            return;
        }
        if (PickingCharacter || PickingMap)
        {
            CheckPickCancelled();
            return;
        }
        // Escape closes only in the None state; while creating, joining or in a lobby it does
        // nothing.
        if (Input.GetKeyDown(KeyCode.Escape) && SteamLobby.State == SteamLobby.LobbyState.None)
        {
            Close();
            return;
        }

        if (SteamLobby.State == SteamLobby.LobbyState.None && Time.unscaledTime >= _nextFriendScan)
        {
            // The next scan time is set before the call, so a throwing scan still waits two
            // seconds before retrying.
            _nextFriendScan = Time.unscaledTime + 2f;
            try
            {
                _friendLobbies = SteamLobby.FindFriendLobbies();
            }
            catch (Exception e)
            {
                Net.LogOnce.Warn($"Friend scan failed: {e.Message}");
            }
        }

        // Widgets are rebuilt only when the key changes; the selection is cleared after each
        // rebuild.
        string key = StateKey();
        if (key != _shownKey)
        {
            _shownKey = key;
            Rebuild();
            ClearSelection();
        }

        if (SteamLobby.InLobby)
        {
            // The lineup receives the overlay's own rect and canvas each frame while in a lobby.
            LobbyLineup.Tick(_root.GetComponent<RectTransform>(), _root.GetComponent<Canvas>());
        }
        else
        {
            LobbyLineup.Hide();
        }
    }

    // clear the selection after a rebuild so nothing looks pre-selected
    private static void ClearSelection()
    {
        EventSystem system = EventSystem.current;
        if (system == null)
        {
            return;
        }
        system.SetSelectedGameObject(null);
    }

    /// <summary>
    /// Example: state None, empty error, not host, no members and one friend lobby gives
    /// "None||False#" followed by that lobby's id and friend name.
    /// </summary>
    private static string StateKey()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append(SteamLobby.State).Append('|').Append(SteamLobby.Error).Append('|')
            .Append(SteamLobby.IsHost);
        List<SteamLobby.Member> members = SteamLobby.Members;
        for (int i = 0; i < members.Count; i++)
        {
            SteamLobby.Member m = members[i];
            sb.Append('|').Append(m.Id).Append(m.Name).Append(m.Ready).Append(m.Character).Append(m.Picking);
        }
        // Friend lobbies count only in the None state, the same state in which Tick scans them.
        if (SteamLobby.State == SteamLobby.LobbyState.None)
        {
            for (int i = 0; i < _friendLobbies.Count; i++)
            {
                sb.Append('#').Append(_friendLobbies[i].LobbyId).Append(_friendLobbies[i].FriendName);
            }
        }
        return sb.ToString();
    }

    private static void Rebuild()
    {
        // clear the previous content first
        for (int i = _content.childCount - 1; i >= 0; i--)
        {
            // Unity's Destroy takes effect at the end of the frame, so old and new widgets both
            // exist until then.
            UnityEngine.Object.Destroy(_content.GetChild(i).gameObject);
        }

        switch (SteamLobby.State)
        {
            case SteamLobby.LobbyState.None: BuildChoose(); break;
            case SteamLobby.LobbyState.Creating:
            // Creating and Joining reuse the choose layout, with its buttons disabled or
            // relabelled; any other state leaves the content empty.
            case SteamLobby.LobbyState.Joining: BuildChoose(); break;
            case SteamLobby.LobbyState.InLobby: BuildLobby(); break;
        }
    }

    private static void LeftTitle(string text)
    {
        UiKit.MakeLabel(_content, text, LeftX, -240f, 520f, 70f, 54f, TextAlignmentOptions.Left, null);
    }

    private static Button LeftButton(int index, string text, Action onClick, bool enabled = true)
    {
        // Example: index 1 places the button at y = -340 - 86 = -426.
        return UiKit.MakeButton(_content, text, LeftX, LeftTop - (index * BtnGap), BtnW, BtnH, onClick, 34f, enabled);
    }

    private static RectTransform RightPanel(string title)
    {
        Image panel = UiKit.MakePanel(_content, PanelX, PanelY, PanelW, PanelH);
        // title centered at the top of the box
        UiKit.MakeLabel(panel.rectTransform, title, 20f, -14f, 440f, 60f, 40f,
            TextAlignmentOptions.Center, null);
        return panel.rectTransform;
    }

    private static void ErrorLine(RectTransform panel, float y)
    {
        // Nothing is drawn for a null or empty error; each caller picks the row.
        if (!string.IsNullOrEmpty(SteamLobby.Error))
        {
            UiKit.MakeLabel(panel, SteamLobby.Error, 20f, y, 440f, 70f, 22f,
                TextAlignmentOptions.Center, Red);
        }
    }

    private static void BuildChoose()
    {
        bool creating = SteamLobby.State == SteamLobby.LobbyState.Creating;
        bool joining = SteamLobby.State == SteamLobby.LobbyState.Joining;
        // While busy, Host is disabled and the second button becomes Cancel, calling Leave instead
        // of closing.
        bool busy = creating || joining;

        LeftTitle("Multiplayer");
        LeftButton(0, creating ? "Creating lobby..." : "Host game", SteamLobby.Host, !busy);
        LeftButton(1, busy ? "Cancel" : "Back", busy ? (Action)SteamLobby.Leave : Close);

        RectTransform panel = RightPanel(joining ? "Joining lobby..." : "Join a friend");
        float y = -90f;
        if (_friendLobbies.Count == 0)
        {
            UiKit.MakeLabel(panel, "No friends hosting right now.\nAsk a friend to host, then invite you through Steam.",
                24f, y, 432f, 110f, 24f, TextAlignmentOptions.Center, Grey);
        }
        else
        {
            foreach (SteamLobby.FriendLobby f in _friendLobbies)
            {
                // Rows start at -90 and step by 70, so at most five fit (-90 to -370); the sixth
                // at -440 stops the loop.
                if (y < -420f)
                {
                    break;
                }
                // Each Join button captures the id of its own row.
                ulong id = f.LobbyId;
                UiKit.MakeLabel(panel, f.FriendName, 28f, y - 6f, 270f, 50f, 30f, TextAlignmentOptions.Left, null);
                UiKit.MakeButton(panel, "Join", 310f, y, 140f, 56f, () => SteamLobby.Join(id), 28f);
                y -= 70f;
            }
        }
        UiKit.MakeButton(panel, "Join lobby code from clipboard", 24f, -490f, 432f, 58f, JoinFromClipboard, 24f);
        ErrorLine(panel, -410f);
    }

    private static void BuildWaiting(string text)
    {
        LeftTitle("Multiplayer");
        LeftButton(0, "Cancel", SteamLobby.Leave);
        UiKit.MakeLabel(RightPanel("Please wait"), text, 20f, -120f, 440f, 60f, 32f,
            TextAlignmentOptions.Center, Grey);
    }

    private static void BuildLobby()
    {
        LeftTitle(SteamLobby.IsHost ? "Hosting" : "In lobby");
        bool readied = SteamLobby.MyReady;
        bool chosen = SteamLobby.MyCharacter.Length > 0;
        // Changing character is disabled while ready, and Ready is disabled until a character is
        // chosen.
        LeftButton(0, chosen ? "Change character" : "Select character", StartCharacterPick, !readied);
        LeftButton(1, readied ? "Not ready" : (chosen ? "Ready" : "Ready (pick a character)"),
            () => SteamLobby.SetReady(!SteamLobby.MyReady), chosen);

        if (SteamLobby.IsHost)
        {
            bool everyoneReady = true;
            foreach (SteamLobby.Member m in SteamLobby.Members)
            {
                // The host's own Ready flag is not required; only the other members' flags are.
                if (!m.IsMe && !m.Ready)
                {
                    everyoneReady = false;
                }
            }
            bool canStart = chosen && everyoneReady;
            string startText = !chosen ? "Start (pick a character)"
                : !everyoneReady ? "Start (waiting for players)" : "Start";
            LeftButton(2, startText, StartMapPick, canStart);
        }
        else
        {
            UiKit.MakeLabel(_content, readied ? "Waiting for the host to start..." : "Click Ready when you're set",
                LeftX, -608f, 520f, 40f, 26f, TextAlignmentOptions.Left, Grey);
        }
        // Leave moves to slot 3 for the host, because slot 2 holds Start.
        LeftButton(SteamLobby.IsHost ? 3 : 2, "Leave lobby", SteamLobby.Leave);

        // right panel: lobby name, slots one to four
        string lobbyName = "";
        foreach (SteamLobby.Member m in SteamLobby.Members)
        {
            if (m.IsOwner)
            {
                // If no member is marked as owner, the title is just "'s Lobby".
                lobbyName = m.Name;
            }
        }
        RectTransform panel = RightPanel(lobbyName + "'s Lobby");
        List<SteamLobby.Member> members = SteamLobby.Members;
        // Rows are 76 apart (-86, -162, -238, -314); if the member count reaches MaxPlayers, the
        // empty-slot loop draws nothing.
        float y = -86f;
        for (int i = 0; i < members.Count; i++)
        {
            SteamLobby.Member m = members[i];
            UiKit.MakeLabel(panel, m.Name + (m.IsMe ? "  (you)" : ""), 28f, y, 300f, 38f, 30f, TextAlignmentOptions.Left, null);
            if (m.IsOwner)
            {
                UiKit.MakeLabel(panel, "HOST", 350f, y, 100f, 38f, 24f, TextAlignmentOptions.Right, Gold);
            }
            UiKit.MakeLabel(panel, m.Character.Length > 0 ? m.Character : "No character yet",
                28f, y - 34f, 220f, 28f, 22f, TextAlignmentOptions.Left, Grey);
            string status = StatusText(m, out Color c);
            UiKit.MakeLabel(panel, status, 230f, y - 34f, 220f, 28f, 22f, TextAlignmentOptions.Right, c);
            y -= 76f;
        }
        for (int i = members.Count; i < SteamLobby.MaxPlayers; i++)
        {
            UiKit.MakeLabel(panel, "Empty slot", 28f, y, 260f, 40f, 26f, TextAlignmentOptions.Left, new Color(1f, 1f, 1f, 0.3f));
            y -= 76f;
        }

        UiKit.MakeButton(panel, "Invite friends", 24f, -420f, 432f, 58f, SteamLobby.OpenInviteDialog, 26f);
        UiKit.MakeButton(panel, "Copy lobby code", 24f, -490f, 432f, 58f, CopyLobbyCode, 24f);
        ErrorLine(panel, -340f);
    }

    private static void CopyLobbyCode()
    {
        GUIUtility.systemCopyBuffer = SteamLobby.LobbyId.ToString();
        // Clearing the error changes StateKey, so the next Tick rebuilds without the message.
        SteamLobby.Error = "";
        Plugin.Log.LogInfo("Lobby code copied");
    }

    private static void JoinFromClipboard()
    {
        // A null clipboard is treated as empty; text that is not a whole number in ulong range
        // fails TryParse.
        string text = (GUIUtility.systemCopyBuffer ?? "").Trim();
        if (!ulong.TryParse(text, out ulong id))
        {
            SteamLobby.Error = "Clipboard doesn't contain a lobby code.";
            // force a rebuild so the message shows
            _shownKey = null;
            return;
        }
        SteamLobby.Join(id);
    }
}
