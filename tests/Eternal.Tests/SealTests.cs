using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace Eternal.Tests
{
    // The seal on the small files that hold what a player owns: an old unsigned file is taken once
    // and written back sealed; after that an unsigned one is refused and set aside, as is a hand-edited
    // counters file.
    public class SealTests
    {
        static string Dir => Traverse.Create(Rest.Type("EternalPaths")).Property("Dir").GetValue<string>();

        static readonly Type Seal = Rest.Type("Seal");

        /// <summary>A purse pocket for an item of its own, read from its file again as on a new start.</summary>
        static int Reread(string prefab)
        {
            object pocket = Traverse.Create(Rest.Type("ThunderPouch")).Method("OfPrefab", prefab).GetValue();
            Traverse.Create(pocket).Field("_loaded").SetValue(false);
            return Traverse.Create(pocket).Property("Count").GetValue<int>();
        }

        static void Clean(string path)
        {
            foreach (string f in new[] { path, path + ".refused", path + ".tmp" }) if (File.Exists(f)) File.Delete(f);
        }

        [Fact]
        public void UnsignedOldFileIsTakenOnceThenRefusedAndSetAside()
        {
            Mod.Start();
            string path = Path.Combine(Dir, "Eternal_pocket_T5_Dust.txt"), counters = Path.Combine(Dir, "Eternal_seals.txt");
            Clean(path);
            string items = (string)Rest.Config[new BepInEx.Configuration.ConfigDefinition("Vault", "PocketItems")].BoxedValue;
            using (Rest.Setting("Vault", "PocketItems", items + ", T5 Dust"))
            {
                try
                {
                    // The old form, the value alone: taken, and written back sealed.
                    File.WriteAllText(path, "count=12\n");
                    Assert.Equal(12, Reread("T5 Dust"));
                    string[] sealedFile = File.ReadAllLines(path);
                    Assert.Contains("count=12", sealedFile);
                    Assert.Contains("n=1", sealedFile);
                    Assert.Contains(sealedFile, l => l.StartsWith("seal=") && l.Length == 37);
                    Assert.Equal(12, Reread("T5 Dust"));
                    // The save count is kept, signed, in the counters file.
                    Rest.Run(70);
                    string[] kept = File.ReadAllLines(counters);
                    Assert.Contains("pocket|T5 Dust=1", kept);
                    Assert.Contains(kept, l => l.StartsWith("seal="));

                    // Once a sealed save was made, an unsigned file is refused and kept aside.
                    string said = Mod.Printed(() =>
                    {
                        File.WriteAllText(path, "count=500\n");
                        Assert.Equal(0, Reread("T5 Dust"));
                    });
                    Assert.Contains("Eternal_pocket_T5_Dust.txt was refused (it has no seal)", said);
                    Assert.False(File.Exists(path));
                    Assert.Equal("count=500\n", File.ReadAllText(path + ".refused"));
                }
                finally { Clean(path); }
            }
        }

        [Fact]
        public void HandEditedCountersFileIsRefusedAndSetAside()
        {
            Mod.Start();
            string counters = Path.Combine(Dir, "Eternal_seals.txt");
            var live = Traverse.Create(Seal).Field("_counters").GetValue<Dictionary<string, long>>();
            var saved = new Dictionary<string, long>(live);
            try
            {
                // A save makes sure the signed counters file is there.
                Traverse.Create(Seal).Method("Saved", "t5|kind", 3L).GetValue();
                Rest.Run(70);
                string text = File.ReadAllText(counters);
                Assert.Contains("t5|kind=3\n", text);
                // Lowered by hand, to let an older copy back in: the whole file is refused.
                File.WriteAllText(counters, text.Replace("t5|kind=3\n", "t5|kind=1\n"));
                live.Clear();
                Traverse.Create(Seal).Field("_loaded").SetValue(false);
                string said = Mod.Printed(() => Traverse.Create(Seal).Method("Saved", "t5|other", 1L).GetValue());
                Assert.Contains("Eternal_seals.txt was refused (it was changed by hand)", said);
                Assert.False(live.ContainsKey("t5|kind"));
                Assert.Contains("t5|kind=1", File.ReadAllText(counters + ".refused"));
            }
            finally
            {
                // The counters this run had go back, and are written again.
                live.Clear();
                foreach (var kv in saved) live[kv.Key] = kv.Value;
                Traverse.Create(Seal).Field("_dirty").SetValue(true);
                Rest.Run(70);
                if (File.Exists(counters + ".refused")) File.Delete(counters + ".refused");
            }
        }
    }
}
