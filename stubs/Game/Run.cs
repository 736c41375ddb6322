// Stand-in for the game's run: MapController (the run's map and stage, loading the "Run" scene),
// the map generation coroutines (MapGenerationController, RsgController) placing each stage's
// objects with UnityEngine.Random, game time (MyTime) and the pause menu (PauseUi).
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using Assets.Scripts._Data.MapsAndStages;
using Assets.Scripts.Game.Other;
using Assets.Scripts.Utility;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

namespace Assets.Scripts.Managers
{
    /// <summary>The run in progress: its settings and the stage being played.</summary>
    public partial class MapController
    {
        public static RunConfig currentRun;
        public static int stageIndex = -1;
        public static bool finalStage;

        public static StageData CurrentStage => currentRun == null || currentRun.mapData == null ? null
            : finalStage ? currentRun.mapData.finalStage : currentRun.mapData.stages[stageIndex];

        public static void StartNewMap(RunConfig config)
        {
            currentRun = config;
            stageIndex = Math.Max(0, Array.IndexOf(config.mapData.stages, config.stageData));
            finalStage = false;
            LoadStage();
        }

        /// <summary>The stage's place in the run (the final stage comes after the others), -1 outside a run.</summary>
        public static int GetStageIndex() => currentRun == null ? -1 : finalStage ? currentRun.mapData.stages.Length : stageIndex;

        public static void LoadNextStage()
        {
            if (currentRun == null || finalStage) return;
            if (stageIndex + 1 >= currentRun.mapData.stages.Length) { LoadFinalStage(); return; }
            stageIndex++;
            LoadStage();
        }

        public static void LoadFinalStage()
        {
            if (currentRun == null) return;
            finalStage = true;
            LoadStage();
        }

        /// <summary>Leaves the run (back on the main menu).</summary>
        public static void EndRun()
        {
            currentRun = null;
            stageIndex = -1;
            finalStage = false;
        }

        static void LoadStage()
        {
            MapGenerationController.mapSeed = 0;
            MyTime.Unpause();
            SceneManager.LoadScene("Run");
        }
    }
}

/// <summary>Generates the stage: seeds the random from mapSeed, lays the ground, places props, then
/// the stage's interactables and portal (GameStandIn.PlaceStageObjects). One step a frame.</summary>
public class MapGenerationController : MonoBehaviour
{
    public static int mapSeed;
    public static bool isGenerating;
    public StageData stage;
    bool _running;

    void Start()
    {
        _running = true;
        StartCoroutine(new _GenerateMap_d__39(0) { __4__this = this });
    }

    void OnDestroy()
    {
        if (_running) isGenerating = false;
    }

    public sealed class _GenerateMap_d__39 : IEnumerator
    {
        public int __1__state;
        public object __2__current;
        public MapGenerationController __4__this;

        public _GenerateMap_d__39(int state) => __1__state = state;

        public object Current => __2__current;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool MoveNext()
        {
            var self = __4__this;
            float size = self.stage != null ? self.stage.size : 30f;
            switch (__1__state)
            {
                case 0:
                    isGenerating = true;
                    if (mapSeed == 0) mapSeed = Random.Range(1, int.MaxValue);
                    Random.InitState(mapSeed);
                    var ground = GameObject.CreatePrimitive(PrimitiveType.Plane);
                    ground.name = "Ground";
                    ground.transform.localScale = new Vector3(size / 5f, 1f, size / 5f);
                    break;
                case 1:
                    int props = self.stage != null ? self.stage.props : 6;
                    for (int i = 0; i < props; i++) GameStandIn.PlaceProp(i % 3 == 2 ? "Rock" : "Tree", size);
                    break;
                case 2:
                    GameStandIn.PlaceStageObjects(self.stage);
                    break;
                default:
                    __1__state = -1;
                    isGenerating = false;
                    self._running = false;
                    Assets.Scripts.Game.Events.GameEvents.StageGenerated();
                    return false;
            }
            __2__current = null;
            __1__state++;
            return true;
        }

        public void Reset() => throw new NotSupportedException();
    }
}

/// <summary>The stage's scattered decorations, on their own generator.</summary>
public class RsgController : MonoBehaviour
{
    public StageData stage;

    void Start() => StartCoroutine(new _GenerateMap_d__41(0) { __4__this = this });

    public sealed class _GenerateMap_d__41 : IEnumerator
    {
        public int __1__state;
        public object __2__current;
        public RsgController __4__this;

        public _GenerateMap_d__41(int state) => __1__state = state;

        public object Current => __2__current;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool MoveNext()
        {
            if (__1__state >= 2)
            {
                __1__state = -1;
                return false;
            }
            float size = __4__this.stage != null ? __4__this.stage.size : 30f;
            GameStandIn.PlaceProp("Crystal", size);
            GameStandIn.PlaceProp("Crystal", size);
            __2__current = null;
            __1__state++;
            return true;
        }

        public void Reset() => throw new NotSupportedException();
    }
}

namespace Assets.Scripts.Game.Events
{
    /// <summary>Game-wide notices; raised when a stage has finished generating.</summary>
    public static class GameEvents
    {
        public static event Action OnStageGenerated;

        public static void StageGenerated() => OnStageGenerated?.Invoke();
    }
}

namespace Assets.Scripts.Utility
{
    /// <summary>Game time: paused stops it (Time.timeScale 0).</summary>
    public static class MyTime
    {
        public static bool paused;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Pause()
        {
            paused = true;
            Time.timeScale = 0f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Unpause()
        {
            paused = false;
            Time.timeScale = 1f;
        }
    }
}

/// <summary>The pause menu (Escape in a run): Resume, Restart, Exit to the main menu.</summary>
public partial class PauseUi : MonoBehaviour
{
    public GameObject main;
    bool _paused;

    public bool IsPaused() => _paused;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pause()
    {
        _paused = true;
        if (main != null) main.SetActive(true);
        MyTime.Pause();
    }

    public void Resume()
    {
        _paused = false;
        if (main != null) main.SetActive(false);
        MyTime.Unpause();
    }

    public void Exit()
    {
        Resume();
        SceneManager.LoadScene("MainMenu");
    }

    void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape)) return;
        if (_paused) Resume();
        else Pause();
    }
}
