// Stand-in for the game itself (its assets, scenes and input): Boot creates the data assets and
// the "MainMenu" and "Run" scenes; Walk/StopWalking/OpenPause are the player's hands for the
// example host. Also the small uGUI builders the game's menus use.
using System;
using System.Collections.Generic;
using Assets.Scripts._Data.MapsAndStages;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Actors;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Camera;
using Assets.Scripts.Inventory__Items__Pickups;
using Assets.Scripts.Inventory__Items__Pickups.Weapons;
using Assets.Scripts.Managers;
using Assets.Scripts.Utility;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public static partial class GameStandIn
{
    /// <summary>Where the player is steering, set by Walk; PlayerMovement reads it every frame.</summary>
    public static Vector3 WalkInput;

    public static void Boot()
    {
        if (DataManager.Instance == null) CreateData();
        SceneManager.RegisterBuilder("MainMenu", BuildMainMenu);
        SceneManager.RegisterBuilder("Run", BuildRun);
        SceneManager.LoadScene("MainMenu");
    }

    /// <summary>Walk that way (the input is clamped to length 1, times the player's speed of 6 units/s).</summary>
    public static void Walk(float x, float z) => WalkInput = new Vector3(x, 0f, z);

    public static void StopWalking() => WalkInput = Vector3.zero;

    /// <summary>The pause key in a run: opens the pause menu (or closes it when it's open).</summary>
    public static string OpenPause()
    {
        var pause = UnityEngine.Object.FindObjectOfType<PauseUi>();
        if (pause == null) return "No pause menu here";
        if (pause.IsPaused()) { pause.Resume(); return "Resumed"; }
        pause.Pause();
        return "Paused";
    }

    // ------------------------------------------------------------------ data

    static void CreateData()
    {
        var dm = new DataManager();
        var colors = new Dictionary<ECharacter, Color>
        {
            [ECharacter.Fox] = new(1f, 0.5f, 0.1f),
            [ECharacter.Bear] = new(0.45f, 0.3f, 0.2f),
            [ECharacter.Rabbit] = new(0.95f, 0.95f, 0.9f),
            [ECharacter.Owl] = new(0.6f, 0.55f, 0.5f),
            [ECharacter.Wolf] = new(0.35f, 0.35f, 0.4f),
        };
        foreach (var (c, color) in colors)
        {
            var data = Asset<CharacterData>($"CharacterData_{c}");
            data.eCharacter = c;
            data.color = color;
            data.unlocked = c != ECharacter.Wolf;
            data.icon = new Texture2D(64, 64) { name = $"Icon_{c}" };
            foreach (var (skin, tint, owned) in new[] { ("Classic", color, true), ("Midnight", new Color(0.15f, 0.2f, 0.45f), true), ("Golden", new Color(1f, 0.85f, 0.2f), false) })
            {
                var s = Asset<SkinData>($"{c}{skin}");
                s.character = c;
                s.color = tint;
                s.owned = owned;
                data.skins.Add(s);
            }
            dm.characters.Add(data);
        }
        foreach (EMap m in Enum.GetValues(typeof(EMap)))
        {
            var map = Asset<MapData>($"MapData_{m}");
            map.eMap = m;
            map.stages = new StageData[3];
            for (int i = 0; i < 3; i++)
            {
                map.stages[i] = Asset<StageData>($"{m} {i + 1}");
                map.stages[i].size = 30f + 5f * i;
                map.stages[i].props = 6 + 3 * i;
            }
            map.finalStage = Asset<StageData>($"{m} final");
            map.finalStage.size = 20f;
            map.finalStage.props = 3;
            map.finalStage.isFinal = true;
            dm.maps.Add(map);
        }
        foreach (var (name, text) in new[] { ("Glass Cannon", "Double damage, half health"), ("Swarm", "More enemies") })
        {
            var c = Asset<ChallengeData>(name);
            c.description = text;
            dm.challenges.Add(c);
        }
        DataManager.Instance = dm;
    }

    static T Asset<T>(string name) where T : ScriptableObject
    {
        var a = ScriptableObject.CreateInstance<T>();
        a.name = name;
        return a;
    }

    // ------------------------------------------------------------------ scenes

    static void BuildMainMenu()
    {
        MapController.EndRun();
        MyTime.Unpause();
        var prefs = SaveManager.Instance.config.preferences;

        var camGo = new GameObject("Main Camera") { tag = "MainCamera" };
        camGo.AddComponent<UnityEngine.Camera>();
        var menuCamera = camGo.AddComponent<MenuCamera>();

        var displayGo = new GameObject("CharacterDisplay");
        var display = displayGo.AddComponent<CharacterDisplay>();
        display.playerRenderer = displayGo.AddComponent<PlayerRenderer>();
        var selected = DataManager.Instance.GetCharacter(prefs.selectedCharacter);
        display.Show(selected, selected.skins.Find(s => s.name == prefs.selectedSkin));

        var es = new GameObject("EventSystem");
        es.AddComponent<EventSystem>();
        es.AddComponent<StandaloneInputModule>();

        var canvas = NewCanvas("MainMenu", 0);
        var menu = canvas.AddComponent<MainMenu>();
        menu.menuCamera = menuCamera;
        var root = canvas.transform;

        menu.tabMenu = FullRect("TabMenu", root).gameObject;
        var tab = menu.tabMenu.transform;
        MakeLabel(tab, "Main Menu", 80f, -120f, 900f, 80f, 64f);
        var column = MakeRect("Column", tab, 80f, -300f, 300f, 400f);
        var arrow = MakeArrow(column);
        menu.btnPlay = MakeButton<MyButton>(column, "Play", 0f, 0f, menu.GoToCharacterSelection, arrow);
        menu.btnUnlocks = MakeButton<MyButton>(column, "Unlocks", 0f, -90f, menu.GoToUnlocks, arrow);
        arrow.PointAt(menu.btnPlay.GetComponent<RectTransform>());
        var board = MakeRect("Leaderboards", tab, 1400f, -600f, 440f, 300f);
        board.gameObject.AddComponent<Image>().color = new Color(0.1f, 0.1f, 0.1f, 0.9f);
        MakeLabel(board, "Leaderboards", 20f, -10f, 400f, 60f, 36f);
        MakeLabel(board, "No runs yet", 20f, -80f, 400f, 50f, 26f);
        menu.leaderboards = board.gameObject;

        menu.tabCharacters = FullRect("TabCharacters", root).gameObject;
        menu.characterMenu = menu.tabCharacters.AddComponent<CharacterMenu>();
        menu.characterMenu.Build(menu, display);

        menu.tabMaps = FullRect("TabMaps", root).gameObject;
        menu.mapSelection = menu.tabMaps.AddComponent<MapSelectionUi>();
        menu.mapSelection.Build(menu);

        menu.tabUnlocks = FullRect("TabUnlocks", root).gameObject;
        MakeLabel(menu.tabUnlocks.transform, "Unlocks", 80f, -100f, 900f, 70f, 54f);
        float y = -220f;
        foreach (var c in DataManager.Instance.characters)
        {
            MakeLabel(menu.tabUnlocks.transform, $"{c.eCharacter}: {(c.unlocked ? "unlocked" : "locked")}", 80f, y, 700f, 50f, 30f);
            y -= 60f;
        }
        MakeButton<MyButton>(menu.tabUnlocks.transform, "Back", 80f, -900f, menu.GoToMenu);

        menu.GoToMenu();
    }

    static void BuildRun()
    {
        var stage = MapController.CurrentStage;
        var run = MapController.currentRun;
        var prefs = SaveManager.Instance.config.preferences;

        // The player: movement on a rigidbody, the model on a child, health and weapons.
        var playerGo = new GameObject("Player");
        var player = playerGo.AddComponent<MyPlayer>();
        var rb = playerGo.AddComponent<Rigidbody>();
        rb.useGravity = false;
        player.playerMovement = playerGo.AddComponent<PlayerMovement>();
        player.playerMovement.rb = rb;
        var rendererGo = new GameObject("PlayerRenderer");
        rendererGo.transform.SetParent(playerGo.transform, false);
        player.playerRenderer = rendererGo.AddComponent<PlayerRenderer>();
        var character = DataManager.Instance.GetCharacter(prefs.selectedCharacter) ?? DataManager.Instance.characters[0];
        player.playerRenderer.SetCharacter(character, player.playerMovement, Vector3.forward);
        player.playerRenderer.SetSkin(character.skins.Find(s => s.name == prefs.selectedSkin));
        player.inventory = new PlayerInventory
        {
            playerHealth = playerGo.AddComponent<PlayerHealth>(),
            weaponInventory = playerGo.AddComponent<WeaponInventory>(),
        };

        var camGo = new GameObject("Main Camera") { tag = "MainCamera" };
        camGo.AddComponent<UnityEngine.Camera>();
        camGo.AddComponent<CameraFollow>().target = playerGo.transform;

        var miniGo = new GameObject("MinimapCamera");
        var miniCam = miniGo.AddComponent<UnityEngine.Camera>();
        miniCam.orthographic = true;
        miniCam.orthographicSize = 30f;
        var minimap = miniGo.AddComponent<MinimapCamera>();
        var icon = GameObject.CreatePrimitive(PrimitiveType.Quad);
        icon.name = "PlayerIcon";
        icon.layer = MinimapCamera.Layer;
        UnityEngine.Object.DestroyImmediate(icon.GetComponent<Collider>());
        icon.transform.SetParent(playerGo.transform, false);
        icon.transform.localPosition = Vector3.up * MinimapCamera.IconHeight;
        icon.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        icon.transform.localScale = Vector3.one * 3f;
        minimap.playerIcon = icon.transform;

        var hud = NewCanvas("Hud", 10);
        string where = run == null || stage == null ? "" : (stage.isFinal ? $"{run.mapData.eMap} - final stage" : $"{run.mapData.eMap} - stage {MapController.stageIndex + 1}")
            + $" | tier {run.mapTierIndex + 1} | {(run.challenge != null ? run.challenge.name : "no challenge")} | music {run.musicTrackIndex + 1}";
        MakeLabel(hud.transform, where, 40f, -30f, 800f, 50f, 32f);

        var pauseGo = NewCanvas("PauseUi", 40);
        var pause = pauseGo.AddComponent<PauseUi>();
        var main = FullRect("Main", pauseGo.transform);
        main.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
        MakeLabel(main, "Paused", 80f, -200f, 600f, 80f, 64f);
        MakeButton<MyButton>(main, "Resume", 80f, -320f, pause.Resume);
        MakeButton<MyButton>(main, "Restart", 80f, -410f, pause.Restart);
        MakeButton<MyButton>(main, "Exit", 80f, -500f, pause.Exit);
        pause.main = main.gameObject;
        main.gameObject.SetActive(false);

        new GameObject("EnemyManager").AddComponent<EnemyManager>();

        var gen = new GameObject("MapGenerator");
        gen.AddComponent<MapGenerationController>().stage = stage;
        gen.AddComponent<RsgController>().stage = stage;
    }

    /// <summary>A named prop at a random spot of the stage (map generation calls it).</summary>
    public static GameObject PlaceProp(string name, float size)
    {
        var go = GameObject.CreatePrimitive(name == "Tree" ? PrimitiveType.Cylinder : PrimitiveType.Cube);
        go.name = name;
        go.transform.position = new Vector3(Random.Range(-size, size), 0.5f, Random.Range(-size, size));
        go.transform.rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
        return go;
    }

    // ------------------------------------------------------------------ uGUI builders

    internal static GameObject NewCanvas(string name, int order)
    {
        var go = new GameObject(name);
        var c = go.AddComponent<Canvas>();
        c.renderMode = RenderMode.ScreenSpaceOverlay;
        c.sortingOrder = order;
        var s = go.AddComponent<CanvasScaler>();
        s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        s.referenceResolution = new Vector2(1920f, 1080f);
        go.AddComponent<GraphicRaycaster>();
        return go;
    }

    /// <summary>A rect with its top-left corner at (x, y) from the parent's top-left.</summary>
    internal static RectTransform MakeRect(string name, Transform parent, float x, float y, float w, float h)
    {
        var rt = new GameObject(name).AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(w, h);
        return rt;
    }

    static RectTransform FullRect(string name, Transform parent)
    {
        var rt = MakeRect(name, parent, 0f, 0f, 0f, 0f);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        return rt;
    }

    internal static TextMeshProUGUI MakeLabel(Transform parent, string text, float x, float y, float w, float h, float size)
    {
        var t = MakeRect("Label", parent, x, y, w, h).gameObject.AddComponent<TextMeshProUGUI>();
        t.text = text;
        t.fontSize = size;
        t.alignment = TextAlignmentOptions.Left;
        t.raycastTarget = false;
        return t;
    }

    internal static SelectionArrow MakeArrow(Transform parent)
    {
        var rt = MakeRect("SelectionArrow", parent, -50f, -10f, 40f, 50f);
        MakeLabel(rt, ">", 0f, 0f, 40f, 50f, 40f);
        return rt.gameObject.AddComponent<SelectionArrow>();
    }

    /// <summary>A menu button: image, Button, the game's button script of type T and a label.</summary>
    internal static T MakeButton<T>(Transform parent, string text, float x, float y, Action onClick, SelectionArrow arrow = null)
        where T : MyButton
    {
        var rt = MakeRect("Btn_" + text, parent, x, y, 300f, 70f);
        var img = rt.gameObject.AddComponent<Image>();
        img.color = new Color(0.22f, 0.22f, 0.3f);
        var button = rt.gameObject.AddComponent<Button>();
        button.targetGraphic = img;
        var my = rt.gameObject.AddComponent<T>();
        my.button = button;
        my.arrow = arrow;
        var label = MakeLabel(rt, text, 0f, 0f, 300f, 70f, 34f);
        label.alignment = TextAlignmentOptions.Center;
        Action click = () =>
        {
            my.Select();
            onClick();
        };
        button.onClick.AddListener(click);
        return my;
    }
}
