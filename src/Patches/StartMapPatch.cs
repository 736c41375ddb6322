using System;
using HarmonyLib;
using BonkCoop.Run;
using BonkCoop.UI;

namespace BonkCoop.Patches;

/// <summary>When a map is started while the party is picking one, the host's run
/// settings are handed to the run starter.</summary>
[HarmonyPatch(typeof(MapSelectionUi), "StartMap")]
public static class StartMapPatch
{
    static void Prefix(MapSelectionUi __instance)
    {
        // Only a start made from the party's map pick is handed on; other starts are left alone.
        if (!MultiplayerScreen.PickingMap) return;
        try
        {
            var config = __instance.runConfig;
            // Runs before StartMap, so the host's settings are handed over before the run begins.
            if (config != null) RunStarter.HostStarting(config);
            else Plugin.Log.LogWarning("StartMap: no run config");
        }
        catch (Exception e) { Plugin.Log.LogError($"Host start failed: {e}"); }
    }
}
