using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BrareVia;
using UnityEngine;

// ---------------------------------------------------------------------------
// Diagnostics + other-mod compatibility.
// ---------------------------------------------------------------------------

/// <summary>Keeps the Thrúðr mark on a single item: when items are added to or change in the local
/// player's inventory, copied marks are taken off duplicates.</summary>
internal static class MarkProbe
{
    /// <summary>
    /// Gives the item its own copy of m_customData, or an empty one. A later mark removal then
    /// can't reach another item holding the same dictionary.
    /// </summary>
    internal static void Own(ItemDrop.ItemData item)
    {
        try
        {
            if (item != null)
                item.m_customData = item.m_customData != null ? new Dictionary<string, string>(item.m_customData) : new Dictionary<string, string>();
        }
        catch { }
    }

    internal static void Apply(Harmony h)
    {
        try
        {
            // Every instance AddItem overload whose first parameter is an ItemData gets the same
            // postfix. Post reads the item from __args, so parameter names and counts don't
            // matter.
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(Inventory)))
            {
                if (m.Name != "AddItem" || m.IsStatic) continue;
                var ps = m.GetParameters();
                if (ps.Length == 0 || ps[0].ParameterType != typeof(ItemDrop.ItemData)) continue;
                h.SafePatch(m, null, new HarmonyMethod(typeof(MarkProbe), nameof(Post)));
            }
            // run the guard after equip/recalc settles (and also on drops / removes)
            var ch = AccessTools.Method(typeof(Inventory), "Changed");
            // Changed may not exist, and then only the AddItem guard runs.
            if (ch != null) h.SafePatch(ch, null, new HarmonyMethod(typeof(MarkProbe), nameof(ChangedPost)));
        }
        catch (Exception e) { BrareViaPlugin.Log.LogDebug("MarkProbe: " + e.Message); }
    }

    // When an item carrying a Thrúðr mark is added and another (non-Angelic) item in the inventory
    // already carries the same mark, the added item loses its copy.
    private static void Guard(ItemDrop.ItemData item)
    {
        try
        {
            if (item?.m_customData == null || Player.m_localPlayer == null) return;
            // ANGELIC_INTRINSIC marks and Angelic items are never stripped.
            if (!item.m_customData.TryGetValue("eternal_thrudrstone", out var code) || string.IsNullOrEmpty(code)
                || code == "ANGELIC_INTRINSIC" || AngelicItems.IsAngelic(item)) return;
            var inv = Player.m_localPlayer.GetInventory();
            if (inv == null) return;
            foreach (var other in inv.GetAllItems())
            {
                // The added item may already be in the list, so it is skipped by reference.
                if (other == null || other == item || other.m_customData == null || AngelicItems.IsAngelic(other)) continue;
                if (other.m_customData.TryGetValue("eternal_thrudrstone", out var ocode) && ocode == code)
                {
                    // The item already carried keeps the mark, and the newcomer loses it.
                    item.m_customData.Remove("eternal_thrudrstone");
                    BrareViaPlugin.Log.LogInfo("Thrúðr guard: took a copied Thrúðr mark off a plain '" + item.m_shared?.m_name + "' (you already carry the enchanted one).");
                    return;
                }
            }
        }
        catch { }
    }

    // one guard pass after the inventory changes (transfers)
    private static int _sweepFrame = -1;
    private static void ChangedPost(Inventory __instance)
    {
        try
        {
            var lp = Player.m_localPlayer;
            // Only the local player's inventory is swept, and at most once per frame however often
            // Changed fires. A change later in the same frame waits for a Changed in a later
            // frame.
            if (lp == null || __instance == null || __instance != lp.GetInventory() || _sweepFrame == Time.frameCount) return;
            _sweepFrame = Time.frameCount;
            Dictionary<string, ItemDrop.ItemData> keeper = null;
            var all = __instance.GetAllItems();
            for (int pass = 0; pass < 2; pass++)                                // equipped first → they win
                foreach (var it in all)
                {
                    // Pass 0 takes equipped items and pass 1 the rest. The first holder of each
                    // code keeps it, and within a pass inventory order decides, so of two equipped
                    // copies one loses the mark.
                    if (it?.m_customData == null || AngelicItems.IsAngelic(it) || (pass == 0) != it.m_equipped) continue;
                    if (!it.m_customData.TryGetValue("eternal_thrudrstone", out var code) || string.IsNullOrEmpty(code) || code == "ANGELIC_INTRINSIC") continue;
                    if (keeper == null) keeper = new Dictionary<string, ItemDrop.ItemData>();
                    if (!keeper.ContainsKey(code)) keeper[code] = it; else { it.m_customData.Remove("eternal_thrudrstone"); BrareViaPlugin.Log.LogInfo("Thrúðr guard: took a copied Thrúðr mark off a plain '" + it.m_shared?.m_name + "' (found in your bag after it changed)."); }
                }
        }
        catch { }
    }

    /// <summary>
    /// A first argument that isn't an ItemData reaches Guard as null and is ignored.
    /// </summary>
    private static void Post(object[] __args) { try { Guard(__args != null && __args.Length > 0 ? __args[0] as ItemDrop.ItemData : null); } catch { } }
}

