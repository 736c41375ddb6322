using System;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Assets.Scripts.Actors;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Managers;
using BonkCoop.Sync;

namespace BonkCoop.Patches;

/// <summary>Stops the game's own spawns while local spawns are blocked, so only what
/// the host announces appears. Copies are built with SpawningCopy set, so they go
/// through.</summary>

// spawn at a position
[HarmonyPatch(typeof(EnemyManager), nameof(EnemyManager.SpawnEnemy),
              new Type[] { typeof(EnemyData), typeof(Vector3),
                           typeof(int), typeof(bool),
                           typeof(EEnemyFlag), typeof(bool), typeof(float) })]
public static class BlockSpawnAtPosPatch
{
    // Returning null with the original skipped tells callers no enemy was made; they must cope
    // with a null result.
    static bool Prefix(ref Enemy __result)
    {
        // SpawningCopy must be set around the host-driven spawn, or the copy would be blocked too.
        if (!EnemySync.BlockLocalSpawns || EnemySync.SpawningCopy) return true;
        __result = null;
        return false;
    }
}

// spawn on a grid tile
[HarmonyPatch(typeof(EnemyManager), nameof(EnemyManager.SpawnEnemy),
              new Type[] { typeof(EnemyData), typeof(int),
                           typeof(bool), typeof(EEnemyFlag), typeof(bool) })]
public static class BlockSpawnPatch
{
    static bool Prefix(ref Enemy __result)
    {
        if (!EnemySync.BlockLocalSpawns || EnemySync.SpawningCopy) return true;
        __result = null;
        return false;
    }
}

// bosses aren't built by SpawnEnemy
[HarmonyPatch(typeof(EnemyManager), nameof(EnemyManager.SpawnBoss))]
public static class BlockBossSpawnPatch
{
    static bool Prefix(ref Enemy __result)
    {
        if (!EnemySync.BlockLocalSpawns || EnemySync.SpawningCopy) return true;
        __result = null;
        return false;
    }
}

/// <summary>The player's hit on a copy, made into a message.</summary>
[HarmonyPatch(typeof(Enemy), nameof(Enemy.Damage))]
public static class CopyDamagePatch
{
    // runs on every damage call in the game; only a hit on a copy, on a client,
    // is passed on
    static void Prefix(Enemy __instance, DamageContainer __0)
    {
        // The host's own hits are left to the game; only a client reports hits, and only on
        // copies.
        if (__0 == null || !EnemySync.IsClient || !EnemySync.IsCopy(__instance)) return;
        // A hit the game would ignore isn't reported either, so invulnerable frames don't send
        // damage.
        if (!__instance.CanTakeDamage()) return;
        EnemySync.OnLocalHit(__instance, __0);
    }

    // a copy never dies locally: its hp is held at 1 until the host reports the death
    static void Postfix(Enemy __instance)
    {
        // Holding hp at 1 keeps the game from treating the copy as dead before the host says so.
        if (EnemySync.IsCopy(__instance) && __instance.hp < 1f)
            __instance.hp = 1f;
    }
}

/// <summary>Cancels the game's own ending of a copy, so the host's word is the
/// only one.</summary>
public static class CopyGuard
{
    /// <summary>While the host's kill is being carried out, the call is let
    /// through.</summary>
    public static bool Skip(Enemy e) => !EnemySync.NetKill && EnemySync.IsCopy(e);
}

/// <summary>
/// Each ending path is patched separately, since the game can end an enemy through any of them.
/// </summary>
[HarmonyPatch(typeof(Enemy), nameof(Enemy.Kill))]
public static class CopyKillPatch
{
    static bool Prefix(Enemy __instance) => !CopyGuard.Skip(__instance);
}

[HarmonyPatch(typeof(Enemy), nameof(Enemy.EnemyDied), new Type[] { })]
public static class CopyDiedPatch
{
    static bool Prefix(Enemy __instance) => !CopyGuard.Skip(__instance);
}

[HarmonyPatch(typeof(Enemy), nameof(Enemy.EnemyDied), new Type[] { typeof(DamageContainer) })]
public static class CopyDiedDcPatch
{
    static bool Prefix(Enemy __instance) => !CopyGuard.Skip(__instance);
}

[HarmonyPatch(typeof(Enemy), nameof(Enemy.TryDespawn))]
public static class CopyDespawnPatch
{
    static bool Prefix(Enemy __instance) => !CopyGuard.Skip(__instance);
}

// A copy doesn't teleport by itself.
[HarmonyPatch(typeof(Enemy), nameof(Enemy.TryTeleport))]
public static class CopyTeleportPatch
{
    static bool Prefix(Enemy __instance) => !CopyGuard.Skip(__instance);
}

[HarmonyPatch(typeof(Enemy), nameof(Enemy.TeleportToPlayer))]
public static class CopyTeleportToPlayerPatch
{
    static bool Prefix(Enemy __instance) => !CopyGuard.Skip(__instance);
}

/// <summary>On a client, a copy only starts a special attack when it's allowed to.</summary>
[HarmonyPatch(typeof(Enemy), nameof(Enemy.StartSpecialAttack))]
public static class CopySpecialAttackPatch
{
    /// <summary>
    /// On the host every enemy attacks as usual; the gate applies only on a client.
    /// </summary>
    static bool Prefix(Enemy __instance)
        => !EnemySync.IsClient || EnemySync.CopyMayAttack(__instance);
}
