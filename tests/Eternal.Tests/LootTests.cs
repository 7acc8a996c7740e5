/*
 * Each test changes mod settings through Game4.Setting, spawns creatures with Rest.Spawn, calls
 * the game's drop generation and sums prefabs in the result with Amount. Coin chance is set to 0
 * in most tests, so a coin roll cannot add Coins to lists whose exact contents are checked. Old
 * setting values are read before any change and written back in finally. Settings and spawned
 * objects are shared by every test in the run, so restoring them keeps later tests independent.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Eternal.Tests
{
    // Loot: the category filter, coin drops, world boss loot and instant loot, through the game's
    // CharacterDrop.GenerateDropList and the body a dead creature leaves.
    public class LootTests
    {
        /// <summary>
        /// Sums stack sizes rather than counting entries, because one prefab can appear in several
        /// entries of a drop list; null keys are skipped before their name is read.
        /// </summary>
        private static int Amount(List<KeyValuePair<GameObject, int>> drops, string prefab)
            => drops.Where(d => d.Key != null && d.Key.name == prefab).Sum(d => d.Value);

        [Fact]
        public void WorldBossDropsItsConfiguredLootAndSkipsBadEntries()
        {
            var loot = Game4.Setting<string>("Bosses", "Loot");
            var coinChance = Game4.Setting<float>("Loot", "CreatureCoinChance");
            string oldLoot = loot.Value; float oldChance = coinChance.Value;
            try
            {
                // Entries are prefab:amount or prefab:min-max, with an optional @chance. Traced by
                // the asserts: Coins:4 gives 4, Stone:2-2@100 gives exactly 2, Wood's chance does
                // not parse so it gives 0, Resin:5-2 gives 5, and NoSuchItem is reported instead
                // of dropped.
                loot.Value = "Coins:4, Stone:2-2@100, Wood:1@never, Resin:5-2, NoSuchItem:1";
                // With creature coins off, every Coins counted below comes from the boss loot
                // string.
                coinChance.Value = 0f;
                CharacterDrop boss = Rest.Spawn("Eikthyr", new Vector3(0f, 30f, 0f)).GetComponent<CharacterDrop>();
                List<KeyValuePair<GameObject, int>> drops = null;
                // Output printed during drop generation is captured, so the message naming the
                // unknown item can be checked.
                string log = Mod.Printed(() => drops = boss.GenerateDropList());
                Assert.Equal(4, Amount(drops, "Coins"));
                Assert.Equal(2, Amount(drops, "Stone"));
                Assert.Equal(0, Amount(drops, "Wood"));      // a chance that does not parse never drops
                Assert.Equal(5, Amount(drops, "Resin"));     // max below min is raised to min
                Assert.Contains("NoSuchItem", log);
                // An ordinary creature gets none of it.
                Character greyling = Rest.Spawn("Greyling", new Vector3(0f, 30f, 0f));
                var plain = greyling.GetComponent<CharacterDrop>().GenerateDropList();
                // The boss loot string must not reach an ordinary creature, so its Coins and Stone
                // together must be zero.
                Assert.Equal(0, Amount(plain, "Coins") + Amount(plain, "Stone"));
                Object.Destroy(boss.gameObject);
                Object.Destroy(greyling.gameObject);
            }
            finally { loot.Value = oldLoot; coinChance.Value = oldChance; }
        }

        [Fact]
        public void CreaturesDropCoinsButAnimalsDoNot()
        {
            var chance = Game4.Setting<float>("Loot", "CreatureCoinChance");
            var min = Game4.Setting<int>("Loot", "CreatureCoinMin");
            var max = Game4.Setting<int>("Loot", "CreatureCoinMax");
            float oldChance = chance.Value; int oldMin = min.Value, oldMax = max.Value;
            CharacterDrop greyling = Rest.Spawn("Greyling", Vector3.zero).GetComponent<CharacterDrop>(), boar = Rest.Spawn("Boar", Vector3.zero).GetComponent<CharacterDrop>();
            try
            {
                // Chance 100 makes the coin roll certain; min 3 with max 1 checks that a max below
                // min yields min, so exactly 3 coins.
                chance.Value = 100f; min.Value = 3; max.Value = 1;
                Assert.Equal(3, Amount(greyling.GenerateDropList(), "Coins"));
                // The Boar and the fish from Game4.Creature get no coins, even at a certain
                // chance.
                Assert.Equal(0, Amount(boar.GenerateDropList(), "Coins"));
                Assert.Equal(0, Amount(Game4.Creature("Fish1", Vector3.zero).GenerateDropList(), "Coins"));
                chance.Value = 0f;
                Assert.Equal(0, Amount(greyling.GenerateDropList(), "Coins"));
            }
            finally { chance.Value = oldChance; min.Value = oldMin; max.Value = oldMax; Object.Destroy(greyling.gameObject); Object.Destroy(boar.gameObject); }
        }

        [Fact]
        public void CategoryFilterRemovesSwitchedOffKinds()
        {
            var trophies = Game4.Setting<bool>("Loot", "Trophies");
            var coinChance = Game4.Setting<float>("Loot", "CreatureCoinChance");
            float oldChance = coinChance.Value;
            CharacterDrop c = Rest.Spawn("Greyling", Vector3.zero).GetComponent<CharacterDrop>();
            try
            {
                coinChance.Value = 0f;
                Assert.Equal(1, Amount(c.GenerateDropList(), "TrophyGreyling"));
                // The Greyling's own table gives one trophy and one Resin here; with Trophies off
                // only the trophy is removed and the Resin stays.
                trophies.Value = false;
                var drops = c.GenerateDropList();
                Assert.Equal(0, Amount(drops, "TrophyGreyling"));
                Assert.Equal(1, Amount(drops, "Resin"));
            }
            finally { trophies.Value = true; coinChance.Value = oldChance; Object.Destroy(c.gameObject); }
        }

        [Fact]
        public void ADeadCreaturesBodyDropsItsLootAtOnceNotAgainWhenItGoesAndPuffsOnlyWithDeathPoof()
        {
            Vector3 at = new Vector3(500f, 30f, 500f);
            // Counts spawned copies, which Unity names with "(Clone)", lying within 3 m of the
            // death spot, so objects elsewhere in the scene don't count.
            int Near(string name) => Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
                .Count(t => t.name == name + "(Clone)" && (t.position - at).magnitude < 3f);
            Ragdoll Killed()
            {
                var hit = new HitData();
                hit.m_damage.m_blunt = 1e6f;
                // A million blunt damage kills outright; Run(1) follows so the death can leave its
                // body before the Ragdoll is looked up.
                Rest.Spawn("Greyling", at).Damage(hit);
                Example.Program.Run(1);
                return Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None).Single(r => (r.transform.position - at).magnitude < 3f);
            }
            Ragdoll body = Killed();
            Assert.Equal(1, Near("TrophyGreyling"));
            // The trophy came when the body appeared; destroying the body must not drop a second
            // one, but it must leave one corpse smoke.
            body.DestroyNow();
            Assert.Equal(1, Near("TrophyGreyling"));
            Assert.Equal(1, Near("vfx_corpse_smoke"));
            // A second body is destroyed with DeathPoof off, and the smoke count staying at 1
            // shows it left no new puff.
            using (Rest.Setting("General", "DeathPoof", false)) Killed().DestroyNow();
            Assert.Equal(1, Near("vfx_corpse_smoke"));
            Rest.ClearDeaths(at, 3f);
            Example.Program.Run(1);
        }

        [Fact]
        public void AStarredCreatureDropsWhatAnOrdinaryOneDoesUnlessTheGamesMultiplierIsChosen()
        {
            var coinChance = Game4.Setting<float>("Loot", "CreatureCoinChance");
            float oldChance = coinChance.Value;
            CharacterDrop troll = Rest.Spawn("Greyling", new Vector3(0f, 30f, 0f)).GetComponent<CharacterDrop>();
            try
            {
                coinChance.Value = 0f;
                // Three stars are set directly. With NormalAmounts on, the drop stays at the
                // single Resin of an ordinary creature; with it off, the game's level multiplier
                // gives 3.
                troll.GetComponent<Character>().m_level = 3;
                Assert.Equal(1, Amount(troll.GenerateDropList(), "Resin"));
                Assert.Equal(3, troll.GetComponent<Character>().GetLevel());
                using (Inside.Setting("Loot", "NormalAmounts", false)) Assert.Equal(3, Amount(troll.GenerateDropList(), "Resin"));
            }
            finally { coinChance.Value = oldChance; Object.Destroy(troll.gameObject); }
        }

        [Fact]
        public void AMeadIsDrunkAgainWhileItsEffectLastsButNotWithTheSettingOff()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            ItemDrop.ItemData mead = me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("MeadHealthMinor"), 4);
            string effect = mead.m_shared.m_consumeStatusEffect.name;
            try
            {
                // Three drinks in a row while the first dose's effect still runs; with
                // UnlimitedPotions on each is consumed, so 4 - 3 = 1 is left.
                for (int i = 0; i < 3; i++) me.UseItem(null, mead, false);
                Assert.Equal(1, mead.m_stack);
                Assert.Contains(me.GetSEMan().GetStatusEffects(), e => e.name == effect);
                // With the setting off, a mead whose effect is active is not drunk, so the stack
                // stays at 1.
                using (Inside.Setting("Loot", "UnlimitedPotions", false)) me.UseItem(null, mead, false);
                Assert.Equal(1, mead.m_stack);
            }
            finally { me.GetSEMan().GetStatusEffects().RemoveAll(e => e.name == effect); me.GetInventory().RemoveItem(mead); }
        }
    }
}
