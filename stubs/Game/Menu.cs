// Stand-in for the game's main menu: MainMenu with its tabs (menu, character select, map
// selection, unlocks), the game's own button script (MyButton) and selection arrow, the menu
// camera, the character select (CharacterMenu, MyButtonCharacter, SkinSelection), the character
// display model and map selection (MapSelectionUi). GameStandIn builds the scene.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Assets.Scripts._Data.MapsAndStages;
using Assets.Scripts.Game.Other;
using Assets.Scripts.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The game's script on each of its menu buttons: it moves the selection arrow to itself when used.</summary>
public class MyButton : MonoBehaviour
{
    public Button button;
    public SelectionArrow arrow;

    public void Select()
    {
        if (arrow != null) arrow.PointAt(GetComponent<RectTransform>());
    }
}

/// <summary>The "&gt;" beside the last used button of a column.</summary>
public class SelectionArrow : MonoBehaviour
{
    public void PointAt(RectTransform target)
    {
        var rt = GetComponent<RectTransform>();
        if (target == null || rt == null) return;
        rt.anchoredPosition = target.anchoredPosition + new Vector2(-50f, -10f);
    }
}

/// <summary>The menu's camera: a wide view of the menu, or a close one on the character.</summary>
public class MenuCamera : MonoBehaviour
{
    static readonly Vector3 Look = new(0f, 1f, 0f);

    public void GoToMain() => Place(new Vector3(0f, 1.8f, -7f));

    public void GoToCharacters() => Place(new Vector3(0f, 1.5f, -4.5f));

    void Place(Vector3 pos)
    {
        transform.position = pos;
        transform.rotation = Quaternion.LookRotation(Look - pos);
    }
}

public class MainMenu : MonoBehaviour
{
    public MyButton btnPlay, btnUnlocks;
    public GameObject leaderboards;
    public GameObject tabMenu, tabCharacters, tabMaps, tabUnlocks, currentTab;
    public MenuCamera menuCamera;
    public CharacterMenu characterMenu;
    public MapSelectionUi mapSelection;

    void SetTab(GameObject tab)
    {
        foreach (var t in new[] { tabMenu, tabCharacters, tabMaps, tabUnlocks })
            if (t != null) t.SetActive(t == tab);
        currentTab = tab;
    }

    public void GoToMenu()
    {
        SetTab(tabMenu);
        if (menuCamera != null) menuCamera.GoToMain();
    }

    public void GoToUnlocks() => SetTab(tabUnlocks);

    public void GoToCharacterSelection()
    {
        SetTab(tabCharacters);
        characterMenu.Open();
        if (menuCamera != null) menuCamera.GoToCharacters();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GoToMapSelection()
    {
        SetTab(tabMaps);
        mapSelection.Open();
        if (menuCamera != null) menuCamera.GoToMain();
    }
}

public class MyButtonCharacter : MyButton
{
    public CharacterData characterData;
    public bool canUseCharacter;
}

/// <summary>The selected character's skins, one button each.</summary>
public class SkinSelection : MonoBehaviour
{
    public List<SkinData> skins = new();
    public int currentlySelected;
    public CharacterMenu owner;
    readonly List<GameObject> _buttons = new();

    public SkinData Current => currentlySelected >= 0 && currentlySelected < skins.Count ? skins[currentlySelected] : null;

    public void SetCharacter(CharacterData data)
    {
        foreach (var b in _buttons) if (b != null) Object.DestroyImmediate(b);
        _buttons.Clear();
        skins = new List<SkinData>(data.skins);
        currentlySelected = System.Math.Max(0, skins.FindIndex(s => s.name == SaveManager.Instance.config.preferences.selectedSkin));
        for (int i = 0; i < skins.Count; i++)
        {
            int index = i;
            var b = GameStandIn.MakeButton<MyButton>(transform, skins[i].name, 0f, -60f - 80f * i, () => Select(index));
            _buttons.Add(b.gameObject);
            if (!skins[i].owned) _buttons.Add(GameStandIn.MakeLabel(transform, "Not owned", 320f, -70f - 80f * i, 200f, 50f, 24f).gameObject);
        }
    }

    public void Select(int index)
    {
        currentlySelected = index;
        owner.ShowSelection();
    }
}

public class CharacterMenu : MonoBehaviour
{
    public List<MyButtonCharacter> buttons = new();
    public MyButtonCharacter selectedButton;
    public SkinSelection skinSelection;
    public CharacterDisplay display;
    public MainMenu menu;
    public TextMeshProUGUI status;

    internal void Build(MainMenu mainMenu, CharacterDisplay characterDisplay)
    {
        menu = mainMenu;
        display = characterDisplay;
        GameStandIn.MakeLabel(transform, "Choose a character", 80f, -100f, 900f, 70f, 54f);
        var arrow = GameStandIn.MakeArrow(transform);
        float y = -220f;
        foreach (var data in DataManager.Instance.characters)
        {
            MyButtonCharacter b = null;
            b = GameStandIn.MakeButton<MyButtonCharacter>(transform, data.eCharacter.ToString(), 80f, y, () => Select(b), arrow);
            b.characterData = data;
            b.canUseCharacter = data.unlocked;
            if (!data.unlocked) GameStandIn.MakeLabel(transform, "Locked", 400f, y - 10f, 200f, 50f, 26f);
            buttons.Add(b);
            y -= 80f;
        }
        GameStandIn.MakeLabel(transform, "Skins", 700f, -160f, 300f, 50f, 30f);
        skinSelection = GameStandIn.MakeRect("Skins", transform, 700f, -160f, 600f, 500f).gameObject.AddComponent<SkinSelection>();
        skinSelection.owner = this;
        status = GameStandIn.MakeLabel(transform, "", 80f, -820f, 1000f, 50f, 28f);
        GameStandIn.MakeButton<MyButton>(transform, "Confirm", 80f, -900f, () => OnConfirmCharacter(selectedButton));
        GameStandIn.MakeButton<MyButton>(transform, "Back", 420f, -900f, () => menu.GoToMenu());
    }

