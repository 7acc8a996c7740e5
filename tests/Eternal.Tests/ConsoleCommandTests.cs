/*
 * Drives the mod's console commands through Mod.Typed or Mod.Printed, as a player would type them,
 * and checks the printed text against state read from the game or, through HarmonyLib's Traverse,
 * from the mod's own types. Every access through Me starts the mod first. Number pulls figures out
 * of the printed replies, Items and RemoveAll count and clear inventory items by drop prefab, and
 * Elsewhere and Place set up a scene away from the player's usual spot. Tests that change
 * positions, items, global keys, config values or custom data put them back in a finally block.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Eternal.Tests
{
    // The mod's console commands, typed as a player types them, each checked against what the mod computes or changes.
    public class ConsoleCommandTests
    {
        /// <summary>
        /// Sorts the comma-separated node list ordinally so an assert does not depend on the order
        /// it was written in: "3_x9,0_b52" becomes "0_b52,3_x9".
        /// </summary>
        static string Nodes(string key) { return string.Join(",", Me.m_customData[key].Split(',').OrderBy(n => n, StringComparer.Ordinal)); }

        /// <summary>
        /// Starts the mod before handing out the local player, so any helper or test that goes
        /// through Me has the mod running.
        /// </summary>
        static Player Me { get { Mod.Start(); return Player.m_localPlayer; } }

        /// <summary>
        /// Looks up one of the mod's types by its name in the BrareVia namespace.
        /// </summary>
        static Type Mod_(string name) { return AccessTools.TypeByName("BrareVia." + name); }

        /// <summary>The first number after label in text (thousands separators allowed).</summary>
        static int Number(string text, string label)
        {
            // The label is escaped, so its brackets or dots match literally. Only the first match
            // counts: "POINTS balance: 1,205" gives "1,205", which AllowThousands parses as 1205.
            Match m = new Regex(Regex.Escape(label) + @"\s*(-?[\d,]+)").Match(text);
            // The failure message carries the whole reply, so a changed wording shows at once.
            Assert.True(m.Success, "no '" + label + "' in: " + text);
            return int.Parse(m.Groups[1].Value, NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
        }

        static ItemDrop.ItemData[] Items(string prefab)
        {
            // Items without a drop prefab cannot be named and are skipped.
            return Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).ToArray();
        }

        static void RemoveAll(string prefab)
        {
            // Items returns an array, so removing items while looping does not change the
            // collection being walked.
            foreach (ItemDrop.ItemData item in Items(prefab)) Me.GetInventory().RemoveItem(item);
        }

        /// <summary>Runs a check with the player standing alone in another part of the world, then brings them back.</summary>
        static void Elsewhere(Vector3 spot, Action check)
        {
            // The finally block returns the player home even when the check fails, so a later test
            // does not start from the far spot.
            Vector3 home = Me.transform.position;
            Me.transform.position = spot;
            try { check(); }
            finally { Me.transform.position = home; }
        }

        static GameObject Place(string prefab, Vector3 at)
        {
            // The spawned object belongs to the caller, who must destroy it.
            return UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
        }

        [Fact]
        public void CaveCommandsBuildReportAndClearTestCaves()
        {
            Vector3 home = Me.transform.position;
            try
            {
                // Clears first, so caveinfo starts empty whatever earlier tests left behind.
                Mod.Typed("caveclear");
                Assert.Contains("No active test cave dungeons.", Mod.Typed("caveinfo"));

                string built = Mod.Typed("cavehere 4242");
                int rooms = Number(built, "Spawned cave dungeon:");
                Assert.Contains("seed 4242", built);
                // cavehere builds at the player and leaves them 2.5 m above where they stood.
                Assert.Equal(home.y + 2.5f, Me.transform.position.y, 2);
                // The room count in the build reply must match the one caveinfo reports for that
                // seed.
                Assert.Equal(rooms, Number(Mod.Typed("caveinfo"), "Seed 4242 | Rooms:"));

                // cavespawn puts the cave in the sky, at least SkyHeight up, and replaces the last one.
                Me.transform.position = home;
                Assert.Contains("seed 77", Mod.Typed("cavespawn 77"));
                float sky = Traverse.Create(Mod_("BrareViaPlugin")).Field("SkyHeight").GetValue<ConfigEntry<float>>().Value;
                Assert.True(Me.transform.position.y >= sky, "the player is at " + Me.transform.position);
                Assert.Contains("Seed 77 | Rooms:", Mod.Typed("caveinfo"));

                // Only one cave is cleared because cavespawn replaced the cavehere cave.
                Assert.Contains("Cleared 1 test cave dungeon(s)", Mod.Typed("caveclear"));
                Assert.Contains("No active test cave dungeons.", Mod.Typed("caveinfo"));
            }
            finally
            {
                Me.transform.position = home;
            }
        }

        [Fact]
        public void AngelicMarksAndClearsAnInventoryItemAndAnswersBadArguments()
        {
            // Clearing every bronze sword first keeps the status count at exactly one.
            RemoveAll("SwordBronze");
            // AddItem returns the inventory instance, so its custom data can be read directly
            // after each command.
            ItemDrop.ItemData sword = Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("SwordBronze"), 1);
            try
            {
                Assert.Contains("Usage: eternal_angelic list", Mod.Typed("eternal_angelic"));
                Assert.Contains("Unknown action.", Mod.Typed("eternal_angelic polish"));
                Assert.Contains("Usage: eternal_angelic mark <item", Mod.Typed("eternal_angelic mark"));
                Assert.Contains("No inventory item matched 'Mjolnir'.", Mod.Typed("eternal_angelic mark Mjolnir"));
                // Coins are a real inventory item that the mark command refuses.
                Assert.Contains("cannot be marked Angelic", Mod.Typed("eternal_angelic mark Coins"));

                Assert.Contains("Marked", Mod.Typed("eternal_angelic mark SwordBronze"));
                // A one-handed weapon carries Thrudr's stone as its intrinsic stone.
                Assert.Equal("ANGELIC_INTRINSIC", sword.m_customData["eternal_thrudrstone"]);
                Assert.Equal(1, Number(Mod.Typed("eternal_angelic status"), "Angelic items in inventory:"));
                Assert.Contains("already marked Angelic", Mod.Typed("eternal_angelic mark SwordBronze"));

                Mod.Typed("eternal_angelic clear SwordBronze");
                Assert.False(sword.m_customData.ContainsKey("eternal_thrudrstone"));
                Assert.Equal(0, Number(Mod.Typed("eternal_angelic status"), "Angelic items in inventory:"));
                // Clearing twice is answered, not treated as an error.
                Assert.Contains("is not marked Angelic", Mod.Typed("eternal_angelic clear SwordBronze"));
            }
            finally
            {
                RemoveAll("SwordBronze");
            }
        }

        [Fact]
        public void ArchListsTheBossesTheWorldReportsBeaten()
        {
            Mod.Start();
            const string key = "defeated_bonemass";
            // Remembers the key so the finally block can remove it only when this test was the one
            // that set it.
            bool had = ZoneSystem.instance.GetGlobalKey(key);
            // Captures the rest of the boss line, up to the line break.
            Func<string> beaten = () => Regex.Match(Mod.Typed("eternal_arch"), "Bosses the game reports as beaten: ([^\n]*)").Groups[1].Value;
            try
            {
                ZoneSystem.instance.RemoveGlobalKey(key);
                Assert.DoesNotContain("Bonemass", beaten());
                ZoneSystem.instance.SetGlobalKey(key);
                Assert.Contains("Bonemass", beaten());
            }
            finally
            {
                if (!had) ZoneSystem.instance.RemoveGlobalKey(key);
            }
        }

        [Fact]
        public void BiblePutsOneRegisteredBookInTheBag()
        {
            // Counts first, so Bibles the player already carries do not break the check.
            int before = Items("Eternal_Bible").Length;
            Mod.Typed("eternal_bible bag");
            Assert.Equal(before + 1, Items("Eternal_Bible").Length);
            RemoveAll("Eternal_Bible");
        }

        [Fact]
        public void CaptureWritesThePiecesAroundThePlayerAndRefusesAnEmptyPlace()
        {
            // A far spot, so no other building pieces fall inside the capture radius.
            Elsewhere(new Vector3(3000f, 30f, 3000f), () =>
            {
                Assert.Contains("Files are saved in:", Mod.Typed("eternal_capture"));
                // The reply speaks of 5 m although 2 was asked, so a smaller radius is raised to
                // 5.
                Assert.Contains("no building pieces within 5 m", Mod.Typed("eternal_capture empty 2"));

                // With no rotation, the player's local axes match the world's, so the offset (3,
                // 0, 4) is written as 3|4|0.
                Me.transform.rotation = Quaternion.identity;
                GameObject near = Place("guard_stone", Me.transform.position + new Vector3(3f, 0f, 4f));
                // At 80 m this stone lies outside the 60 m limit, while the near one is 5 m away,
                // so Single proves only the near one was saved.
                GameObject far = Place("guard_stone", Me.transform.position + new Vector3(80f, 0f, 0f));
                try
                {
                    // The name is cleaned into a file name in the capture folder; 100 m is brought down to 60.
                    Assert.Contains("1 piece(s) of '___hall' saved", Mod.Typed("eternal_capture ../hall 100 the jarl's hall"));
                    string file = Path.Combine(Mod.Root, "BepInEx", "Eternal_Captures", "___hall.txt");
                    string[] lines = File.ReadAllLines(file);
                    Assert.Contains("radius=60", lines);
                    Assert.Contains("purpose=the jarl's hall", lines);
                    Assert.Single(lines, l => l.StartsWith("guard_stone|3|4|0|", StringComparison.Ordinal));
                }
                finally
                {
                    UnityEngine.Object.Destroy(near);
                    UnityEngine.Object.Destroy(far);
                    // Unity destroys objects at the end of a frame, so one frame runs before the
                    // next test.
                    Example.Program.Run(1);
                }
            });
        }

        [Fact]
        public void ClearStraysRemovesOnlyNearCreaturesOutsideTheirBiome()
        {
            Elsewhere(new Vector3(-600f, 40f, 600f), () =>
            {
                Vector3 here = Me.transform.position;
                GameObject troll = Place("Troll", here + new Vector3(5f, 0f, 0f));
                GameObject farTroll = Place("Troll", here + new Vector3(300f, 0f, 0f));
                GameObject greyling = Place("Greyling", here + new Vector3(0f, 0f, 5f));
                try
                {
                    // The world here is Meadows: a troll belongs to the Black Forest, a greyling to the Meadows.
                    Assert.Contains("Removed 1 creature(s)", Mod.Typed("eternal_clearstrays"));
                    // Unity's overloaded == reports a destroyed object as null.
                    Assert.True(troll == null);
                    Assert.False(farTroll == null);
                    Assert.False(greyling == null);
                }
                finally
                {
                    // The near troll is already gone, so only the two survivors are destroyed.
                    UnityEngine.Object.Destroy(farTroll);
                    UnityEngine.Object.Destroy(greyling);
                    Example.Program.Run(1);
                }
            });
        }

        [Fact]
        public void PerksReportWhatTheGamesOwnMethodsReturn()
        {
            // Read at once, before any frame can change the player's maximums.
            Mod.Start();
            // Mod.Printed captures what the console prints for this line.
            string said = Mod.Printed(() => global::Console.instance.SubmitLine("eternal_perks"));
            int shown = said.IndexOf("What the game's own methods return now", StringComparison.Ordinal);
            Assert.True(shown >= 0, said);
            // Only the text after this heading is searched, so an earlier "Max health" in the
            // reply is not picked up.
            string game = said.Substring(shown);
            // Formatting with "0" rounds the game's float to a whole number in invariant form, the
            // same way the number was parsed.
            Assert.Equal(Me.GetMaxHealth().ToString("0", CultureInfo.InvariantCulture), Number(game, "Max health").ToString());
            Assert.Equal(Me.GetMaxStamina().ToString("0", CultureInfo.InvariantCulture), Number(game, "max stamina").ToString());
            Assert.True(said.Contains("Matches."), said);
        }

        [Fact]
        public void PointsAndRunesAddTheirAmountAndRefuseBadAmounts()
        {
            // Adding 5 sets the base balance that the later sums are measured from.
            int points = Number(Mod.Typed("eternal_points 5"), "POINTS balance:");
            Assert.Equal(points + 7, Number(Mod.Typed("eternal_points 7"), "POINTS balance:"));
            // Zero, a negative, a word and anything over 100000 are each refused with the usage
            // line.
            foreach (string bad in new[] { "0", "-3", "ten", "100001" })
                Assert.Contains("Usage: eternal_points [amount]", Mod.Typed("eternal_points " + bad));
            // Only 5 + 7 + 1 = 13 was ever added, so base + 8 shows the refused amounts added
            // nothing.
            Assert.Equal(points + 8, Number(Mod.Typed("eternal_points 1"), "POINTS balance:"));

            int runes = Number(Mod.Typed("eternal_runes 3"), "Balance:");
            // With no amount given, 100 runes are added.
            Assert.Equal(runes + 100, Number(Mod.Typed("eternal_runes"), "Balance:"));
            // The mod's own count agrees with the printed balance.
            Assert.Equal(runes + 100, Traverse.Create(Mod_("RunePoints")).Property("Count").GetValue<int>());
            Assert.True(File.Exists(Path.Combine(Mod.Root, "BepInEx", "config", "Eternal", "Eternal_runepoints.txt")));
            foreach (string bad in new[] { "0", "x", "100001" })
                Assert.Contains("Usage: eternal_runes [amount]", Mod.Typed("eternal_runes " + bad));
            // Refused amounts leave the count unchanged.
            Assert.Equal(runes + 100, Traverse.Create(Mod_("RunePoints")).Property("Count").GetValue<int>());
        }

        [Fact]
        public void PokerGivesTheCaseOrANamedCardAndRefusesAnUnknownCard()
        {
            try
            {
                int cases = Items("Eternal_PokerCase").Length;
                Mod.Typed("eternal_poker");
                Assert.Equal(cases + 1, Items("Eternal_PokerCase").Length);
                int cards = Items("Eternal_Card_H10").Length;
                // A lower-case "h10" still gives the H10 card.
                Assert.Contains("gave", Mod.Typed("eternal_poker h10"));
                Assert.Equal(cards + 1, Items("Eternal_Card_H10").Length);
                Assert.Contains("no such card", Mod.Typed("eternal_poker Z99"));
            }
            finally
            {
                RemoveAll("Eternal_PokerCase");
                RemoveAll("Eternal_Card_H10");
            }
        }

        [Fact]
        public void PouchAndPurseTellTheModeAndBalance()
        {
            Type purse = Mod_("CoinPurse");
            // Read as ConfigEntryBase, so the enum type of the setting is not needed here.
            ConfigEntryBase mode = Traverse.Create(purse).Field("Mode").GetValue<ConfigEntryBase>();
            // The boxed value is kept so the finally block can restore the setting.
            object auto = mode.BoxedValue;
            int balance = Traverse.Create(purse).Property("Balance").GetValue<int>();
            string pouch = Mod.Typed("eternal_pouch");
            Assert.Equal(balance, Number(pouch, "Balance:"));
            Assert.Contains("ON for this character", pouch);
            try
            {
                // The enum type comes from the setting itself, through SettingType.
                mode.BoxedValue = Enum.Parse(mode.SettingType, "Off");
                string said = Mod.Typed("eternal_purse");
                Assert.Contains("Mode = Off -> OFF for this character", said);
                Assert.Equal(balance, Number(said, "Balance:"));
            }
            finally
            {
                mode.BoxedValue = auto;
            }
        }

        [Fact]
        public void StonesListsTheStonesAndDedupeKeepsTheOneNearestTheSpawn()
        {
            Mod.Start();
            // ZDOs are keyed by the stable hash of the prefab name.
            int hash = "stonerift".GetStableHashCode();
            int before = Number(Mod.Typed("eternal_stones"), "Stones of Sveigoir in the world:");
            // The three stones lie 0.5, 400 and 900 m from the world origin in the ground plane.
            ZDO nearest = ZDOMan.instance.CreateNewZDO(new Vector3(0.5f, 30f, 0f), hash);
            ZDO second = ZDOMan.instance.CreateNewZDO(new Vector3(400f, 30f, 0f), hash);
            ZDO third = ZDOMan.instance.CreateNewZDO(new Vector3(0f, 30f, -900f), hash);
            Assert.Equal(before + 3, Number(Mod.Typed("eternal_stones"), "Stones of Sveigoir in the world:"));

            // Every stone but one is removed, including any already in the world: before + 3 minus
            // the one kept is before + 2.
            Assert.Equal(before + 2, Number(Mod.Typed("eternal_stones dedupe"), "Removed"));
            Assert.NotNull(ZDOMan.instance.GetZDO(nearest.m_uid));
            // The stone that is kept gets the ed_thor flag set.
            Assert.True(nearest.GetBool("ed_thor"));
            Assert.Null(ZDOMan.instance.GetZDO(second.m_uid));
            Assert.Null(ZDOMan.instance.GetZDO(third.m_uid));
            // Once a single stone is left, a second dedupe has nothing to remove.
            Assert.Contains("Nothing to remove.", Mod.Typed("eternal_stones dedupe"));
            // The kept stone is destroyed so it does not add to the count in later runs.
            ZDOMan.instance.DestroyZDO(nearest);
        }

        [Fact]
        public void StuttersCountsASlowFrameAndWritesItToTheLog()
        {
            Mod.Start();
            Type log = Mod_("StutterLog");
            // The count before this test, so only the increase is checked.
            int before = Traverse.Create(log).Field("Count").GetValue<int>();
            ConfigEntry<bool> on = Traverse.Create(log).Field("Enabled").GetValue<ConfigEntry<bool>>();
            string said;
            try
            {
                // The log is off by default. Switched on, one frame that takes 150 ms of real time.
                on.Value = true;
                Example.Program.Run(2);
                // The thread sleeps 150 ms between ordinary frames, so the next frame takes at
                // least 150 ms of real time.
                System.Threading.Thread.Sleep(150);
                Example.Program.Run(1);
                said = Mod.Typed("eternal_stutters");
            }
            finally
            {
                // Switched off again even if the frames throw, as it is off by default.
                on.Value = false;
            }
            string path = Regex.Match(said, @"Stutter log: (.*)").Groups[1].Value.Trim();
            Assert.Equal(Path.Combine(Mod.Root, "BepInEx", "config", "Eternal", "Eternal_stutters.log"), path);
            Assert.True(int.Parse(Regex.Match(said, @"(\d+) stutter\(s\) over").Groups[1].Value) > before, said);
            // The worst stutter must cover the full 150 ms sleep.
            Assert.True(Number(said, "the worst") >= 150, said);
            Assert.True(File.Exists(path));
        }

        [Fact]
        public void TestTotemsSwapTheTestNodesAndKeepTheOthers()
        {
            const string key = "eternal_skilltree_nodes";
            // Keeps the player's real node list so the finally block can restore it, or remove the
            // key if there was none.
            Me.m_customData.TryGetValue(key, out string had);
            // A node outside the test set shows that each switch keeps the others.
            Me.m_customData[key] = "3_x9";
            try
            {
                Mod.Typed("eternal_testtotems assault");
                Assert.Equal("0_b52,0_b52b,3_x9", Nodes(key));
                // Upper-case input is accepted and swaps 0_b52b for 0_b52a.
                Mod.Typed("eternal_testtotems PROTECTION");
                Assert.Equal("0_b52,0_b52a,3_x9", Nodes(key));
                // Breaker replaces the whole test pair with its own two nodes.
                Mod.Typed("eternal_testtotems breaker");
                Assert.Equal("1_b53,1_b53a,3_x9", Nodes(key));
                Mod.Typed("eternal_testtotems off");
                Assert.Equal("3_x9", Nodes(key));
                Assert.Contains("eternal_testtotems assault | protection", Mod.Typed("eternal_testtotems"));
                // An unknown name prints the usage and changes no nodes.
                Assert.Contains("eternal_testtotems assault | protection", Mod.Typed("eternal_testtotems dance"));
                Assert.Equal("3_x9", Nodes(key));
            }
            finally
            {
                if (had == null) Me.m_customData.Remove(key);
                else Me.m_customData[key] = had;
            }
        }
    }
}
