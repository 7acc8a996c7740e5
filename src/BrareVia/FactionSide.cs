/*
 * Plain data record for one faction side: identifiers, display and biome names, index, tokens, a
 * link to its rival side, prefab, unlock key and a configurable offering string.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace BrareVia
{
    internal sealed class FactionSide
    {
        public string Id, Pair, Name;
        public Heightmap.Biome Biome;
        public string BiomeName;
        public int Index;
        public string[] Tokens;
        public FactionSide Rival;
        public bool Wild;
        public string Prefab;
        public string UnlockKey;
        public ConfigEntry<string> Offering;
    }
}
