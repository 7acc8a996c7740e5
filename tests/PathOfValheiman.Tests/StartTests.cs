/*
 * These tests check the started engine: the loader's plugin list and PoV's version, lines printed
 * during start, PoV's assembly being allowed by ModCompat, and the output of two console commands.
 * StartLog is captured once, by whichever test first calls Mod.Start, so its assertions hold
 * whichever test ran first. Typed starts the engine if needed and returns what one typed command
 * printed.
 */
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

namespace PathOfValheiman.Tests
{
    // The start with Path of Valheiman: the loader lists it before Eternal, Eternal binds its API and hooks its
    // version's types, and `eternal_angelic povapi` and `status` report what they found.
    public class StartTests
    {
        [Fact]
        public void LoaderListsPovAndEternalBindsItsVerifiedVersion()
        {
            Mod.Start();
            // The key order puts PoV first and Eternal last, with the two HD plugins between them.
            Assert.Equal(new[] { "treextr.pathofvalheiman", "HDValheimTextures", "ValheimHDTerrain", "Eternal" }, Chainloader.PluginInfos.Keys.ToArray());
            // The exact version string is compared, matching the "verified PoV 6.0.16" line
            // expected in the log.
            Assert.Equal("6.0.16", Chainloader.PluginInfos["treextr.pathofvalheiman"].Metadata.Version.ToString());
            Assert.Contains("legacy extra-roll transport enabled for verified PoV 6.0.16", Mod.StartLog);
            Assert.Contains("Difficulty: using Path of Valheiman level + item rarity.", Mod.StartLog);
            Assert.Contains("PovTables: Path of Valheiman's tables use nearby chests (6 hooks).", Mod.StartLog);
            Assert.Contains("Purse: Path of Valheiman's skill tree can use Eternal's purse for refunds.", Mod.StartLog);
            Assert.Contains("LootGate: PoV loot hooks ready (creatures: True, chests: True)", Mod.StartLog);
            Assert.Contains("hooks: type PassiveTree.Levitate, step yes, held yes, stop yes.", Mod.StartLog);
            Assert.Contains("ThorStoreTabs: hooked PoV MerchantsUi.Refresh", Mod.StartLog);
            // No warning-level Purse line from Eternal may appear in the start output.
            Assert.DoesNotContain("[Warning:   Eternal] Purse: Path of Valheiman", Mod.StartLog);
        }

        [Fact]
        public void PovIsAlwaysAllowedTheCreatureDifficultyHandOff()
        {
            Mod.Start();
            var pov = Chainloader.PluginInfos["treextr.pathofvalheiman"].Instance.GetType().Assembly;
            // ModCompat is looked up by name without a namespace and asked whether PoV's plugin
            // assembly is allowed.
            Assert.True(Traverse.Create(typeof(BrareVia.BrareViaPlugin).Assembly.GetType("ModCompat")).Method("IsAllowedAssembly", pov).GetValue<bool>());
        }

        [Fact]
        public void PovapiAndStatusReportWhatTheyFound()
        {
            // Each Typed call captures only the output of its own command.
            string said = Mod.Typed("eternal_angelic povapi");
            Assert.Contains("PoV assembly: PathOfValheiman", said);
            Assert.Contains("PoV API version: 6.0.16", said);
            Assert.Contains("PoV feature items.details: available", said);
            Assert.Contains("Attributes.Register(CustomAttribute): available", said);
            Assert.Contains("AffixCatalog.RollableOn(ItemData): available", said);
            said = Mod.Typed("eternal_angelic status");
            Assert.Contains("Path of Valheiman: detected (optional)", said);
            Assert.Contains("Eternal creature API bridge: bound", said);
        }
    }
}
