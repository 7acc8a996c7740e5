/*
 * Harmony patches on Fireplace let a player take stored fuel back out one unit at a time with
 * Shift+E. The hover postfix adds the prompt only while at least one whole unit is stored. The
 * Interact prefix handles only the non-hold alt interaction and checks ward access, stored fuel
 * and inventory space. It then takes ZDO ownership, lowers the fuel by one and gives one fuel
 * item. When it handles the call it returns false, so vanilla Interact does not run.
 */
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using EternalNemesisSystem;

namespace Eternal
{
    // Shift+E pulls the fuel back out of a fireplace, one unit at a time.
    [HarmonyPatch(typeof(Fireplace))]
    internal static class FireplaceFuel
    {
        [HarmonyPatch("GetHoverText"), HarmonyPostfix]
        private static void GetHoverText_Postfix(Fireplace __instance, ZNetView ___m_nview, ref string __result)
        {
            if (__instance == null || ___m_nview == null || !___m_nview.IsValid())
            {
                return;
            }

            if (__instance.m_fuelItem == null || __instance.m_maxFuel <= 0f)
            {
                return;
            }

            // Fuel is kept as a float in the ZDO. The prompt appears only at 1 or more, matching
            // the check in Interact_Prefix.
            if (___m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) >= 1f)
            {
                string fuelName = __instance.m_fuelItem.m_itemData.m_shared.m_name;
                __result += "\n[<color=yellow><b>Shift+E</b></color>] Withdraw " + fuelName;
            }
        }

        [HarmonyPatch("Interact"), HarmonyPrefix]
        private static bool Interact_Prefix(Fireplace __instance, ZNetView ___m_nview, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            // Plain vanilla Use (alt == false) must fall through untouched: that is the one path that
            // deposits and lights.
            if (hold || !alt || __instance == null || user == null)
            {
                return true;
            }

            if (___m_nview == null || !___m_nview.IsValid())
            {
                return true;
            }

            if (__instance.m_fuelItem == null || __instance.m_maxFuel <= 0f)
            {
                return true;
            }

            // A denied ward check ends the interaction with true and does not run vanilla
            // Interact.
            if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, true, false))
            {
                __result = true;
                return false;
            }

            ZDO zdo = ___m_nview.GetZDO();
            float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            // Fractional leftovers such as 0.6 cannot be withdrawn.
            if (fuel < 1f)
            {
                user.Message(MessageHud.MessageType.Center, "No fuel to withdraw");
                __result = false;
                return false;
            }

            Inventory inventory = user.GetInventory();
            ItemDrop.ItemData itemData = __instance.m_fuelItem.m_itemData;
            // Checked before anything changes, so a full inventory leaves the fuel untouched.
            if (!inventory.CanAddItem(itemData.m_dropPrefab, 1))
            {
                user.Message(MessageHud.MessageType.Center, "$inventory_full");
                __result = false;
                return false;
            }

            // Ownership is claimed before the ZDO write.
            ___m_nview.ClaimOwnership();
            // Example: 2.5 stored becomes 1.5. Max keeps the value from going negative.
            zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - 1f));
            inventory.AddItem(itemData.m_dropPrefab, 1);
            user.Message(MessageHud.MessageType.Center, "Withdrew " + itemData.m_shared.m_name);
            __result = true;
            return false;
        }
    }
}
