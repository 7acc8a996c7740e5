/*
 * Reads PoV's own BepInEx config entries by key, ignoring case, and uses them in two ways. One is
 * a cached tree-power multiplier for this mod's skill-tree bonuses. The other is a Player.Update
 * postfix that, once a second, tops up the bag from the coin pouch when PoV's tree is open and a
 * point refund costs more than the bag holds. Init binds the two toggles and Apply installs the
 * patch.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // Path of Valheiman's settings, read through its plugin's config file.
    internal static class PovSettings
    {
        internal static ConfigEntry<bool> FollowTreePower, RefundFromPouch;

        internal static void Init(ConfigFile cfg)
        {
            FollowTreePower = cfg.Bind("SkillTree", "FollowPovTreePower", true, EternalLocalization.ConfigText("Eternal's skill-tree bonuses are multiplied by Path of Valheiman's Tree power setting (1 = as designed), so changing PoV's balance changes Eternal's with it. Off: Eternal's bonuses ignore it."));
            RefundFromPouch = cfg.Bind("SkillTree", "PayRefundsFromPouch", true, EternalLocalization.ConfigText("With Path of Valheiman's tree open, coins from the pouch cover what its point refunds cost when your bag holds too few."));
        }

        static bool _looked;
        static readonly Dictionary<string, ConfigEntryBase> _byKey = new Dictionary<string, ConfigEntryBase>(StringComparer.OrdinalIgnoreCase);
        static ConfigFile _povCfg;
        static float _factor = 1f, _factorAt = -999f;

        /// <summary>
        /// _looked is set only after PoV's plugin instance is found, so calls made before it loads
        /// try again later.
        /// </summary>
        static void Look()
        {
            if (_looked) return;
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue("treextr.pathofvalheiman", out info) || info.Instance == null) return;
            _looked = true;
            try
            {
                _povCfg = info.Instance.Config;
                foreach (var def in _povCfg.Keys)
                    if (!_byKey.ContainsKey(def.Key)) _byKey[def.Key] = _povCfg[def];
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("PovSettings: " + e.Message); }
        }

        internal static float Num(string key, float fallback)
        {
            Look();
            try
            {
                ConfigEntryBase e;
                // Any boxed value that converts to a float is accepted; a missing key or a failed
                // conversion gives the fallback.
                if (_byKey.TryGetValue(key, out e) && e.BoxedValue != null) return Convert.ToSingle(e.BoxedValue);
            }
            catch { }
            return fallback;
        }

        internal static bool Flag(string key, bool fallback)
        {
            Look();
            try
            {
                ConfigEntryBase e;
                // Unlike Num, only a real bool counts; any other type gives the fallback.
                if (_byKey.TryGetValue(key, out e) && e.BoxedValue is bool b) return b;
            }
            catch { }
            return fallback;
        }

        // Eternal's multipliers follow Path of Valheiman's tree power.
        internal static float TreePower
        {
            get
            {
                if (FollowTreePower == null || !FollowTreePower.Value || !PovBridge.Present) return 1f;
                // Cached for one second of unscaled time. The value is clamped to 0.1–5, so a
                // setting of 8 acts as 5.
                if (Time.unscaledTime - _factorAt < 1f) return _factor;
                _factorAt = Time.unscaledTime;
                _factor = Mathf.Clamp(Num("Tree power", 1f), 0.1f, 5f);
                return _factor;
            }
        }

        internal static void Apply(Harmony h)
        {
            var update = AccessTools.Method(typeof(Player), "Update");
            if (update != null)
                h.Patch(update, postfix: new HarmonyMethod(typeof(PovSettings), nameof(UpdatePostfix)));
        }

        static bool _openLooked;
        static System.Reflection.MethodInfo _treeOpen;

        // Whether Path of Valheiman's tree is open.
        static bool TreeOpen()
        {
            if (!_openLooked)
            {
                _openLooked = true;
                var t = AccessTools.TypeByName("Valheiman.Api.Progression");
                _treeOpen = t != null ? AccessTools.PropertyGetter(t, "TreeOpen") : null;
            }
            if (_treeOpen == null) return false;
            try { return _treeOpen.Invoke(null, null) is bool b && b; }
            catch { return false; }
        }

        static float _nextRefund;
        static void UpdatePostfix(Player __instance)
        {
            // Runs for the local player only, and at most once a second.
            if (__instance != Player.m_localPlayer || Time.unscaledTime < _nextRefund) return;
            _nextRefund = Time.unscaledTime + 1f;
            try
            {
                if (RefundFromPouch == null || !RefundFromPouch.Value || !PovBridge.Present) return;
                if (Flag("Free refunds", false)) return;
                // For example, with a refund cost of 10 and 4 coins in the bag, 6 are withdrawn
                // from the pouch.
                int cost = Mathf.RoundToInt(Num("Cost to refund a point", 10f));
                if (cost <= 0 || !TreeOpen()) return;
                int inBag = __instance.GetInventory().CountItems("$item_coins");
                if (inBag >= cost || CoinPurse.Balance <= 0) return;
                int moved = CoinPurse.Withdraw(__instance, cost - inBag);
                if (moved > 0)
                    BrareViaPlugin.Log.LogDebug("PovSettings: moved " + moved + " coin(s) from the pouch for a refund.");
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("PovSettings refund: " + e.Message); }
        }
    }
}
