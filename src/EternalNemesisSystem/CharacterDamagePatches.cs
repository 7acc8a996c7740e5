using System;

namespace EternalNemesisSystem
{
    /// <summary>
    /// Character.OnDamaged, patched by NemesisFeature.Initialize: every hit a creature takes goes
    /// to the manager, which keeps the last attacker of a Nemesis and learns the player's style.
    /// </summary>
    internal static class CharacterDamagePatches
    {
        // __args keeps the hit whatever the game names the parameter.
        internal static void Postfix(Character __instance, object[] __args)
        {
            try
            {
                if (NemesisFeature.Manager == null || NemesisFeature.Enabled == null || !NemesisFeature.Enabled.Value) return;
                if (__instance == null || __instance is Player || __args == null || __args.Length == 0) return;
                NemesisFeature.Manager.RecordIncomingHit(__instance, __args[0]);
            }
            catch (Exception e) { NemesisFeature.Logger?.LogDebug("Nemesis hit record failed: " + e.Message); }
        }
    }
}
