/*
 * Decides which biome loot is rolled for and strips items the player has not reached yet, judged
 * against an ordered, config-defined list of biome entries and the world's global keys. Entries
 * parses and caches that list. Unlocked, TryNext, Progression and ProgressionWindow read it
 * against ZoneSystem keys, TryChoose picks a biome and Step may push it one tier higher. Harmony
 * hooks installed by ApplyPov set the shared Active/Current pair in a prefix, so the patched
 * Heightmap.FindBiome answers with the forced biome until the finalizer clears it. Chest hooks
 * replace the returned biome, filter the filled inventory through LootProgressionFilter and may
 * add ore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // "Legend progression": dungeon chests follow the boss path. Killing a boss opens
    // the next biome's loot. Unlocked biomes are picked at random, weighted toward newer ones.
    internal static class LootGate
    {
        /// <summary>
        /// While true, FindBiomePrefix answers every Heightmap.FindBiome call with Current. Only
        /// GrantPrefix and WorldStepOn set it, and GrantFinalizer resets it, so it stays on for the
        /// span of one patched grant call.
        /// </summary>
        internal static bool Active;
        /// <summary>
        /// The biome handed out by FindBiomePrefix while Active is true; it is meaningless while
        /// Active is false.
        /// </summary>
        internal static Heightmap.Biome Current;
        /// <summary>
        /// Raised only after both the FindBiome and the grant patch applied without throwing.
        /// GrantPrefix checks it before forcing a progression biome, and the item filter's
        /// exception path reads it.
        /// </summary>
        internal static bool PovGrantFilterReady;
        /// <summary>
        /// True only when both the chest BiomeOf postfix and the chest fill patches succeeded;
        /// ChestPostfix passes it on as fromPovRoll.
        /// </summary>
        internal static bool PovChestFilterReady;
        /// <summary>
        /// Returns true for the first listed biome, or when the entry before it has no key or its
        /// key is set. A biome missing from the list gives false, and with no ZoneSystem any keyed
        /// predecessor counts as undefeated.
        /// </summary>
        public static bool PreviousBossDefeated(Heightmap.Biome biome)
        {
            var entries = Entries();
            int i = entries.FindIndex(e => e.Biome == biome);
            if (i < 0) { return false; }
            if (i == 0) { return true; }
            string key = entries[i - 1].Key;
            if (string.IsNullOrEmpty(key)) { return true; }
            var zs = ZoneSystem.instance; return zs != null && zs.GetGlobalKey(key);
        }

        /// <summary>
        /// Mode names are compared case-insensitively, so "nextbiome" also selects this mode.
        /// </summary>
        private static bool NextMode =>
            BrareViaPlugin.LootBiomeMode.Value.Equals("NextBiome", StringComparison.OrdinalIgnoreCase);

        // The "go no higher" gate: when no loot biome is unlocked yet,
        // a third-party loot roller is skipped instead of paying out
        // out-of-chain loot. Vanilla loot is never gated.
        public static bool AnyAllowed() =>
            !BrareViaPlugin.LootGateEnabled.Value || NextMode || Unlocked().Count > 0;

        /// <summary>
        /// The frontier is the first keyed entry whose key is not set; entries without a key are
        /// skipped and can never be the frontier. Example: with "Meadows;BlackForest:a;Swamp:b" and
        /// only key a set, the result is Swamp. Without a ZoneSystem, the first keyed entry is
        /// returned.
        /// </summary>
        private static bool TryNext(out Heightmap.Biome biome)
        {
            biome = default;
            List<Entry> entries = Entries();
            if (entries.Count == 0)
            {
                // An empty list is the only case that returns false.
                return false;
            }

            var zs = ZoneSystem.instance;
            foreach (Entry entry in entries)
            {
                if (string.IsNullOrEmpty(entry.Key))
                {
                    continue;
                }
                if (zs == null || !zs.GetGlobalKey(entry.Key))
                {
                    biome = entry.Biome;
                    return true;
                }
            }

            // Reached when every keyed entry is defeated or no entry has a key: the top listed
            // biome becomes the frontier.
            biome = entries[entries.Count - 1].Biome;
            return true;
        }

        // legend biomes in loot order bottom to top + the frontier index
        internal static List<Heightmap.Biome> Progression(out int next)
        {
            var entries = Entries();
            var zs = ZoneSystem.instance;
            // The default is the last index, so when every key is set the frontier sits at the
            // top. Example: three entries, the first unkeyed and nothing defeated, gives next = 1.
            next = entries.Count - 1;
            for (int i = 0; i < entries.Count; i++)
            {
                if (string.IsNullOrEmpty(entries[i].Key))
                {
                    continue;
                }
                if (zs == null || !zs.GetGlobalKey(entries[i].Key)) { next = i; break; }
            }
            // An empty list makes next -1 here. It is clamped to 0 even though the returned list
            // is empty, so callers must check the list before indexing.
            if (next < 0) { next = 0; }
            return entries.Select(e => e.Biome).ToList();
        }

        // The current frontier + every biome already unlocked — what may drop.
        internal static List<Heightmap.Biome> ReachableBiomes(out Heightmap.Biome frontier)
        {
            frontier = default;
            // The bool result is ignored. On an empty list the frontier stays at the enum default
            // and the loop below adds nothing.
            TryNext(out frontier);
            var zs = ZoneSystem.instance;
            var reach = new List<Heightmap.Biome>();
            foreach (var e in Entries())
            {
                // Keeps config order and takes the frontier, every unkeyed entry and every
                // defeated entry. A biome listed twice can appear twice.
                if (e.Biome == frontier || string.IsNullOrEmpty(e.Key)
                    || (zs != null && zs.GetGlobalKey(e.Key)))
                { reach.Add(e.Biome); }
            }
            return reach;
        }
        /// <summary>
        /// Only keyed entries contribute, in config order.
        /// </summary>
        internal static List<string> AllKeys() =>
            Entries().Where(e => !string.IsNullOrEmpty(e.Key)).Select(e => e.Key).ToList();
        internal static string KeyAt(int index)
        {
            var e = Entries();
            // An out-of-range index yields an empty key rather than throwing.
            return index >= 0 && index < e.Count ? e[index].Key : "";
        }

        /// <summary>
        /// One parsed config item: a biome and the global key that unlocks its loot. An empty Key
        /// means the entry is always unlocked.
        /// </summary>
        private struct Entry
        {
            public Heightmap.Biome Biome;
            public string Key;
        }
        /// <summary>
        /// Cached parse of the config string; it is rebuilt whenever the string differs from
        /// _entriesSrc.
        /// </summary>
        private static List<Entry> _entries;
        private static string _entriesSrc;

        private static List<Entry> Entries()
        {
            string src = BrareViaPlugin.LootGateKeys.Value;
            if (_entries != null && src == _entriesSrc)
            {
                return _entries;
            }
            _entriesSrc = src;
            _entries = new List<Entry>();
            // Format: ';'-separated items, each "Biome" or "Biome:Key". The split at the first ':'
            // only, so a key may itself contain colons. Biome names parse case-insensitively.
            foreach (string s in src.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] p = s.Split(new[] { ':' }, 2);
                if (!Enum.TryParse(p[0].Trim(), true, out Heightmap.Biome b))
                {
                    // Bad biome names are logged on each rebuild and dropped, which shifts later
                    // entries down one index.
                    BrareViaPlugin.Log.LogWarning($"LootGate: unknown biome '{p[0].Trim()}' ignored.");
                    continue;
                }
                // An item with no ':' gets an empty key and is therefore ungated.
                _entries.Add(new Entry { Biome = b, Key = p.Length > 1 ? p[1].Trim() : "" });
            }
            return _entries;
        }

        /// <summary>
        /// Config order is preserved. TryChooseBase relies on it to give later (newer) entries the
        /// larger weight.
        /// </summary>
        private static List<Entry> Unlocked()
        {
            var zs = ZoneSystem.instance;
            var list = new List<Entry>();
            foreach (Entry e in Entries())
            {
                if (string.IsNullOrEmpty(e.Key) || (zs != null && zs.GetGlobalKey(e.Key)))
                {
                    list.Add(e);
                }
            }

            return list;
        }

        internal static int KeysDefeated()
        {
            var zs = ZoneSystem.instance;
            int n = 0;
            // Without a world nothing counts as defeated.
            if (zs == null) { return 0; }
            foreach (Entry e in Entries())
            {
                // Unkeyed entries are not counted, so the result can be lower than the frontier
                // index.
                if (!string.IsNullOrEmpty(e.Key) && zs.GetGlobalKey(e.Key)) { n++; }
            }
            return n;
        }

        // Loot scaling: with a chance that grows with loot power, a drop steps
        // one biome up the progression, capped at LootMaxAhead past the frontier.
        private static Heightmap.Biome Step(Heightmap.Biome chosen)
        {
            // A null LootScaling entry counts as enabled here; only an explicit false turns
            // stepping off.
            if (BrareViaPlugin.LootScaling != null && !BrareViaPlugin.LootScaling.Value) { return chosen; }
            // Example: StepPerPower 0.1 with loot power 3 gives a 0.3 chance of stepping up. The
            // product is clamped to 0..1.
            float chance = Mathf.Clamp01(BrareViaPlugin.LootBiomeStepPerPower.Value * Difficulty.LootPower(null));
            if (chance <= 0f || UnityEngine.Random.value >= chance) { return chosen; }
            List<Heightmap.Biome> prog = Progression(out int frontier);
            int i = prog.IndexOf(chosen);
            // A biome not in the list, or already at the top, cannot step.
            if (i < 0 || i + 1 >= prog.Count) { return chosen; }
            // The step may go at most LootMaxAhead tiers past the frontier. Example: frontier 2
            // and MaxAhead 0: chosen index 1 steps to 2, but chosen 2 stays, because 3 > 2.
            if (i + 1 > frontier + BrareViaPlugin.LootMaxAhead.Value) { return chosen; }
            return prog[i + 1];
        }

        internal static bool SiteLootBiome(Vector3 pos, out Heightmap.Biome biome)
        {
            // Entry point for callers outside this class. The same choice plus scaling step is
            // used by the grant and chest hooks.
            return TryChoose(pos, out biome);
        }

        private static bool TryChoose(Vector3 pos, out Heightmap.Biome biome)
        {
            bool r = TryChooseBase(pos, out biome);
            // Scaling applies only to a successful base pick, so a false result is never stepped.
            if (r) { biome = Step(biome); }
            return r;
        }

        // NextBiome: the frontier biome, unless the spread chance lets the roll fall
        // back into the unlocked pool. Theme: the nearby dungeon's theme biome when
        // unlocked. Otherwise a weighted pick over the unlocked biomes.
        private static bool TryChooseBase(Vector3 pos, out Heightmap.Biome biome)
        {
            biome = default;
            List<Entry> unlocked = Unlocked();
            if (NextMode)
            {
                // In NextBiome mode the frontier is used when nothing is unlocked, or when the
                // roll misses the spread. Spread 0.25 sends about a quarter of rolls to the
                // weighted pool below. That path skips the Theme branch, because the mode string
                // is not "Theme".
                if (unlocked.Count == 0 || UnityEngine.Random.value >= BrareViaPlugin.LootNextBiomeSpread.Value)
                {
                    return TryNext(out biome);
                }
            }

            if (unlocked.Count == 0)
            {
                // False means no biome is allowed; GrantPrefix then cancels the grant.
                return false;
            }

            if (BrareViaPlugin.LootBiomeMode.Value.Equals("Theme", StringComparison.OrdinalIgnoreCase))
            {
                // The theme biome is used only if it is in the unlocked set; otherwise the code
                // falls through to the weighted pick.
                DungeonGenerator synthDefault = DungeonRegistry.Find(pos);
                if (synthDefault != null && DungeonTheme.TryGet(synthDefault.transform.position, synthDefault, out Heightmap.Biome theme)
                    && unlocked.Any(o => o.Biome == theme))
                {
                    biome = theme;
                    return true;
                }
            }

            float bias = BrareViaPlugin.LootNewerBiomeBias.Value;
            // Weight is 1 + index × bias. Example: three unlocked entries with bias 0.5 weigh 1,
            // 1.5 and 2 (sum 4.5). A pick of 2.0 drops to 1.0, then to -0.5, so the second biome
            // wins.
            var weights = unlocked.Select((e, i) => 1f + i * bias).ToList();
            float pick = UnityEngine.Random.value * weights.Sum();
            for (int i = 0; i < unlocked.Count; i++)
            {
                pick -= weights[i];
                if (pick <= 0f)
                {
                    biome = unlocked[i].Biome;
                    return true;
                }
            }

            // Catches a pick that stays just above zero after float rounding.
            biome = unlocked[unlocked.Count - 1].Biome;
            return true;
        }

        internal static bool ThemeBiome(string generatorName, out Heightmap.Biome biome)
        {
            biome = default;
            // LootThemeBiomes is a comma list of "nameFragment:Biome". The first item whose
            // fragment appears in the generator name (case-insensitive) and whose biome parses
            // wins, so item order matters.
            foreach (string s in BrareViaPlugin.LootThemeBiomes.Value.Split(
                new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] p = s.Split(new[] { ':' }, 2);
                if (p.Length == 2
                    && generatorName.IndexOf(p[0].Trim(), StringComparison.OrdinalIgnoreCase) >= 0
                    && Enum.TryParse(p[1].Trim(), true, out biome))
                {
                    return true;
                }
            }

            return false;
        }

        public static void ApplyPov(Harmony h)
        {
            // Targets are resolved by name, so each may be null. Each hook is installed on its
            // own, and a failure only clears its ready flag.
            System.Reflection.MethodInfo grant = PovLegacyCompat.Method("PassiveTree.Loot.LootDrops:Grant");
            System.Reflection.MethodInfo chest = PovLegacyCompat.Method("PassiveTree.Loot.LootDrops:Chest");
            System.Reflection.MethodInfo chestBiome = PovLegacyCompat.Method("PassiveTree.WorldChests:BiomeOf");
            System.Reflection.MethodInfo vanilla = AccessTools.Method(typeof(Heightmap), "FindBiome", new[] { typeof(Vector3) });
            // The flags start false on every call and are raised only after a patch succeeds.
            PovGrantFilterReady = false;
            PovChestFilterReady = false;
            if (grant != null && vanilla != null)
            {
                try
                {
                    // If the grant patch throws after this succeeds, the FindBiome prefix stays
                    // installed but acts only while Active is true, and nothing else sets Active.
                    h.Patch(vanilla, prefix: Hm(nameof(FindBiomePrefix)));
                    h.Patch(grant, prefix: Hm(nameof(GrantPrefix)), finalizer: Hm(nameof(GrantFinalizer)));
                    PovGrantFilterReady = true;
                }
                catch (Exception e)
                {
                    BrareViaPlugin.Log.LogWarning("LootGate: PoV creature-loot biome hook failed; known-tier item filtering remains active: " + e.Message);
                }
            }
            else
            {
                BrareViaPlugin.Log.LogWarning("LootGate: PoV creature-loot biome hook not found; known-tier item filtering remains active, but PoV's two-biome roll steering is unavailable.");
            }

            bool chestBiomeReady = false;
            bool chestFillReady = false;
            if (chestBiome != null)
            {
                try { h.Patch(chestBiome, postfix: Hm(nameof(ChestBiomePostfix))); chestBiomeReady = true; }
                catch (Exception e) { BrareViaPlugin.Log.LogWarning("LootGate: PoV chest biome hook failed: " + e.Message); }
            }
            else
            {
                BrareViaPlugin.Log.LogWarning("LootGate: PoV WorldChests.BiomeOf was not found; PoV chest biome steering is unavailable.");
            }

            if (chest != null)
            {
                // Priority.Last makes ChestPostfix run after other postfixes on the chest fill, so
                // it filters their additions too.
                try { h.Patch(chest, prefix: Hm(nameof(ChestPrefix)), postfix: new HarmonyMethod(typeof(LootGate).GetMethod(nameof(ChestPostfix), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)) { priority = Priority.Last }); chestFillReady = true; }
                catch (Exception e) { BrareViaPlugin.Log.LogWarning("LootGate: PoV chest fill hook failed: " + e.Message); }
            }
            else
            {
                BrareViaPlugin.Log.LogWarning("LootGate: PoV LootDrops.Chest was not found; its chest fill cannot be post-filtered by Eternal.");
            }
            // The chest filter counts as ready only when both the biome override and the fill hook
            // are in place.
            PovChestFilterReady = chestBiomeReady && chestFillReady;

            // This hook does not depend on the named targets above; ore injection stays guarded by
            // its own checks and the per-chest ZDO mark.
            System.Reflection.MethodInfo defaults = AccessTools.Method(typeof(Container), "AddDefaultItems");
            if (defaults != null)
            {
                h.SafePatch(defaults, postfix: Hm(nameof(AddDefaultItemsPostfix)));
            }

            BrareViaPlugin.Log.LogInfo(
                $"LootGate: PoV loot hooks ready (creatures: {PovGrantFilterReady}, chests: {PovChestFilterReady}); boss-gated loot and progression steering active where supported.");
        }

        /// <summary>
        /// achieved is the highest index whose entry is unkeyed or defeated, even past an
        /// undefeated gap; next is achieved + 1, capped at the last index. Example: four entries,
        /// the first unkeyed, key 1 set, key 2 unset: achieved 1, next 2. Nothing unlocked gives 0.
        /// </summary>
        internal static bool ProgressionWindow(out int achieved, out int next)
        {
            achieved = 0; next = 0;
            var entries = Entries();
            // An empty list returns false, and callers treat that as "no restriction".
            if (entries == null || entries.Count == 0) { return false; }
            int achievedIndex = -1;
            var zs = ZoneSystem.instance;
            for (int i = 0; i < entries.Count; i++)
            {
                string key = entries[i].Key;
                if (string.IsNullOrEmpty(key) || (zs != null && zs.GetGlobalKey(key))) { achievedIndex = i; }
            }
            if (achievedIndex < 0) { achievedIndex = 0; }
            achieved = System.Math.Max(0, achievedIndex);
            next = System.Math.Min(achieved + 1, entries.Count - 1);
            return true;
        }

        internal static bool TryPickProgressionBiome(out Heightmap.Biome biome)
        {
            biome = default;
            if (!ProgressionWindow(out int achieved, out int next)) { return false; }
            var entries = Entries();
            int lo = achieved, hi = next;
            // Unity's int Random.Range excludes its max, so hi + 1 makes next reachable: an even
            // pick between the achieved and next tiers.
            int pick = lo == hi ? lo : UnityEngine.Random.Range(lo, hi + 1);
            biome = entries[pick].Biome;
            return true;
        }

        /// <summary>
        /// The tier is compared directly with entry indices from ProgressionWindow. A disabled
        /// setting, a negative tier or an empty list allows everything.
        /// </summary>
        internal static bool IsProgressionTierAllowed(int tier)
        {
            if (BrareViaPlugin.LootProgressionEnabled == null || !BrareViaPlugin.LootProgressionEnabled.Value) { return true; }
            if (tier < 0) { return true; }
            if (!ProgressionWindow(out int lo, out int hi)) { return true; }
            return tier >= lo && tier <= hi;
        }

        /// <summary>
        /// Returns a HarmonyMethod for a private static method of this class found by name.
        /// </summary>
        private static HarmonyMethod Hm(string name) =>
            new HarmonyMethod(typeof(LootGate).GetMethod(name,
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic));

        private static bool GrantPrefix(object[] __args)
        {
            // The third argument is taken as the drop site when it is a Vector3; otherwise
            // Vector3.zero.
            Vector3 site = __args != null && __args.Length > 2 && __args[2] is Vector3 v ? v : Vector3.zero;
            if (BrareViaPlugin.LootProgressionEnabled != null && BrareViaPlugin.LootProgressionEnabled.Value)
            {
                // Progression mode only forces the biome, and only when the FindBiome hook is
                // live. It never cancels the grant.
                if (PovGrantFilterReady && TryPickProgressionBiome(out Heightmap.Biome forced))
                {
                    Current = forced;
                    Active = true;
                }
                return true;
            }
            if (!BrareViaPlugin.LootGateEnabled.Value)
            {
                return true;
            }
            if (!EndlessPortal.IsLootSite(site))
            {
                // Outside loot sites only the scaling step may change the biome.
                WorldStepOn(site);
                return true;
            }
            if (!TryChoose(site, out Heightmap.Biome biome))
            {
                // Returning false skips the original Grant, so nothing drops when no biome is
                // allowed.
                return false;
            }
            Current = biome;
            Active = true;
            return true;
        }

        private static void GrantFinalizer()
        {
            // Harmony runs finalizers even when the original throws, so Active cannot leak into
            // later FindBiome calls.
            Active = false;
        }

        private static void WorldStepOn(Vector3 pos)
        {
            // Unlike Step, this path treats a null LootScaling entry as disabled.
            if (BrareViaPlugin.LootScaling == null || !BrareViaPlugin.LootScaling.Value) { return; }
            try
            {
                // Active is not yet set on this path, so this reads the real biome at the
                // position.
                Heightmap.Biome cur = Heightmap.FindBiome(pos);
                Heightmap.Biome stepped = Step(cur);
                // The override is set only when the step changed the biome.
                if (stepped != cur)
                {
                    Current = stepped;
                    Active = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// FindBiome is static, so while Active every caller, not just the loot code, gets Current.
        /// </summary>
        private static bool FindBiomePrefix(ref Heightmap.Biome __result)
        {
            if (!Active)
            {
                return true;
            }

            __result = Current;
            return false; // skip the original
        }

        // Dungeon chests are only filled while some loot biome is allowed.
        private static bool ChestPrefix(object[] __args)
        {
            // In progression mode chests are never blocked; ChestPostfix filters their contents
            // instead.
            if (BrareViaPlugin.LootProgressionEnabled != null && BrareViaPlugin.LootProgressionEnabled.Value) { return true; }
            if (!BrareViaPlugin.LootGateEnabled.Value)
            {
                return true;
            }
            // The first argument is taken as the container being filled.
            Container c = __args != null && __args.Length > 0 ? __args[0] as Container : null;
            if (c == null || !EndlessPortal.IsLootSite(c.transform.position))
            {
                return true;
            }

            // Returning false skips the chest fill entirely.
            return AnyAllowed();
        }

        // Dungeon chests follow the gate; chests elsewhere only get the scaling step.
        private static void ChestBiomePostfix(object[] __args, ref Heightmap.Biome __result)
        {
            Container c = __args != null && __args.Length > 0 ? __args[0] as Container : null;
            if (c == null)
            {
                return;
            }

            // In progression mode the biome is replaced whenever a pick is possible, at loot sites
            // or not.
            if (BrareViaPlugin.LootProgressionEnabled != null && BrareViaPlugin.LootProgressionEnabled.Value)
            {
                if (TryPickProgressionBiome(out Heightmap.Biome picked))
                {
                    __result = picked;
                }
                return;
            }

            if (!BrareViaPlugin.LootGateEnabled.Value) { return; }
            if (!EndlessPortal.IsLootSite(c.transform.position))
            {
                // Chests outside loot sites keep their own biome, apart from a possible one-tier
                // step.
                __result = Step(__result);
                return;
            }

            // If no biome is allowed, the chest keeps the biome computed before this postfix.
            if (TryChoose(c.transform.position, out Heightmap.Biome biome))
            {
                __result = biome;
            }
        }

        // Strips the non-unlocked items off the filled chest and runs last
        // (priority Last) so it also sees top-ups from other mods.
        private static void ChestPostfix(object[] __args)
        {
            Container c = __args != null && __args.Length > 0 ? __args[0] as Container : null;
            if (c != null)
            {
                // Unknown-tier gear survives only when both chest hooks are installed.
                LootProgressionFilter.FilterContainer(c, PovChestFilterReady);
            }
            // Called even with a null container; TryInjectPovOres returns at once in that case.
            TryInjectPovOres(c);
        }

        // "More ore in chests": gives the filled chest a chance to roll an ore/gem.
        // One roll per chest (ZDO-marked).
        private static void AddDefaultItemsPostfix(Container __instance)
        {
            TryInjectPovOres(__instance);
        }

        /// <summary>
        /// Checks run in order: setting, loot site, chance roll, then the per-chest mark. The mark
        /// is written only after the roll passes, so a chest that fails the roll stays unmarked.
        /// </summary>
        internal static void TryInjectPovOres(Container c)
        {
            try
            {
                if (c == null || !BrareViaPlugin.PovChestOres.Value) { return; }
                if (!EndlessPortal.IsLootSite(c.transform.position)) { return; }
                if (UnityEngine.Random.value > BrareViaPlugin.PovChestOreChance.Value) { return; }
                ZNetView nv = c.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) { return; }
                ZDO z = nv.GetZDO();
                if (z.GetBool("ed_pov_ore", false)) { return; }
                // Set before the prefab lookup, so a chest whose lookup finds no ore still counts
                // as rolled.
                z.Set("ed_pov_ore", true);

                Inventory inv = c.GetInventory();
                if (inv == null || ZNetScene.instance == null) { return; }
                var roster = BrareViaPlugin.PovChestOreList.Value.Split(',')
                    .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                if (roster.Count == 0) { return; }
                string chosen = null; GameObject prefab = null;
                // Up to roster.Count random draws with replacement; repeated draws of missing
                // names can miss a valid prefab.
                for (int attempt = 0; attempt < roster.Count; attempt++)
                {
                    string prefabName = roster[UnityEngine.Random.Range(0, roster.Count)];
                    prefab = ZNetScene.instance.GetPrefab(prefabName);
                    if (prefab != null) { chosen = prefabName; break; }
                }
                if (prefab == null || chosen == null)
                {
                    if (BrareViaPlugin.PovLogRolls.Value)
                    {
                        BrareViaPlugin.Log.LogInfo("Chest ores: no listed PoV ore prefab found in this game; skipped.");
                    }
                    return;
                }
                ItemDrop id = prefab.GetComponent<ItemDrop>();
                if (id == null || id.m_itemData == null) { return; }
                int lo = BrareViaPlugin.PovChestOreMin.Value;
                // hi is raised to lo when the configured max is below min. Example: min 2, max 5
                // gives a stack of 2 to 5 inclusive.
                int hi = Mathf.Max(lo, BrareViaPlugin.PovChestOreMax.Value);
                int stack = UnityEngine.Random.Range(lo, hi + 1);
                ItemDrop.ItemData data = id.m_itemData.Clone();
                // The stack is clamped to 1 .. the item's max stack size.
                data.m_stack = Mathf.Clamp(stack, 1, data.m_shared.m_maxStackSize);
                // AddItem returning false, such as when the chest is full, drops the ore silently.
                if (inv.AddItem(data) && BrareViaPlugin.PovLogRolls.Value)
                {
                    BrareViaPlugin.Log.LogInfo($"Chest ores: added {data.m_stack}× {chosen} to an endless dungeon chest.");
                }
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Chest ores inject failed: " + e.Message);
            }
        }
    }

    // Gate over loot items by progression tier. Known-tier items pass only inside the
    // progression window; gear and tools of unknown tier pass only from third-party rolls.
    internal static class LootProgressionFilter
    {
        /// <summary>
        /// Prefab names that always pass the filter, whatever their tier; comparison ignores case.
        /// </summary>
        private static readonly HashSet<string> Protected = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "HardAntler", "CryptKey", "Wishbone", "DragonTear",
            "GoblinTotem", "DvergrKey", "Sealbreaker",
            "QueenDrop", "FaderDrop", "KallFimbulbringerDrop"
        };

        /// <summary>
        /// These overloads treat the item as not coming from a third-party roll.
        /// </summary>
        internal static bool Allowed(ItemDrop.ItemData item) => Allowed(item, null, false);

        internal static bool Allowed(ItemDrop.ItemData item, string prefab) => Allowed(item, prefab, false);

        /// <summary>
        /// Decision order: setting off, null item, material or trophy, protected prefab, or no
        /// prefab name all pass. A known tier must sit inside the progression window. An unknown
        /// tier passes unless it is gear or a tool not from a third-party roll.
        /// </summary>
        internal static bool Allowed(ItemDrop.ItemData item, string prefab, bool fromPovRoll)
        {
            try
            {
                if (BrareViaPlugin.LootProgressionEnabled == null || !BrareViaPlugin.LootProgressionEnabled.Value) { return true; }
                if (item == null || item.m_shared == null) { return true; }
                var t = item.m_shared.m_itemType;
                if (t == ItemDrop.ItemData.ItemType.Material || t == ItemDrop.ItemData.ItemType.Trophy) { return true; }
                // Resolve the prefab from the item when the caller did not name it.
                if (string.IsNullOrEmpty(prefab) && item.m_dropPrefab != null) { prefab = item.m_dropPrefab.name; }
                if (!string.IsNullOrEmpty(prefab) && Protected.Contains(prefab)) { return true; }
                if (string.IsNullOrEmpty(prefab)) { return true; }
                int tier = KeyGate.Tier(prefab);
                if (tier >= 0) { return LootGate.IsProgressionTierAllowed(tier); }
                return fromPovRoll || !IsGearOrTool(t);
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogDebug("Loot progression filter (item): " + e.Message);
                // On an exception, third-party rolls pass if either hook is ready; otherwise only
                // non-gear, or items without shared data, pass.
                return (fromPovRoll && (LootGate.PovGrantFilterReady || LootGate.PovChestFilterReady))
                    || item?.m_shared == null || !IsGearOrTool(item.m_shared.m_itemType);
            }
        }

        /// <summary>
        /// Weapons, bows, shields, armour slots, utility items and tools count as gear here.
        /// </summary>
        private static bool IsGearOrTool(ItemDrop.ItemData.ItemType type)
        {
            return type == ItemDrop.ItemData.ItemType.OneHandedWeapon
                || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                || type == ItemDrop.ItemData.ItemType.Bow
                || type == ItemDrop.ItemData.ItemType.Shield
                || type == ItemDrop.ItemData.ItemType.Helmet
                || type == ItemDrop.ItemData.ItemType.Chest
                || type == ItemDrop.ItemData.ItemType.Legs
                || type == ItemDrop.ItemData.ItemType.Shoulder
                || type == ItemDrop.ItemData.ItemType.Utility
                || type == ItemDrop.ItemData.ItemType.Tool;
        }

        // Strips non-unlocked items from a container's inventory.
        // fromPovRoll: true lets gear and tools of unknown tier stay.
        internal static void FilterContainer(Container container, bool fromPovRoll = false)
        {
            try
            {
                // Does nothing unless progression filtering is on.
                if (container == null || BrareViaPlugin.LootProgressionEnabled == null || !BrareViaPlugin.LootProgressionEnabled.Value) { return; }
                Inventory inv = container.GetInventory();
                if (inv == null) { return; }
                // Items are collected first and removed afterwards, so the inventory is not
                // changed while it is being enumerated.
                var removals = new List<ItemDrop.ItemData>();
                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                {
                    if (item == null) { continue; }
                    if (!Allowed(item, null, fromPovRoll)) { removals.Add(item); }
                }
                foreach (ItemDrop.ItemData r in removals) { inv.RemoveItem(r); }
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogDebug("Loot progression filter (container): " + e.Message);
            }
        }
    }

    // Lets the local player drink the same potion again while it is still working.
    // Vanilla blocks a potion while it is active; food rules are left intact.
    internal static class PotionsUnlimited
    {
        /// <summary>
        /// Null until Init runs; CanPre treats null as disabled.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> Enabled;

        internal static void Init(BepInEx.Configuration.ConfigFile cfg)
        {
            Enabled = cfg.Bind("Loot", "UnlimitedPotions", true,
                EternalLocalization.ConfigText("Drink potions (mead and similar) as often as you like, even while the same potion is still working. Food is not changed."));
        }

        // Looked up by name, so builds without the method are skipped.
        internal static void Apply(Harmony h)
        {
            try
            {
                // Only the first declared CanConsumeItem that returns bool is patched, and the
                // break stops further overloads from being patched.
                foreach (var m in AccessTools.GetDeclaredMethods(typeof(Player)))
                {
                    if (m.Name == "CanConsumeItem" && m.ReturnType == typeof(bool))
                    {
                        h.SafePatch(m, prefix: new HarmonyMethod(typeof(PotionsUnlimited), nameof(CanPre)));
                        break;
                    }
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("PotionsUnlimited: " + e.Message); }
        }

        /// <summary>
        /// Forces true and skips the vanilla check only for the local player's consumables that
        /// carry a status effect and have no food, stamina or eitr value. Every other case runs the
        /// original.
        /// </summary>
        private static bool CanPre(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                if (Enabled == null || !Enabled.Value || item == null || __instance != Player.m_localPlayer) { return true; }
                var sh = item.m_shared;
                if (sh == null || sh.m_itemType != ItemDrop.ItemData.ItemType.Consumable) { return true; }
                if (sh.m_consumeStatusEffect == null) { return true; }
                // mead only: food keeps the vanilla rules
                if (sh.m_food > 0f || sh.m_foodStamina > 0f || sh.m_foodEitr > 0f) { return true; }
                __result = true;
                return false;
            }
            catch { return true; }
        }
    }

    // Right-click invokes Back.
    internal sealed class RightClickBack : MonoBehaviour, UnityEngine.EventSystems.IPointerClickHandler
    {
        /// <summary>
        /// Callback run on a right click; while null, clicks do nothing.
        /// </summary>
        internal Action Back;

        public void OnPointerClick(UnityEngine.EventSystems.PointerEventData e)
        {
            // Left and middle clicks, and null event data, are ignored.
            if (e == null || e.button != UnityEngine.EventSystems.PointerEventData.InputButton.Right)
            {
                return;
            }
            // Exceptions from the callback are logged at debug level and do not reach the UI event
            // system.
            try { Back?.Invoke(); }
            catch (Exception ex) { BrareViaPlugin.Log.LogDebug("RightClickBack: " + ex.Message); }
        }
    }
}
