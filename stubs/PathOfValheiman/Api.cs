// Plain stand-in for Path of Valheiman's public API (Valheiman.Api), with the signatures Eternal binds. Each member
// answers from plain state: a creature's ZDO, an item's or the local player's custom data, the plug-in's settings,
// or the lists kept here. No rule of that mod is rebuilt.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PathOfValheiman;
using PassiveTree;
using UnityEngine;

namespace Valheiman.Api
{
    public static class Pov
    {
        static readonly HashSet<string> Features = new HashSet<string>
        {
            "creatures", "trees", "ascendancies", "items.details", "affixes.catalog", "affixes.custom", "attributes", "progress", "skills.exempt",
        };

        public static string Version => PathOfValheimanPlugin.Instance?.Info.Metadata.Version.ToString();

        public static bool Has(string feature) => Features.Contains(feature);
    }

    /// <summary>A creature modifier or an item affix, as the API hands them out.</summary>
    public class Affix
    {
        public string Id { get; set; }
        public int Tier { get; set; }
        public float Value { get; set; }
        public string Text { get; set; }
        public string Stat { get; set; }
        public List<string> Chips { get; } = new List<string>();
    }

    /// <summary>A creature's PoV state lives on its ZDO: pt.level, pt.boss, pt.rarity, pt.mods (ids, comma separated), pt.owner.</summary>
    public static class Creatures
    {
        static ZDO Zdo(Character c) => c != null && c.m_nview != null ? c.m_nview.GetZDO() : null;

        public static int Level(Character c) => Zdo(c)?.GetInt("pt.level", c.GetLevel()) ?? 0;

        public static int Stars(Character c) => c == null ? 0 : Math.Max(0, c.GetLevel() - 1);

        public static bool IsPovBoss(Character c) => Zdo(c)?.GetBool("pt.boss") ?? false;

        public static ItemRarity? RarityOf(Character c)
        {
            int r = Zdo(c)?.GetInt("pt.rarity", -1) ?? -1;
            return r < 0 ? (ItemRarity?)null : (ItemRarity)r;
        }

        public static List<Affix> ModifiersOf(Character c) =>
            (Zdo(c)?.GetString("pt.mods") ?? "").Split(',').Where(s => s.Trim().Length > 0).Select(s => new Affix { Id = s.Trim(), Text = s.Trim() }).ToList();

        public static bool IsSummoned(Character c) => Zdo(c)?.GetLong("pt.owner") > 0;

        public static object OwnerOf(Character c) => IsSummoned(c) ? (object)Zdo(c).GetLong("pt.owner") : null;
    }

    /// <summary>An item's PoV state lives in its custom data: pt.rarity, pt.level, pt.affixes (ids, comma separated).</summary>
    public static class Items
    {
        internal static string Data(ItemDrop.ItemData item, string key) =>
            item?.m_customData != null && item.m_customData.TryGetValue(key, out string v) ? v : null;

        internal static int Int(ItemDrop.ItemData item, string key) => int.TryParse(Data(item, key), out int v) ? v : 0;

        public static int RarityOf(ItemDrop.ItemData item) => Int(item, "pt.rarity");

        public static int ItemLevel(ItemDrop.ItemData item) => Int(item, "pt.level");

        public static List<Affix> Affixes(ItemDrop.ItemData item) =>
            (Data(item, "pt.affixes") ?? "").Split(',').Where(s => s.Trim().Length > 0)
                .Select(s => AffixCatalog.Entries.FirstOrDefault(a => a.Id == s.Trim()) ?? new Affix { Id = s.Trim(), Text = s.Trim() }).ToList();
    }

    /// <summary>The local character's progress lives in its custom data: pt.level, pt.xp, pt.xpnext, pt.free, pt.spent.</summary>
    public static class Progression
    {
        static float Num(string key) =>
            Player.m_localPlayer != null && Player.m_localPlayer.m_customData.TryGetValue(key, out string v)
            && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0f;

        public static int Level => (int)Num("pt.level");
        public static float Xp => Num("pt.xp");
        public static float XpToNextLevel => Num("pt.xpnext");
        public static int FreePoints => (int)Num("pt.free");
        public static int SpentPoints => (int)Num("pt.spent");
        /// <summary>Whether the tree window is open; its "Skill tree" button flips it.</summary>
        public static bool TreeOpen { get; set; }
    }