// ===========================================================================
// Per-creature data API. Eternal raises the CreatureSpawned event for allowed external listeners
// (multi-subscriber); difficulty can also be read through PowerOf.
// ===========================================================================

/// <summary>Information about a dungeon creature, handed to subscribers of the event.</summary>
public sealed class EliteInfo
{
    public string Kind;
    public string Prefab;
    public float Power;      // 0..1
    public int Tier;         // 0..3 (quarters of the power range)
    public int SuggestedModifiers; // 1 + tier, one more for bosses
}

/// <summary>Public entry points for other mods.</summary>
public static class BrareViaApi
{
    /// <summary>Raised for every dungeon creature when it is set up.</summary>
    public static event System.Action<Character, EliteInfo> CreatureSpawned;

    /// <summary>The dungeon power (0..1) of a player, or 0 if not in a dungeon/village.</summary>
    public static float PowerOf(Player player)
    {
        return Difficulty.PowerOf(player);
    }

    /// <summary>True if the creature is at one of Eternal's endless dungeon loot sites.</summary>
    public static bool IsEndlessCreature(Character c)
    {
        return c != null && EndlessPortal.IsLootSite(c.transform.position);
    }

    internal static void Raise(Character c, EliteInfo info)
    {
        // The snapshot keeps the list fixed even if handlers subscribe or unsubscribe while it
        // runs.
        var handler = CreatureSpawned;
        if (handler == null) return;
        // Multicast with per-subscriber isolation: invoke each handler on its own so one
        // throwing subscriber can no longer silence every other mod's difficulty setup.
        foreach (System.Action<Character, EliteInfo> d in handler.GetInvocationList().Cast<System.Action<Character, EliteInfo>>())
        {
            // Gating uses the assembly that declares the handler method. A handler with no
            // declaring type counts as not allowed and is warned about as "unknown".
            var asm = d.Method.DeclaringType?.Assembly;
            if (!ModCompat.IsAllowedAssembly(asm)) { ModCompat.WarnIgnored(asm); continue; }
            try { d(c, info); }
            catch (System.Exception e) { BrareViaPlugin.Log.LogWarning("A mod's CreatureSpawned handler threw: " + e.Message); }
        }
    }
}

/// <summary>Compatibility report for mods we detect (informational; see [OtherMods]).</summary>
internal static class ModCompat
{
    private static readonly List<string> Found = new List<string>();
    // Assemblies allowed to consume CreatureSpawned (gated in ModCompat.Init; empty until then).
    private static readonly HashSet<Assembly> AllowedAssemblies = new HashSet<Assembly>();
    private static readonly HashSet<string> WarnedAssemblies = new HashSet<string>();

