using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>Skip of the startup cinematic: nothing while the standalone skip-intro mod is installed; otherwise
    /// CinematicsManager.m_introOnStartup is forced off, the menu's first-startup fade is turned off before
    /// FejdStartup.PlayIntroCinematic, and a Play of the intro before the game has started once shows the main
    /// menu instead.</summary>
    internal static class SkipIntro
    {
        internal static ConfigEntry<bool> Enabled;
        private static System.Reflection.FieldInfo _cmInstance;
        private static System.Reflection.FieldInfo _introOnStartup;
        private static System.Reflection.FieldInfo _fejdInstance;
        private static System.Reflection.FieldInfo _mainMenu;
        private static System.Reflection.FieldInfo _startedOnce;
        internal const string OriginalGuid = "SkipAuthor.SkipIntroCinematic";
        /// <summary>
        /// Read on every call, so changing the setting or having that plugin loaded applies without
        /// a restart.
        /// </summary>
        internal static bool On { get { return Enabled.Value && !Chainloader.PluginInfos.ContainsKey(OriginalGuid); } }

        public static void Apply(Harmony h)
        {
            Enabled = BrareViaPlugin.Instance.Config.Bind("General", "SkipIntro", true,
                "Skip Valheim's startup cinematic and go straight to the main menu.");
            // the manager's Awake is followed by forcing the startup intro off
            var cm = AccessTools.TypeByName("CinematicsManager");
            var startup = AccessTools.TypeByName("FejdStartup");
            if (cm != null)
            {
                _cmInstance = AccessTools.Field(cm, "s_instance");
                _introOnStartup = AccessTools.Field(cm, "m_introOnStartup");
                var awake = AccessTools.Method(cm, "Awake");
                // Awake runs before the manager is used, so the startup intro flag is cleared in
                // time.
                if (awake != null) h.SafePatch(awake, postfix: new HarmonyMethod(typeof(SkipIntro), nameof(ApplySetting)));
                // the Play overload that takes a cinematic type and returns bool
                var play = System.Linq.Enumerable.FirstOrDefault(cm.GetMethods(System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic),
                    m => m.Name == "Play" && m.ReturnType == typeof(bool) && m.GetParameters().Length == 2 &&
                         m.GetParameters()[0].ParameterType.IsEnum);
                // Only the first method that matches is patched; the first parameter must be an
                // enum and the second may be any type.
                if (play != null) h.SafePatch(play, prefix: new HarmonyMethod(typeof(SkipIntro), nameof(PlayPrefix)));
            }

            if (startup != null)
            {
                _fejdInstance = AccessTools.Field(startup, "instance");
                _mainMenu = AccessTools.Field(startup, "m_mainMenu");
                // the method that starts the cinematic from the start screen
                var play = AccessTools.Method(startup, "PlayIntroCinematic");
                if (play != null) h.SafePatch(play, prefix: new HarmonyMethod(typeof(SkipIntro), nameof(IntroPrefix)));
            }
            // Read as a static field; GetValue(null) is used for it below.
            _startedOnce = AccessTools.Field(typeof(Game), "m_hasStartedOnce");
            // once more now, for a manager that is already awake
            ApplySetting();
        }

        private static void ApplySetting()
        {
            try
            {
                // Any field that was not found leaves the manager untouched.
                if (!On || _cmInstance == null || _introOnStartup == null) return;
                var mgr = _cmInstance.GetValue(null);
                if (mgr != null) _introOnStartup.SetValue(mgr, false);
            }
            catch { }
        }

        // turns off the menu animator's first-startup fade
        private static void NoFirstStartFade(object startup)
        {
            try
            {
                var ma = startup != null ? AccessTools.Field(startup.GetType(), "m_menuAnimator")?.GetValue(startup) : null;
                // A missing animator or SetBool(string, bool) method is skipped without an error.
                ma?.GetType().GetMethod("SetBool", new[] { typeof(string), typeof(bool) })?.Invoke(ma, new object[] { "FirstStartup", false });
            }
            catch { }
        }

        private static void IntroPrefix(object __instance)
        {
            // The prefix returns nothing, so PlayIntroCinematic still runs after the intro flag is
            // cleared.
            if (!On) return;
            ApplySetting();
            NoFirstStartFade(__instance);
        }

        // a Play of the intro (type 2) before the game has started once shows the main menu instead and reports success
        private static bool PlayPrefix(object __0, ref bool __result)
        {
            try
            {
                if (!On || __0 == null) return true;
                if (Convert.ToInt32(__0) != 2) return true;
                // A missing field or a value that is not a bool counts as not started.
                bool started = _startedOnce != null && _startedOnce.GetValue(null) is bool && (bool)_startedOnce.GetValue(null);
                if (started) return true;
                var fejd = _fejdInstance?.GetValue(null);
                var menu = fejd != null ? _mainMenu?.GetValue(fejd) as GameObject : null;
                // With no main menu to show, the intro plays as usual.
                if (menu == null) return true;
                menu.SetActive(true);
                NoFirstStartFade(fejd);
                __result = true;
                // Returning false skips the original Play; __result makes callers see success.
                return false;
            }
            catch { return true; }
        }
    }
}
