using HarmonyLib;
using BonkCoop.Net;
using BonkCoop.Run;
using BonkCoop.Steam;
using BonkCoop.UI;

namespace BonkCoop.Patches;

/// <summary>Keeps the run going while the pause menu is open in a co-op lobby, so one
/// player opening the menu doesn't stop the clock.</summary>
[HarmonyPatch(typeof(PauseUi), nameof(PauseUi.Pause))]
public static class PauseUiPausePatch
{
    // set only while the pause menu is opening, so other callers of MyTime.Pause are left alone
    public static bool OpeningPauseMenu;
    /// <summary>
    /// Prefix and Postfix bracket the call, so the flag is true only during PauseUi.Pause.
    /// </summary>
    static void Prefix() => OpeningPauseMenu = true;
    static void Postfix() => OpeningPauseMenu = false;
}

[HarmonyPatch(typeof(Assets.Scripts.Utility.MyTime), "Pause")]
public static class MyTimePausePatch
{
    static bool Prefix()
    {
        if (!PauseUiPausePatch.OpeningPauseMenu) return true;
        // A lobby of one still pauses normally unless solo test mode is on.
        if (!(SteamLobby.InLobby && (SteamLobby.Members.Count > 1 || Plugin.SoloTestMode.Value)))
            return true; // keep singleplayer's familiar pause
        Plugin.Log.LogInfo("Pause menu opened: game keeps running (co-op)");
        // Skipping MyTime.Pause lets the menu open while time keeps running.
        return false;
    }
}

/// <summary>A restart would reload the run on one machine only, so in co-op it's
/// blocked and Exit is the way back to the lobby.</summary>
public static class RestartGuard
{
    /// <summary>Whether the game is allowed to be restarted.</summary>
    public static bool Allow()
    {
        // Outside co-op the game's restart runs untouched.
        if (!CoopNet.InCoop) return true;
        PartyHud.Notice("Restart isn't available in co-op. Use Exit to return to the lobby.");
        Plugin.Log.LogInfo("Blocked restart in co-op");
        return false;
    }
}

[HarmonyPatch(typeof(PauseUi), nameof(PauseUi.Restart))]
public static class PauseRestartPatch
{
    static bool Prefix() => RestartGuard.Allow();
}

[HarmonyPatch(typeof(DeathScreen), "Restart")]
public static class DeathRestartPatch
{
    static bool Prefix() => RestartGuard.Allow();
}

/// <summary>
/// The pause menu, the death screen and the map controller each restart on their own, so all three
/// are gated.
/// </summary>
[HarmonyPatch(typeof(Assets.Scripts.Managers.MapController), "RestartRun")]
public static class RestartRunPatch
{
    static bool Prefix() => RestartGuard.Allow();
}
