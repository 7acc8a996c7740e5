/*
 * Turns a fixed table of card rows into buff definitions, draws one at random by weight, and
 * applies it to a player as a timed status effect. Build runs once through the static initializer
 * of All, parsing every row into a PokerBuff and indexing it by card id in ByCard. Get, FullName
 * and Random then read from those collections. Apply looks the card up, reuses or creates one
 * SE_PokerCard per card id, and copies the buff's numbers onto it. It then adds the effect to the
 * player and posts a centre message built from Describe.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>The effect a rolled card grants for its duration. Card id is the deck
    /// letter plus rank (SA, HJ, C10), or JokerRaven / JokerWolf.</summary>
    internal sealed class PokerBuff
    {
        /// <summary>
        /// Lookup key set by Build: the suit letter plus the rank code, or the first column alone
        /// for the two joker rows.
        /// </summary>
        public string Card;
        public string Title;
        /// <summary>
        /// Holds the first table column, so for jokers it is the whole joker id rather than a suit
        /// letter.
        /// </summary>
        public string Suit;
        /// <summary>
        /// Multipliers default to 1, so a row that omits the key leaves that stat unchanged; Speed,
        /// Carry and Heal default to 0 for the same reason.
        /// </summary>
        public float Dmg = 1f;
        public float HealthRegen = 1f;
        public float StaminaRegen = 1f;
        public float EitrRegen = 1f;
        public float Speed;
        public float Carry;
        public bool NoFall;
        /// <summary>
        /// Fraction of maximum health restored once on apply, e.g. 0.5 restores half.
        /// </summary>
        public float Heal;
        /// <summary>
        /// Duration in seconds; rows without a ttl field keep 90.
        /// </summary>
        public float Ttl = 90f;
        /// <summary>
        /// One entry per damage type; a "phys" entry in the table adds three entries, for blunt,
        /// slash and pierce.
        /// </summary>
        public List<KeyValuePair<HitData.DamageType, HitData.DamageModifier>> Resist =
            new List<KeyValuePair<HitData.DamageType, HitData.DamageModifier>>();
        /// <summary>
        /// Relative chance used by Random; rows without a weight field keep 6.
        /// </summary>
        public int Weight = 6;

        /// <summary>
        /// Builds the readable effect list used in both the tooltip and the centre message,
        /// skipping every stat left at its neutral value.
        /// </summary>
        internal string Describe()
        {
            List<string> parts = new List<string>();
            // Dmg 1.3 gives "+30% damage"; below 1, as with 0.9, no plus is added because the
            // rounded number already carries the minus, giving "-10% damage".
            if (Dmg != 1f) parts.Add((Dmg > 1f ? "+" : "") + Mathf.RoundToInt((Dmg - 1f) * 100f)
                + "% damage");
            if (Heal > 0f) parts.Add("heals " + Mathf.RoundToInt(Heal * 100f)
                + "% of your health at once");
            if (HealthRegen != 1f) parts.Add("health regeneration x"
                + HealthRegen.ToString("0.#", CultureInfo.InvariantCulture));
            if (StaminaRegen != 1f) parts.Add("stamina regeneration x"
                + StaminaRegen.ToString("0.#", CultureInfo.InvariantCulture));
            if (EitrRegen != 1f) parts.Add("eitr regeneration x"
                + EitrRegen.ToString("0.#", CultureInfo.InvariantCulture));
            if (Speed != 0f) parts.Add("+" + Mathf.RoundToInt(Speed * 100f) + "% movement speed");
            if (Carry > 0f) parts.Add("+" + Mathf.RoundToInt(Carry) + " carry weight");
            if (NoFall) parts.Add("no fall damage");
            foreach (KeyValuePair<HitData.DamageType, HitData.DamageModifier> pair in Resist)
            {
                // Only Weak reads as a weakness; every other modifier, including Resistant and
                // VeryResistant, reads as "resists".
                parts.Add((pair.Value == HitData.DamageModifier.Weak ? "weak to " : "resists ")
                    + pair.Key.ToString().ToLowerInvariant());
            }
            // Durations of 120 seconds or more are shown in minutes, so 180 becomes "3 minutes"
            // and 120 "2 minutes", while 90 stays "90 seconds".
            return string.Join(", ", parts.ToArray()) + " for "
                + (Ttl >= 120f ? (Ttl / 60f).ToString("0.#", CultureInfo.InvariantCulture)
                    + " minutes"
                    : Mathf.RoundToInt(Ttl) + " seconds");
        }
    }

    /// <summary>
    /// Holds the parsed card catalogue and the cached status-effect objects shared by every Apply
    /// call.
    /// </summary>
    internal static class PokerBuffs
    {
        /// <summary>
        /// Each row is suit|rank|title|fields, with fields as key=value pairs separated by
        /// semicolons; res takes a comma list of type:modifier pairs. Joker rows leave the rank
        /// column empty.
        /// </summary>
        private static readonly string[] Table = new string[]
        {
            // --- Spades
            "S|A|Mjolnir's Thunder|dmg=1.3;ttl=180;weight=2",
            "S|2|Huginn and Muninn|dmg=1.1;spd=0.08;ttl=90",
            "S|3|Mountain Stone|res=phys:Resistant;ttl=90",
            "S|4|Rune Stone|ereg=2;sreg=1.2;ttl=120",
            "S|5|Waterfall|sreg=1.5;ttl=90",
            "S|6|Mountain River|sreg=1.3;hreg=1.3;ttl=90",
            "S|7|Standing Stones|carry=75;ttl=180",
            "S|8|Longship|spd=0.15;ttl=90",
            "S|9|Cliff Falls|fall=1;sreg=1.2;ttl=120",
            "S|10|Midgard Serpent|dmg=1.2;res=frost:Resistant;ttl=90",
            "S|J|Axe Warrior|dmg=1.15;ttl=120;weight=3",
            "S|Q|Shieldmaiden|res=phys:Resistant;hreg=1.3;ttl=120;weight=3",
            "S|K|King of Storms|dmg=1.2;res=phys:Resistant;ttl=120;weight=3",
            // --- Hearts
            "H|A|Heart of the Hearth|heal=0.5;hreg=2;ttl=120;weight=2",
            "H|2|Wolf Pack|hreg=1.5;spd=0.05;ttl=90",
            "H|3|Winter Berries|heal=0.2;ttl=30",
            "H|4|Campfire|hreg=2;res=frost:Resistant;ttl=120",
            "H|5|Winter Sunset|heal=0.1;sreg=1.3;ttl=90",
            "H|6|Stag|spd=0.1;sreg=1.2;ttl=90",
            "H|7|Longhouse|hreg=2;sreg=1.3;ttl=180",
            "H|8|Shield and Axe|res=phys:Resistant;ttl=90",
            "H|9|Feast|heal=0.3;hreg=1.5;ttl=120",
            "H|10|Fortress|res=phys:VeryResistant;carry=40;ttl=60",
            "H|J|Hearth Warrior|dmg=1.15;heal=0.15;ttl=90;weight=3",
            "H|Q|Hearth Queen|heal=0.4;hreg=1.5;ttl=90;weight=3",
            "H|K|Hearth King|heal=0.6;hreg=2;ttl=120;weight=3",
            // --- Diamonds
            "D|A|Ruby Heart|dmg=1.25;res=fire:Resistant;ttl=180;weight=2",
            "D|2|Autumn Leaves|sreg=1.4;spd=0.05;ttl=90",
            "D|3|Cairn|res=blunt:Resistant;carry=30;ttl=120",
            "D|4|Ice Crystals|res=frost:VeryResistant;ttl=120",
            "D|5|Volcano|res=fire:VeryResistant;ttl=120",
            "D|6|Treasure Chest|carry=50;ttl=180",
            "D|7|Red Crystals|dmg=1.15;ttl=90",
            "D|8|Anvil|dmg=1.15;res=slash:Resistant;ttl=120",
            "D|9|Dwarven Hall|carry=60;res=pierce:Resistant;ttl=180",
            "D|10|Rune Gate|res=fire:Resistant,frost:Resistant,lightning:Resistant,"
                + "poison:Resistant;ttl=90",
            "D|J|Hooded Raider|dmg=1.15;spd=0.05;ttl=90;weight=3",
            "D|Q|Flame Queen|dmg=1.18;res=fire:Resistant;ttl=90;weight=3",
            "D|K|Forge King|dmg=1.22;res=fire:VeryResistant;ttl=120;weight=3",
            // --- Clubs
            "C|A|Yggdrasil|dmg=1.15;hreg=1.5;sreg=1.5;spd=0.1;ttl=180;weight=2",
            "C|2|Snow Wolves|spd=0.1;sreg=1.2;ttl=90",
            "C|3|Pine Cone|sreg=1.3;ttl=90",
            "C|4|Forest Stream|hreg=1.5;ttl=90",
            "C|5|Mushrooms|hreg=1.3;res=poison:Resistant;ttl=90",
            "C|6|Bear|dmg=1.15;res=phys:Resistant;ttl=90",
            "C|7|Moose|carry=100;ttl=120",
            "C|8|Wolves Howling|dmg=1.1;spd=0.12;ttl=90",
            "C|9|Mountain Lake|sreg=1.5;ttl=90",
            "C|10|Northern Lights|ereg=2;sreg=1.2;ttl=120",
            "C|J|Hunter|spd=0.12;sreg=1.3;ttl=90;weight=3",
            "C|Q|Huntress|dmg=1.15;spd=0.05;ttl=90;weight=3",
            "C|K|Forest King|dmg=1.15;hreg=1.5;ttl=120;weight=3",
            // --- The jokers
            "JokerRaven||Raven Joker|spd=0.25;sreg=2;ttl=90;weight=1",
            "JokerWolf||Fenrir Joker|dmg=1.4;res=phys:Weak;ttl=90;weight=1"
        };

        /// <summary>
        /// SuitName follows the order of the "SHDC" string in FullName, and RankName lines up index
        /// for index with RankCode.
        /// </summary>
        private static readonly string[] SuitName =
            new string[] { "Spades", "Hearts", "Diamonds", "Clubs" };
        private static readonly string[] RankName = new string[]
            { "Ace", "2", "3", "4", "5", "6", "7", "8", "9", "10", "Jack", "Queen", "King" };
        private static readonly string[] RankCode =
            new string[] { "A", "2", "3", "4", "5", "6", "7", "8", "9", "10", "J", "Q", "K" };

        /// <summary>
        /// Must stay declared above All: static fields initialise in textual order, and Build
        /// writes into ByCard while All is being set, so moving it below would leave it null during
        /// Build.
        /// </summary>
        private static readonly Dictionary<string, PokerBuff> ByCard =
            new Dictionary<string, PokerBuff>();
        internal static readonly List<PokerBuff> All = Build();
        private static readonly Dictionary<string, SE_PokerCard> Effects =
            new Dictionary<string, SE_PokerCard>();

        /// <summary>
        /// Parses rows in table order, so All keeps the order that Random walks through.
        /// </summary>
        private static List<PokerBuff> Build()
        {
            List<PokerBuff> list = new List<PokerBuff>();
            foreach (string row in Table)
            {
                string[] cols = row.Split('|');
                // Joker rows have an empty rank column, so their id is the first column alone
                // instead of first plus second.
                PokerBuff b = new PokerBuff
                {
                    Suit = cols[0],
                    Title = cols[2],
                    Card = cols[0] == "JokerRaven" || cols[0] == "JokerWolf"
                        ? cols[0] : cols[0] + cols[1]
                };
                // Fields without '=' are skipped. res is handled before number parsing because its
                // value is not numeric. Values that fail to parse and unknown keys are ignored,
                // leaving the defaults in place.
                foreach (string field in cols[3].Split(';'))
                {
                    int eq = field.IndexOf('=');
                    if (eq < 0) continue;
                    string key = field.Substring(0, eq);
                    string val = field.Substring(eq + 1);
                    if (key == "res")
                    {
                        foreach (string part in val.Split(',')) AddResist(b, part);
                        continue;
                    }
                    float num;
                    if (!float.TryParse(val, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out num)) continue;
                    switch (key)
                    {
                        case "dmg": b.Dmg = num; break;
                        case "hreg": b.HealthRegen = num; break;
                        case "sreg": b.StaminaRegen = num; break;
                        case "ereg": b.EitrRegen = num; break;
                        case "spd": b.Speed = num; break;
                        case "carry": b.Carry = num; break;
                        case "heal": b.Heal = num; break;
                        case "fall": b.NoFall = num > 0f; break;
                        case "ttl": b.Ttl = num; break;
                        // The cast truncates toward zero, so 2.9 would become 2.
                        case "weight": b.Weight = (int)num; break;
                    }
                }
                list.Add(b);
                // A later row with the same id would replace the earlier one here, while both
                // would stay in All.
                ByCard[b.Card] = b;
            }
            return list;
        }

        /// <summary>
        /// Parses one type:modifier pair, matching both names case-insensitively against the game's
        /// enums, and drops the pair if either name is unknown or the colon is missing.
        /// </summary>
        private static void AddResist(PokerBuff b, string part)
        {
            string[] kv = part.Split(':');
            if (kv.Length < 2) return;
            HitData.DamageModifier modifier;
            try
            {
                modifier = (HitData.DamageModifier)Enum.Parse(
                    typeof(HitData.DamageModifier), kv[1], true);
            }
            catch { return; }
            // "phys" is not an enum name; it expands into the three physical damage types with the
            // same modifier.
            if (kv[0] == "phys")
            {
                foreach (HitData.DamageType t in new HitData.DamageType[]
                    { HitData.DamageType.Blunt, HitData.DamageType.Slash,
                        HitData.DamageType.Pierce })
                    b.Resist.Add(new KeyValuePair<HitData.DamageType,
                        HitData.DamageModifier>(t, modifier));
                return;
            }
            try
            {
                b.Resist.Add(new KeyValuePair<HitData.DamageType, HitData.DamageModifier>(
                    (HitData.DamageType)Enum.Parse(typeof(HitData.DamageType), kv[0], true),
                    modifier));
            }
            catch { }
        }

        /// <summary>
        /// Returns null for an unknown id; Apply relies on that to refuse the card.
        /// </summary>
        internal static PokerBuff Get(string card)
        {
            PokerBuff b;
            return ByCard.TryGetValue(card, out b) ? b : null;
        }

        /// <summary>
        /// Produces names such as "10 of Clubs" from "C10": Substring(1) yields the rank code and
        /// the first character selects the suit.
        /// </summary>
        internal static string FullName(PokerBuff b)
        {
            if (b.Card.StartsWith("Joker")) return b.Title;
            int r = Array.IndexOf(RankCode, b.Card.Substring(1));
            int s = "SHDC".IndexOf(b.Card[0]);
            // An unmatched rank or suit gives index -1, which is clamped to 0, so it falls back to
            // Ace or Spades instead of throwing.
            return RankName[Mathf.Max(0, r)] + " of " + SuitName[Mathf.Max(0, s)];
        }

        /// <summary>
        /// Weighted draw. With the current table the weights sum to 262 (65 per suit plus 1 for
        /// each joker), and each card's weight is subtracted from pick until it goes negative. Pick
        /// 0 or 1 lands on the Ace of Spades (weight 2); picks 2 through 7 land on the 2 of Spades.
        /// </summary>
        internal static PokerBuff Random(System.Random rng)
        {
            int total = 0;
            foreach (PokerBuff b in All) total += b.Weight;
            int pick = rng.Next(total);
            foreach (PokerBuff b in All)
            {
                pick -= b.Weight;
                if (pick < 0) return b;
            }
            // Reached only when pick never drops below zero, for instance when every weight is
            // zero and rng.Next(0) returns 0.
            return All[0];
        }

        /// <summary>
        /// Returns false for an unknown card, a missing player or status-effect manager, or any
        /// exception, which is logged as a warning instead of propagating.
        /// </summary>
        internal static bool Apply(Player player, string card)
        {
            try
            {
                PokerBuff b = Get(card);
                if (b == null || player == null) return false;
                SEMan se = player.GetSEMan();
                if (se == null) return false;
                SE_PokerCard eff;
                // One status-effect instance per card id is created on first use and reused on
                // later applications of the same card.
                if (!Effects.TryGetValue(card, out eff) || eff == null)
                {
                    eff = ScriptableObject.CreateInstance<SE_PokerCard>();
                    eff.name = "ED_Card_" + card;
                    // Keep the status effect's name hash in step with the new name.
                    try
                    {
                        // Set through reflection by field name; if the field is not found or the
                        // set throws, the effect is still cached with whatever hash it already
                        // had.
                        FieldInfo hashField = AccessTools.Field(typeof(StatusEffect), "m_nameHash");
                        if (hashField != null)
                            hashField.SetValue(eff, eff.name.GetStableHashCode());
                    }
                    catch { }
                    Effects[card] = eff;
                }
                // These fields are rewritten on every call, whether the instance is new or reused,
                // so the cached effect always matches the current buff.
                eff.m_name = b.Title;
                eff.m_icon = PokerArt.Icon("card_" + card);
                eff.m_tooltip = FullName(b) + ": " + b.Describe() + ".";
                eff.m_ttl = b.Ttl;
                eff.DamageMult = b.Dmg;
                eff.m_healthRegenMultiplier = b.HealthRegen;
                eff.m_staminaRegenMultiplier = b.StaminaRegen;
                eff.m_eitrRegenMultiplier = b.EitrRegen;
                eff.m_speedModifier = b.Speed;
                eff.m_addMaxCarryWeight = b.Carry;
                // NoFall is expressed as a fall damage modifier of -1; without it the modifier is
                // 0.
                eff.m_fallDamageModifier = b.NoFall ? -1f : 0f;
                if (eff.m_mods == null) eff.m_mods = new List<HitData.DamageModPair>();
                // Cleared before refilling so resistances from an earlier call on the reused
                // instance do not pile up.
                eff.m_mods.Clear();
                foreach (KeyValuePair<HitData.DamageType, HitData.DamageModifier> pair in b.Resist)
                    eff.m_mods.Add(new HitData.DamageModPair
                        { m_type = pair.Key, m_modifier = pair.Value });
                se.AddStatusEffect(eff, true, 0, 0f, -1);
                // Heal scales with the player's current maximum health: Heal 0.5 with 200 maximum
                // health restores 100.
                if (b.Heal > 0f)
                    player.Heal(player.GetMaxHealth() * b.Heal, true);
                player.Message(MessageHud.MessageType.Center,
                    FullName(b) + ": " + b.Title + "\n" + b.Describe(), 0, null, false);
                return true;
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log?.LogWarning(
                    "Poker card could not be used: " + ex.Message);
                return false;
            }
        }
    }
}
