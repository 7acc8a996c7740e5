using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace BrareVia
{
    // PortalSystem -- the one switch over Eternal's portal work: the destination list
    // (PortalMenu) and the portals on the map (PortalMap). On / Off as set. Auto: on, unless
    // another mod (besides XPortal, whose window PortalMenu sets aside) patches
    // TeleportWorld.Interact too; that is judged once in Ready, after every mod has loaded.
    internal static class PortalSystem
    {
        internal static ConfigEntry<string> Mode;
        private static bool _ready;
        private static string _other;

        internal static bool Active => Mode != null
            && (string.Equals(Mode.Value, "On", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Mode.Value, "Auto", StringComparison.OrdinalIgnoreCase) && _other == null);

        internal static void Init(ConfigFile cfg)
        {
            Mode = cfg.Bind("Portals", "System", "Auto",
                new ConfigDescription(EternalLocalization.ConfigText("Eternal's portal list and portals on the map. Auto = on, unless another portal mod already handles portals. On / Off."),
                    new AcceptableValueList<string>("Auto", "On", "Off")));
        }

        internal static void Ready()
        {
            if (_ready) return;
            _ready = true;
            try
            {
                MethodInfo interact = AccessTools.Method(typeof(TeleportWorld), "Interact");
                Patches info = interact != null ? Harmony.GetPatchInfo(interact) : null;
                if (info != null)
                    _other = info.Owners.FirstOrDefault(o => o != BrareViaPlugin.Guid && o.IndexOf("xportal", StringComparison.OrdinalIgnoreCase) < 0);
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Portals: could not look for other portal mods: " + e.Message); }
            BrareViaPlugin.Log.LogInfo("Portals: system " + Mode.Value + " -> " + (Active ? "on" : "off")
                + (_other != null ? " ('" + _other + "' handles portals)" : "") + ".");
        }
    }
}
