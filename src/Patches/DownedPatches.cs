using Assets.Scripts.Actors.Player;
using Assets.Scripts.Inventory__Items__Pickups;
using Assets.Scripts.Inventory__Items__Pickups.Weapons;
using HarmonyLib;
using BonkCoop.Sync;

namespace BonkCoop.Patches;

/// <summary>
/// Teammate-down. When the player would die, the death calls are intercepted and
/// the player goes down instead, and CanTakeDamage keeps a downed or protected
/// player from taking damage.
/// </summary>

[HarmonyPatch(typeof(PlayerHealth),
              nameof(PlayerHealth.PlayerDied))]
public static class PlayerDiedPatch
{
    /// <summary>
    /// Once down, further death calls are swallowed, so a downed player can't die a second time.
    /// </summary>
    static bool Prefix()
    {
        if (DownedSync.Downed) return false;
        if (!DownedSync.ShouldIntercept) return true;
        // Going down replaces the death: returning false skips the game's own method.
        DownedSync.GoDown(MyPlayer.Instance);
        return false;
    }
}

[HarmonyPatch(typeof(PlayerHealth),
              nameof(PlayerHealth.KillPlayer))]
public static class KillPlayerPatch
{
    /// <summary>
    /// Same rule as PlayerDied; the game reaches death through more than one entry point.
    /// </summary>
    static bool Prefix()
    {
        if (DownedSync.Downed) return false;
        if (!DownedSync.ShouldIntercept) return true;
        DownedSync.GoDown(MyPlayer.Instance);
        return false;
    }
}

[HarmonyPatch(typeof(GameManager), nameof(GameManager.OnDied))]
public static class GameManagerDiedPatch
{
    /// <summary>
    /// Intercepting here too keeps the game manager from running its death flow while the player is
    /// only down.
    /// </summary>
    static bool Prefix()
    {
        if (DownedSync.Downed) return false;
        if (!DownedSync.ShouldIntercept) return true;
        DownedSync.GoDown(MyPlayer.Instance);
        return false;
    }
}

[HarmonyPatch(typeof(PlayerHealth),
              nameof(PlayerHealth.CanTakeDamage))]
public static class DownedNoDamagePatch
{
    /// <summary>
    /// Runs after the game's check, so it can only turn damage off, never on.
    /// </summary>
    static void Postfix(ref bool __result)
    {
        if (DownedSync.Downed || DownedSync.Protected) __result = false;
    }
}

// A downed player doesn't move.
[HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.MovementTick))]
public static class DownedNoMovePatch
{
    static bool Prefix() => !DownedSync.Downed;
}

// A downed player doesn't use their weapons.
[HarmonyPatch(typeof(WeaponBase),
              nameof(WeaponBase.Use))]
public static class DownedNoAttackPatch
{
    static bool Prefix() => !DownedSync.Downed;
}

// A downed player's weapon inventory doesn't tick.
[HarmonyPatch(typeof(WeaponInventory),
              nameof(WeaponInventory.Tick))]
public static class DownedNoWeaponsPatch
{
    static bool Prefix() => !DownedSync.Downed;
}
