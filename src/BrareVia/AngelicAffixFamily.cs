/*
 * Declares nine affix family values with implicit numbers from 0 (WeaponDamage) to 8 (Eitr).
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    internal enum AngelicAffixFamily
    {
        WeaponDamage,
        ElementalDamage,
        PhysicalDamage,
        Armor,
        Health,
        Block,
        Carry,
        Stamina,
        Eitr,
    }
}
