/*
 * Gates reflective access to another plugin's PassiveTree types on that plugin's installed
 * version. Supported reads the plugin metadata once and accepts only 6.0.x builds from 16 upward.
 * Every lookup helper returns null when that check fails, so callers need only a null test.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // POV 6.0.16+ types are reached only through reflection, gated on the installed version.
    internal static class PovLegacyCompat
    {
        private static bool _checked;
        private static bool _supported;
        private static string _version = "unknown";

        internal static bool Supported
        {
            get
            {
                // The result is cached after the first read, including failures; a missing plugin,
                // missing version or unparsable version string leaves it false.
                if (_checked) return _supported;
                _checked = true;
                try
                {
                    if (!Chainloader.PluginInfos.TryGetValue("treextr.pathofvalheiman", out var info)
                        || info?.Metadata?.Version == null) return false;
                    _version = info.Metadata.Version.ToString();
                    if (!Version.TryParse(_version, out var version)) return false;
                    // For example, 6.0.16 and 6.0.20 pass, while 6.0.15 and 6.1.0 fail.
                    _supported = version.Major == 6 && version.Minor == 0 && version.Build >= 16;
                }
                catch { _supported = false; }
                return _supported;
            }
        }

        internal static string VersionText { get { return _version; } }

        internal static Type FindType(string fullName)
        {
            // Only names in the PassiveTree namespace are resolved.
            if (!Supported || string.IsNullOrEmpty(fullName) || !fullName.StartsWith("PassiveTree.", StringComparison.Ordinal))
                return null;
            return AccessTools.TypeByName(fullName);
        }

        internal static MethodInfo Method(Type type, string name, params Type[] args)
        {
            if (!Supported || type == null) return null;
            // No types given looks the method up by name alone.
            return AccessTools.Method(type, name, args != null && args.Length == 0 ? null : args);
        }

        internal static MethodInfo Method(string typeAndMethod)
        {
            if (!Supported || string.IsNullOrEmpty(typeAndMethod)) return null;
            // Takes a combined type-and-method string and resolves it through AccessTools.Method
            // with no argument types.
            return AccessTools.Method(typeAndMethod, null, null);
        }

        internal static FieldInfo Field(Type type, string name)
        {
            if (!Supported || type == null) return null;
            return AccessTools.Field(type, name);
        }

        internal static MethodInfo PropertyGetter(Type type, string name)
        {
            if (!Supported || type == null) return null;
            return AccessTools.PropertyGetter(type, name);
        }
    }
}
