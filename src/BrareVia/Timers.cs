using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia;

// Timers on the hover texts, because a planter or a forge that cannot say how long it still
// takes is a place nobody can plan around.
//
// What the game keeps is:
//   - Plants: TimeSincePlanted against GetGrowTime; the hover text itself shows neither.
//   - Pickables (berry bushes, mushrooms): "picked" and "picked_time" in the ZDO, and a respawn
//     time in minutes.
//   - Smelters cook one item at a time, not in parallel. So the total for ore that is placed is
//     (n - 1) * m_secPerProduct + what is left of the current one, capped by the fuel left
//     (GetFuel vs m_fuelPerProduct).
//   - Fires/torches: fuel left times m_secPerFuel.
//   - Fermenters are a fixed m_fermentationDuration.
//   - Cooking stations and ovens: each slot's item has cookTime on its ItemConversion; the slot
//     is "NotDone" until then and "Done" until it burns.
//   - Beehives and sap collectors carry a partly built "product"; the rest is counted in
//     per-unit seconds.
// All of it added to the end of the existing text, and only there: the game's wording stays.
internal static class Timers
{
    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<bool> Plants = null!;
    internal static ConfigEntry<bool> Pickables = null!;
    internal static ConfigEntry<bool> Smelters = null!;
    internal static ConfigEntry<bool> Fires = null!;
    internal static ConfigEntry<bool> Fermenters = null!;
    internal static ConfigEntry<bool> Cooking = null!;
    internal static ConfigEntry<bool> Hives = null!;

    private const string Color = "#9ad0ff";

    public static void Apply(Harmony h)
    {
        var cfg = BrareViaPlugin.Instance.Config;
        Enabled = cfg.Bind("Timers", "Enabled", true, EternalLocalization.ConfigText("Show timers when you look at things that take time (master switch)."));
        Plants = cfg.Bind("Timers", "Plants", true, EternalLocalization.ConfigText("Plants: time until grown. "));
        Pickables = cfg.Bind("Timers", "Pickables", true, EternalLocalization.ConfigText("Berry bushes, mushrooms and other pickables: time until they regrow."));
        Smelters = cfg.Bind("Timers", "Smelters", true, EternalLocalization.ConfigText("Smelters, kilns, furnaces, refineries, spinning wheels: next product, all of it, fuel."));
        Fires = cfg.Bind("Timers", "Fires", true, EternalLocalization.ConfigText("Fires, torches and braziers: how long the fuel lasts."));
        Fermenters = cfg.Bind("Timers", "Fermenters", true, EternalLocalization.ConfigText("Fermenters (meads, potions): time until ready."));
        Cooking = cfg.Bind("Timers", "Cooking", true, EternalLocalization.ConfigText("Cooking stations and ovens: time until each slot is done, and until it burns."));
        Hives = cfg.Bind("Timers", "Hives", true, EternalLocalization.ConfigText("Beehives and sap collectors: next unit and until full."));

        // A method that is missing or does not return a string is skipped with a log line, because
        // each postfix takes the result as a string. Low priority runs these postfixes after
        // normal-priority ones, so the timer lands after their additions.
        void Post(Type t, string name, string postfix)
        {
            var m = AccessTools.Method(t, name);
            if (m == null || m.ReturnType != typeof(string))
            {
                BrareViaPlugin.Log.LogInfo("Timers: " + t.Name + "." + name + " not found; no timer there.");
                return;
            }
            h.SafePatch(m, null, new HarmonyMethod(typeof(Timers), postfix) { priority = Priority.Low });
        }

        Post(typeof(Plant), "GetHoverText", "PlantPostfix");
        Post(typeof(Pickable), "GetHoverText", "PickablePostfix");
        Post(typeof(Smelter), "OnHoverAddOre", "SmelterPostfix");
        Post(typeof(Smelter), "OnHoverAddFuel", "SmelterFuelPostfix");
        Post(typeof(Fireplace), "GetHoverText", "FirePostfix");
        Post(typeof(Fermenter), "GetHoverText", "FermenterPostfix");
        Post(typeof(CookingStation), "GetHoverText", "CookingPostfix");
        Post(typeof(Beehive), "GetHoverText", "HivePostfix");
        Post(typeof(SapCollector), "GetHoverText", "SapPostfix");
    }

    // --- text -------------------------------------------------------------

