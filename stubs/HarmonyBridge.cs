/*
 * Bridge to the real Lib.Harmony package: the two members that the plug-in calls and that only
 * the mod loader's own fork of Harmony has, handed on to Lib.Harmony.
 */
using System;

namespace HarmonyLib
{
    public static class HarmonyBridge
    {
        /// <summary>
        /// Applies every patch declared on the given class, through Lib.Harmony's class processor.
        /// </summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }

        /// <summary>
        /// Removes the patches made under this instance's id and leaves other ids' patches alone.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
