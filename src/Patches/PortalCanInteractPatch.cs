using HarmonyLib;
using BonkCoop.Net;
using BonkCoop.Sync;

namespace BonkCoop.Patches
{
    // Unlock a portal the host has already opened for a non-host client,
    // so they can enter it too.
    [HarmonyPatch(typeof(BaseInteractable), "CanInteract")]
    public static class PortalCanInteractPatch
    {
        private static void Postfix(BaseInteractable __instance, ref bool __result)
        {
            // Only a denied check on a non-host client in a coop session is reconsidered; the host
            // and solo play keep the game's own result.
            if (__result || !CoopNet.InCoop || CoopNet.IsHost) return;
            // Any exception from the lookup leaves the original false result, so interaction stays
            // blocked rather than failing.
            try { if (StageSync.HostOpened(__instance)) __result = true; } catch { /* ignore */ }
        }
    }
}