    internal static string Span(double seconds)
    {
        // NaN or infinity comes from missing or zero inputs and shows as "?" rather than a
        // nonsense figure.
        if (double.IsNaN(seconds) || double.IsInfinity(seconds)) return "?";
        // Rounded up, so 0.3 s left shows "1s" and not "0s"; negatives show "0s". 59.2 gives "1m
        // 00s", 3725 gives "1h 2m", 90061 gives "1d 1h".
        long s = (long)Math.Max(0, Math.Ceiling(seconds));
        if (s >= 86400) return $"{s / 86400}d {(s % 86400) / 3600}h";
        if (s >= 3600) return $"{s / 3600}h {(s % 3600) / 60}m";
        if (s >= 60) return $"{s / 60}m {s % 60:00}s";
        return $"{s}s";
    }

    private static string Line(string text) => "\n<color=" + Color + ">" + text + "</color>";

    /// <summary>
    /// Both the master switch and the part's own switch must be on.
    /// </summary>
    private static bool On(ConfigEntry<bool> part) => Enabled.Value && part.Value;

    // --- private fields and methods the game itself uses ------------------

    private static readonly Dictionary<(Type, string), MethodInfo> _methods = new();

    /// <summary>
    /// Lookups are cached per runtime type and name, including a failed one. A missing method is
    /// then looked up once and returns null from then on, which callers treat as 0 or "unknown".
    /// </summary>
    private static object? Call(object o, string method, params object[] args)
    {
        var key = (o.GetType(), method);
        if (!_methods.TryGetValue(key, out var mi)) _methods[key] = mi = AccessTools.Method(key.Item1, method);
        return mi?.Invoke(o, args);
    }

    private static T? Get<T>(object o, string field) => Fast.Field<T>(o, field);

    private static ZDO? Zdo(Component c)
    {
        var nv = Get<ZNetView>(c, "m_nview");
        // No valid network view means no synced state to read, so callers show nothing.
        return (nv != null && nv.IsValid()) ? nv.GetZDO() : null;
    }

    // --- plants ------------------------------------------------------------

    private static void PlantPostfix(Plant __instance, ref string __result)
    {
        try
        {
            if (!On(Plants) || __instance == null || string.IsNullOrEmpty(__result)) return;
            var status = Call(__instance, "GetStatus");
            if (status != null && Convert.ToInt32(status) != 0)   // 0 = Healthy
            {
                __result += Line("Not growing (see above)");
                return;
            }
            float growTime = Convert.ToSingle(Call(__instance, "GetGrowTime"));
            double planted = Convert.ToDouble(Call(__instance, "TimeSincePlanted"));
            double left = growTime - planted;
            __result += Line(left > 0 ? "Grown in " + Span(left) : "Ready to grow any moment");
        }
        catch { }
    }

    // --- pickables ---------------------------------------------------------

    private static void PickablePostfix(Pickable __instance, ref string __result)
    {
        try
        {
            if (!On(Pickables) || __instance == null || ZNet.instance == null) return;
            float respawnMin = Get<float>(__instance, "m_respawnTimeMinutes");
            if (respawnMin <= 0) return;
            var z = Zdo(__instance);
            if (z == null || !z.GetBool("picked", false)) return;      // it is there to pick
            // No stored pick time means nothing to count from, so no line is added.
            long t = z.GetLong("picked_time", 0L);
            if (t <= 0) return;
            // The pick time is stored as ticks and compared with the network time. A 300-minute
            // respawn is 18000 s; picked 17000 s ago leaves 1000 s, "16m 40s".
            var nowPicked = ZNet.instance.GetTime() - new DateTime(t);
            double left = respawnMin * 60.0 - nowPicked.TotalSeconds;
            __result += Line(left > 0 ? "Grows back in " + Span(left) : "Grows back any moment");
        }
        catch { }
    }

    // --- smelting ----------------------------------------------------------

    // Smelter's own method, once per line the game asks for. The two lines differ only in which
    // part of the estimate they carry: the fuel hint says how far the fuel goes, the ore hint
    // what is queued and when it is done.
    private static void SmelterPostfix(Smelter __instance, ref string __result)
    {
        try { if (On(Smelters) && __instance != null) __result += SmelterText(__instance, false); } catch { }
    }

    private static void SmelterFuelPostfix(Smelter __instance, ref string __result)
    {
        try { if (On(Smelters) && __instance != null) __result += SmelterText(__instance, true); } catch { }
    }