    public class TreeNode
    {
        public string Name { get; set; }
        public bool Taken { get; set; }
        public List<Affix> Affixes { get; } = new List<Affix>();
    }

    public class Tree
    {
        public string Title { get; set; }
        public List<TreeNode> Nodes { get; } = new List<TreeNode>();
    }

    /// <summary>The local character's taken nodes, from its custom data pt.tree: "tree|node|stat|text" entries separated by ';'.</summary>
    public static class Trees
    {
        public static List<Tree> All
        {
            get
            {
                var trees = new List<Tree>();
                string raw = null;
                Player.m_localPlayer?.m_customData.TryGetValue("pt.tree", out raw);
                foreach (string entry in (raw ?? "").Split(';'))
                {
                    string[] f = entry.Split('|');
                    if (f.Length < 4) continue;
                    Tree tree = trees.FirstOrDefault(t => t.Title == f[0]);
                    if (tree == null) trees.Add(tree = new Tree { Title = f[0] });
                    var node = new TreeNode { Name = f[1], Taken = true };
                    node.Affixes.Add(new Affix { Stat = f[2], Text = f[3] });
                    tree.Nodes.Add(node);
                }
                return trees;
            }
        }
    }

    public static class Ascendancies
    {
        public static List<Tree> All { get; } = new List<Tree>();
    }

    /// <summary>The local character's stats, from its custom data keys pt.stat.NAME.</summary>
    public static class Stats
    {
        public static List<string> Names =>
            Player.m_localPlayer == null ? new List<string>()
                : Player.m_localPlayer.m_customData.Keys.Where(k => k.StartsWith("pt.stat.")).Select(k => k.Substring(8)).ToList();

        public static float Get(string name) =>
            Player.m_localPlayer != null && Player.m_localPlayer.m_customData.TryGetValue("pt.stat." + name, out string v)
            && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0f;
    }

    public static class Difficulty
    {
        public static string PresetTitle => PathOfValheimanPlugin.Instance?.Preset.Value;
    }

    public static class Purse
    {
        /// <summary>Whether the character took the Magic Purse: its custom data pt.purse is "1".</summary>
        public static bool Open(Player p) => p != null && p.m_customData.TryGetValue("pt.purse", out string v) && v == "1";
    }

    public class Cell
    {
        public string Id { get; set; }
        public string Kind { get; set; }
        public Vector2i Pos { get; set; }
    }

    /// <summary>The equipment bag: its cells are places in the player's inventory.</summary>
    public static class Equipment
    {
        public static bool On => Cells.Count > 0;

        public static List<Cell> Cells { get; } = new List<Cell>();

        public static bool IsCellPosition(Player p, Vector2i pos) => p != null && Cells.Any(c => c.Pos.x == pos.x && c.Pos.y == pos.y);

        public static ItemDrop.ItemData ItemIn(Player p, string id)
        {
            Cell cell = Cells.FirstOrDefault(c => c.Id == id);
            return p == null || cell == null ? null : p.GetInventory().GetItemAt(cell.Pos.x, cell.Pos.y);
        }

        public static void TakeOut(Player p, string id)
        {
            ItemDrop.ItemData item = ItemIn(p, id);
            if (item != null) p.GetInventory().RemoveItem(item);
        }
    }

    public static class SkillFreeze
    {
        public static bool Frozen => PathOfValheimanPlugin.Instance != null && PathOfValheimanPlugin.Instance.FreezeSkills.Value;
    }

    public class CustomAttribute
    {
        public string Id { get; set; }
    }

    public class CustomAffix
    {
        public string Id { get; set; }
        public string Text { get; set; }
    }

    /// <summary>The affixes registered through Attributes.AddAffix.</summary>
    public static class AffixCatalog
    {
        internal static readonly List<Affix> Entries = new List<Affix>();

        public static bool CanRollOn(string id, ItemDrop.ItemData item) => item != null && Entries.Any(a => a.Id == id);

        public static List<Affix> RollableOn(ItemDrop.ItemData item) => item == null ? new List<Affix>() : Entries.ToList();
    }

    public static class Attributes
    {
        static readonly List<CustomAttribute> Registered = new List<CustomAttribute>();

        public static void Register(CustomAttribute attribute) => Registered.Add(attribute);

        public static void AddAffix(CustomAffix affix) => AffixCatalog.Entries.Add(new Affix { Id = affix.Id, Text = affix.Text });
    }
}
