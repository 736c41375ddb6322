using HarmonyLib;
using BonkCoop.UI;
using BonkCoop.Steam;
using Assets.Scripts.Game.Other;
using Assets.Scripts.Managers;

namespace BonkCoop.Patches;

/// <summary>During a lobby character pick, going on to map selection confirms the pick instead.</summary>
[HarmonyPatch(typeof(MainMenu), nameof(MainMenu.GoToMapSelection))]
public static class GoToMapSelectionPatch
{
    /// <summary>
    /// Returning false skips the game's map selection, so a lobby pick never leads into a
    /// single-player run.
    /// </summary>
    private static bool Prefix()
    {
        if (!MultiplayerScreen.PickingCharacter) return true;
        Plugin.Log.LogInfo("Map selection intercepted (lobby character pick)");
        CharacterPick.TryConfirm(null);
        return false;
    }
}

/// <summary>During a lobby character pick, confirming a character goes to the lobby pick instead of the game's own flow.</summary>
[HarmonyPatch(typeof(CharacterMenu), nameof(CharacterMenu.OnConfirmCharacter))]
public static class ConfirmCharacterPatch
{
    /// <summary>
    /// The clicked button is passed on; the map-selection path passes null instead.
    /// </summary>
    private static bool Prefix(MyButtonCharacter __0)
    {
        if (!MultiplayerScreen.PickingCharacter) return true;
        Plugin.Log.LogInfo("Character confirm intercepted (lobby character pick)");
        CharacterPick.TryConfirm(__0);
        return false;
    }
}
