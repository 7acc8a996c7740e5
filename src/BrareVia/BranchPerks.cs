/*
 * Holds the per-class stat bonus tables for the skill tree. It rescales them once when the type
 * loads, turns them into display text, and feeds the summed bonuses of the local player's unlocked
 * nodes into game stats through Harmony postfixes. The static constructor multiplies every table
 * entry by a per-class factor, and damage stats use their own per-ordinal factors, so all later
 * readers see scaled values. Total reads the player's saved node list and lets Refresh rebuild the
 * cached per-stat sums only when the player or the list text changed, then applies the tree power
 * setting. Apply must run to install the speed, carry, armor and block postfixes, and each of them
 * calls Total for the local player only.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// All members are static, so the cached totals and the scaled tables are shared by every
    /// caller.
    /// </summary>
    internal static class BranchPerks
    {
        /// <summary>
        /// Indexed [class][lane][ability]; each leaf is the list of bonuses one ability grants.
        /// Every class has nine lanes: the first five hold five abilities and the last four hold
        /// four. Percent stats are fractions, so 0.06 means 6%, while Eitr and Carry are flat
        /// amounts. The values written here are pre-balance, and the static constructor replaces
        /// each leaf entry with its scaled value.
        /// </summary>
        internal static readonly Perk[][][][] Abilities = new Perk[3][][][]
        {
            new Perk[][][]
            {
                new Perk[][]
                {
                    new Perk[] { P(PerkStat.Poison, 0.06f), P(PerkStat.Eitr, 10) },
                    new Perk[] { P(PerkStat.Lightning, 0.07f), P(PerkStat.Eitr, 10) },
                    new Perk[] { P(PerkStat.Frost, 0.08f), P(PerkStat.Eitr, 15) },
                    new Perk[] { P(PerkStat.Fire, 0.09f), P(PerkStat.Eitr, 15) },
                    new Perk[] { P(PerkStat.Spirit, 0.10f), P(PerkStat.Eitr, 20) }
                },
                new Perk[][]
                {
                    new Perk[] { P(PerkStat.Spirit, 0.04f), P(PerkStat.RunSpeed, 0.02f) },
                    new Perk[] { P(PerkStat.Eitr, 15), P(PerkStat.EitrRegen, 0.06f) },
                    new Perk[] { P(PerkStat.Reduction, 0.02f), P(PerkStat.Health, 0.04f) },
                    new Perk[] { P(PerkStat.Spirit, 0.06f), P(PerkStat.EitrRegen, 0.08f) },
                    new Perk[] { P(PerkStat.Spirit, 0.08f), P(PerkStat.Eitr, 25), P(PerkStat.RunSpeed, 0.02f) }
                },
                new Perk[][]
                {
                    new Perk[] { P(PerkStat.HealthRegen, 0.10f) },
                    new Perk[] { P(PerkStat.Reduction, 0.02f), P(PerkStat.Health, 0.04f) },
                    new Perk[] { P(PerkStat.StaminaRegen, 0.08f), P(PerkStat.Stamina, 0.05f) },
                    new Perk[] { P(PerkStat.Reduction, 0.03f), P(PerkStat.Health, 0.05f) },
                    new Perk[] { P(PerkStat.Health, 0.06f), P(PerkStat.HealthRegen, 0.12f), P(PerkStat.Eitr, 15), P(PerkStat.EitrRegen, 0.06f) }
                },
                new Perk[][]
                {
                    new Perk[] { P(PerkStat.Health, 0.05f), P(PerkStat.Carry, 20) },
                    new Perk[] { P(PerkStat.Reduction, 0.02f), P(PerkStat.HealthRegen, 0.06f) },
                    new Perk[] { P(PerkStat.Health, 0.06f), P(PerkStat.Reduction, 0.02f) },
                    new Perk[] { P(PerkStat.Carry, 30), P(PerkStat.Stamina, 0.06f) },
                    new Perk[] { P(PerkStat.Health, 0.08f), P(PerkStat.Reduction, 0.03f), P(PerkStat.HealthRegen, 0.08f) }
                },
                new Perk[][]
                {
                    new Perk[] { P(PerkStat.RunSpeed, 0.03f), P(PerkStat.Lightning, 0.04f) },
                    new Perk[] { P(PerkStat.RunSpeed, 0.03f), P(PerkStat.StaminaRegen, 0.06f) },
                    new Perk[] { P(PerkStat.Frost, 0.06f), P(PerkStat.Stamina, 0.04f) },
                    new Perk[] { P(PerkStat.Lightning, 0.08f), P(PerkStat.EitrRegen, 0.06f) },
                    new Perk[] { P(PerkStat.Lightning, 0.06f), P(PerkStat.Frost, 0.06f), P(PerkStat.RunSpeed, 0.03f), P(PerkStat.Eitr, 15) }
                },
                new Perk[][]
                {
                    new Perk[] { P(PerkStat.Fire, 0.04f), P(PerkStat.Frost, 0.04f) },
                    new Perk[] { P(PerkStat.Lightning, 0.05f), P(PerkStat.Poison, 0.05f) },
                    new Perk[] { P(PerkStat.Spirit, 0.08f), P(PerkStat.Eitr, 20) },
                    new Perk[] { P(PerkStat.Fire, 0.04f), P(PerkStat.Frost, 0.04f), P(PerkStat.Lightning, 0.04f), P(PerkStat.Poison, 0.04f), P(PerkStat.Spirit, 0.04f), P(PerkStat.EitrRegen, 0.08f) }
                },
                new Perk[][]
                {
                    new Perk[] { P(PerkStat.HealthRegen, 0.10f), P(PerkStat.Health, 0.05f) },
                    new Perk[] { P(PerkStat.Stamina, 0.06f), P(PerkStat.StaminaRegen, 0.08f) },
                    new Perk[] { P(PerkStat.Reduction, 0.03f), P(PerkStat.Health, 0.06f) },
                    new Perk[] { P(PerkStat.Health, 0.08f), P(PerkStat.Reduction, 0.03f), P(PerkStat.HealthRegen, 0.10f), P(PerkStat.Eitr, 20) }
                },
                new Perk[][]
                {
                    new Perk[] { P(PerkStat.Fire, 0.05f), P(PerkStat.Poison, 0.05f) },
                    new Perk[] { P(PerkStat.Frost, 0.06f), P(PerkStat.Lightning, 0.06f) },
                    new Perk[] { P(PerkStat.Spirit, 0.07f), P(PerkStat.Eitr, 20) },
                    new Perk[] { P(PerkStat.Fire, 0.06f), P(PerkStat.Frost, 0.06f), P(PerkStat.Lightning, 0.06f), P(PerkStat.Poison, 0.06f), P(PerkStat.EitrRegen, 0.08f) }
                },
                new Perk[][]
                {
                    new Perk[] { P(PerkStat.Health, 0.05f), P(PerkStat.HealthRegen, 0.06f) },
                    new Perk[] { P(PerkStat.Reduction, 0.02f), P(PerkStat.Eitr, 15) },
                    new Perk[] { P(PerkStat.Health, 0.06f), P(PerkStat.EitrRegen, 0.08f) },
                    new Perk[] { P(PerkStat.Reduction, 0.03f), P(PerkStat.Health, 0.08f), P(PerkStat.HealthRegen, 0.10f) }
                }
            },
            new Perk[][][]
            {
                new Perk[][]
                {
                    new Perk[]{ P(PerkStat.Pierce, 0.04f) },
                    new Perk[]{ P(PerkStat.Pierce, 0.05f) },
                    new Perk[]{ P(PerkStat.Pierce, 0.06f), P(PerkStat.Stamina, 0.03f) },
                    new Perk[]{ P(PerkStat.Pierce, 0.06f), P(PerkStat.StaminaRegen, 0.06f) },
                    new Perk[]{ P(PerkStat.Pierce, 0.08f), P(PerkStat.Stamina, 0.04f) }
                },
                new Perk[][]
                {
                    new Perk[]{ P(PerkStat.RunSpeed, 0.03f), P(PerkStat.Stamina, 0.04f) },
                    new Perk[]{ P(PerkStat.Pierce, 0.03f), P(PerkStat.RunSpeed, 0.02f) },
                    new Perk[]{ P(PerkStat.RunSpeed, 0.03f), P(PerkStat.StaminaRegen, 0.06f) },
                    new Perk[]{ P(PerkStat.Stamina, 0.06f), P(PerkStat.Carry, 20) },
                    new Perk[]{ P(PerkStat.Stamina, 0.08f), P(PerkStat.StaminaRegen, 0.08f), P(PerkStat.HealthRegen, 0.08f) }
                },
                new Perk[][]
                {
                    new Perk[]{ P(PerkStat.Pierce, 0.03f), P(PerkStat.Reduction, 0.02f) },
                    new Perk[]{ P(PerkStat.Frost, 0.06f), P(PerkStat.Health, 0.03f) },
                    new Perk[]{ P(PerkStat.Poison, 0.07f), P(PerkStat.HealthRegen, 0.06f) },
                    new Perk[]{ P(PerkStat.Fire, 0.08f), P(PerkStat.Pierce, 0.03f) },
                    new Perk[]{ P(PerkStat.Fire, 0.05f), P(PerkStat.Frost, 0.05f), P(PerkStat.Poison, 0.05f), P(PerkStat.Health, 0.06f) }
                },
                new Perk[][]
                {
                    new Perk[]{ P(PerkStat.RunSpeed, 0.03f), P(PerkStat.Stamina, 0.03f) },
                    new Perk[]{ P(PerkStat.Slash, 0.05f), P(PerkStat.RunSpeed, 0.02f) },
                    new Perk[]{ P(PerkStat.StaminaRegen, 0.08f), P(PerkStat.RunSpeed, 0.03f) },
                    new Perk[]{ P(PerkStat.Pierce, 0.05f), P(PerkStat.Slash, 0.04f) },
                    new Perk[]{ P(PerkStat.RunSpeed, 0.04f), P(PerkStat.Stamina, 0.06f), P(PerkStat.Reduction, 0.02f) }
                },
                new Perk[][]
                {
                    new Perk[]{ P(PerkStat.HealthRegen, 0.08f), P(PerkStat.Carry, 20) },
                    new Perk[]{ P(PerkStat.Health, 0.05f), P(PerkStat.Stamina, 0.04f) },
                    new Perk[]{ P(PerkStat.Carry, 25), P(PerkStat.StaminaRegen, 0.06f) },
                    new Perk[]{ P(PerkStat.Reduction, 0.03f), P(PerkStat.Health, 0.05f) },
                    new Perk[]{ P(PerkStat.Health, 0.06f), P(PerkStat.Stamina, 0.06f), P(PerkStat.HealthRegen, 0.10f), P(PerkStat.StaminaRegen, 0.08f) }
                },
                new Perk[][]
                {
                    new Perk[]{ P(PerkStat.Pierce, 0.05f), P(PerkStat.Stamina, 0.03f) },
                    new Perk[]{ P(PerkStat.Pierce, 0.06f), P(PerkStat.RunSpeed, 0.02f) },
                    new Perk[]{ P(PerkStat.Pierce, 0.07f), P(PerkStat.StaminaRegen, 0.06f) },
                    new Perk[]{ P(PerkStat.Pierce, 0.10f), P(PerkStat.Stamina, 0.05f) }
                },
                new Perk[][]
                {
                    new Perk[]{ P(PerkStat.RunSpeed, 0.03f), P(PerkStat.Carry, 25) },
                    new Perk[]{ P(PerkStat.Stamina, 0.06f), P(PerkStat.StaminaRegen, 0.06f) },
                    new Perk[]{ P(PerkStat.HealthRegen, 0.08f), P(PerkStat.Reduction, 0.02f) },
                    new Perk[]{ P(PerkStat.RunSpeed, 0.04f), P(PerkStat.Stamina, 0.08f), P(PerkStat.Health, 0.06f), P(PerkStat.Carry, 30) }
                },
                new Perk[][]
                {
                    new Perk[]{ P(PerkStat.Pierce, 0.05f) },
                    new Perk[]{ P(PerkStat.Pierce, 0.05f), P(PerkStat.Stamina, 0.04f) },
                    new Perk[]{ P(PerkStat.Pierce, 0.06f), P(PerkStat.StaminaRegen, 0.06f) },
                    new Perk[]{ P(PerkStat.Pierce, 0.08f), P(PerkStat.Stamina, 0.05f) }
                },
                new Perk[][]
                {
                    new Perk[]{ P(PerkStat.RunSpeed, 0.03f), P(PerkStat.Stamina, 0.04f) },
                    new Perk[]{ P(PerkStat.Carry, 25), P(PerkStat.StaminaRegen, 0.06f) },
                    new Perk[]{ P(PerkStat.RunSpeed, 0.03f), P(PerkStat.HealthRegen, 0.06f) },
                    new Perk[]{ P(PerkStat.Stamina, 0.08f), P(PerkStat.RunSpeed, 0.04f), P(PerkStat.Carry, 25) }
                }
            },
            new Perk[][][]
            {
                new Perk[][]
                {
                    new Perk[]{ P(PerkStat.Melee, 0.04f), P(PerkStat.RunSpeed, 0.02f) },
                    new Perk[]{ P(PerkStat.Melee, 0.05f), P(PerkStat.StaminaRegen, 0.06f) },
                    new Perk[]{ P(PerkStat.Slash, 0.08f), P(PerkStat.RunSpeed, 0.03f) },
                    new Perk[]{ P(PerkStat.Melee, 0.07f), P(PerkStat.StaminaRegen, 0.08f) },
                    new Perk[]{ P(PerkStat.Melee, 0.08f), P(PerkStat.Health, 0.05f) }
                },
                new Perk[][]
                {
                    new Perk[]{ P(PerkStat.Melee, 0.03f), P(PerkStat.Stamina, 0.04f) },
                    new Perk[]{ P(PerkStat.Stamina, 0.05f), P(PerkStat.StaminaRegen, 0.05f) },
                    new Perk[]{ P(PerkStat.Health, 0.04f), P(PerkStat.Stamina, 0.04f), P(PerkStat.Carry, 20) },
                    new Perk[]{ P(PerkStat.Block, 0.10f), P(PerkStat.Melee, 0.03f) },
                    new Perk[]{ P(PerkStat.Slash, 0.07f), P(PerkStat.Stamina, 0.06f), P(PerkStat.Carry, 30) }
                },
                new Perk[][]
                {
                    new Perk[]{ P(PerkStat.Reduction, 0.02f), P(PerkStat.Health, 0.04f) },
                    new Perk[]{ P(PerkStat.Block, 0.12f), P(PerkStat.Reduction, 0.02f) },
                    new Perk[]{ P(PerkStat.HealthRegen, 0.10f), P(PerkStat.Health, 0.05f) },
                    new Perk[]{ P(PerkStat.Reduction, 0.03f), P(PerkStat.Health, 0.06f) },
                    new Perk[]{ P(PerkStat.Block, 0.15f), P(PerkStat.Reduction, 0.03f), P(PerkStat.HealthRegen, 0.10f) }
                },
                new Perk[][]
                {
                    new Perk[]{ P(PerkStat.Health, 0.04f), P(PerkStat.Melee, 0.03f) },
                    new Perk[]{ P(PerkStat.Blunt, 0.05f), P(PerkStat.RunSpeed, 0.02f) },
                    new Perk[]{ P(PerkStat.Reduction, 0.02f), P(PerkStat.Block, 0.10f) },
                    new Perk[]{ P(PerkStat.Pierce, 0.07f), P(PerkStat.Health, 0.05f) },
                    new Perk[]{ P(PerkStat.Melee, 0.06f), P(PerkStat.Reduction, 0.03f), P(PerkStat.Stamina, 0.05f) }
                },
                new Perk[][]
                {
                    new Perk[]{ P(PerkStat.Slash, 0.05f), P(PerkStat.Carry, 20) },
                    new Perk[]{ P(PerkStat.Melee, 0.04f), P(PerkStat.HealthRegen, 0.06f) },
                    new Perk[]{ P(PerkStat.StaminaRegen, 0.08f), P(PerkStat.Carry, 25) },
                    new Perk[]{ P(PerkStat.Slash, 0.08f), P(PerkStat.StaminaRegen, 0.06f) },
                    new Perk[]{ P(PerkStat.Melee, 0.06f), P(PerkStat.HealthRegen, 0.12f), P(PerkStat.Health, 0.05f) }
                },
                new Perk[][]
                {
                    new Perk[]{ P(PerkStat.Melee, 0.05f), P(PerkStat.Health, 0.04f) },
                    new Perk[]{ P(PerkStat.Melee, 0.06f), P(PerkStat.Stamina, 0.05f) },
                    new Perk[]{ P(PerkStat.Blunt, 0.09f), P(PerkStat.Reduction, 0.02f) },
                    new Perk[]{ P(PerkStat.Melee, 0.10f), P(PerkStat.Health, 0.06f), P(PerkStat.Stamina, 0.06f) }
                },
                new Perk[][]
                {
                    new Perk[]{ P(PerkStat.Reduction, 0.03f), P(PerkStat.Health, 0.05f) },
                    new Perk[]{ P(PerkStat.Block, 0.15f), P(PerkStat.Reduction, 0.02f) },
                    new Perk[]{ P(PerkStat.Health, 0.08f), P(PerkStat.HealthRegen, 0.08f) },
                    new Perk[]{ P(PerkStat.Reduction, 0.04f), P(PerkStat.Health, 0.08f), P(PerkStat.Block, 0.20f), P(PerkStat.HealthRegen, 0.10f) }
                },
                new Perk[][]
                {
                    new Perk[]{ P(PerkStat.Melee, 0.04f), P(PerkStat.RunSpeed, 0.02f) },
                    new Perk[]{ P(PerkStat.Blunt, 0.07f), P(PerkStat.StaminaRegen, 0.06f) },
                    new Perk[]{ P(PerkStat.Melee, 0.06f), P(PerkStat.Stamina, 0.05f) },
                    new Perk[]{ P(PerkStat.Melee, 0.07f), P(PerkStat.Health, 0.05f), P(PerkStat.RunSpeed, 0.02f) }
                },
                new Perk[][]
                {
                    new Perk[]{ P(PerkStat.Health, 0.05f), P(PerkStat.Reduction, 0.02f), P(PerkStat.Armor, 0.02f) },
                    new Perk[]{ P(PerkStat.Block, 0.10f), P(PerkStat.HealthRegen, 0.06f), P(PerkStat.Armor, 0.03f) },
                    new Perk[]{ P(PerkStat.Health, 0.06f), P(PerkStat.Reduction, 0.02f), P(PerkStat.Armor, 0.04f) },
                    new Perk[]{ P(PerkStat.Reduction, 0.04f), P(PerkStat.Health, 0.07f), P(PerkStat.Block, 0.15f), P(PerkStat.HealthRegen, 0.08f), P(PerkStat.Armor, 0.06f) }
                }
            }
        };

        /// <summary>
        /// One bonus list per class. Refresh adds it in place of a node's own perks when that node
        /// is the ability with id "0" on a qualifying branch.
        /// </summary>
        internal static readonly Perk[][] TierExtras = new Perk[3][]
        {
            new Perk[]{ P(PerkStat.HealthRegen, 0.05f), P(PerkStat.RunSpeed, 0.02f) },
            new Perk[]{ P(PerkStat.StaminaRegen, 0.04f), P(PerkStat.RunSpeed, 0.02f) },
            new Perk[]{ P(PerkStat.Block, 0.06f), P(PerkStat.StaminaRegen, 0.04f) }
        };

        /// <summary>
        /// Indexed [class][choice], with three bonus lists per class. The static constructor scales
        /// it like the other tables.
        /// </summary>
        internal static readonly Perk[][][] RootPerks = new Perk[][][]
        {
            new Perk[][]
            {
                new Perk[]{ P(PerkStat.Fire, 0.05f), P(PerkStat.Lightning, 0.05f), P(PerkStat.Eitr, 20) },
                new Perk[]{ P(PerkStat.HealthRegen, 0.08f), P(PerkStat.Health, 0.05f), P(PerkStat.EitrRegen, 0.08f) },
                new Perk[]{ P(PerkStat.Spirit, 0.06f), P(PerkStat.Eitr, 25), P(PerkStat.Health, 0.04f) }
            },
            new Perk[][]
            {
                new Perk[]{ P(PerkStat.Pierce, 0.05f), P(PerkStat.StaminaRegen, 0.05f) },
                new Perk[]{ P(PerkStat.Stamina, 0.06f), P(PerkStat.RunSpeed, 0.03f), P(PerkStat.Carry, 20) },
                new Perk[]{ P(PerkStat.Pierce, 0.04f), P(PerkStat.Health, 0.05f), P(PerkStat.Reduction, 0.02f) }
            },
            new Perk[][]
            {
                new Perk[]{ P(PerkStat.Melee, 0.05f), P(PerkStat.Stamina, 0.05f), P(PerkStat.RunSpeed, 0.02f) },
                new Perk[]{ P(PerkStat.Health, 0.07f), P(PerkStat.Reduction, 0.03f), P(PerkStat.StaminaRegen, 0.06f) },
                new Perk[]{ P(PerkStat.Melee, 0.04f), P(PerkStat.Health, 0.05f), P(PerkStat.Reduction, 0.03f) }
            }
        };

        /// <summary>
        /// Indexed [class][group][side]: four groups per class, each with two alternative bonus
        /// lists.
        /// </summary>
        internal static readonly Perk[][][][] RootTwigs = new Perk[][][][]
        {
            new Perk[][][]
            {
                new Perk[][]{ new Perk[]{ P(PerkStat.Spirit, 0.04f) }, new Perk[]{ P(PerkStat.HealthRegen, 0.04f) } },
                new Perk[][]{ new Perk[]{ P(PerkStat.Fire, 0.03f), P(PerkStat.Frost, 0.03f) }, new Perk[]{ P(PerkStat.Eitr, 15) } },
                new Perk[][]{ new Perk[]{ P(PerkStat.Poison, 0.04f) }, new Perk[]{ P(PerkStat.Health, 0.04f) } },
                new Perk[][]{ new Perk[]{ P(PerkStat.Lightning, 0.04f) }, new Perk[]{ P(PerkStat.EitrRegen, 0.04f) } }
            },
            new Perk[][][]
            {
                new Perk[][]{ new Perk[]{ P(PerkStat.Pierce, 0.04f) }, new Perk[]{ P(PerkStat.Stamina, 0.04f) } },
                new Perk[][]{ new Perk[]{ P(PerkStat.Pierce, 0.03f), P(PerkStat.RunSpeed, 0.01f) }, new Perk[]{ P(PerkStat.StaminaRegen, 0.04f) } },
                new Perk[][]{ new Perk[]{ P(PerkStat.Poison, 0.04f) }, new Perk[]{ P(PerkStat.Carry, 15) } },
                new Perk[][]{ new Perk[]{ P(PerkStat.Pierce, 0.04f) }, new Perk[]{ P(PerkStat.Health, 0.04f), P(PerkStat.RunSpeed, 0.01f) } }
            },
            new Perk[][][]
            {
                new Perk[][]{ new Perk[]{ P(PerkStat.Melee, 0.04f) }, new Perk[]{ P(PerkStat.Block, 0.04f) } },
                new Perk[][]{ new Perk[]{ P(PerkStat.Melee, 0.03f), P(PerkStat.Stamina, 0.03f) }, new Perk[]{ P(PerkStat.StaminaRegen, 0.04f) } },
                new Perk[][]{ new Perk[]{ P(PerkStat.Fire, 0.04f) }, new Perk[]{ P(PerkStat.Health, 0.04f), P(PerkStat.Reduction, 0.01f) } },
                new Perk[][]{ new Perk[]{ P(PerkStat.Melee, 0.04f) }, new Perk[]{ P(PerkStat.Reduction, 0.02f), P(PerkStat.Block, 0.03f) } }
            }
        };

        /// <summary>
        /// Candidates for the random extra bonus in CrossingPerks. Slash and Blunt are not in it,
        /// so the extra never lands on them. Its 18 entries run in the same order as the rows of
        /// PovNodes.
        /// </summary>
        private static readonly PerkStat[] Pool = { PerkStat.Melee, PerkStat.Pierce, PerkStat.Fire, PerkStat.Frost, PerkStat.Lightning, PerkStat.Poison, PerkStat.Spirit,
            PerkStat.Health, PerkStat.Stamina, PerkStat.Eitr, PerkStat.EitrRegen, PerkStat.HealthRegen, PerkStat.StaminaRegen, PerkStat.RunSpeed, PerkStat.Carry,
            PerkStat.Reduction, PerkStat.Block, PerkStat.Armor };

        /// <summary>
        /// Indexed [class][lane]: one small bonus per lane, nine per class. SwiftOf multiplies it
        /// by the ability position.
        /// </summary>
        private static readonly Perk[][] Swift = new Perk[][]
        {
            new Perk[]{ P(PerkStat.EitrRegen, 0.02f), P(PerkStat.RunSpeed, 0.01f), P(PerkStat.HealthRegen, 0.03f), P(PerkStat.HealthRegen, 0.03f), P(PerkStat.RunSpeed, 0.01f), P(PerkStat.EitrRegen, 0.02f), P(PerkStat.HealthRegen, 0.03f), P(PerkStat.EitrRegen, 0.02f), P(PerkStat.HealthRegen, 0.03f) },
            new Perk[]{ P(PerkStat.StaminaRegen, 0.02f), P(PerkStat.RunSpeed, 0.01f), P(PerkStat.Reduction, 0.005f), P(PerkStat.StaminaRegen, 0.02f), P(PerkStat.HealthRegen, 0.03f), P(PerkStat.StaminaRegen, 0.02f), P(PerkStat.RunSpeed, 0.01f), P(PerkStat.StaminaRegen, 0.02f), P(PerkStat.RunSpeed, 0.01f) },
            new Perk[]{ P(PerkStat.RunSpeed, 0.01f), P(PerkStat.StaminaRegen, 0.02f), P(PerkStat.HealthRegen, 0.03f), P(PerkStat.Reduction, 0.005f), P(PerkStat.HealthRegen, 0.02f), P(PerkStat.RunSpeed, 0.01f), P(PerkStat.HealthRegen, 0.03f), P(PerkStat.RunSpeed, 0.01f), P(PerkStat.HealthRegen, 0.03f) }
        };
        /// <summary>
        /// Short builder used by every table initializer. Field initializers run before the static
        /// constructor body, so the tables hold these raw values until Scale rewrites them.
        /// </summary>
        private static Perk P(PerkStat s, float v) { return new Perk(s, v); }

        /// <summary>
        /// Checks the same nine stats as IsDamageStat, Slash and Blunt included.
        /// </summary>
        private static bool IsRepeatDamage(PerkStat st)
        {
            return st == PerkStat.Melee || st == PerkStat.Pierce || st == PerkStat.Fire || st == PerkStat.Frost || st == PerkStat.Lightning
                || st == PerkStat.Poison || st == PerkStat.Spirit || st == PerkStat.Slash || st == PerkStat.Blunt;
        }

        // True if this ability repeats a damage stat its own lane already gave earlier.
        internal static bool RepeatsDamage(int cls, int lane, int idx)
        {
            // An unknown class or lane throws an index error here, which the empty catch turns
            // into false.
            try
            {
                Perk[][] lane2 = Abilities[cls][lane];
                // The first ability has nothing before it, and an index past the lane end counts
                // as no repeat rather than an error.
                if (idx < 1 || idx >= lane2.Length)
                    return false;
                // Worked case: class 0, lane 5 holds [Fire, Frost], [Lightning, Poison], [Spirit,
                // Eitr], then all five elements plus EitrRegen. For idx 1 nothing matches, so the
                // result is false; for idx 3 Fire matches idx 0, so the result is true.
                for (int p = 0; p < idx; p++)
                {
                    foreach (Perk prev in lane2[p])
                    {
                        // Non-damage stats may repeat freely; only a damage stat from an earlier
                        // ability counts.
                        if (!IsRepeatDamage(prev.Stat))
                            continue;
                        Perk[] cur = lane2[idx];
                        for (int c = 0; c < cur.Length; c++)
                            if (cur[c].Stat == prev.Stat)
                                return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Builds a per-class factor table indexed by PerkStat ordinal. Scale uses it for damage
        /// stats only; non-damage stats take the class factor from Balance instead.
        /// </summary>
        private static float[][] DamageK()
        {
            float[][] a = new float[3][];
            for (int c = 0; c < 3; c++)
            {
                // Gives one slot per enum member, so any stat's ordinal is a valid index. The
                // default of 1 leaves a damage stat unchanged apart from rounding.
                a[c] = new float[Enum.GetValues(typeof(PerkStat)).Length];
                for (int i = 0; i < a[c].Length; i++)
                    a[c][i] = 1f;
            }
            // Per-class overrides at fixed ordinals: class 0 has five, and classes 1 and 2 have
            // two each.
            a[0][2] = 3.85f;
            a[0][3] = 3.06f;
            a[0][4] = 2.47f;
            a[0][5] = 4.48f;
            a[0][6] = 2.39f;
            a[1][1] = 1.185f;
            a[1][18] = 4.3f;
            a[2][19] = 1.334f;
            a[2][1] = 4f;
            return a;
        }

        /// <summary>
        /// Picks which stats Scale multiplies by the DamageK factor rather than the class Balance.
        /// </summary>
        private static bool IsDamageStat(PerkStat s)
        {
            return s == PerkStat.Melee || s == PerkStat.Slash || s == PerkStat.Blunt || s == PerkStat.Pierce || s == PerkStat.Fire
                || s == PerkStat.Frost || s == PerkStat.Lightning || s == PerkStat.Poison || s == PerkStat.Spirit;
        }

        /// <summary>
        /// Text names with one row per stat, in the same order as Pool. Several rows list more than
        /// one alternative spelling.
        /// </summary>
        internal static readonly string[][] PovNodes =
        {
            new string[]{ "Blunt Damage", "Slash Damage", "Slashing Damage" },
            new string[]{ "Pierce Damage", "Piercing Damage" },
            new string[]{ "Fire" },
            new string[]{ "Cold" },
            new string[]{ "Lightning", "Shock" },
            new string[]{ "Poison", "Poison Damage" },
            new string[]{ "Spirit Damage" },
            new string[]{ "Life" },
            new string[]{ "Endurance", "Life and Stamina" },
            new string[]{ "Eitr" },
            new string[]{ "Eitr regeneration" },
            new string[]{ "Health regeneration" },
            new string[]{ "Stamina regeneration" },
            new string[]{ "Movement", "Running" },
            new string[]{ "Carry Capacity", "Maximum Carry Capacity" },
            new string[]{ "Damage Reduction", "Damage Resistances" },
            new string[]{ "Block" },
            new string[]{ "Armour and Evasion", "Life and Armour" }
        };

        /// <summary>
        /// Cache key for Refresh: the node list text read last time, compared ordinally.
        /// </summary>
        private static string _raw;
        /// <summary>
        /// Player the cached totals belong to. A different player forces a rebuild even when the
        /// text matches.
        /// </summary>
        private static Player _owner;
        /// <summary>
        /// Summed raw perk values per stat ordinal, before TreePower is applied.
        /// </summary>
        private static readonly float[] _tot = new float[Enum.GetValues(typeof(PerkStat)).Length];
        /// <summary>
        /// Per-class factor for non-damage stats, used by the static constructor. At 1.00, class 2
        /// values change only by rounding.
        /// </summary>
        private static readonly float[] Balance = { 1.24f, 1.25f, 1.00f };

        /// <summary>
        /// Builds the bonus list for one side of a pair of abilities in the same class. Index 0
        /// takes ability A as its own, and any other index takes B. The result holds half of each
        /// of its own perks, 40% of the other ability's first perk and one random extra, with equal
        /// stats merged by Add. Example: own {Fire 0.08, Eitr 20} and other first perk Fire 0.10
        /// give Fire 0.04 + 0.04 = 0.08 and Eitr 10, then the extra.
        /// </summary>
        internal static Perk[] CrossingPerks(int cls, int laneA, int idxA, int laneB, int idxB, int seed, int index)
        {
            Perk[] mine = index == 0 ? Of(cls, laneA, idxA) : Of(cls, laneB, idxB);
            Perk[] other = index == 0 ? Of(cls, laneB, idxB) : Of(cls, laneA, idxA);
            List<Perk> list = new List<Perk>();
            foreach (Perk p in mine)
                Add(list, p.Stat, p.Value * 0.5f);
            // If the other ability has no perks, nothing is added here.
            if (other.Length > 0)
                Add(list, other[0].Stat, other[0].Value * 0.4f);
            // Seeding from seed and index makes the same inputs pick the same extra stat on every
            // call. The index term gives each side its own sequence.
            System.Random rand = new System.Random(seed * 7919 + 17 + index * 101);
            PerkStat extra = Pool[rand.Next(Pool.Length)];
            // The extra grows with index. For index 1, a percent stat gets 0.03 × 1.5 = 0.045 and
            // Eitr gets 12 × 1.5 = 18.
            Add(list, extra, Typical(extra) * (1 + index * 0.5f));
            return list.ToArray();
        }

        /// <summary>
        /// Merges by stat. If the stat already has an entry, v is added to it; otherwise a new
        /// entry goes at the end. First-seen order is kept, and each stat appears once.
        /// </summary>
        private static void Add(List<Perk> l, PerkStat s, float v)
        {
            for (int i = 0; i < l.Count; i++)
                if (l[i].Stat == s)
                {
                    l[i] = new Perk(s, l[i].Value + v);
                    return;
                }
            l.Add(new Perk(s, v));
        }

        /// <summary>
        /// Direct lookup with no range check, so an out-of-range index throws from the array
        /// access.
        /// </summary>
        internal static Perk[] Of(int cls, int lane, int ability)
        {
            return Abilities[cls][lane][ability];
        }

        /// <summary>
        /// Returns a new array at half of each scaled table value and leaves the table itself
        /// untouched.
        /// </summary>
        internal static Perk[] Greater(int cls, int lane, int ability)
        {
            Perk[] baseP = Of(cls, lane, ability);
            Perk[] res = new Perk[baseP.Length];
            for (int i = 0; i < baseP.Length; i++)
                res[i] = P(baseP[i].Stat, baseP[i].Value * 0.5f);
            return res;
        }

        /// <summary>
        /// One bonus that grows with ability position. The class 0 lane 1 entry, RunSpeed 0.01, is
        /// scaled to 0.012 (0.01 × 1.24 rounded to three places), so ability 2 gives 0.012 × 3 =
        /// 0.036.
        /// </summary>
        internal static Perk[] SwiftOf(int cls, int lane, int ability)
        {
            Perk b = Swift[cls][lane];
            return new[] { P(b.Stat, b.Value * (ability + 1)) };
        }

        /// <summary>
        /// Localized label per stat with an English default. A stat not listed here falls back to
        /// its enum name.
        /// </summary>
        private static string Label(PerkStat s)
        {
            if (s == PerkStat.Melee) return EternalLocalization.T("skill.stat.melee", "blunt and slash damage");
            if (s == PerkStat.Pierce) return EternalLocalization.T("skill.stat.pierce", "pierce damage");
            if (s == PerkStat.Slash) return EternalLocalization.T("skill.stat.slash", "slash damage");
            if (s == PerkStat.Blunt) return EternalLocalization.T("skill.stat.blunt", "blunt damage");
            if (s == PerkStat.Fire) return EternalLocalization.T("skill.stat.fire", "fire damage");
            if (s == PerkStat.Frost) return EternalLocalization.T("skill.stat.frost", "frost damage");
            if (s == PerkStat.Lightning) return EternalLocalization.T("skill.stat.lightning", "lightning damage");
            if (s == PerkStat.Poison) return EternalLocalization.T("skill.stat.poison", "poison damage");
            if (s == PerkStat.Spirit) return EternalLocalization.T("skill.stat.spirit", "spirit damage");
            if (s == PerkStat.Health) return EternalLocalization.T("skill.stat.health", "maximum health");
            if (s == PerkStat.Stamina) return EternalLocalization.T("skill.stat.stamina", "maximum stamina");
            if (s == PerkStat.Eitr) return EternalLocalization.T("skill.stat.eitr", "maximum eitr");
            if (s == PerkStat.EitrRegen) return EternalLocalization.T("skill.stat.eitr_regen", "eitr regeneration");
            if (s == PerkStat.HealthRegen) return EternalLocalization.T("skill.stat.health_regen", "health regeneration");
            if (s == PerkStat.StaminaRegen) return EternalLocalization.T("skill.stat.stamina_regen", "stamina regeneration");
            if (s == PerkStat.RunSpeed) return EternalLocalization.T("skill.stat.run_speed", "movement speed");
            if (s == PerkStat.Carry) return EternalLocalization.T("skill.stat.carry", "carry weight");
            if (s == PerkStat.Reduction) return EternalLocalization.T("skill.stat.reduction", "less damage taken");
            if (s == PerkStat.Block) return EternalLocalization.T("skill.stat.block", "shield block power");
            if (s == PerkStat.Armor) return EternalLocalization.T("skill.stat.armor", "body armor");
            return s.ToString();
        }

        /// <summary>
        /// Eitr and Carry are flat and print as whole numbers. Every other stat is a fraction
        /// printed as a percentage with at most one decimal, so 0.012 shows as "+1.2%" and 12 as
        /// "+12".
        /// </summary>
        internal static string Amount(PerkStat s, float v)
        {
            if (s == PerkStat.Eitr || s == PerkStat.Carry)
                return "+" + Mathf.RoundToInt(v);
            return "+" + (v * 100f).ToString("0.#") + "%";
        }

        /// <summary>
        /// Amount followed by the label, for example "+5% fire damage" with the default texts.
        /// </summary>
        internal static string One(Perk p)
        {
            return Amount(p.Stat, p.Value) + " " + Label(p.Stat);
        }

        /// <summary>
        /// Tests the underlying enum value rather than the stat list in IsDamageStat, so the result
        /// depends on the enum's declaration order.
        /// </summary>
        internal static bool IsDamage(PerkStat s)
        {
            return (int)s <= 6;
        }

        /// <summary>
        /// Joins all perks into one sentence: commas between items, the localized " and " before
        /// the last, and a closing period. Three perks give "+a, +b and +c."; an empty array gives
        /// just ".".
        /// </summary>
        internal static string Describe(Perk[] perks)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < perks.Length; i++)
            {
                if (i > 0)
                    sb.Append(i == perks.Length - 1 ? EternalLocalization.T("tree.word.and", " and ") : ", ");
                Perk p = perks[i];
                // Flat stats print whole; rates as a percentage.
                if (p.Stat == PerkStat.Eitr || p.Stat == PerkStat.Carry)
                    sb.Append("+").Append(Mathf.RoundToInt(p.Value)).Append(" ").Append(Label(p.Stat));
                else
                    sb.Append("+").Append((p.Value * 100f).ToString("0.#")).Append("% ").Append(Label(p.Stat));
            }
            return sb.Append('.').ToString();
        }

        /// <summary>
        /// Rebuilds _tot from the player's saved node list, but skips the work when both the player
        /// and the list text equal the cached ones. The list is comma separated, and each entry is
        /// a branch number, an underscore, then a node id within that branch.
        /// </summary>
        private static void Refresh(Player player)
        {
            string raw = null;
            // A missing key or a failing read leaves raw null, which becomes empty text below.
            try
            {
                if (player != null && player.m_customData != null)
                    player.m_customData.TryGetValue("eternal_skilltree_nodes", out raw);
            }
            catch
            {
            }
            raw = raw ?? "";
            // On the first call _owner is null, so any real player gets a rebuild.
            if (player == _owner && string.Equals(raw, _raw, StringComparison.Ordinal))
                return;
            _owner = player;
            _raw = raw;

            // Totals restart from zero on each rebuild, so removed nodes stop counting.
            Array.Clear(_tot, 0, _tot.Length);
            // Empty text splits into one empty entry, which the underscore test skips, so the
            // totals stay zero. A repeated id is counted once per occurrence.
            foreach (string part in raw.Split(','))
            {
                string id = part.Trim();
                // Only the first underscore splits the entry, so the node id may contain more
                // underscores.
                int us = id.IndexOf('_');
                // Entries with no underscore, a leading underscore or a non-numeric branch are
                // skipped.
                if (us <= 0 || !int.TryParse(id.Substring(0, us), out int branch))
                    continue;
                TreeNode node = TreeDef.Node(branch, id.Substring(us + 1));
                if (node == null)
                    continue;
                // The ability node with id "0" contributes its class TierExtras instead of its own
                // perks when the branch passes PovCoversFor or is branch 2. The range check keeps
                // branch a valid TierExtras index.
                if (node.Kind == NodeKind.Ability && node.Id == "0" && (EternalSkillTree.PovCoversFor(branch) || branch == 2) && branch >= 0 && branch < TierExtras.Length)
                {
                    foreach (Perk pe in TierExtras[branch])
                        _tot[(int)pe.Stat] += pe.Value;
                    continue;
                }
                // Nodes with no perk list add nothing.
                if (node.Perks != null)
                    foreach (Perk p in node.Perks)
                        _tot[(int)p.Stat] += p.Value;
            }
        }

        /// <summary>
        /// Returns the summed bonus for one stat for the local player, scaled by
        /// PovSettings.TreePower, or zero when there is no local player. Each call re-reads the
        /// node list, but a rebuild happens only when the list changed.
        /// </summary>
        internal static float Total(PerkStat stat)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return 0;
            Refresh(player);
            // TreePower multiplies after summing, so every node's contribution is scaled by the
            // same amount.
            return _tot[(int)stat] * PovSettings.TreePower;
        }

        /// <summary>
        /// Runs once, before the type is first used and after all field initializers, so the tables
        /// already hold their raw values. Each class is scaled in place, and because the tables are
        /// shared, every reader sees the balanced numbers.
        /// </summary>
        static BranchPerks()
        {
            // An exception stops scaling where it occurs and is only logged, so the tables can be
            // left partly scaled.
            try
            {
                float[][] dmg = DamageK();
                for (int c = 0; c < Balance.Length; c++)
                {
                    Scale(Abilities[c], Balance[c], dmg[c]);
                    Scale(Swift[c], Balance[c], dmg[c]);
                    Scale(RootPerks[c], Balance[c], dmg[c]);
                    Scale(RootTwigs[c], Balance[c], dmg[c]);
                    Scale(TierExtras[c], Balance[c], dmg[c]);
                }
            }
            catch (Exception e)
            {
                Debug.Log("BranchPerks balance skipped: " + e.Message);
            }
        }

        /// <summary>
        /// Walks a jagged array of any depth and rewrites each Perk[] leaf in place. Examples for
        /// class 0: Eitr 10 × 1.24 = 12.4 rounds to 12, Carry 20 × 1.24 = 24.8 rounds to 25, and
        /// Reduction 0.005 × 1.24 = 0.0062 kept to three places becomes 0.006.
        /// </summary>
        private static void Scale(Array a, float other, float[] dmg)
        {
            if (a is Perk[] ap)
            {
                for (int i = 0; i < ap.Length; i++)
                {
                    Perk p = ap[i];
                    // Damage stats take their per-ordinal factor from DamageK; all others take the
                    // class factor.
                    float k = IsDamageStat(p.Stat) ? dmg[(int)p.Stat] : other;
                    float v = p.Value * k;
                    // Flat stats take whole units; rates keep three decimal places.
                    // A scaled value never falls below the unscaled one.
                    v = (p.Stat == PerkStat.Eitr || p.Stat == PerkStat.Carry) ? Mathf.Round(v) : Mathf.Round(v * 1000f) / 1000f;
                    ap[i] = new Perk(p.Stat, Mathf.Max(p.Value, v));
                }
            }
            else
            {
                // A non-leaf array recurses into each child that is itself an array; anything else
                // is ignored.
                foreach (object o in a)
                    if (o is Array child)
                        Scale(child, other, dmg);
            }
        }

        /// <summary>
        /// Installs the stat postfixes: speed through HookRegen, then body armor and maximum carry
        /// weight on Player, then every float GetBlockPower declared on ItemDrop.ItemData. A hook
        /// is added only if reflection finds the method, and extra counts how many were passed to
        /// SafePatch, for the log line.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            int extra = 0;
            extra += HookRegen(h, "ApplyStatusEffectSpeedMods", "SpeedPostfix");
            {
                MethodInfo get = AccessTools.Method(typeof(Player), "GetBodyArmor", Type.EmptyTypes, null);
                if (get != null)
                {
                    // Priority.Last runs this postfix after other postfixes on the same method, so
                    // it works on their adjusted result.
                    h.SafePatch(get, postfix: new HarmonyMethod(typeof(BranchPerks), nameof(ArmorPostfix)) { priority = Priority.Last });
                    extra++;
                }
                MethodInfo carry = AccessTools.Method(typeof(Player), "GetMaxCarryWeight", Type.EmptyTypes, null);
                if (carry != null)
                {
                    h.SafePatch(carry, postfix: new HarmonyMethod(typeof(BranchPerks), nameof(CarryPostfix)) { priority = Priority.Last });
                    extra++;
                }
            }
            // Loops over all declared methods because more than one overload can share the name.
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData)))
            {
                if (m == null || m.Name != "GetBlockPower" || m.ReturnType != typeof(float))
                    continue;
                h.SafePatch(m, postfix: new HarmonyMethod(typeof(BranchPerks), nameof(BlockPostfix)) { priority = Priority.Last });
                extra++;
            }
            BrareViaPlugin.Log.LogInfo("Skill tree branch perks: " + extra + " extra hooks (speed, carry weight, block power, armor); health/stamina regeneration is combined with power scaling.");
        }

        /// <summary>
        /// Patches the named SEMan method with the named postfix from this class. It does so only
        /// when the method's first parameter is passed by reference, because the postfix rewrites
        /// that argument as __0. Returns 1 when patched and 0 otherwise.
        /// </summary>
        private static int HookRegen(Harmony h, string name, string postfix)
        {
            MethodInfo m = AccessTools.Method(typeof(SEMan), name);
            if (m == null || m.GetParameters().Length < 1 || !m.GetParameters()[0].ParameterType.IsByRef)
                return 0;
            h.SafePatch(m, postfix: new HarmonyMethod(typeof(BranchPerks), postfix) { priority = Priority.Last });
            return 1;
        }

        /// <summary>
        /// Returns true when the status manager belongs to the local player. It compares against
        /// the player's own SEMan and falls back to the manager's m_character field, read through
        /// Fast.Field, only when that is null.
        /// </summary>
        private static bool Mine(SEMan seman)
        {
            Player local = Player.m_localPlayer;
            if (local == null)
                return false;
            SEMan own = local.GetSEMan();
            return own != null ? own == seman : Fast.Field<Character>(seman, "m_character") == local;
        }

        /// <summary>
        /// After the original runs, multiplies the by-ref first argument, for the local player
        /// only. A RunSpeed total of 0.05 with a SpeedFactor of 1 scales it by 1.05. Exceptions are
        /// swallowed so the game call continues.
        /// </summary>
        private static void SpeedPostfix(SEMan __instance, ref float __0)
        {
            try
            {
                if (Mine(__instance))
                    __0 *= (1f + Total(PerkStat.RunSpeed)) * NodeEffects.SpeedFactor(Player.m_localPlayer);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds flat carry weight to the local player's result; other players are unchanged.
        /// </summary>
        private static void CarryPostfix(Player __instance, ref float __result)
        {
            try
            {
                if (__instance == Player.m_localPlayer)
                    __result += Total(PerkStat.Carry);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Scales the local player's body armor: an Armor total of 0.06 raises 100 to 106.
        /// </summary>
        private static void ArmorPostfix(Player __instance, ref float __result)
        {
            try
            {
                if (__instance == Player.m_localPlayer)
                    __result *= 1f + Total(PerkStat.Armor);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Boosts block power only for items in the local player's inventory. It returns early when
        /// there is neither a Block total nor a BlockFactor above 1, so the parry multiplier is
        /// applied only together with one of those.
        /// </summary>
        private static void BlockPostfix(ItemDrop.ItemData __instance, ref float __result)
        {
            try
            {
                Player local = Player.m_localPlayer;
                float bonus = Total(PerkStat.Block);
                if (local == null || (bonus <= 0f && NodeEffects.BlockFactor(local) <= 1f) || __instance == null || !local.GetInventory().ContainsItem(__instance))
                    return;
                // Example: a bonus of 0.10 and a BlockFactor of 1.2 give 1.1 × 1.2 = 1.32 times
                // the result, before the parry multiplier.
                __result *= (1f + bonus) * NodeEffects.BlockFactor(local);
                __result *= EternalActiveAbilities.ImprovedParryBlockMultiplier(local);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Base size of the random extra in CrossingPerks: a flat 12 for Eitr and Carry, 0.015 for
        /// RunSpeed and Reduction, and 0.03 for every other stat.
        /// </summary>
        private static float Typical(PerkStat s)
        {
            if (s == PerkStat.Eitr)
                return 12f;
            if (s == PerkStat.Carry)
                return 12f;
            if (s == PerkStat.RunSpeed)
                return 0.015f;
            if (s == PerkStat.Reduction)
                return 0.015f;
            if (s == PerkStat.Health || s == PerkStat.Stamina || s == PerkStat.Block || s == PerkStat.Armor)
                return 0.03f;
            return 0.03f;
        }
    }
}
