/*
 * Keeps divine-stone marks in player and item custom data current and tied to the local player.
 * Tick runs on a timer and renames old mark keys to new ones on the player and on every inventory
 * item. It then moves a Raven or Bifröst binding off the wrong type of gear onto the item worn in
 * the right slot. Foreign lists marked items whose stamp differs from the player's own stamp for
 * that key. Bind, once the fee is paid, writes one new id to both item and player so they match.
 * Init must set TransferCost before Bind runs, because Bind reads its Value.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrareVia
{
    // The Divine Stones' rule: power belongs to the one who earned it. Keys are bound to the player - by Odin
    // in return for a price, paid. The binding is a fresh id, stamped onto both the marked item and the player.
    internal static class DivineStones
    {
        // the old mark, the mark it moves to
        internal static readonly (string from, string to)[] Marks = {
            ("eternal_powerstone",   "eternal_thrudrstone"),
            ("eternal_spacestone_cape", "eternal_bifroststone"),
            ("eternal_soulstone",    "eternal_valkyriestone"),
            ("eternal_timestone",    "eternal_nornstone"),
            ("eternal_realitystone", "eternal_lokistone"),
            ("eternal_flight",       "eternal_ravenstone")
        };

        // the old setting name, the new setting name
        internal static readonly (string own, string thrudr)[] Settings = {
            ("PowerStoneDamage", "ThrudrStoneDamage"), ("PowerStoneScaling", "ThrudrStoneScaling"),
            ("PowerStoneMinShare", "ThrudrStoneMinShare"), ("PowerStoneDamageType", "ThrudrStoneDamageType"),
            ("PowerStoneCost", "ThrudrStoneCost"), ("PowerStoneAura", "ThrudrStoneAura"),
            ("PowerStoneAuraColour", "ThrudrStoneAuraColour"), ("PowerStoneGate", "ThrudrStoneGate"),
            ("SpaceStoneCost", "BifrostStoneCost"),   ("SpaceStoneGate", "BifrostStoneGate"),   ("SpaceStoneCooldown", "BifrostStoneCooldown"), ("SpaceStoneClick", "BifrostStoneClick"),
            ("SoulStoneCost", "ValkyrieStoneCost"),   ("SoulStoneGate", "ValkyrieStoneGate"),
            ("TimeStoneCost", "NornStoneCost"),       ("TimeStoneGate", "NornStoneGate"),
            ("RealityStoneCost", "LokiStoneCost"),    ("RealityStoneGate", "LokiStoneGate"),
            ("MindStoneGate", "RavenStoneGate"),
        };

        /// <summary>
        /// Unscaled time before which Tick does nothing, so a changed time scale does not alter the
        /// spacing of passes.
        /// </summary>
        static float _next;
        /// <summary>
        /// Running count of renamed marks, used only in Move's log line.
        /// </summary>
        static int _moved;

        /// <summary>The price Odin asks to bind a stone to the player</summary>
        internal static FixedText TransferCost;

        /// <summary>
        /// Each pass runs Move for every Marks pair, first on the player's data and then on each
        /// item, so renames also reach gear picked up later. Any exception is logged as a warning,
        /// and the next pass still comes.
        /// </summary>
        internal static void Tick()
        {
            if (Time.unscaledTime < _next)
                return;
            // Set before any work, so a pass that returns early or throws still waits a full
            // interval before the next try.
            _next = Time.unscaledTime + Jit.Of(3f);
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null)
                    return;

                // Player data may be null; the items are still checked in that case.
                var me = p.m_customData;
                if (me != null)
                    foreach (var m in Marks)
                        Move(me, m.from, m.to, "you");

                foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
                {
                    var d = item?.m_customData;
                    // Items without custom data are skipped. The item's shared name serves only as
                    // the log label.
                    if (d == null || d.Count == 0)
                        continue;
                    foreach (var m in Marks)
                        Move(d, m.from, m.to, item.m_shared.m_name);
                }

                // a stone bound to the wrong piece of gear moves to the piece in the right slot
                ToRightItem(p, "eternal_ravenstone", ItemDrop.ItemData.ItemType.Legs, "m_shoulderItem",
                    "Raven Stone", "flight", "greaves", "cape", ref _toldRaven);
                // Raven keys found on a Legs item move to the worn shoulder item, and Bifröst keys
                // go the other way, from Shoulder to the leg item. Each stone has its own told
                // flag, so each notice shows on its own.
                ToRightItem(p, "eternal_bifroststone", ItemDrop.ItemData.ItemType.Shoulder, "m_legItem",
                    "Bifröst Stone", "map travel", "cape", "greaves", ref _toldBifrost);
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Divine Stones: moving marks: " + e.Message); }
        }

        /// <summary>Wires the transfer fee.</summary>
        internal static void Init(ConfigFile cfg)
        {
            // Bind skips payment when Value is empty, so an empty fee text would make binding
            // free.
            TransferCost = new FixedText("Coins:100");
        }

        /// <summary>The stones - key, name, colour.</summary>
        internal static readonly (string Key, string Name, string Colour)[] Stones = {
            ("eternal_stonesense",    "Stone sense (helmet)", "#7fd0ff"),
            ("eternal_ravenstone",    "Raven Stone",           "#7fd0ff"),
            ("eternal_thrudrstone",   "Thrúðr Stone",          "#b07fff"),
            ("eternal_bifroststone",  "Bifröst Stone",         "#5f9bff"),
            ("eternal_valkyriestone", "Valkyrie Stone",        "#ff9a3c"),
            ("eternal_nornstone",     "Norn Stone",            "#5fe08a"),
            ("eternal_lokistone",     "Loki Stone",            "#ff5a5a"),
        };

        /// <summary>
        /// Returns one entry per item and stone key, so an item carrying two stones gives two
        /// entries. A missing or empty stamp means the item is not marked. bound is true when the
        /// player already holds a different non-empty stamp for that key. Example: item "a1" and
        /// player "b2" give bound true; a player with no entry for the key gives bound false.
        /// </summary>
        internal static List<(ItemDrop.ItemData item, string key, string name, string colour, bool bound)>
            Foreign(Player p)
        {
            var list = new List<(ItemDrop.ItemData, string, string, string, bool)>();
            if (p == null)
                return list;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
            {
                var d = it?.m_customData;
                if (d == null || d.Count == 0)
                    continue;
                foreach (var s in Stones)
                {
                    if (!d.TryGetValue(s.Key, out string stamp) || string.IsNullOrEmpty(stamp))
                        continue;
                    string mine = null;
                    // mine stays null when player data or the key is absent, so any non-empty
                    // stamp then counts as foreign.
                    p.m_customData?.TryGetValue(s.Key, out mine);
                    if (stamp == mine)
                        continue; // bound to you - not foreign
                    list.Add((it, s.Key, s.Name, s.Colour, !string.IsNullOrEmpty(mine)));
                }
            }
            return list;
        }

        /// <summary>
        /// Binds a foreign/unbound marked item to the player on Odin's terms: once the fee is paid, a fresh
        /// key is stamped onto both the item and the player.
        /// Called on Odin's dialogue progress.
        /// </summary>
        internal static void Bind(ItemDrop.ItemData item, string key, string name)
        {
            // The item must still be in the bag and carry custom data. With a null player this
            // returns silently; otherwise Odin's reminder is shown.
            Player p = Player.m_localPlayer;
            if (p == null || item?.m_customData == null
                || !p.GetInventory().ContainsItem(item))
            {
                if (p != null)
                    p.Message(MessageHud.MessageType.Center,
                        "Odin: \"Bring it in your bag.\"");
                return;
            }
            // RejectOdinEnchant can end the binding here. The key check covers a stone removed
            // after the dialogue listed it.
            if (AngelicItems.RejectOdinEnchant(p, item, "enchantment transfer") || !item.m_customData.ContainsKey(key))
                return; // stone's gone - nothing to bind

            // An empty fee skips payment; otherwise nothing is written unless TryPay returns true.
            if (!string.IsNullOrEmpty(TransferCost.Value) && !StoneSense.TryPay(p, TransferCost.Value))
                return;

            // The "N" format gives 32 hex digits without hyphens. Writing it to the player
            // replaces any earlier id for this key. Any other item still stamped with the old id
            // then shows in Foreign with bound true.
            string id = System.Guid.NewGuid().ToString("N");
            item.m_customData[key] = id;
            if (p.m_customData == null)
                p.m_customData = new System.Collections.Generic.Dictionary<string, string>();
            p.m_customData[key] = id;
            // When no Localization instance exists, the raw shared name is shown instead.
            string bname = Localization.instance != null
                ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name;
            p.Message(MessageHud.MessageType.Center,
                $"Odin binds the {name} on your {bname} to you. Its power is yours now.");
            BrareViaPlugin.Log.LogInfo(
                $"Divine Stones: {name} on '{item.m_shared.m_name}' bound to {p.GetPlayerName()}.");
        }

        // if the player's key sits on an item of the wrong type, it moves to the item in the right slot;
        // with that slot empty, the player is told once
        static bool _toldRaven, _toldBifrost;

        /// <summary>
        /// Finds the first inventory item of the wrong type whose stamp equals the player's id. It
        /// then reads the item held in the player field named by rightField and moves the stamp
        /// onto that item, removing it from the old one.
        /// </summary>
        static void ToRightItem(Player p, string key, ItemDrop.ItemData.ItemType wrong, string rightField,
            string stone, string power, string wrongName, string rightName, ref bool told)
        {
            if (p.m_customData == null || !p.m_customData.TryGetValue(key, out string id) || string.IsNullOrEmpty(id))
                return;
            ItemDrop.ItemData got = null;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (it?.m_customData != null && it.m_shared.m_itemType == wrong
                    && it.m_customData.TryGetValue(key, out string v) && v == id)
                    {
                        got = it;
                        break;
                    }
            if (got == null)
                return;
            ItemDrop.ItemData want = Fast.Field<ItemDrop.ItemData>(p, rightField);
            if (want == null)
            {
                // Nothing here resets told, so while the slot stays empty the notice appears once
                // rather than on every pass.
                if (!told)
                {
                    told = true;
                    p.Message(MessageHud.MessageType.Center, $"Put on a {rightName}: " +
                        $"your {stone}'s {power} moves to it from your {wrongName}.");
                }
                return;
            }
            if (want.m_customData == null)
                want.m_customData = new System.Collections.Generic.Dictionary<string, string>();
            // Any value the worn item already had for this key is overwritten by the player's id.
            want.m_customData[key] = id;
            got.m_customData.Remove(key);
            string wname = Localization.instance != null
                ? Localization.instance.Localize(want.m_shared.m_name) : want.m_shared.m_name;
            p.Message(MessageHud.MessageType.Center, $"Your {stone}'s {power} moves to your {wname}.");
            BrareViaPlugin.Log.LogInfo(
                $"Divine Stones: {stone} ({power}) moved from '{got.m_shared.m_name}' to '{want.m_shared.m_name}'.");
        }

        /// <summary>
        /// o is the old key, n the new one, and what labels the log. An existing new key wins: with
        /// {powerstone:"x", thrudrstone:"y"}, thrudrstone stays "y" and "x" is dropped. Without it,
        /// thrudrstone becomes "x". The old key is removed in both cases.
        /// </summary>
        static void Move(Dictionary<string, string> d, string o, string n, string what)
        {
            if (!d.TryGetValue(o, out string v))
                return;
            if (!d.ContainsKey(n))
                d[n] = v;
            d.Remove(o);
            _moved++;
            BrareViaPlugin.Log.LogInfo(
                $"Divine Stones: '{what}' carries '{n}' now (was '{o}'; {_moved} moved so far).");
        }
    }
}
