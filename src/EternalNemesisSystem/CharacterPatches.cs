using System;

namespace EternalNemesisSystem
{
    /// <summary>
    /// Character.OnDeath, patched by NemesisFeature.Initialize. Before the death runs, a Nemesis
    /// may turn the killing blow into an escape (the death is then skipped); after it, a Nemesis
    /// that did not escape is recorded as defeated.
    /// </summary>
    internal static class CharacterPatches
    {
        private static bool On => NemesisFeature.Manager != null && NemesisFeature.Enabled != null && NemesisFeature.Enabled.Value;

        internal static bool Prefix(Character __instance)
        {
            try
            {
                if (!On || __instance == null || __instance is Player || !NemesisManager.IsLocalOwner(__instance)) return true;
                return !NemesisFeature.Manager.TryEscape(__instance);
            }
            catch (Exception e) { NemesisFeature.Logger?.LogWarning("Nemesis escape check failed: " + e.Message); return true; }
        }

        internal static void Postfix(Character __instance)
        {
            try
            {
                // An escape skipped the death, and the postfix still runs: it is told apart here.
                if (!On || __instance == null || __instance is Player || NemesisFeature.Manager.WasRecentlyEscaped(__instance)) return;
                NemesisFeature.Manager.RecordDeath(__instance);
            }
            catch (Exception e) { NemesisFeature.Logger?.LogWarning("Nemesis death record failed: " + e.Message); }
        }
    }
}