    private static string SmelterText(Smelter s, bool fuelSide)
    {
        var z = Zdo(s);
        if (z == null) return "";
        // A missing queue method counts as empty, which gives "Nothing to smelt".
        int queue = Convert.ToInt32(Call(s, "GetQueueSize") ?? 0);
        float per = s.m_secPerProduct;
        bool needsFuel = s.m_fuelItem != null && s.m_fuelPerProduct > 0;
        float fuel = needsFuel ? Convert.ToSingle(Call(s, "GetFuel") ?? 0f) : 0f;
        // The small epsilon stops float error from losing a product: fuel 2.9999998 at 1 per
        // product still gives 3. Fuel 5 at 2 per product gives 2. With no fuel needed,
        // int.MaxValue makes the later Min fall back to the queue.
        int fuelFor = needsFuel ? Mathf.FloorToInt(fuel / s.m_fuelPerProduct + 0.0001f) : int.MaxValue;
        string mill = Get<Windmill>(s, "m_windmill") != null ? " (with wind / power)" : "";

        if (fuelSide)
        {
            if (!needsFuel) return "";
            return Line($"Fuel for {fuelFor} more ({Span(fuelFor * (double)per)}){mill}");
        }
        if (queue <= 0) return Line("Nothing to smelt");
        if (needsFuel && fuelFor <= 0) return Line($"Out of fuel: {queue} waiting");

        // When the method is not there, the ZDO holds the same value.
        var bt = Call(s, "GetBakeTimer");
        float baked = bt != null ? Convert.ToSingle(bt) : z.GetFloat("bakeTimer", 0f);
        // Clamped at 0 in case the bake timer has already passed the product time.
        double inProgress = Math.Max(0f, per - baked);
        int lastable = Math.Min(queue, fuelFor);
        // Only the products the fuel covers are counted. With 30 s per product, 10 s baked, 5
        // queued and fuel for 3: 20 + 2*30 = 80 s, "1m 20s", plus "Fuel runs out after 3 of 5".
        double all = inProgress + (double)Math.Max(0, lastable - 1) * per;

        string text = "Next in " + Span(inProgress) + mill;
        if (queue > 1) text += $"\nAll {lastable} in {Span(all)}";
        if (lastable < queue) text += $"\nFuel runs out after {lastable} of {queue}";
        return Line(text);
    }

    // --- fires -------------------------------------------------------------

    private static void FirePostfix(Fireplace __instance, ref string __result)
    {
        try
        {
            if (!On(Fires) || __instance == null || string.IsNullOrEmpty(__result)) return;
            // Checked before the network state, so infinite fires get their line even without it.
            if (Get<bool>(__instance, "m_infiniteFuel")) { __result += Line("Burns forever"); return; }
            var z = Zdo(__instance);
            if (z == null) return;
            object? f = Call(__instance, "GetFuel");
            float fuel = f != null ? Convert.ToSingle(f) : z.GetFloat("fuel", 0f);
            float per = Get<float>(__instance, "m_secPerFuel");
            if (fuel <= 0) { __result += Line("Out of fuel"); return; }
            var burning = Call(__instance, "IsBurning");
            // The note appears only when the method really returned false. A missing method adds
            // nothing.
            string lit = (burning is bool b && !b) ? " (not burning now)" : "";
            // Fuel 3 at 5000 s each gives 15000 s, "4h 10m".
            __result += Line("Fuel lasts " + Span(fuel * (double)per) + lit);
        }
        catch { }
    }

    // --- fermenters --------------------------------------------------------

    private static void FermenterPostfix(Fermenter __instance, ref string __result)
    {
        try
        {
            if (!On(Fermenters) || __instance == null || string.IsNullOrEmpty(__result)) return;
            // The status decides what the rest means: a time left on one that is already
            // ready would be wrong.
            var status = Call(__instance, "GetStatus")?.ToString() ?? "";
            if (status == "Fermenting")
            {
                double fermented = Convert.ToDouble(Call(__instance, "GetFermentationTime"));
                // An overdue barrel shows "0s", because Span clamps negatives.
                __result += Line("Ready in " + Span(__instance.m_fermentationDuration - fermented));
            }
            else if (status == "Exposed")
                __result += Line("Not fermenting: needs a roof and shelter");
        }
        catch { }
    }

    // --- cooking stations and ovens ----------------------------------------

    // Done / NotDone / Burnt are half the answer on their own: "Done" on a pot or oven means
    // "until it burns", not "ready now", so the timers have to say which one they are counting to.
    // GetSlot and GetItemConversion are private and reached by their names; Vault.Localize puts
    // the item names in the player's language.
    private static MethodInfo? _getSlot;
    private static MethodInfo? _conv;

