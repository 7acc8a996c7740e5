/*
 * Lets the local player's crafting and building draw on the vault (Vault.Count, Vault.Fetch) as
 * well as the inventory. Apply finds three game methods by reflection and patches them: the recipe
 * check, so a short recipe shows as craftable; DoCrafting, which cancels a short craft, fetches
 * the missing items and presses Craft again; and the piece check, which fetches for the piece
 * being placed. The _bypass flag is shared between them: the crafting prefix sets it so that
 * recipe checks made during a real craft get the game's own answer. Init must run before Apply and
 * Tick, which read Craft and Build directly. Tick keeps the vault data fresh while either mode is
 * active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>Crafting and building from the stocked vault: recipes count what your
    /// chests hold, and pressing Craft/building first brings the missing amounts into your
    /// inventory.</summary>
    internal static class VaultCraft
    {
        internal static ConfigEntry<bool> Craft;
        internal static ConfigEntry<bool> Build;

        public static void Init(ConfigFile cfg)
        {
            Craft = cfg.Bind("Vault", "CraftFromVault", true, EternalLocalization.ConfigText(
                "Crafting can use what your chests hold (anywhere in the world): recipes show as "
                + "craftable, and pressing Craft first brings the missing amounts into your "
                + "inventory. What you carry and chests near you are used first."));
            Build = cfg.Bind("Vault", "BuildFromVault", true, EternalLocalization.ConfigText(
                "Building can use what your chests hold: when the piece in your hammer is short, "
                + "its missing materials are brought into your inventory."));
        }

        public static void Apply(Harmony h)
        {
            // Takes the first declared overload with at least three parameters whose first is a
            // Recipe. It is kept in _have so HaveItems can call it whatever its signature is.
            // Priority.Last lets other postfixes settle __result first.
            var have = AccessTools.GetDeclaredMethods(typeof(Player)).FirstOrDefault(m =>
                m.Name == "HaveRequirementItems" && m.GetParameters().Length >= 3
                && m.GetParameters()[0].ParameterType == typeof(Recipe));
            _have = have;
            if (have != null)
                h.SafePatch(have,
                    postfix: new HarmonyMethod(typeof(VaultCraft).GetMethod("HaveItemsPostfix")) { priority = Priority.Last });
            else
                BrareViaPlugin.Log.LogWarning("Vault: Player.HaveRequirementItems not found; crafting from the vault is off.");

            var docraft = AccessTools.Method(typeof(InventoryGui), "DoCrafting");
            // Priority.First sets _bypass before other prefixes run. The finalizer clears it even
            // when DoCrafting throws.
            if (docraft != null)
                h.SafePatch(docraft,
                    prefix: new HarmonyMethod(typeof(VaultCraft).GetMethod("DoCraftingPrefix")) { priority = Priority.First },
                    finalizer: new HarmonyMethod(typeof(VaultCraft).GetMethod("DoCraftingFinalizer")));
            else
                BrareViaPlugin.Log.LogWarning("Vault: InventoryGui.DoCrafting not found; crafting from the vault is off.");

            var build = AccessTools.GetDeclaredMethods(typeof(Player)).FirstOrDefault(m =>
                m.Name == "HaveRequirements" && m.GetParameters().Length == 2
                && m.GetParameters()[0].ParameterType == typeof(Piece));
            if (build != null)
                h.SafePatch(build,
                    postfix: new HarmonyMethod(typeof(VaultCraft).GetMethod("HavePiecePostfix")) { priority = Priority.Last });
            else
                BrareViaPlugin.Log.LogWarning("Vault: Player.HaveRequirements(Piece) not found; building from the vault is off.");
        }

        public static void Tick()
        {
            Player p = Player.m_localPlayer;
            if (p == null || !Vault.Enabled.Value) return;
            // The vault is refreshed only while the crafting window is open at a station or the
            // hammer is in place mode.
            bool crafting = Craft.Value && InventoryGui.instance != null && SafeVisible()
                            && p.GetCurrentCraftingStation() != null;
            bool building = Build.Value && p.InPlaceMode();
            if (crafting || building) Vault.RefreshIfOld(15f);
        }

        private static bool SafeVisible()
        {
            // An exception from IsVisible counts as not visible.
            try { return InventoryGui.IsVisible(); } catch { return false; }
        }

        /// <summary>
        /// Vault.Enabled is checked for null so patches that fire before it is bound do nothing.
        /// </summary>
        private static bool On => Vault.Enabled != null && Vault.Enabled.Value;

        private static int Quality(object[] args) =>
            args.Length > 2 && args[2] is int q ? q : 1;

        /// <summary>
        /// A missing or non-positive multiplier becomes 1, so 0 or -2 crafts count as one.
        /// </summary>
        private static int Multiplier(object[] args) =>
            args.Length > 3 && args[3] is int m ? Mathf.Max(1, m) : 1;

        /// <summary>
        /// Sums each item's required amount across all requirements, merging duplicate names, and
        /// multiplies it. It then subtracts what the inventory and the thunder pouch hold and keeps
        /// only positive shortfalls. Example: two requirements of 5 wood at multiplier 2 need 20;
        /// carrying 12 with 3 in the pouch leaves 5 missing. Null requirements give an empty
        /// result.
        /// </summary>
        private static Dictionary<string, int> Missing(Player p, Piece.Requirement[] reqs, int quality, int multiplier)
        {
            var need = new Dictionary<string, int>();
            if (reqs == null) return need;
            Inventory inv = p.GetInventory();
            foreach (var r in reqs)
            {
                if (r == null || r.m_resItem == null) continue;
                int amount = r.GetAmount(quality) * multiplier;
                if (amount <= 0) continue;
                string name = r.m_resItem.m_itemData.m_shared.m_name;
                need.TryGetValue(name, out int have);
                need[name] = have + amount;
            }
            // The keys are copied because entries are changed or removed inside the loop.
            foreach (string item in need.Keys.ToList())
            {
                // The thunder pouch counts too.
                int left = need[item] - inv.CountItems(item) - ThunderPouch.CraftCount(item);
                if (left > 0) need[item] = left; else need.Remove(item);
            }
            return need;
        }

        /// <summary>
        /// An empty shortfall gives false, so nothing is fetched when nothing is missing. Every
        /// missing item must be fully covered by the vault.
        /// </summary>
        private static bool VaultCovers(Dictionary<string, int> missing) =>
            missing.Count > 0 && missing.All(kv => Vault.Count(kv.Key) >= kv.Value);

        // Recipe check: a short recipe shows as craftable when the vault covers the missing.
        public static void HaveItemsPostfix(Player __instance, object[] __args, ref bool __result)
        {
            try
            {
                // Skips when the game already said yes, during a real craft (_bypass), or for
                // other players.
                if (__result || _bypass || !On || !Craft.Value
                    || __instance != Player.m_localPlayer) return;
                // Only acts when the second argument is absent, not a bool, or false. When it is
                // true, the game's answer is left as it is.
                bool checkAmount = __args.Length > 1 && __args[1] is bool iba && iba;
                if ((__args.Length > 1 && __args[1] is bool) && checkAmount) return;
                var recipe = __args[0] as Recipe;
                // Recipes that need only one of their ingredients are left to the game.
                if (recipe == null || OnlyOne(recipe)) return;
                var missing = Missing(__instance, recipe.m_resources, Quality(__args), Multiplier(__args));
                if (VaultCovers(missing)) __result = true;
            }
            catch { }
        }

        // Craft: when the recipe is short but the vault covers it, cancel the craft,
        // fetch the amounts and press Craft again.
        private static bool _bypass;
        private static bool _retrying;

        public static bool DoCraftingPrefix(InventoryGui __instance, object[] __args)
        {
            // Set first, so HaveItems below and the game's own checks inside DoCrafting see the
            // unpatched answer. It is cleared at the cancel below or by the finalizer.
            _bypass = true;
            Player player = __args != null && __args.Length > 0 ? __args[0] as Player : null;
            try
            {
                // The re-invoked craft from the fetch callback has _retrying set, so it goes
                // straight to the game's craft instead of fetching again.
                if (!On || !Craft.Value || player == null || _retrying) return true;
                Traverse tr = Traverse.Create(__instance);
                Recipe recipe = tr.Field("m_craftRecipe").GetValue<Recipe>();
                if (recipe == null || OnlyOne(recipe)) return true; // one ingredient pick
                var upgrade = tr.Field("m_craftUpgradeItem").GetValue<ItemDrop.ItemData>();
                // Upgrading an item crafts the next quality up; a new item is quality 1.
                int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
                int multiplier = 1;
                // Uses the first of these fields that exists, at least 1.
                foreach (string f in new[] { "m_multiCraftAmount", "m_craftAmount" })
                {
                    if (tr.Field(f).FieldExists()) { multiplier = Mathf.Max(1, tr.Field(f).GetValue<int>()); break; }
                }
                // If HaveItems fails or _have is missing, it returns false and the code goes on to
                // the vault check.
                if (HaveItems(player, recipe, quality, multiplier)) return true; // recipe met on its own
                var missing = Missing(player, recipe.m_resources, quality, multiplier);
                if (!VaultCovers(missing)) return true;
                player.Message(MessageHud.MessageType.TopLeft, "Bringing materials from the vault...");
                var gui = __instance;
                var who = player;
                // The callback runs DoCrafting again by reflection, using the captured GUI and
                // player.
                Vault.Fetch(missing, () =>
                {
                    _retrying = true;
                    try { AccessTools.Method(typeof(InventoryGui), "DoCrafting")?.Invoke(gui, new object[] { who }); }
                    catch (Exception e) { BrareViaPlugin.Log.LogWarning("Vault: crafting after fetching: " + e.Message); }
                    finally { _retrying = false; }
                });
                _bypass = false;
                // false skips the game's craft for this press; the callback crafts later.
                return false;
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Vault: crafting check: " + e.Message);
                return true;
            }
        }

        // Reads the recipe's own "only one ingredient" flag.
        private static bool OnlyOne(Recipe r)
        {
            // Recipes without this field count as needing every ingredient.
            Traverse t = Traverse.Create(r).Field("m_requireOnlyOneIngredient");
            return t.FieldExists() && t.GetValue<bool>();
        }

        // Player.HaveRequirementItems(Recipe, bool, quality, multiplier[, ...]) — call whichever signature is present.
        private static MethodInfo _have;

        /// <summary>
        /// Builds an argument array to fit the found signature: recipe, false for the second flag,
        /// then quality. An int fourth parameter gets the multiplier; any other extra parameter
        /// gets its default value, or zero or null. Example: for (Recipe, bool, int, int, bool) it
        /// passes recipe, false, quality, mult, false.
        /// </summary>
        private static bool HaveItems(Player p, Recipe recipe, int quality, int mult)
        {
            if (_have == null) return false;
            try
            {
                var ps = _have.GetParameters();
                var args = new object[ps.Length];
                args[0] = recipe;
                args[1] = false;
                args[2] = quality;
                for (int i = 3; i < ps.Length; i++)
                    args[i] = i == 3 && ps[i].ParameterType == typeof(int) ? (object)mult
                        : (ps[i].HasDefaultValue ? ps[i].DefaultValue
                        : (ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null));
                return (bool)_have.Invoke(p, args);
            }
            catch { return false; }
        }

        /// <summary>
        /// The exception is returned unchanged, so it still propagates; only _bypass is reset.
        /// </summary>
        public static Exception DoCraftingFinalizer(Exception __exception)
        {
            _bypass = false;
            return __exception;
        }

        // Build check: when the piece in the hammer is short, count the vault and fetch.
        private static readonly Dictionary<string, float> _buildFetchedAt = new Dictionary<string, float>();

        public static void HavePiecePostfix(Player __instance, object[] __args, ref bool __result)
        {
            try
            {
                var piece = __args != null && __args.Length > 0 ? __args[0] as Piece : null;
                if (__result || !On || !Build.Value || piece == null || __instance != Player.m_localPlayer
                    || !__instance.InPlaceMode()) return;
                // Fetch only when the second argument is absent or "CanBuild".
                if (__args.Length > 1 && __args[1] != null && __args[1].ToString() != "CanBuild") return;
                GameObject ghost = Fast.Field<GameObject>(__instance, "m_placementGhost");
                // Acts only for the piece matching the current placement ghost, not for other
                // pieces being checked.
                if (ghost == null || Utils.GetPrefabName(ghost) != Utils.GetPrefabName(piece.gameObject)) return;
                string key = Utils.GetPrefabName(piece.gameObject);
                if (_buildFetchedAt.TryGetValue(key, out float last) && Time.time - last < 4f) return;
                // A piece whose crafting station is not in range is left short rather than fetched
                // for.
                if (piece.m_craftingStation != null
                    && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name,
                        __instance.transform.position) == null) return;
                // Pieces are always counted at quality 1 and one copy.
                var missing = Missing(__instance, piece.m_resources, 1, 1);
                if (!VaultCovers(missing)) return;
                // The timestamp is set before fetching, so checks during the fetch are held off.
                _buildFetchedAt[key] = Time.time;
                __instance.Message(MessageHud.MessageType.TopLeft, "Bringing materials from the vault...");
                // __result stays false; this check still reports the piece as short, and no
                // callback follows the fetch.
                Vault.Fetch(missing, null);
            }
            catch { }
        }
    }
}
