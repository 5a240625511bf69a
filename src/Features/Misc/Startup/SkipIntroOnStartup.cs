/*
 * Makes the Pretitle splash sequence finish at once while the feature is on. The feature only
 * writes MenuFeatures.SkipIntroOnStartup: true on enable and on every tick, and false on disable.
 * A Harmony prefix on both Pretitle.Start and Pretitle.Update reads that flag. When it is set, the
 * prefix uses reflection to force the private loadWait field to 0 and allowedToSwitch to true.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using TelvaRen.Core;

namespace TelvaRen.Features.Misc.Startup
{
    public class SkipIntroOnStartup : Feature
    {
        public SkipIntroOnStartup()
        {
            Name        = "Skip Intro on Startup";
            Description = "Skips the Pre-title splash sequence when the game starts.";
        }

        public override string KeybindId => "TelvaRen.Features.Misc.SkipIntroOnStartup";

        protected override void OnEnable()  => OnTick();
        protected override void OnDisable() => MenuFeatures.SkipIntroOnStartup = false;
        /// <summary>
        /// Setting the flag on every tick keeps it true even if something else clears it while the
        /// feature stays on.
        /// </summary>
        public override void OnTick()       => MenuFeatures.SkipIntroOnStartup = true;
    }

    [HarmonyPatch]
    internal static class SkipIntroPretitleStartPatch
    {
        /// <summary>
        /// Each field is looked up once. A missing field gives null, and the ?. in Prefix then
        /// skips that write.
        /// </summary>
        private static readonly FieldInfo LoadWaitField = AccessTools.Field(typeof(Pretitle), "loadWait");
        private static readonly FieldInfo AllowedToSwitchField = AccessTools.Field(typeof(Pretitle), "allowedToSwitch");

        [HarmonyTargetMethods]
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Pretitle), "Start");
            yield return AccessTools.Method(typeof(Pretitle), "Update");
        }

        /// <summary>
        /// Because the prefix runs before Start and before every Update, each Update sees the
        /// forced values, even if Pretitle changed them on the previous frame.
        /// </summary>
        private static void Prefix(Pretitle __instance)
        {
            if (!MenuFeatures.SkipIntroOnStartup || !__instance) return;

            LoadWaitField?.SetValue(__instance, 0f);
            AllowedToSwitchField?.SetValue(__instance, true);
        }
    }
}
