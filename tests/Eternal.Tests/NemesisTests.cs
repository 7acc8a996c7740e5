/*
 * Promoted makes a Nemesis through the mod's console command. The tests then read and write the
 * Nemesis manager's records by reflection: Manager comes from Inside.Get, Records from
 * GetCurrentWorld().Nemeses, Record matches NameOf to a record's Name, and F and SetF reach any
 * field. Damage goes through Character.Damage and is checked against record fields and against the
 * newest Nemesis save file read by SaveText. Gone removes the Nemesis and its records and returns
 * the player to s_home. The Arch Nemesis tests drive BrareVia.ArchNemesis through Inside.Call and
 * its static fields _cur and _due, restoring the player data they touch.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Eternal.Tests
{
    // Nemesis (src/EternalNemesisSystem): promotion, its name (and an Arch Nemesis's), the hits and deaths it records
    // through Character.OnDamaged and Character.OnDeath, the escape from a killing blow, its save file and its signature abilities.
    public class NemesisTests
    {
        /// <summary>
        /// Covers every member, public or not, instance or static, so F and SetF reach private
        /// fields.
        /// </summary>
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        static object Manager => Inside.Get("EternalNemesisSystem.NemesisFeature", "Manager");

        /// <summary>
        /// The field is looked up on the object's runtime type; a missing name makes GetField
        /// return null and the call throw.
        /// </summary>
        static object F(object o, string name) => o.GetType().GetField(name, All).GetValue(o);

        static void SetF(object o, string name, object value) => o.GetType().GetField(name, All).SetValue(o, value);

        /// <summary>A creature of the world a few metres in front of the player, made a Nemesis by the console command.</summary>
        internal static Character Promoted()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            DungeonTests.Revive(me);
            // away from home, so the Nemesis and its map pin stay clear of other tests
            s_home = me.transform.position;
            me.TeleportTo(new Vector3(600f, 30f, 600f), Quaternion.identity, true);
            // the command takes the nearest creature within 40 m
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greyling"), me.transform.position + new Vector3(0.5f, 0f, 0f), Quaternion.identity);
            Example.Program.Run(2);
            Character ch = go.GetComponent<Character>();
            // The limit is raised, so a cap on active Nemeses cannot block the promotion.
            using (Inside.Setting("Nemesis - Generation", "MaxActiveNemeses", 1000))
                Assert.Contains("is now a Nemesis", Mod.Typed("eternal_angelic nemesis"));
            return ch;
        }

        static IEnumerable Records() => (IEnumerable)F(Manager.GetType().GetMethod("GetCurrentWorld", All).Invoke(Manager, null), "Nemeses");

        static object Record(Character ch)
        {
            string name = (string)Manager.GetType().GetMethod("NameOf", All).Invoke(Manager, new object[] { ch });
            Assert.NotNull(name);
            // Last is used because earlier records can carry the same name; the newest one belongs
            // to this creature.
            return Records().Cast<object>().Last(r => (string)F(r, "Name") == name);
        }

        static string SaveText()
        {
            // the current world's file is the one just written
            string file = Directory.GetFiles(Mod.Root, "*.json", SearchOption.AllDirectories).Where(f => f.Contains("Nemesis"))
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            return File.ReadAllText(file);
        }

        /// <summary>
        /// Blunt damage credited to from, so the record can name its attacker.
        /// </summary>
        static HitData Blunt(float amount, Character from)
        {
            var hit = new HitData();
            hit.m_damage.m_blunt = amount;
            hit.SetAttacker(from);
            return hit;
        }

        static Vector3 s_home;

        /// <summary>Takes the test's Nemesis out of the world and its records, and the player home.</summary>
        static void Gone(Character ch)
        {
            if (ch != null)
            {
                // Every living Greyling record is removed, not only this test's. ToList copies the
                // matches first, so removing from the manager's list does not disturb the
                // enumeration.
                foreach (object r in Records().Cast<object>().Where(r => (bool)F(r, "IsAlive") && (string)F(r, "Prefab") == "Greyling").ToList())
                    ((IList)Records()).Remove(r);
                UnityEngine.Object.Destroy(ch.gameObject);
            }
            Player.m_localPlayer.TeleportTo(s_home, Quaternion.identity, true);
            Example.Program.Run(2);
        }

        [Fact]
        public void PromotedCreatureRemembersWhoHitItAndHowAndIsSaved()
        {
            using var calm = Inside.Setting("Nemesis - Combat", "EnableSignatureAttacks", false);
            Character ch = Promoted();
            try
            {
                object record = Record(ch);
                Assert.True((bool)F(record, "IsAlive"));
                // One blunt point from the player sets LastAttackerPlayerName and raises
                // MeleePressure to 1.
                ch.Damage(Blunt(1f, Player.m_localPlayer));
                Assert.Equal(Player.m_localPlayer.GetPlayerName(), F(record, "LastAttackerPlayerName"));
                Assert.Equal(1, F(record, "MeleePressure"));
                var fire = new HitData();
                // A fire hit with no attacker counts as magic: MagicPressure becomes 1.
                fire.m_damage.m_fire = 1f;
                ch.Damage(fire);
                Assert.Equal(1, F(record, "MagicPressure"));
                // The record's Id in the newest save file shows the record was written out.
                Assert.Contains((string)F(record, "Id"), SaveText());
            }
            finally { Gone(ch); }
        }

        [Fact]
        public void ANemesisShowsItsOwnNameAndAnArchNemesisKeepsItsTitle()
        {
            using var calm = Inside.Setting("Nemesis - Combat", "EnableSignatureAttacks", false);
            Character ch = Promoted();
            try
            {
                string name = ch.GetHoverName();
                Assert.Equal((string)F(Record(ch), "Name"), name);
                // marked as ArchNemesis.Spawn marks a reborn boss
                ch.m_defeatSetGlobalKey = "defeated_eikthyr";
                ch.GetComponent<ZNetView>().GetZDO().Set("ed_arch", true);
                Assert.Equal("Arch Nemesis " + name, ch.GetHoverName());
            }
            finally { Gone(ch); }
        }

        [Fact]
        public void KillingBlowIsEscapedUntilTheEscapesRunOutThenTheDeathIsRecorded()
        {
            using (Inside.Setting("Nemesis - Combat", "EnableSignatureAttacks", false))
            using (Inside.Setting("Nemesis - Survival", "EscapeChance", 1f))
            using (Inside.Setting("Nemesis - Survival", "MaxEscapesPerNemesis", 1))
            {
                Character ch = Promoted();
                try
                {
                    object record = Record(ch);
                    int level = (int)F(record, "Level");
                    float max = ch.GetMaxHealth();
                    // Ten times its maximum health is a sure killing blow.
                    ch.Damage(Blunt(max * 10f, Player.m_localPlayer));
                    Assert.False(ch.IsDead());
                    // a fifth of its health kept, then raised with the levels it gained
                    Assert.Equal(0.2f, ch.GetHealth() / ch.GetMaxHealth(), 2);
                    Assert.True(ch.GetMaxHealth() > max);
                    Assert.Equal(1, F(record, "Escapes"));
                    // The escape adds two levels to the record and sets RevengeActive.
                    Assert.Equal(level + 2, F(record, "Level"));
                    Assert.True((bool)F(record, "RevengeActive"));

                    Example.Program.Run(200);
                    // With its one escape used, this blow kills: IsAlive turns false,
                    // TimesDefeated becomes 1 and the save file holds "TimesDefeated": 1.
                    ch.Damage(Blunt(ch.GetMaxHealth() * 10f, Player.m_localPlayer));
                    Assert.False((bool)F(record, "IsAlive"));
                    Assert.Equal(1, F(record, "TimesDefeated"));
                    Assert.Contains("\"TimesDefeated\": 1", SaveText());
                }
                finally { Gone(ch); }
            }
        }

        [Fact]
        public void SignatureStrikeHitsThePlayerInReachThenWaitsForItsCooldown()
        {
            // A fixed 2 damage per strike, with no growth by level, lets the player survive the
            // strike.
            using var weak = Inside.Setting("Nemesis - Combat", "SignatureAbilityBaseDamage", 2f);
            using var flat = Inside.Setting("Nemesis - Combat", "SignatureAbilityDamagePerLevel", 0f);
            Player me = DungeonTests.Mortal();
            Character ch = Promoted();
            try
            {
                object record = Record(ch);
                SetF(record, "SignatureAbility", "SunderingStrike");
                SetF(record, "ElementalAffinity", "None");
                // A last use at tick 0 puts the cooldown long past, so the strike can fire within
                // the next Run(120).
                SetF(record, "LastSignatureAbilityUtcTicks", 0L);
                int uses = (int)F(record, "SignatureAbilityUses");
                me.SetHealth(me.GetMaxHealth());
                float before = me.GetHealth();
                Example.Program.Run(120);
                Assert.Equal(uses + 1, F(record, "SignatureAbilityUses"));
                Assert.True(me.GetHealth() < before);
                // After Run(60) more, the use count has not risen again, because the cooldown is
                // still running.
                Example.Program.Run(60);
                Assert.Equal(uses + 1, F(record, "SignatureAbilityUses"));
            }
            finally { me.SetHealth(me.GetMaxHealth()); Gone(ch); }
        }

        [Fact]
        public void AnArchNemesisComesBackWithTheExtraHealthOfItsRebirths()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            // The rebirth count lives in the player's m_customData under CountKey followed by the
            // prefab name, stored as text.
            string key = (string)Inside.Get("BrareVia.ArchNemesis", "CountKey") + "Troll";
            me.m_customData.TryGetValue(key, out string had);
            float growth = ((BepInEx.Configuration.ConfigEntry<float>)Inside.Get("BrareVia.ArchNemesis", "GrowthPerRebirth")).Value;
            float health = ZNetScene.instance.GetPrefab("Troll").GetComponent<Character>().m_health;
            Inside.Call("BrareVia.ArchNemesis", "Spawn", me, "Troll");
            Character arch = (Character)Inside.Get("BrareVia.ArchNemesis", "_cur");
            try
            {
                int rebirth = int.Parse(me.m_customData[key]);
                Example.Program.Run(60);
                Assert.True(growth > 0f);
                // Lower bound: prefab health times (1 + growth times rebirth), with 0.01 slack;
                // for example health 600, growth 0.5 and rebirth 2 give at least 1200.
                Assert.True(arch.GetMaxHealth() >= health * (1f + growth * rebirth) - 0.01f, arch.GetMaxHealth() + " " + health);
                // it comes back on the ring around the player, who stands where it was
                Vector3 off = arch.transform.position - me.transform.position;
                // Only the horizontal offset is measured, and it must equal SpawnDistance to one
                // decimal place.
                Assert.Equal(((BepInEx.Configuration.ConfigEntry<float>)Inside.Get("BrareVia.ArchNemesis", "SpawnDistance")).Value, new Vector2(off.x, off.z).magnitude, 1);
            }
            finally
            {
                // The static _cur is cleared, so no later test finds this creature in it.
                Inside.Type("BrareVia.ArchNemesis").GetField("_cur", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                if (had != null) me.m_customData[key] = had; else me.m_customData.Remove(key);
                UnityEngine.Object.Destroy(arch.gameObject);
                Example.Program.Run(2);
            }
        }

        [Fact]
        public void AnArchNemesisKilledForTheLastTimeIsNotRebornAgain()
        {
            using var calm = Inside.Setting("Nemesis - Combat", "EnableSignatureAttacks", false);
            using var mortal = Inside.Setting("Nemesis - Survival", "EscapeChance", 0f);
            Player me = DungeonTests.Mortal();
            string kills = "eternal_arch_k_Eikthyr", count = (string)Inside.Get("BrareVia.ArchNemesis", "CountKey") + "Eikthyr";
            me.m_customData.TryGetValue(kills, out string hadKills);
            me.m_customData.TryGetValue(count, out string hadCount);
            bool fell = ZoneSystem.instance.GetGlobalKey("defeated_eikthyr");
            // The live _due queue is copied and emptied, so only this test's outcome can appear in
            // it; the copy is put back in finally.
            var due = (IDictionary)Inside.Get("BrareVia.ArchNemesis", "_due");
            var queued = new System.Collections.Generic.List<DictionaryEntry>();
            foreach (DictionaryEntry e in due) queued.Add(e);
            due.Clear();
            int end = ((BepInEx.Configuration.ConfigEntry<int>)Inside.Get("BrareVia.ArchNemesis", "KillsToEnd")).Value;
            // One kill short of KillsToEnd, so the kill below is the last one.
            me.m_customData[kills] = (end - 1).ToString();
            Inside.Call("BrareVia.ArchNemesis", "Spawn", me, "Eikthyr");
            Character arch = (Character)Inside.Get("BrareVia.ArchNemesis", "_cur");
            try
            {
                arch.Damage(Blunt(arch.GetMaxHealth() * 10f, me));
                Assert.True(arch.IsDead());
                // The kill raises the count to exactly KillsToEnd.
                Assert.Equal(end.ToString(), me.m_customData[kills]);
                // the queue is looked at every 5 s: it stays out of it
                Example.Program.Run(400);
                // After the kill that ends the run, Eikthyr is never queued for rebirth.
                Assert.False(due.Contains("Eikthyr"));
            }
            finally
            {
                if (hadKills != null) me.m_customData[kills] = hadKills; else me.m_customData.Remove(kills);
                if (hadCount != null) me.m_customData[count] = hadCount; else me.m_customData.Remove(count);
                if (!fell) ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
                due.Clear();
                foreach (DictionaryEntry e in queued) due[e.Key] = e.Value;
                // Save is called after the player's data and the queue are restored, so the stored
                // state matches them.
                Inside.Call("BrareVia.ArchNemesis", "Save", me);
                if (arch != null) UnityEngine.Object.Destroy(arch.gameObject);
                Example.Program.Run(2);
            }
        }
    }
}
