using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Eternal.Tests
{
    // Factions: standing with each biome's creatures, won by offerings at the altar and lost by blows; pledges; envoys.
    public class FactionTests
    {
        static readonly Type F = AccessTools.TypeByName("BrareVia.Factions");
        static object Side(string id) { return Traverse.Create(F).Method("Find", id).GetValue(); }
        static float Standing(object side) { return Traverse.Create(F).Method("Standing", side).GetValue<float>(); }
        static void Put(object side, float v) { Traverse.Create(F).Method("Put", Give.Me, side, v).GetValue(); }

        /// <summary>The player walks out to the nearest place of the biome (east of the spawn), or back to the spawn in the Meadows.</summary>
        static void Biome(Heightmap.Biome b)
        {
            if (s_home == null) s_home = Give.Me.transform.position;
            float x = s_home.Value.x;
            while (WorldGenerator.instance.GetBiome(x, s_home.Value.z) != b) x += 250f;
            Give.Me.transform.position = b == Heightmap.Biome.Meadows ? s_home.Value : new Vector3(x, WorldGenerator.instance.GetHeight(x, s_home.Value.z), s_home.Value.z);
        }
        static Vector3? s_home;

        [Fact]
        public void AnOfferingAtTheAltarBringsPeaceUntilABlowBreaksIt()
        {
            Player me = Give.Me;
            object clan = Side("blackforest_a");
            Put(clan, -5f);
            Biome(Heightmap.Biome.BlackForest);
            // the Elder's altar, out in the Black Forest
            OfferingBowl altar = UnityEngine.Object.FindObjectsByType<OfferingBowl>(FindObjectsSortMode.None).Single(a => a.name.StartsWith("offeraltar_gdking"));
            me.transform.position = altar.transform.position + Vector3.left * 2f;
            Character troll = Rest.Spawn("Troll", me.transform.position + Vector3.forward * 4f);
            try
            {
                Assert.True(BaseAI.IsEnemy(troll, me));
                ItemDrop.ItemData resin = me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Resin"), 3);
                // The wrong item is the game's own business.
                ItemDrop.ItemData wood = me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 1);
                altar.UseItem(me, wood);
                Assert.Equal(-5f, Standing(clan));
                Assert.True(altar.UseItem(me, resin));
                Assert.Equal(10f, Standing(clan));
                Assert.Equal(2, me.GetInventory().CountItems("$item_resin"));
                Assert.False(BaseAI.IsEnemy(troll, me));
                // A second offering the same day adds less; standing is kept on the character.
                altar.UseItem(me, resin);
                Assert.Equal(12.125f, Standing(clan), 3);
                Assert.Equal(12.125f, float.Parse(me.m_customData["eternal_fac_blackforest_a"], System.Globalization.CultureInfo.InvariantCulture), 1);
                // A passive skill's hit does not touch a creature at peace.
                var passive = new HitData();
                passive.m_damage.m_fire = 1f;
                passive.SetAttacker(me);
                troll.Damage(passive);
                Assert.Equal(troll.GetMaxHealth(), troll.GetHealth());
                Assert.False(BaseAI.IsEnemy(troll, me));
                // Struck by your sword: that one stays hostile, and the side's regard drops a little.
                var hit = new HitData { m_skill = Skills.SkillType.Swords };
                hit.m_damage.m_slash = 1f;
                hit.SetAttacker(me);
                troll.Damage(hit);
                Assert.True(troll.GetHealth() < troll.GetMaxHealth());
                Assert.True(BaseAI.IsEnemy(troll, me));
                Assert.Equal(11.925f, Standing(clan), 3);
                me.GetInventory().RemoveItem("$item_resin", 10);
                me.GetInventory().RemoveItem("$item_wood", 1);
            }
            finally
            {
                Biome(Heightmap.Biome.Meadows);
                Put(clan, -5f);
                UnityEngine.Object.Destroy(troll.gameObject);
            }
        }

        [Fact]
        public void PledgesNeedTrustCapTheRivalAndOnlyOneSideOfAPairIsAtPeace()
        {
            Player me = Give.Me;
            object clan = Side("swamp_a"), wilds = Traverse.Create(clan).Field("Rival").GetValue();
            Func<object, string> pledge = s => Traverse.Create(F).Method("DoPledge", me, s).GetValue<string>();
            Put(clan, 10f);
            Put(wilds, -5f);
            // At peace with one side: making peace with its rival puts it back to a stranger.
            Put(wilds, 5f);
            Assert.Equal(-5f, Standing(clan));
            // No pledge without trust.
            pledge(clan);
            Assert.Equal(0, Traverse.Create(F).Method("Pledge", "swamp").GetValue<int>());
            Put(clan, 30f);
            pledge(clan);
            Assert.Equal(1, Traverse.Create(F).Method("Pledge", "swamp").GetValue<int>());
            // Pledged: the side may rise to 100, the rival never to peace; bands as named.
            Assert.Equal(100f, Traverse.Create(F).Method("Cap", clan).GetValue<float>());
            Assert.Equal(-1f, Traverse.Create(F).Method("Cap", wilds).GetValue<float>());
            Traverse.Create(F).Method("AddStanding", me, wilds, 50f).GetValue();
            Assert.True(Standing(wilds) <= -1f);
            Traverse.Create(F).Method("AddStanding", me, clan, 60f).GetValue();
            Assert.Equal("Allied", Traverse.Create(F).Method("Rank", Standing(clan)).GetValue<string>());
            // Given up: back under the unpledged cap.
            Traverse.Create(F).Method("Revoke", me, clan).GetValue();
            Assert.Equal(0, Traverse.Create(F).Method("Pledge", "swamp").GetValue<int>());
            Assert.Equal(49f, Standing(clan));
            foreach (var (v, rank) in new[] { (-30f, "Hostile"), (-5f, "Wary"), (0f, "At peace"), (30f, "Trusted"), (70f, "Allied") })
                Assert.Equal(rank, Traverse.Create(F).Method("Rank", v).GetValue<string>());
            Put(clan, -5f);
        }

        [Fact]
        public void ACharactersFirstLoadSeedsEachPairFromItsKills()
        {
            Player me = Give.Me;
            object clan = Side("blackforest_a"), wilds = Traverse.Create(clan).Field("Rival").GetValue();
            var saved = me.m_customData.Where(kv => kv.Key.StartsWith("eternal_fac_")).ToList();
            var kills = Traverse.Create(Game.instance.GetPlayerProfile()).Field("m_enemyStats").GetValue<System.Collections.Generic.Dictionary<string, float>>();
            try
            {
                // A character new to factions that has killed 20 boars and 5 greydwarves: the wilds
                // turn against it, the clan comes nearer (a margin of 15 is worth 12).
                foreach (var kv in saved) me.m_customData.Remove(kv.Key);
                kills["$enemy_boar"] = 20f;
                kills["$enemy_greydwarf"] = 5f;
                Traverse.Create(F).Field("_for").SetValue(null);
                Assert.Equal(7f, Standing(clan));
                Assert.Equal(-17f, Standing(wilds));
                Assert.Equal("1", me.m_customData["eternal_fac_seeded"]);
            }
            finally
            {
                kills.Remove("$enemy_boar");
                kills.Remove("$enemy_greydwarf");
                foreach (var key in me.m_customData.Keys.Where(k => k.StartsWith("eternal_fac_")).ToList()) me.m_customData.Remove(key);
                foreach (var kv in saved) me.m_customData[kv.Key] = kv.Value;
                Traverse.Create(F).Field("_for").SetValue(null);
            }
        }

        [Fact]
        public void ASideAtPeaceSendsAnEnvoyThatIsSpared()
        {
            Player me = Give.Me;
            object clan = Side("swamp_a");
            var envoys = Traverse.Create(AccessTools.TypeByName("BrareVia.FactionEnvoys")).Field("_envoys").GetValue<System.Collections.IList>();
            Biome(Heightmap.Biome.Swamp);
            // the world's Draugr comes as the envoy (the default, Draugr_Elite, is not in this world)
            IDisposable draugr = Rest.Setting("Factions", "Envoy_swamp_a", "Draugr");
            try
            {
                // Wary: nobody comes.
                Put(clan, -5f);
                me.m_customData.Remove("eternal_fac_env_swamp_a");
                for (int i = 0; i < 40; i++) Traverse.Create(AccessTools.TypeByName("BrareVia.FactionEnvoys")).Method("MaybeSpawn", me).GetValue();
                Assert.Equal(0, envoys.Count);
                // At peace: an envoy comes (a roll at a time), marked, and spared.
                Put(clan, 10f);
                for (int i = 0; i < 60 && envoys.Count == 0; i++) Traverse.Create(AccessTools.TypeByName("BrareVia.FactionEnvoys")).Method("MaybeSpawn", me).GetValue();
                Assert.Equal(1, envoys.Count);
                var envoy = ((GameObject)envoys[0]).GetComponent<Character>();
                Assert.Equal("swamp_a", envoy.GetComponent<ZNetView>().GetZDO().GetString("ed_envoy", ""));
                Assert.True(Traverse.Create(F).Method("Spares", envoy).GetValue<bool>());
                Assert.True(me.m_customData.ContainsKey("eternal_fac_env_swamp_a"));
                // Only one at a time.
                Traverse.Create(AccessTools.TypeByName("BrareVia.FactionEnvoys")).Method("MaybeSpawn", me).GetValue();
                Assert.Equal(1, envoys.Count);
            }
            finally
            {
                Biome(Heightmap.Biome.Meadows);
                Put(clan, -5f);
                draugr.Dispose();
                while (envoys.Count > 0)
                {
                    UnityEngine.Object.Destroy((GameObject)envoys[0]);
                    Traverse.Create(AccessTools.TypeByName("BrareVia.FactionEnvoys")).Method("RemoveEnvoy", 0).GetValue();
                }
            }
        }
    }
}
