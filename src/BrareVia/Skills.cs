using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // --- A wider use for the game's skills ------------------------------------------------------------------------
    // 1) SKILL STRENGTH: the game's skill factor (level / 100) is scaled by (1 + Mastery), at most 1, so a skill gives
    //    its full effect sooner (default 0.5: full effect at 67; 0: exactly as in the game). The skills you hit with
    //    also deal more damage: +20% at 100, +10% at 50, none at 1 (DamageAt100 = 0 is off).
    // 2) SMART SKILLS: raising is sped up when the skill is behind your best skill (CatchUpPer10 = 0.5: 20 levels
    //    behind = 2x, 40 behind = 3x, at most MaxCatchUp), for the body skills by BodyMultiplier, and for all skills
    //    by AllMultiplier.
    // When Path of Valheiman has the game's skills turned off, skill strength stands back.
    internal static class SkillStrength
    {
        /// <summary>
        /// Starts true, so skills are strengthened until the first check says otherwise.
        /// </summary>
        private static bool _active = true;
        private static float _nextActiveCheck;
        internal static bool Active
        {
            get
            {
                // The skill factor is asked for very often; the check against Path of Valheiman runs at most once a second.
                if (Time.unscaledTime >= _nextActiveCheck)
                {
                    // The next check time is set before the check runs, so a check that throws is
                    // still retried only once a second.
                    _nextActiveCheck = Time.unscaledTime + 1f;
                    // If asking Path of Valheiman throws, skill strength stays on.
                    try { _active = !EternalSkillTree.PovVanillaSkillsDisabled(); } catch { _active = true; }
                }
                return _active;
            }
        }

        internal static ConfigEntry<float> Mastery;
        internal static ConfigEntry<float> DamageAt100;
        internal static ConfigEntry<string> Exclude;

        // The skills that hit things (the ones to whom DamageAt100 adds damage).
        private static readonly HashSet<Skills.SkillType> Hitting = new HashSet<Skills.SkillType>
        {
            Skills.SkillType.Swords, Skills.SkillType.Knives, Skills.SkillType.Clubs, Skills.SkillType.Polearms, Skills.SkillType.Spears,
            Skills.SkillType.Axes, Skills.SkillType.Bows, Skills.SkillType.Crossbows, Skills.SkillType.ElementalMagic,
            Skills.SkillType.BloodMagic, Skills.SkillType.Unarmed, Skills.SkillType.WoodCutting, Skills.SkillType.Pickaxes
        };

        public static void Apply(Harmony h)
        {
            ConfigFile c = BrareViaPlugin.Instance.Config;
            Mastery = c.Bind("SkillStrength", "Mastery", 0.5f,
                new ConfigDescription(EternalLocalization.ConfigText("Skills give their full effect sooner: level x (1 + Mastery) / 100 of it, at most all of it (0.5 = full effect at level 67; 0 = as in the game)."), new AcceptableValueRange<float>(0f, 4f)));
            DamageAt100 = c.Bind("SkillStrength", "DamageAt100", 0.2f,
                new ConfigDescription(EternalLocalization.ConfigText("Weapons and tools hit this much harder at skill level 100, less at lower levels (0.2 = +20% at 100, +10% at 50; 0 = none)."), new AcceptableValueRange<float>(0f, 2f)));
            Exclude = c.Bind("SkillStrength", "Exclude", "", EternalLocalization.ConfigText("Skills left as the game makes them (the game's skill names, commas, e.g. Sneak,Fishing)."));

            // The skill level goes through Skills.GetSkillFactor and GetRandomSkillFactor; if they are not found,
            // the game's curve stays.
            int n = 0;
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(Skills)))
            {
                ParameterInfo[] p = m.GetParameters();
                // Only methods that return float and take the skill type first are hooked; any
                // other signature under these names is left alone.
                if (m.ReturnType != typeof(float) || p.Length < 1 || p[0].ParameterType != typeof(Skills.SkillType)) continue;
                // n counts the hooked methods for the log line below; zero means the game's curve
                // stays.
                if (m.Name == "GetSkillFactor") { h.SafePatch(m, postfix: new HarmonyMethod(typeof(SkillStrength), nameof(FactorPostfix))); n++; }
                else if (m.Name == "GetRandomSkillFactor") { h.SafePatch(m, postfix: new HarmonyMethod(typeof(SkillStrength), nameof(RandomPostfix))); n++; }
            }
            // The skills window: each row's tooltip gets the skill's strength and learning speed.
            MethodInfo s = AccessTools.Method(typeof(SkillsDialog), "Setup");
            if (s != null) h.SafePatch(s, postfix: new HarmonyMethod(typeof(SkillStrength), nameof(DialogPostfix)));

            // The tooltips of the weapons and tools get a line with what their skill adds.
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData)))
            {
                // Only static GetTooltip variants that return a string and take an item somewhere
                // in their parameters are hooked; instance variants are skipped.
                if (m.Name != "GetTooltip" || !m.IsStatic || m.ReturnType != typeof(string)
                    || !Array.Exists(m.GetParameters(), q => q.ParameterType == typeof(ItemDrop.ItemData))) continue;
                // A variant with the item as its first parameter gets the typed postfix, the others look the item up in the arguments.
                h.SafePatch(m, postfix: new HarmonyMethod(typeof(SkillStrength), Fast.FirstParamIsItem(m) ? nameof(ItemTooltipPostfix0) : nameof(ItemTooltipPostfix)));
            }

            BrareViaPlugin.Log.LogInfo(n > 0
                ? string.Format("SkillStrength: {0} skill method(s) hooked.", n)
                : "SkillStrength: the game's skill methods were not found; skills are as the game makes them.");
        }

        // true when the skill should get the "strength": active and not excluded.
        private static bool On(Skills.SkillType t)
        {
            // None is never strengthened, and while inactive every skill stays as the game makes
            // it.
            if (!Active || t == Skills.SkillType.None) return false;
            string ex = Exclude.Value ?? "";
            // The list is parsed again only when the setting's text changes. Names match ignoring
            // case and surrounding spaces, and names that are not skill types are dropped.
            if (ex != _exFrom) { _exFrom = ex; _ex.Clear(); foreach (string s in ex.Split(',')) { Skills.SkillType v; if (Enum.TryParse(s.Trim(), true, out v)) _ex.Add(v); } }
            return !_ex.Contains(t);
        }
        private static string _exFrom;
        private static readonly HashSet<Skills.SkillType> _ex = new HashSet<Skills.SkillType>();

        // a value strictly between 0 and 1: scale it by (1 + Mastery), at most 1; if Mastery = 0 it stays as it is.
        private static void FactorPostfix(Skills.SkillType __0, ref float __result)
        {
            try
            {
                // A factor of 0 or of 1 and above is left alone, so an unlearned skill stays at
                // nothing and a full one never goes past full.
                if (__result <= 0f || __result >= 1f || !On(__0)) return;
                // Example with Mastery 0.5: level 40 gives 0.4 x 1.5 = 0.6, and level 70 gives
                // 1.05, capped to 1. A negative Mastery counts as 0.
                __result = Mathf.Min(1f, __result * (1f + Mathf.Max(0f, Mastery.Value)));
            }
            catch { }
        }

        // the skill level the effect uses: Skills.GetSkillLevel.
        internal static float EffectiveLevel(Skills skills, Skills.SkillType t)
        {
            if (skills == null) return 0f;
            return skills.GetSkillLevel(t);
        }

        // the random damage factor of the hitting skills gets up to DamageAt100 more, by the skill level.
        private static void RandomPostfix(Skills __instance, Skills.SkillType __0, ref float __result)
        {
            try
            {
                // A roll of 0 or below is kept as it is, and with DamageAt100 at 0 nothing
                // changes.
                if (__result <= 0f || DamageAt100.Value <= 0f || !On(__0)) return;
                float lvl = EffectiveLevel(__instance, __0);
                // Levels above 100 count as 100. Example: a roll of 0.8 at level 50 with
                // DamageAt100 0.2 becomes 0.8 x 1.1 = 0.88.
                __result = __result * (1f + DamageAt100.Value * Mathf.Clamp01(lvl / 100f));
            }
            catch { }
        }

        // the text for a skill - how it is worth now and, learning it, how fast it is learned. "" when nothing applies.
        internal static string Describe(Skills skills, Skills.SkillType t, bool learning)
        {
            if (skills == null || t == Skills.SkillType.None) return "";
            bool str = Active;
            // Enabled is bound in SmartSkills.Apply; until then it is null and no speed line is
            // shown.
            bool spd = learning && SmartSkills.Enabled != null && SmartSkills.Enabled.Value;
            if (!str && !spd) return "";
            var lines = new List<string>();
            float lvl = EffectiveLevel(skills, t);
            bool sampler = PovBridge.Present && skills.GetSkillLevel(t) <= 0.01f && lvl > 0.01f;
            // With Path of Valheiman present, a skill at about level 0 gets no text at all.
            if (PovBridge.Present && lvl <= 0.01f) return "";
            // strength: the effect of the skill now, and what the game makes of it: game = L/100, with Mastery = min(1, game x (1+M)).
            if (On(t))
            {
                float m = Mathf.Max(0f, Mastery.Value);
                if (m > 0f && !sampler)
                {
                    // Example with Mastery 0.5 at level 40: 60% now, 40% in the game, and full
                    // effect at level 100 / 1.5, shown as 67.
                    float game = Mathf.Clamp01(lvl / 100f), now = Mathf.Min(1f, game * (1f + m));
                    lines.Add(string.Format("Stronger skills: {0:P0} of its full effect (the game: {1:P0}); full effect at level {2:0}.", now, game, 100f / (1f + m)));
                }
                // Only the hitting skills get the damage line. At level 50 with DamageAt100 0.2 it
                // reads "Hits 10% harder".
                if (Hitting.Contains(t) && DamageAt100.Value > 0f)
                    lines.Add(string.Format("Hits {0:P0} harder", DamageAt100.Value * Mathf.Clamp01(lvl / 100f))
                        + (sampler ? string.Format(" (your Path of Valheiman level {0:0}; up to +{1:P0} at 100).", lvl, DamageAt100.Value)
                                   : string.Format(" (up to +{0:P0} at level 100).", DamageAt100.Value)));
            }
            // learning speed: shown when smart skills speed the skill up.
            if (spd)
            {
                float mul = SmartSkills.Multiplier(skills, t);
                // The line is added only above 1.01, so a multiplier of about 1 adds nothing.
                if (mul > 1.01f) lines.Add(string.Format("Smart skills: learns {0:0.##}x as fast now.", mul));
            }
            // Every added block opens with this color tag, and DialogPostfix searches for it to
            // strip an earlier block.
            return lines.Count == 0 ? "" : "<color=#9fd8ff>" + string.Join("\n", lines) + "</color>";
        }

        // --- The skills dialog ------------------------------------------------------------------------------------------
        private static void DialogPostfix(SkillsDialog __instance, Player __0)
        {
            try
            {
                Skills skills = __0 != null ? __0.GetSkills() : null;
                if (skills == null) return;
                List<Skills.Skill> list = skills.GetSkillList();
                // m_elements is read by its field name; if it comes back null the tooltips stay as
                // they are.
                List<GameObject> elements = Fast.Field<List<GameObject>>(__instance, "m_elements");
                if (elements == null || list == null) return;
                // The skill is found by the name shown in the row, as the rows need not be in the list's order;
                // the index is the fallback.
                for (int i = 0; i < elements.Count; i++)
                {
                    GameObject el = elements[i];
                    if (el == null) continue;
                    Skills.Skill s = Match(el, list, i);
                    if (s == null || s.m_info == null) continue;
                    // learning is true here, so the window also shows the learning speed.
                    string add = Describe(skills, s.m_info.m_skill, true);
                    foreach (UITooltip ui in el.GetComponentsInChildren<UITooltip>(true))
                    {
                        string cur = ui.m_text ?? "";
                        // A block added on an earlier Setup is cut off first, so reopening the
                        // window replaces the text instead of stacking it.
                        int cut = cur.IndexOf("\n\n<color=#9fd8ff>", StringComparison.Ordinal);
                        if (cut >= 0) cur = cur.Substring(0, cut);
                        // With nothing to add, the row keeps only the game's text.
                        ui.m_text = add.Length == 0 ? cur : cur + "\n\n" + add;
                    }
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("SkillStrength: skills window: " + e.Message); }
        }

        /// <summary>
        /// Returns the skill whose localized "$skill_" name equals the row's text, ignoring case
        /// and outer spaces. Otherwise it returns the one at the row's index, or null when that
        /// index is out of range.
        /// </summary>
        private static Skills.Skill Match(GameObject row, List<Skills.Skill> list, int index)
        {
            string shown = null;
            Transform name = ThorStoreTabs.Find(row.transform, "name");
            if (name != null) shown = ThorStoreTabs.GetText(name);
            if (!string.IsNullOrEmpty(shown))
                foreach (Skills.Skill s in list)
                    if (s != null && s.m_info != null && string.Equals(Vault.Localize("$skill_" + s.m_info.m_skill.ToString().ToLowerInvariant()),
                                                                       shown.Trim(), StringComparison.OrdinalIgnoreCase)) return s;
            return index >= 0 && index < list.Count ? list[index] : null;
        }

        // --- Weapon and tool tooltips ---------------------------------------------------------------------------------
        // The item is the first argument of type ItemDrop.ItemData.
        private static void ItemTooltipPostfix(object[] __args, ref string __result)
        {
            // With no ItemData among the arguments, null is passed on and the tooltip stays
            // unchanged.
            ItemTooltipPostfixFor(__args != null ? Array.Find(__args, a => a is ItemDrop.ItemData) as ItemDrop.ItemData : null, ref __result);
        }
        // the variants with the item as their first parameter.
        private static void ItemTooltipPostfix0(ItemDrop.ItemData __0, ref string __result) { ItemTooltipPostfixFor(__0, ref __result); }
        private static void ItemTooltipPostfixFor(ItemDrop.ItemData item, ref string __result)
        {
            try
            {
                if (!Active) return;                                    // with no effect: the game's tooltip as it is
                Player player = Player.m_localPlayer;
                // Without a local player there is no level to show.
                if (item == null || item.m_shared == null || player == null) return;
                Skills.SkillType type = item.m_shared.m_skillType;
                if (!Hitting.Contains(type)) return;
                // Only weapons, hands, tools and torches get the line; other item types carrying a
                // hitting skill are skipped.
                switch (item.m_shared.m_itemType)
                {
                    case ItemDrop.ItemData.ItemType.OneHandedWeapon: case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                    case ItemDrop.ItemData.ItemType.Hands: case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    case ItemDrop.ItemData.ItemType.Tool: case ItemDrop.ItemData.ItemType.Torch: break;
                    default: return;
                }
                // learning is false, so item tooltips show strength and damage but never learning
                // speed.
                string add = Describe(player.GetSkills(), type, false);
                if (add.Length == 0) return;
                // The header shows the skill's localized name and its level rounded to a whole
                // number.
                __result = __result + string.Format("\n<color=#9fd8ff>Your {0} {1:0}:</color>\n",
                                                    Vault.Localize("$skill_" + type.ToString().ToLowerInvariant()),
                                                    EffectiveLevel(player.GetSkills(), type)) + add;
            }
            catch { }
        }
    }

    // --- Smart skills -----------------------------------------------------------------------------------------------------
    // Every raise of a skill gets a factor: CatchUpPer10 per 10 levels the skill is behind your best (at most
    // MaxCatchUp), BodyMultiplier for the body skills, AllMultiplier for all of them. Only the rate changes.
    internal static class SmartSkills
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> CatchUpPer10;
        internal static ConfigEntry<float> MaxCatchUp;
        internal static ConfigEntry<float> BodyMultiplier;
        internal static ConfigEntry<float> AllMultiplier;
        internal static ConfigEntry<string> BodySkills;

        public static void Apply(Harmony h)
        {
            ConfigFile c = BrareViaPlugin.Instance.Config;
            Enabled = c.Bind("SmartSkills", "Enabled", true, EternalLocalization.ConfigText("Smart skills: lagging skills catch up faster, body skills (running, jumping, ...) learn faster from use."));
            CatchUpPer10 = c.Bind("SmartSkills", "CatchUpPer10", 0.5f, new ConfigDescription(EternalLocalization.ConfigText("Extra learning speed per 10 levels a skill is behind your best skill (0.5: 20 levels behind = 2x, 40 behind = 3x)."), new AcceptableValueRange<float>(0f, 5f)));
            MaxCatchUp = c.Bind("SmartSkills", "MaxCatchUp", 5f, new ConfigDescription(EternalLocalization.ConfigText("Most a lagging skill's learning is sped up by catching up (5 = five times as fast)."), new AcceptableValueRange<float>(1f, 20f)));
            BodySkills = c.Bind("SmartSkills", "BodySkills", "Run,Jump,Swim,Sneak,Ride", EternalLocalization.ConfigText("Body skills that learn BodyMultiplier times as fast from use (the game's skill names, commas)."));
            BodyMultiplier = c.Bind("SmartSkills", "BodyMultiplier", 3f, new ConfigDescription(EternalLocalization.ConfigText("How many times as fast the body skills learn (1 = as in the game)."), new AcceptableValueRange<float>(1f, 20f)));
            AllMultiplier = c.Bind("SmartSkills", "AllMultiplier", 1f, new ConfigDescription(EternalLocalization.ConfigText("Every skill learns this many times as fast (1 = as in the game)."), new AcceptableValueRange<float>(0.1f, 20f)));

            // As a prefix with a ref factor, the scaling happens before the game uses the factor.
            MethodInfo raise = AccessTools.Method(typeof(Skills), "RaiseSkill");
            if (raise == null)
            {
                BrareViaPlugin.Log.LogWarning("SmartSkills: Skills.RaiseSkill not found; smart skills are off.");
                return;
            }
            h.SafePatch(raise, prefix: new HarmonyMethod(typeof(SmartSkills), nameof(RaisePrefix)));
        }

        // the levels (and the highest of them), cached briefly: RaiseSkill is called for every kind of gain, GetSkillList
        // builds a list; the highest is a little stale - which only changes the bonus marginally.
        private static float _bestAt = -99f;
        private static readonly Dictionary<Skills.SkillType, float> _levels = new Dictionary<Skills.SkillType, float>();
        private static readonly HashSet<Skills.SkillType> _body = new HashSet<Skills.SkillType>();

        private static void Refresh(Skills skills)
        {
            // The cache holds one Skills object for 2 seconds; a different Skills object refills
            // it at once.
            if (ReferenceEquals(skills, _for) && Time.time - _bestAt < 2f) return;
            // The best starts at 0, so a list with only negative levels leaves it at 0.
            _for = skills; _bestAt = Time.time; _levels.Clear(); _best = 0f;
            foreach (Skills.Skill s in skills.GetSkillList())
                if (s != null && s.m_info != null) { _levels[s.m_info.m_skill] = s.m_level; if (s.m_level > _best) _best = s.m_level; }
        }
        private static Skills _for;
        private static float _best;
        private static string _bodyFrom;

        private static bool IsBody(Skills.SkillType t)
        {
            string b = BodySkills.Value ?? "";
            // Parsed again only when the setting's text changes; unknown names are dropped.
            if (b != _bodyFrom) { _bodyFrom = b; _body.Clear(); foreach (string s in b.Split(',')) { Skills.SkillType v; if (Enum.TryParse(s.Trim(), true, out v)) _body.Add(v); } }
            return _body.Contains(t);
        }

        // the extra speed for the skill: catching up x body bonus x the overall one; 1 with the option off.
        internal static float Multiplier(Skills skills, Skills.SkillType type)
        {
            if (!Enabled.Value || skills == null) return 1f;
            Refresh(skills);
            // A skill missing from the list counts as level 0, so it lags by the full best level.
            float lvl; _levels.TryGetValue(type, out lvl);
            float behind = Mathf.Max(0f, _best - lvl);
            // Example: best 60, skill 20, CatchUpPer10 0.5. Being 40 behind gives 1 + 0.5 x 4 = 3,
            // which is under the MaxCatchUp cap of 5. The cap is kept at 1 or more so the clamp's
            // bounds never cross.
            float catchUp = Mathf.Clamp(1f + CatchUpPer10.Value * behind / 10f, 1f, Mathf.Max(1f, MaxCatchUp.Value));
            float body = IsBody(type) ? Mathf.Max(1f, BodyMultiplier.Value) : 1f;
            // With a body bonus of 3, that example gives 3 x 3 x 1 = 9. AllMultiplier never counts
            // below 0.1.
            return catchUp * body * Mathf.Max(0.1f, AllMultiplier.Value);
        }

        // scales the raise factor of every skill (not None, not All) by its multiplier.
        private static void RaisePrefix(Skills __instance, Skills.SkillType skillType, ref float factor)
        {
            try
            {
                // Harmony binds skillType and factor by the game's parameter names. Factors of 0
                // or below, None and All pass through unchanged.
                if (factor <= 0f || skillType == Skills.SkillType.None || skillType == Skills.SkillType.All) return;
                factor *= Multiplier(__instance, skillType);
                // Min keeps an older stamp. Pulling it 1.5 s back makes Refresh measure again
                // after 0.5 s: a gain at 10 s re-measures from 10.5 s.
                if (factor > 0f) _bestAt = Mathf.Min(_bestAt, Time.time - 1.5f);   // a gain: re-measure the best skill within a few seconds
            }
            catch { }
        }
    }
}
