/*
 * Harmony hooks on the parameterless bool Interact method of the listed interactable types keep
 * their use consistent across the co-op group. The prefix sends portal use to StageSync. On a
 * client, it turns use of a host-run type into an InteractRequest packet instead of running it.
 * The postfix broadcasts InteractUsed after a personal interactable is used successfully. Handle
 * reads both packets and finds the matching local object by name and position. It then either
 * switches the object off or, on the host, runs its Interact with _applying set so the hooks don't
 * echo it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Assets.Scripts.Actors.Player;
using BonkCoop.Net;
using HarmonyLib;
using UnityEngine;

namespace BonkCoop.Sync;

/// <summary>
/// Makes the game's interactable objects work along all the players in the lobby.
/// </summary>
public static class InteractSync
{
    /// <summary>
    /// Types a client never runs itself: their use is sent to the host, which runs the real
    /// Interact.
    /// </summary>
    private static readonly HashSet<string> HostRun = new(new[] 
    { 
        "InteractableBossSpawner", "InteractableBossSpawnerFinal", "InteractableShrineChallenge",
        "InteractableSkeletonKingStatue", "InteractableCharacterFight", "InteractableCoffin",
    });
    /// <summary>
    /// Types whose use is decided by StageSync.OnLocalPortal rather than run straight away.
    /// </summary>
    private static readonly HashSet<string> Portals = new(new[] { "InteractablePortal", "InteractablePortalFinal" });
    private static readonly HashSet<string> Ignore = new(new[] { "InteractableCrypt", "InteractableCryptLeave", "InteractableUnlock", });
    /// <summary>
    /// Types each player uses locally; a successful use is announced so the other players
    /// deactivate their copy.
    /// </summary>
    private static readonly HashSet<string> Personal = new(new[]
    {
        "InteractableChest", "InteractableShrineBalance", "InteractableShrineCursed",
        "InteractableShrineGreed", "InteractableShrineMagnet", "InteractableShrineMoai",
        "InteractableMicrowave", "InteractableShadyGuy",
    });
    /// <summary>
    /// True only while Handle runs Interact for a teammate on the host; both hooks skip then, so
    /// that replay is neither forwarded nor announced again.
    /// </summary>
    private static bool _applying;

    public static void PatchAll(Harmony harmony)
    {
        HarmonyMethod prefix = new(typeof(InteractSync).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic));
        HarmonyMethod postfix = new(typeof(InteractSync).GetMethod(nameof(Postfix), BindingFlags.Static | BindingFlags.NonPublic));
        // Ignore is not merged in, so those types get no hooks at all.
        HashSet<string> targets = new(HostRun);
        targets.UnionWith(Portals);
        targets.UnionWith(Personal);
        int count = 0;
        foreach (Type type in typeof(BaseInteractable).Assembly.GetTypes())
        {
            if (!targets.Contains(type.Name) || !typeof(BaseInteractable).IsAssignableFrom(type))
            {
                continue;
            }
            // DeclaredOnly means a type that inherits Interact without overriding it gets no hook.
            MethodInfo interact = type.GetMethod("Interact", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (interact is null || interact.ReturnType != typeof(bool))
            {
                continue;
            }
            if (Patches.SharedCodeCheck.IsShared(interact))
            {
                Plugin.Log.LogWarning($"Skipped hook {type.Name}.Interact: shares its code with other game functions");
                continue;
            }
            // A failure on one type is logged and the loop goes on; count only counts successful
            // patches.
            try
            {
                harmony.Patch(interact, prefix: prefix, postfix: postfix);
                count++;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Couldn't patch {type.Name}.Interact: {ex.Message}");
            }
        }
        Plugin.Log.LogInfo($"Interactables patched: {count}");
    }

    /// <summary>
    /// Decides whether the local player's interaction runs here or is handed to the host.
    /// </summary>
    private static bool Prefix(BaseInteractable __instance, ref bool __result)
    {
        // Pass through to the game outside co-op, and during the host's own replay, to avoid a
        // send loop.
        if (_applying || !CoopNet.InCoop || __instance == null)
        {
            return true;
        }
        try
        {
            // One prefix serves every patched type, so the runtime type name picks the rule to
            // apply.
            string name = __instance.GetIl2CppType().Name;
            if (Ignore.Contains(name))
            {
                return true; // the game handles it on its own
            }
            if (Portals.Contains(name))
            {
                // When OnLocalPortal returns true, the game's Interact runs; otherwise it is
                // skipped and the caller is told the use succeeded.
                if (StageSync.OnLocalPortal(name == "InteractablePortalFinal"))
                {
                    return true;
                }
                __result = true;
                return false;
            }
            if (HostRun.Contains(name) && !CoopNet.IsHost)
            {
                // Compared as squared distance: the player must be closer than 6 units, i.e. under
                // 36.
                if (!LocalPlayerNear(__instance.transform.position, 6f))
                {
                    Plugin.Log.LogInfo($"Ignored {name} use: player isn't next to it");
                    __result = false;
                    return false;
                }
                // The host runs it: ask it to.
                CoopNet.Send(Write(PacketType.InteractRequest, name, __instance.transform.position), true);
                Plugin.Log.LogInfo($"Asked host to use {name}");
                // Reported as a success even though nothing ran here; the host does the work if it
                // accepts the request.
                __result = true;
                return false;
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Interact sync: {ex.Message}");
        }
        // Any exception above falls back to running the game's own Interact.
        return true;
    }

    /// <summary>
    /// A personal interactable was used by the local player: tell the group it's done.
    /// </summary>
    private static void Postfix(BaseInteractable __instance, bool __result)
    {
        // Only a use the game reported as successful is broadcast.
        if (_applying || !CoopNet.InCoop || !__result || __instance == null)
        {
            return;
        }
        try
        {
            string name = __instance.GetIl2CppType().Name;
            if (!Personal.Contains(name))
            {
                return;
            }
            CoopNet.Send(Write(PacketType.InteractUsed, name, __instance.transform.position), true);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Interact sync: {ex.Message}");
        }
    }

    /// <summary>
    /// Layout: type byte, length-prefixed UTF-8 name, then x, y, z floats. "InteractableChest"
    /// gives 1 + 1 + 17 + 12 = 31 bytes.
    /// </summary>
    private static byte[] Write(PacketType type, string name, Vector3 pos)
    {
        using MemoryStream ms = new(64);
        using BinaryWriter w = new(ms);
        w.Write((byte)type);
        w.Write(name);
        w.Write(pos.x);
        w.Write(pos.y);
        w.Write(pos.z);
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>
    /// InteractUsed: it's already done at the sender, just switch off our copy.
    /// InteractRequest: the sender wants to use it, the host runs its normal use.
    /// </summary>
    public static bool Handle(PacketType type, BinaryReader r, ulong from)
    {
        // False lets the caller offer the packet elsewhere; once the type matches, true is
        // returned even if the packet is ignored or fails.
        if (type != PacketType.InteractUsed && type != PacketType.InteractRequest)
        {
            return false;
        }
        try
        {
            string name = r.ReadString();
            // Fields are read in the same order Write put them after the type byte.
            Vector3 pos = new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            BaseInteractable inter = Find(name, pos);
            if (inter == null)
            {
                Plugin.Log.LogInfo($"{type}: no {name} near {pos}");
                return true;
            }
            if (type == PacketType.InteractUsed)
            {
                // Runs on every receiver, host included.
                inter.gameObject.SetActive(false);
            }
            else if (CoopNet.IsHost)
            {
                // The host uses a 10-unit radius, wider than the client's own 6-unit check, around
                // the sender's last known position.
                if (!RemoteNear(from, inter.transform.position, 10f))
                {
                    Plugin.Log.LogInfo($"Ignored request to use {name}: that player isn't next to it");
                    return true;
                }
                if (!inter.CanInteract())
                {
                    Plugin.Log.LogInfo($"Ignored request to use {name}: it can't be used right now");
                    return true;
                }
                // The finally block clears the flag even if Interact throws, so later local uses
                // are still synced.
                _applying = true;
                try
                {
                    inter.Interact();
                }
                finally
                {
                    _applying = false;
                }
                Plugin.Log.LogInfo($"Used {name} for a teammate");
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Interact sync {type}: {ex.Message}");
        }
        return true;
    }

    private static bool LocalPlayerNear(Vector3 pos, float range)
    {
        MyPlayer player = MyPlayer.Instance;
        if (player == null || player.playerRenderer == null)
        {
            return false;
        }
        return (player.playerRenderer.transform.position - pos).sqrMagnitude < range * range;
    }

    private static bool RemoteNear(ulong peer, Vector3 pos, float range)
    {
        foreach (RemotePlayer rp in CoopManager.Remotes)
        {
            if (rp.PeerId == peer)
            {
                // A peer missing from CoopManager.Remotes counts as not near.
                return (rp.CurrentPosition - pos).sqrMagnitude < range * range;
            }
        }
        return false;
    }

    private static BaseInteractable Find(string name, Vector3 pos)
    {
        BaseInteractable best = null;
        // Squared horizontal limit: only objects within 4 units on x and z match, and height is
        // ignored. An offset of (3, 10, 2) gives 9 + 4 = 13, which is under 16 and so matches. The
        // closest match wins.
        float bestDist = 16f;
        foreach (BaseInteractable i in UnityEngine.Object.FindObjectsOfType<BaseInteractable>())
        {
            if (i == null || i.GetIl2CppType().Name != name)
            {
                continue;
            }
            Vector3 delta = i.transform.position - pos;
            float d = delta.x * delta.x + delta.z * delta.z;
            if (d < bestDist)
            {
                bestDist = d;
                best = i;
            }
        }
        return best;
    }

}
