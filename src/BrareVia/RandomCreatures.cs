/*
 * Gives creatures near the local player random combat traits and keeps them consistent across
 * clients through values stored on each creature's ZDO. RandomCreatureManager.Tick scans
 * characters on a time budget. Only the owning client rolls a creature's traits, once, and writes
 * them as a comma-separated string. Every client that sees the creature then applies each trait's
 * local effect once per GameObject. RandomCreatureCombat's Harmony patches read the same stored
 * traits at hit and death time, and Tick also drives its stored weapon choice, while
 * RandomCreatureAI scales attack intervals for the two style traits. Most game members are reached
 * by reflection, and a failing step is logged or swallowed rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// Local movement-style profile for roaming world creatures. Each client only changes the creature
    /// instances it owns and remembers per instance that the style was applied, so a reloaded instance gets it again.
    /// </summary>
    internal static class RandomCreatureAI
    {
        /// <summary>
        /// ZDO flags written only after a style actually changed a value; the in-process repeat
        /// check uses AppliedStyles instead.
        /// </summary>
        private const string RelentlessAppliedKey = "eternal_rc_ai_relentless";
        private const string CautiousAppliedKey = "eternal_rc_ai_cautious";
        /// <summary>
        /// Cached MonsterAI type; _aiTypeLooked makes the lookup run once even when it returns
        /// null.
        /// </summary>
        private static Type _aiType;
        private static bool _aiTypeLooked;
        /// <summary>
        /// Keys are the Unity instance ID followed by the flag name, so each GameObject gets each
        /// style at most once per session; entries are never removed.
        /// </summary>
        private static readonly HashSet<string> AppliedStyles = new HashSet<string>();

        /// <summary>
        /// Re-applies only the two style traits from the stored trait list; non-owners and null
        /// arguments are ignored, and other trait names are left to RandomCreatureManager.
        /// </summary>
        internal static void TryApplySavedStyles(Character character, ZDO zdo, bool isOwner)
        {
            if (!isOwner || character == null || zdo == null) return;
            string list = zdo.GetString("eternal_rc_traits", "");
            if (string.IsNullOrEmpty(list)) return;
            foreach (string trait in list.Split(','))
                if (trait == "Relentless" || trait == "Cautious") Apply(character, zdo, trait, true);
        }

        /// <summary>
        /// Relentless shortens attack intervals to 75% and Cautious lengthens them to 130%, for
        /// both the MonsterAI minimum interval and each carried item's AI interval; any other style
        /// name returns with no effect.
        /// </summary>
        internal static void Apply(Character character, ZDO zdo, string style, bool isOwner)
        {
            if (!isOwner || character == null || zdo == null) return;
            string flag;
            float multiplier;
            switch (style)
            {
                case "Relentless": flag = RelentlessAppliedKey; multiplier = 0.75f; break;
                case "Cautious": flag = CautiousAppliedKey; multiplier = 1.30f; break;
                default: return;
            }
            // Once the style is recorded for this instance, later calls return here, so the multiplier is
            // never compounded.
            string appliedKey = character.GetInstanceID() + flag;
            if (AppliedStyles.Contains(appliedKey)) return;
            try
            {
                // Nothing is recorded unless at least one value changed, so a creature with
                // neither MonsterAI nor an item with an interval is tried again on every later
                // call.
                bool changed = false;
                if (!_aiTypeLooked) { _aiTypeLooked = true; _aiType = RandomCreatureManager.T("MonsterAI"); }
                Component ai = _aiType != null ? character.GetComponent(_aiType) : null;
                if (ai != null)
                {
                    FieldInfo minInterval = AccessTools.Field(ai.GetType(), "m_minAttackInterval");
                    if (minInterval != null && minInterval.FieldType == typeof(float))
                    {
                        float value = (float)minInterval.GetValue(ai);
                        // Zero, negative or non-finite intervals are left alone. Otherwise the
                        // result is clamped to 0.1–30 s: an interval of 2 s becomes 1.5 for
                        // Relentless and 2.6 for Cautious.
                        if (value > 0f && !float.IsNaN(value) && !float.IsInfinity(value))
                        {
                            minInterval.SetValue(ai, Mathf.Clamp(value * multiplier, .10f, 30f));
                            changed = true;
                        }
                    }
                }
                // Clone each carried item's shared data before changing its attack interval so other
                // instances of the same item are not affected.
                var humanoid = character as Humanoid;
                var inventory = humanoid != null ? humanoid.GetInventory() : null;
                if (inventory != null && Clone != null)
                {
                    foreach (var item in inventory.GetAllItems())
                    {
                        // Items with no positive AI interval are neither cloned nor changed.
                        if (item == null || item.m_shared == null || item.m_shared.m_aiAttackInterval <= 0f) continue;
                        var shared = (ItemDrop.ItemData.SharedData)Clone.Invoke(item.m_shared, null);
                        shared.m_aiAttackInterval = Mathf.Clamp(shared.m_aiAttackInterval * multiplier, .10f, 30f);
                        item.m_shared = shared;
                        changed = true;
                    }
                }
                // The ZDO flag and the session record are written together, and only after
                // success.
                if (changed) { zdo.Set(flag, true); AppliedStyles.Add(appliedKey); }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("Random creature AI profile '" + style + "' skipped: " + e.Message); }
        }

        /// <summary>
        /// object.MemberwiseClone is protected, so it is fetched with NonPublic binding; invoking
        /// it on SharedData gives a shallow copy.
        /// </summary>
        private static readonly MethodInfo Clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
    }

    /// <summary>
    /// Combat-only random creature behavior. AI speed is applied in RandomCreatureManager; these handlers cover
    /// outgoing damage, lifesteal, death explosions, and a spawn-time equipped weapon when the game allows it.
    /// </summary>
    internal static class RandomCreatureCombat
    {
        /// <summary>
        /// WeaponKey holds the chosen prefab name or the unarmed marker, WeaponAppliedKey marks the
        /// weapon step as resolved, and ExplodedKey blocks a second blast.
        /// </summary>
        private const string WeaponKey   = "eternal_rc_weapon";
        private const string WeaponAppliedKey = "eternal_rc_weapon_applied";
        private const string ExplodedKey = "eternal_rc_exploded";
        private static readonly HashSet<int> ExplosionGuard = new HashSet<int>();
        /// <summary>
        /// Candidate weapons; only names ObjectDB can resolve enter the draw.
        /// </summary>
        private static readonly string[] WeaponPrefabs =
        {
            "AxeBronze", "AxeIron", "AxeBlackMetal",
            "SwordBronze", "SwordIron", "SwordBlackmetal",
            "MaceBronze", "MaceIron", "MaceSilver",
            "SpearFlint", "SpearBronze", "SpearWolfFang", "AtgeirBronze", "AtgeirIron",
            "KnifeCopper", "KnifeBlackMetal", "BowFineWood", "BowHuntsman", "BowDraugrFang"
        };

        /// <summary>
        /// Patches Character.Damage(HitData) with a prefix that raises outgoing damage and a
        /// postfix for lifesteal, and OnDeath with a postfix for the blast; a method that is not
        /// found is simply not patched.
        /// </summary>
        internal static void ApplyPatches(Harmony harmony)
        {
            var damage = AccessTools.Method(typeof(Character), "Damage", new Type[] { typeof(HitData) });
            if (damage != null)
                harmony.Patch(damage,
                    prefix: new HarmonyMethod(typeof(RandomCreatureCombat), nameof(DamagePrefix)),
                    postfix: new HarmonyMethod(typeof(RandomCreatureCombat), nameof(DamagePostfix)));
            var onDeath = AccessTools.Method(typeof(Character), "OnDeath", Type.EmptyTypes);
            if (onDeath != null)
                harmony.Patch(onDeath, postfix: new HarmonyMethod(typeof(RandomCreatureCombat), nameof(DeathPostfix)));
        }

        /// <summary>
        /// Runs before the target takes the hit. Savage and Brutal stack multiplicatively: both
        /// give 1.25 × 1.40 = 1.75, and with neither the hit is returned untouched.
        /// </summary>
        private static void DamagePrefix(Character __instance, HitData hit)
        {
            try
            {
                if (hit == null) return;
                MethodInfo getAttacker = AccessTools.Method(typeof(HitData), "GetAttacker", Type.EmptyTypes);
                Character attacker = getAttacker?.Invoke(hit, null) as Character;
                if (attacker == null) return;
                float multiplier = 1f;
                if (RandomCreatureManager.HasTrait(attacker, "Savage")) multiplier *= 1.25f;
                if (RandomCreatureManager.HasTrait(attacker, "Brutal")) multiplier *= 1.40f;
                if (multiplier <= 1f) return;

                // All eight damage types are scaled alike; writing the local copy back keeps the
                // change even when DamageTypes is a value type.
                HitData.DamageTypes d = hit.m_damage;
                d.m_blunt *= multiplier; d.m_slash *= multiplier; d.m_pierce *= multiplier;
                d.m_fire *= multiplier; d.m_frost *= multiplier; d.m_lightning *= multiplier;
                d.m_poison *= multiplier; d.m_spirit *= multiplier;
                hit.m_damage = d;
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("Savage damage modifier skipped: " + e.Message); }
        }

        /// <summary>
        /// Only the owner of an Explosive creature's view deals the blast, so a death seen by
        /// several clients hits nearby characters once.
        /// </summary>
        private static void DeathPostfix(Character __instance)
        {
            try
            {
                if (__instance == null || !RandomCreatureManager.HasTrait(__instance, "Explosive")) return;
                var view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                var zdo = view.GetZDO();
                if (zdo.GetBool(ExplodedKey, false)) return; // one blast per creature instance
                // The flag is written before any damage is dealt, so a repeated OnDeath on this
                // instance finds it already set.
                zdo.Set(ExplodedKey, true);
                Vector3 blast = __instance.transform.position;
                foreach (var other in Character.GetAllCharacters())
                {
                    if (other == null || other == __instance || other.IsDead()) continue;
                    float distance = Vector3.Distance(blast, other.transform.position);
                    // Radius 6 m; characters in the dead creature's own faction are spared.
                    if (distance > 6f || other.m_faction == __instance.m_faction) continue;
                    var hit = new HitData();
                    hit.m_point = other.transform.position;
                    hit.m_dir = (other.transform.position - blast).normalized;
                    // Linear falloff from 45 blunt at the centre to 10 at the edge: at 3 m,
                    // Lerp(45, 10, 0.5) = 27.5.
                    hit.m_damage.m_blunt = Mathf.Lerp(45f, 10f, distance / 6f);
                    other.Damage(hit);
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Explosive creature effect skipped: " + e.Message); }
        }

        /// <summary>
        /// Runs after Damage on the same HitData, so dealt is the total left on the hit once the
        /// target handled it. A Vampiric attacker heals 15% of it, capped at max health: 40 dealt
        /// at 90/100 health gives min(100, 96) = 96.
        /// </summary>
        private static void DamagePostfix(Character __instance, HitData hit)
        {
            try
            {
                if (__instance == null || hit == null) return;
                float dealt = hit.GetTotalDamage();
                // Hits of 0.01 or less return before the reflection lookup.
                if (dealt <= .01f) return;
                MethodInfo getAttacker = AccessTools.Method(typeof(HitData), "GetAttacker", Type.EmptyTypes);
                Character attacker = getAttacker?.Invoke(hit, null) as Character;
                // Self-hits and dead attackers never heal.
                if (attacker == null || attacker == __instance || attacker.IsDead()) return;
                if (!RandomCreatureManager.HasTrait(attacker, "Vampiric")) return;
                float current = attacker.GetHealth();
                float healed = Mathf.Min(attacker.GetMaxHealth(), current + dealt * .15f);
                if (healed > current) attacker.SetHealth(healed);
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("Vampiric hit effect skipped: " + e.Message); }
        }

        /// <summary>
        /// Tick calls this on each visit until WeaponAppliedKey is set; only the owner chooses and
        /// equips.
        /// </summary>
        internal static void TryApplyWeapon(Character character, ZDO zdo, bool isOwner)
        {
            if (character == null || zdo == null || !isOwner) return;
            if (zdo.GetBool(WeaponAppliedKey, false)) return;

            Type humanoidType = RandomCreatureManager.T("Humanoid");
            // Flying, swimming and some custom characters are not Humanoids. If the requested capability is unavailable
            // on this character, treat the creature as resolved instead of retrying every poll forever.
            if (humanoidType == null || !humanoidType.IsInstanceOfType(character)) { zdo.Set(WeaponAppliedKey, true); return; }
            try
            {
                // The choice is stored before equipping, so a failed equip retries the same weapon
                // on later visits instead of drawing again.
                string chosen = zdo.GetString(WeaponKey, "");
                if (string.IsNullOrEmpty(chosen))
                {
                    // Unarmed is one entry beside the resolvable prefabs: with all 19 available,
                    // each outcome has a 1 in 20 chance.
                    var pool = new List<string> { "__UNARMED__" };
                    foreach (string prefab in WeaponPrefabs)
                        if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(prefab) != null) pool.Add(prefab);
                    chosen = pool[UnityEngine.Random.Range(0, pool.Count)];
                    zdo.Set(WeaponKey, chosen);
                }
                bool done = chosen == "__UNARMED__" ? TryUnequipAll(character) : GiveAndEquip(character, chosen);
                // A false result from GiveAndEquip leaves the step open for the next visit.
                if (done) zdo.Set(WeaponAppliedKey, true);
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Random creature weapon skipped: " + e.Message); }
        }

        /// <summary>
        /// Resolved once per session; both method names are tried, and a null result is final.
        /// </summary>
        private static MethodInfo _unequipAll;
        private static bool _unequipLooked;
        /// <summary>
        /// Always returns true, so an unarmed choice is marked resolved even when no unequip method
        /// exists.
        /// </summary>
        private static bool TryUnequipAll(Character character)
        {
            if (!_unequipLooked)
            {
                _unequipLooked = true;
                try
                {
                    var humanoid = RandomCreatureManager.T("Humanoid");
                    _unequipAll = humanoid?.GetMethod("UnequipAll",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    if (_unequipAll == null)
                        _unequipAll = humanoid?.GetMethod("UnequipAllItems",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    if (_unequipAll == null)
                        BrareViaPlugin.Log.LogInfo("Random creatures: this game version has no Humanoid.UnequipAll; 'unarmed' creatures keep what they carry.");
                }
                catch { }
            }
            if (_unequipAll == null) return true;
            _unequipAll.Invoke(character, null);
            return true;
        }

        /// <summary>
        /// Returns false when any piece is missing (ObjectDB, prefab, inventory, AddItem(ItemData),
        /// ItemDrop data or EquipItem), so the caller retries; returns true only after EquipItem
        /// was invoked.
        /// </summary>
        private static bool GiveAndEquip(Character character, string prefabName)
        {
            if (ObjectDB.instance == null) return false;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab == null) return false;
            // Looks on the runtime type first, then falls back to the cached Humanoid type.
            var getInventory = AccessTools.Method(character.GetType(), "GetInventory", Type.EmptyTypes)
                               ?? AccessTools.Method(RandomCreatureManager.T("Humanoid"), "GetInventory", Type.EmptyTypes);
            if (getInventory == null) return false;
            object inventory = getInventory.Invoke(character, null);
            if (inventory == null) return false;
            MethodInfo add = null;
            foreach (var candidate in inventory.GetType()
                         .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (candidate.Name != "AddItem") continue;
                var parameters = candidate.GetParameters();
                // Only the one-parameter overload whose parameter type is named ItemData is
                // accepted.
                if (parameters.Length == 1 && parameters[0].ParameterType.Name == "ItemData") { add = candidate; break; }
            }
            if (add == null) return false;

            // Instantiate the prefab as a detached template (nobody owns the ZDO, nothing is synced) and
            // read its authored item state — never construct ItemData ourselves.
            GameObject template;
            // The static flag is raised only around Instantiate and reset in finally, so an
            // exception cannot leave it set for other spawns.
            ZNetView.m_forceDisableInit = true;
            try { template = UnityEngine.Object.Instantiate(prefab); }
            finally { ZNetView.m_forceDisableInit = false; }
            try
            {
                Component itemDrop = template.GetComponent(RandomCreatureManager.T("ItemDrop"));
                if (itemDrop == null) return false;
                FieldInfo dataField = AccessTools.Field(itemDrop.GetType(), "m_itemData");
                object authored = dataField != null ? dataField.GetValue(itemDrop) : null;
                if (authored == null) return false;
                var arguments = new[] { authored };
                object result = add.Invoke(inventory, arguments);
                object item = authored;
                // If AddItem returns an object of the item's type, that object is equipped;
                // otherwise the authored object is.
                if (result != null && authored.GetType().IsInstanceOfType(result)) item = result;

                MethodInfo equip = null;
                foreach (var candidate in character.GetType()
                             .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (candidate.Name != "EquipItem") continue;
                    var parameters = candidate.GetParameters();
                    // The first EquipItem overload whose first parameter is ItemData is used.
                    if (parameters.Length >= 1 && parameters[0].ParameterType.Name == "ItemData") { equip = candidate; break; }
                }
                if (equip == null) return false;
                var parameterInfo = equip.GetParameters();
                var args = new object[parameterInfo.Length];
                args[0] = item;
                // Remaining parameters take their declared defaults; without one, bool parameters
                // get true and any other type gets null.
                for (int i = 1; i < parameterInfo.Length; i++)
                    args[i] = parameterInfo[i].HasDefaultValue ? parameterInfo[i].DefaultValue
                              : (parameterInfo[i].ParameterType == typeof(bool) ? (object)true : null);
                equip.Invoke(character, args);
                return true;
            }
            finally { UnityEngine.Object.Destroy(template); }
        }
    }

    /// <summary>Local roamer catalogue. ZDO-only decisions; no Valheim-owned setting is globally modified.</summary>
    internal static class RandomCreatureManager
    {
        /// <summary>
        /// TraitsKey holds the comma-separated draw, RolledKey marks that the single roll happened,
        /// and HealthKey stops Juggernaut from raising health twice.
        /// </summary>
        private const string TraitsKey = "eternal_rc_traits";
        private const string RolledKey = "eternal_rc_rolled";
        private const string HealthKey = "eternal_rc_health";
        /// <summary>
        /// Thirteen names; Traits.Length also bounds how many can be drawn.
        /// </summary>
        private static readonly string[] Traits =
        {
            "Juggernaut", "Swift", "Hardened", "Warded", "Vampiric", "Explosive", "Savage", "Frenzied",
            "Brutal", "Hunter", "Ambusher", "Relentless", "Cautious"
        };
        /// <summary>
        /// In-memory record, on this client, of the traits already applied to one GameObject,
        /// matched case-insensitively. Multiplying traits such as Swift would compound on each tick
        /// without it, and since it is destroyed with its GameObject, a new instance applies its
        /// traits again.
        /// </summary>
        private sealed class RandomCreatureApplied : MonoBehaviour
        {
            private readonly HashSet<string> _applied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            internal bool HasApplied(string trait) => _applied.Contains(trait);
            internal void MarkApplied(string trait) => _applied.Add(trait);
        }
        /// <summary>
        /// _nextTick throttles Tick, _logged caps the info log at 12 lines, and _resume is the scan
        /// index carried over when a tick runs out of time.
        /// </summary>
        private static float _nextTick;
        private static int _logged;
        private const int MaxRollsPerTick = 3;
        private static int _resume;
        // AccessTools.TypeByName walks every loaded type and Tick() asks for several per character; cache the
        // answers for the session instead of re-walking per creature.
        private static readonly Dictionary<string, Type> _typeCache = new Dictionary<string, Type>();
        internal static Type T(string name)
        {
            // Null results are cached too, so a type that is not found is not searched for again.
            if (_typeCache.TryGetValue(name, out var hit)) return hit;
            return _typeCache[name] = AccessTools.TypeByName(name);
        }

        public static void Tick()
        {
            if (Time.time < _nextTick) return;
            // The next run is scheduled Jit.Of(0.75f) seconds ahead, even when the feature is off.
            _nextTick = Time.time + Jit.Of(0.75f);
            if (BrareViaPlugin.RandomCreaturesEnabled == null || !BrareViaPlugin.RandomCreaturesEnabled.Value) return;
            Player player = Player.m_localPlayer;
            if (player == null) return;

            int rolled = 0;
            var all = Character.GetAllCharacters();
            int count = all.Count;
            if (count == 0) return;
            // Continue the scan where the previous tick stopped.
            int start = _resume % count;
            // Elapsed milliseconds are derived as timestamp ticks × 1000 / Stopwatch.Frequency.
            long frameStart = Stopwatch.GetTimestamp();
            for (int step = 0; step < count; step++)
            {
                // Spread huge fresh batches across frames instead of rolling them all in one spike: carry the
                // scan position forward so no roamer or cave mob misses its turn.
                if (step > 0 && (Stopwatch.GetTimestamp() - frameStart) * 1000.0 / Stopwatch.Frequency >= 4.0)
                { _resume = (start + step) % count; break; }
                var ch = all[(start + step) % count];
                // Players, dead and tamed characters are skipped, then anything farther than 150 m
                // from the local player.
                if (ch == null || ch is Player || ch.IsDead() || ch.IsTamed()) continue;
                if (Vector3.Distance(ch.transform.position, player.transform.position) > 150f) continue;
                var view = ch.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                // Non-owners still apply stored traits locally below; ownership only gates rolling
                // and owner-only effects.
                bool owner = view.IsOwner();
                try
                {
                    // Creatures inside managed dungeon sites or caves join the dungeon faction.
                    if (BrareViaPlugin.SameFaction != null && BrareViaPlugin.SameFaction.Value)
                    {
                        var pos = ch.transform.position;
                        // Checked on every visit before rolling, so unrolled creatures and
                        // non-owners also get the faction.
                        if (EndlessPortal.IsSite(pos) || ScaryCaveSkyDungeon.IsInCave(pos)) DungeonFaction.ApplyTo(ch);
                    }
                    var zdo = view.GetZDO();
                    if (!zdo.GetBool(RolledKey, false))
                    {
                        // Until the owner writes a roll, other clients skip the creature.
                        if (!owner) continue;
                        // At most three creatures reach the roll per tick; the counter rises
                        // before the boss test, so a skipped boss uses one of the three.
                        if (rolled >= MaxRollsPerTick) continue;
                        rolled++;
                        // For an excluded boss RolledKey stays unset, and only the applied-state
                        // component is added.
                        if (IsBoss(ch) && !BrareViaPlugin.RandomizeBosses.Value)
                        {
                        ch.gameObject.AddComponent<RandomCreatureApplied>();
                        continue; // bosses are excluded by default
                        }
                        // RolledKey is set before the chance roll, so a miss is final and the
                        // creature is never rolled again.
                        zdo.Set(RolledKey, true);
                        // The chance is clamped to 0–1; with 0.3 a creature gets traits only when
                        // Random.value is 0.3 or less.
                        if (UnityEngine.Random.value > Mathf.Clamp01(BrareViaPlugin.RandomCreatureChance.Value))
                        { ch.gameObject.AddComponent<RandomCreatureApplied>(); continue; } // the roll missed; stays an ordinary creature
                        // The minimum is clamped to 1–13 and the maximum to minimum–13; Range(int,
                        // int) excludes its upper bound, so min 2 and max 4 draw 2, 3 or 4 traits.
                        int lo = Mathf.Clamp(BrareViaPlugin.RandomCreatureMinTraits.Value, 1, Traits.Length);
                        int hi = Mathf.Clamp(BrareViaPlugin.RandomCreatureMaxTraits.Value, lo, Traits.Length);
                        int traitCount = UnityEngine.Random.Range(lo, hi + 1);
                        // Ordering by fresh random keys shuffles the list, so the taken traits are
                        // distinct.
                        var drawn = Traits.OrderBy(_ => UnityEngine.Random.value).Take(traitCount).ToArray();
                        zdo.Set(TraitsKey, string.Join(",", drawn));
                        if (BrareViaPlugin.PovModifiers.Value && PovMods.AddonOn)
                            PovMods.TryApply(ch, traitCount / (float)Traits.Length, out _);
                    }
                    string traits = zdo.GetString(TraitsKey, "");
                    if (string.IsNullOrEmpty(traits)) continue;
                    // When true, it is passed as skipStats, so the five stat traits are left alone
                    // while perception and style traits still apply.
                    bool povLive = BrareViaPlugin.PovModifiers.Value && PovMods.AddonOn;
                    var state = ch.GetComponent<RandomCreatureApplied>();
                    if (state == null) state = ch.gameObject.AddComponent<RandomCreatureApplied>();
                    // Each stored trait is applied once per GameObject on this client; owner-only
                    // parts are decided inside Apply.
                    foreach (string id in traits.Split(','))
                    {
                        if (!string.IsNullOrEmpty(id) && !state.HasApplied(id))
                        { Apply(ch, id, zdo, owner, povLive); state.MarkApplied(id); }
                    }
                    RandomCreatureCombat.TryApplyWeapon(ch, zdo, owner);
                    if (_logged < 12)
                    {
                        _logged++;
                        BrareViaPlugin.Log.LogInfo("Random creature traits: " + Utils.GetPrefabName(ch.gameObject) + " [" + traits + "]");
                    }
                    // The styles were usually applied by Apply just above; this call is a no-op
                    // for them because of their per-instance records.
                    RandomCreatureAI.TryApplySavedStyles(ch, zdo, owner);
                }
                catch (Exception e) { BrareViaPlugin.Log.LogWarning("Random creature modifier failed: " + e.Message); }
            }
        }

        /// <summary>
        /// Used by Hunter and Ambusher: view and hearing range share one factor, and view angle has
        /// its own.
        /// </summary>
        private static void AdjustPerception(Character ch, float rangeMultiplier, float angleMultiplier)
        {
            try
            {
                var baseAi = T("BaseAI");
                if (baseAi == null) return;
                var ai = ch.GetComponent(baseAi);
                if (ai == null) return;
                ScaleFloatField(ai, "m_viewRange", rangeMultiplier);
                ScaleFloatField(ai, "m_hearRange", rangeMultiplier);
                ScaleFloatField(ai, "m_viewAngle", angleMultiplier);
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("Creature perception profile skipped: " + e.Message); }
        }

        /// <summary>
        /// A missing or non-float field is ignored, as is a non-positive or non-finite value. Other
        /// results are clamped to 1–500: a view range of 30 × 1.35 gives 40.5.
        /// </summary>
        private static void ScaleFloatField(object instance, string fieldName, float multiplier)
        {
            FieldInfo f = AccessTools.Field(instance.GetType(), fieldName);
            if (f == null || f.FieldType != typeof(float)) return;
            float value = (float)f.GetValue(instance);
            if (value <= 0f || float.IsNaN(value) || float.IsInfinity(value)) return;
            f.SetValue(instance, Mathf.Clamp(value * multiplier, 1f, 500f));
        }

        /// <summary>
        /// A creature counts as a boss if the m_boss field or an IsBoss() method returns true;
        /// reflection failures count as not a boss.
        /// </summary>
        private static bool IsBoss(Character ch)
        {
            try
            {
                FieldInfo bossField = AccessTools.Field(typeof(Character), "m_boss");
                if (bossField != null && bossField.FieldType == typeof(bool) && (bool)bossField.GetValue(ch)) return true;
                MethodInfo isBoss = AccessTools.Method(ch.GetType(), "IsBoss", Type.EmptyTypes);
                if (isBoss != null && isBoss.ReturnType == typeof(bool) && (bool)isBoss.Invoke(ch, null)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Reads the traits straight from the ZDO, so any client with a valid view gets the same
        /// answer. Matching ignores case, and an empty trait list matches nothing.
        /// </summary>
        internal static bool HasTrait(Character ch, string trait)
        {
            if (ch == null || string.IsNullOrEmpty(trait)) return false;
            try
            {
                var view = ch.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) return false;
                return view.GetZDO().GetString(TraitsKey, "")
                    .Split(',')
                    .Any(t => string.Equals(t, trait, StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
        }

        /// <summary>
        /// Dispatches one trait name; unknown names do nothing.
        /// </summary>
        private static void Apply(Character ch, string id, ZDO zdo, bool isOwner, bool skipStats = false)
        {
            switch (id)
            {
                // Juggernaut runs for the owner only, once per ZDO via HealthKey: max health 100
                // becomes 160, then the creature is fully healed.
                case "Juggernaut": if (!skipStats && isOwner && !zdo.GetBool(HealthKey, false)) { ch.SetMaxHealth(ch.GetMaxHealth() * 1.6f); ch.SetHealth(ch.GetMaxHealth()); zdo.Set(HealthKey, true); } break;
                // Swift (×1.25) and Frenzied (×1.20) multiply local speed fields; together they
                // give 1.5.
                case "Swift": if (skipStats) break; ch.m_speed *= 1.25f; ch.m_walkSpeed *= 1.25f; ch.m_runSpeed *= 1.25f; break;
                // Hardened sets pierce, slash and blunt to Resistant, replacing any previous
                // modifier; Warded does the same for the five other types.
                case "Hardened": if (skipStats) break; { var m=ch.m_damageModifiers; m.m_pierce=m.m_slash=m.m_blunt=HitData.DamageModifier.Resistant; ch.m_damageModifiers=m; } break;
                case "Warded": if (skipStats) break; { var m=ch.m_damageModifiers; m.m_spirit=m.m_poison=m.m_lightning=m.m_frost=m.m_fire=HitData.DamageModifier.Resistant; ch.m_damageModifiers=m; } break;
                case "Frenzied": if (skipStats) break; ch.m_speed *= 1.20f; ch.m_walkSpeed *= 1.20f; ch.m_runSpeed *= 1.20f; break;
                case "Hunter": AdjustPerception(ch, 1.35f, 1.15f); break;
                case "Ambusher": AdjustPerception(ch, 0.8f, 1.35f); break;
                // The owner flag is passed on, so RandomCreatureAI changes nothing on other
                // clients.
                case "Relentless": case "Cautious": RandomCreatureAI.Apply(ch, zdo, id, isOwner); break;
            }
        }
    }
}
