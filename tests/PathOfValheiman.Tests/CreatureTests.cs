/*
 * Checks what Eternal reads from Path of Valheiman. Creatures are spawned near the local player,
 * their modifiers are written as comma-separated names into the pt.mods field of their ZDO, and
 * frames are run so Eternal picks them up. Other tests call Eternal's TryApply and PovFactor by
 * reflection or PoV's Levitate patch directly, and put back player data, PoV settings and static
 * flags afterwards.
 */
using UnityEngine;
using Valheiman.Api;
using Xunit;

namespace PathOfValheiman.Tests
{
    // What Eternal reads off Path of Valheiman's creatures and world: their modifiers (the Warpath lane, the totem
    // log), the rarity it asks PoV to give its elites, PoV's difficulty settings, and its Levitation under Thor's flight.
    public class CreatureTests
    {
        /// <summary>
        /// Deals 10 slash as the local player and returns the health lost, so two calls can be
        /// compared.
        /// </summary>
        static float Taken(Character c)
        {
            var hit = new HitData();
            hit.m_damage.m_slash = 10f;
            hit.SetAttacker(Player.m_localPlayer);
            float before = c.GetHealth();
            c.Damage(hit);
            return before - c.GetHealth();
        }

        [Fact]
        public void WarpathNodesAddDamageAgainstArmoredCreatures()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            // The player's current nodes are saved so the finally can restore them, or remove the
            // key if there were none.
            me.m_customData.TryGetValue("eternal_skilltree_nodes", out string nodes);
            Character troll = Mod.Creature("Troll", me.transform.position + new Vector3(6f, 0f, 0f));
            troll.m_nview.GetZDO().Set("pt.mods", "Armored");
            try
            {
                // With no nodes, 70 frames let the change take effect before the baseline hit on
                // the armored troll.
                me.m_customData.Remove("eternal_skilltree_nodes");
                Example.Program.Run(70);
                float plain = Taken(troll);
                // With the two nodes set and another 70 frames, the same hit must deal over 9%
                // more than the baseline.
                me.m_customData["eternal_skilltree_nodes"] = "2_b70,2_b71";
                Example.Program.Run(70);
                Assert.True(Taken(troll) > plain * 1.09f);
            }
            finally
            {
                if (nodes == null) me.m_customData.Remove("eternal_skilltree_nodes"); else me.m_customData["eternal_skilltree_nodes"] = nodes;
                Object.Destroy(troll.gameObject);
                Example.Program.Run(1);
            }
        }

        [Fact]
        public void TotemLogNamesATotemicCreatureNearThePlayer()
        {
            Mod.Start();
            Character c = Mod.Creature("Greyling", Player.m_localPlayer.transform.position + new Vector3(8f, 0f, 0f));
            c.m_nview.GetZDO().Set("pt.mods", "Fast,Totemic");
            // The log turns the comma-separated modifiers into a space-separated list; Printed
            // captures output over 150 frames.
            try { Assert.Contains("Totemic: " + c.name + " (modifiers: Fast Totemic)", Mod.Printed(() => Example.Program.Run(150))); }
            finally { Object.Destroy(c.gameObject); Example.Program.Run(1); }
        }

        [Fact]
        public void EliteRarityIsMarkedThroughPovByPower()
        {
            Mod.Start();
            Character c = Mod.Creature("Greyling", Player.m_localPlayer.transform.position + new Vector3(8f, 0f, 0f));
            try
            {
                Assert.True(Mod.Eternal("PovMods").Property("AddonOn").GetValue<bool>());
                // The third slot is null going in and receives the rarity TryApply picked for a
                // power of 0.5.
                object[] args = { c, 0.5f, null };
                Assert.True((bool)Mod.Type("PovMods").GetMethod("TryApply").Invoke(null, args));
                Assert.Equal("Rare", args[2]);
                Assert.Equal(PassiveTree.ItemRarity.Rare, Creatures.RarityOf(c));
            }
            finally { Object.Destroy(c.gameObject); Example.Program.Run(1); }
        }
    
        [Fact]
        public void PovDifficultySettingsEnterTheWorldFactorWhileItsCreatureRarityIsOn()
        {
            Mod.Start();
            float Factor(out string info)
            {
                object[] args = { null };
                float f = (float)Mod.Type("Difficulty").GetMethod("PovFactor", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, args);
                info = (string)args[0];
                return f;
            }
            // Worked: at the Normal preset with the Meadows multiplier at 1 the factor is 1.1, and
            // raising that multiplier to 1.5 gives 1.6, the same 0.5 rise; with creature rarity
            // off the factor is 1.
            Assert.Equal(1.1f, Factor(out string info), 3);
            Assert.StartsWith("preset [Enemy Difficulty] Difficulty preset = Normal; highest of 1 multipliers Meadows health multiplier = 1", info);
            TreeTests.WithPov("Enemy Difficulty", "Meadows health multiplier", 1.5f, () => Assert.Equal(1.6f, Factor(out _), 3));
            TreeTests.WithPov("Creatures", "Creature rarity enabled", false, () =>
            {
                Assert.Equal(1f, Factor(out string off));
                Assert.Equal("addon difficulty off", off);
            });
        }

        [Fact]
        public void ThorsFlightTellsPovLevitationItsKeyIsNotHeldAndStopsIt()
        {
            Mod.Start();
            // Holding is set as if PoV's key were down, and the stop and step counters are read
            // first so only this test's changes are counted.
            PassiveTree.Levitate.Holding = true;
            int stops = PassiveTree.Levitate.Stops, steps = PassiveTree.Levitate.Player_FixedUpdate_Levitate.Steps;
            try
            {
                // Held must read false despite Holding, and the postfix must take no step while
                // adding a stop.
                Assert.False(PassiveTree.Levitate.Held());
                PassiveTree.Levitate.Player_FixedUpdate_Levitate.Postfix(Player.m_localPlayer);
                Assert.Equal(steps, PassiveTree.Levitate.Player_FixedUpdate_Levitate.Steps);
                Assert.True(PassiveTree.Levitate.Stops > stops);
            }
            finally { PassiveTree.Levitate.Holding = false; }
        }
    }
}
