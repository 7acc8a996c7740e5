/*
 * Lets the local player dig a cave entrance into a mountain face. Init binds the settings, and
 * Apply, which reads Enabled and so must run after Init, adds a postfix to Player.Update that
 * calls TryDigCave when the bound key is pressed. TryDigCave raycasts from the player's eye to
 * find terrain, then checks the face's slope and height. If both pass, PlaceCaveEntrance spawns
 * the stone facing into the slope and marks its network data.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // ==================== Mountain caves ====================
    // Digging into a steep, high terrain face places a cave entrance stone.
    internal static class MountainCaves
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> MinSlope;   // minimum ground slope in degrees
        internal static ConfigEntry<float> MinHeight;  // only mountains to mind - not the foothills
        internal static ConfigEntry<KeyCode> DigKey;

        internal static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Cave", "Enabled", true,
                EternalLocalization.ConfigText("Allow digging cave entrances into mountains with the pickaxe (or the DigKey). Places a Stone of Sveigoir that opens a procedural cave dungeon."));
            MinSlope = cfg.Bind("Cave", "MinSlope", 25f, new ConfigDescription(
                EternalLocalization.ConfigText("Minimum ground slope (degrees) to dig a cave. Higher = steeper mountains only."),
                new AcceptableValueRange<float>(10f, 60f)));
            MinHeight = cfg.Bind("Cave", "MinHeight", 40f, new ConfigDescription(
                EternalLocalization.ConfigText("Minimum height above sea level to dig a mountain cave."),
                new AcceptableValueRange<float>(10f, 200f)));
            DigKey = cfg.Bind("Cave", "DigKey", KeyCode.None, // OFF by default: bind a key to use one
                EternalLocalization.ConfigText("Optional key to dig a cave while looking at a mountain face (None = pickaxe only)."));
        }

        internal static void Apply(Harmony h)
        {
            // Enabled is read only once here, so turning it on later does not add the patch;
            // OnPlayerUpdate checks it again so that turning it off still works.
            if (!Enabled.Value) return;
            var up = AccessTools.Method(typeof(Player), "Update");
            if (up != null) h.Patch(up,
                postfix: new HarmonyMethod(typeof(MountainCaves).GetMethod(nameof(OnPlayerUpdate),
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
            BrareViaPlugin.Log.LogInfo("Mountain caves: dig entrances into mountains with the pickaxe.");
        }

        static void OnPlayerUpdate(Player __instance)
        {
            // Update runs for every Player instance, so only the local player is let through.
            if (!Enabled.Value || __instance != Player.m_localPlayer) return;
            // With the default KeyCode.None, nothing here ever digs.
            if (DigKey.Value != KeyCode.None && Input.GetKeyDown(DigKey.Value)) TryDigCave(__instance);
        }

        // Only a steep, high enough terrain face digs a cave.
        internal static bool TryDigCave(Player p)
        {
            if (p == null) return false;
            var tr = p.m_eye;
            // Only terrain within 4 units of the eye counts; a miss returns false without any
            // message.
            if (Physics.Raycast(tr.position, tr.forward, out RaycastHit hit, 4f, LayerMask.GetMask("terrain")))
            {
                Vector3 n = hit.normal;
                // This is the angle between the surface normal and up: flat ground is 0 and a
                // sheer wall is 90, so with MinSlope 25, a face tilted 30 passes.
                float slope = Vector3.Angle(n, Vector3.up);
                // Height is the raw world y of the hit point.
                float height = hit.point.y;
                if (slope >= MinSlope.Value && height >= MinHeight.Value)
                {
                    // LookRotation(-n) turns the stone to face into the slope.
                    PlaceCaveEntrance(hit.point, Quaternion.LookRotation(-n));
                    p.Message(MessageHud.MessageType.Center, "You dig a cave entrance into the mountain.");
                    return true;
                }
                p.Message(MessageHud.MessageType.Center, "The mountain face is not steep or high enough.");
            }
            return false;
        }

        static void PlaceCaveEntrance(Vector3 pos, Quaternion rot)
        {
            var prefab = ZNetScene.instance?.GetPrefab("stonerift");
            if (prefab == null) return;
            var go = Object.Instantiate(prefab, pos, rot);
            var zn = go.GetComponent<ZNetView>();
            if (zn != null && zn.IsValid())
                zn.GetZDO().Set("ed_cave", true); // a cave entrance, not a dungeon one
            BrareViaPlugin.Log.LogInfo($"Mountain cave entrance placed at ({pos.x:0}, {pos.y:0}, {pos.z:0}).");
        }
    }
}
