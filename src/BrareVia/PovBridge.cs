/*
 * Binds to Path of Valheiman's public creature API by reflection and, when a verified legacy roll
 * transport is also present, sends extra loot requests over the routed "PT_LootKill" RPC. Init
 * must run first, because DeathPostfix and SendStoneRolls return early until it sets the ready
 * flags. DeathPostfix passes kills at loot sites or of stone-born creatures to Bonus. Bonus builds
 * a roll count, kind, stars and modifier share from config, dungeon depth, rift level and area
 * scaling, then writes one package per roll. SendStoneRolls sends boss-kind packages for a
 * defeated stone to the local session.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // ---------------------------------------- "Also with Path of Valheiman"
    /// <summary>
    /// Extra Path of Valheiman loot rolls for creatures killed in dungeons, at Endless Rifts
    /// or at Corrupted Stones. PoV's normal kill roll is never touched; the extra rolls are
    /// sent through PoV's routed loot RPC. No gold, no XP: drops only.
    /// </summary>
    public static class PovBridge
    {
        /// <summary>
        /// Plugin id looked up in the BepInEx chainloader; both Present and Init test for it.
        /// </summary>
        public const string PovGuid = "treextr.pathofvalheiman";
        /// <summary>
        /// Both flags start false, so every roll path stays inert until Init succeeds;
        /// _legacyRollReady also needs PovLegacyCompat.Supported.
        /// </summary>
        private static bool _ready, _legacyRollReady;
        private static Func<Character,int> _level, _stars;
        private static Func<Character,bool> _isPovBoss;
        private static Func<Character,object> _rarityOf;  // PoV's RarityOf(c): enum or null
        private static Func<Character,float> _modShare;

        /// <summary>
        /// Present only checks that the plugin is loaded; ApiReady also needs the reflective
        /// binding in Init to have completed.
        /// </summary>
        public static bool Present { get { return Chainloader.PluginInfos.ContainsKey(PovGuid); } }
        public static bool ApiReady { get { return _ready; } }

        public static void Init()
        {
            if (!Chainloader.PluginInfos.ContainsKey(PovGuid)) { BrareViaPlugin.Log.LogInfo("Path of Valheiman not found; bonus loot disabled."); return; }
            try
            {
                // Any failure in this block, including this explicit throw or a delegate built
                // from a missing method, lands in the catch and leaves _ready false.
                if (!PovTreeLookup.HasFeature("creatures")) throw new System.InvalidOperationException("PoV public creatures feature is unavailable");
                var creatures = AccessTools.TypeByName("Valheiman.Api.Creatures");
                _level = (Func<Character,int>)Delegate.CreateDelegate(typeof(Func<Character,int>), AccessTools.Method(creatures, "Level", new[]{typeof(Character)}));
                _stars = (Func<Character,int>)Delegate.CreateDelegate(typeof(Func<Character,int>), AccessTools.Method(creatures, "Stars", new[]{typeof(Character)}));
                _isPovBoss = (Func<Character,bool>)Delegate.CreateDelegate(typeof(Func<Character,bool>), AccessTools.Method(creatures, "IsPovBoss", new[]{typeof(Character)}));
                var rarity = AccessTools.Method(creatures, "RarityOf", new[] { typeof(Character) });
                // Called through MethodInfo.Invoke and returned as object, because the result is
                // an enum or null; Bonus converts it to an int.
                _rarityOf = (Character c) => rarity.Invoke(null, new object[] { c });
                var roll = PovLegacyCompat.FindType("PassiveTree.RarityRoll");
                var share = roll != null ? PovLegacyCompat.Method(roll, "ModRewardShare", new[] { typeof(Character) }) : null;
                // Falls back to a share of 0 when RarityRoll or ModRewardShare is absent, or when
                // the call throws.
                _modShare = share != null ? (Func<Character,float>)((Character c) => { try { return Convert.ToSingle(share.Invoke(null, new object[] { c })); } catch { return 0f; } }) : (Character c) => 0f;
                // With _ready true and the legacy flag false, the creature API counts as bound,
                // but DeathPostfix and SendStoneRolls still send nothing.
                _ready = true; _legacyRollReady = PovLegacyCompat.Supported;
                BrareViaPlugin.Log.LogInfo(_legacyRollReady
                    ? "Path of Valheiman public creature API bound; legacy extra-roll transport enabled for verified PoV " + PovLegacyCompat.VersionText + "."
                    : "Path of Valheiman public creature API bound. Its normal loot remains untouched; extra Eternal PoV rolls are paused because this PoV version has no verified public roll-request API.");
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Could not bind to Path of Valheiman API, bonus loot disabled: " + e.Message); }
        }

        public static void DeathPostfix(CharacterDrop __instance)
        {
            // Continues when PoV bonus loot or area loot scaling is on; with both off there are no
            // extra rolls.
            if (!_ready || !_legacyRollReady || ((!BrareViaPlugin.PovBonusLoot.Value && !LootScalingOn) || __instance == null)) return;
            // Only kills at an EndlessPortal loot site, or of a creature whose ZDO carries a
            // dt_id, go on to Bonus.
            if (!EndlessPortal.IsLootSite(__instance.transform.position) && !IsStoneCreature(__instance)) return;
            try { Bonus(__instance); }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Bonus loot failed: " + e.Message); }
        }

        /// <summary>Sends Path of Valheiman boss rolls for a defeated Corrupted Stone to this session.</summary>
        public static void SendStoneRolls(Vector3 pos, string asPrefab, int level, float rolls, int stars = -1, float mods = -1f)
        {
            try
            {
                if (!_ready || !_legacyRollReady || !BrareViaPlugin.PovBonusLoot.Value || ZRoutedRpc.instance == null || rolls <= 0f) return;
                // A fractional count becomes a chance: rolls 2.3 sends 2 packages, plus a third
                // with 30% probability.
                int n = Mathf.FloorToInt(rolls); if (UnityEngine.Random.value < rolls - n) n++;
                // Packages are addressed to this session's own id, so the local handler receives
                // them.
                long host = ZDOMan.GetSessionID();
                // The seed combines rounded x and z with a random number; each package appends its
                // index, so seeds differ within one defeat.
                string seed = string.Format("stone:{0:F0}:{1:F0}:{2}", pos.x, pos.z, UnityEngine.Random.Range(0, int.MaxValue));
                for (int i = 0; i < n; i++)
                {
                    var pkg = new ZPackage();
                    // Package order is kind, seed, position, level, stars, prefab, mod share, then
                    // three false flags, the same layout Bonus writes.
                    pkg.Write("boss"); pkg.Write(seed + ":" + i); pkg.Write(pos);
                    // Negative stars or mods mean "not given" and fall back to the CorruptedStones
                    // config values.
                    pkg.Write(level); pkg.Write(stars >= 0 ? stars : CorruptedStones.PovTopStars.Value); pkg.Write(asPrefab);
                    pkg.Write(mods >= 0f ? mods : CorruptedStones.PovModShare.Value);
                    pkg.Write(false); pkg.Write(false); pkg.Write(false);
                    ZRoutedRpc.instance.InvokeRoutedRPC(host, "PT_LootKill", new object[]{pkg});
                }
                if (BrareViaPlugin.PovLogRolls.Value) BrareViaPlugin.Log.LogInfo(string.Format("Corrupted Stone defeated: {0} Path of Valheiman boss roll(s) as '{1}'.", n, asPrefab));
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Corrupted Stone Path of Valheiman rolls failed: " + e.Message); }
        }

        /// <summary>This character was born at a Corrupted Stone (dt_id on its own ZDO).</summary>
        private static bool IsStoneCreature(Component c)
        {
            var nv = c.GetComponent<ZNetView>();
            return nv != null && nv.IsValid() && !string.IsNullOrEmpty(nv.GetZDO().GetString("dt_id", ""));
        }

        private static bool LootScalingOn { get { return BrareViaPlugin.LootScaling != null && BrareViaPlugin.LootScaling.Value; } }

        private static void Bonus(CharacterDrop drop)
        {
            var ch = drop.GetComponent<Character>();
            // Players and tamed creatures never get bonus rolls.
            if (ch == null || ch.IsPlayer() || ch.IsTamed()) return;
            var nv = ch.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return; // rolled by the creature's own owner
            var zdo = nv.GetZDO();
            // Only creatures whose ZDO has pt.loot.event set get extra rolls.
            if (!zdo.GetBool("pt.loot.event", false)) return;

            var pos = ch.transform.position;
            // A creature at an Endless Rift counts by the rift's timed level; needs rift loot enabled.
            int fakeLevel = BrareViaPlugin.RiftLoot != null && BrareViaPlugin.RiftLoot.Value ? ScaryCaveSkyDungeon.TimedLevelAt(pos) : 0;
            bool stoneBrood = !string.IsNullOrEmpty(zdo.GetString("dt_id", ""));
            bool stoneElite = stoneBrood && zdo.GetBool("dt_elite", false);
            float depth = 0f;
            // TryFind runs only when the earlier checks are false, so stone brood and rift
            // creatures keep depth 0.
            var inDungeon = stoneBrood || fakeLevel > 0 || DungeonRegistry.TryFind(pos, out depth);
            if (!inDungeon) depth = 0f;
            bool scaleOut = !inDungeon && LootScalingOn;     // outside any dungeon: the player's own area scaling instead
            if (!inDungeon && !scaleOut) return;
            // Inside a dungeon, LootGate.AnyAllowed must be true, and bonus loot, stone origin, a
            // rift level or loot scaling must apply.
            if (inDungeon && !LootGate.AnyAllowed()) return;
            if (inDungeon && !(BrareViaPlugin.PovBonusLoot.Value || stoneBrood || fakeLevel > 0 || LootScalingOn)) return;

            bool boss = ch.IsBoss() || _isPovBoss(ch);
            // E.g. 1 base roll plus 0.5 per 100 m at 240 m gives 1 + 0.5 × 2.4 = 2.2. It is 0
            // outside dungeons or when bonus loot is off.
            float rollBonus = scaleOut || !BrareViaPlugin.PovBonusLoot.Value ? 0f
                : BrareViaPlugin.PovBonusRolls.Value + BrareViaPlugin.PovDepthBonusPer100m.Value * depth / 100f;
            if (boss) rollBonus *= BrareViaPlugin.PovBossRollMultiplier.Value;
            rollBonus = Mathf.Min(rollBonus, BrareViaPlugin.PovMaxBonusRolls.Value);
            // Stone brood replaces the value outright after the cap, so the stone settings are not
            // limited by PovMaxBonusRolls.
            if (stoneBrood) rollBonus = stoneElite ? CorruptedStones.PovRollsElite.Value : CorruptedStones.PovRollsNormal.Value;
            float riftStrength = fakeLevel > 0 ? Mathf.Clamp01(fakeLevel / 100f) : 0f; // 1..100 → full strength
            if (fakeLevel > 0)
            {
                // Level 50 gives strength 0.5; with 4 rift rolls that is 2. A starred non-boss
                // (GetLevel above 1) doubles it to 4, and bosses use the boss multiplier instead.
                float timedRolls = BrareViaPlugin.RiftLootRolls.Value * riftStrength;
                if (boss) timedRolls *= BrareViaPlugin.PovBossRollMultiplier.Value;
                else if (ch.GetLevel() > 1) timedRolls *= 2f;
                // Capped at the larger of the general and rift maxima.
                rollBonus = Mathf.Min(rollBonus + timedRolls, Mathf.Max(BrareViaPlugin.PovMaxBonusRolls.Value, BrareViaPlugin.RiftLootMaxRolls.Value));
            }
            // The player's own area scaling: extra rolls from keys defeated and loot power,
            // added after the other caps with a limit of its own.
            float power = 0f; int keys = 0;
            // Stone brood never gets area scaling.
            bool areaScaling = !stoneBrood && BrareViaPlugin.LootScaling != null && BrareViaPlugin.LootScaling.Value;
            if (areaScaling)
            {
                power = Difficulty.LootPower(null); keys = LootGate.KeysDefeated();
                float area = BrareViaPlugin.LootRollsPerKey.Value * keys + BrareViaPlugin.LootRollsPerPower.Value * power;
                // The area share has its own cap and is added after the earlier caps.
                rollBonus += Mathf.Min(area, BrareViaPlugin.LootMaxExtraRolls.Value);
            }
            int rolls = Mathf.FloorToInt(rollBonus);
            if (UnityEngine.Random.value < rollBonus - rolls) rolls++;

            int level = _level(ch), stars = _stars(ch);
            // A null rarity counts as 0.
            int rarity = Convert.ToInt32(_rarityOf(ch) ?? 0);
            bool eliteTier = !boss && (stars > 0 || rarity > 0);
            string kind = boss ? "boss" : eliteTier ? "elite" : "creature";
            // A promoted stone elite also sets boss, which skips the gem roll below.
            if (stoneElite && CorruptedStones.PovEliteAsBoss.Value) { kind = "boss"; boss = true; }
            if (stoneElite) stars = Mathf.Max(stars, CorruptedStones.PovTopStars.Value);
            if (fakeLevel > 0)
            {
                // Rift creatures get at least 1 + round(strength × 6) stars: 4 at strength 0.5, 7
                // at full strength.
                stars = Mathf.Max(stars, 1 + Mathf.RoundToInt(riftStrength * 6f));
                // From strength 0.3 (level 30), non-boss rift kills are sent as boss kind, but
                // boss stays false, so the gem chance still applies.
                if (!boss && riftStrength >= 0.3f) kind = "boss";
            }
            // Non-boss kills get a chance at one extra gem roll.
            if (!boss && !scaleOut && BrareViaPlugin.PovBonusLoot.Value)
            {
                float gemChance = eliteTier ? BrareViaPlugin.PovGemChanceElite.Value : BrareViaPlugin.PovGemChanceNormal.Value;
                // This can add a roll even when the count above came to 0.
                if (gemChance > 0f && UnityEngine.Random.value < gemChance) rolls++;
            }
            if (rolls <= 0) return;
            string asPrefab = Utils.GetPrefabName(ch.gameObject);
            float mods = _modShare(ch);
            if (stoneElite) mods = Mathf.Max(mods, CorruptedStones.PovModShare.Value);
            else if (stoneBrood) mods = Mathf.Max(mods, CorruptedStones.PovModShare.Value * 0.5f);
            // Rift floor ranges from 0.10 at strength 0 to 0.80 at full strength.
            if (fakeLevel > 0) mods = Mathf.Max(mods, 0.10f + 0.70f * riftStrength);
            // E.g. 3 keys add 0.06 on top of the power term, and the result is clamped to 0..1.
            if (areaScaling) mods = Mathf.Clamp01(mods + BrareViaPlugin.LootModsPerPower.Value * power + 0.02f * keys);
            // Packages go to the creature's owner, which the owner check above made this client.
            long owner = ch.GetOwner();

            for (int i = 0; i < rolls; i++)
            {
                var pkg = new ZPackage();
                // The seed uses the creature's ZDO uid and the roll index, so each roll in one
                // kill is distinct.
                pkg.Write(kind); pkg.Write("endless:" + zdo.m_uid + ":" + i); pkg.Write(pos);
                pkg.Write(level); pkg.Write(stars); pkg.Write(asPrefab); pkg.Write(mods);
                pkg.Write(false); pkg.Write(false); pkg.Write(false);
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, "PT_LootKill", new object[] { pkg });
            }
            if (BrareViaPlugin.PovLogRolls.Value)
                BrareViaPlugin.Log.LogInfo(string.Format("{0} died {1}: {2} bonus roll(s) as '{3}' (lvl {4}, {5}*, mods {6:0.##}).",
                    asPrefab, stoneBrood ? "at a Corrupted Stone" : $"{depth:F0} m deep", rolls, kind, level, stars, mods));
        }
    }
}
