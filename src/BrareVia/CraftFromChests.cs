/*
 * Lets crafting and building count and spend items held in chests near the local player. Harmony
 * prefixes and finalizers around the requirement checks raise a shared depth counter. While it is
 * above zero, the CountItems postfixes add the chest totals to counts of the player's own
 * inventory. When resources are consumed, the prefix lets ThunderPouch pay first, moves each
 * missing amount from the nearest chests into the bag, and takes whatever does not fit straight
 * from the chests. Containers are collected as they wake, the nearby list is rebuilt at most every
 * half second, and chest counts are cached per frame.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BrareVia;

internal static class CraftFromChests
{
    internal const string OtherCraftGuid = "somebody.ContainerCrafting";

    internal static ConfigEntry<AutoMode> Mode;
    internal static ConfigEntry<float> Range;
    internal static ConfigEntry<bool> ShipsAndCarts;

    /// <summary>
    /// Null until first read; the plugin lookup then runs once and its answer is kept.
    /// </summary>
    private static bool? _otherThere;

    internal static bool OtherModThere
    {
        get { return _otherThere ?? (bool)(_otherThere = Chainloader.PluginInfos.ContainsKey(OtherCraftGuid)); }
    }

    /// <summary>
    /// Decides whether a chest may be used for the given player ID; a null container is refused.
    /// </summary>
    internal static bool ChestAccess(Container c, long playerId)
    {
        if (c == null) return false;
        // The flag makes the reflection lookup happen once, even when it finds no CheckAccess
        // method and stores null.
        if (!_lookedAccess)
        {
            _lookedAccess = true;
            _checkAccess = AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) });
        }

        try
        {
            // If the game's own check exists, its answer is final; if the call throws, control
            // falls through to the privacy rule below.
            if (_checkAccess != null) return (bool)_checkAccess.Invoke(c, new object[] { playerId });
        }
        catch { }

        // Without CheckAccess: a private chest is open to its creator only.
        try
        {
            if (_privacy == null) _privacy = AccessTools.Field(typeof(Container), "m_privacy");
            // A missing privacy field counts as public, so the chest is usable.
            string p = _privacy?.GetValue(c)?.ToString() ?? "Public";
            if (!p.Equals("Private", StringComparison.OrdinalIgnoreCase)) return true;
            Piece piece = c.GetComponent<Piece>();
            long creator = piece != null ? piece.GetCreator() : 0;
            // A chest with no Piece or no recorded creator reads as creator 0 and stays open to
            // everyone.
            return creator == 0 || creator == playerId;
        }
        catch { return true; }
    }

    internal static bool Active
    {
        // Auto is on only when the other craft-from-containers plugin is absent; On forces the
        // feature regardless.
        get { return Mode.Value == AutoMode.On || (Mode.Value == AutoMode.Auto && !OtherModThere); }
    }

    internal static string Shown
    {
        // Gives the enum name for On or Off, and for Auto reports which way it resolved, such as
        // "Auto (on)".
        get { return Mode.Value != AutoMode.Auto ? Mode.Value.ToString() : Active ? "Auto (on)" : "Auto (off)"; }
    }

    public static void Apply(Harmony h)
    {
        ConfigFile c = BrareViaPlugin.Instance.Config;
        Mode = c.Bind("CraftFromChests", "Mode", AutoMode.Auto,
            EternalLocalization.ConfigText("Craft and build with items in nearby chests. Auto: on, unless another craft-from-containers mod is installed (it does the same job)."));
        Range = c.Bind("CraftFromChests", "Range", 20f,
            EternalLocalization.ConfigText("How far away (metres) a chest can be and still be crafted from."));
        ShipsAndCarts = c.Bind("CraftFromChests", "ShipsAndCarts", true,
            EternalLocalization.ConfigText("Also use the storage of ships and carts in range."));

        h.SafePatch(
            AccessTools.Method(typeof(Container), "Awake"),
            postfix: new HarmonyMethod(typeof(CraftFromChests), nameof(Register)));

        HarmonyMethod enter = new HarmonyMethod(typeof(CraftFromChests), nameof(Enter));
        HarmonyMethod exit = new HarmonyMethod(typeof(CraftFromChests), nameof(Exit));
        int places = 0;
        foreach ((Type t, string n) in new[]
        {
            (typeof(Player), "HaveRequirementItems"),
            (typeof(Player), "HaveRequirements"),
            (typeof(Player), "GetFirstRequiredItem"),
            (typeof(InventoryGui), "SetupRequirement"),
        })
        {
            // Every non-abstract overload with the listed name is wrapped, so each requirement
            // check raises the depth on entry. The finalizer lowers it again even when the method
            // throws.
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(t))
                if (m.Name == n && !m.IsAbstract)
                {
                    h.SafePatch(m, prefix: enter, finalizer: exit);
                    places++;
                }
        }
        // With nothing wrapped, the depth never rises and the count postfixes never add chest
        // items.
        if (places == 0)
            BrareViaPlugin.Log.LogWarning("CraftFromChests: no requirement checks found, crafting from chests is off.");

        foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(Inventory)))
        {
            // Only CountItems overloads that take a string first and return int are patched; the
            // others are left alone.
            if (m.Name != "CountItems" || m.ReturnType != typeof(int) || m.GetParameters().Length == 0 ||
                m.GetParameters()[0].ParameterType != typeof(string)) continue;
            ParameterInfo[] ps = m.GetParameters();
            // The postfix is chosen by signature: one parameter uses CountPostfix1 with quality
            // -1, and an int second parameter goes to CountPostfix2 as the quality. Any other
            // shape uses CountPostfix, which reads the arguments array.
            string patch = ps.Length == 1 ? nameof(CountPostfix1)
                : ps.Length >= 2 && ps[1].ParameterType == typeof(int) ? nameof(CountPostfix2)
                : nameof(CountPostfix);
            h.SafePatch(m, postfix: new HarmonyMethod(typeof(CraftFromChests), patch));
        }

        foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(Player)))
        {
            // Only ConsumeResources overloads with a requirement array first and at least two
            // parameters get the prefix, which reads the array, level and optional quality and
            // overbuild from the arguments.
            if (m.Name != "ConsumeResources" || m.GetParameters().Length < 2 ||
                m.GetParameters()[0].ParameterType != typeof(Piece.Requirement[])) continue;
            // Runs ahead of the Path of Valheim consume patch.
            h.SafePatch(m, prefix: new HarmonyMethod(typeof(CraftFromChests), nameof(ConsumePrefix)) { priority = Priority.VeryHigh,
                before = new[] { "somebody.PathMod" } });
        }
        PovTables.Bind();
    }

    /// <summary>
    /// Every container that has run Awake; destroyed ones are pruned lazily in Nearby.
    /// </summary>
    private static readonly List<Container> All = new List<Container>();
    /// <summary>
    /// Shared result list returned by Nearby and rebuilt in place, so callers must not keep it
    /// across calls.
    /// </summary>
    private static readonly List<Container> Near = new List<Container>();
    private static float _nearUntil;
    /// <summary>
    /// Nesting depth of wrapped requirement checks; chest counts are added only while it is above
    /// zero.
    /// </summary>
    private static int _depth;
    private static readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
    /// <summary>
    /// Frame whose counts Counts holds; -1 forces a clear on the next lookup after items have
    /// moved.
    /// </summary>
    private static int _countsFrame = -1;

    // Chest counts are cached per frame; per-container lookups are cached at registration.
    private sealed class Info { public ZNetView View; public bool Tomb, Vehicle; }
    private static readonly Dictionary<Container, Info> Infos = new Dictionary<Container, Info>();

    internal static bool Counting { get { return _depth > 0; } }

    /// <summary>
    /// Depth is zeroed while counting so that the player's own CountItems calls made meanwhile are
    /// not augmented, then restored even on error.
    /// </summary>
    internal static int CountInChests(string name, int quality)
    {
        int depth = _depth;
        _depth = 0;
        try { return ChestCount(name, quality); }
        finally { _depth = depth; }
    }

    internal static int TakeFromChests(string name, int quality, int n)
    {
        int depth = _depth;
        _depth = 0;
        // Take returns what is still missing, so the result is the amount actually removed: asking
        // for 10 with 3 left missing returns 7. Resetting the frame marker drops counts made
        // before the removal.
        try { return n - Take(name, quality, n); }
        finally { _depth = depth; _countsFrame = -1; }
    }

    private static void Register(Container __instance)
    {
        if (__instance == null) return;
        All.Add(__instance);
        Infos[__instance] = new Info
        {
            View = __instance.GetComponentInParent<ZNetView>(),
            Tomb = __instance.GetComponent<TombStone>() != null,
            Vehicle = __instance.GetComponentInParent<Ship>() != null || __instance.GetComponentInParent<Vagon>() != null,
        };
    }

    internal static List<Container> Nearby()
    {
        // Within half a second of unscaled time the previous list is reused unchanged.
        if (Time.unscaledTime < _nearUntil) return Near;
        _nearUntil = Time.unscaledTime + 0.5f;
        Near.Clear();
        Player local = Player.m_localPlayer;
        if (local == null) return Near;

        // Unity-destroyed containers compare equal to null, so they are dropped from both All and
        // Infos.
        if (All.RemoveAll(c => c == null) > 0)
            foreach (Container gone in Infos.Keys.Where(k => k == null).ToList())
                Infos.Remove(gone);

        Vector3 at = local.transform.position;
        // Squared so it compares directly with sqrMagnitude: a range of 20 becomes 400.
        float range = Range.Value * Range.Value;
        long me = 0;
        // If the profile cannot be read, the ID stays 0 and the per-chest access check below is
        // skipped.
        try { me = Game.instance.GetPlayerProfile().GetPlayerID(); } catch { }
        Container open = null;
        try { open = InventoryGui.instance != null ? Fast.Field<Container>(InventoryGui.instance, "m_currentContainer") : null; } catch { }

        foreach (Container c in All)
        {
            try
            {
                // Any exception on a chest only skips that chest; the scan continues.
                if (!c.isActiveAndEnabled || (c.transform.position - at).sqrMagnitude > range) continue;
                if (!Infos.TryGetValue(c, out Info info)) continue;
                ZNetView nview = info.View;
                if (nview == null || !nview.IsValid() || c.GetInventory() == null) continue;
                if (info.Tomb) continue;
                if (PovTables.Special(c)) continue;
                if (!ShipsAndCarts.Value && info.Vehicle) continue;
                // Chests the player may not open are skipped.
                if (me != 0 && !ChestAccess(c, me)) continue;
                // So are chests inside a ward the player has no access to.
                if (!PrivateArea.CheckAccess(c.transform.position, 0, false))
                    continue;
                // A chest in use elsewhere is skipped, unless it is the one open here.
                if (c.IsInUse() && c != open) continue;
                Near.Add(c);
            }
            catch { }
        }
        // Nearest chests first.
        Near.Sort((a, b) =>
        {
            // Sorting by squared distance gives the same order as by distance, so ToBag and Take
            // drain the closest chests first.
            Vector3 da = a.transform.position - at, db = b.transform.position - at;
            return ((float)da.sqrMagnitude).CompareTo(db.sqrMagnitude);
        });
        return Near;
    }

    // Wrapped around the requirement checks only: inside them, counts of the
    // player's inventory include the nearby chests.
    private static void Enter() { _depth++; }
    /// <summary>
    /// Returning the exception unchanged lets it propagate; the clamp keeps the depth from going
    /// below zero.
    /// </summary>
    private static Exception Exit(Exception __exception) { _depth = Math.Max(0, _depth - 1); return __exception; }

    private static void CountPostfix1(Inventory __instance, string __0, ref int __result)
    {
        // Outside a wrapped requirement check, counts are left as the game computed them.
        if (_depth <= 0) return;
        AddChestCount(__instance, __0, -1, ref __result);
    }

    private static void CountPostfix2(Inventory __instance, string __0, int __1, ref int __result)
    {
        if (_depth <= 0) return;
        AddChestCount(__instance, __0, __1, ref __result);
    }

    private static void AddChestCount(Inventory inventory, string name, int q, ref int result)
    {
        if (!Active) return;
        Player local = Player.m_localPlayer;
        // Only the local player's own inventory is augmented; chest and other inventories keep
        // their real counts.
        if (local == null || inventory != local.GetInventory()) return;
        if (PovTables.PovCraftsFromChests(local)) return;
        if (string.IsNullOrEmpty(name)) return;
        int depth = _depth;
        _depth = 0;
        // Depth is zeroed because ChestCount calls CountItems on each chest, and restored
        // afterwards.
        try { result += ChestCount(name, q); }
        finally { _depth = depth; }
    }

    private static void CountPostfix(Inventory __instance, object[] __args, ref int __result)
    {
        if (_depth <= 0 || !Active) return;
        Player local = Player.m_localPlayer;
        if (local == null || __instance != local.GetInventory()) return;
        if (PovTables.PovCraftsFromChests(local)) return;
        string name = __args.Length > 0 ? __args[0] as string : null;
        if (string.IsNullOrEmpty(name)) return;
        // Without an int second argument the quality is -1, which ChestCount passes on to each
        // chest's CountItems.
        int q = __args.Length > 1 && __args[1] is int qq ? qq : -1;
        int depth = _depth;
        _depth = 0;
        try { __result += ChestCount(name, q); }
        finally { _depth = depth; }
    }

    private static int ChestCount(string name, int quality)
    {
        // Counts from earlier frames are discarded on the first lookup of a new frame.
        if (_countsFrame != Time.frameCount)
        {
            Counts.Clear();
            _countsFrame = Time.frameCount;
        }
        // The key joins name and quality, so one item asked for at quality 2 and at -1 is cached
        // separately.
        string key = name + "|" + quality;
        if (Counts.TryGetValue(key, out int hit)) return hit;
        int n = 0;
        foreach (Container c in Nearby())
            try { n += c.GetInventory().CountItems(name, quality, true); } catch { }
        // The assignment stores the total and yields it; a chest whose count throws adds nothing.
        return Counts[key] = n;
    }

    private static void ConsumePrefix(Player __instance, object[] __args)
    {
        // The pouch pays its share first.
        if (__instance != null && __instance == Player.m_localPlayer)
        {
            // The pouch runs for the local player whether or not this feature is active, with
            // depth zeroed around it.
            int pd = _depth;
            _depth = 0;
            try { ThunderPouch.ConsumeFromPockets(__instance, __args); }
            finally { _depth = pd; }
        }
        if (!Active || __instance == null || __instance != Player.m_localPlayer) return;
        if (PovTables.PovCraftsFromChests(__instance)) return; // Path of Valheim pays from the chests itself
        int depth = _depth;
        _depth = 0;
        try
        {
            if (!(__args[0] is Piece.Requirement[] reqs)) return;
            // Falls back to level 1 when the second argument is not an int.
            int levelIndex = __args[1] is int l ? l : 1;
            int q = __args.Length > 2 && __args[2] is int qq ? qq : -1;
            // Overbuild is at least 1, so a zero or negative value still charges the amount once.
            int overbuild = __args.Length > 3 && __args[3] is int oo ? Math.Max(1, oo) : 1;
            Inventory inv = __instance.GetInventory();
            foreach (Piece.Requirement r in reqs)
            {
                if (r?.m_resItem == null) continue;
                int need = r.GetAmount(levelIndex) * overbuild;
                if (need <= 0) continue;
                string name = r.m_resItem.m_itemData.m_shared.m_name;
                // Depth is zero here, so this counts only the bag, not the chests. Example: need 5
                // times overbuild 2 is 10; with 4 in the bag and 1 paid by the pouch, 5 are
                // missing.
                int missing = need - inv.CountItems(name, q, true) - ThunderPouch.PaidDirectly(name);
                if (missing <= 0) continue;

                // Move what is missing into the inventory; what does not fit is
                // taken from the chests directly.
                missing = ToBag(inv, name, q, missing);
                // Of the 5 missing, if only 3 fit into the bag, 2 remain and are taken from the
                // chests below.
                if (missing <= 0) continue;

                // Path of Valheim may pay the rest itself.
                if (PovTables.PovPaysMissingDust(__instance, r.m_resItem.gameObject.name)) continue;
                // Any shortfall Take cannot cover is only logged; the game's own consume then runs
                // on what the bag holds.
                Take(name, q, missing);
            }
        }
        catch (Exception e) { BrareViaPlugin.Log.LogWarning("CraftFromChests: " + e.Message); }
        finally { _depth = depth; _countsFrame = -1; }
    }

    // Moves matching stacks from nearby chests into the bag; returns what is still missing.
    private static int ToBag(Inventory bag, string name, int quality, int need)
    {
        // Returns at once with the remaining need when the bag cannot accept a part, so later
        // chests are not tried.
        foreach (Container c in Nearby())
        {
            if (need <= 0) break;
            try
            {
                Inventory src = c.GetInventory();
                List<ItemDrop.ItemData> stacks = src.GetAllItems().Where(i =>
                    i != null && i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).ToList();
                if (stacks.Count == 0) continue;

                ZNetView nview = Infos.TryGetValue(c, out Info info) ? info.View : c.GetComponentInParent<ZNetView>();
                // Ownership of the chest's network object is claimed before its inventory is
                // changed.
                if (nview != null && !nview.IsOwner()) nview.ClaimOwnership();

                foreach (ItemDrop.ItemData sd in stacks)
                {
                    if (need <= 0) break;
                    // A stack of 30 with 12 needed moves 12 as a cloned part and leaves 18 in the
                    // chest.
                    int take = Math.Min(sd.m_stack, need);
                    ItemDrop.ItemData part = sd.Clone();
                    part.m_stack = take;
                    // Stop when the bag has no room for it.
                    if (!bag.CanAddItem(part)) return need;
                    // If removal from the chest fails, that stack is skipped and need is
                    // unchanged.
                    if (!src.RemoveItem(sd, take)) continue;
                    if (!bag.AddItem(part))
                    {
                        src.AddItem(part); // put it back
                        return need;
                    }
                    need -= take;
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("CraftFromChests to bag: " + e.Message); }
        }
        return need;
    }

    private static int Take(string name, int quality, int need)
    {
        // Removes straight from chest inventories, nearest first, without passing through the bag.
        foreach (Container c in Nearby())
        {
            if (need <= 0) break;
            try
            {
                Inventory inv = c.GetInventory();
                // Counts before removing, so a chest is never asked for more than it holds: 4 held
                // and 10 needed takes 4.
                int have = inv.CountItems(name, quality, true);
                if (have <= 0) continue;
                int take = Math.Min(have, need);
                ZNetView nview = Infos.TryGetValue(c, out Info info) ? info.View : c.GetComponentInParent<ZNetView>();
                if (nview != null && !nview.IsOwner()) nview.ClaimOwnership();
                inv.RemoveItem(name, take, quality, true);
                need -= take;
                BrareViaPlugin.Log.LogDebug(string.Format("CraftFromChests: took {0} {1} from a chest.", take, name));
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("CraftFromChests take: " + e.Message); }
        }
        if (need > 0)
            BrareViaPlugin.Log.LogWarning(string.Format("CraftFromChests: {0} {1} still missing after the chests.", need, name));
        return need;
    }

    private static string _lastState;

    private static MethodInfo _checkAccess;
    private static bool _lookedAccess;
    private static FieldInfo _privacy;

    /// <summary>Logs the current state when it changes.</summary>
    public static void Tick()
    {
        // Nothing is logged before a local player exists. Because the last state starts null, the
        // first tick after that always logs.
        if (Player.m_localPlayer == null) return;
        string now = Shown;
        if (now == _lastState) return;
        _lastState = now;
        BrareViaPlugin.Log.LogInfo("Craft from chests: " + now + (OtherModThere ? " (another craft-from-containers mod is installed)" : "") + ".");
    }
}
