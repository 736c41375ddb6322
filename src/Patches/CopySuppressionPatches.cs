/*
 * Harmony prefixes stop Enemy.DiedNextFrame and Enemy.ReleaseToPool from running for any enemy
 * that CopyGuard.Skip flags.
 */
using Assets.Scripts.Actors.Enemies;
using HarmonyLib;

namespace BonkCoop.Patches;

[HarmonyPatch(typeof(Enemy), nameof(Enemy.DiedNextFrame))]
public static class CopyDiedNextFramePatch
{
    /// <summary>
    /// A false return from a Harmony prefix skips the original method.
    /// </summary>
    private static bool Prefix(Enemy __instance) => !CopyGuard.Skip(__instance);
}

[HarmonyPatch(typeof(Enemy), nameof(Enemy.ReleaseToPool))]
public static class CopyReleasePatch
{
    private static bool Prefix(Enemy __instance) => !CopyGuard.Skip(__instance);
}
