using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // Path of Valheiman's skill tree pays in coins. Progress.Have and Progress.CanPay are patched so
    // the tree counts the coins in Eternal's purse too, and a payment the bag is short of is topped up
    // from the purse before the tree takes it. TryPay is left alone: it is handed an exact cost and
    // must take exactly that.
    internal static class PovTree
    {
        internal static ConfigEntry<bool> Enabled;
        private static MethodInfo _payName;

        internal static void Apply(Harmony h)
        {
            // The option is bound before the Present check, so the setting exists even when Path
            // of Valheiman is absent.
            Enabled = BrareViaPlugin.Instance.Config.Bind("Vault", "PovTreeUsesPurse", true,
                "Path of Valheiman's skill tree (refunding points, resetting the tree) counts and takes its coins from Eternal's pouch as well as your bag. Not used with the Magic Purse (Path of Valheiman's own purse is used then).");
            if (!PovBridge.Present) return;
            try
            {
                var progressType = PovLegacyCompat.FindType("PassiveTree.Progress");
                var have = progressType != null ? PovLegacyCompat.Method(progressType, "Have", typeof(string)) : null;
                var canPay = progressType != null ? PovLegacyCompat.Method(progressType, "CanPay", typeof(int)) : null;
                _payName = progressType != null ? PovLegacyCompat.Method(progressType, "PayName") : null;
                // All three members are needed: Have for counting, CanPay for the top-up and
                // PayName for the coin name.
                if (have == null || canPay == null || _payName == null)
                {
                    BrareViaPlugin.Log.LogWarning("Purse: Path of Valheiman's skill tree payment not found (another version?); the tree sees only the coins in your bag.");
                    return;
                }
                h.SafePatch(have, postfix: new HarmonyMethod(typeof(PovTree), nameof(HavePostfix)));
                // Priority.First puts the purse coins into the bag before other prefixes and
                // CanPay itself check it.
                h.SafePatch(canPay, prefix: new HarmonyMethod(typeof(PovTree), nameof(CanPayPrefix)) { priority = Priority.First });
                BrareViaPlugin.Log.LogInfo("Purse: Path of Valheiman's skill tree can use Eternal's purse for refunds.");
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Purse: skill tree hook failed: " + e.Message); }
        }

        private static bool Active { get { return Enabled != null && Enabled.Value && CoinPurse.PurseOn; } }

        private static Player TreePlayer(object tree)
        {
            Player p = Fast.Field<Player>(tree, "player");
            // Only the local player's tree uses the purse; any other player gives null.
            return p != null && p == Player.m_localPlayer ? p : null;
        }

        // Have reports the coins the player can spend; the purse's are added to the bag's.
        private static void HavePostfix(object __instance, object[] __args, ref int __result)
        {
            try
            {
                // Arguments are read from __args. Only the coin named CoinPurse.CoinName gets the
                // purse added.
                if (!Active || __args == null || __args.Length < 1 || !(__args[0] is string coin) || coin != CoinPurse.CoinName) return;
                if (TreePlayer(__instance) == null) return;
                // The sum is taken in long and clamped to int.MaxValue.
                __result = (int)Math.Min(int.MaxValue, (long)__result + CoinPurse.Balance);
            }
            catch { /* the tree must not break on our account */ }
        }

        // CanPay decides whether the tree will take the resources: if short but the purse covers it,
        // put the difference into the bag and let the tree pay from there.
        private static void CanPayPrefix(object __instance, object[] __args)
        {
            try
            {
                if (!Active || __args == null || __args.Length < 1 || !(__args[0] is int cost) || cost <= 0) return;
                Player p = TreePlayer(__instance);
                if (p == null) return;
                string name = _payName.Invoke(null, null) as string;
                if (name == null || name != CoinPurse.CoinName) return;
                int inBag = CoinPurse.BagCoins(p);
                if (inBag >= cost) return;
                // Withdraws only what the bag lacks, capped at the balance. For a cost of 100 with
                // 30 in the bag, a balance of 200 withdraws 70; a balance of 50 withdraws 50, and
                // CanPay still sees too few.
                int missing = Math.Min(cost - inBag, CoinPurse.Balance);
                if (missing <= 0) return;
                // The log line appears only when the withdrawal actually took coins.
                int taken = CoinPurse.Withdraw(p, missing);
                if (taken > 0)
                    BrareViaPlugin.Log.LogInfo("Purse: put " + taken + " coins from the purse into your bag for a skill tree payment of " + cost + ".");
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Purse: skill tree payment top-up failed: " + e.Message); }
        }
    }
}
