using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace BrareVia
{
    // Thor buys trophies: items of the Trophy item type. A boss's trophy is
    // priced on a ladder of its own, an elite's at a multiple of a normal
    // trophy of its biome, a normal one by its biome tier. The map is built
    // from the prefab scan: the creatures' drop tables listing a trophy item.
    internal static class ThorTrophies
    {
        internal static ConfigEntry<bool> Buys;
        internal static ConfigEntry<int> BossCoins, LastBossCoins;
        // The boss ladder: comma-separated trophy prefabs, first to last --
        // Eikthyr, Elder, Bonemass, Moder, Yagluth, the Queen, Fader. The
        // listed are priced on a line from BossTrophy (the first one's)
        // to LastBossTrophy (the last one's); other boss trophies at
        // BossTrophy.
        internal static ConfigEntry<string> BossOrder;
        internal static ConfigEntry<float> BaseCoins, PerBiome, EliteFactor;

        enum Kind { Normal, Elite, Boss }

        static Dictionary<string, KeyValuePair<Kind, int>> _map;   // trophy prefab -> kind, biome tier
        static ZNetScene _mapFor;
        static string _elitesFrom;

        internal static void Bind(ConfigFile cfg)
        {
            Buys = cfg.Bind("ThorMarket", "BuysTrophies", true, EternalLocalization.ConfigText("Thor buys every trophy at the prices below (boss, elite, others)."));
            BossCoins = cfg.Bind("ThorMarket", "BossTrophy", 1000, new ConfigDescription(EternalLocalization.ConfigText("Coins he pays for the first boss's trophy (Eikthyr), and for a boss not in BossOrder."),
                new AcceptableValueRange<int>(1, 1000000)));
            LastBossCoins = cfg.Bind("ThorMarket", "LastBossTrophy", 2000, new ConfigDescription(EternalLocalization.ConfigText("Coins he pays for the last boss's trophy (Fader); the bosses between go up evenly, rounded to 50."),
                new AcceptableValueRange<int>(1, 1000000)));
            BossOrder = cfg.Bind("ThorMarket", "BossTrophyOrder", "TrophyEikthyr, TrophyTheElder, TrophyBonemass, TrophyDragonQueen, TrophyGoblinKing, TrophySeekerQueen, TrophyFader", EternalLocalization.ConfigText("Boss trophies from the first boss to the last (prefab names, commas): the price goes up evenly from BossTrophy to LastBossTrophy."));
            EliteFactor = cfg.Bind("ThorMarket", "EliteTrophyFactor", 4f, new ConfigDescription(EternalLocalization.ConfigText("An elite's trophy (creatures in [Bosses] ElitePools) pays this many times a normal trophy of its biome."),
                new AcceptableValueRange<float>(1f, 100f)));
            BaseCoins = cfg.Bind("ThorMarket", "TrophyCoins", 15f, new ConfigDescription(EternalLocalization.ConfigText("Coins he pays for a Meadows trophy."),
                new AcceptableValueRange<float>(0f, 100000f)));
            PerBiome = cfg.Bind("ThorMarket", "TrophyPerBiome", 10f, new ConfigDescription(EternalLocalization.ConfigText("Coins more per later biome (Black Forest +10, Swamp +20, ...)."),
                new AcceptableValueRange<float>(0f, 100000f)));
        }

        static bool IsTrophy(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy;
        }

        // What Thor pays for one trophy, -1 when he does not buy it: a boss's
        // by the ladder, elites by the multiple of their biome's normal
        // price, a normal one -- Meadows 15, then +10 per biome up the list
        // (Black Forest 25, Swamp 35 ...).
        internal static float Offer(ItemDrop.ItemData item)
        {
            // -1 means Thor does not buy the item: trophy buying is off or unbound, or it is not a
            // trophy.
            if (Buys == null || !Buys.Value || !IsTrophy(item)) return -1f;
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            if (prefab == null) return -1f;
            KeyValuePair<Kind, int> info = Of(prefab);
            Kind kind = info.Key;
            int tier = info.Value;
            // A boss's price ignores its biome tier and the elite factor.
            if (kind == Kind.Boss) return BossPrice(prefab);
            // Example with defaults: tier 2 gives 15 + 10*2 = 35, an elite of that tier 35*4 =
            // 140. The floor of 1 keeps a zero base from pricing a Meadows trophy at 0.
            float normal = Mathf.Max(1f, BaseCoins.Value + PerBiome.Value * Mathf.Max(0, tier));
            return kind == Kind.Elite ? normal * Mathf.Max(1f, EliteFactor.Value) : normal;
        }

        // The boss ladder: BossOrder's trophies priced evenly from BossCoins
        // to LastBossCoins, those between rounded to 50. An unlisted boss
        // trophy prices as the first.
        internal static int BossPrice(string prefab)
        {
            int first = Mathf.Max(1, BossCoins.Value);
            int last = Mathf.Max(1, LastBossCoins.Value);
            List<string> line = new List<string>();
            foreach (string s in (BossOrder.Value ?? "").Split(','))
                if (s.Trim().Length > 0) line.Add(s.Trim());
            // If a name is listed twice, the first entry sets its price.
            int i = line.FindIndex(x => x.Equals(prefab, StringComparison.OrdinalIgnoreCase));
            // An unlisted boss, or a ladder shorter than two, always pays the first price.
            if (i < 0 || line.Count < 2) return first;
            if (i == 0) return first;
            // The ends of the ladder are paid exactly as set; only the bosses between are rounded.
            if (i == line.Count - 1) return last;
            // Defaults 1000 to 2000 over 7 entries: i=1 gives 1166.7, rounded to 1150; i=3 gives
            // 1500.
            float price = first + (float)(last - first) * i / (line.Count - 1);
            return Mathf.Max(1, Mathf.RoundToInt(price / 50f) * 50);
        }

        // A boss's trophy pays a fixed price from the ladder; elites and the
        // rest scale by their biome.
        internal static bool Fixed(ItemDrop.ItemData item)
        {
            if (Buys == null || !Buys.Value || !IsTrophy(item) || item.m_dropPrefab == null) return false;
            return Of(item.m_dropPrefab.name).Key == Kind.Boss;
        }

        static KeyValuePair<Kind, int> Of(string prefab)
        {
            Build();
            KeyValuePair<Kind, int> info;
            // A trophy missing from the map prices as a normal tier-0 (Meadows) trophy.
            return _map != null && _map.TryGetValue(prefab, out info) ? info : new KeyValuePair<Kind, int>(Kind.Normal, 0);
        }

        static void Build()
        {
            string pools = BrareViaPlugin.ElitePools?.Value ?? "";
            // The map is rebuilt only for a new scene or changed ElitePools text. BossOrder needs
            // no rebuild, because BossPrice reads it on each call.
            if (_map != null && _mapFor == ZNetScene.instance && _elitesFrom == pools) return;
            ZNetScene scene = ZNetScene.instance;
            // With no scene there is no rebuild, and a map built earlier stays in use.
            if (scene == null) return;
            _mapFor = scene;
            _elitesFrom = pools;
            // The map is set before the try, so a failure leaves a partial map that still counts
            // as built for this scene and these pools.
            _map = new Dictionary<string, KeyValuePair<Kind, int>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                HashSet<string> elites = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string pool in pools.Split(';'))
                {
                    // Text after the first colon is the creature list; an entry without a colon is
                    // read as a list in full.
                    int colon = pool.IndexOf(':');
                    foreach (string c in (colon >= 0 ? pool.Substring(colon + 1) : pool).Split(','))
                        if (c.Trim().Length > 0) elites.Add(c.Trim());
                }
                // This is called only to fill CreatureTiers.
                ThorMarket.Goods();   // CreatureTiers is part of the market's Goods build
                Dictionary<string, int> tiers = ThorMarket.CreatureTiers;
                foreach (GameObject prefab in scene.m_prefabs)
                {
                    if (prefab == null) continue;
                    Character ch = prefab.GetComponent<Character>();
                    CharacterDrop drop = prefab.GetComponent<CharacterDrop>();
                    if (ch == null || drop == null || drop.m_drops == null) continue;
                    bool boss = false;
                    try { boss = ch.IsBoss(); } catch { }
                    Kind kind = boss ? Kind.Boss : elites.Contains(prefab.name) ? Kind.Elite : Kind.Normal;
                    int tier;
                    // A creature with no tier prices its trophies at tier 0.
                    int tr = tiers.TryGetValue(prefab.name, out tier) ? tier : 0;   // every trophy of the biome pricing with it
                    foreach (CharacterDrop.Drop d in drop.m_drops)
                    {
                        ItemDrop it = d != null && d.m_prefab != null ? d.m_prefab.GetComponent<ItemDrop>() : null;
                        if (it == null || it.m_itemData == null || it.m_itemData.m_shared == null) continue;
                        if (it.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy) continue;
                        string name = d.m_prefab.name;
                        KeyValuePair<Kind, int> old;
                        // The richest kind wins when two creatures drop one
                        // trophy (a shared drop): boss over elite over normal.
                        if (!_map.TryGetValue(name, out old) || old.Key < kind) _map[name] = new KeyValuePair<Kind, int>(kind, tr);
                    }
                }
                // "most" counts the elite trophies.
                int bosses = 0, most = 0;
                foreach (KeyValuePair<Kind, int> kv in _map.Values)
                {
                    if (kv.Key == Kind.Boss) bosses++;
                    else if (kv.Key == Kind.Elite) most++;
                }
                BrareViaPlugin.Log.LogInfo(string.Format("Thor's trophies: {0} trophies priced ({1} boss, {2} elite).", _map.Count, bosses, most));
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Thor's trophies: " + e.Message); }
        }
    }

}
