/*
 * Builds a snapshot of everything the character sheet displays: header text, three resource bars
 * and titled sections of label/value rows. Collect reads the player, the tree totals from
 * BranchPerks and, when PovBridge reports PoV present, the Valheiman.Api stats by reflection into
 * a per-call list. That list then feeds the attribute line, extra resistance rows, a PoV section,
 * copies in the matching columns and a combined section. Reflection goes through Type, Prop and
 * Call, and types that are found are cached in a static dictionary shared by Collect and
 * DumpPovStats. DumpPovStats writes the raw PoV members and values, with the tree stats each name
 * matches, to a text file.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace BrareVia
{
    // Everything the character sheet shows, gathered in one place so the window
    // only has to draw it. Built from the tree's own modifiers, the player's current
    // numbers, and - when Path of Valheiman is installed - its stats reflected by
    // name, so THEIR bonuses appear too.
    internal sealed class SheetData
    {
        /// <summary>
        /// Header text fields start empty so the window can draw them even when Collect returns
        /// early for a null player.
        /// </summary>
        public string Title = "";
        public string Counts = "";
        public string Attr = "";
        public string Meta = "";
        public string EternalLevel = "";
        public string EternalSub = "";
        public string PovLevel = "";
        public string PovSub = "";
        public bool HasPov;
        /// <summary>
        /// Slots are Health, Stamina and Eitr in that order; Collect fills each through Fill, and
        /// the Eitr slot is left untouched when the player has no eitr.
        /// </summary>
        public readonly SheetBar[] Bars = new SheetBar[3] { new SheetBar(), new SheetBar(), new SheetBar() };
        /// <summary>
        /// Sections are appended in a fixed order at the end of Collect, and the PoV and combined
        /// sections are added only when they got at least one row.
        /// </summary>
        public readonly List<SheetSec> Secs = new List<SheetSec>();

        /// <summary>
        /// Read by reflection for the health regen estimate; when the field is not found this is
        /// null and the health bar shows no per-second rate.
        /// </summary>
        private static readonly FieldInfo FoodRegen = AccessTools.Field(typeof(Player), "m_foodRegen");
        /// <summary>
        /// Tries one field name and then the other, so this is null only when neither exists, in
        /// which case the eitr rate is taken as 0.
        /// </summary>
        private static readonly FieldInfo EitrRegenF = AccessTools.Field(typeof(Player), "m_eitrRegen") ?? AccessTools.Field(typeof(Player), "m_eiterRegen");

        /// <summary>
        /// Row order of the COMBINED section; each stat is listed once, and a stat only yields a
        /// row if the switch in Collect maps it to a PoV key.
        /// </summary>
        private static readonly PerkStat[] CombineOrder = new PerkStat[]
        {
            PerkStat.Health, PerkStat.Stamina, PerkStat.Eitr, PerkStat.HealthRegen, PerkStat.StaminaRegen,
            PerkStat.EitrRegen, PerkStat.RunSpeed, PerkStat.Carry, PerkStat.Reduction, PerkStat.Block, PerkStat.Melee,
            PerkStat.Slash, PerkStat.Blunt, PerkStat.Pierce, PerkStat.Fire, PerkStat.Frost, PerkStat.Lightning,
            PerkStat.Poison, PerkStat.Spirit
        };
        /// <summary>
        /// The single-argument overload is resolved once; if it is missing, every resistance
        /// summary row falls back to "Normal" and shows a dash.
        /// </summary>
        private static readonly MethodInfo DamageMod = AccessTools.Method(typeof(Character), "GetDamageModifier", new[] { typeof(HitData.DamageType) });
        /// <summary>
        /// Either spelling is accepted; if neither exists, every status effect reads 0 seconds left
        /// and is dropped from the ACTIVE section by its 3-second cutoff.
        /// </summary>
        private static readonly MethodInfo RemainOf = AccessTools.Method(typeof(StatusEffect), "GetRemaningTime") ?? AccessTools.Method(typeof(StatusEffect), "GetRemainingTime");
        /// <summary>
        /// Holds only successful lookups, so a missing type is searched for again on every call.
        /// </summary>
        private static readonly Dictionary<string, System.Type> _apiTypes = new Dictionary<string, System.Type>();

        public SheetData()
        {
        }

        // "AttrMight" -> Might, "Dmg_SlashPct" -> Damage: Slash, "MaxHealthPct" -> Max health
        private static string PovLabel(string n)
        {
            // Only the three known attribute names return early; any other name starting with
            // "Attr" goes through the general rules below.
            if (n.StartsWith("Attr"))
            {
                switch (n)
                {
                    case "AttrMight": return "Might";
                    case "AttrFinesse": return "Finesse";
                    case "AttrSpirit": return "Spirit";
                }
            }
            // Strips at most one unit suffix, and never one that is the whole name, so "Pct" alone
            // stays "Pct".
            var core = n;
            foreach (var s in new[] { "Pct", "Flat", "Seconds" })
            {
                if (core.EndsWith(s) && core.Length > s.Length) { core = core.Substring(0, core.Length - s.Length); break; }
            }
            // Prefix replacements run before the catch-all underscore replace, so "Dmg_SlashPct"
            // becomes "Damage: Slash" rather than "Dmg Slash".
            core = core.Replace("Dmg_", "Damage: ").Replace("Spd_", "Speed: ").Replace("Cost_", "Cost: ")
                       .Replace("CritChance_", "Crit chance: ").Replace("CritDamage_", "Crit damage: ")
                       .Replace("StunChance_", "Stun chance: ").Replace("Stagger_", "Stagger: ").Replace("_", " ");
            // Splits camel case by inserting a space and lowering each capital that follows a
            // lowercase letter, e.g. "MaxHealth" becomes "Max health"; a capital after a space or
            // another capital is kept as is.
            var sb = new StringBuilder();
            for (int i = 0; i < core.Length; i++)
            {
                if (i > 0 && char.IsUpper(core[i]) && char.IsLower(core[i - 1])) sb.Append(' ').Append(char.ToLowerInvariant(core[i]));
                else sb.Append(core[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Formats a PoV value from its name, tested in this order: Pct or any "Chance" name is a
        /// signed percent (0.05 gives "+5%"), Seconds is one decimal plus " s", Flat is a signed
        /// number (20 gives "+20"). A value of 1 on other names reads as a switch and shows "on",
        /// except attributes, ratings and Thorns. Anything else is the bare number.
        /// </summary>
        private static string PovVal(string n, float v)
        {
            if (n.EndsWith("Pct") || n.Contains("Chance")) return (v >= 0 ? "+" : "") + (v * 100f).ToString("0.#") + "%";
            if (n.EndsWith("Seconds")) return v.ToString("0.#") + " s";
            if (n.EndsWith("Flat")) return (v >= 0 ? "+" : "") + v.ToString("0.#");
            // Because percent and chance names are handled first, a StunChance of 1 still shows
            // "+100%" rather than "on".
            if (Mathf.Abs(v - 1f) < 0.0001f && !n.StartsWith("Attr") && !n.Contains("Rating") && n != "Thorns") return "on";
            return v.ToString("0.#");
        }

        // which column a PoV stat belongs in (' ' = the "Path of Valheiman" section)
        private static char PovSection(string n)
        {
            // resources / progression: no one-stat column for these
            if (n.StartsWith("Mastery") || n.StartsWith("MaxHealth") || n.StartsWith("MaxStamina") || n.StartsWith("MaxEitr") || n.Contains("Regen")) return ' ';
            // Checks run top to bottom and the first match wins, so a resource or regen name
            // returns ' ' above even if it would also fit a column here.
            if (n.StartsWith("Armor") || n.StartsWith("Evasion") || n.StartsWith("Shield") || n.StartsWith("Block") ||
                n.StartsWith("Parry") || n.StartsWith("Thorns") || n == "DamageTakenPct" || n.Contains("Resist") ||
                (n.StartsWith("Stagger") && n.Contains("Recovery")) || n.StartsWith("Steadfast") || n.StartsWith("Glancing") ||
                n.StartsWith("KnockbackTaken") || n == "DodgeChance" || n.StartsWith("Fort")) return 'D';
            if (n == "MoveSpeedPct" || n.StartsWith("Jump") || n == "SwimSpeedPct" ||
                n == "RunStaminaPct" || n == "DodgeSpeedPct" || n.StartsWith("CarryWeight") || n.StartsWith("EquipmentMovePenalty")) return 'M';
            // 'O' covers outgoing damage, speed, crit and projectile names; names matching none of
            // the lists fall to ' ' and appear only in the PoV section.
            if (n == "DamagePct" || n == "AttackSpeedPct" || n == "CastSpeedPct" || n == "MeleeAttackSpeedPct" ||
                n.StartsWith("Crit") || n == "BackstabPct" || n == "LifestealPct" || n.StartsWith("Dmg_") ||
                n.StartsWith("Spd_") || n == "StunChance" || n.StartsWith("Onslaught") || n == "KnockbackPct" ||
                n.StartsWith("Projectile") || n == "ExtraProjectiles" || n == "PenetrationPct" ||
                n == "NonProjDamagePct" || n == "MinionDamagePct" || n == "AilmentDamagePct") return 'O';
            return ' ';
        }

        /// <summary>
        /// Expects a fraction: 0.125 becomes "12.5%", with no sign added, so callers prepend "+" or
        /// "-" themselves.
        /// </summary>
        private static string Pct(float v) { return (v * 100f).ToString("0.#") + "%"; }
        /// <summary>
        /// Falls back to the raw key when localization has not been set up yet.
        /// </summary>
        private static string Loc(string k) { return Localization.instance != null ? Localization.instance.Localize(k) : k; }

        /// <summary>
        /// Rounds to whole seconds, clamps negatives to zero and formats as minutes:seconds, e.g.
        /// 125.4 gives "2:05" and -3 gives "0:00".
        /// </summary>
        private static string Time(float s)
        {
            int t = Mathf.Max(0, Mathf.RoundToInt(s));
            return (t / 60) + ":" + (t % 60).ToString("00");
        }

        /// <summary>
        /// names, owned and total are parallel per-branch arrays, and owned and total must be at
        /// least as long as names. Title is set even when the player is null, and that case returns
        /// nothing else.
        /// </summary>
        internal static SheetData Collect(Player p, string title, string[] names, int[] owned, int[] total,
                                          int gates, int points, List<string> abilities)
        {
            var d = new SheetData { Title = title };
            if (p == null) return d;

            // Joins every branch as "name count" with a bullet separator between them but not
            // after the last one.
            var counts = new StringBuilder();
            for (int b = 0; b < names.Length; b++)
                counts.Append(names[b]).Append(' ').Append(owned[b]).Append(b < names.Length - 1 ? "  •  " : "");
            d.Counts = counts.ToString();

            // The tree's own level line and subline come from EternalSkillTree and are written
            // straight into the result's fields.
            EternalSkillTree.LevelProgressText(p, out d.EternalLevel, out d.EternalSub, points);
            bool povPresent = PovBridge.Present;
            d.HasPov = povPresent;
            // The per-call store of nonzero PoV stats, read by every PoV-related step below and by
            // the DumpVal local function; it stays empty when PoV is absent.
            var dump = new {
                stats = new List<KeyValuePair<string, float>>()
            };
            if (povPresent)
            {
                // PoV's level, XP and points are read separately from its stats, so a failure here
                // leaves the stats read below unaffected. Values that are not found show as "?"
                // through Num.
                try
                {
                    System.Type prog = Type("Progression");
                    d.PovLevel = "Level " + Num(Prop(prog, "Level"));
                    object xp = Prop(prog, "Xp"), toNext = Prop(prog, "XpToNextLevel"), free = Prop(prog, "FreePoints"), spent = Prop(prog, "SpentPoints");
                    d.PovSub = (xp != null && toNext != null ? "XP " + Num(xp) + " / " + Num(toNext) + "   " : "") + "Points " + Num(free);
                    object diff = Prop(Type("Difficulty"), "PresetTitle");
                    // Meta is begun here with spent points and the difficulty title, and the gate
                    // count is appended after the PoV block, so without PoV it holds only the
                    // gates.
                    d.Meta = (spent != null ? "Spent " + Num(spent) + "   " : "")
                           + (diff != null ? diff + "   " : "");
                }
                catch { }
                // Reads each name PoV lists, fetches its value through Call and keeps it only if
                // it converts to a float and is not effectively zero.
                try
                {
                    System.Type stats = Type("Stats");
                    var statNames = new List<string>();
                    if (Prop(stats, "Names") is System.Collections.IEnumerable en) foreach (var o in en) statNames.Add(o as string ?? o?.ToString());
                    // The static flag makes the name list go to the log once per process, not once
                    // per sheet refresh.
                    if (!_logged)
                    {
                        _logged = true;
                        BrareViaPlugin.Log.LogInfo("Character sheet: PoV stat names: " + string.Join(", ", statNames.ToArray()));
                    }
                    foreach (var nm in statNames)
                    {
                        // Caps the list at 120 entries; later names are skipped rather than ending
                        // the loop.
                        if (string.IsNullOrEmpty(nm) || dump.stats.Count >= 120) continue;
                        object raw = Call(stats, "Get", nm);
                        if (raw == null) continue;
                        float v;
                        try { v = System.Convert.ToSingle(raw); } catch { continue; }
                        // Values under 0.0005 in size are treated as zero and dropped, so an
                        // unused PoV stat produces no row anywhere on the sheet.
                        if (Mathf.Abs(v) < 0.0005f) continue;
                        dump.stats.Add(new KeyValuePair<string, float>(nm, v));
                    }
                }
                catch { }
            }
            d.Meta += "Gates " + gates;

            // Each PoV attribute found becomes a short tag with its rounded value, e.g. AttrMight
            // 12.4 shows as "Str 12". Its name goes into povShown so the PoV section does not list
            // it again.
            var attrNames = new List<string>();
            var povShown = new HashSet<string>();
            foreach (var pair in new[] { new[] { "AttrMight", "Str" }, new[] { "AttrFinesse", "Dex" }, new[] { "AttrSpirit", "Int" } })
            {
                foreach (var kv in dump.stats)
                    if (kv.Key == pair[0])
                    {
                        attrNames.Add(pair[1] + " " + Mathf.RoundToInt(kv.Value));
                        povShown.Add(kv.Key);
                        break;
                    }
            }
            d.Attr = string.Join("   ", attrNames.ToArray());

            {
                try
                {
                    // Bars are built inside one try, so a failure anywhere in it stops the
                    // remaining bars from being filled.
                    float maxHp = p.GetMaxHealth(), maxSt = p.GetMaxStamina(), maxEi = p.GetMaxEitr();
                    float hpTree = BranchPerks.Total(PerkStat.Health),
                          stTree = BranchPerks.Total(PerkStat.Stamina),
                          eiTree = BranchPerks.Total(PerkStat.Eitr);
                    // Health rate is the food regen field divided by 10 and then scaled by the
                    // tree bonus, e.g. a field value of 20 and a tree bonus of 0.1 give 2 × 1.1 =
                    // 2.2, shown as "≈+2.2/s".
                    float hpRate = FoodRegen != null ? ((float)FoodRegen.GetValue(p) / 10f) * (1f + BranchPerks.Total(PerkStat.HealthRegen)) : 0f;
                    float stRate = p.m_staminaRegen * (1f + BranchPerks.Total(PerkStat.StaminaRegen));
                    float eiRate = EitrRegenF != null ? (float)EitrRegenF.GetValue(p) * (1f + BranchPerks.Total(PerkStat.EitrRegen)) : 0f;
                    string hpNote = (hpRate > 0.01f ? "≈+" + hpRate.ToString("0.0") + "/s  " : "") + (hpTree > 0.0005f ? "tree +" + Pct(hpTree) : "");
                    Fill(d.Bars[0], "Health", Mathf.RoundToInt(p.GetHealth()) + " / " + Mathf.RoundToInt(maxHp),
                         maxHp > 0f ? p.GetHealth() / maxHp : 0f, hpNote);
                    // Unlike health and eitr, the stamina note always carries a rate, even when it
                    // is zero.
                    string stNote = "≈+" + stRate.ToString("0.0") + "/s  " + (stTree > 0.0005f ? "tree +" + Pct(stTree) : "");
                    Fill(d.Bars[1], "Stamina", Mathf.RoundToInt(p.GetStamina()) + " / " + Mathf.RoundToInt(maxSt),
                         maxSt > 0f ? p.GetStamina() / maxSt : 0f, stNote);
                    // The eitr bar is filled only when max eitr is above 0.5, which also keeps the
                    // division below off zero.
                    if (maxEi > 0.5f)
                    {
                        string eiNote = eiRate > 0.01f ? "≈+" + eiRate.ToString("0.0") + "/s  " : "";
                        // The eitr tree bonus is a flat amount, shown rounded ("tree +30"), while
                        // health and stamina tree bonuses are fractions shown as percents.
                        if (eiTree > 0.5f)
                        {
                            eiNote += "tree +" + Mathf.RoundToInt(eiTree).ToString();
                        }
                        Fill(d.Bars[2], "Eitr", Mathf.RoundToInt(p.GetEitr()) + " / " + Mathf.RoundToInt(maxEi),
                             p.GetEitr() / maxEi, eiNote);
                    }
                }
                catch { }

                // Every section is created before any is filled, so the PoV loop further down can
                // add rows to defence, offence and move as well.
                var defence = new SheetSec { Title = "DEFENCE" };
                var resist = new SheetSec { Title = "RESISTANCES" };
                var wep = new SheetSec { Title = "WEAPON" };
                var offence = new SheetSec { Title = "OFFENCE" };
                var move = new SheetSec { Title = "MOVEMENT" };
                var prog = new SheetSec { Title = "PROGRESS" };
                var worn = new SheetSec { Title = "WORN" };
                var act = new SheetSec { Title = "ACTIVE" };
                try
                {
                    // The last argument tags where a row's value comes from: 'G' for values read
                    // from the game, 'E' for tree totals, 'P' for PoV stats and 'C' for combined
                    // rows.
                    defence.Add("Armor", Mathf.RoundToInt(p.GetBodyArmor()).ToString(), "combined", 'G');
                    float red = BranchPerks.Total(PerkStat.Reduction);
                    if (red > 0.0005f) defence.Add("Damage taken", "-" + Pct(red), "tree", 'E');
                    float blk = BranchPerks.Total(PerkStat.Block);
                    if (blk > 0.0005f) defence.Add("Block power", "+" + Pct(blk), "tree", 'E');
                }
                catch { }
                // For each element there is one summary row, then indented rows for each equipped
                // item, each status effect and each PoV resistance stat that changes it.
                foreach (HitData.DamageType t in new[] { HitData.DamageType.Fire, HitData.DamageType.Frost, HitData.DamageType.Lightning, HitData.DamageType.Poison, HitData.DamageType.Spirit })
                {
                    string rt = "Normal";
                    // Reads the player's overall modifier for this element by reflection and uses
                    // the enum name as text; if it is not available or the call throws, the row
                    // shows "–".
                    try { if (DamageMod != null) rt = DamageMod.Invoke(p, new object[] { t }).ToString(); }
                    catch { }
                    resist.Add(t.ToString(), rt == "Normal" ? "–" : ModText(rt), null, 'G');
                    // gear
                    try
                    {
                        // Equipped items are walked again for each of the five elements, and only
                        // modifiers on this element that differ from Normal add a row.
                        foreach (var it in p.GetInventory().GetEquippedItems())
                        {
                            if (it == null || it.m_shared == null || it.m_shared.m_damageModifiers == null) continue;
                            foreach (var m in it.m_shared.m_damageModifiers)
                                if (m.m_type == t && m.m_modifier != HitData.DamageModifier.Normal) resist.Add("   " + Loc(it.m_shared.m_name), ModText(m.m_modifier.ToString()), null, 'G');
                        }
                        foreach (var se in p.GetSEMan().GetStatusEffects())
                        {
                            if (se == null) continue;
                            // Each status effect writes into a fresh modifier set, so only what
                            // that one effect changes is read back through ModOf.
                            var md = new HitData.DamageModifiers(); se.ModifyDamageMods(ref md);
                            var v = ModOf(md, t);
                            if (v != HitData.DamageModifier.Normal) resist.Add("   " + Loc(se.m_name), ModText(v.ToString()), null, 'G');
                        }
                    }
                    catch { }
                    // Path of Valheiman's own resistance stats
                    string key = t == HitData.DamageType.Frost ? "frost" : t.ToString().ToLowerInvariant();
                    foreach (var kv in dump.stats)
                    {
                        string lk = kv.Key.ToLowerInvariant();
                        // Requires "resist" and excludes maximum, penetration and stagger names,
                        // so a plain "FireResistPct" matches Fire but a maximum-resist or
                        // penetration stat does not.
                        if (lk.Contains("resist") && !lk.Contains("maximum") && !lk.Contains("penetr") && !lk.Contains("stagger")
                            && (lk.Contains(key) || (t == HitData.DamageType.Frost && lk.Contains("cold"))))
                            resist.Add("   " + PovLabel(kv.Key), PovVal(kv.Key, kv.Value), null, 'P');
                    }
                }
                // weapon
                try
                {
                    var wpn = p.GetCurrentWeapon();
                    if (wpn != null && wpn.m_shared != null)
                    {
                        HitData.DamageTypes dmg = wpn.GetDamage();
                        wep.Add(Loc(wpn.m_shared.m_name), Mathf.RoundToInt(dmg.GetTotalDamage()).ToString(), null, 'G');
                        // Only damage types above 0.5 get an indented row; the total shown above
                        // is the weapon's own total damage figure.
                        foreach (var kv in new[] { "slash", "blunt", "pierce", "fire", "frost", "lightning", "poison", "spirit" })
                        {
                            float v = kv == "slash" ? dmg.m_slash : kv == "blunt" ? dmg.m_blunt : kv == "pierce" ? dmg.m_pierce :
                                      kv == "fire" ? dmg.m_fire : kv == "frost" ? dmg.m_frost : kv == "lightning" ? dmg.m_lightning :
                                      kv == "poison" ? dmg.m_poison : dmg.m_spirit;
                            if (v > 0.5f) wep.Add("   " + kv, Mathf.RoundToInt(v).ToString(), null, 'G');
                        }
                        // Weapon skill comes from the weapon's skill type, rounded to a whole
                        // level.
                        wep.Add("Skill", Mathf.RoundToInt(p.GetSkillLevel(wpn.m_shared.m_skillType)).ToString(), null, 'G');
                    }
                    else wep.Plain("Nothing in hand", "");
                }
                catch { }
                // Tree damage bonuses below 0.0005 are skipped; Melee is labelled "Blunt/slash
                // dmg" and the others use their enum name plus " dmg".
                foreach (var s in new[] { PerkStat.Melee, PerkStat.Slash, PerkStat.Blunt, PerkStat.Pierce, PerkStat.Fire, PerkStat.Frost, PerkStat.Lightning, PerkStat.Poison, PerkStat.Spirit })
                {
                    float v = BranchPerks.Total(s); if (v < 0.0005f) continue;
                    offence.Add(s == PerkStat.Melee ? "Blunt/slash dmg" : s + " dmg", "+" + Pct(v), "tree", 'E');
                }
                try
                {
                    // Picks the highest level among the listed weapon and magic skills; a strict
                    // greater-than keeps the first one on ties, and a level under 1 shows nothing.
                    string bestName = null; float bestLvl = 0f;
                    var skills = p.GetSkills();
                    if (skills != null)
                        foreach (var s in skills.GetSkillList())
                        {
                            if (s == null || s.m_info == null) continue;
                            switch (s.m_info.m_skill)
                            {
                                case Skills.SkillType.Swords: case Skills.SkillType.Axes: case Skills.SkillType.Knives:
                                case Skills.SkillType.Polearms: case Skills.SkillType.Clubs: case Skills.SkillType.Spears:
                                case Skills.SkillType.Bows: case Skills.SkillType.ElementalMagic: case Skills.SkillType.BloodMagic:
                                case Skills.SkillType.Crossbows: case Skills.SkillType.Unarmed: break;
                                default: continue;
                            }
                            if (s.m_level > bestLvl) { bestLvl = s.m_level; bestName = s.m_info.m_skill.ToString(); }
                        }
                    if (bestName != null && bestLvl >= 1f) offence.Add("Best skill: " + bestName, Mathf.RoundToInt(bestLvl).ToString(), null, 'G');
                }
                catch { }
                // movement
                try
                {
                    float runT = BranchPerks.Total(PerkStat.RunSpeed);
                    // The run speed shown is the player's base value; the tree bonus appears only
                    // in the note, as a percent.
                    move.Add("Run speed", p.m_runSpeed.ToString("0.#") + (runT > 0.0005f ? "" : ""), runT > 0.0005f ? "tree +" + Pct(runT) : null, 'G');
                    move.Add("Jump", p.m_jumpForce.ToString("0.#"), null, 'G');
                    // Carry shows current / max weight, and the tree carry bonus is flat, so the
                    // note appears only above 0.5 and is rounded.
                    move.Add("Carry weight", Mathf.RoundToInt(p.GetInventory().GetTotalWeight()) + " / " + Mathf.RoundToInt(p.GetMaxCarryWeight()),
                             BranchPerks.Total(PerkStat.Carry) > 0.5f ? "tree +" + Mathf.RoundToInt(BranchPerks.Total(PerkStat.Carry)) : null, 'G');
                }
                catch { }
                // progression
                for (int b = 0; b < names.Length; b++)
                    prog.Add(names[b] + " nodes", owned[b] + " / " + total[b], null, 'E');
                prog.Add("Points", points.ToString(), null, 'E');
                prog.Add("Bifrost Gates", gates.ToString(), null, 'E');
                // The PoV refund cost comes from its settings, with 10 as the fallback, and is
                // added only when PoV is present.
                prog.Add("Refund", "1 coin / node" + (povPresent ? "  (PoV " + Num(PovSettings.Num("Cost to refund a point", 10f)) + " / point)" : ""), null, 'E');

                // worn
                try
                {
                    foreach (var it in p.GetInventory().GetEquippedItems())
                    {
                        if (it == null || it.m_shared == null) continue;
                        string note = "";
                        float armor = it.GetArmor();
                        // Shields show block power at their own quality level; other items show
                        // armor if it is above 0.5, and items with neither get an empty note.
                        if (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) note = "block " + Mathf.RoundToInt(it.GetBlockPower((int)it.m_quality));
                        else if (armor > 0.5f) note = "armor " + Mathf.RoundToInt(armor);
                        worn.Add(Loc(it.m_shared.m_name), note, null, 'G');
                    }
                }
                catch { }
                // active
                try
                {
                    var seen = new HashSet<string>();
                    int cap = 0;
                    // Every food is listed with its remaining time and does not count toward the
                    // cap of eight applied to status effects below.
                    foreach (var f in p.GetFoods())
                    {
                        if (f == null || f.m_item == null || f.m_item.m_shared == null) continue;
                        act.Add(Loc(f.m_item.m_shared.m_name), Time(f.m_time), null, 'G');
                    }
                    foreach (var se in p.GetSEMan().GetStatusEffects())
                    {
                        if (se == null || cap >= 8) continue;
                        float remaining = 0f;
                        try { if (RemainOf != null) remaining = (float)RemainOf.Invoke(se, null); }
                        catch { }
                        string nm = Loc(se.m_name);
                        // Drops effects with an empty name, 3 seconds or less left, the "While
                        // fed" effect and repeats of an already listed localized name. seen.Add
                        // runs last, so only effects that pass the other checks are recorded.
                        if (string.IsNullOrEmpty(nm) || remaining <= 3f || nm == "While fed" || !seen.Add(nm)) continue;
                        act.Add(nm, Time(remaining), null, 'G');
                        cap++;
                    }
                }
                catch { }
                // Shows the ability count with up to the first four names in the note.
                if (abilities != null && abilities.Count > 0) act.Add("Abilities", abilities.Count.ToString(), string.Join(", ", abilities.GetRange(0, Mathf.Min(4, abilities.Count)).ToArray()), 'E');
                try
                {
                    // The value is the purse balance and the note the coins in the bag, both with
                    // group separators.
                    act.Add("Pouch coins", CoinPurse.Balance.ToString("N0"), "bag " + CoinPurse.BagCoins(p).ToString("N0"), 'E');
                }
                catch { }
                // Path of Valheiman's own stats that are not already shown above; those that
                // fit a column are repeated there.
                var pov = new SheetSec { Title = "PATH OF VALHEIMAN" };
                // Every remaining PoV stat goes into the PoV section, except attributes already on
                // the attribute line and Mastery names. Those that PovSection places in a column
                // are also copied there.
                foreach (var kv in dump.stats)
                {
                    if (povShown.Contains(kv.Key) || kv.Key.StartsWith("Mastery")) continue;
                    string lbl = PovLabel(kv.Key), val = PovVal(kv.Key, kv.Value);
                    pov.Add(lbl, val, null, 'P');
                    string lk = kv.Key.ToLowerInvariant();
                    // Elemental resistances are recognised by a name that starts with the element,
                    // so "FireResistPct" is skipped here because the RESISTANCES loop already
                    // listed it.
                    bool dmgKind = lk.Contains("resist") && (lk.StartsWith("fire") || lk.StartsWith("frost") ||
                                   lk.StartsWith("cold") || lk.StartsWith("lightning") || lk.StartsWith("poison") || lk.StartsWith("spirit"));
                    if (dmgKind) continue; // already shown under RESISTANCES
                    // ' ' and any other result add nothing more, leaving the stat only in the PoV
                    // section.
                    switch (PovSection(kv.Key))
                    {
                        case 'D': defence.Add(lbl, val, null, 'P'); break;
                        case 'O': offence.Add(lbl, val, null, 'P'); break;
                        case 'M': move.Add(lbl, val, null, 'P'); break;
                    }
                }
                // The combined picture: Eternal's number + Path of Valheiman's on the same stat,
                // added together.
                var combined = new SheetSec { Title = "COMBINED  (Eternal + PoV)" };
                // Only stats with a case in the switch can produce a row, since without keys both
                // PoV values stay zero and the row is skipped.
                foreach (var st in CombineOrder)
                {
                    string pKey = null, pFlat = null;
                    switch (st)
                    {
                        case PerkStat.Health: pKey = "MaxHealthPct"; pFlat = "MaxHealthFlat"; break;
                        case PerkStat.Stamina: pKey = "MaxStaminaPct"; pFlat = "MaxStaminaFlat"; break;
                        case PerkStat.Eitr: pKey = "MaxEitrPct"; pFlat = "MaxEitrFlat"; break;
                        case PerkStat.HealthRegen: pKey = "HealthRegenPct"; break;
                        case PerkStat.StaminaRegen: pKey = "StaminaRegenPct"; break;
                        case PerkStat.EitrRegen: pKey = "EitrRegenPct"; break;
                        case PerkStat.RunSpeed: pKey = "MoveSpeedPct"; break;
                        case PerkStat.Carry: pFlat = "CarryWeightFlat"; break;
                        case PerkStat.Reduction: pKey = "DamageTakenPct"; break;
                        case PerkStat.Block: pKey = "BlockPowerPct"; break;
                        case PerkStat.Melee: pKey = "DamagePct"; break;
                    }
                    float et = BranchPerks.Total(st);
                    // The tree's reduction lowers damage taken, so it counts as negative here.
                    if (st == PerkStat.Reduction) et = -et;
                    float pp = pKey != null ? DumpVal(pKey) : 0f;
                    float pf = pFlat != null ? DumpVal(pFlat) : 0f;
                    // A row needs both sides: a nonzero tree total and a nonzero PoV percent or
                    // flat value.
                    if (Mathf.Abs(et) < 0.0005f) continue;
                    if (Mathf.Abs(pp) < 0.0005f && Mathf.Abs(pf) < 0.0005f) continue;
                    // Flat amounts stay as flat amounts
                    string val, note;
                    // Eitr and carry tree totals are flat amounts, so they are added to the PoV
                    // flat value, e.g. tree 30 plus PoV 10 gives "+40", and any PoV percent is
                    // left out of the value.
                    if (st == PerkStat.Eitr || st == PerkStat.Carry)
                    {
                        val = "+" + Mathf.RoundToInt(et + pf).ToString();
                        note = "E +" + Mathf.RoundToInt(et) + " · PoV +" + Mathf.RoundToInt(pf);
                    }
                    else
                    {
                        // Percent stats add tree and PoV fractions and append PoV's flat part when
                        // it is above 0.5, e.g. Health with tree 0.10, PoV 0.05 and flat 20 gives
                        // "+15%  +20" and the note "E +10% · PoV +5% +20 flat".
                        val = (et + pp >= 0 ? "+" : "") + Pct(et + pp) +
                            (Mathf.Abs(pf) > 0.5f ? "  +" + Mathf.RoundToInt(pf) : "");
                        note = "E " + (et >= 0 ? "+" : "") + Pct(et) + " · PoV " + (pp >= 0 ? "+" : "") + Pct(pp) +
                            (Mathf.Abs(pf) > 0.5f ? " +" + Mathf.RoundToInt(pf) + " flat" : "");
                    }
                    combined.Add(StatLabel(st), val, note, 'C');
                }

                d.Secs.Add(defence); d.Secs.Add(resist); d.Secs.Add(wep); d.Secs.Add(offence); d.Secs.Add(move);
                d.Secs.Add(prog); d.Secs.Add(worn); d.Secs.Add(act);
                if (pov.L.Count > 0) d.Secs.Add(pov);
                if (combined.L.Count > 0) d.Secs.Add(combined);
            }
            return d;

            // A PoV number from this call's dump, by its exact name
            float DumpVal(string name)
            {
                foreach (var kv in dump.stats) if (kv.Key == name) return kv.Value;
                return 0f;
            }
        }

        /// <summary>
        /// Labels for the COMBINED rows; stats without their own case fall back to the enum name
        /// plus " dmg", e.g. "Fire dmg".
        /// </summary>
        private static string StatLabel(PerkStat s)
        {
            switch (s)
            {
                case PerkStat.Health: return "Max health";
                case PerkStat.Stamina: return "Max stamina";
                case PerkStat.Eitr: return "Max eitr";
                case PerkStat.HealthRegen: return "Health regen";
                case PerkStat.StaminaRegen: return "Stamina regen";
                case PerkStat.EitrRegen: return "Eitr regen";
                case PerkStat.RunSpeed: return "Move speed";
                case PerkStat.Carry: return "Carry weight";
                case PerkStat.Reduction: return "Damage taken";
                case PerkStat.Block: return "Block power";
                case PerkStat.Melee: return "Physical dmg";
                default: return s + " dmg";
            }
        }

        // True when a PoV stat's name is about the aspect a tree stat acts on
        private static bool Matches(PerkStat s, string n)
        {
            // Expects an already lowercased name. Any of these words rules out every tree stat
            // before the per-stat checks run, e.g. "fireresistpct" matches nothing.
            if (Has(n, "resist", "penetrat", "minion", "root", "cost", "reserve", "chance", "duration")) return false;
            switch (s)
            {
                // Example: "maxhealthpct" matches Health, while any name with "regen" or "leech"
                // does not.
                case PerkStat.Health: return Has(n, "health") && !Has(n, "regen", "leech");
                case PerkStat.Stamina: return Has(n, "stamina") && !Has(n, "regen");
                case PerkStat.Eitr: return Has(n, "eitr") && !Has(n, "regen");
                case PerkStat.HealthRegen: return Has(n, "health regen");
                case PerkStat.StaminaRegen: return Has(n, "stamina regen");
                case PerkStat.EitrRegen: return Has(n, "eitr regen");
                case PerkStat.RunSpeed: return Has(n, "movement", "run speed", "move speed");
                case PerkStat.Carry: return Has(n, "carry");
                case PerkStat.Reduction: return Has(n, "damage taken", "less damage");
                case PerkStat.Block: return Has(n, "block");
                // Damage stats need both their kind word and "damage" in the name.
                case PerkStat.Melee: return Has(n, "physical", "melee") && Has(n, "damage");
                case PerkStat.Pierce: return Has(n, "pierce") && Has(n, "damage");
                case PerkStat.Slash: return Has(n, "slash") && Has(n, "damage");
                case PerkStat.Blunt: return Has(n, "blunt") && Has(n, "damage");
                case PerkStat.Fire: return Has(n, "fire") && Has(n, "damage");
                case PerkStat.Frost: return Has(n, "frost") && Has(n, "damage");
                case PerkStat.Lightning: return Has(n, "lightning") && Has(n, "damage");
                case PerkStat.Poison: return Has(n, "poison") && Has(n, "damage");
                case PerkStat.Spirit: return Has(n, "spirit") && Has(n, "damage");
                default: return false;
            }
        }

        /// <summary>
        /// Spaces out the two-word modifier names that need it; all others, such as "Resistant" or
        /// "Weak", are shown as the enum name.
        /// </summary>
        private static string ModText(string m)
        {
            switch (m)
            {
                case "VeryResistant": return "Very resistant";
                case "VeryWeak": return "Very weak";
                default: return m;
            }
        }

        /// <summary>
        /// Only the five elements on the sheet are mapped; any other damage type reads as Normal,
        /// so it never adds a row.
        /// </summary>
        private static HitData.DamageModifier ModOf(HitData.DamageModifiers m, HitData.DamageType t)
        {
            switch (t)
            {
                case HitData.DamageType.Fire: return m.m_fire;
                case HitData.DamageType.Frost: return m.m_frost;
                case HitData.DamageType.Lightning: return m.m_lightning;
                case HitData.DamageType.Poison: return m.m_poison;
                case HitData.DamageType.Spirit: return m.m_spirit;
                default: return HitData.DamageModifier.Normal;
            }
        }

        private static void Fill(SheetBar b, string name, string val, float frac, string note)
        {
            // Marks the bar to be drawn and clamps the fill fraction to 0..1, so a value above max
            // still draws a full bar.
            b.Show = true; b.Name = name; b.Val = val; b.Frac = Mathf.Clamp01(frac); b.Note = note;
        }

        // Writes every stat Path of Valheiman reports - its NAME, its current value, and
        // which of our tree stats it matches - to a text file.
        internal static void DumpPovStats()
        {
            // Output has three blocks: the Stats class members with their parameter lists, one
            // "name | value | matched tree stats" line per stat, then the public static members of
            // three other API classes with the values of their parameterless properties.
            var sb = new StringBuilder();
            sb.AppendLine("# Path of Valheiman stats as Eternal reads them (Valheiman.Api). Send this file back to tune the character sheet.");
            System.Type stats = Type("Stats");
            if (stats == null) { sb.AppendLine("Valheiman.Api.Stats not found (Path of Valheiman missing or its API changed)"); }
            else
            {
                // Every member of the class itself, so a NEW accessor shows up even if Names misses it
                foreach (var m in stats.GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    string args = "";
                    var mi = m as MethodBase;
                    // Methods and constructors get a parameter list in parentheses, e.g. "(String
                    // name)"; other members get none.
                    if (mi != null) { var ps = new List<string>(); foreach (var p in mi.GetParameters()) ps.Add(p.ParameterType.Name + " " + p.Name); args = "(" + string.Join(", ", ps.ToArray()) + ")"; }
                    sb.AppendLine("member: " + m.MemberType + " " + m.Name + args);
                }
                sb.AppendLine();
                sb.AppendLine("# name | value | matched tree stats");
                int statCount = 0;
                try
                {
                    if (Prop(stats, "Names") is System.Collections.IEnumerable en)
                    {
                        foreach (var o in en)
                        {
                            string name = o as string ?? o?.ToString();
                            if (string.IsNullOrEmpty(name)) continue;
                            statCount++;
                            // A Get that throws or returns nothing is written as "null" so that
                            // stat's line is still listed.
                            object val = null; try { val = Call(stats, "Get", name); } catch { }
                            var hit = new List<string>();
                            // Every tree stat is checked, so one name can list several matches or
                            // none.
                            foreach (PerkStat s in System.Enum.GetValues(typeof(PerkStat)))
                                if (Matches(s, name.ToLowerInvariant())) hit.Add(s.ToString());
                            sb.AppendLine(name + " | " + (val == null ? "null" : val.ToString()) + " | " + string.Join(",", hit.ToArray()));
                        }
                    }
                }
                catch (System.Exception e) { sb.AppendLine("Names failed: " + e.Message); }
                sb.AppendLine("# " + statCount + " stats");
            }
            foreach (string cn in new[] { "Progression", "Equipment", "Difficulty" })
            {
                System.Type t = Type(cn);
                sb.AppendLine(); sb.AppendLine("# " + cn + (t == null ? " (missing)" : ""));
                if (t == null) continue;
                foreach (var m in t.GetMembers(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    string v = "";
                    var pi = m as PropertyInfo;
                    // Only non-indexed properties are read, and a getter that throws leaves the
                    // value out of the line.
                    if (pi != null && pi.GetIndexParameters().Length == 0) { try { v = " = " + pi.GetValue(null, null); } catch { } }
                    sb.AppendLine(m.MemberType + " " + m.Name + v);
                }
            }
            // Uses a fixed file name, so each dump replaces the previous one.
            string path = System.IO.Path.Combine(EternalPaths.Dir, "Eternal_PoV_stats_dump.txt");
            System.IO.File.WriteAllText(path, sb.ToString());
            BrareViaPlugin.Log.LogInfo("PoV stats dump written to " + path);
        }

        /// <summary>
        /// Looks up "Valheiman.Api." plus the name through Harmony's type search, returning null
        /// when it is not loaded.
        /// </summary>
        private static System.Type Type(string n)
        {
            if (_apiTypes.TryGetValue(n, out var hit)) return hit;
            var t = AccessTools.TypeByName("Valheiman.Api." + n);
            if (t != null) _apiTypes[n] = t;
            return t;
        }

        /// <summary>
        /// Tries a static property first and then a static field of that name; a null type, a
        /// missing member or a throwing getter all give null.
        /// </summary>
        private static object Prop(System.Type t, string name)
        {
            try
            {
                var p = t?.GetProperty(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (p != null) return p.GetValue(null, null);
                return t?.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null);
            }
            catch { return null; }
        }

        // Calls a Valheiman.Api accessor, filling Player parameters with the local player and
        // the first string parameter with the given text, so it works whether or not the
        // accessor takes a player
        private static object Call(System.Type t, string name, string text)
        {
            // Tries every static method with this name. Character-typed and Player parameters get
            // the local player, and the first string parameter gets the text. An overload with any
            // other parameter, or without a string, is skipped. The first call that does not throw
            // wins, and null means none worked.
            if (t == null) return null;
            foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic))
            {
                if (m.Name != name) continue;
                var ps = m.GetParameters();
                var args = new object[ps.Length];
                bool ok = true, used = false;
                for (int i = 0; i < ps.Length && ok; i++)
                {
                    var pt = ps[i].ParameterType;
                    if (typeof(Character).IsAssignableFrom(pt) || pt == typeof(Player)) args[i] = Player.m_localPlayer;
                    else if (pt == typeof(string) && !used) { args[i] = text; used = true; }
                    else ok = false;
                }
                if (!ok || !used) continue;
                try { return m.Invoke(null, args); }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Formats a number from any convertible value: whole values get group separators (1234
        /// gives "1,234") and others one decimal (2.46 gives "2.5"). null gives "?" and non-numeric
        /// values their own text.
        /// </summary>
        private static string Num(object o)
        {
            if (o == null) return "?";
            try
            {
                float v = System.Convert.ToSingle(o);
                return Mathf.Abs(v - Mathf.Round(v)) < 0.001f ? Mathf.RoundToInt(v).ToString("N0") : v.ToString("0.#");
            }
            catch { return o.ToString(); }
        }

        // True when ANY of the keywords is in the name.
        private static bool Has(string n, params string[] w) { foreach (var x in w) if (n.Contains(x)) return true; return false; }

        /// <summary>
        /// Process-wide flag so the PoV stat name list is logged only by the first Collect that
        /// reads it.
        /// </summary>
        private static bool _logged;

    }
}
