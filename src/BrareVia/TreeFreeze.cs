/*
 * Binds a freeze radius and installs Harmony prefixes on creature AI updates and on character
 * damage RPCs. While Active holds, AI update is skipped for any creature within the radius of the
 * local player, and damage RPCs aimed at the local player are dropped. Any exception lets the
 * original method run.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
namespace BrareVia
{
// Freezes nearby creatures while the skill tree is open and the game is not paused.
internal static class TreeFreeze
{
    internal static ConfigEntry<float> Radius;
    internal static void Apply(Harmony h, ConfigFile cfg)
    {
        Radius = cfg.Bind("SkillTree", "FreezeRadius", 40f, new ConfigDescription(
            EternalLocalization.ConfigText("While the skill tree is open and the game is not paused (a server or other players with you), creatures this many metres around you stop moving and attacking, and you cannot be hurt. 0 = off."),
            new AcceptableValueRange<float>(0f, 200f)));
        foreach (var t in new Type[] { typeof(MonsterAI), typeof(AnimalAI) })
        {
            // A type without UpdateAI is left unpatched.
            var m = AccessTools.Method(t, "UpdateAI");
            if (m != null)
                h.SafePatch(m,
                    new HarmonyMethod(typeof(TreeFreeze), nameof(AiPrefix)), null, null, null);
        }
        // Damage to the local player is stopped at the door.
        foreach (var m in AccessTools.GetDeclaredMethods(typeof(Character)))
            if (m.Name == "RPC_Damage")
                h.SafePatch(m,
                    new HarmonyMethod(typeof(TreeFreeze), nameof(DamagePrefix)), null, null, null);
    }
    static bool Active
    {
        get
        {
            // A radius of 0 turns the feature off.
            return Radius != null && Radius.Value > 0f &&
                EternalSkillTree.IsOpen && !Game.IsPaused() && Player.m_localPlayer != null;
        }
    }
    static bool AiPrefix(BaseAI __instance)
    {
        // A creature outside the radius keeps its AI.
        try
        {
            if (!Active || __instance == null) return true;
            float r = Radius.Value;
            // Returning false skips the original. With r = 40 the limit is 1600, so a creature 30
            // m away (900) is frozen.
            return (__instance.transform.position - Player.m_localPlayer.transform.position).sqrMagnitude > r * r;
        }
        catch { return true; }
    }
    static bool DamagePrefix(Character __instance)
    {
        // This returns false only for the local player while Active holds; other characters take
        // damage as usual.
        try { return !Active || __instance != Player.m_localPlayer; }
        catch { return true; }
    }
}
}
