/*
 * Tests difficulty scaling against the running game. Settings and Plain open scopes on the mod's
 * "Difficulty" section so the level and health formulas give known numbers. Wild places a Draugr,
 * and Example.Program.Run advances the game a set number of frames so the mod can act on it. The
 * checks then read the creature's level, health and ZDO keys and compare them with values worked
 * out from the same power. Private static state is read and set by reflection, and every test
 * restores what it touched in a finally block or a using scope.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Eternal.Tests
{
    // Difficulty and creature scaling: a new creature scaled to the player's power (level, health, damage), the level
    // and budget formulas, elite modifiers and the density budget.
    public class DifficultyTests
    {
        /// <summary>
        /// Opens one setting scope per pair, in the order given, and bundles them so a single using
        /// undoes all of them.
        /// </summary>
        internal static IDisposable Settings(params (string key, object value)[] settings)
        {
            var scopes = new List<IDisposable>();
            foreach (var (key, value) in settings) scopes.Add(Inside.Setting("Difficulty", key, value));
            return new Scopes(scopes);
        }

        sealed class Scopes : IDisposable
        {
            readonly List<IDisposable> _all;
            public Scopes(List<IDisposable> all) { _all = all; }
            /// <summary>
            /// Disposes in reverse order. If a key is given twice, say ("Scale",1f) then
            /// ("Scale",2f), the later scope is undone first and the earlier one then restores the
            /// value from before both.
            /// </summary>
            public void Dispose() { for (int i = _all.Count - 1; i >= 0; i--) _all[i].Dispose(); }
        }

        /// <summary>
        /// Turns off every automatic adjustment listed so that the level is min(7, 1 + floor(power
        /// × 4)) and the health factor is 1 + 0.4 × offense. For example, power 0.5 gives level 3.
        /// </summary>
        static IDisposable Plain(bool powerScaling) => Settings(("PowerScalingOn", powerScaling), ("AutoScale", false), ("Scale", 1f),
            ("FollowWorldDifficulty", false), ("CapScaling", false), ("MeasuredHealth", false), ("MeasuredDamage", false),
            ("AutoMaxLevel", false), ("LevelPerPower", 4), ("MaxLevel", 7), ("HealthPerOffense", 0.4f), ("DamagePerDefense", 0.4f));

        /// <summary>
        /// The creature is new on the frame it is placed, so callers run a couple of frames before
        /// reading its health or ZDO.
        /// </summary>
        static Character Wild(Vector3 at)
        {
            return UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Draugr"), at, Quaternion.identity).GetComponent<Character>();
        }

        static ZDO Zdo(Character ch) => ch.GetComponent<ZNetView>().GetZDO();

        [Fact]
        public void NewCreatureNearThePlayerIsScaledOnceToTheirPower()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            // The power holds still while the creature is scaled and checked: no big hit of an earlier test
            // counts (it does for two minutes) and the vitality starts settled instead of drifting to the health.
            const BindingFlags Static = BindingFlags.NonPublic | BindingFlags.Static;
            FieldInfo hitAt = Inside.Type("BrareVia.CombatStats").GetField("_bestHitAt", Static), vit = Inside.Type("BrareVia.Difficulty").GetField("_vit", Static);
            // The old values are saved first so the finally block puts them back even when an
            // assertion fails.
            object hitAtBefore = hitAt.GetValue(null), vitBefore = vit.GetValue(null);
            hitAt.SetValue(null, -999f);
            vit.SetValue(null, -1f);
            try { ScaledOnce(me); }
            finally { hitAt.SetValue(null, hitAtBefore); vit.SetValue(null, vitBefore); }
        }

        static void ScaledOnce(Player me)
        {
            using (Plain(true))
            {
                Inside.Call("BrareVia.Difficulty", "Invalidate");
                Character ch = Wild(me.transform.position + new Vector3(6f, 0f, 0f));
                try
                {
                    // Two frames let the creature set itself up. Its max health at that point is
                    // the unscaled base that the later health check multiplies.
                    Example.Program.Run(2);
                    float baseHealth = ch.GetMaxHealth();
                    Example.Program.Run(360);
                    // After 360 frames the creature must carry the scaled flag, set exactly once.
                    Assert.Equal(1, Zdo(ch).GetInt("ed_pscaled", 0));
                    float power = (float)Inside.Call("BrareVia.Difficulty", "PowerOf", me);
                    // Worked levels: power 0.3 gives 1 + floor(1.2) = 2, and power 2 gives 1 + 8 =
                    // 9, which is capped to 7.
                    Assert.Equal(Math.Min(7, 1 + (int)Math.Floor(power * 4f)), ch.GetLevel());
                    object[] args = { me, power, 0f, 0f };
                    // ScoresFor writes offense and defense into slots 2 and 3 of the args array,
                    // because reflection copies out parameters back into it.
                    Inside.Type("BrareVia.Difficulty").GetMethod("ScoresFor", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, args);
                    float offense = (float)args[2], defense = (float)args[3];
                    // Offense is clamped to 0..1.5. Offense 1 multiplies health by 1.4, and
                    // offense 3 counts as 1.5 and gives 1.6.
                    Assert.Equal(baseHealth * (1f + 0.4f * Mathf.Clamp(offense, 0f, 1.5f)), ch.GetMaxHealth(), 2);
                    // A defense of 0.01 or less is not checked, and ed_dmgm is read with 1 as the
                    // fallback.
                    if (defense > 0.01f) Assert.Equal(1f + 0.4f * Mathf.Clamp(defense, 0f, 1.5f), Zdo(ch).GetFloat("ed_dmgm", 1f), 3);
                    // tuned once: the creature handled again keeps its health
                    float tuned = ch.GetMaxHealth();
                    // A second pass over an already scaled creature must not compound its health.
                    Inside.Call("BrareVia.Difficulty", "TuneCreature", ch, power, me);
                    Assert.Equal(tuned, ch.GetMaxHealth());
                }
                finally { UnityEngine.Object.Destroy(ch.gameObject); }
            }
            // With power scaling off, the same spawn stays at level 1 and never gets the flag.
            using (Plain(false))
            {
                Character ch = Wild(me.transform.position + new Vector3(6f, 0f, 0f));
                try
                {
                    Example.Program.Run(360);
                    Assert.Equal(0, Zdo(ch).GetInt("ed_pscaled", 0));
                    Assert.Equal(1, ch.GetLevel());
                }
                finally { UnityEngine.Object.Destroy(ch.gameObject); }
            }
            // Lets the destroyed creatures leave the scene before the next test runs.
            Example.Program.Run(2);
        }

        [Fact]
        public void ACreatureTheModSpawnedWaitsHalfAsLongBetweenAttacks()
        {
            Mod.Start();
            Character ch = Wild(Player.m_localPlayer.transform.position + new Vector3(8f, 0f, 0f));
            // The dt_id key is set before any frame runs so the creature is treated as the mod's
            // own when it is first handled.
            Zdo(ch).Set("dt_id", "t7");
            try
            {
                Example.Program.Run(240);
                Assert.Equal(1f, ch.GetComponent<MonsterAI>().m_minAttackInterval);   // the Draugr's 2 s at AttackDelayScale 0.5
            }
            finally { UnityEngine.Object.Destroy(ch.gameObject); }
        }

        [Fact]
        public void CreatureLevelFollowsPowerUpToTheMaximumAndTheScalingBudget()
        {
            Mod.Start();
            using (Plain(true))
            {
                // BaseLevel with no cap: 0 gives 1, 0.5 gives 1 + 2 = 3, and 1.5 gives 1 + 6 = 7,
                // which is the MaxLevel.
                Assert.Equal(1, (int)Inside.Call("BrareVia.Difficulty", "BaseLevel", 0f, false));
                Assert.Equal(3, (int)Inside.Call("BrareVia.Difficulty", "BaseLevel", 0.5f, false));
                Assert.Equal(7, (int)Inside.Call("BrareVia.Difficulty", "BaseLevel", 1.5f, false));
                // With CapScaling off, the per-factor cap is float.MaxValue.
                Assert.Equal(float.MaxValue, (float)Inside.Get("BrareVia.Difficulty", "CapPerFactor"));
                using (Settings(("CapScaling", true), ("ScalingBudget", 8f)))
                {
                    // each factor at most sqrt(1 + budget) - 1, stars at most 1 + log3(1 + budget)
                    Assert.Equal(2f, (float)Inside.Get("BrareVia.Difficulty", "CapPerFactor"), 4);
                    // Under the budget, power 1.5 is held to 1 + log3(9) = 3 stars.
                    Assert.Equal(3, (int)Inside.Call("BrareVia.Difficulty", "BaseLevel", 1.5f, false));
                    // Passing true as the second argument bypasses the budget cap, so the level is
                    // back to 7.
                    Assert.Equal(7, (int)Inside.Call("BrareVia.Difficulty", "BaseLevel", 1.5f, true));
                }
            }
        }

        [Fact]
        public void EliteModifiersMakeTheCreatureTougherAndAreStoredForItsReload()
        {
            Mod.Start();
            Character ch = Wild(Player.m_localPlayer.transform.position + new Vector3(30f, 0f, 0f));
            try
            {
                Example.Program.Run(2);
                float max = ch.GetMaxHealth(), run = ch.m_runSpeed;
                // The arguments are the creature, a power of 0.5, an out slot for the applied
                // modifier names (index 2) and a count of 4.
                object[] args = { ch, 0.5f, null, 4 };
                Inside.Type("BrareVia.EliteMods").GetMethod("ApplyElite").Invoke(null, args);
                Assert.Contains("Juggernaut", (string)args[2]);
                // Juggernaut raises max health by 1.6 and sets current health to the new maximum.
                Assert.Equal(max * 1.6f, ch.GetMaxHealth(), 3);
                Assert.Equal(ch.GetMaxHealth(), ch.GetHealth());
                Assert.Equal(run * 1.25f, ch.m_runSpeed, 3);
                // Hardened and Warded: a blow's slash and fire take half
                ch.Damage(new HitData { m_damage = new HitData.DamageTypes { m_slash = 10f, m_fire = 10f } });
                // Each 10 is halved, so the blow takes 5 + 5 = 10.
                Assert.Equal(ch.GetMaxHealth() - 10f, ch.GetHealth(), 3);
                // All four modifiers are stored comma-separated on the ZDO, so they can be applied
                // again when the creature reloads.
                Assert.Equal(4, Zdo(ch).GetString("ed_mods", "").Split(',').Length);

                Character plain = Wild(ch.transform.position);
                Example.Program.Run(2);
                // A count of 0 applies nothing and stores an empty string.
                object[] none = { plain, 0.5f, null, 0 };
                Inside.Type("BrareVia.EliteMods").GetMethod("ApplyElite").Invoke(null, none);
                Assert.Equal("", Zdo(plain).GetString("ed_mods", ""));
                UnityEngine.Object.Destroy(plain.gameObject);
            }
            finally { UnityEngine.Object.Destroy(ch.gameObject); Example.Program.Run(2); }
        }

        [Fact]
        public void AutoScaleDropsWhenThePlayerDiesAndRisesOnAnEasyKill()
        {
            Player me = DungeonTests.Mortal();
            using (Settings(("AutoScale", true), ("AutoScaleMin", 0.1f), ("AutoScaleMax", 2f)))
            {
                float Auto() => (float)Inside.Call("BrareVia.CombatStats", "AutoScaleValue");
                float start = Auto();
                var blow = new HitData();
                blow.m_damage.m_blunt = 1e6f;
                try
                {
                    // A blunt blow of 1e6 kills the player outright. The log line is captured
                    // along with the death.
                    string said = Mod.Printed(() => me.Damage(blow));
                    Assert.True(me.IsDead());
                    Assert.Equal(start - 0.05f, Auto(), 3);
                    Assert.Contains("Auto scale: you died", said);
                    // The new value is stored on the player with three decimals in invariant
                    // culture, so 0.95 becomes "0.950".
                    Assert.Equal((start - 0.05f).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture), me.m_customData["eternal_autoscale"]);
                }
                finally { DungeonTests.Revive(me); }

                // a kill of a creature of 100 health or more, with the player still healthy
                Character ch = Wild(me.transform.position + new Vector3(30f, 0f, 0f));
                Example.Program.Run(2);
                // Max health is raised to 150, above the 100 health an easy kill needs.
                ch.SetMaxHealth(150f);
                ch.SetHealth(150f);
                var kill = new HitData();
                kill.m_damage.m_blunt = 1e6f;
                kill.SetAttacker(me);
                ch.Damage(kill);
                // The kill by a healthy player adds 0.004 on top of the earlier drop of 0.05.
                Assert.Equal(start - 0.05f + 0.004f, Auto(), 3);
                Example.Program.Run(2);
            }
        }

        [Fact]
        public void DensityWeighsCreaturesByHealthAndLevelWithinTheRoomBudget()
        {
            Mod.Start();
            using (Settings(("DensityFromPov", false), ("DensityBudget", 3f), ("DensityMaxPerRoom", 6)))
            {
                GameObject troll = ZNetScene.instance.GetPrefab("Troll");
                float hp = troll.GetComponent<Character>().m_health;
                // Weight is health / 150 × 1.5, clamped to 0.3..6. A 600-health troll gives 6, the
                // ceiling.
                float weight = Mathf.Clamp(hp / 150f * 1.5f, 0.3f, 6f);
                Assert.Equal(weight, (float)Inside.Call("BrareVia.Density", "Weight", troll, 3), 4);
                // Extras is floor(budget / weight) - 1, clamped to 0..5. A weight of 6 gives
                // floor(0.5) - 1 = -1, which becomes 0.
                Assert.Equal(Mathf.Clamp(Mathf.FloorToInt(3f / weight) - 1, 0, 5), (int)Inside.Call("BrareVia.Density", "Extras", troll, 3));
                // The room maximum comes from DensityMaxPerRoom, which is 6 here.
                Assert.Equal(6, (int)Inside.Call("BrareVia.Density", "MaxCount", 4));
                Assert.True((bool)Inside.Call("BrareVia.Density", "Fits", 100f, 1f, 1f, 0));
                Assert.False((bool)Inside.Call("BrareVia.Density", "Fits", 3.5f, 1f, 3f, 2));
            }
        }
    }
}
