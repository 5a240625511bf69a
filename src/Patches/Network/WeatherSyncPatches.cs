/*
 * After each WindChillZone and MushroomZombie Update, passes the instance to the matching sync
 * runtime. The wind chill call also hands over the untilSwitch field, which Harmony injects.
 */
using HarmonyLib;

namespace TelvaRen.Patches.Network
{
    [HarmonyPatch(typeof(WindChillZone), "Update")]
    internal static class WindChillSyncPatch
    {
        private static void Postfix(WindChillZone __instance, float ___untilSwitch)
        {
            Runtime.Network.WeatherSyncRuntime.OnWindChillUpdate(__instance, ___untilSwitch);
        }
    }

    [HarmonyPatch(typeof(MushroomZombie), "Update")]
    internal static class ZombieStateSyncPatch
    {
        private static void Postfix(MushroomZombie __instance)
        {
            Runtime.Network.ZombieStateSync.OnZombieUpdate(__instance);
        }
    }
}
