/*
 * Lets the local player teleport by clicking the large map once an enchantment has been laid on
 * their worn gear. Init binds the settings that Enchant and ClickPrefix read, and Apply installs a
 * Harmony prefix on Minimap.OnMapLeftClick plus postfixes on the ItemData tooltip builders.
 * Enchant charges the cost and writes one fresh random token into both the leg item's and the
 * player's custom data. Enchanted and the tooltip compare those two tokens, so the player's token
 * decides which item still counts. ClickPrefix then runs its checks on each map click before
 * teleporting and closing the map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// The Bifröst Stone Enchantment: Odin lays it on a pair of greaves. From then on, when you hold
    /// the own-level world map open and click a spot, you travel there — on land, sea or in the
    /// mountains. The poking binds to the greaves, so unwearing them (or another enchantment moving
    /// on) shows it has gone. <see cref="ClickMode"/> says how the map click counts:
    /// <c>Click</c> = a plain left click opens the travel (a normal map click adds no pin then);
    /// <c>CtrlClick</c> / <c>AltClick</c> = only while that modifier is held, and then a plain
    /// double-click still adds its pin.
    /// </summary>
    internal static class BifrostStone
    {
        /// <summary>
        /// Price string handed to StoneSense for paying and for display; unlike the other settings
        /// it is fixed in code, not bound to the config file.
        /// </summary>
        internal static FixedText Cost;
        internal static ConfigEntry<string> ClickMode;
        internal static ConfigEntry<string> Gate;
        internal static ConfigEntry<float> Cooldown;
        internal static ConfigEntry<bool> InDungeons;
        /// <summary>
        /// Custom-data key used for the pairing token on both the item and the player.
        /// </summary>
        const string Key = "eternal_bifroststone";
        /// <summary>
        /// Time.time before which another teleport is refused; static, so it is shared by every
        /// click and starts at 0, meaning ready.
        /// </summary>
        static float _ready;

        public static void Init(ConfigFile cfg)
        {
            // When true, ClickPrefix skips its height, site and interior checks and lets the
            // player leave from anywhere.
            InDungeons = cfg.Bind("Thor", "BifrostStoneInDungeons", true,
                EternalLocalization.ConfigText("(not compiled, untested) The Bifröst Stone Enchantment works from inside the BrareVia, caves and under the earth too: a click on the world map takes you out to that place. Off = it only works on the open ground."));
            Cost = new FixedText("Coins:1500,Thunderstone:15");
            Gate = cfg.Bind("Thor", "BifrostStoneGate", "defeated_queen",
                EternalLocalization.ConfigText("Angelic gear drops with the Bifröst Stone (travel by the map) only once these world keys are set. World key(s) of the boss(es) that must be beaten first (comma = all of them): defeated_eikthyr, defeated_gdking (the Elder), defeated_bonemass, defeated_dragon (Moder), defeated_goblinking (Yagluth), defeated_queen, defeated_fader. Empty = from the start."));
            ClickMode = cfg.Bind("Thor", "BifrostStoneClick", "Click",
                new ConfigDescription(EternalLocalization.ConfigText("How you travel with the Bifröst Stone Enchantment: Click = a left click on the big map; CtrlClick / AltClick = only with Ctrl / Alt held (then a plain double-click still adds a map pin)."),
                    new AcceptableValueList<string>("Click", "CtrlClick", "AltClick")));
            // The range keeps the wait between 0 and 3600 seconds; 0 sets _ready to the current
            // time, so no wait applies.
            Cooldown = cfg.Bind("Thor", "BifrostStoneCooldown", 0f,
                new ConfigDescription(EternalLocalization.ConfigText("Seconds before you can travel with the Bifröst Stone again. 0 = none."),
                    new AcceptableValueRange<float>(0f, 3600f)));
        }

        public static void Apply(Harmony h)
        {
            // Enchanted: a map click makes the player travel instead of dropping a pin.
            var m = AccessTools.Method(typeof(Minimap), "OnMapLeftClick");
            // Low priority lets other prefixes on the same map click run first, such as one that
            // sets PortalMap.HandledFrame.
            if (m != null) h.SafePatch(m, new HarmonyMethod(typeof(BifrostStone).GetMethod(nameof(ClickPrefix)))
                { priority = Priority.Low });
            else BrareViaPlugin.Log.LogWarning("Bifröst Stone Enchantment: Minimap.OnMapLeftClick not found; clicking the map does not take you there.");
            // The worn greaves' tooltip tells you what the poking does.
            foreach (var tm in AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData)))
                if (tm.Name == "GetTooltip" && tm.IsStatic && tm.ReturnType == typeof(string)
                    && tm.GetParameters().Any(p => p.ParameterType == typeof(ItemDrop.ItemData)))
                    h.SafePatch(tm, postfix: new HarmonyMethod(typeof(BifrostStone).GetMethod(
                        Fast.FirstParamIsItem(tm) ? "TooltipPostfix0" : "TooltipPostfix")));
        }
        // Both arg shapes.
        public static void TooltipPostfix(object[] __args, ref string __result)
        {
            // Takes the first ItemData argument found; a null argument array gives a null item,
            // which TooltipPostfixFor ignores.
            TooltipPostfixFor(__args?.OfType<ItemDrop.ItemData>().FirstOrDefault(), ref __result);
        }
        public static void TooltipPostfix0(ItemDrop.ItemData __0, ref string __result)
        {
            TooltipPostfixFor(__0, ref __result);
        }
        static void TooltipPostfixFor(ItemDrop.ItemData item, ref string __result)
        {
            try
            {
                // Items that never got a token are left untouched.
                if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(Key, out var mine) || string.IsNullOrEmpty(mine)) return;
                if (AngelicItems.HasIntrinsic(item, Key)) return;                           // "is angelic" says enough
                var p = Player.m_localPlayer;                              // only the bearer's client
                // The item still holds the enchantment only while its token equals the one on the
                // local player. A later Enchant overwrites the player's token, which turns an
                // older item's line grey.
                bool here = p != null && p.m_customData != null && p.m_customData.TryGetValue(Key, out var mineOnP) && mineOnP == mine;
                __result = __result + (here
                    ? "\n<color=#5f9bff>Bifröst Stone Enchantment: click the map to travel there</color>"
                    : "\n<color=#8a8a8a>The Bifröst Stone Enchantment has passed to another of your things</color>");
            }
            catch { }
        }
        internal static string PriceText() => StoneSense.PriceTextOf(Cost.Value);
        /// <summary>
        /// Reads the player's private leg slot by reflection; this is the item Enchant marks.
        /// </summary>
        static ItemDrop.ItemData Chest(Player p) => Fast.Field<ItemDrop.ItemData>(p, "m_legItem");
        internal static void Enchant()
        {
            // The checks run in order: Odin rejection, boss gate, worn item, already enchanted,
            // then payment, so nothing is charged when an earlier check fails.
            var p = Player.m_localPlayer; if (p == null) return;
            var chest = Chest(p);
            if (AngelicItems.RejectOdinEnchant(p, chest, "Bifröst Stone")) return;
            if (!StoneSense.Open(Gate.Value, out var need))
            { p.Message(MessageHud.MessageType.Center, "Odin: \"The Bifröst Stone is not for you yet. Come back when " + need + ".\""); return; }
            if (chest == null) { p.Message(MessageHud.MessageType.Center, EternalLocalization.T("stone.bifrost.wear_greaves", "Odin: \"Put on the greaves you want me to enchant.\"")); return; }
            // Created before payment so that the token write further down always has a dictionary.
            if (chest.m_customData == null) chest.m_customData = new Dictionary<string, string>();
            if (Enchanted(p)) { p.Message(MessageHud.MessageType.Center, EternalLocalization.T("stone.bifrost.already", "Odin: \"You already wear the Bifröst Stone Enchantment.\"")); return; }
            if (!StoneSense.TryPay(p, Cost.Value)) return;
            // A new random token each time, so enchanting a second item leaves the first one's
            // token unmatched.
            string mine = Guid.NewGuid().ToString("N");
            MarkProbe.Own(chest);
            chest.m_customData[Key] = mine;
            p.m_customData[Key] = mine;
            string nm = Localization.instance != null ? Localization.instance.Localize(chest.m_shared.m_name) : chest.m_shared.m_name;
            p.Message(MessageHud.MessageType.Center, $"Odin lays the Bifröst Stone Enchantment on your {nm}. Click the map to travel anywhere.");
            BrareViaPlugin.Log.LogInfo($"Bifröst Stone Enchantment: on '{chest.m_shared.m_name}'.");
        }
        internal static bool Enchanted(Player p)
        {
            var chest = Chest(p);
            if (AngelicItems.HasIntrinsic(chest, Key)) return true;   // made-angelic gear speaks every way
            // The local function captures mine before it is assigned, but it is only called after
            // the TryGetValue below has set it.
            string mine; bool Has(ItemDrop.ItemData it) => it != null && it.m_customData != null && it.m_customData.TryGetValue(Key, out var v) && v == mine;
            if (p == null || p.m_customData == null || !p.m_customData.TryGetValue(Key, out mine) || string.IsNullOrEmpty(mine)) return false;
            // The player token may match either the leg item or the shoulder item.
            return Has(chest) || Has(Fast.Field<ItemDrop.ItemData>(p, "m_shoulderItem"));
        }

        static bool ModifierOk()
        {
            // With no config bound, or with any value other than the two modifier modes, every
            // click qualifies.
            string m = ClickMode != null ? ClickMode.Value : "Click";
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            if (m == "CtrlClick") return ctrl;
            if (m == "AltClick") return alt;
            return true;
        }

        /// <summary>
        /// Returning false skips the stock OnMapLeftClick, and returning true lets it run, for
        /// example to add or remove pins.
        /// </summary>
        public static bool ClickPrefix(Minimap __instance)
        {
            // If another handler already took this frame's click, the stock click is suppressed
            // too.
            if (PortalMap.HandledFrame == Time.frameCount) return false;   // the world map owns this click and travels
            try
            {
                var p = Player.m_localPlayer;
                if (p == null || p.IsDead() || p.IsTeleporting() || !Enchanted(p) || !ModifierOk()) return true;
                var tr = Traverse.Create(__instance);
                // Same reads as the stock click: where in the world, how near a map pin counts.
                var world = tr.Method("ScreenToWorldPoint", new Type[] { typeof(Vector3) }).GetValue<Vector3>(Input.mousePosition);
                // Falls back to 0.1 and 128 when the fields are absent. With those values the
                // radius is 128 × 0.1 × 2 = 25.6 world units.
                float large = tr.Field("m_largeZoom").FieldExists() ? tr.Field("m_largeZoom").GetValue<float>() : 0.1f;
                float radius = (tr.Field("m_removeRadius").FieldExists() ? tr.Field("m_removeRadius").GetValue<float>() : 128f) * large * 2f;
                var pins = tr.Field("m_pins").GetValue<List<Minimap.PinData>>();
                // Distance is measured on the horizontal x/z plane only.
                if (pins != null && pins.Any(pin => pin != null && new Vector2(pin.m_pos.x - world.x, pin.m_pos.z - world.z).magnitude < radius))
                    return true;                                                // near a pin: the stock click handles it
                var from = p.transform.position;
                bool ok = InDungeons != null && InDungeons.Value;   // else not from the dungeons, caves or under the earth
                if (!ok)
                {
                    // Without InDungeons, starting points above 1000 in height, or sites
                    // recognised by EndlessPortal, are refused.
                    if (from.y > 1000f || EndlessPortal.IsSite(from))
                    { p.Message(MessageHud.MessageType.Center, EternalLocalization.T("stone.bifrost.no_dungeon", "The Bifröst Stone cannot reach out of the BrareVia.")); return false; }
                }
                // The interior check is wrapped on its own, so an exception here only skips this
                // check.
                try { if (!ok && p.InInterior())
                    { p.Message(MessageHud.MessageType.Center, EternalLocalization.T("stone.bifrost.underground", "The Bifröst Stone cannot reach out from under the earth.")); return false; } }
                catch { }
                // Targets more than 10400 units from the origin on the x/z plane are refused.
                if (new Vector2(world.x, world.z).magnitude > 10400f)
                { p.Message(MessageHud.MessageType.Center, EternalLocalization.T("stone.bifrost.world_edge", "That is beyond the edge of the world.")); return false; }
                // For example, with a 30 s cooldown after a teleport at time 100, a click at 112.4
                // reports CeilToInt(17.6) = 18 s.
                if (Time.time < _ready) { p.Message(MessageHud.MessageType.Center, $"The Bifröst Stone gathers its strength ({Mathf.CeilToInt(_ready - Time.time)} s)."); return false; }
                float h = 30f; try { if (WorldGenerator.instance != null) h = WorldGenerator.instance.GetHeight(world.x, world.z); } catch { }
                float wl = 30f; try { if (ZoneSystem.instance != null) wl = ZoneSystem.instance.m_waterLevel; } catch { }
                // The player lands 1.5 above the terrain or the water, whichever is higher. A
                // sea-floor height of −5 with water at 30 gives 31.5. Both values default to 30
                // when their systems are missing.
                var dest = new Vector3(world.x, Mathf.Max(h, wl) + 1.5f, world.z);
                if (p.TeleportTo(dest, p.transform.rotation, true))            // distant teleport
                {
                    // The cooldown starts only when TeleportTo accepts the move.
                    _ready = Time.time + (Cooldown != null ? Cooldown.Value : 0f);
                    p.Message(MessageHud.MessageType.Center, EternalLocalization.T("stone.bifrost.opens", "The Bifröst Stone opens the way."));
                    BrareViaPlugin.Log.LogInfo($"Bifröst Stone Enchantment: to ({dest.x:0}, {dest.z:0}).");
                    // Switches the map back to the small view after travel; failures are ignored.
                    try { AccessTools.Method(typeof(Minimap), "SetMapMode")?.Invoke(__instance, new object[] { Minimap.MapMode.Small }); } catch { }
                }
                else p.Message(MessageHud.MessageType.Center, EternalLocalization.T("travel.unavailable", "You cannot travel right now."));
                // Every refusal after the pin check still returns false, so the stock click adds
                // no pin.
                return false;
            }
            catch (Exception ex) { BrareViaPlugin.Log.LogWarning("Bifröst Stone Enchantment: map click: " + ex.Message); return true; }
        }
    }
}
