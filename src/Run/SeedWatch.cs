using Assets.Scripts.Game.Events;
using HarmonyLib;

namespace BonkCoop.Run;

/// <summary>Logs every change of the global map seed.</summary>
public static class SeedWatch
{
    /// <summary>
    /// MinValue makes the first Tick always log the initial seed.
    /// </summary>
    private static int _last = int.MinValue;

    /// <summary>If the host set a run seed, write it back to the map seed.</summary>
    public static void ForceNow()
    {
        if (!RunStarter.UseSharedSeed) return;
        Plugin.Log.LogInfo($"[seed] before force: {MapGenerationController.mapSeed}");
        MapGenerationController.mapSeed = RunStarter.SharedSeed;
        // Updating _last stops Tick from logging the forced value as a change.
        _last = RunStarter.SharedSeed;
    }

    public static void Tick()
    {
        int seed;
        // Reading the game's static can throw before its type is ready, so that frame is skipped.
        try { seed = MapGenerationController.mapSeed; } catch { return; }
        if (seed != _last)
        {
            MapGenerationController g = UnityEngine.Object.FindObjectOfType<MapGenerationController>();
            Plugin.Log.LogInfo($"[seed] mapSeed {_last} -> {seed} (frame {UnityEngine.Time.frameCount}, generator={g != null}, generating={MapGenerationController.isGenerating})");
            _last = seed;
        }
    }
}
