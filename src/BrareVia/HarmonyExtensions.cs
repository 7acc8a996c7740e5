using System;
using System.Reflection;
using HarmonyLib;

namespace BrareVia
{
    internal static class HarmonyExtensions
    {
        /// <summary>
        /// Patch that tolerates games where the target method does not exist (e.g. older Valheim builds).
        /// If the target is missing, that one feature quietly stays off instead of the whole plugin dying.
        /// </summary>
        public static void SafePatch(this Harmony h, MethodBase original, HarmonyMethod prefix = null,
                                     HarmonyMethod postfix = null, HarmonyMethod transpiler = null,
                                     HarmonyMethod finalizer = null)
        {
            try
            {
                // A missing or unpatchable original is caught here. The log uses null-safe names,
                // so a null original still produces a message.
                h.Patch(original, prefix, postfix, transpiler, finalizer);
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogError("Patch of " + (original?.DeclaringType?.Name) + "." +
                                                   (original?.Name) + " failed, that feature is off: " + e.Message);
            }
        }
    }
}
