using HarmonyLib;

namespace Eternal.Patches
{
    /// <summary>
    /// Cancels the local player's dodge request while submerged; other characters
    /// and the local player outside the water keep the stock implementation.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Dodge))]
    internal static class PlayerDodgePatch
    {
        /// <summary>
        /// Returning false skips the stock dodge, so only the local player while submerged loses
        /// it; every other call runs the original.
        /// </summary>
        private static bool Prefix(Player __instance)
        {
            return __instance != Player.m_localPlayer || !BreathSystem.Submerged;
        }
    }

    /// <summary>
    /// Mirrors the equipped helmet into the runtime state whenever the local
    /// player's inventory changes.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnInventoryChanged))]
    internal static class PlayerOnInventoryChangedPatch
    {
        private static void Postfix(Player __instance)
        {
            // Inventory changes fire for every player instance, but the helmet state mirrors only
            // the local one.
            if (__instance != Player.m_localPlayer) return;
            // An exception here would escape into the game's inventory handling, so it is logged
            // once and swallowed.
            try { EternalHelmet.SyncInventory(__instance); }
            catch (System.Exception ex) { Log.ErrorOnce("Patch", "Player.OnInventoryChanged postfix", ex); }
        }
    }

    /// <summary>
    /// Resets the breath state when the local player dies.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    internal static class PlayerOnDeathPatch
    {
        private static void Postfix(Player __instance)
        {
            // Clears the breath state so the respawned player does not start with the drained
            // reserve or a running drown clock.
            if (__instance == Player.m_localPlayer) BreathSystem.Reset("death");
        }
    }

    /// <summary>
    /// On the local spawn, resets the breath state and syncs the helmet from the inventory.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    internal static class PlayerOnSpawnedPatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            // Reset runs before the helmet sync so a helmet already worn on spawn is applied to
            // the fresh state.
            BreathSystem.Reset("spawn");
            EternalHelmet.SyncInventory(__instance);
        }
    }

    /// <summary>
    /// Drives the breath system from the local player's stat update.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateStats))]
    internal static class PlayerUpdateStatsPatch
    {
        private static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer) BreathSystem.BeforeStats(__instance);
        }

        private static void Postfix(Player __instance, float dt)
        {
            if (__instance == Player.m_localPlayer) BreathSystem.AfterStats(__instance, dt);
        }
    }

    /// <summary>
    /// Fast swimming and the dive steering around the local player's swim update.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.UpdateSwimming))]
    internal static class CharacterUpdateSwimmingPatch
    {
        private static void Prefix(Character __instance)
        {
            if (__instance == Player.m_localPlayer) DiveController.BeforeSwimming(Player.m_localPlayer);
        }

        private static void Postfix(Character __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            DiveController.RestoreSwimSpeed(Player.m_localPlayer);
            DiveController.AfterSwimming(Player.m_localPlayer);
        }
    }

    /// <summary>
    /// Thickens the fog once the game has set it for the frame, while the camera is underwater.
    /// </summary>
    [HarmonyPatch(typeof(EnvMan), "Update")]
    internal static class EnvManUpdatePatch
    {
        private static void Postfix()
        {
            EffectsManager.ApplyUnderwaterFog();
        }
    }
}