    public void Open()
    {
        var want = SaveManager.Instance.config.preferences.selectedCharacter;
        Select(buttons.Find(b => b.characterData.eCharacter == want) ?? (buttons.Count > 0 ? buttons[0] : null));
    }

    public void Select(MyButtonCharacter button)
    {
        if (button == null) return;
        selectedButton = button;
        skinSelection.SetCharacter(button.characterData);
        ShowSelection();
    }

    internal void ShowSelection()
    {
        if (selectedButton == null) return;
        var skin = skinSelection.Current;
        if (display != null) display.Show(selectedButton.characterData, skin);
        // The game saves a usable pick (and an owned skin) as soon as it's selected.
        var prefs = SaveManager.Instance.config.preferences;
        if (selectedButton.canUseCharacter) prefs.selectedCharacter = selectedButton.characterData.eCharacter;
        if (selectedButton.canUseCharacter && skin != null && skin.owned) prefs.selectedSkin = skin.name;
        status.text = $"{selectedButton.characterData.eCharacter}" + (skin != null ? $", {skin.name}" : "")
            + (selectedButton.canUseCharacter ? "" : " (locked)");
    }

    /// <summary>The game's confirm: a usable character becomes the saved pick and map selection follows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnConfirmCharacter(MyButtonCharacter button)
    {
        if (button == null) return;
        if (!button.canUseCharacter)
        {
            status.text = $"{button.characterData.eCharacter} is locked";
            return;
        }
        SaveManager.Instance.config.preferences.selectedCharacter = button.characterData.eCharacter;
        menu.GoToMapSelection();
    }
}

/// <summary>The character model standing on the main menu, wearing the selected character and skin.</summary>
public class CharacterDisplay : MonoBehaviour
{
    public PlayerRenderer playerRenderer;
    public bool usingNonOwnedSkin;

    public void Show(CharacterData data, SkinData skin)
    {
        if (data == null || playerRenderer == null) return;
        playerRenderer.SetCharacter(data, null, transform.forward);
        playerRenderer.SetSkin(skin);
        usingNonOwnedSkin = skin != null && !skin.owned;
    }
}

public class MapSelectionUi : MonoBehaviour
{
    public RunConfig runConfig;
    public MainMenu menu;
    TextMeshProUGUI _status;

    internal void Build(MainMenu mainMenu)
    {
        menu = mainMenu;
        GameStandIn.MakeLabel(transform, "Choose a map", 80f, -100f, 900f, 70f, 54f);
        var dm = DataManager.Instance;
        float y = -220f;
        foreach (var map in dm.maps)
        {
            var m = map;
            GameStandIn.MakeButton<MyButton>(transform, m.eMap.ToString(), 80f, y, () => { runConfig.mapData = m; runConfig.stageData = m.stages[0]; Refresh(); });
            y -= 80f;
        }
        for (int t = 0; t < 3; t++)
        {
            int tier = t;
            GameStandIn.MakeButton<MyButton>(transform, $"Tier {t + 1}", 450f, -220f - 80f * t, () => { runConfig.mapTierIndex = tier; Refresh(); });
        }
        GameStandIn.MakeButton<MyButton>(transform, "No challenge", 820f, -220f, () => { runConfig.challenge = null; Refresh(); });
        y = -300f;
        foreach (var challenge in dm.challenges)
        {
            var c = challenge;
            GameStandIn.MakeButton<MyButton>(transform, c.name, 820f, y, () => { runConfig.challenge = c; Refresh(); });
            y -= 80f;
        }
        GameStandIn.MakeButton<MyButton>(transform, "Music", 1190f, -220f, () => { runConfig.musicTrackIndex = (runConfig.musicTrackIndex + 1) % 3; Refresh(); });
        _status = GameStandIn.MakeLabel(transform, "", 80f, -820f, 1400f, 50f, 30f);
        GameStandIn.MakeButton<MyButton>(transform, "Start run", 80f, -900f, StartMap);
        GameStandIn.MakeButton<MyButton>(transform, "Back", 420f, -900f, () => menu.GoToCharacterSelection());
    }

    public void Open()
    {
        var map = DataManager.Instance.maps[0];
        runConfig = new RunConfig { mapData = map, stageData = map.stages[0] };
        Refresh();
    }

    void Refresh()
    {
        var c = runConfig;
        _status.text = $"{c.mapData.eMap}, tier {c.mapTierIndex + 1}, {(c.challenge != null ? c.challenge.name : "no challenge")}, music {c.musicTrackIndex + 1}";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartMap()
    {
        if (runConfig == null || runConfig.mapData == null) return;
        MapController.StartNewMap(runConfig);
    }
}
