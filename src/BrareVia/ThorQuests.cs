/*
 * Runs Thor's quest board for the local player: quests are kept as delimited text in the player's
 * custom data, topped up from a seeded random, and finished by one of three routes. Trophy quests
 * count the trophy in the inventory, while a throttled tick marks a hunting ground and spawns
 * ZDO-tagged bounty creatures whose drop lists a Harmony postfix rewrites to give the quest
 * trophy. Stone quests advance through StoneDefeated, and boss quests summon a scaled creature
 * from TurnIn and complete on a Character.OnDeath postfix or on the Tick backstop. Completed
 * quests raise a favour counter whose Level drives PriceFactor and OfferFactor. Apply must run
 * first, because most members read the config entries it binds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // Thor's quests about the Corrupted Stones of Sveigðir: each asks for TROPHIES of one of
    // the corrupted creatures of an opened biome (he marks a hunting ground on your map, and the
    // bounty creatures there drop the trophy), for DEFEATING stones in a biome, or for HUNTING
    // a made-up boss. Rewards scale with his prices; completed quests raise his favour.
    //
    // Player keys:
    //   ed_thor_quests        "Kind|Target|Need|Have|Reward|DoneDay|From|FavorAwarded;..."
    //   ed_thor_favor         quests completed
    //   ed_thor_reroll        "day"   - one reroll per day
    //   ed_thor_reroll_count  rerolls so far
    //   ed_thor_grounds       "Trophy,x,z,Spawned;..."
    internal static class ThorQuests
    {
        /// <summary>
        /// One quest row. Save writes its fields in a fixed order and Load reads them back by
        /// position, so the two must change together.
        /// </summary>
        internal sealed class Quest
        {
            public string Kind;     // "trophy" | "stone" | "boss"
            public string Target;   // trophy prefab name, or the biome, or the made-up boss's id
            /// <summary>
            /// Have is only counted for stone and boss quests. Trophy progress is never stored and
            /// is read live from the inventory by Carried.
            /// </summary>
            public int Need, Have, Reward;
            /// <summary>
            /// Set by AwardFavor so each quest adds favour at most once. It is written as "1" or
            /// "0" and only persists when the list holding the quest is saved.
            /// </summary>
            public bool FavorAwarded;
            public string From = "";   // the creature that drops the trophy, or the boss's base creature
            public int DoneDay = -1;   // >=0: turned in on that day
        }

        /// <summary>
        /// A hunting ground for one open trophy quest, found by its trophy name. The list holds at
        /// most one ground per trophy.
        /// </summary>
        private sealed class Ground
        {
            public string Trophy;
            /// <summary>
            /// Only x and z matter. y is kept at 0, and SpawnBounty looks up the real ground height
            /// when it places creatures.
            /// </summary>
            public Vector3 Pos;
            /// <summary>
            /// Saved to GroundsKey, so creatures are spawned once per ground even across reloads.
            /// </summary>
            public bool Spawned;
            /// <summary>
            /// Time.time when the ground was created, loaded or spawned. It is not saved.
            /// BountyTick uses it as a 30 s grace period before it judges a spawned ground empty.
            /// </summary>
            public float Since;
        }

        /// <summary>
        /// These entries stay null until Apply binds them. Only Level checks Enabled for null, so
        /// the other members assume Apply has already run.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> EliteTrophy;
        internal static ConfigEntry<int> Quests, FavorPerLevel, MaxLevel;
        internal static ConfigEntry<float> RewardMultiplier, FavorStep, TaskValue;
        internal static ConfigEntry<float> StoneQuestShare, StoneTrophyChance, StoneReward;
        internal static ConfigEntry<float> BossQuestShare, BossReward;
        internal static ConfigEntry<float> BossDistance;
        internal static ConfigEntry<int> BossStars;
        internal static ConfigEntry<string> BossBases;

        private const string QuestKey = "ed_thor_quests";
        private const string FavorKey = "ed_thor_favor";
        private const string RerollKey = "ed_thor_reroll";
        private const string RerollCountKey = "ed_thor_reroll_count";
        internal const string Trophy = "trophy";
        internal const string Stone = "stone";
        internal const string Boss = "boss";
        /// <summary>
        /// ZDO string key on a bounty creature. It holds the trophy prefab name of its quest, and
        /// any non-empty value marks the creature as a bounty.
        /// </summary>
        internal const string BountyKey = "ed_bounty";
        private const string GroundsKey = "ed_thor_grounds";

        /// <summary>
        /// The player whose grounds are in _grounds. GroundsLoad reads the saved text again only
        /// when this reference changes.
        /// </summary>
        private static Player _groundsFor;
        /// <summary>
        /// Next Time.time at which BountyTick does real work.
        /// </summary>
        private static float _groundsAt;
        /// <summary>
        /// The summoned boss while it is tracked. SummonBoss sets it, and CompleteTrackedBoss or
        /// Tick clears it or stops tracking it.
        /// </summary>
        private static Character _boss;
        private static bool _tracking;
        /// <summary>
        /// Target of the quest whose boss is tracked. It is compared with the boss's "ed_qboss" ZDO
        /// stamp and used to find the quest to complete.
        /// </summary>
        private static string _bossTarget = "";
        /// <summary>
        /// Bounty status cached by Unity instance ID, so each creature's ZDO is read at most once
        /// while the cache lasts.
        /// </summary>
        private static readonly Dictionary<int, bool> _bountyCache = new Dictionary<int, bool>();
        /// <summary>
        /// Creature prefab to trophy prefab name, with null stored for creatures that have no
        /// trophy. Keys are case-insensitive.
        /// </summary>
        private static readonly Dictionary<string, string> _trophyOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Binds this feature's config and patches, and also initialises and patches a long list of
        /// other systems of the plugin in between.
        /// </summary>
        public static void Apply(Harmony h)
        {
            var cfg = BrareViaPlugin.Instance.Config;
            // Bounty drop swap: one cheap ZDO read per drop list.
            var gen = AccessTools.Method(typeof(CharacterDrop), "GenerateDropList");
            if (gen != null) h.SafePatch(gen, postfix: new HarmonyMethod(typeof(ThorQuests), nameof(BountyDrops)));
            Enabled = cfg.Bind("ThorQuests", "Enabled", true, EternalLocalization.ConfigText("Thor gives you quests about the Corrupted Stones of Sveigðir (bring trophies of their creatures, defeat stones) and hunts for made-up bosses, for coins and favour."));
            Quests = cfg.Bind("ThorQuests", "Quests", 3, new ConfigDescription(EternalLocalization.ConfigText("Quests he has for you at a time."), new AcceptableValueRange<int>(1, 6)));
            TaskValue = cfg.Bind("ThorQuests", "TaskValue", 10f, EternalLocalization.ConfigText("How big a quest is: about this many times the worth of its biome, in coins at his prices."));
            RewardMultiplier = cfg.Bind("ThorQuests", "RewardMultiplier", 2.0f, EternalLocalization.ConfigText("Coins paid: this many times what the quest is worth at his prices."));
            StoneQuestShare = cfg.Bind("ThorQuests", "StoneQuestShare", 0.35f, new ConfigDescription(EternalLocalization.ConfigText("Share of new quests that ask you to defeat Corrupted Stones of Sveigðir in a biome (the rest ask for trophies)."), new AcceptableValueRange<float>(0f, 1f)));
            StoneReward = cfg.Bind("ThorQuests", "StoneReward", 1.5f, EternalLocalization.ConfigText("A stone quest is worth this many times a trophy quest of the same biome."));
            StoneTrophyChance = cfg.Bind("ThorQuests", "StoneTrophyChance", 0.25f, new ConfigDescription(EternalLocalization.ConfigText("Extra chance a creature sent by a Corrupted Stone drops its trophy (on top of its own drops)."), new AcceptableValueRange<float>(0f, 1f)));
            EliteTrophy = cfg.Bind("ThorQuests", "EliteTrophy", true, EternalLocalization.ConfigText("Elites sent by a Corrupted Stone always drop their trophy."));
            FavorPerLevel = cfg.Bind("ThorQuests", "FavorPerLevel", 5, EternalLocalization.ConfigText("Quests done per favour level."));
            BossQuestShare = cfg.Bind("ThorQuests", "BossQuestShare", 0.25f, new ConfigDescription(EternalLocalization.ConfigText("Chance that a new quest is a boss hunt: Thor names a made-up boss (not one of the game's bosses) of a biome you have opened. Only one boss hunt is open at a time. 0 = none."), new AcceptableValueRange<float>(0f, 1f)));
            BossReward = cfg.Bind("ThorQuests", "BossReward", 3f, EternalLocalization.ConfigText("A boss hunt is worth this many times a trophy quest of the same biome."));
            ShieldCombat.Init(cfg); ShieldCombat.Apply(h);
            WeaponStyles.Init(cfg); WeaponStyles.Apply(h);
            RunFatigue.Init(cfg); RunFatigue.Apply(h);
            AirAttackers.Init(cfg); AirAttackers.Apply(h);
            ArcherHoming.Init(cfg); ArcherHoming.Apply(h);
            EternalActiveAbilities.PatchAttacks(h);
            NodeEffects.Init(cfg); NodeEffects.Apply(h);
            Factions.Init(cfg); Factions.Apply(h);
            Hunger.Init(cfg); Hunger.Apply(h);
            GuardianTotems.Init(cfg); GuardianTotems.Apply(h);
            TotemBreaker.Apply(h);
            PovSettings.Init(cfg); PovSettings.Apply(h);
            EternalExp.Apply(h);
            TreeClouds.Init(cfg);
            PovTreeLookup.Init(cfg);
            ZoomCamera.Init(cfg); ZoomCamera.Apply(h);
            TextureCache.Init(cfg);
            LootAwayFromHotbar.Init(cfg); LootAwayFromHotbar.Apply(h);
            NearbyScan.Init(cfg); NearbyScan.Apply(h);
            SpawnHealth.Init(cfg); SpawnHealth.Apply(h);
            LoginFill.Init(cfg); LoginFill.Apply(h);
            // Death postfix for boss hunts, and a second way to see a boss die besides the check
            // in Tick.
            var death = AccessTools.Method(typeof(Character), "OnDeath");
            if (death != null) h.SafePatch(death, postfix: new HarmonyMethod(typeof(ThorQuests), nameof(BossDeathPostfix)));
            PovCounters.Init(cfg); PovCounters.Apply(h);
            WorldTime.Init(cfg); WorldTime.Apply(h);
            // Parsed by BossPool on each call, so edits take effect the next time a boss quest is
            // made.
            BossBases = cfg.Bind("ThorQuests", "BossBases", "Meadows:Boar,Neck;BlackForest:Troll,Greydwarf_Brute;Swamp:Abomination,Draugr_Elite;Mountain:StoneGolem,Fenring;Plains:GoblinBrute,Lox;Mistlands:SeekerBrute,Seeker;AshLands:Morgen,Charred_Melee;DeepNorth:Fenring_Cultist,Troll", EternalLocalization.ConfigText("Biome:creature,creature;... the ordinary creatures Thor's made-up bosses are built from (their prefab names). Each hunt gets a name, two traits and more stars, and never counts as the game's own boss."));
            BossStars = cfg.Bind("ThorQuests", "BossStars", 2, new ConfigDescription(EternalLocalization.ConfigText("Stars a made-up boss has at least (your power adds up to 2 more, and the Cursed and Ancient traits more again)."), new AcceptableValueRange<int>(0, 5)));
            BossDistance = cfg.Bind("ThorQuests", "BossDistance", 40f, new ConfigDescription(EternalLocalization.ConfigText("How far in front of you the boss stands when you press Seek, in metres."), new AcceptableValueRange<float>(15f, 80f)));
            MaxLevel = cfg.Bind("ThorQuests", "MaxLevel", 5, EternalLocalization.ConfigText("Highest favour level."));
            // Per level: price factor (1 - FavorStep * level), offer factor (1 + FavorStep * level).
            FavorStep = cfg.Bind("ThorQuests", "FavorStep", 0.04f, EternalLocalization.ConfigText("Per favour level: his goods this much cheaper and his offers this much better."));
        }

        // ------------------------------------------------------------ favour

        internal static int Favor
        {
            // Returns 0 when there is no local player, no key or no parsable number, and clamps
            // stored negatives to 0.
            get
            {
                Player p = Player.m_localPlayer;
                string v;
                int n;
                return p != null && p.m_customData != null && p.m_customData.TryGetValue(FavorKey, out v)
                    && int.TryParse(v, out n) ? Mathf.Max(0, n) : 0;
            }
        }

        internal static int Level
        {
            get
            {
                // Example: FavorPerLevel 5 and Favor 12 give 12 / 5 = 2 with integer division,
                // capped at MaxLevel. The Max(1, ...) stops a zero setting from dividing by zero,
                // and a disabled feature always gives level 0.
                return Enabled == null || !Enabled.Value ? 0 : Mathf.Clamp(Favor / Mathf.Max(1, FavorPerLevel.Value), 0, Mathf.Max(0, MaxLevel.Value));
            }
        }

        /// <summary>
        /// Example: FavorStep 0.04 at level 5 gives 1 - 0.2 = 0.8. The 0.1 floor keeps prices
        /// positive when the step or level is large.
        /// </summary>
        internal static float PriceFactor { get { return Mathf.Max(0.1f, 1f - FavorStep.Value * Level); } }

        /// <summary>
        /// Level 5 with step 0.04 gives 1.2. It has no upper bound apart from the MaxLevel cap on
        /// Level.
        /// </summary>
        internal static float OfferFactor { get { return 1f + FavorStep.Value * Level; } }

        // One point per completed quest, given only once.
        private static bool AwardFavor(Quest q, Player p)
        {
            // Returns false without changes for a missing quest or player, or for a quest already
            // credited. Callers use that to tell whether this call gave the point.
            if (q == null || q.FavorAwarded || p == null) return false;
            if (p.m_customData == null) p.m_customData = new Dictionary<string, string>();
            int old = 0; string v;
            // A failed parse leaves old at 0, so a broken counter restarts from 1.
            if (p.m_customData.TryGetValue(FavorKey, out v)) int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out old);
            int now = Mathf.Max(0, old) + 1;
            p.m_customData[FavorKey] = now.ToString(CultureInfo.InvariantCulture);
            // The favour counter is written to custom data at once, but this flag only lives on q.
            // The caller must Save the quest list, or the quest could be credited again later.
            q.FavorAwarded = true;
            BrareViaPlugin.Log.LogInfo(string.Format("Thor favour awarded: {0} '{1}', {2} -> {3}.", q.Kind, q.Target, old, now));
            return true;
        }

        // ------------------------------------------------------------ state

        internal static List<Quest> Load()
        {
            // Returns an empty list when there is no player or nothing stored. An empty list makes
            // Current generate a full set.
            var list = new List<Quest>();
            Player p = Player.m_localPlayer;
            string v;
            if (p == null || p.m_customData == null || !p.m_customData.TryGetValue(QuestKey, out v) || string.IsNullOrEmpty(v)) return list;
            // Records with fewer than six fields are skipped. Numbers that fail to parse become 0,
            // From is optional, and FavorAwarded accepts "1" or a bool text such as "True".
            foreach (string part in v.Split(';'))
            {
                string[] f = part.Split('|');
                if (f.Length < 6) continue;
                int need, have, reward, done;
                int.TryParse(f[2], out need);
                int.TryParse(f[3], out have);
                int.TryParse(f[4], out reward);
                int.TryParse(f[5], out done);
                bool awarded;
                list.Add(new Quest { Kind = f[0], Target = f[1], Need = need, Have = have, Reward = reward, DoneDay = done,
                    From = f.Length > 6 ? f[6] : "", FavorAwarded = f.Length > 7 && (f[7] == "1" || (bool.TryParse(f[7], out awarded) && awarded)) });
            }
            return list;
        }

        internal static void Save(List<Quest> list)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            if (p.m_customData == null) p.m_customData = new Dictionary<string, string>();
            // Field order must match the indices Load reads: Kind, Target, Need, Have, Reward,
            // DoneDay, From, FavorAwarded.
            p.m_customData[QuestKey] = string.Join(";", list.Select(q => q.Kind + "|" + q.Target + "|" + q.Need + "|" + q.Have + "|" + q.Reward + "|" + q.DoneDay + "|" + q.From + "|" + (q.FavorAwarded ? "1" : "0")).ToArray());
        }

        // Open quests (turned-in ones drop at the daily rollover, new ones fill the list up).
        internal static List<Quest> Current()
        {
            ThorMarket.Goods();   // settles a fresh day first
            List<Quest> list = Load();
            int today = ThorMarket.Day;
            // Quests turned in on an earlier day are dropped. Ones turned in today stay, so the
            // board still shows them until the rollover.
            bool change = list.RemoveAll(q => q.DoneDay >= 0 && q.DoneDay < today) > 0;
            change |= list.RemoveAll(q => q.Kind != ThorQuests.Trophy && q.Kind != ThorQuests.Stone && q.Kind != ThorQuests.Boss) > 0;
            // trophy quests whose trophy does not exist in this world are dropped too
            change |= list.RemoveAll(q => q.Kind == ThorQuests.Trophy && ZNetScene.instance != null && ZNetScene.instance.GetPrefab(q.Target) == null) > 0;
            // each reroll gives a different seed => you get fresh ones
            int pick = 0;
            if (Player.m_localPlayer != null && Player.m_localPlayer.m_customData != null)
            {
                // The reroll count goes into the seed, so a reroll on the same day gives different
                // quests.
                string pc; int.TryParse(Player.m_localPlayer.m_customData.TryGetValue(RerollCountKey, out pc) ? pc : "0", out pick);
            }
            // The same day, player, list size and reroll count always give the same seed, so
            // reopening the board does not reshuffle the quests it adds. Example: day 10, list of
            // 2, count 1 gives 79190 + 62 + 104729 plus the player ID, which is cast to int. The
            // int arithmetic wraps silently on overflow.
            System.Random rng = new System.Random(today * 7919 + (int)(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L) + list.Count * 31 + pick * 104729);
            int guard = 0;
            // Fills up to Quests, clamped to 1..6. The guard allows at most 20 Make calls, and a
            // null from Make (no open biome or empty pool) stops the filling. Make receives the
            // list, so new quests avoid targets already on it.
            while (list.Count < Mathf.Clamp(Quests.Value, 1, 6) && guard++ < 20)
            {
                Quest q = Make(rng, list);
                if (q == null) break;
                list.Add(q);
                change = true;
            }
            // Favour is given the moment an objective is met, before the coins are claimed.
            foreach (Quest q in list)
            {
                // Open quests qualify by their objective: carried trophies, or Have for stone and
                // boss quests. Quests already turned in qualify at once. AwardFavor runs only when
                // that test passes, because of the short-circuit.
                if (!q.FavorAwarded && ((q.DoneDay < 0 && (q.Kind == Trophy ? Carried(q) >= q.Need : (q.Kind == Stone || q.Kind == Boss) && q.Have >= q.Need)) || q.DoneDay >= 0)
                    && AwardFavor(q, Player.m_localPlayer))
                {
                    change = true;
                    if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "Thor's quest objective is complete: reputation +1. Claim your coin reward from him.");
                }
            }
            if (change) Save(list);
            return list;
        }

        // Opened biomes (by progression) that have stone creatures or elites, with their tier.
        private static List<KeyValuePair<Heightmap.Biome, int>> OpenStoneBiomes()
        {
            // Progression lists biomes in order, and maxOpen is the index of the last one opened.
            // A biome's index becomes its tier for ThorMarket.Worth.
            int maxOpen; List<Heightmap.Biome> biomes = LootGate.Progression(out maxOpen);
            var outList = new List<KeyValuePair<Heightmap.Biome, int>>();
            // With stones disabled the list is empty, Make returns null, and no new quests appear.
            if (!CorruptedStones.Enabled.Value) return outList;
            for (int i = 0; i < biomes.Count && i <= maxOpen; i++)
            {
                if (CorruptedStones.ListFor(CorruptedStones.Creatures, biomes[i]).Length > 0 || CorruptedStones.ListFor(CorruptedStones.Elites, biomes[i]).Length > 0)
                    outList.Add(new KeyValuePair<Heightmap.Biome, int>(biomes[i], i));
            }
            return outList;
        }

        /// <summary>
        /// Memory copy of GroundsKey for the player in _groundsFor. GroundsSave writes it back
        /// whenever BountyTick changes it.
        /// </summary>
        private static readonly List<Ground> _grounds = new List<Ground>();   // hunting grounds of open trophy quests

        // Is this creature one of Thor's bounties?
        internal static bool IsBounty(Character c)
        {
            // Any exception gives false without caching, so the ZDO is read again on the next
            // call.
            try
            {
                if (c == null || c.IsPlayer()) return false;
                int id = c.GetInstanceID(); bool cached;
                if (_bountyCache.TryGetValue(id, out cached)) return cached;
                // The cache never drops single entries. It is wiped when it passes 2000 entries,
                // and the next calls refill it from the ZDOs.
                if (_bountyCache.Count > 2000) _bountyCache.Clear();   // creatures despawn without telling us
                ZNetView v = c.GetComponent<ZNetView>();
                // A creature counts as a bounty exactly when its ZDO carries a non-empty BountyKey
                // string.
                cached = v != null && v.IsValid() && !string.IsNullOrEmpty(v.GetZDO().GetString(BountyKey));
                _bountyCache[id] = cached; return cached;
            }
            catch { return false; }
        }
        private static string BountyOf(Character c)
        {
            // Returns the trophy tag, or "" for a missing creature, an invalid view or an error.
            // Callers test Length and rely on this.
            try { ZNetView v = c != null ? c.GetComponent<ZNetView>() : null; return v != null && v.IsValid() ? v.GetZDO().GetString(BountyKey) : ""; }
            catch { return ""; }
        }

        private static void GroundsLoad(Player p)
        {
            // Loads only once per player reference, so later ticks work on the memory list.
            if (_groundsFor == p) return;
            _groundsFor = p; _grounds.Clear();
            string v;
            if (p.m_customData == null || !p.m_customData.TryGetValue(GroundsKey, out v) || string.IsNullOrEmpty(v)) return;
            foreach (string part in v.Split(';'))
            {
                // Each record is Trophy,x,z,Spawned, read with the invariant culture to match
                // GroundsSave. Records with too few fields or bad numbers are skipped, and Since
                // restarts at the current time.
                string[] f = part.Split(','); float x, z;
                if (f.Length >= 4 && float.TryParse(f[1], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    && float.TryParse(f[2], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                    _grounds.Add(new Ground { Trophy = f[0], Pos = new Vector3(x, 0f, z), Spawned = f[3] == "1", Since = Time.time });
            }
        }
        private static void GroundsSave(Player p)
        {
            if (p.m_customData == null) p.m_customData = new Dictionary<string, string>();
            // "0.#" keeps one decimal, so saved positions round to 0.1 m.
            p.m_customData[GroundsKey] = string.Join(";", _grounds.Select(g => g.Trophy + "," + g.Pos.x.ToString("0.#", CultureInfo.InvariantCulture) + "," + g.Pos.z.ToString("0.#", CultureInfo.InvariantCulture) + "," + (g.Spawned ? "1" : "0")).ToArray());
        }

        /// <summary>
        /// Returns the first biome in progression order whose creature or elite list names this
        /// prefab. It returns null when none does, or on an error, and PickGround then accepts any
        /// biome.
        /// </summary>
        private static Heightmap.Biome? BiomeOfCreature(string creature)
        {
            try
            {
                int max; var biomes = LootGate.Progression(out max);
                foreach (Heightmap.Biome b in biomes)
                {
                    if (System.Array.IndexOf(CorruptedStones.ListFor(CorruptedStones.Creatures, b), creature) >= 0) return b;
                    if (System.Array.IndexOf(CorruptedStones.ListFor(CorruptedStones.Elites, b), creature) >= 0) return b;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Tries 300 random points on a 120 to 2500 m ring around the player and keeps the nearest
        /// one that passes every check. For example, if points at 400 m and 1500 m both pass, 400 m
        /// wins. Unity's random is used, not the quest seed, so a replacement ground lands
        /// somewhere new.
        /// </summary>
        private static bool PickGround(Player p, Quest q, out Vector3 at)
        {
            at = Vector3.zero;
            if (WorldGenerator.instance == null) return false;
            Heightmap.Biome? b = BiomeOfCreature(q.From);
            Vector3 from = p.transform.position;
            float best = float.MaxValue; bool found = false;
            for (int i = 0; i < 300; i++)
            {
                float a = UnityEngine.Random.value * Mathf.PI * 2f;
                float d = UnityEngine.Random.Range(120f, 2500f);
                Vector3 c = new Vector3(from.x + Mathf.Cos(a) * d, 0f, from.z + Mathf.Sin(a) * d);
                // Points more than 9800 m from the world centre are discarded.
                if (c.magnitude > 9800f) continue;
                if (b.HasValue && Heightmap.FindBiome(c) != b.Value) continue;
                if (WorldGenerator.instance.GetHeight(c.x, c.z) < 32f) continue;   // offshore
                if (d < best) { best = d; at = c; found = true; }
            }
            // When no point passes, BountyTick skips the quest and tries again on a later tick.
            return found;
        }

        private static string CreatureName(string prefab)
        {
            // Localised display name of the prefab's Character, or the prefab name itself when
            // there is none or an error occurs.
            try { Character ch = ZNetScene.instance != null && ZNetScene.instance.GetPrefab(prefab) != null ? ZNetScene.instance.GetPrefab(prefab).GetComponent<Character>() : null; return ch != null ? Localization.instance.Localize(ch.m_name) : prefab; }
            catch { return prefab; }
        }

        /// <summary>
        /// Counts living characters the game currently lists that carry this trophy tag. Bounties
        /// in unloaded areas are not counted.
        /// </summary>
        private static int BountyAlive(string trophy)
        {
            int n = 0;
            foreach (Character ch in Character.GetAllCharacters())
                if (ch != null && !ch.IsDead() && BountyOf(ch) == trophy) n++;
            return n;
        }

        private static void SpawnBounty(Player p, Quest q, Ground g)
        {
            ZNetScene sc = ZNetScene.instance;
            GameObject prefab = sc.GetPrefab(q.From);
            Character proto = prefab != null ? prefab.GetComponent<Character>() : null;
            if (proto == null) return;
            // One creature per missing trophy, at least 1, capped at 2 for prefabs with 300+ base
            // health and at 4 otherwise. Example: Need 5 with 1 carried gives 4, or 2 for a
            // 600-health creature.
            int count = Mathf.Clamp(q.Need - Carried(q), 1, proto.m_health >= 300f ? 2 : 4);
            // Example: LootPower 0.6 rounds to 1, giving level 2. The level is kept in 1..3.
            int level = Mathf.Clamp(1 + Mathf.RoundToInt(Difficulty.LootPower(p)), 1, 3);
            for (int i = 0; i < count; i++)
            {
                try
                {
                    // The first creature stands on the ground's point. The others scatter 3 to 8 m
                    // around it.
                    float a = UnityEngine.Random.value * Mathf.PI * 2f, d = i == 0 ? 0f : UnityEngine.Random.Range(3f, 8f);
                    Vector3 at = g.Pos + new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
                    // Uses the terrain height at that spot, or the player's height without a
                    // ZoneSystem, then lifts by 0.5 m so the creature does not spawn inside the
                    // ground.
                    at.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : p.transform.position.y;
                    at.y += 0.5f;
                    GameObject obj = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                    Character ch = obj.GetComponent<Character>();
                    ZNetView v = obj.GetComponent<ZNetView>();
                    // Objects without a Character or a valid network view are destroyed rather
                    // than left untagged.
                    if (ch == null || v == null || !v.IsValid()) { UnityEngine.Object.Destroy(obj); continue; }
                    // The tag is what BountyDrops, BountyAlive and AddPins read. It stores the
                    // trophy name, not the creature.
                    v.GetZDO().Set(BountyKey, q.Target);
                    // Primes the cache so IsBounty skips the ZDO read for this creature.
                    _bountyCache[ch.GetInstanceID()] = true;
                    if (level > 1) ch.SetLevel(level);
                    ch.m_name = "Bounty: " + Localization.instance.Localize(ch.m_name);
                }
                catch (Exception ex) { BrareViaPlugin.Log.LogDebug("Thor bounty spawn: " + ex.Message); }
            }
            // Reports the planned count, taken from the number of trophies still missing.
            p.Message(MessageHud.MessageType.Center, "Thor's quarry is here: " + CreatureName(q.From) + (count > 1 ? " (" + count + ")" : "") + ".");
        }

        // Every 2 s: mark a hunting ground for each open trophy quest and spawn its creatures once you come near
        private static void BountyTick()
        {
            // Throttled to one pass every 2 s. The next time is set before the other checks, so a
            // paused state is not polled every frame.
            if (Time.time < _groundsAt) return;
            _groundsAt = Time.time + 2f;
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || Enabled == null || !Enabled.Value || ZNetScene.instance == null || ZoneSystem.instance == null) return;
            GroundsLoad(p);
            List<Quest> quests = Load();
            // Drops grounds with no open trophy quest for their trophy, and grounds whose quest is
            // already met by the carried count.
            bool change = _grounds.RemoveAll(g =>
            {
                Quest q = quests.Find(x => x.Kind == Trophy && x.DoneDay < 0 && x.Target == g.Trophy);
                return q == null || Carried(q) >= q.Need;
            }) > 0;
            foreach (Quest q in quests)
            {
                // Quests with an empty From are skipped, because without a creature name no ground
                // can be spawned. Load gives "" when that field is missing.
                if (q.Kind != Trophy || q.DoneDay >= 0 || string.IsNullOrEmpty(q.From) || Carried(q) >= q.Need) continue;
                Ground g = _grounds.Find(x => x.Trophy == q.Target);
                if (g == null)
                {
                    Vector3 at;
                    if (!PickGround(p, q, out at)) continue;
                    g = new Ground { Trophy = q.Target, Pos = at, Since = Time.time };
                    _grounds.Add(g); change = true;
                    p.Message(MessageHud.MessageType.TopLeft, "Thor has put a bounty on " + CreatureName(q.From) + ": the hunting ground is marked on your map.");
                }
                // Only horizontal distance counts, so height differences do not delay the spawn.
                float dist = Vector2.Distance(new Vector2(p.transform.position.x, p.transform.position.z), new Vector2(g.Pos.x, g.Pos.z));
                if (!g.Spawned)
                {
                    // Creatures spawn only once the player is within 90 m of the ground.
                    if (dist > 90f) continue;
                    // Since restarts here, giving the fresh creatures 30 s before the empty check
                    // below can remove the ground.
                    SpawnBounty(p, q, g); g.Spawned = true; g.Since = Time.time; change = true;
                }
                else if (dist <= 90f && Time.time - g.Since > 30f && BountyAlive(q.Target) == 0)
                {
                    _grounds.Remove(g); change = true;   // nearby, but its creatures are gone: a new ground is picked
                    // Stops the pass here. The quest finds no ground on a later tick and
                    // PickGround chooses a new one.
                    break;
                }
            }
            // Saved only when something changed.
            if (change) GroundsSave(p);
        }

        // Map pins for the bounty: fresh ones for spawned creatures (by ZDO tag), unspawned grounds as memory
        internal static void AddPins(Dictionary<object, object[]> want)
        {
            // Fills want with pins keyed by a live creature's GameObject, or by "thor:" plus the
            // trophy for a ground. Each value holds position, label and pin type, and any error
            // leaves the dictionary as filled so far.
            try
            {
                if (Enabled == null || !Enabled.Value) return;
                var seen = new HashSet<string>();
                foreach (Character ch in Character.GetAllCharacters())
                {
                    if (ch == null || ch.IsDead()) continue;
                    string tag = BountyOf(ch); if (tag.Length == 0) continue;
                    // Trophies whose creatures are loaded get creature pins, and their ground pin
                    // is left out below.
                    seen.Add(tag);
                    want[ch.gameObject] = new object[] { ch.transform.position, "Thor's bounty: " + Localization.instance.Localize(ch.m_name), Minimap.PinType.Boss };
                }
                foreach (Ground g in _grounds)
                    if (!seen.Contains(g.Trophy))
                        want["thor:" + g.Trophy] = new object[] { new Vector3(g.Pos.x, 0f, g.Pos.z), "Thor's hunting ground", Minimap.PinType.Boss };
                if (BossOut)
                    want[_boss.gameObject] = new object[] { _boss.transform.position, "Thor's quarry: " + Localization.instance.Localize(_boss.m_name), Minimap.PinType.Boss };
            }
            catch { }
        }

        // Every drop list asks the tag: a bounty drops its quest trophy instead of any other trophy.
        private static void BountyDrops(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
            try
            {
                // Harmony postfix on GenerateDropList. It edits the returned list in place.
                if (__result == null || __instance == null) return;
                string trophy = BountyOf(__instance.GetComponent<Character>());
                if (trophy.Length == 0 || ZNetScene.instance == null) return;
                GameObject tp = ZNetScene.instance.GetPrefab(trophy);
                if (tp == null) return;
                // Every entry whose prefab name starts with "Trophy" is removed, and exactly one
                // quest trophy is added. Example: Coins x3 and some trophy x1 become Coins x3 and
                // the quest trophy x1. An unknown trophy prefab leaves the list as it was.
                __result.RemoveAll(kv => kv.Key != null && kv.Key.name.StartsWith("Trophy", StringComparison.OrdinalIgnoreCase));
                __result.Add(new KeyValuePair<GameObject, int>(tp, 1));
            }
            catch (Exception ex) { BrareViaPlugin.Log.LogWarning("Thor bounty drop: " + ex.Message); }
        }

        /// <summary>
        /// Picks the first drop whose prefab name starts with "Trophy" and that has an ItemDrop.
        /// Returns null for an empty name or a creature without one.
        /// </summary>
        internal static string TrophyOf(string creature)
        {
            if (string.IsNullOrEmpty(creature)) return null;
            string t;
            if (_trophyOf.TryGetValue(creature, out t)) return t;
            t = null;
            try
            {
                GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(creature) : null;
                CharacterDrop cd = p != null ? p.GetComponent<CharacterDrop>() : null;
                if (cd != null && cd.m_drops != null)
                    foreach (CharacterDrop.Drop d in cd.m_drops)
                        if (d != null && d.m_prefab != null && d.m_prefab.name.StartsWith("Trophy", StringComparison.OrdinalIgnoreCase) && d.m_prefab.GetComponent<ItemDrop>() != null)
                        { t = d.m_prefab.name; break; }
            }
            catch { }
            // Results, null included, are cached only once ZNetScene exists, so lookups made
            // before the scene loads are tried again later.
            if (ZNetScene.instance != null) _trophyOf[creature] = t;
            return t;
        }

        private static float TrophyEach(string creature, int tier)
        {
            // trophies sell against the tier's worth, weighted by the creature's health
            float w = ThorMarket.Worth(tier);
            Character ch = ZNetScene.instance != null && ZNetScene.instance.GetPrefab(creature) != null ? ZNetScene.instance.GetPrefab(creature).GetComponent<Character>() : null;
            float hp = ch != null ? ch.m_health : 50f;
            // Example: a tier worth 20 and a creature with 200 health give 20 × 3 = 60. A missing
            // Character counts as 50 health, giving 1.5 × worth.
            return w * (1f + hp / 100f);
        }

        /// <summary>
        /// Tries a boss hunt, then a stone quest, then a trophy quest, falling through whenever a
        /// step has no candidate. Returns null when there is no open stone biome or no free trophy.
        /// </summary>
        private static Quest Make(System.Random rng, List<Quest> have)
        {
            var biomes = OpenStoneBiomes();
            if (biomes.Count == 0) return null;
            // Trophy names and biome names share this set. Boss targets carry a ".seed" suffix, so
            // they never block a biome.
            var taken = new HashSet<string>(have.Select(q => q.Target), StringComparer.OrdinalIgnoreCase);
            // the made-up boss: one open at a time
            if (BossQuestShare.Value > 0f && rng.NextDouble() < BossQuestShare.Value && !have.Any(h => h.Kind == ThorQuests.Boss))
            {
                // Only biomes whose BossBases entry names at least one existing prefab can host a
                // boss.
                var cap = biomes.Where(x => BossPool(x.Key.ToString()).Count > 0).ToList();
                if (cap.Count > 0)
                {
                    KeyValuePair<Heightmap.Biome, int> b = cap[rng.Next(cap.Count)];
                    List<string> bases = BossPool(b.Key.ToString());
                    // Example: worth 20, TaskValue 10 and BossReward 3 give 600. With
                    // RewardMultiplier 2 that pays 1200 coins, and never less than 20.
                    float gold = ThorMarket.Worth(b.Value) * TaskValue.Value * Mathf.Max(0.1f, BossReward.Value);
                    // The number after the dot is the seed BossIdentity uses for the name and
                    // traits. From is the base creature SummonBoss spawns.
                    return new Quest { Kind = ThorQuests.Boss, Target = b.Key.ToString() + "." + rng.Next(1, 1000000), From = bases[rng.Next(bases.Count)], Need = 1, Reward = Mathf.Max(20, Mathf.RoundToInt(gold * RewardMultiplier.Value)) };
                }
            }
            // stones: a biome not asked for yet
            if (rng.NextDouble() < StoneQuestShare.Value)
            {
                var cand = biomes.Where(x => !taken.Contains(x.Key.ToString())).ToList();
                if (cand.Count > 0)
                {
                    var b = cand[rng.Next(cand.Count)];
                    float gold = ThorMarket.Worth(b.Value) * TaskValue.Value * Mathf.Max(0.1f, StoneReward.Value);
                    // Example: worth 20, TaskValue 10 and StoneReward 1.5 give 300, which pays 600
                    // at multiplier 2, with a floor of 10. Need is 1, so one defeated stone
                    // completes it.
                    return new Quest { Kind = ThorQuests.Stone, Target = b.Key.ToString(), Need = 1, Reward = Mathf.Max(10, Mathf.RoundToInt(gold * RewardMultiplier.Value)) };
                }
            }
            // trophies: pool the corrupted creatures and their elites (elites carry the hunt)
            var pool = new List<(string Creature, string Trophy, int Tier, bool Elite)>();
            foreach (KeyValuePair<Heightmap.Biome, int> b in biomes)
            {
                foreach (string c in CorruptedStones.ListFor(CorruptedStones.Creatures, b.Key))
                {
                    string tr = TrophyOf(c);
                    if (tr != null && !taken.Contains(tr)) pool.Add((c, tr, b.Value, false));
                }
                foreach (string c in CorruptedStones.ListFor(CorruptedStones.Elites, b.Key))
                {
                    string tr = TrophyOf(c);
                    if (tr != null && !taken.Contains(tr)) pool.Add((c, tr, b.Value, true));
                }
            }
            // When a trophy comes from both a normal creature and an elite, the elite entry is
            // kept, so the quest asks for 1.
            pool = pool.GroupBy(x => x.Trophy).Select(g => g.OrderByDescending(x => x.Elite).First()).ToList();   // one per trophy, elite preferred
            if (pool.Count == 0) return null;
            var pick = pool[rng.Next(pool.Count)];
            float each = TrophyEach(pick.Creature, pick.Tier);
            // Example: worth 20, TaskValue 10 and each 60 give 200 / 60 / 2 = 1.67, which rounds
            // to 2, kept in 1..5. Elites always need 1.
            int need = pick.Elite ? 1 : Mathf.Clamp(Mathf.RoundToInt(ThorMarket.Worth(pick.Tier) * TaskValue.Value / each / 2f), 1, 5);
            // Example: each 60 × need 2 × multiplier 2 pays 240 coins, never less than 5.
            return new Quest { Kind = ThorQuests.Trophy, Target = pick.Trophy, From = pick.Creature, Need = need, Reward = Mathf.Max(5, Mathf.RoundToInt(each * need * RewardMultiplier.Value)) };
        }

        /// <summary>
        /// Turns biome enum names into phrases for messages. Unknown names are returned unchanged.
        /// </summary>
        private static string BiomeName(string b)
        {
            switch (b)
            {
                case "BlackForest": return "the Black Forest";
                case "AshLands": return "the Ashlands";
                case "DeepNorth": return "the Deep North";
                case "Mistlands": return "the Mistlands";
                case "Meadows": return "the Meadows";
                case "Mountain": return "the Mountains";
                case "Plains": return "the Plains";
                case "Swamp": return "the Swamp";
                default: return b;
            }
        }

        internal static string Describe(Quest q)
        {
            if (q.Kind == ThorQuests.Boss)
            {
                // Rebuilt from the seed each time, so the text always matches the boss SummonBoss
                // makes.
                string bb; string nm; int[] af; BossIdentity(q, out bb, out nm, out af);
                return "Hunt " + nm + " (" + BAffix[af[0]] + ", " + BAffix[af[1]] + ") in " + BiomeName(bb) + (q.Have >= q.Need ? ": slain" : "");
            }
            if (q.Kind == ThorQuests.Stone)
                return "Defeat Corrupted Stones of Sveigðir in " + BiomeName(q.Target) + " (" + Math.Min(q.Have, q.Need) + "/" + q.Need + ")";
            string n = q.Target;
            // Shows the localised item name, or the prefab name when the item cannot be found.
            try { ItemDrop pr = ZNetScene.instance != null && ZNetScene.instance.GetPrefab(q.Target) != null ? ZNetScene.instance.GetPrefab(q.Target).GetComponent<ItemDrop>() : null; if (pr != null) n = Vault.Localize(pr.m_itemData.m_shared.m_name); }
            catch { }
            return "Bring me " + q.Need + " x " + n + (n.IndexOf("Troll", StringComparison.OrdinalIgnoreCase) >= 0 ? " (giants are my business)" : "");
        }

        /// <summary>
        /// Counts inventory items by their shared name, so any stack of that item counts. Returns 0
        /// for non-trophy quests or a missing prefab.
        /// </summary>
        internal static int Carried(Quest q)
        {
            Player p = Player.m_localPlayer;
            ItemDrop d = q.Kind == Trophy && ZNetScene.instance != null && ZNetScene.instance.GetPrefab(q.Target) != null ? ZNetScene.instance.GetPrefab(q.Target).GetComponent<ItemDrop>() : null;
            return p != null && d != null ? p.GetInventory().CountItems(d.m_itemData.m_shared.m_name) : 0;
        }

        /// <summary>
        /// A quest is ready when it is not yet turned in and its objective is met.
        /// </summary>
        internal static bool Ready(Quest q)
        {
            return q.DoneDay < 0 && (q.Kind == Trophy ? Carried(q) >= q.Need : q.Have >= q.Need);
        }

        internal static void TurnIn(int index)
        {
            Player p = Player.m_localPlayer;
            // The index refers to the order Current returns, which may include quests it has just
            // added.
            List<Quest> list = Current();
            if (p == null || index < 0 || index >= list.Count) return;
            Quest q = list[index];
            // a boss hunt not yet won: the button summons its quarry
            if (q.Kind == ThorQuests.Boss && q.DoneDay < 0 && q.Have < q.Need) { SummonBoss(q); return; }
            if (!Ready(q))
            {
                if (q.Kind == Trophy)
                {
                    // name how many trophies are still missing
                    int have = Carried(q); int more = Math.Max(0, q.Need - have);
                    p.Message(MessageHud.MessageType.Center, string.Format("Thor needs {0} more trophy/trophies. Bring them in your inventory, then press Give.", more));
                }
                else p.Message(MessageHud.MessageType.Center, "That quest is not done yet.");
                return;
            }
            if (q.Kind == Trophy)
            {
                // Removes exactly Need trophies. Ready has already confirmed the count, so the
                // prefab lookup is expected to succeed.
                ItemDrop drop = ZNetScene.instance.GetPrefab(q.Target).GetComponent<ItemDrop>(); p.GetInventory().RemoveItem(drop.m_itemData.m_shared.m_name, q.Need);
            }
            // Captured before the changes so the message can tell whether the level rose.
            int before = Level; int favorBefore = Favor;
            // Marks the quest as turned in today. It stays listed until the rollover, but Ready
            // now rejects it, so it cannot be paid twice.
            q.DoneDay = ThorMarket.Day;
            // Usually false, because Current already credited favour when the objective was met.
            // It is true only if that had not happened yet.
            bool awarded = AwardFavor(q, p);
            // Saved before the coins are paid, so the quest is already closed when the reward
            // arrives.
            Save(list);
            BrareViaPlugin.Log.LogInfo(string.Format("Thor quest turned in: {0} '{1}', reward={2}, favour={3}->{4}, awarded={5}.",
                q.Kind, q.Target, q.Reward, favorBefore, Favor, awarded));
            ThorMarket.PayCoins(p, q.Reward);
            // Example: level 2 with step 0.04 shows 8% on both prices and offers.
            string rose = Level > before ? string.Format(" His favour rises to level {0}: his prices -{1:P0}, his offers +{2:P0}.", Level, FavorStep.Value * Level, FavorStep.Value * Level) : "";
            p.Message(MessageHud.MessageType.Center, string.Format("Quest done: {0} coins. Favour: {1}.{2}", q.Reward, Favor, rose));
            ThorMarket.Refill();
        }

        internal static void Reroll()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            int today = ThorMarket.Day;
            string v;
            // Only one reroll per game day. The stored day is compared as invariant text.
            if (p.m_customData != null && p.m_customData.TryGetValue(RerollKey, out v) && v == today.ToString(CultureInfo.InvariantCulture))
            { p.Message(MessageHud.MessageType.Center, "He has no other quests today."); return; }
            var list = Load();
            // turned-in and ready ones stay; the others are replaced
            list.RemoveAll(q => q.DoneDay < 0 && !Ready(q));
            Save(list);
            if (p.m_customData == null) p.m_customData = new Dictionary<string, string>();
            p.m_customData[RerollKey] = today.ToString(CultureInfo.InvariantCulture);
            string pc; int picks; int.TryParse(p.m_customData.TryGetValue(RerollCountKey, out pc) ? pc : "0", out picks);
            // The higher count changes the seed, so the refill in Current draws new quests.
            p.m_customData[RerollCountKey] = (picks + 1).ToString(CultureInfo.InvariantCulture);
            Current();
        }

        // ------------------------------------------------------------ progress

        internal static void StoneDefeated(Heightmap.Biome biome)
        {
            try
            {
                // Stone quests are only counted while the feature is enabled and a local player
                // exists.
                if (!Enabled.Value || Player.m_localPlayer == null) return;
                List<Quest> list = Load();
                foreach (Quest q in list)
                {
                    // Only one open, unfinished stone quest for this biome is advanced per
                    // defeated stone, because the loop breaks after the first match.
                    if (q.Kind != ThorQuests.Stone || q.DoneDay >= 0 || q.Have >= q.Need) continue;
                    if (!q.Target.Equals(biome.ToString(), StringComparison.OrdinalIgnoreCase)) continue;
                    q.Have++;
                    bool done = q.Have >= q.Need;
                    bool awarded = done && AwardFavor(q, Player.m_localPlayer);
                    // Saved at once, which also stores FavorAwarded when favour was given.
                    Save(list);
                    if (done) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, awarded ? "Thor's quest is complete: reputation +1. Claim your reward from him." : "Thor's quest is done: see him for your reward.");
                    break;
                }
            }
            catch (Exception ex) { BrareViaPlugin.Log.LogWarning("ThorQuests: counting a stone: " + ex.Message); }
        }

        // Chance that a stone-sent creature leaves its trophy (rare backstop for trophy quests)
        internal static void StoneCreatureDied(Character ch, bool elite, Vector3 pos)
        {
            try
            {
                if (!Enabled.Value || ch == null) return;
                // Looks up the trophy from the prefab name, not the instance name.
                string tr = TrophyOf(Utils.GetPrefabName(ch.gameObject));
                if (tr == null) return;
                // Elites drop it always when EliteTrophy is on. Otherwise it drops with chance
                // StoneTrophyChance, which is in 0..1.
                if ((elite && EliteTrophy.Value) || UnityEngine.Random.value < StoneTrophyChance.Value)
                    CorruptedLoot.DropAll(pos + Vector3.up * 0.5f, tr + ":1");
            }
            catch (Exception ex) { BrareViaPlugin.Log.LogWarning("ThorQuests: stone trophy: " + ex.Message); }
        }

        // Every creature death is watched for the made-up boss: by reference (most cases)
        // or by its ZDO stamp, because a different object can own the same quest memory
        // than the one Thor holds (save-load in between).
        private static void BossDeathPostfix(Character __instance)
        {
            try
            {
                if (__instance == null) return;
                // Does nothing unless a boss is being tracked.
                if (!_tracking || string.IsNullOrEmpty(_bossTarget)) return;
                bool same = ReferenceEquals(__instance, _boss);
                bool stamped = false;
                // The stamp is read in its own try, so a broken view only loses this second test.
                try { ZNetView v = __instance.GetComponent<ZNetView>(); if (v != null && v.GetZDO() != null) stamped = v.GetZDO().GetString("ed_qboss", "") == _bossTarget; } catch { }
                if (!same && !stamped) return;
                CompleteTrackedBoss("OnDeath");
            }
            catch (Exception ex) { BrareViaPlugin.Log.LogWarning("ThorQuests: boss death: " + ex.Message); }
        }

        private static void CompleteTrackedBoss(string source)
        {
            // Clears tracking first, so a later Tick or death event cannot complete the quest a
            // second time.
            if (string.IsNullOrEmpty(_bossTarget)) return;
            string target = _bossTarget;
            _tracking = false; _boss = null;
            List<Quest> list = Load();
            foreach (Quest q in list)
            {
                if (q.Kind != ThorQuests.Boss || q.DoneDay >= 0 || q.Target != target) continue;
                // Sets Have to Need, so Ready and Describe treat the hunt as won.
                q.Have = q.Need;
                bool awarded = AwardFavor(q, Player.m_localPlayer);
                Save(list);
                BrareViaPlugin.Log.LogInfo(string.Format("Thor boss quest completed via {0}: '{1}', favour awarded={2}, total={3}.", source, target, awarded, Favor));
                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, awarded ? "The boss is slain. Reputation +1; claim your reward from Thor." : "The boss is slain. Thor will pay you.");
                return;
            }
            // Reached when the quest was rerolled away or turned in while its boss was still
            // alive.
            BrareViaPlugin.Log.LogWarning("Thor boss death matched '" + target + "', but no open quest was found to complete.");
        }

        // Called by the plugin: bounties, and a backstop for the boss in case OnDeath was
        // missed (a boss that is gone without dying has slipped away).
        internal static void Tick()
        {
            // Bounty errors are logged at debug level and do not stop the boss check below.
            try { BountyTick(); }
            catch (Exception ex) { BrareViaPlugin.Log.LogDebug("Thor bounty tick: " + ex.Message); }
            if (!_tracking) return;
            try
            {
                // Unity's == also treats a destroyed object as null, so a despawned boss counts as
                // gone and tracking stops without completing the quest.
                if (_boss == null)
                {
                    _tracking = false;
                    if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "Your quarry has slipped away: see Thor and seek it again.");
                    return;
                }
                // Catches a death the OnDeath postfix did not report.
                if (_boss.IsDead())
                    CompleteTrackedBoss("Tick");
            }
            catch (Exception ex) { _tracking = false; BrareViaPlugin.Log.LogWarning("ThorQuests: boss check: " + ex.Message); }
        }

        /// <summary>
        /// True only while a tracked boss exists and is alive. SummonBoss uses it to allow one boss
        /// at a time.
        /// </summary>
        internal static bool BossOut { get { return _tracking && _boss != null && !_boss.IsDead(); } }

        // The seed in a boss quest's target gives the boss its name and two different traits
        private static readonly string[] BFirst = { "Grum", "Skarn", "Vorga", "Hrolf", "Durnak", "Ysolde", "Kharn", "Morwen", "Bael", "Thrask", "Ulfgar", "Sigrun" };
        private static readonly string[] BLast = { "Bonecrusher", "Ashmaw", "the Unburied", "Stormhide", "Gravewalker", "Ironhowl", "Skullsplitter", "Oathbreaker", "Nightbringer", "Deepfang", "the Unforgiven", "Hollowheart" };
        /// <summary>
        /// Positions matter: SummonBoss's switch treats 0 as size and health, 1 as speed, 2 as
        /// health, 3 as two stars and 4 as one star plus health.
        /// </summary>
        private static readonly string[] BAffix = { "Giant", "Swift", "Juggernaut", "Cursed", "Ancient" };

        private static void BossIdentity(Quest q, out string biome, out string name, out int[] aff)
        {
            string[] p = (q.Target ?? "").Split('.');
            // Target is "Biome.seed". A missing or unparsable seed falls back to 1, and the same
            // seed always yields the same name and traits.
            biome = p[0]; int seed; var rng = new System.Random(p.Length > 1 && int.TryParse(p[1], out seed) ? seed : 1);
            name = BFirst[rng.Next(BFirst.Length)] + " " + BLast[rng.Next(BLast.Length)];
            // b = (a + 1 + r) mod 5 with r in 0..3, so b never equals a. Example: a = 4 and r = 0
            // give b = 0.
            int a = rng.Next(BAffix.Length), b = (a + 1 + rng.Next(BAffix.Length - 1)) % BAffix.Length;
            aff = new[] { a, b };
        }

        /// <summary>
        /// Collects every existing prefab listed for the biome, across all entries that name it.
        /// Biome names are trimmed and matched case-insensitively.
        /// </summary>
        private static List<string> BossPool(string biome)
        {
            var l = new List<string>();
            foreach (string part in (BossBases.Value ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] f = part.Split(new[] { ':' }, 2);
                if (f.Length != 2 || !f[0].Trim().Equals(biome, StringComparison.OrdinalIgnoreCase)) continue;
                foreach (string c in f[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(c.Trim()) != null) l.Add(c.Trim());
            }
            return l;
        }

        private static void SummonBoss(Quest q)
        {
            Player p = Player.m_localPlayer;
            if (p == null || ZNetScene.instance == null) return;
            // Only one live boss at a time. Pressing again reports the distance to the boss
            // instead.
            if (BossOut)
            { p.Message(MessageHud.MessageType.Center, string.Format("Your quarry is out there already, {0:0} m away.", Vector3.Distance(_boss.transform.position, p.transform.position))); return; }
            GameObject prefab = ZNetScene.instance.GetPrefab(q.From);
            if (prefab == null || prefab.GetComponent<Character>() == null)
            { p.Message(MessageHud.MessageType.Center, "Thor cannot find that quarry in this world."); return; }
            string name; int[] af; string bb; BossIdentity(q, out bb, out name, out af);
            // Forward is flattened to the ground plane. When the player looks almost straight up
            // or down, world forward is used.
            Vector3 fwd = p.transform.forward; fwd.y = 0f; fwd = fwd.sqrMagnitude < 0.01f ? Vector3.forward : fwd.normalized;
            Vector3 at = p.transform.position + fwd * BossDistance.Value;
            float h;
            // When a solid height is found the boss stands 0.3 m above it. Otherwise it keeps the
            // player's height.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out h, 1000)) at.y = h + 0.3f;
            // The boss is turned to face the player.
            GameObject obj = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(-fwd));
            Character ch = obj.GetComponent<Character>();
            ZNetView v = obj.GetComponent<ZNetView>();
            if (ch == null || v == null || !v.IsValid())
            { if (obj != null) UnityEngine.Object.Destroy(obj); p.Message(MessageHud.MessageType.Center, "The quarry would not come."); return; }
            // stars: a floor, your power, and the traits.
            int stars = 1 + Mathf.Max(0, BossStars.Value) + Mathf.RoundToInt(2f * Difficulty.LootPower(p));
            // Base multipliers before traits. Example: Giant plus Juggernaut gives health 3 × 1.5
            // × 2 = 9 and size 1.15 × 1.3 ≈ 1.5.
            float hpMul = 3f; float sizeMul = 1.15f; float runMul = 1f;
            foreach (int k in af) switch (k)
            {
                case 0: sizeMul *= 1.3f; hpMul *= 1.5f; break;
                case 1: runMul *= 1.3f; break;
                case 2: hpMul *= 2f; break;
                case 3: stars += 2; break;
                case 4: stars += 1; hpMul *= 1.5f; break;
            }
            // Traits can add up to 3, so the clamp keeps the level in 1..9.
            stars = Mathf.Clamp(stars, 1, 9);
            try { if (stars > 1) ch.SetLevel(stars); } catch { }
            // Runs after SetLevel, so it multiplies the levelled maximum health, and the boss
            // starts at full health.
            try { float hp = ch.GetMaxHealth() * hpMul; ch.SetMaxHealth(hp); ch.SetHealth(hp); } catch { }
            // The scale is also passed to the network view's SetLocalScale when that method
            // exists, found by reflection.
            try { obj.transform.localScale = obj.transform.localScale * sizeMul; MethodInfo sc = AccessTools.Method(typeof(ZNetView), "SetLocalScale"); if (sc != null) sc.Invoke(v, new object[] { obj.transform.localScale }); } catch { }
            try { ch.m_runSpeed *= runMul; ch.m_walkSpeed *= runMul; } catch { }
            // The ZDO stamp lets BossDeathPostfix recognise this boss even through a different
            // object reference.
            try { ch.m_name = name; ch.m_boss = true; try { v.GetZDO().Set("ed_qboss", q.Target); } catch { } } catch { }
            try { WorldBossLoot.MarkDungeonElite(ch); } catch { }
            // Tracking starts only after a successful spawn, so a failed summon leaves no boss
            // tracked.
            _boss = ch; _tracking = true; _bossTarget = q.Target;
            string[] words = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
            // Atan2(x, z) measures degrees clockwise from north. Example: facing +x gives 90°, 90
            // / 45 = 2, which is "east", and 350° rounds to 8 and wraps to 0, which is "north".
            int k8 = Mathf.RoundToInt((Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg + 360f) % 360f / 45f) % 8;
            p.Message(MessageHud.MessageType.Center, string.Format("{0} stands {1:0} m to the {2}: {3}, {4}, {5} stars.", name, BossDistance.Value, words[k8], BAffix[af[0]], BAffix[af[1]], stars - 1));
        }
    }
}
