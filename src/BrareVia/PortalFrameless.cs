using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // Built portals can show no wooden frame: the frame's mesh parts are switched off
    // and only the swirl is left, which lights up when the portal is paired. With
    // WalkThrough the portal's solid colliders go onto piece_nonsolid, so players and
    // creatures walk through where the frame was.
    internal static class PortalFrameless
    {
        internal static ConfigEntry<bool> HideFrame, WalkThrough, BlueTravel;

        // Sheet, Swirl, Red Swirl or Vanilla; Vanilla leaves the portal as the game has it.
        internal static ConfigEntry<string> Style;
        internal static ConfigEntry<string> SheetColour;
        internal static ConfigEntry<float> SheetScale;

        /// <summary>
        /// The frame-hidden message is logged for the first portal only.
        /// </summary>
        private static bool _logged;

        // Colliders moved onto piece_nonsolid, with the layer each had, so ApplyFrameLive
        // can put the real layer back.
        private static readonly Dictionary<Collider, int> _origLayer = new Dictionary<Collider, int>();
        private static bool _dumped;    // the part list goes to the log once, not per portal

        public static void Init(ConfigFile cfg)
        {
            HideFrame = cfg.Bind("Portals", "HideFrame", true,
                EternalLocalization.ConfigText("A built portal shows no wooden frame: only the swirl, which lights up when the portal is paired (same tag on two portals). You still see the frame while placing a portal and when it breaks. Off: the normal frame. Takes effect for portals loaded after a restart."));
            Style = cfg.Bind("Portals", "Style", "Sheet",
                new ConfigDescription(EternalLocalization.ConfigText("Sheet = a flat blue rippling sheet you walk into (the default). Swirl = the game's own portal in ice blue (IceBlueEffects, EffectColour). Red Swirl = the game's own red swirl with the frame hidden (HideFrame). Vanilla = the game's own portal as it comes, wooden frame and all. Sheet and Swirl take effect at once; going back to Red Swirl needs a restart."),
                    new AcceptableValueList<string>("Sheet", "Swirl", "Red Swirl", "Vanilla")));
            // An older setting of Blue is read as Sheet.
            if (string.Equals(Style.Value, "Blue", StringComparison.OrdinalIgnoreCase))
                Style.Value = "Sheet";
            SheetColour = cfg.Bind("Portals", "SheetColour", "#59A6FF",
                EternalLocalization.ConfigText("The colour of the Sheet portal (#RRGGBB, for example #59A6FF blue, #B060FF purple, #FF9A3C orange, #5CFF8A green, #FFFFFF white). Does not change your own picture (portal_sheet.png). Applies after a game restart."));
            BlueTravel = cfg.Bind("Portals", "BlueTravelScreen", true,
                EternalLocalization.ConfigText("On: travelling through a portal shows a blue portal screen (a sharp glowing ring and vortex on deep blue, with the rune bar) instead of the game's loading screen. Off: the game's own screen. The endless dungeon entry screen stays black either way."));
            SheetScale = cfg.Bind("Portals", "SheetScale", 0.88f,
                new ConfigDescription(EternalLocalization.ConfigText("Size of the Sheet portal. 1 = about as big as a Stone Portal's opening, 0.88 = a little smaller (default), 0.4 = about a door. Applies at once, also to portals already standing."),
                    new AcceptableValueRange<float>(0.3f, 1.5f)));
            WalkThrough = cfg.Bind("Portals", "WalkThrough", true,
                EternalLocalization.ConfigText("A built portal no longer blocks you: you and creatures walk through where the frame was. You can still point at it, use it and break it with the hammer. Off: it is solid as before. Applies to portals loaded after a restart."));
        }

        // TeleportWorld.Awake runs for every portal that is placed or loaded.
        public static void Apply(Harmony h)
        {
            MethodInfo awake = AccessTools.Method(typeof(TeleportWorld), "Awake");
            if (awake == null) { BrareViaPlugin.Log.LogWarning("Portals: TeleportWorld.Awake not found; frame stays."); return; }
            // Keeps the portal's target-found object switched on while the portal menu is on.
            MethodInfo up = AccessTools.Method(typeof(TeleportWorld), "UpdatePortal");
            // UpdatePortal is optional; without it only the Awake patch applies.
            if (up != null)
                HarmonyExtensions.SafePatch(h, up, null, new HarmonyMethod(typeof(PortalFrameless), nameof(UpdatePostfix)), null, null);
            HarmonyExtensions.SafePatch(h, awake, null, new HarmonyMethod(typeof(PortalFrameless), nameof(AwakePostfix)), null, null);
        }
        public static void UpdatePostfix(TeleportWorld __instance)
        {
            try
            {
                if (__instance == null || !PortalMenu.On) return;
                object t = Fast.Field<object>(__instance, "m_target_found");
                // The field may hold a GameObject or a component; both are handled.
                var go = (t as GameObject) ?? (t as Component)?.gameObject;
                if (go != null && !go.activeSelf) go.SetActive(true);
            }
            catch { }
        }

        internal static bool IsVanilla
        {
            // False before Init has bound Style.
            get { return Style != null && string.Equals(Style.Value, "Vanilla", StringComparison.OrdinalIgnoreCase); }
        }


        // A renderer that is one of the hideable frame parts: not the swirl part or a child of it,
        // and named like a model/frame/wood/base piece (the model itself always counts).
        private static bool IsFramePart(Renderer r, TeleportWorld tw, Renderer modelR)
        {
            // Only mesh renderers count; particle and other renderers are never hidden.
            if (r == null || !(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) return false;
            // The swirl check comes first, so a swirl part whose name contains "base" or "frame"
            // stays visible.
            if (InSwirl(r.transform, tw.transform)) return false;
            string n = r.name.ToLowerInvariant();
            return r == modelR || n.Contains("model") || n.Contains("frame") || n.Contains("wood")
                   || n.Contains("stone") || n.Contains("base");
        }

        // Applies HideFrame and WalkThrough to a portal that already stands, and undoes them when off.
        internal static void ApplyFrameLive(TeleportWorld tw)
        {
            try
            {
                if (tw == null) return;
                bool clean = HideFrame != null && HideFrame.Value && !IsVanilla;
                var modelR = Traverse.Create(tw).Field("m_model").GetValue() as Renderer;
                foreach (var r in tw.GetComponentsInChildren<Renderer>(true))
                    if (IsFramePart(r, tw, modelR)) r.enabled = !clean;
                bool nonsolid = clean && WalkThrough != null && WalkThrough.Value;
                // NameToLayer gives -1 when the layer is missing; then no collider is moved.
                int nsLayer = LayerMask.NameToLayer("piece_nonsolid");
                foreach (var col in tw.GetComponentsInChildren<Collider>(true))
                {
                    // Trigger colliders keep their layer either way.
                    if (col == null || col.isTrigger) continue;
                    if (nonsolid && nsLayer >= 0)
                    {
                        // The layer is recorded only the first time; a second call would otherwise
                        // record piece_nonsolid as the original.
                        if (!_origLayer.ContainsKey(col)) _origLayer[col] = col.gameObject.layer;
                        col.gameObject.layer = nsLayer;
                    }
                    else
                    {
                        int orig;
                        // Only colliders moved earlier are put back; others are left as they are.
                        if (_origLayer.TryGetValue(col, out orig)) col.gameObject.layer = orig;
                    }
                }
            }
            catch { }
        }

        public static void AwakePostfix(TeleportWorld __instance)
        {
            try
            {
                if (__instance == null) return;
                var zv = __instance.GetComponent<ZNetView>();
                // Portals without a valid network view are left whole.
                if (zv == null || !zv.IsValid()) return;
                if (PortalMenu.On && __instance.GetComponent<PortalLit>() == null) __instance.gameObject.AddComponent<PortalLit>();
                // WalkThrough only applies when the frame is hidden and the style is not Vanilla.
                if (HideFrame == null || !HideFrame.Value) return;
                if (IsVanilla) return;
                // Walk-through: the solid colliders go onto piece_nonsolid; the portal can still be
                // pointed at, used and broken.
                if (WalkThrough != null && WalkThrough.Value)
                {
                    int nsLayer = LayerMask.NameToLayer("piece_nonsolid");
                    if (nsLayer >= 0)
                        foreach (var col in __instance.GetComponentsInChildren<Collider>(true))
                        {
                            if (col == null || col.isTrigger) continue;
                            // Same rule as in ApplyFrameLive: record the first layer only, so it
                            // can be restored.
                            if (!_origLayer.ContainsKey(col)) _origLayer[col] = col.gameObject.layer;
                            col.gameObject.layer = nsLayer;
                        }
                }
                int frameParts = 0;
                if (!_dumped)
                {
                    _dumped = true;
                    var sb = new StringBuilder("Portals: parts of a built portal:");
                    foreach (var t in __instance.GetComponentsInChildren<Transform>(true))
                    {
                        var rr = t.GetComponent<Renderer>();
                        sb.Append("\n   " + t.name + " (" + (t.gameObject.activeSelf ? "on" : "off")
                                  + (rr != null ? ", " + rr.GetType().Name : "") + ")");
                    }
                    BrareViaPlugin.Log.LogInfo(sb.ToString());
                }
                // Frame parts are found by name; the model renderer always counts.
                var model = Traverse.Create(__instance).Field("m_model").GetValue() as Renderer;
                foreach (var r in __instance.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null) continue;
                    if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;   // meshes only
                    if (InSwirl(r.transform, __instance.transform)) continue;   // the coloured swirl
                    string n = r.name.ToLowerInvariant();
                    // Same test as IsFramePart; the two have to stay in step or ApplyFrameLive and
                    // Awake hide different parts.
                    if (r != model && !n.Contains("model") && !n.Contains("frame")
                        && !n.Contains("wood") && !n.Contains("stone") && !n.Contains("base")) continue;
                    r.enabled = false;
                    frameParts++;
                }
                if (frameParts > 0 && !_logged)
                {
                    _logged = true;
                    BrareViaPlugin.Log.LogInfo("Portals: frame hidden on built portals (" + frameParts + " mesh parts on the first one).");
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Portals: frame hide: " + e.Message); }
        }

        // True for the swirl and effect parts of a portal, or anything below them.
        private static bool InSwirl(Transform t, Transform root)
        {
            // Walks up from t through the portal root itself and stops above it; names are matched
            // as substrings.
            while (t != null && t != root.parent)
            {
                string n = t.name.ToLowerInvariant();
                if (n.Contains("target_found") || n.Contains("targetfound") || n.Contains("swirl") || n.Contains("effect")) return true;
                t = t.parent;
            }
            return false;
        }
    }
}