    private static void CookingPostfix(CookingStation __instance, ref string __result)
    {
        try
        {
            // Only null is rejected here, so an empty hover text can still get the slot lines.
            if (!On(Cooking) || __instance == null || __result == null) return;
            _getSlot ??= AccessTools.Method(typeof(CookingStation), "GetSlot");
            _conv ??= AccessTools.Method(typeof(CookingStation), "GetItemConversion");
            if (_getSlot == null || _conv == null) return;
            var slots = __instance.m_slots;
            if (slots == null) return;
            // True when the station needs no fire, or IsFireLit returned true. A missing method
            // counts as unlit.
            bool madeOf = !__instance.m_requireFire || Call(__instance, "IsFireLit") is bool lit && lit;

            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < slots.Length; i++)
            {
                // Reflection writes the out parameters back into this array (item, cook time,
                // status). A fresh array is used per slot so one slot's values never carry into
                // the next.
                var args = new object?[] { i, null, 0f, null };
                _getSlot.Invoke(__instance, args);
                // An empty slot has no item and gets no line.
                if (args[1] is not string item || string.IsNullOrEmpty(item)) continue;
                float c = Convert.ToSingle(args[2]);
                string status = args[3]?.ToString() ?? "";
                var cv = _conv.Invoke(__instance, new object[] { item });
                float cooked = cv != null ? Get<float>(cv, "m_cookTime") : 0;
                var to = cv != null ? Get<ItemDrop>(cv, "m_to") : null;
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(item) : null;
                // While cooking, the line names the raw item that went in; once done or burnt, it
                // names what it became. Falls back to the raw prefab name.
                var what = Vault.Localize(((status == "NotDone") ? prefab?.GetComponent<ItemDrop>() : to)
                                           ?.m_itemData?.m_shared?.m_name ?? item);
                // Burning is taken as twice the cook time. With a cook time of 25 and 30 elapsed,
                // it burns in 50 - 30 = 20 s.
                if (status == "Burnt") sb.Append($"\n{what}: burnt");
                else if (status == "Done") sb.Append(__instance.m_canOvercookItems && cooked > 0
                    ? $"\n{what}: done, burns in {Span(cooked * 2 - c)}"
                    : $"\n{what}: done");
                else if (cooked > 0) sb.Append($"\n{what}: done in {Span(cooked - c)}");
            }
            // With no slot in use, nothing is added, not even the fire note.
            if (sb.Length == 0) return;
            if (!madeOf) sb.Append("\n(needs a fire under it)");
            // The whole block shares one color tag, so its own leading newline is dropped in
            // favour of the one placed before the tag.
            __result += "\n<color=" + Color + ">" + sb.ToString().TrimStart('\n') + "</color>";
        }
        catch { }
    }

    // --- bees and sap ------------------------------------------------------

    private static void HivePostfix(Beehive __instance, ref string __result)
    {
        try
        {
            if (!On(Hives) || __instance == null || string.IsNullOrEmpty(__result)) return;
            var z = Zdo(__instance);
            if (z == null) return;
            int level = Convert.ToInt32(Call(__instance, "GetHoneyLevel") ?? 0);
            __result += Units(level, __instance.m_maxHoney, __instance.m_secPerUnit, z.GetFloat("product", 0f));
        }
        catch { }
    }

    private static void SapPostfix(SapCollector __instance, ref string __result)
    {
        try
        {
            if (!On(Hives) || __instance == null || string.IsNullOrEmpty(__result)) return;
            var z = Zdo(__instance);
            if (z == null) return;
            int level = Convert.ToInt32(Call(__instance, "GetLevel") ?? 0);
            int max = Get<int>(__instance, "m_maxLevel");
            __result += Units(level, max, __instance.m_secPerUnit, z.GetFloat("product", 0f));
        }
        catch { }
    }

    private static string Units(int level, int max, float per, float progress)
    {
        // A zero rate or capacity would give a meaningless figure, so nothing is shown.
        if (per <= 0 || max <= 0) return "";
        if (level >= max) return Line("Full");
        double tillOne = Math.Max(0, per - progress);
        // With 4 max, 1 held, 1200 s per unit and 300 s of progress: next in 900 s, full in 900 +
        // 2*1200 = 3300 s, "55m 00s".
        double tillFull = tillOne + (double)(max - level - 1) * per;
        return Line("Next in " + Span(tillOne) + ", full in " + Span(tillFull));
    }
}
