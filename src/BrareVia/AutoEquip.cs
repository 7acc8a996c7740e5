using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// Remembers, per gear slot, the Key of what the local player equipped, and Tick puts a
    /// matching usable inventory item back into that slot once the slot is empty again.
    /// </summary>
    internal static class AutoEquip
    {
        internal static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Slot field name to item Key. An entry goes when the player takes the piece off, when an
        /// equip of it throws, or when a two-hander, left-only item or tool pushes it out.
        /// </summary>
        private static readonly Dictionary<string, string> _remember = new Dictionary<string, string>();
        private static readonly string[] Armour =
        {
            "m_helmetItem", "m_chestItem", "m_legItem", "m_shoulderItem", "m_utilityItem",
        };
        private static readonly string[] Hands = { "m_rightItem", "m_leftItem" };

        private static float _next;
        private static bool _busy;                    // our own re-equips are not "taken off" signals
        private static bool _handsHidden;             // hands put away on purpose: do not drag them back out
        private static readonly HashSet<string> _equipFailuresLogged = new HashSet<string>();

        /// <summary>
        /// Returns false on null input or when the equip throws. A throw forgets the slot, so Tick
        /// stops retrying it every half second.
        /// </summary>
        private static bool TryEquip(Player player, ItemDrop.ItemData item, string slot)
        {
            if (player == null || item == null || item.m_shared == null) return false;

            // Used only to log each failing item once, so it falls back to the slot name or
            // "unknown" when there is no Key.
            var identity = Key(item) ?? slot ?? "unknown";
            try
            {
                player.EquipItem(item, true);
                return true;
            }
            catch (Exception e)
            {
                // the equip failed: take it back off so the inventory never has it stuck in limbo,
                // and stop retrying it every tick.
                _remember.Remove(slot);
                if (item.m_equipped)
                {
                    try { player.UnequipItem(item, false); } catch { }
                }
                // Add is false for an identity already seen, so each failing item is logged once
                // per session.
                if (_equipFailuresLogged.Add(identity))
                    BrareViaPlugin.Log.LogWarning(
                        "AutoEquip skipped an item whose equip/visual setup failed (" + identity +
                        "). PoV/Valheim visual setup threw: " + e.Message);
                return false;
            }
        }

        public static void Apply(Harmony h)
        {
            Enabled = BrareViaPlugin.Instance.Config.Bind("Window", "AutoEquipEnabled", true, "Your gear goes back on by itself: what you were wearing and holding is equipped again once it is back in your inventory and usable (taken back from your tombstone after a death, or repaired after it broke), while its slot is empty. What you take off yourself stays off. Your own setting.");

            var equip = AccessTools.Method(typeof(Humanoid), "EquipItem");
            if (equip != null) h.SafePatch(equip, null, new HarmonyMethod(typeof(AutoEquip), nameof(EquipPostfix)), null, null);

            // hiding and showing the hand items switches the hand re-equip off and on again
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(Humanoid)))
            {
                if (m.Name == "HideHandItems")
                    h.SafePatch(m, null, new HarmonyMethod(typeof(AutoEquip), nameof(HidePostfix)), null, null);
                if (m.Name == "ShowHandItems")
                    h.SafePatch(m, new HarmonyMethod(typeof(AutoEquip), nameof(ShowPrefix)), null, null, null);
            }

            // Every UseItem overload gets the prefix, which is why UsePrefix looks for the item
            // among __args instead of by name.
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(Humanoid)))
                if (m.Name == "UseItem") h.SafePatch(m, new HarmonyMethod(typeof(AutoEquip), nameof(UsePrefix)), null, null, null);
        }

        // only hides and shows of the local player count
        private static void HidePostfix(Humanoid __instance)
        {
            if (__instance is Player p && p == Player.m_localPlayer) _handsHidden = true;
        }

        private static void ShowPrefix(Humanoid __instance)
        {
            if (__instance is Player p && p == Player.m_localPlayer) _handsHidden = false;
        }

        // an equip or repair just happened: look now instead of waiting out the next throttle window
        internal static void CheckSoon() => _next = 0f;

        // the same piece is not guaranteed to be one single item object in two places (sorting, a stack
        // split or stack merge can make copies), so a new object identity must not erase the fact that
        // this particular piece earned equipping. Identity by what it is: the prefab plus what makes one
        // copy differ from another (quality, variant, who crafted it).
        private static string Key(ItemDrop.ItemData it)
        {
            if (it?.m_shared == null) return null;
            var prefab = it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name;
            return prefab + "|" + it.m_quality + "|" + it.m_variant + "|" + it.m_crafterID;
        }

        private static ItemDrop.ItemData Slot(Player p, string field)
        {
            try { return Fast.Field<ItemDrop.ItemData>(p, field); } catch { return null; }
        }

        // the player equipped something, by any route: remember that this piece earned equipping.
        private static void EquipPostfix(Humanoid __instance, ItemDrop.ItemData item)
        {
            // Tick's own equips run under _busy and leave the remembered set as it stands,
            // including the other hand's claim.
            if (_busy || item == null) return;
            if (!(__instance is Player p) || p != Player.m_localPlayer) return;

            try
            {
                foreach (var f in Armour)
                    if (Slot(p, f) == item) _remember[f] = Key(item);
                foreach (var f in Hands)
                    if (Slot(p, f) == item) _remember[f] = Key(item);

                var right = Slot(p, "m_rightItem");
                // a two-hander took both hands: a remembered left item no longer belongs with it
                if (right == item && TwoHanded(item)) _remember.Remove("m_leftItem");
                // a left-only item took the left hand: the remembered right item is dropped
                if (Slot(p, "m_leftItem") == item && LeftOnly(item)) _remember.Remove("m_rightItem");
                // a tool in the right hand: the remembered left item is dropped
                if (right == item && IsTool(item)) _remember.Remove("m_leftItem");
            }
            catch { }
        }

        // manually taking an item off clears its claim. !equipped: a failed equip still passes through
        // Humanoid.UseItem, but nothing is unequipped then and the claim has to stay.
        private static void UsePrefix(Humanoid __instance, object[] __args)
        {
            if (_busy) return;                       // our own equips route through UseItem too
            if (!(__instance is Player p) || p != Player.m_localPlayer) return;
            try
            {
                ItemDrop.ItemData item = null;        // the first item argument, whatever the overload
                foreach (var a in __args)
                    if (a is ItemDrop.ItemData it) { item = it; break; }
                // UseItem on an item not yet equipped is an equip, so only a currently equipped
                // item counts as taken off.
                if (item == null || !item.m_equipped) return;

                foreach (var f in Armour)
                    if (Slot(p, f) == item) _remember.Remove(f);
                foreach (var f in Hands)
                    if (Slot(p, f) == item) _remember.Remove(f);
            }
            catch { }
        }

        private static bool IsTool(ItemDrop.ItemData it)
        {
            if (it?.m_shared == null) return false;
            try { if (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool) return true; } catch { }
            // Anything carrying build pieces counts as a tool even when its type is not Tool.
            try { return it.m_shared.m_buildPieces != null; } catch { return false; }
        }

        // a two-hander is right-hand only, a bow left-hand only
        private static bool TwoHanded(ItemDrop.ItemData it)
        {
            var t = it.m_shared.m_itemType;
            // The left-handed two-hander is compared by name, so this runs whether or not the enum
            // has that member.
            return t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t.ToString() == "TwoHandedWeaponLeft";
        }

        private static bool LeftOnly(ItemDrop.ItemData it)
        {
            var t = it.m_shared.m_itemType;
            return t == ItemDrop.ItemData.ItemType.Bow || t.ToString() == "TwoHandedWeaponLeft";
        }

        /// <summary>
        /// A durability item at 0 stays unusable until repaired, and an item already equipped never
        /// matches.
        /// </summary>
        private static bool Usable(ItemDrop.ItemData it)
        { return it != null && !it.m_equipped && (!it.m_shared.m_useDurability || it.m_durability > 0f); }

        public static void Tick()
        {
            // Nothing remembered means nothing to do. The throttle uses unscaledTime, so it keeps
            // running while game time is scaled.
            if (Enabled == null || !Enabled.Value || _remember.Count == 0) return;
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + Jit.Of(0.5f);

            var p = Player.m_localPlayer;
            if (p == null || p.IsDead())
            {
                _handsHidden = false;            // a fresh spawn shows hands again
                return;
            }
            if (p.IsTeleporting()) return;       // gear is not settled yet

            try
            {
                var inv = p.GetInventory();

                // Identical copies share a Key, so the first usable one in the inventory is as
                // good as any other.
                ItemDrop.ItemData Find(string key)
                {
                    foreach (var it in inv.GetAllItems())
                        if (Usable(it) && Key(it) == key) return it;
                    return null;
                }

                // Reset in finally, which also covers the early returns from the hidden-hands and
                // tool checks below.
                _busy = true;   // re-equipping must not be mistaken for taking something off

                // armour: only refill an empty slot
                foreach (var f in Armour)
                    if (_remember.TryGetValue(f, out var key) && Slot(p, f) == null)
                    {
                        var item = Find(key);
                        if (item != null) TryEquip(p, item, f);
                    }

                // hands: while they are hidden it is done on purpose – but if a hand is occupied again
                // the hidden state is dropped and re-equip goes on as usual.
                {
                    bool hiddenHands = Slot(p, "m_hiddenRightItem") != null || Slot(p, "m_hiddenLeftItem") != null;
                    // Returning here skips only the hands, because the armour was already handled
                    // above.
                    if (_handsHidden || hiddenHands)
                    {
                        if (Slot(p, "m_rightItem") != null || Slot(p, "m_leftItem") != null)
                            _handsHidden = false;                // back to normal re-equip rules
                        else
                            return;
                    }
                }

                // a tool in the right hand: leave the hands alone
                var currentRight = Slot(p, "m_rightItem");
                if (currentRight != null && IsTool(currentRight)) return;

                string rk, lk;
                // right hand only when both hands are empty
                if (_remember.TryGetValue("m_rightItem", out rk) && Slot(p, "m_rightItem") == null && Slot(p, "m_leftItem") == null)
                {
                    var item = Find(rk);
                    if (item != null) TryEquip(p, item, "m_rightItem");
                }
                // left hand never takes priority over a two-hander in the right
                if (_remember.TryGetValue("m_leftItem", out lk) && Slot(p, "m_leftItem") == null)
                {
                    var rightNow = Slot(p, "m_rightItem");
                    var item = Find(lk);
                    // The left item goes on when the right hand is empty, or when the right is not
                    // a two-hander and the left item is not left-only. A remembered bow never
                    // joins a sword in the right hand.
                    if (item != null && (rightNow == null || (!TwoHanded(rightNow) && !LeftOnly(item))))
                        TryEquip(p, item, "m_leftItem");
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Auto equip: " + e.Message); }
            finally { _busy = false; }
        }
    }
}
