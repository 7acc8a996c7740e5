/*
 * Turns owned skill-tree nodes into live combat effects. Refresh parses the player's saved node
 * string into a cached id set, which Has and Chain query. Scan samples nearby hostiles at most
 * once a second for the combat checks. Dealt, TakenKeep and the factor methods return multipliers
 * or edit a HitData that their callers apply. Apply installs four Harmony patches whose prefixes
 * rewrite the cost argument and whose postfixes set timers that the speed and regeneration factors
 * read. Init must run first: until the config entries exist, every effect returns its neutral
 * value. All cached state is static and shared by whatever player is passed in.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // Skill-tree nodes whose tips promise an effect (critical hits, focus fire, stamina and eitr
    // recovery, lifesteal...) carry it out here. Where a game method needed a patch the effect lives
    // in a small prefix or postfix below; where the game already has a hook (damage, speed,
    // regeneration) the effect is added to that hook.
    //
    // Every effect is guarded: if a reflected name is missing the effect is switched off and the
    // plain bonuses remain. Damage effects multiply the damage already computed, stamina and eitr
    // cost reductions apply at the call, and effect-spawned hits are not fed back through the
    // damage hook.
    internal static class NodeEffects
    {
        /// <summary>
        /// Nearly every effect checks this entry for null and false first, so before Init runs the
        /// effects return 1, 0 or false. The eitr pause in UseEitrPrefix ignores it.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        // Mage damage nodes apply to any held weapon, not only staffs.
        internal static ConfigEntry<bool> MageAnyWeapon;
        // Elemental spells only fire when the equipped weapon itself has the element.
        internal static ConfigEntry<bool> ElementNeedsWeapon;
        // Chain power: each ability gains ChainPerNode from each earlier node in its lane, plus a
        // small bonus per stat-lane node, capped at ChainMax per ability.
        internal static ConfigEntry<float> ChainPerNode;
        internal static ConfigEntry<float> ChainPerStatNode;
        internal static ConfigEntry<float> ChainMax;
        // Eitr is refilled like stamina: while any Mage node is owned, an empty pool refills about
        // as fast as an empty stamina bar does. 0 = off.
        internal static ConfigEntry<float> EitrRefill;
        // Eitr regeneration pauses for this many seconds after each spend.
        internal static ConfigEntry<float> EitrPause;
        // Recursion guard: effect-spawned damage and casts are not fed back through this method.
        static bool _chaining;
        /// <summary>
        /// Both are resolved lazily. If the lookup finds nothing, the field stays null and the
        /// search is repeated on the next call.
        /// </summary>
        static MethodInfo _addSe, _drawing;
        /// <summary>
        /// A Time.time deadline that UseEitrPrefix sets and EitrPaused reads.
        /// </summary>
        static float _eitrPauseUntil;
        /// <summary>
        /// _dodgeUntil is set 4 s after a dodge and _speedUntil 3 s after a hit. _lastTargetId and
        /// _lastTargetAt record the most recent target that Dealt processed, for the 6 s focus-fire
        /// window.
        /// </summary>
        static float _dodgeUntil, _speedUntil, _lastTargetAt;
        static int _lastTargetId;

        /// <summary>
        /// Binds every option under the "NodeEffects" section. The AcceptableValueRange bounds
        /// clamp the float options, for example EitrPause to 0–15 s.
        /// </summary>
        internal static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("NodeEffects", "Enabled", true,
                EternalLocalization.ConfigText("Skill-tree nodes whose tip promises an effect (critical hits, focus fire, out-of-combat speed, dodge windows, lifesteal, stagger resistance...) really do it. Off: they only give their plain stat bonuses."));
            MageAnyWeapon = cfg.Bind("NodeEffects", "MageNodesAnyWeapon", true,
                EternalLocalization.ConfigText("(not compiled, untested) The Mage's damage nodes work with every weapon, not only staffs: the spells that cast alongside an attack (Storm Call, Wildfire, Earth Shatter), the hit effects (Stone Root, Cold Wind, Tempest, Ghost Roots, Rootstorm) and the elemental damage bonus (it also adds to a weapon's blunt, slash and pierce). Off = staffs only, as before."));
            ElementNeedsWeapon = cfg.Bind("NodeEffects", "ElementNeedsWeaponElement", true,
                EternalLocalization.ConfigText("(not compiled, untested) The Mage's elemental spells (Storm Call: lightning, Wildfire: fire) only work while the weapon you hold already has that element, its own, from Path of Valheiman or from an Eternal stone or affix. Without it they are not cast and use no cooldown, so no elemental damage is added where there is none. Off: they work with any weapon."));
            EitrRefill = cfg.Bind("NodeEffects", "MageEitrRefillSpeed", 1f,
                new ConfigDescription(EternalLocalization.ConfigText("Mages (anyone with a Mage node) get their Eitr back about as fast as the other archetypes get their stamina back: an empty Eitr pool refills in the time an empty stamina bar takes. 1 = as fast as stamina, 2 = twice as fast, 0 = off (the game's own Eitr regeneration)."), new AcceptableValueRange<float>(0f, 5f)));
            EitrPause = cfg.Bind("NodeEffects", "EitrPauseSeconds", 3f,
                new ConfigDescription(EternalLocalization.ConfigText("Eitr does not regenerate while you are using it: after every Eitr spend (staff attack, Mage passive spell) it stays paused for this many seconds. 0 = no pause (the game's own behaviour)."), new AcceptableValueRange<float>(0f, 15f)));
            ChainPerNode = cfg.Bind("NodeEffects", "ChainPerEarlierNode", 0.04f,
                new ConfigDescription(EternalLocalization.ConfigText("Each node you own before an ability in its lane makes that ability this much stronger (0.04 = +4%): damage, healing and, for buffs, duration."), new AcceptableValueRange<float>(0f, 0.5f)));
            ChainPerStatNode = cfg.Bind("NodeEffects", "ChainPerStatNode", 0.015f,
                new ConfigDescription(EternalLocalization.ConfigText("Each stat-lane node you own in the same archetype adds this much to all its abilities too."), new AcceptableValueRange<float>(0f, 0.2f)));
            ChainMax = cfg.Bind("NodeEffects", "ChainMax", 0.75f,
                new ConfigDescription(EternalLocalization.ConfigText("The most the chain can add to one ability (0.75 = +75%)."), new AcceptableValueRange<float>(0f, 5f)));
        }

        // Owned node ids, parsed once per change of the player's saved tree string (the effects run
        // per hit and per frame).
        static string _raw;
        /// <summary>
        /// Reads the player's custom data under "eternal_skilltree_nodes". Any exception leaves raw
        /// null, which empties the set. String == compares by value, so the set is parsed again
        /// only when the saved text changes. Example: " 0_b30,1_b00,,2_b41" gives {0_b30, 1_b00,
        /// 2_b41} and sets _anyMage. The cache holds one player's nodes, so switching between
        /// players with different trees triggers a parse on each switch.
        /// </summary>
        static void Refresh(Player p)
        {
            string raw = null;
            try { if (p != null && p.m_customData != null) p.m_customData.TryGetValue("eternal_skilltree_nodes", out raw); }
            catch { }
            if (raw == _raw || raw == _raw) return;
            _raw = raw;
            _owned.Clear();
            _anyMage = false;
            // A missing or empty string leaves nothing owned and _anyMage false.
            if (string.IsNullOrEmpty(raw)) return;
            foreach (string e in raw.Split(','))
            {
                string id = e.Trim();
                if (id.Length == 0) continue;
                _owned.Add(id);
                // Any id in class 0 sets _anyMage, which EitrFloor requires before it returns
                // anything.
                if (id.StartsWith("0_")) _anyMage = true;
            }
        }
        static readonly HashSet<string> _owned = new HashSet<string>();
        static bool _anyMage;

        /// <summary>
        /// Stored ids have the form class number, underscore, node id: class 1 with "b00" is looked
        /// up as "1_b00". Refresh runs first, so every caller sees the current tree.
        /// </summary>
        internal static bool Has(Player p, int cls, string id)
        {
            if (p == null) return false;
            Refresh(p);
            return _owned.Contains(cls + "_" + id);
        }

        // --- Chain power ---
        // A node id is "b" + lane + slot. An ability gains from the nodes before it in its lane; a
        // lane's first node gains from the later ones instead, twice for those that repeat its
        // damage. Owned nodes of the stat lanes (3 to 8, other than its own) add a smaller share.
        internal static float Chain(Player p, int cls, string node)
        {
            // Lane and slot are the second and third characters read as single digits. Example:
            // "b23" with b20 and b22 owned, plus three owned nodes in other stat lanes, gives
            // 2·0.04 + 3·0.015 = 0.125. A slot-0 node instead counts slots 1–4, two each where
            // BranchPerks.RepeatsDamage is true. The result is an added fraction, capped at
            // ChainMax and 0 when disabled or on error.
            try
            {
                if (Enabled == null || !Enabled.Value || p == null || node == null || node.Length < 3) return 0f;
                Refresh(p);
                int lane = node[1] - '0';
                int slot = node[2] - '0';
                int earlier = 0;
                if (slot == 0)
                {
                    for (int k = 1; k < 5; k++)
                        if (_owned.Contains(cls + "_b" + lane + k))
                            earlier += BranchPerks.RepeatsDamage(cls, lane, k) ? 2 : 1;
                }
                else
                {
                    for (int k = 0; k < slot; k++)
                        if (_owned.Contains(cls + "_b" + lane + k)) earlier++;
                }
                int stat = 0;
                // Stat lanes 3 to 8 have five slots each. The ability's own lane is skipped so its
                // nodes are not counted twice.
                for (int l = 3; l <= 8; l++)
                {
                    if (l == lane) continue;
                    for (int k = 0; k < 5; k++)
                        if (_owned.Contains(cls + "_b" + l + k)) stat++;
                }
                return Mathf.Min(ChainMax.Value, earlier * ChainPerNode.Value + stat * ChainPerStatNode.Value);
            }
            catch { return 0f; }
        }

        // Combat awareness, sampled at most once a second: a hostile within 40 m means in combat;
        // those within 8 m are counted.
        static float _nearest = float.MaxValue, _nextScan, _combatSince = -999f, _lastCombat = -999f;
        static int _near8;
        /// <summary>
        /// Throttled by _nextScan, so the results can be up to one second old. Dead characters,
        /// players, tamed creatures, player-faction characters and those Factions.Spares accepts
        /// are ignored.
        /// </summary>
        static void Scan(Player me)
        {
            if (Time.time < _nextScan) return;
            _nextScan = Time.time + 1f;
            float near = float.MaxValue;
            int within8 = 0;
            try
            {
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c == me || c.IsDead() || c.IsPlayer() || c.IsTamed()
                        || Factions.Spares(c) ||c.GetFaction() == Character.Faction.Players)
                        continue;
                    float d = Vector3.Distance(me.transform.position, c.transform.position);
                    if (d < near) near = d;
                    if (d <= 8f) within8++;
                }
            }
            catch { }
            // If the loop throws partway, the values counted so far are still stored.
            _nearest = near;
            _near8 = within8;
            // _combatSince resets only after more than 12 s without a hostile within 40 m, so
            // short gaps keep the fight timer running. Example: a hostile first appears at t=100,
            // so CombatSeconds reads 10 at t=110.
            if (near <= 40f) { if (Time.time - _lastCombat > 12f) _combatSince = Time.time; _lastCombat = Time.time; }
        }
        static bool InCombat(Player me) { Scan(me); return _nearest <= 40f; }
        internal static bool EnemyNear(Player me)
        {
            try { return me != null && InCombat(me); } catch { return false; }
        }
        /// <summary>
        /// Returns 0 outside combat, otherwise the seconds since _combatSince.
        /// </summary>
        static float CombatSeconds(Player me) { Scan(me); return _nearest <= 40f ? Time.time - _combatSince : 0f; }

        // The hit's skill decides whether it is ranged or melee.
        static bool Ranged(HitData h)
        { return h.m_skill == Skills.SkillType.Bows || h.m_skill == Skills.SkillType.Crossbows; }
        /// <summary>
        /// Skills outside both lists, such as ElementalMagic or None, are neither melee nor ranged,
        /// so their hits skip both groups of bonuses.
        /// </summary>
        static bool Melee(HitData h)
        {
            Skills.SkillType s = h.m_skill;
            return s == Skills.SkillType.Swords || s == Skills.SkillType.Knives || s == Skills.SkillType.Axes
                || s == Skills.SkillType.Clubs || s == Skills.SkillType.Spears || s == Skills.SkillType.Polearms
                || s == Skills.SkillType.Unarmed;
        }

        /// <summary>Damage a player's hit deals: bonuses derived from the hit, the target and the
        /// owned nodes, applied as one multiplier to every damage type.</summary>
        internal static void Dealt(Player me, Character target, HitData hit, ref HitData.DamageTypes d)
        {
            // Any failure is logged at debug level and leaves d unchanged. _chaining makes hits
            // spawned by Splash or Gust return at once.
            try
            {
                if (Enabled == null || !Enabled.Value || _chaining || me == null || target == null
                    || target == me || hit == null) return;
                // Players and tamed creatures as targets receive no bonuses.
                if (target.IsPlayer() || target.IsTamed()) return;
                // Any skill-based hit by the local player counts as an attack for the active abilities.
                if (me == Player.m_localPlayer && hit.m_skill != Skills.SkillType.None)
                    EternalActiveAbilities.MarkAttack();
                Refresh(me);
                // magic is true for ElementalMagic hits, or for any hit with a skill when
                // MageAnyWeapon is on.
                bool ranged = Ranged(hit), melee = Melee(hit);
                bool magic = hit.m_skill == Skills.SkillType.ElementalMagic
                             || (MageAnyWeapon != null && MageAnyWeapon.Value && hit.m_skill != Skills.SkillType.None);
                // With the option on, the Mage's element conditions hold for any weapon.
                bool anyWeapon = MageAnyWeapon != null && MageAnyWeapon.Value;
                // The target's health as a fraction from 0 to 1, taken before this hit lands.
                float hp = target.GetHealthPercentage();
                float mult = 1f;

                float dist = Vector3.Distance(me.transform.position, target.transform.position);
                float spd = me.GetVelocity().magnitude;
                // Critical hits: each owned node adds to the chance of a 1.5x hit.
                float drop = (Has(me, 1, "b00") ? 0.08f : 0f)
                    + (Has(me, 1, "b70") ? 0.06f : 0f)
                    + (Has(me, 1, "b73") ? 0.03f : 0f);
                // The chances add up to at most 17%. For example, b00 and b70 together give a 14%
                // chance of 1.5x.
                if (drop > 0f && UnityEngine.Random.value < drop) mult *= 1.5f;
                int id = target.GetInstanceID();
                // Tracking is updated on every hit, whether or not the node is owned. Hitting a
                // different target breaks the streak. Example: hits on the same target at t=10 and
                // t=14 make the second 1.1x.
                if (Has(me, 1, "b02") && id == _lastTargetId && Time.time - _lastTargetAt < 6f) mult *= 1.1f;
                _lastTargetId = id; _lastTargetAt = Time.time;
                if (Has(me, 1, "b11"))
                {
                    BaseAI ai = target.GetComponent<BaseAI>();
                    if (ai != null && !ai.IsAlerted()) mult *= 1.2f;
                }
                // Melee within 3.5 m: 1.2x below 25% target health, otherwise 1.08x.
                if (melee && dist < 3.5f && Has(me, 1, "b31")) mult *= hp < 0.25f ? 1.2f : 1.08f;
                if (hp < 0.3f && Has(me, 1, "b52")) mult *= 1.15f;
                if (hp < 0.3f && Has(me, 1, "b53")) mult *= 1.1f;
                if (ranged)
                {
                    if (Has(me, 1, "b50") && spd < 0.6f) mult *= 1.08f;
                    if (Has(me, 1, "b51") && dist >= 30f) mult *= 1.1f;
                    if (Has(me, 1, "b33") && spd > 3f) mult *= 1.1f;
                    if (Has(me, 1, "b72") && ClearLine(me, target)) mult *= 1.08f;
                }
                // Any processed hit opens the 3 s window that adds 0.08 in SpeedFactor.
                if (Has(me, 1, "b32")) _speedUntil = Time.time + 3f;

                if (melee)
                {
                    if (hp < 0.7f && Has(me, 2, "b02")) mult *= 1.1f;
                    if (_near8 >= 2 && Has(me, 2, "b30")) mult *= 1.06f;
                    // Stagger changes are written into the HitData itself, so they outlast this
                    // call.
                    if (spd > 4f && Has(me, 2, "b31")) { mult *= 1.06f; hit.m_staggerMultiplier *= 1.3f; }
                    if (hit.m_skill == Skills.SkillType.Spears || hit.m_skill == Skills.SkillType.Polearms)
                    {
                        if (Has(me, 2, "b33")) mult *= 1.08f;
                    }
                    if (Has(me, 2, "b43") && HasStatus(target)) mult *= 1.1f;
                    if (Has(me, 2, "b50")) mult *= 1.05f;
                    if (_near8 >= 2 && Has(me, 2, "b34")) mult *= 1.05f;
                    if (Has(me, 2, "b53")) mult *= 1.04f;
                    if (InCombat(me))
                    {
                        if (Has(me, 2, "b51")) mult *= 1.05f;
                        if (Has(me, 2, "b72") && CombatSeconds(me) > 10f) mult *= 1.06f;
                    }
                    // The hit counts as blunt-heavy when blunt is more than half of the total.
                    float t = d.GetTotalDamage();
                    if (t > 0.1f && d.m_blunt / t > 0.5f)
                    {
                        if (Has(me, 2, "b52")) { mult *= 1.08f; hit.m_staggerMultiplier *= 1.25f; }
                        if (Has(me, 2, "b71")) hit.m_staggerMultiplier *= 1.25f;
                    }
                }

                if (magic)
                {
                    // With anyWeapon on, the element checks are skipped and every magic hit
                    // qualifies for these procs.
                    if ((anyWeapon || d.m_blunt > 0.1f) && Has(me, 0, "b30")) { mult *= 1.1f; hit.m_staggerMultiplier *= 1.25f; }
                    if ((anyWeapon || d.m_frost > 0.1f) && Has(me, 0, "b42") && UnityEngine.Random.value < 0.15f) Chill(target);
                    if ((anyWeapon || d.m_lightning > 0.1f) && Has(me, 0, "b51") && UnityEngine.Random.value < 0.12f) Splash(me, target, hit, d, 0.4f, true);
                    if ((anyWeapon || d.m_spirit > 0.1f) && Has(me, 0, "b72") && UnityEngine.Random.value < 0.10f) Chill(target);
                    if (Has(me, 0, "b73") && UnityEngine.Random.value < 0.05f) Splash(me, target, hit, d, 0.3f, false);
                }

                // The multipliers compound: a crit with focus fire gives 1.5·1.1 = 1.65. All ten
                // damage types are scaled alike, and values at or below 1.001 leave d untouched.
                if (mult > 1.001f)
                {
                    d.m_blunt *= mult; d.m_slash *= mult; d.m_pierce *= mult; d.m_chop *= mult;
                    d.m_pickaxe *= mult; d.m_fire *= mult; d.m_frost *= mult; d.m_lightning *= mult;
                    d.m_poison *= mult; d.m_spirit *= mult;
                }
                // Lifesteal uses the damage after the multiplier: 2% or 4%, capped at 8 HP, and
                // heals under 0.5 are skipped. Example: 150 damage at 4% heals 6, while 300 would
                // give 12 and is capped to 8.
                if (melee)
                {
                    float ls = (Has(me, 2, "b41") ? 0.02f : 0f) + (Has(me, 2, "b44") ? 0.02f : 0f);
                    if (ls > 0f)
                    {
                        float heal = Mathf.Min(8f, d.GetTotalDamage() * ls);
                        if (heal >= 0.5f) me.Heal(heal, false);
                    }
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("Node effects (dealt) skipped: " + e.Message); }
        }

        /// <summary>
        /// The layers treated as blocking for ClearLine.
        /// </summary>
        static readonly int Mask = LayerMask.GetMask("Default", "static_solid", "terrain", "Default_small");
        /// <summary>
        /// Casts from 1.6 m above the player to 1 m above the target. Any collider on the masked
        /// layers blocks the line, and an exception counts as blocked.
        /// </summary>
        static bool ClearLine(Player me, Character target)
        {
            try
            {
                Vector3 a = me.transform.position + Vector3.up * 1.6f;
                Vector3 b = target.transform.position + Vector3.up * 1f;
                return !Physics.Linecast(a, b, Mask);
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads the status-effect collection stored in the SEMan field "m_statusEffects". Any
        /// entry at all counts, and failure counts as none.
        /// </summary>
        static bool HasStatus(Character c)
        {
            try
            {
                System.Collections.ICollection list = Fast.Field<System.Collections.ICollection>(c.GetSEMan(), "m_statusEffects");
                return list != null && list.Count > 0;
            }
            catch { return false; }
        }

        // Chill: the game's own frost status, added by its name hash.
        static void Chill(Character target)
        {
            // Uses the first public AddStatusEffect overload whose first parameter is an int name
            // hash.
            try
            {
                SEMan sem = target.GetSEMan();
                if (sem == null) return;
                if (_addSe == null)
                    foreach (MethodInfo m in typeof(SEMan).GetMethods(BindingFlags.Instance | BindingFlags.Public))
                        if (m.Name == "AddStatusEffect" && m.GetParameters().Length >= 1 && m.GetParameters()[0].ParameterType == typeof(int)) { _addSe = m; break; }
                if (_addSe == null) return;
                ParameterInfo[] ps = _addSe.GetParameters();
                object[] args = new object[ps.Length];
                args[0] = "Frost".GetStableHashCode();
                // The remaining parameters take their declared defaults, otherwise a zeroed value
                // type or null.
                for (int i = 1; i < ps.Length; i++) args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : (ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null);
                _addSe.Invoke(sem, args);
            }
            catch { }
        }

        // One extra hit of a share of the elemental damage (lightning only, or every element),
        // aimed at the nearest other hostile within 6 m.
        static void Splash(Player me, Character first, HitData src, HitData.DamageTypes d, float share, bool lightningOnly)
        {
            // best starts at 6, so only hostiles strictly closer than 6 m to the first target can
            // be picked, and the nearest of them wins.
            Character pick = null; float best = 6f;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == first || c == me || c.IsDead() || c.IsPlayer() || c.IsTamed()
                    || c.GetFaction() == Character.Faction.Players || Factions.Spares(c)) continue;
                float d2 = Vector3.Distance(first.transform.position, c.transform.position);
                if (d2 < best) { best = d2; pick = c; }
            }
            if (pick == null) return;
            HitData h = new HitData();
            // d is the damage before this hit's multiplier, because Splash runs before the
            // multiplier is applied. Example: 50 lightning at a 0.4 share deals 20.
            h.m_damage.m_lightning = d.m_lightning * share;
            if (!lightningOnly)
            {
                h.m_damage.m_fire = d.m_fire * share; h.m_damage.m_frost = d.m_frost * share;
                h.m_damage.m_poison = d.m_poison * share; h.m_damage.m_spirit = d.m_spirit * share;
            }
            h.m_point = pick.GetCenterPoint();
            h.m_dir = (pick.transform.position - first.transform.position).normalized;
            h.m_skill = src.m_skill;
            h.SetAttacker(me);
            // While the flag is set, Dealt ignores the spawned hit. The finally block clears it
            // even if Damage throws.
            _chaining = true;
            try { pick.Damage(h); }
            finally { _chaining = false; }
        }

        /// <summary>
        /// Pushes hostiles within 4 m away from the player with force 40. The hit carries no damage
        /// and cannot be blocked or dodged. The flag covers the whole loop.
        /// </summary>
        static void Gust(Player me)
        {
            _chaining = true;
            try
            {
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c == me || c.IsDead() || c.IsPlayer() || c.IsTamed()
                        || c.GetFaction() == Character.Faction.Players || Factions.Spares(c)
                        || Vector3.Distance(me.transform.position, c.transform.position) > 4f) continue;
                    HitData h = new HitData();
                    h.m_pushForce = 40f;
                    h.m_dir = (c.transform.position - me.transform.position).normalized;
                    h.m_point = c.GetCenterPoint();
                    h.m_blockable = false;
                    h.m_dodgeable = false;
                    h.SetAttacker(me);
                    c.Damage(h);
                }
            }
            finally { _chaining = false; }
        }

        /// <summary>Damage a player takes: resistances by the hit's damage mix, a chance to evade
        /// it, a small gust proc. The returned fraction is applied to the finished hit.</summary>
        internal static float TakenKeep(Player me, HitData hit)
        {
            // Returns the fraction of damage to keep: 1 when disabled or on error, 0 on an evade.
            try
            {
                if (Enabled == null || !Enabled.Value || me == null || hit == null) return 1f;
                Refresh(me);
                // A 6% evade also zeroes the push and returns before any other effect, including
                // the gust.
                if (Has(me, 1, "b34") && UnityEngine.Random.value < 0.06f) { hit.m_pushForce = 0f; return 0f; }
                float keep = 1f;
                float t = hit.m_damage.GetTotalDamage();
                if (t > 0.1f)
                {
                    // Resistances scale with the damage mix. A purely physical hit with b32 keeps
                    // 0.95, while a half-physical hit keeps 0.975. All reductions multiply
                    // together.
                    float phys = (hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce) / t;
                    float elem = (hit.m_damage.m_fire + hit.m_damage.m_frost + hit.m_damage.m_lightning + hit.m_damage.m_poison + hit.m_damage.m_spirit) / t;
                    if (Has(me, 0, "b32")) keep *= 1f - 0.05f * phys;
                    if (Has(me, 0, "b71")) keep *= 1f - 0.05f * elem;
                }
                // Shield nodes only reduce damage while blocking.
                if (me.IsBlocking())
                {
                    if (Has(me, 0, "b33")) keep *= 0.94f;
                    if (Has(me, 2, "b60")) keep *= 0.92f;
                }
                if (Has(me, 2, "b62")) keep *= 0.97f;
                if (t > 0.1f)
                {
                    float phys = (hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce) / t;
                    if (Has(me, 1, "b43")) keep *= 1f - 0.06f * phys;
                    if (Has(me, 2, "b32")) keep *= 1f - 0.05f * phys;
                }
                if (me.GetHealthPercentage() < 0.35f && Has(me, 0, "b34")) keep *= 0.9f;
                if (me.IsBlocking() && Has(me, 2, "b83")) keep *= 0.95f;
                // Needs both the combat check and at least two hostiles within 8 m at the last
                // scan.
                if (InCombat(me) && _near8 >= 2 && Has(me, 2, "b34")) keep *= 0.95f;
                if (Has(me, 0, "b40") && UnityEngine.Random.value < 0.08f) Gust(me);
                // The push reduction is written into the hit and applies whatever keep turns out
                // to be.
                if (Has(me, 0, "b31")) hit.m_pushForce *= 0.75f;
                return keep;
            }
            catch { return 1f; }
        }

        // Stagger nodes: a chance to shrug off a stagger.
        internal static bool IgnoreStagger(Player me)
        {
            // The chances add, up to 32% with all three nodes.
            try
            {
                if (Enabled == null || !Enabled.Value || me == null) return false;
                float chance = (Has(me, 2, "b61") ? 0.12f : 0f) + (Has(me, 0, "b62") ? 0.10f : 0f)
                    + (Has(me, 2, "b81") ? 0.10f : 0f);
                return chance > 0f && UnityEngine.Random.value < chance;
            }
            catch { return false; }
        }

        internal static float SpeedFactor(Player me)
        {
            // The bonuses add to a base of 1. Example: sneaking with b80 inside the 3 s hit window
            // gives 1.23. In combat only b73 and the shield bonus from b01 can add.
            try
            {
                if (Enabled == null || !Enabled.Value || me == null) return 1f;
                Refresh(me);
                float f = 1f;
                if (Time.time < _speedUntil) f += 0.08f;
                if (Time.time < _dodgeUntil && Has(me, 0, "b41")) f += 0.06f;
                if (me.IsSneaking() && Has(me, 1, "b80")) f += 0.15f;
                if (!InCombat(me))
                {
                    if (Has(me, 1, "b42")) f += 0.03f;
                    if (Has(me, 1, "b60")) f += 0.03f;
                    if (Has(me, 1, "b63")) f += 0.04f;
                }
                else if (Has(me, 2, "b73"))
                    f += 0.03f;
                if (InCombat(me) && Has(me, 2, "b01"))
                {
                    ItemDrop.ItemData left = LeftHand(me);
                    // The shield bonus needs a shield in the left hand, read through LeftHand.
                    if (left != null && left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) f += 0.04f;
                }
                return f;
            }
            catch { return 1f; }
        }

        /// <summary>
        /// Resolved once when the class loads. If the field is missing, LeftHand returns null and
        /// the shield bonus is off.
        /// </summary>
        static readonly FieldInfo LeftItemField = AccessTools.Field(typeof(Humanoid), "m_leftItem");
        static ItemDrop.ItemData LeftHand(Player me)
        {
            try { return LeftItemField != null ? LeftItemField.GetValue(me) as ItemDrop.ItemData : null; }
            catch { return null; }
        }

        internal static float StaminaRegenFactor(Player me)
        {
            // The bonuses add to a base of 1. b82's bonus lasts for the 4 s after a dodge, and the
            // other b82 bonus applies below a quarter of maximum stamina.
            try
            {
                if (Enabled == null || !Enabled.Value || me == null) return 1f;
                Refresh(me);
                float f = 1f;
                if (Time.time < _dodgeUntil && Has(me, 1, "b82")) f += 0.4f;
                if (InCombat(me))
                {
                    if (Has(me, 2, "b51")) f += 0.15f;
                    if (Has(me, 2, "b53")) f += 0.1f;
                    if (Has(me, 2, "b73")) f += 0.1f;
                }
                else
                {
                    if (Has(me, 1, "b62")) f += 0.2f;
                    if (Has(me, 1, "b44")) f += 0.15f;
                }
                if (me.IsBlocking() && Has(me, 2, "b83")) f += 0.15f;
                if (Has(me, 2, "b82") && me.GetStamina() < me.GetMaxStamina() * 0.25f) f += 0.25f;
                // Standing still refills the pool a touch faster.
                if (Has(me, 0, "b31"))
                {
                    if (me.GetVelocity().magnitude < 0.3f) f += 0.1f;
                }
                return f;
            }
            catch { return 1f; }
        }

        internal static float HealthRegenFactor(Player me)
        {
            // Blocking with b63 doubles the factor. The out-of-combat bonuses can add up to 0.85
            // more.
            try
            {
                if (Enabled == null || !Enabled.Value || me == null) return 1f;
                Refresh(me);
                float f = 1f;
                if (me.IsBlocking() && Has(me, 2, "b63")) f += 1.0f;
                if (Has(me, 0, "b63") && me.GetHealthPercentage() < 0.5f) f += 0.2f;
                if (!InCombat(me))
                {
                    if (Has(me, 1, "b40")) f += 0.25f;
                    if (Has(me, 1, "b62")) f += 0.2f;
                    if (Has(me, 1, "b44")) f += 0.15f;
                    if (Has(me, 0, "b83")) f += 0.25f;
                }
                return f;
            }
            catch { return 1f; }
        }

        /// <summary>
        /// Tries a second field spelling if the first is missing. If neither field exists,
        /// EitrFloor returns 0.
        /// </summary>
        static readonly FieldInfo _eitrRegenF = AccessTools.Field(typeof(Player), "m_eitrRegen") ?? AccessTools.Field(typeof(Player), "m_eiterRegen");
        static readonly FieldInfo _stamRegenF = AccessTools.Field(typeof(Player), "m_staminaRegen");

        // Extra eitr per second while any Mage node is owned: an empty pool refills in the time an
        // empty stamina bar takes, times the option (capped at 20/s).
        internal static float EitrFloor(Player me)
        {
            // Example: max stamina 100 with regen 6 gives tStam ≈16.7 s. Max eitr 50 with regen 2
            // and the option at 1 then gives 50 / (16.7·2) = 1.5. The Mathf.Max keeps tStam at
            // least 5 s. Pools under 1 or regeneration under 0.01 return 0.
            try
            {
                if (Enabled == null || !Enabled.Value || EitrRefill == null || EitrRefill.Value <= 0f || me == null) return 0f;
                Refresh(me);
                if (!_anyMage || _eitrRegenF == null || _stamRegenF == null) return 0f;
                float maxEitr = me.GetMaxEitr(), maxStam = me.GetMaxStamina();
                float eRegen = Convert.ToSingle(_eitrRegenF.GetValue(me));
                float sRegen = Convert.ToSingle(_stamRegenF.GetValue(me));
                if (maxEitr < 1f || maxStam < 1f || eRegen < 0.01f || sRegen < 0.01f) return 0f;
                // Time for an empty stamina bar to fill, from the player's own pool and regeneration.
                float tStam = Mathf.Max(5f, maxStam / sRegen);
                return Mathf.Min(20f, maxEitr / (tStam * eRegen) * EitrRefill.Value);
            }
            catch { return 0f; }
        }

        // Eitr regenerates faster while standing still (collecting, between casts).
        internal static float EitrRegenFactor(Player me)
        {
            try
            {
                if (Enabled == null || !Enabled.Value || me == null) return 1f;
                Refresh(me);
                // 1.3 with b44 while moving slower than 0.3 m/s, otherwise 1.
                return Has(me, 0, "b44") && me.GetVelocity().magnitude < 0.3f ? 1.3f : 1f;
            }
            catch { return 1f; }
        }

        internal static float BlockFactor(Player me)
        {
            // A null player gets 1, because Has returns false for it.
            try { return Enabled != null && Enabled.Value && Has(me, 2, "b01") ? 1.08f : 1f; }
            catch { return 1f; }
        }

        static bool DrawingBow(Player me)
        {
            // Looked up by name, so a missing method only switches this check off.
            try
            {
                if (_drawing == null) _drawing = AccessTools.Method(typeof(Humanoid), "IsDrawingBow");
                // The result is cast to bool, so a lookup of something else fails and the catch
                // returns false.
                return _drawing != null && (bool)_drawing.Invoke(me, null);
            }
            catch { return false; }
        }

        // Stamina cost reductions: every use of stamina by the local player (swings, blocks,
        // climbing, jumping), scaled by the nodes owned.
        static void UseStaminaPrefix(Player __instance, ref float __0)
        {
            // __0 is UseStamina's cost argument, rewritten before the game method runs. Only the
            // local player's positive costs change. Factors multiply: b14 with b30 inside the
            // dodge window gives 0.92·0.8 = 0.736, so a cost of 20 becomes 14.72.
            try
            {
                if (Enabled == null || !Enabled.Value || __instance != Player.m_localPlayer || __0 <= 0f) return;
                Refresh(__instance);
                float f = 1f;
                if (Has(__instance, 1, "b14")) f *= 0.92f;
                if (Time.time < _dodgeUntil)
                {
                    if (Has(__instance, 1, "b30")) f *= 0.8f;
                    if (Has(__instance, 0, "b41")) f *= 0.8f;
                }
                // Drawing a bow: the draw-and-hold nodes cut its stamina cost.
                if (DrawingBow(__instance))
                {
                    // b71 and b73 together give 0.8·0.9 = 0.72.
                    if (Has(__instance, 1, "b71") || Has(__instance, 1, "b73")) { if (Has(__instance, 1, "b71")) f *= 0.8f; if (Has(__instance, 1, "b73")) f *= 0.9f; }
                }
                __0 = __0 * f;
            }
            catch { }
        }

        /// <summary>
        /// True only inside the window after a spend, and always false when the option is 0.
        /// </summary>
        internal static bool EitrPaused()
        {
            return EitrPause != null && EitrPause.Value > 0f && Time.time < _eitrPauseUntil;
        }

        // Every eitr spend of the local player pauses regeneration; the Mage node cuts the cost by 10%.
        static void UseEitrPrefix(Player __instance, ref float __0)
        {
            try
            {
                // The pause starts before the Enabled check, so it works even with node effects
                // switched off.
                if (__instance == Player.m_localPlayer && __0 > 0f && EitrPause != null && EitrPause.Value > 0f)
                    _eitrPauseUntil = Time.time + EitrPause.Value;
                if (Enabled == null || !Enabled.Value || __instance != Player.m_localPlayer || __0 <= 0f) return;
                // The cut applies to the spend that also started the pause.
                if (Has(__instance, 0, "b43")) __0 = __0 * 0.9f;
            }
            catch { }
        }

        static void DodgePostfix(Player __instance)
        {
            // Runs after the game's Dodge method and opens the 4 s dodge window for the local
            // player.
            try { if (__instance == Player.m_localPlayer) _dodgeUntil = Time.time + 4f; }
            catch { }
        }

        // The draw node makes the bow charge faster, capped at a full draw.
        static void DrawPostfix(Humanoid __instance, ref float __result)
        {
            try
            {
                // Example: a draw of 0.5 becomes 0.6, and 0.9 is capped at 1.0. Zero draws are
                // left as they are.
                if (Enabled == null || !Enabled.Value || __instance != Player.m_localPlayer || __result <= 0f) return;
                if (Has(__instance as Player, 1, "b03")) __result = Mathf.Min(1f, __result * 1.2f);
            }
            catch { }
        }

        internal static float HealMult(Player me)
        {
            if (Enabled == null || !Enabled.Value || me == null) return 1f;
            Refresh(me);
            // The bonuses add, up to 1.35.
            return 1f + (Has(me, 0, "b60") ? 0.10f : 0f) + (Has(me, 0, "b82") ? 0.15f : 0f) + (Has(me, 0, "b63") ? 0.10f : 0f);
        }

        internal static float SpiritDuration(Player me)
        {
            if (Enabled == null || !Enabled.Value || me == null) return 1f;
            Refresh(me);
            // The factors multiply: both nodes give 1.5·1.25 = 1.875.
            return (Has(me, 0, "b52") ? 1.5f : 1f) * (Has(me, 0, "b13") ? 1.25f : 1f);
        }

        internal static int SpiritLimit(Player me)
        {
            return 1000;
        }

        internal static float ScoutRange(Player me)
        {
            // 1.25 with b83, otherwise 1. A null player gets 1, because Has returns false for it.
            if (Enabled == null || !Enabled.Value || !Has(me, 1, "b83")) return 1f;
            return 1.25f;
        }

        static readonly FieldInfo _eitrF = AccessTools.Field(typeof(Player), "m_eitr");
        internal static void RestoreEitr(Player me, float amount)
        {
            // Adds amount to the private eitr field, capped at the maximum. Zero or negative
            // amounts and a missing field do nothing.
            try { if (_eitrF == null || amount <= 0f) return; float cur = (float)_eitrF.GetValue(me); _eitrF.SetValue(me, Mathf.Min(me.GetMaxEitr(), cur + amount)); }
            catch { }
        }

        internal static void Apply(Harmony h)
        {
            // Each patch is installed only if its method is found, and the count is logged. An
            // exception stops the remaining patches but keeps those already installed.
            int installed = 0;
            try
            {
                MethodInfo useStamina = AccessTools.Method(typeof(Player), "UseStamina");
                if (useStamina != null)
                {
                    HarmonyExtensions.SafePatch(h, useStamina, new HarmonyMethod(typeof(NodeEffects), "UseStaminaPrefix"), null, null, null);
                    installed++;
                }
                MethodInfo useEitr = AccessTools.Method(typeof(Player), "UseEitr");
                if (useEitr != null)
                {
                    HarmonyExtensions.SafePatch(h, useEitr, new HarmonyMethod(typeof(NodeEffects), "UseEitrPrefix"), null, null, null);
                    installed++;
                }
                MethodInfo dodge = AccessTools.Method(typeof(Player), "Dodge");
                if (dodge != null)
                {
                    HarmonyExtensions.SafePatch(h, dodge, null, new HarmonyMethod(typeof(NodeEffects), "DodgePostfix"), null, null);
                    installed++;
                }
                MethodInfo draw = AccessTools.Method(typeof(Humanoid), "GetAttackDrawPercentage");
                // The return type must be float, because DrawPostfix takes its result as a ref
                // float.
                if (draw != null && draw.ReturnType == typeof(float))
                {
                    HarmonyExtensions.SafePatch(h, draw, null, new HarmonyMethod(typeof(NodeEffects), "DrawPostfix"), null, null);
                    installed++;
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("NodeEffects could not patch everything: " + e.Message); }
            BrareViaPlugin.Log.LogInfo("NodeEffects: " + installed + " of 4 hooks installed (stamina, eitr, dodge, bow draw); damage, speed and regeneration use the existing hooks.");
        }
    }
}
