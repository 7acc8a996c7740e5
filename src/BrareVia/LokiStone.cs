/*
 * Sells the local player an enchantment on the held shield, stamping the shield and the player
 * with one shared random tag. While the player holds a shield whose tag matches, or one with the
 * enchantment built in, a prefix on Character.Damage moves part of each of the player's hits on
 * untamed non-player creatures into the damage type the target is weakest to. Init must run before
 * the patches from Apply fire, because the prefix, Enchant and the tooltips read the entries it
 * binds. Tooltip postfixes tell whether a tagged shield still holds this player's enchantment.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrareVia
{
    /// <summary>LokiStone - Odin enchants the held shield; while it is carried, each blow the holder deals
    /// is partly turned into the damage type the creature is weakest to.</summary>
    internal static class LokiStone
    {
        internal static FixedText Cost;
        internal static ConfigEntry<string> Gate;
        internal static ConfigEntry<float> BendPercent;

        /// <summary>
        /// The same key names the tag in the shield's custom data and in the player's, and is what
        /// HasIntrinsic is asked about.
        /// </summary>
        private const string Key = "eternal_lokistone";

        public static void Init(ConfigFile cfg)
        {
            Cost = new FixedText("Coins:3500,Thunderstone:35");
            // Comma-separated world keys handed to StoneSense.Open in Enchant; the defeat names
            // are placed in the description so they can be copied.
            Gate = cfg.Bind("Thor", "LokiStoneGate", "defeated_fader", EternalLocalization.ConfigText("Angelic gear drops with the Loki Stone (weakness bend) only once these world keys are set. World key(s) of the boss(es) that must be beaten first (comma = all of them): defeated_eikthyr, defeated_gdking (the Elder), defeated_bonemass, defeated_dragon (Moder), defeated_goblinking (Yagluth), defeated_queen, defeated_fader. Empty = from the start."));
            BendPercent = cfg.Bind("Thor", "BendPercent", 100f,
                new ConfigDescription(EternalLocalization.ConfigText("Weakness Bend: percent of each blow turned into the kind the creature is weakest to. 0 = off."),
                    new AcceptableValueRange<float>(0f, 100f)));
        }

        public static void Apply(Harmony h)
        {
            // the blows the holder deals are bent toward the target's weakness
            var damage = global::HarmonyLib.AccessTools.Method(typeof(Character), "Damage",
                new Type[] { typeof(HitData) });
            // Without this patch the enchantment can still be bought and shows in tooltips, but no
            // hit is bent.
            if (damage != null)
                h.SafePatch(damage, new global::HarmonyLib.HarmonyMethod(typeof(LokiStone).GetMethod(nameof(DamagePrefix))), null);
            else BrareViaPlugin.Log.LogWarning("Loki Stone Enchantment: Character.Damage not found; blows are not bent.");

            // every static GetTooltip that takes an item gets the postfix
            foreach (var m in global::HarmonyLib.AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData)))
            {
                // Only static GetTooltip overloads that return a string and take an ItemData are
                // patched.
                if (m.Name != "GetTooltip" || !m.IsStatic || m.ReturnType != typeof(string)) continue;
                if (!m.GetParameters().Any(p => p.ParameterType == typeof(ItemDrop.ItemData))) continue;
                // When the item is the first parameter, TooltipPostfix0 binds it by position;
                // otherwise TooltipPostfix searches all arguments for it.
                h.SafePatch(m, null, new global::HarmonyLib.HarmonyMethod(typeof(LokiStone).GetMethod(Fast.FirstParamIsItem(m) ? nameof(TooltipPostfix0) : nameof(TooltipPostfix))));
            }
        }

        /// <summary>
        /// Takes the first ItemData among the arguments; with none, the item is null and the
        /// tooltip stays as it was.
        /// </summary>
        public static void TooltipPostfix(object[] __args, ref string __result)      // the item is found among the arguments
            => TooltipPostfixFor(__args?.OfType<ItemDrop.ItemData>().FirstOrDefault(), ref __result);
        public static void TooltipPostfix0(ItemDrop.ItemData __0, ref string __result)      // slot 0 is the item
            => TooltipPostfixFor(__0, ref __result);

        private static void TooltipPostfixFor(ItemDrop.ItemData item, ref string __result)
        {
            try
            {
                if (item != null && item.m_customData != null
                    && item.m_customData.TryGetValue(Key, out var tag) && !string.IsNullOrEmpty(tag))
                {
                    // A shield with the enchantment built in gets no extra line.
                    if (AngelicItems.HasIntrinsic(item, Key)) return;  // bend is item-native
                    var wearer = Player.m_localPlayer;
                    // Each purchase writes a fresh tag to the player, so after a second shield is
                    // enchanted the first one shows the "passed to another shield" line.
                    bool mine = wearer != null && wearer.m_customData != null
                        && wearer.m_customData.TryGetValue(Key, out var own) && own == tag;
                    __result += mine
                        ? "\n<color=#ff5a5a>Loki Stone Enchantment: your blows become what the creature is weakest to</color>"
                        : "\n<color=#8a8a8a>The Loki Stone Enchantment has passed to another shield</color>";
                }
            }
            catch { }
        }

        internal static string PriceText() => StoneSense.PriceTextOf(Cost.Value);

        /// <summary>
        /// Reads the non-public m_leftItem field; Enchanted trusts the tag alone and does not check
        /// this item's type.
        /// </summary>
        private static ItemDrop.ItemData Shield(Player p) => Fast.Field<ItemDrop.ItemData>(p, "m_leftItem");

        internal static void Enchant()
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            var shield = Shield(p);
            // All refusals come before TryPay, so a refused request costs nothing.
            if (AngelicItems.RejectOdinEnchant(p, shield, "Loki Stone")) return;
            if (!StoneSense.Open(Gate.Value, out var waiting))
            { p.Message(MessageHud.MessageType.Center, "Odin: \"The Loki Stone is not for you yet. Come back when " + waiting + ".\""); return; }
            if (shield == null || shield.m_shared == null || shield.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield)
            { p.Message(MessageHud.MessageType.Center, EternalLocalization.T("stone.loki.hold_shield", "Odin: \"Hold the shield you want me to enchant.\"")); return; }
            if (shield.m_customData == null) shield.m_customData = new Dictionary<string, string>();
            if (Enchanted(p))
            { p.Message(MessageHud.MessageType.Center, EternalLocalization.T("stone.loki.already", "Odin: \"That shield already carries the Loki Stone Enchantment.\"")); return; }
            if (!StoneSense.TryPay(p, Cost.Value)) return;
            // Format "N" gives 32 hex digits with no hyphens; only the shield holding the latest
            // tag matches the player's.
            var tag = Guid.NewGuid().ToString("N");
            MarkProbe.Own(shield);
            shield.m_customData[Key] = tag;
            p.m_customData[Key] = tag;
            string name = Localization.instance != null ? Localization.instance.Localize(shield.m_shared.m_name) : shield.m_shared.m_name;
            p.Message(MessageHud.MessageType.Center, "Odin lays the Loki Stone Enchantment on your " + name + ". Your blows bend to the creature's weakness.");
            BrareViaPlugin.Log.LogInfo("Loki Stone Enchantment: on '" + shield.m_shared.m_name + "'.");
        }

        /// <summary>True while you CARRY the enchanted shield (matching tag on the shield you hold).</summary>
        internal static bool Enchanted(Player p)
        {
            var s = Shield(p);
            // Checked first, so a shield with the enchantment built in counts even when the player
            // has no tag.
            if (AngelicItems.HasIntrinsic(s, Key)) return true;
            if (p == null || p.m_customData == null
                || !p.m_customData.TryGetValue(Key, out var mine) || string.IsNullOrEmpty(mine)) return false;
            return s != null && s.m_customData != null
                && s.m_customData.TryGetValue(Key, out var held) && held == mine;
        }

        /// <summary>0 no weakness, 1 weak, 2 very weak.</summary>
        private static int Score(HitData.DamageModifier m) =>
            m == HitData.DamageModifier.VeryWeak ? 2 :
            m == HitData.DamageModifier.Weak ? 1 : 0;

        public static void DamagePrefix(Character __instance, HitData hit)
        {
            try
            {
                if (hit == null || __instance == null) return;
                if (BendPercent.Value <= 0f) return;
                if (__instance.IsPlayer() || __instance.IsTamed()) return;
                var p = Player.m_localPlayer;
                // Each client bends only the hits its own player deals.
                if (p == null || hit.GetAttacker() != p || !Enchanted(p)) return;

                // Only Weak and VeryWeak modifiers score; resistances and immunities count as no
                // weakness.
                var mods = __instance.m_damageModifiers;
                var d = hit.m_damage;
                var v = new[] { d.m_blunt, d.m_slash, d.m_pierce, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit };
                var score = new[] {
                    Score(mods.m_blunt), Score(mods.m_slash), Score(mods.m_pierce), Score(mods.m_fire),
                    Score(mods.m_frost), Score(mods.m_lightning), Score(mods.m_poison), Score(mods.m_spirit) };
                // A blow with no positive damage total is left untouched.
                if (v.Sum() <= 0f) return;

                // the strongest weakness wins; ties go to the type the blow carries most of
                int best = -1;
                // Slash Weak with fire VeryWeak picks fire; slash and pierce both Weak with 10
                // slash and 5 pierce picks slash; with no weakness best stays -1 and the blow is
                // unchanged.
                for (int i = 0; i < 8; i++)
                    if (score[i] > 0 && (best < 0 || score[i] > score[best]
                        || (score[i] == score[best] && v[i] > v[best]))) best = i;
                if (best < 0) return;
                // At 100 percent keep is 0 and the whole blow moves into one type.
                float keep = 1f - BendPercent.Value / 100f;
                float moved = 0f;
                // The chosen type's own share is also taken out and then added back, so the total
                // stays the same: at 50 percent, 40 slash and 10 blunt on a fire-weak target
                // become 20 slash, 5 blunt and 25 fire.
                for (int i = 0; i < 8; i++)
                {
                    var kept = v[i] * keep;
                    moved += v[i] - kept;
                    v[i] = kept;
                }
                v[best] += moved;

                // HitData.DamageTypes is a struct, so d is a copy; the values must be written into
                // d and d back into the hit, or the change is lost.
                d.m_blunt = v[0]; d.m_slash = v[1]; d.m_pierce = v[2]; d.m_fire = v[3];
                d.m_frost = v[4]; d.m_lightning = v[5]; d.m_poison = v[6]; d.m_spirit = v[7];
                hit.m_damage = d;
            }
            catch { }
        }
    }
}