    public static void Init()
    {
        // Clearing first lets Init rebuild both lists when it runs again.
        Found.Clear();
        AllowedAssemblies.Clear();
        AllowedAssemblies.Add(typeof(ModCompat).Assembly); // our own Aberrant module is always allowed
        // The list is comma-separated, trimmed, with blank entries dropped. An entry matches a
        // plugin's GUID or Name, ignoring case.
        var allowed = new HashSet<string>(
            BrareViaPlugin.OtherModsAllowed.Value.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0),
            System.StringComparer.OrdinalIgnoreCase);
        foreach (var kv in BepInEx.Bootstrap.Chainloader.PluginInfos)
        {
            var md = kv.Value.Metadata;
            if (BrareViaPlugin.LogAllPlugins.Value)
                BrareViaPlugin.Log.LogInfo("Loaded plugin: name='" + md.Name + "' guid='" + md.GUID + "'");
            if (md.GUID == "Eternal") continue;
            // Path of Valheiman is always allowed but never added to Found. On its own it neither
            // enables DeferBuiltIn nor makes Notify raise anything.
            bool pom = md.GUID == PovBridge.PovGuid;
            if (pom || allowed.Contains(md.GUID) || allowed.Contains(md.Name))
            {
                // whitelist the allowed mod's assembly so its CreatureSpawned handler is honored
                var asm = kv.Value.Instance != null ? kv.Value.Instance.GetType().Assembly : null;
                if (asm != null) AllowedAssemblies.Add(asm);
                if (!pom) Found.Add(md.Name + " (" + md.GUID + ")");
            }
        }
        BrareViaPlugin.Log.LogInfo(Found.Count == 0
            ? "No allowed creature-modifier mods installed (other than Path of Valheiman, if present)."
            : "Allowed creature-modifier mods installed: " + string.Join(", ", Found) + ". Mode: " + BrareViaPlugin.OtherModsMode.Value + ".");
        ReportPickupHooks(allowed);  // diagnostic only — always
    }

    /// <summary>True when the subscriber's assembly is on the [OtherMods] Allowed list.</summary>
    public static bool IsAllowedAssembly(Assembly asm)
    {
        return asm != null && AllowedAssemblies.Contains(asm);
    }

    /// <summary>Warns once per unallowed assembly that its handler was ignored.</summary>
    public static void WarnIgnored(Assembly asm)
    {
        // Warnings are keyed by simple name, so all null assemblies share one "unknown" warning.
        string name = asm != null ? asm.GetName().Name : "unknown";
        if (WarnedAssemblies.Add(name))
            BrareViaPlugin.Log.LogWarning("Ignored a CreatureSpawned handler from '" + name + "': it is not on the [OtherMods] Allowed list.");
    }

    /// <summary>When true, Eternal's built-in enhancement of a creature is skipped in favor of an
    /// allowed creature-modifier mod (only when one is installed and OtherModsMode = Defer).</summary>
    public static bool DeferBuiltIn
    {
        get { return Found.Count > 0 && BrareViaPlugin.OtherModsMode.Value.Equals("Defer", System.StringComparison.OrdinalIgnoreCase); }
    }

    /// <summary>Raises the CreatureSpawned event for a dungeon creature.</summary>
    public static void Notify(Character ch, string kind, float power, string prefab)
    {
        // When no allowed mod is counted, or the mode is Ignore, nothing is raised and no ed_*
        // values are written.
        if (ch == null || (Found.Count == 0)) return;
        if (BrareViaPlugin.OtherModsMode.Value.Equals("Ignore", System.StringComparison.OrdinalIgnoreCase)) return;
        // Quarters, with the lower bound inclusive: 0.25 is tier 1 and 0.8 is tier 3. A Boss at
        // 0.8 gets 2 + 3 = 5 suggested modifiers, and a plain creature at 0.1 gets 1. Above 1
        // stays tier 3 and below 0 stays tier 0.
        int tier = power < 0.25f ? 0 : (power < 0.5f ? 1 : (power < 0.75f ? 2 : 3));
        var info = new EliteInfo
        {
            Kind = kind,
            Prefab = prefab,
            Power = power,
            Tier = tier,
            // one modifier (two for bosses) at the bottom of the range, one more per tier
            SuggestedModifiers = (kind == "Boss" ? 2 : 1) + tier
        };
        // replicate the difficulty to clients + keep it on the ZDO so the creature's properties stay correct
        var nv = ch.GetComponent<ZNetView>();
        // These are written before the handlers run, so a handler reading ed_* from the ZDO sees
        // this call's values. Skipped when the view has no valid ZDO.
        if (nv != null && nv.IsValid())
        {
            var z = nv.GetZDO();
            z.Set("ed_power", power);
            z.Set("ed_tier", tier);
            z.Set("ed_kind", kind);
        }
        BrareViaApi.Raise(ch, info);
    }

    // Report every OTHER mod's patch on a creature-spawn/level hook that isn't on OtherAllowed.
    // Logged regardless of LogAllPlugins; purely diagnostic.
    private static void ReportPickupHooks(HashSet<string> allowed)
    {
        // Only declared methods are listed, so versions inherited from or overridden in other
        // types aren't checked.
        System.Collections.Generic.IEnumerable<MethodBase> Overloads(Type t, string name) =>
            AccessTools.GetDeclaredMethods(t).Where(x => x.Name == name).Cast<MethodBase>();
        try
        {
            var targets = Overloads(typeof(Character), "Awake")
                .Concat(Overloads(typeof(Character), "SetLevel"))
                .Concat(Overloads(typeof(CreatureSpawner), "Spawn"))
                .Concat(Overloads(typeof(SpawnSystem), "Spawn")).ToList();
            // Our own Harmony id and Path of Valheiman are never reported. Allowed entries are
            // compared with each patch's Harmony owner id.
            var exempt = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { "Eternal", "prirazo.pathofvalheiman" };
            // Sorted and deduplicated, so each owner is listed once however many targets it
            // patches.
            var reported = new System.Collections.Generic.SortedSet<string>();
            foreach (var m in targets)
            {
                var pi = Harmony.GetPatchInfo(m);
                // Null means the method has no patches.
                if (pi == null) continue;
                foreach (string owner in pi.Owners)
                    if (!exempt.Contains(owner) && !allowed.Contains(owner)) reported.Add(owner);
            }
            if (reported.Count > 0)
                BrareViaPlugin.Log.LogInfo("Other mods hook creature spawning/levels: " + string.Join(", ", reported)
                    + ". Eternal only hands difficulty to allowed modifier mods; it cannot stop these hooks acting on their own.");
        }
        catch (Exception e) { BrareViaPlugin.Log.LogWarning("Could not inspect creature spawn hooks: " + e.Message); }
    }
}
