/*
 * Checks the plug-in's settings file through the bound BepInEx entries, reached with Harmony's
 * Traverse from private static fields of BrareViaPlugin and feature types. Most tests edit the
 * file text with Edit, make the plug-in read it again (by Reload or by running frames), then check
 * the entries and read the file back with InFile. Each test that changes a value restores it in a
 * finally block so later tests in the same process see the original settings. The last test leaves
 * the shared start alone and runs the example program in a child process over a pre-written old
 * config file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BrareVia;
using HarmonyLib;
using Xunit;

namespace Eternal.Tests
{
    // The settings file BrareViaPlugin keeps (BepInEx/config/Eternal/Eternal.cfg): what it binds, what it reads
    // back, the ranges and lists that correct a value, the renamed sections of older files, and the reload
    // when the file changes while the game runs.
    public class SettingsTests
    {
        /// <summary>
        /// Mod.Start runs first so the static Instance field is set before it is read; the
        /// ConfigFile returned is the plug-in's own.
        /// </summary>
        static ConfigFile Config() { Mod.Start(); return Traverse.Create(typeof(BrareViaPlugin)).Field("Instance").GetValue<BrareViaPlugin>().Config; }

        /// <summary>
        /// T must match the entry's value type, as the callers pass int for MinRooms and string for
        /// MapPlacement.
        /// </summary>
        static ConfigEntry<T> Setting<T>(string field) { return Traverse.Create(typeof(BrareViaPlugin)).Field(field).GetValue<ConfigEntry<T>>(); }

        /// <summary>The file with the value of one key (the first one of that name after [section]) replaced.</summary>
        static void Edit(string path, string section, string key, string value)
        {
            string text = File.ReadAllText(path);
            // The search starts at the section header, so a key of the same name under an earlier
            // section is skipped.
            int at = text.IndexOf("[" + section + "]", StringComparison.Ordinal);
            Assert.True(at >= 0, "no [" + section + "] in the file");
            // Multiline lets ^ and $ match at line boundaries, so only a whole "key = value" line
            // matches.
            Match m = new Regex("^" + Regex.Escape(key) + " = .*$", RegexOptions.Multiline).Match(text, at);
            Assert.True(m.Success, "no " + key + " under [" + section + "]");
            // Only the matched line changes; the text before and after is kept, so "MinRooms = 20"
            // becomes "MinRooms = 30" and nothing else moves.
            File.WriteAllText(path, text.Substring(0, m.Index) + key + " = " + value + text.Substring(m.Index + m.Length));
        }

        /// <summary>The value the file holds for section/key, or null.</summary>
        static string InFile(string text, string section, string key)
        {
            // The header must end its line, so a header text inside a longer line is not taken for
            // the section.
            int at = text.IndexOf("[" + section + "]" + Environment.NewLine, StringComparison.Ordinal);
            if (at < 0) return null;
            // The section runs to the next line that begins with "["; when there is none, the rest
            // of the file is searched.
            int end = text.IndexOf(Environment.NewLine + "[", at + 1, StringComparison.Ordinal);
            Match m = new Regex("^" + Regex.Escape(key) + " = (.*)$", RegexOptions.Multiline).Match(end < 0 ? text.Substring(at) : text.Substring(at, end - at));
            // Trim drops a trailing carriage return that (.*) captures on CRLF files; null means
            // the key is not in that section.
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }

        [Fact]
        public void FileHoldsTheBoundSectionsAndAnEditedValueIsReadBackCorrected()
        {
            // Value and file path are read before any edit so the finally block can put the values
            // back.
            ConfigFile config = Config();
            ConfigEntry<int> minRooms = Setting<int>("MinRooms");
            ConfigEntry<string> placement = Setting<string>("MapPlacement");
            int rooms = minRooms.Value;
            string place = placement.Value;
            Assert.Equal(Path.Combine(Mod.Root, "BepInEx", "config", "Eternal", "Eternal.cfg"), config.ConfigFilePath);
            string text = File.ReadAllText(config.ConfigFilePath);
            Assert.Equal(rooms.ToString(), InFile(text, "Dungeon", "MinRooms"));
            Assert.Equal(place, InFile(text, "DungeonMap", "Placement"));
            // The chat switch is expected to be written as false in the file.
            Assert.Equal("false", InFile(text, "Chat", "Enabled"));
            try
            {
                Edit(config.ConfigFilePath, "Dungeon", "MinRooms", "30");
                Edit(config.ConfigFilePath, "DungeonMap", "Placement", "Free");
                // Reload reads the edited file back into the same entry objects, so minRooms and
                // placement see the new values.
                config.Reload();
                Assert.Equal(30, minRooms.Value);
                Assert.Equal("Free", placement.Value);

                // Out of its range 1..2000, 0 comes back as 1; a word the list does not hold becomes its first entry.
                Edit(config.ConfigFilePath, "Dungeon", "MinRooms", "0");
                Edit(config.ConfigFilePath, "DungeonMap", "Placement", "Sideways");
                config.Reload();
                Assert.Equal(1, minRooms.Value);
                Assert.Equal("BottomRight", placement.Value);
            }
            finally
            {
                // Assigning the entries restores what this run had before the edits.
                minRooms.Value = rooms;
                placement.Value = place;
            }
            // Read after the restore, the file is expected to hold the original MinRooms again, so
            // assigning Value must also save the file.
            Assert.Equal(rooms.ToString(), InFile(File.ReadAllText(config.ConfigFilePath), "Dungeon", "MinRooms"));
        }

        // Keys two features bound as one after their old sections merged: the first to bind keeps the key, each
        // other feature has its own (owner = the type and field the feature reads).
        public static IEnumerable<object[]> SharedKeys()
        {
            yield return new object[] { "Difficulty", "Enabled", new[] { ("BiomeLock.Enabled", "Enabled", "false", "true"), ("RunFatigue.Enabled", "RunFatigueEnabled", "true", "false") } };
            yield return new object[] { "Loot", "Enabled", new[] { ("BrareViaPlugin.LootGateEnabled", "Enabled", "true", "false"), ("BrareViaPlugin.LootProgressionEnabled", "LootProgressionEnabled", "true", "false"),
                ("BrareViaPlugin.LootScaling", "LootScalingEnabled", "true", "false"), ("LootFilter.Enabled", "LootFilterEnabled", "true", "false") } };
            yield return new object[] { "Window", "Enabled", new[] { ("Compass.Enabled", "Enabled", "true", "false"), ("AutoEquip.Enabled", "AutoEquipEnabled", "true", "false") } };
            yield return new object[] { "Window", "Mode", new[] { ("ChestSizes.Mode", "Mode", "Auto", "Off"), ("StackSizes.Mode", "StackSizesMode", "Auto", "On") } };
            yield return new object[] { "Factions", "Enabled", new[] { ("EchoBosses.Enabled", "Enabled", "true", "false"), ("Factions.Enabled", "FactionsEnabled", "true", "false"), ("ArchNemesis.Enabled", "ArchEnabled", "true", "false") } };
            yield return new object[] { "Factions", "DelayDays", new[] { ("EchoBosses.DelayDays", "DelayDays", "100", "5"), ("ArchNemesis.DelayDays", "ArchDelayDays", "90", "6") } };
            yield return new object[] { "Vault", "Enabled", new[] { ("Vault.Enabled", "Enabled", "true", "false"), ("ThunderPouch.Enabled", "ThunderPouchEnabled", "true", "false") } };
            yield return new object[] { "Cave", "Enabled", new[] { ("MountainCaves.Enabled", "Enabled", "true", "false"), ("BrareViaPlugin.CaveTimer", "CaveTimerEnabled", "true", "false") } };
        }

        static object As(ConfigEntryBase entry, string value)
        {
            // Enum settings such as Mode parse by name; the rest convert with the invariant
            // culture, so "100" becomes the int 100 and "true" the bool true on any locale.
            return entry.SettingType.IsEnum ? Enum.Parse(entry.SettingType, value) : Convert.ChangeType(value, entry.SettingType, System.Globalization.CultureInfo.InvariantCulture);
        }

        [Theory]
        [MemberData(nameof(SharedKeys))]
        public void FeaturesOnceSharingAKeyEachHoldTheirOwnDefaultAndSwitch(string section, string shared, (string owner, string key, string byDefault, string other)[] switches)
        {
            string text = File.ReadAllText(Config().ConfigFilePath);
            // "BiomeLock.Enabled" splits into the type BrareVia.BiomeLock and its static field
            // Enabled.
            ConfigEntryBase[] entries = switches.Select(s => Traverse.Create(AccessTools.TypeByName("BrareVia." + s.owner.Split('.')[0])).Field(s.owner.Split('.')[1]).GetValue<ConfigEntryBase>()).ToArray();
            Assert.Equal(shared, switches[0].key);
            for (int i = 0; i < switches.Length; i++)
            {
                // Each feature is bound under the shared section but with its own key.
                Assert.Equal(new ConfigDefinition(section, switches[i].key), entries[i].Definition);
                Assert.Equal(As(entries[i], switches[i].byDefault), entries[i].DefaultValue);
                // ignoreCase lets the text the file holds, such as True for a bool, match the
                // default written as true.
                Assert.Equal(switches[i].byDefault, InFile(text, section, switches[i].key), ignoreCase: true);
            }
            for (int i = 0; i < switches.Length; i++)
            {
                // Snapshot of every entry before one is changed, to compare the others against.
                object[] before = entries.Select(e => e.BoxedValue).ToArray();
                entries[i].BoxedValue = As(entries[i], switches[i].other);
                try
                {
                    // Only the changed entry may move; if two features still shared one entry, the
                    // other would follow and this would fail.
                    for (int j = 0; j < switches.Length; j++)
                        Assert.Equal(j == i ? As(entries[i], switches[i].other) : before[j], entries[j].BoxedValue);
                }
                finally { entries[i].BoxedValue = before[i]; }
            }
        }

        [Fact]
        public void AFileChangedOutsideTheGameIsReloadedOnTheNextFrames()
        {
            ConfigFile config = Config();
            ConfigEntry<int> minRooms = Setting<int>("MinRooms");
            int rooms = minRooms.Value;
            try
            {
                // Let the plug-in see its own last save first.
                Example.Program.Run(150);
                DateTime stamp = File.GetLastWriteTimeUtc(config.ConfigFilePath);
                Edit(config.ConfigFilePath, "Dungeon", "MinRooms", "44");
                // The write time is pushed two seconds past the last one, so the file reads as
                // newer even if the edit lands within the same tick of the file clock.
                File.SetLastWriteTimeUtc(config.ConfigFilePath, stamp.AddSeconds(2));
                // The edit alone changes nothing; the value moves only once frames run.
                Assert.Equal(rooms, minRooms.Value);
                string log = Mod.Printed(() => Example.Program.Run(150));
                Assert.Equal(44, minRooms.Value);
                Assert.Contains("Settings reloaded from the config file.", log);
            }
            finally
            {
                minRooms.Value = rooms;
            }
        }

        [Fact]
        public void AnOldSettingsFileIsCarriedOverWithItsOldSectionsRenamed()
        {
            // A start of its own, in another process and folder, so the shared start is left alone.
            string dir = Path.Combine(Path.GetTempPath(), "eternal-cfg-" + Guid.NewGuid().ToString("N"));
            string configDir = Path.Combine(dir, "run", "BepInEx", "config");
            Directory.CreateDirectory(configDir);
            // The old file sits directly in the config folder; the carried-over settings are read
            // from config/Eternal/Eternal.cfg afterwards.
            string old = Path.Combine(configDir, "com.example.brarevia.cfg");
            // Its revision is past every one-time update of old defaults, so the values stay as they are.
            // Keys that now have their own name, each set away from its default: (old section, key, value, section, new key).
            var moved = new[] { ("BiomeLock", "Enabled", "true", "Difficulty", "Enabled"), ("RunFatigue", "Enabled", "false", "Difficulty", "RunFatigueEnabled"),
                ("LootFilter", "Enabled", "false", "Loot", "LootFilterEnabled"), ("LootScaling", "Enabled", "false", "Loot", "LootScalingEnabled"),
                ("LootGate", "Enabled", "false", "Loot", "Enabled"), ("LootProgression", "Enabled", "false", "Loot", "LootProgressionEnabled"),
                ("StackSizes", "Mode", "Off", "Window", "StackSizesMode"), ("ChestSizes", "Mode", "On", "Window", "Mode"),
                ("AutoEquip", "Enabled", "false", "Window", "AutoEquipEnabled"), ("Compass", "Enabled", "false", "Window", "Enabled"),
                ("CaveTimer", "Enabled", "false", "Cave", "CaveTimerEnabled"), ("MountainCaves", "Enabled", "false", "Cave", "Enabled"),
                ("ThunderPouch", "Enabled", "false", "Vault", "ThunderPouchEnabled"),
                ("Echoes", "DelayDays", "3", "Factions", "DelayDays"), ("ArchNemesis", "DelayDays", "7", "Factions", "ArchDelayDays"), ("ArchNemesis", "Enabled", "false", "Factions", "ArchEnabled") };
            // [Dungeons] and [Sites] both bring MinRooms for Dungeon, and [Dungeons] comes first,
            // so 33 is expected; [Dungeon] already holds MaxRooms = 90, which beats 77; [Purse]
            // Mode = Off is expected under Vault; the revision 999 is expected in
            // eternal_state.cfg.
            File.WriteAllText(old, "[Spawns]\nSettingsRevision = 999\n\n[Dungeons]\nMinRooms = 33\nMaxRooms = 77\n\n[Dungeon]\nMaxRooms = 90\n\n[Purse]\nMode = Off\n\n[Sites]\nMinRooms = 5\n"
                + string.Concat(moved.Select(m => "\n[" + m.Item1 + "]\n" + m.Item2 + " = " + m.Item3 + "\n")));
            string example = typeof(Example.Program).Assembly.Location;
            // DOTNET_HOST_PATH names the running dotnet host when it is set; otherwise "dotnet" is
            // looked up on the path.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            // The working directory is the temporary folder, so the child's BepInEx folders are
            // created under it.
            start.ArgumentList.Add(example);
            string log;
            using (Process run = Process.Start(start))
            {
                // Input is closed at once, so the child sees end of input.
                run.StandardInput.Close();
                // All output is read before waiting, so a full pipe buffer cannot stall the child
                // while the parent waits on it.
                log = run.StandardOutput.ReadToEnd();
                // The wait is capped at 120000 ms, two minutes.
                Assert.True(run.WaitForExit(120000), "the example did not end");
            }
            Assert.Contains("Eternal " + BrareViaPlugin.Version + " loaded.", log);
            string text = File.ReadAllText(Path.Combine(configDir, "Eternal", "Eternal.cfg"));
            // The old file is kept beside the new one, renamed with an .old suffix.
            Assert.True(File.Exists(old + ".old"));
            // The first old section to bring a key wins; a key already under the new name keeps its own value.
            Assert.Equal("33", InFile(text, "Dungeon", "MinRooms"));
            Assert.Equal("90", InFile(text, "Dungeon", "MaxRooms"));
            Assert.Equal("Off", InFile(text, "Vault", "Mode"));
            // Both sides carry the old section and key, so a failure names which moved key came
            // out wrong.
            foreach (var m in moved) Assert.Equal(m.Item1 + " " + m.Item2 + " = " + m.Item3, m.Item1 + " " + m.Item2 + " = " + InFile(text, m.Item4, m.Item5));
            Assert.Equal("999", InFile(File.ReadAllText(Path.Combine(configDir, "Eternal", "eternal_state.cfg")), "Difficulty", "SettingsRevision"));
            // Each old section is expected to be gone from the new file.
            Assert.DoesNotMatch(@"(?m)^\[Dungeons\]\r?$", text);
            Assert.DoesNotMatch(@"(?m)^\[Sites\]\r?$", text);
            Assert.DoesNotMatch(@"(?m)^\[Purse\]\r?$", text);
            // The temporary folder is removed; a failure to delete is ignored.
            try { Directory.Delete(dir, true); } catch { }
        }
    }
}
