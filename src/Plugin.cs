/*
 * Plugin entry point that BepInEx runs through Load. Load binds the config entries and builds the
 * shared-code table. It then walks every type in the assembly that carries a HarmonyPatch
 * attribute, resolves the method it targets and skips those SharedCodeCheck flags as shared. It
 * patches the rest and logs the counts. It then installs the InteractSync patches and adds the
 * CoopManager that runs the per-frame session.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using BonkCoop.Patches;
using BonkCoop.Sync;
using HarmonyLib;
using System;
using System.Reflection;

namespace BonkCoop
{
    [BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
    public class Plugin : BasePlugin
    {
        /// <summary>
        /// Set first in Load so that all later code can log.
        /// </summary>
        internal static ManualLogSource Log;
        internal const string Version = MyPluginInfo.PLUGIN_VERSION;

        internal static ConfigEntry<bool> SoloTestMode;
        internal static ConfigEntry<int> FakeLatencyMs;
        internal static ConfigEntry<int> FakePacketLossPercent;
        internal static ConfigEntry<bool> ShowOverlay;
        /// <summary>
        /// When not 0, the host uses this seed instead of a random one.
        /// </summary>
        internal static ConfigEntry<int> DebugSharedSeed;

        public override void Load()
        {
            Log = base.Log;

            SoloTestMode = Config.Bind("Testing", "SoloTestMode", false,
                "Echo your own movement back as a ghost player, to test syncing without a second player. Toggle in-game with F8.");
            FakeLatencyMs = Config.Bind("Testing", "FakeLatencyMs", 100,
                "Pretend network delay for solo test mode, in milliseconds.");
            FakePacketLossPercent = Config.Bind("Testing", "FakePacketLossPercent", 0,
                "Pretend percentage of lost packets for solo test mode (0-90).");
            DebugSharedSeed = Config.Bind("Testing", "DebugSharedSeed", 0,
                "If not 0, the host always uses this shared seed (for checking that the same seed gives the same map).");

            ShowOverlay = Config.Bind("General", "ShowOverlay", false,
                "Show the BonkCoop status box in the corner. Toggle in-game with F7.");

            var harmony = new Harmony(MyPluginInfo.PLUGIN_GUID);

            // Built before the loop below, which calls IsShared.
            SharedCodeCheck.Build();

            int added = 0;
            int skipped = 0;

            foreach (Type type in typeof(Plugin).Assembly.GetTypes())
            {
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0)
                {
                    continue;
                }

                try
                {
                    // Stays null if the attribute lacks a type or method name or if resolving
                    // throws. Such types skip the check and are still patched.
                    MethodBase target = null;
                    try
                    {
                        HarmonyMethod details = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromType(type));
                        if (details.declaringType != null && details.methodName != null)
                        {
                            target = AccessTools.Method(details.declaringType, details.methodName, details.argumentTypes);
                        }
                    }
                    catch
                    {
                    }

                    if (target != null && SharedCodeCheck.IsShared(target))
                    {
                        Log.LogWarning(
                            $"Skipped hook {type.Name}: {target.DeclaringType?.Name}.{target.Name} shares its code with other game functions");
                        skipped++;
                        continue;
                    }

                    // An exception here is caught per type, so one failed patch doesn't stop the
                    // rest. It counts as neither added nor skipped.
                    harmony.CreateClassProcessor(type).Patch();
                    added++;
                }
                catch (Exception e)
                {
                    Log.LogWarning($"Patch {type.Name} failed: {e.Message}");
                }
            }

            Log.LogInfo($"Hooks: {added} added, {skipped} skipped for safety");

            // Not part of the attribute scan above. InteractSync installs its own patches.
            InteractSync.PatchAll(harmony);

            // Added last, after every hook is in place, so per-frame work starts only once
            // patching is done.
            AddComponent<CoopManager>();
            Log.LogInfo($"BonkCoop {Version} loaded!");
        }
    }
}
