/*
 * Builds and serves the per-class skill tree graph: for each of the three classes a root node, two
 * root twigs, nine lanes of nodes with paired upgrades, crossing nodes between lanes and a gate
 * node, all stored in a list and an id dictionary. Build runs once, lazily, from the first Nodes
 * or Node call. It places lane nodes along cubic curves, then lets ApplyRoundLayout move nodes to
 * TreeLayout spots and add nodes shared between two classes. Perk values come from BranchPerks,
 * and the displayed text goes through EternalLocalization. Nodes are addressed across classes by
 * "cls_id" keys that KeyOf builds and NodeByKey parses.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrareVia
{
    // The skill tree. Every node carries its own perks, and where two paths cross there are bridge nodes that feed both.
    internal static class TreeDef
    {
        /// <summary>
        /// Class indexes run 0 to 2 (Mage, Ranger, Warrior, as ClassWord names them). Lanes5 is the
        /// lane count of each class (nine), not a count of five-node lanes. Lanes below LaneNodes
        /// hold five nodes and the rest hold TopNodes, which LaneCount applies. PathTiers bounds
        /// the two tier loops in Build, but only tier 0 produces nodes there. PortalCost becomes
        /// the gate node's Cost.
        /// </summary>
        internal const int Classes = 3, PathTiers = 4, LaneNodes = 5, Lanes5 = 9, TopNodes = 4, RootNodes = 4, PortalCost = 3, MaxOpenClasses = 3;
        internal const int CellRing = 0, CellDisc = 1, CellGlow = 2, CellHexRing = 3, CellHexDisc = 4, CellDiaRing = 5, CellDiaDisc = 6, CellSqRing = 45, CellSqDisc = 46, GlyphBase = 8;
    
        /// <summary>
        /// Set once Build starts. Every later Nodes or Node call then returns the stored lists
        /// without rebuilding, so node objects and their edits persist for the process.
        /// </summary>
        private static bool _built;
        /// <summary>
        /// A node's Glyph is an index into this array, produced by G. Any glyph name in the lane
        /// tables that is not listed here resolves to 0, the first entry.
        /// </summary>
        internal static readonly string[] GlyphNames = new[]
        {
            "sword", "swords", "axe", "hammer", "shield", "flame", "spiral", "claw", "fist", "horn", "heart", "skull",
            "tower", "arrow", "bow", "crosshair", "boot", "eye", "trap", "snow", "drop", "burst", "leaf", "bolt", "mountain",
            "paw", "wolf", "bird", "spirit", "cross", "tree", "portal", "star", "chevron", "wind", "helm", "circlecross",
        };
        /// <summary>
        /// Indexed [class][lane], nine per class. These are only the fallback text that LaneName
        /// passes to EternalLocalization.T when no translation exists.
        /// </summary>
        internal static readonly string[][] LaneNames = new[]
        {
            new[] { "Nature's Wrath", "Spirit Walker", "Nature's Embrace", "Earthbound", "Windcaller", "Archmage", "Wildheart", "Rootfire", "Rootbark" },
            new[] { "Marksman", "Ranger", "Trapper", "Skirmisher", "Survivalist", "Deadeye", "Pathmaster", "Sharpshot", "Scout" },
            new[] { "Berserker", "Warlord", "Guardian", "Vanguard", "Reaver", "Warchief", "Ironwall", "Warpath", "Stalwart" },
        };
        /// <summary>
        /// Indexed [class][lane] like LaneNames, nine colours per class.
        /// </summary>
        internal static readonly Color PathColour = new Color(1f, 0.82f, 0.45f), PortalColour = new Color(0.72f, 0.5f, 1f);
        internal static readonly Color[][] LaneColours = new[]
        {
            new[] { new Color(1f, 0.55f, 0.25f), new Color(0.35f, 0.9f, 0.9f), new Color(0.5f, 0.95f, 0.45f), new Color(0.78f, 0.62f, 0.38f), new Color(0.72f, 0.86f, 1f), new Color(1f, 0.45f, 0.45f), new Color(0.45f, 0.9f, 0.78f), new Color(1f, 0.62f, 0.32f), new Color(0.6f, 0.8f, 0.5f) },
            new[] { new Color(0.45f, 0.75f, 1f), new Color(0.55f, 0.95f, 0.5f), new Color(1f, 0.65f, 0.3f), new Color(0.92f, 0.92f, 0.5f), new Color(0.5f, 0.85f, 0.7f), new Color(1f, 0.45f, 0.45f), new Color(0.45f, 0.9f, 0.78f), new Color(1f, 0.62f, 0.32f), new Color(0.6f, 0.8f, 0.5f) },
            new[] { new Color(1f, 0.32f, 0.3f), new Color(1f, 0.8f, 0.35f), new Color(0.6f, 0.75f, 0.95f), new Color(0.85f, 0.5f, 0.92f), new Color(1f, 0.55f, 0.15f), new Color(1f, 0.45f, 0.45f), new Color(0.45f, 0.9f, 0.78f), new Color(1f, 0.62f, 0.32f), new Color(0.6f, 0.8f, 0.5f) },
        };
        // name, glyph, flavour
        private static readonly string[][][][] Lanes ={
            new[]
            {
                new[] { new[] { "Earth Shatter", "mountain", "Erupt rocks to damage and knock enemies back." }, new[] { "Storm Touch", "bolt", "Stat bonuses (listed above), and makes this path's ability stronger: +4% for each later node, +8% when the node repeats a damage type an earlier node of the path gave." }, new[] { "Frostbite", "snow", "Stat bonuses (listed above), and makes this path's ability stronger: +4% for each later node, +8% when the node repeats a damage type an earlier node of the path gave." }, new[] { "Cinder", "flame", "Stat bonuses (listed above), and makes this path's ability stronger: +4% for each later node, +8% when the node repeats a damage type an earlier node of the path gave." }, new[] { "Thornheart", "leaf", "Stat bonuses (listed above), and makes this path's ability stronger: +4% for each later node, +8% when the node repeats a damage type an earlier node of the path gave." } },
                new[] { new[] { "Ancient Guardian", "tower", "Summon a protective spirit." }, new[] { "Raven's Eye", "bird", "Stat bonuses (listed above), and makes this path's ability stronger: +4% for each later node, +8% when the node repeats a damage type an earlier node of the path gave." }, new[] { "Guardian's Rest", "tower", "Stat bonuses (listed above), and makes this path's ability stronger: +4% for each later node, +8% when the node repeats a damage type an earlier node of the path gave." }, new[] { "Spirit Bond", "spirit", "Spirit allies last 25% longer and are stronger (rank 2 instead of 1). Mage companions have no limit." }, new[] { "Spirit Legion", "spiral", "Stat bonuses (listed above), and makes this path's ability stronger: +4% for each later node, +8% when the node repeats a damage type an earlier node of the path gave." } },
                new[] { new[] { "Regrowth", "cross", "Restore health using nature's energy." }, new[] { "Thick Bark", "shield", "Stat bonuses (listed above), and makes this path's ability stronger: +4% for each later node, +8% when the node repeats a damage type an earlier node of the path gave." }, new[] { "Soft Moss", "circlecross", "Stat bonuses (listed above), and makes this path's ability stronger: +4% for each later node, +8% when the node repeats a damage type an earlier node of the path gave." }, new[] { "Deep Anchor", "shield", "Stat bonuses (listed above), and makes this path's ability stronger: +4% for each later node, +8% when the node repeats a damage type an earlier node of the path gave." }, new[] { "Nature's Gift", "star", "Stat bonuses (listed above), and makes this path's ability stronger: +4% for each later node, +8% when the node repeats a damage type an earlier node of the path gave." } },
                new[] { new[] { "Stone Root", "mountain", "Spells that deal blunt damage deal 10% more and stagger 25% more." }, new[] { "Deep Roots", "tree", "Knockback is 25% weaker; stamina recovers 10% faster while standing still." }, new[] { "Granite Hide", "helm", "Physical damage taken is 5% lower." }, new[] { "Mountain's Weight", "hammer", "6% less damage taken while blocking." }, new[] { "Heart of the Mountain", "heart", "Capstone: increases health, armor, and earth-element damage." } },
                new[] { new[] { "Gust", "wind", "Improves movement speed and wind-related effects." }, new[] { "Stormstep", "boot", "20% less stamina cost and 6% more speed for 4 seconds after a dodge." }, new[] { "Cold Wind", "snow", "Improves frost damage; frost spells have a 15% chance to chill enemies." }, new[] { "Thunderhead", "bolt", "Improves lightning damage; spells cost 10% less Eitr." }, new[] { "Eye of the Storm", "eye", "Capstone: improves lightning and frost damage and Eitr regeneration." } },
                new[] { new[] { "Elemental Surge", "burst", "Improves all elemental damage." }, new[] { "Tempest", "bolt", "Improves lightning damage; 12% chance that lightning arcs to a second enemy." }, new[] { "Spirit Tide", "spirit", "Spirit damage up; spirit allies last 50% longer; guardian totems circle you." }, new[] { "Archmage's Crown", "star", "Capstone: improves elemental damage, spirit effects, and Eitr regeneration." } },
                new[] { new[] { "Wild Growth", "leaf", "Better health regeneration; healing spells heal 10% more." }, new[] { "Hardy Bark", "tree", "Increases health and physical resistance." }, new[] { "Living Stone", "shield", "More armor; 10% chance to shrug off a stagger." }, new[] { "Wildheart's Gift", "heart", "Capstone: health, regeneration, stamina; healing spells heal 10% more." } },
                new[] { new[] { "Root Fire", "flame", "Improves fire and poison damage." }, new[] { "Cold Roots", "snow", "Improves frost damage; elemental damage taken is 5% lower." }, new[] { "Ghost Roots", "spirit", "Improves spirit damage and spirit-related effects." }, new[] { "Rootstorm", "bolt", "Capstone: improves fire, frost, lightning, poison, and Eitr regeneration." } },
                new[] { new[] { "Bark and Sap", "heart", "Improves health and health regeneration." }, new[] { "Old Growth", "helm", "Increases armor and maximum health." }, new[] { "Deep Spring", "drop", "Better Eitr regeneration; healing spells heal 15% more." }, new[] { "Heartwood", "heart", "Capstone: improves health, armor, and health regeneration." } },
            },
            new[]
            {
                new[] { new[] { "Critical Eye", "crosshair", "8% chance for a critical hit (+50% damage)." }, new[] { "Armor Piercer", "arrow", "Stat bonuses (listed above), and makes this path's ability stronger: +4% for each later node, +8% when the node repeats a damage type an earlier node of the path gave." }, new[] { "Head Hunter", "skull", "Deal 10% more damage to the enemy you keep hitting." }, new[] { "Rapid Draw", "bow", "Bows draw 20% faster." }, new[] { "Marksman's Edge", "burst", "Stat bonuses (listed above), and makes this path's ability stronger: +4% for each later node, +8% when the node repeats a damage type an earlier node of the path gave." } },
                new[] { new[] { "Light Step", "boot", "Improves run speed and stamina." }, new[] { "Predator", "paw", "Deal 20% more damage to enemies that have not noticed you." }, new[] { "Swift Path", "wind", "Improves run speed and stamina regeneration." }, new[] { "Wild Senses", "eye", "Stat bonuses (listed above), and makes this path's ability stronger: +4% for each later node, +8% when the node repeats a damage type an earlier node of the path gave." }, new[] { "Survivalist", "chevron", "Stamina costs are 8% lower." } },
                new[] { new[] { "Bear Trap", "trap", "Snap a damaging trap against nearby enemies." }, new[] { "Quick Hands", "trap", "Stat bonuses (listed above), and makes this path's ability stronger: +4% for each later node, +8% when the node repeats a damage type an earlier node of the path gave." }, new[] { "Steady Snare", "trap", "Stat bonuses (listed above), and makes this path's ability stronger: +4% for each later node, +8% when the node repeats a damage type an earlier node of the path gave." }, new[] { "Deep Pit", "trap", "Stat bonuses (listed above), and makes this path's ability stronger: +4% for each later node, +8% when the node repeats a damage type an earlier node of the path gave." }, new[] { "Master Trapper", "trap", "Improve trap damage and duration." } },
                new[] { new[] { "Quick Feet", "boot", "20% less stamina cost for 4 seconds after a dodge." }, new[] { "Knife Edge", "sword", "Melee up close deals 8% more damage, 20% more against enemies below 25% health." }, new[] { "Hit and Run", "boot", "Move 8% faster for 3 seconds after you hit an enemy." }, new[] { "Fleet Strike", "arrow", "Ranged attacks deal 10% more damage while you are moving." }, new[] { "Elusive", "wind", "Capstone: 6% chance to slip past a hit, plus mobility and stamina." } },
                new[] { new[] { "Forager", "leaf", "Recover health 25% faster out of combat; carry more." }, new[] { "Hardy", "heart", "Increases health and stamina reserves." }, new[] { "Pathfinder", "boot", "Move 3% faster out of combat, with better stamina recovery." }, new[] { "Thick Skin", "shield", "Increases physical damage resistance." }, new[] { "Wilds Master", "paw", "Capstone: improves health, stamina, regeneration, and resistance." } },
                new[] { new[] { "Steady Aim", "crosshair", "Bows deal 8% more damage while you stand still." }, new[] { "Far Sight", "eye", "Ranged attacks deal 10% more damage to targets 30 m or more away." }, new[] { "Killing Shot", "skull", "Deal 15% more damage to targets below 30% health." }, new[] { "Finishing Mark", "crosshair", "Capstone: precision damage, and 10% more damage when finishing targets below 30% health." } },
                new[] { new[] { "Open Road", "boot", "Move 3% faster out of combat." }, new[] { "Long Haul", "chevron", "Increases stamina and carrying capacity." }, new[] { "Camp Craft", "flame", "Recover health and stamina 20% faster out of combat." }, new[] { "Pathmaster's Gift", "star", "Capstone: improves movement, stamina, health, and carrying capacity." } },
                new[] { new[] { "Sharp Eye", "crosshair", "Pierce damage up and 6% more chance of a critical hit." }, new[] { "Steady Hand", "bow", "Drawing a bow costs 20% less stamina." }, new[] { "Clean Line", "arrow", "Ranged attacks deal 8% more damage when nothing is in the way." }, new[] { "Marksman's Root", "bow", "Capstone: improves pierce damage and ranged stamina efficiency." } },
                new[] { new[] { "Light Step", "paw", "Sneak 15% faster; better stamina while sneaking." }, new[] { "Pack Mule", "paw", "Increases carrying capacity." }, new[] { "Second Wind", "wind", "Recover stamina 40% faster for 4 seconds after a dodge." }, new[] { "Scout's Root", "eye", "Capstone: movement, carrying, stamina, and Ranger's Instinct reaches 25% further." } },
            },
            new[]
            {
                new[] { new[] { "Savage Strikes", "swords", "Temporarily increases physical damage." }, new[] { "Shielded Advance", "shield", "Block power +8%, and move 4% faster in combat with a shield." }, new[] { "Rending Edge", "claw", "Deal 10% more damage to enemies below 70% health." }, new[] { "Reckless Blows", "swords", "Stat bonuses (listed above), and makes this path's ability stronger: +4% for each later node, +8% when the node repeats a damage type an earlier node of the path gave." }, new[] { "Relentless", "chevron", "Stat bonuses (listed above), and makes this path's ability stronger: +4% for each later node, +8% when the node repeats a damage type an earlier node of the path gave." } },
                new[] { new[] { "Weapon Mastery", "swords", "Swords, axes, maces and polearms deal bonus damage." }, new[] { "Heavy Hands", "hammer", "Improves stamina and stamina regeneration." }, new[] { "Warlord's Command", "horn", "Stat bonuses (listed above), and makes this path's ability stronger: +4% for each later node, +8% when the node repeats a damage type an earlier node of the path gave." }, new[] { "Shield Wall", "shield", "Improves block power and melee damage." }, new[] { "Sweeping Edge", "axe", "Stat bonuses (listed above), and makes this path's ability stronger: +4% for each later node, +8% when the node repeats a damage type an earlier node of the path gave." } },
                new[] { new[] { "Iron Skin", "helm", "Temporarily reduce incoming damage." }, new[] { "Steady Guard", "shield", "Stat bonuses (listed above), and makes this path's ability stronger: +4% for each later node, +8% when the node repeats a damage type an earlier node of the path gave." }, new[] { "Grit", "heart", "Stat bonuses (listed above), and makes this path's ability stronger: +4% for each later node, +8% when the node repeats a damage type an earlier node of the path gave." }, new[] { "Unbreakable", "tower", "Prevent stagger for 5 seconds when activated." }, new[] { "Vengeance", "hammer", "Unleash a blunt counterattack against nearby enemies." } },
                new[] { new[] { "Front Line", "swords", "Melee deals 6% more damage with two or more enemies within 8 m." }, new[] { "Charge", "chevron", "Running attacks deal 6% more damage and 30% more stagger." }, new[] { "Hold the Line", "shield", "Improves block power and physical resistance." }, new[] { "Spear Wall", "sword", "Spears and polearms deal 8% more damage." }, new[] { "Breakthrough", "swords", "Capstone: improves melee damage, health, resistance, and stamina." } },
                new[] { new[] { "Raider", "axe", "Improves melee damage and carrying capacity." }, new[] { "Bloodlust", "claw", "Melee damage up; 2% of the damage you deal comes back as health." }, new[] { "Plunder", "chevron", "Improves stamina recovery and carrying capacity." }, new[] { "Rend", "claw", "Deal 10% more damage to enemies suffering a status effect." }, new[] { "Reaver's Feast", "skull", "Capstone: melee damage, another 2% of damage dealt as health, stamina sustain." } },
                new[] { new[] { "War Cry", "horn", "Melee deals 5% more damage (you only)." }, new[] { "Battle Fury", "flame", "Melee deals 5% more damage and stamina recovers 15% faster in combat." }, new[] { "Crushing Might", "hammer", "Blunt weapons deal 8% more damage and 25% more stagger." }, new[] { "Warchief's Banner", "horn", "Capstone: melee deals 4% more damage, stamina recovers 10% faster in combat." } },
                new[] { new[] { "Shield Wall", "shield", "Block power up and 8% less damage taken while blocking." }, new[] { "Stand Fast", "tower", "More health; 12% chance to shrug off a stagger." }, new[] { "Unyielding Will", "shield", "Take 3% less damage, with better defensive recovery." }, new[] { "Ironwall's Oath", "tower", "Capstone: improves block power, health, resistance, and regeneration." } },
                new[] { new[] { "March Out", "boot", "Improves movement speed and stamina while advancing." }, new[] { "Hard Knocks", "hammer", "Blunt weapons deal 25% more stagger." }, new[] { "Pushing On", "chevron", "After 10 seconds of combat, melee deals 6% more damage." }, new[] { "Warpath's End", "boot", "Capstone: improves movement, melee damage, and stamina endurance." } },
                new[] { new[] { "Plate Up", "helm", "Increases armor and health." }, new[] { "Brace", "shield", "Block power up; 10% chance to shrug off a stagger." }, new[] { "Catch Breath", "heart", "Improves health and stamina recovery." }, new[] { "Stand Firm", "helm", "Capstone: improves armor, block power, health, and recovery." } },
            },
        };
        /// <summary>
        /// Root glyph names indexed [class][tier]. Build reads only tier 0, for the root node and
        /// its two twigs.
        /// </summary>
        private static readonly string[][] PathGlyphs ={
            new[] { "flame", "spiral", "bolt", "mountain" },
            new[] { "crosshair", "eye", "arrow", "bird" },
            new[] { "heart", "boot", "chevron", "tower" },
        };
        /// <summary>
        /// Indexed by lane. Build prepends the matching entry (Warrior for class 2, Ranger for
        /// class 1, Mage otherwise) to the first node of each lane, so lane 0's node 0 starts with
        /// the lane-0 text.
        /// </summary>
        private static readonly string[] RangerPathAbility = { "Gives Piercing Shot (passive): an arrow that pierces the enemies in front of you.", "Gives Frost Trap (passive): a trap that slows enemies in an area.", "Gives Bear Trap (passive): a trap that snaps shut on nearby enemies.", "Gives Explosive Trap (passive): a trap that explodes when an enemy sets it off.", "Gives Poison Trap (passive): a trap that poisons the enemies that step into it.", "Gives Deadeye's Mark (passive): a precise piercing hit on the first enemy in your sights.", "Gives Steady Stride (passive): when you run low on stamina in a fight, you get some of it back.", "Gives Explosive Shot (passive): your arrows explode on impact.", "Gives Ranger's Instinct (passive): reveals the enemies around you." };
        private static readonly string[] MagePathAbility = { "Gives Earth Shatter (passive, costs Eitr): rocks erupt around you, hurting and knocking back enemies.", "Gives Ancient Guardian (passive, costs Eitr): a stone guardian fights for you for about a minute.", "Gives Regrowth (passive, costs Eitr): heals you when you are hurt.", "Gives Rooted Defense (passive, costs Eitr): 40% less damage taken for 10 seconds while you stand where it began.", "Gives Storm Call (passive, costs Eitr): lightning strikes the enemies around you.", "Gives Spirit Swarm (passive, costs Eitr): spirits fight for you for about a minute.", "Gives Nature's Blessing (passive, costs Eitr): health regeneration for 12 seconds and a burst of Eitr.", "Gives Wildfire (passive, costs Eitr): fire spreads across the area around you.", "Gives Barkskin (passive, costs Eitr): 25% less damage taken for 10 seconds." };
        private static readonly string[] WarriorPathAbility = { "Gives Savage Strikes (passive): +35% physical damage for 8 seconds.", "Gives Crushing Blow (passive): a heavy hit on enemies in front of you.", "Gives Iron Skin (passive): 30% less damage taken for 8 seconds.", "Gives Cleaving Strikes (always on): your melee hits also hit nearby enemies.", "Gives Blood Rage (passive): hits enemies around you and heals you over time.", "Gives Battle Cry (passive): +25% damage to you for 12 seconds.", "Gives Improved Parry (passive): +35% shield block power for 8 seconds.", "Gives Unstoppable (passive): no stagger for 6 seconds.", "Gives Last Stand (passive): below 40% health, heals you and reduces damage taken for 8 seconds." };
        /// <summary>
        /// Per-class node lists in creation order: root, twigs, lane nodes each followed by their
        /// two upgrades, crossings, gate, then shared nodes appended by ApplyRoundLayout. Filled
        /// only by Build.
        /// </summary>
        private static readonly List<TreeNode>[] _nodes = new List<TreeNode>[Classes];
        /// <summary>
        /// Per-class id lookup over the same node objects as _nodes. Link and every lookup by id go
        /// through it, so a node must be added here before anything links to it.
        /// </summary>
        private static readonly Dictionary<string, TreeNode>[] _byId = new Dictionary<string, TreeNode>[Classes];
        /// <summary>
        /// Indexed by class.
        /// </summary>
        internal static readonly Vector2[] StartPos = { new Vector2(0f, 322f), new Vector2(22f, 372f), new Vector2(-22f, 372f) };
        /// <summary>
        /// Indexed by class; gives the initial X and Y of that class's "p" gate node before
        /// ApplyRoundLayout may move it.
        /// </summary>
        internal static readonly Vector2[] GatePos = { new Vector2(0f, 334f), new Vector2(7f, 402f), new Vector2(-7f, 402f) };
        /// <summary>
        /// Indexed by tier; only entry 0 is read, as the root's starting position.
        /// </summary>
        internal static readonly Vector2[] TierPos = { new Vector2(-8f, 632f), new Vector2(-66f, 556f), new Vector2(54f, 556f), new Vector2(-3f, 500f) };
        /// <summary>
        /// Each entry is {laneA, nodeA, laneB, nodeB}. Build resolves these as LaneId(laneA, nodeA)
        /// and LaneId(laneB, nodeB), so every node index must be below LaneCount of its lane or the
        /// dictionary lookup throws. For example, {3, 4, 5, 3} joins "b34" (lane 3 has five nodes)
        /// to "b53" (lane 5 has four). The entry's position also seeds the crossing ids and names,
        /// so reordering entries renames nodes.
        /// </summary>
        internal static readonly int[][] Bridges =
        {
            new[] { 0, 1, 3, 1 }, new[] { 0, 3, 3, 3 },
            new[] { 3, 1, 5, 0 }, new[] { 3, 4, 5, 3 },
            new[] { 2, 1, 4, 1 }, new[] { 2, 3, 4, 3 },
            new[] { 4, 1, 6, 0 }, new[] { 4, 4, 6, 3 },
            new[] { 0, 1, 7, 2 }, new[] { 2, 1, 8, 2 }, new[] { 3, 2, 5, 1 }, new[] { 4, 2, 6, 1 }, new[] { 6, 0, 5, 0 },
        };
        /// <summary>
        /// Name parts drawn by a seeded System.Random for crossing and shared nodes. Changing the
        /// length or order of either array changes every generated name.
        /// </summary>
        private static readonly string[] BridgeAdj = { "Wandering", "Hidden", "Twisting", "Old", "Deep", "Quiet", "Wild", "Ember", "Frost", "Mossy", "Storm-bent", "Hollow" };
        private static readonly string[] BridgeNoun = { "Bough", "Vine", "Knot", "Graft", "Crossing", "Twig", "Bridge", "Tendril" };
        /// <summary>
        /// Indexed [tier][0 = Might twig, 1 = Vigour twig]; only tier 0 is read.
        /// </summary>
        internal static readonly Vector2[][] TwigPos = { new[] { new Vector2(-32f, 652f), new Vector2(16f, 652f) }, new[] { new Vector2(-98f, 532f), new Vector2(-100f, 574f) }, new[] { new Vector2(86f, 532f), new Vector2(88f, 574f) }, new[] { new Vector2(-24f, 542f), new Vector2(18f, 542f) } };
        /// <summary>
        /// Four control points of a cubic Bezier per lane, indexed by lane. Spread distributes that
        /// lane's nodes along the curve.
        /// </summary>
        private static readonly Vector2[][] LaneCurve =
        {
            new[] { new Vector2(-62f, 474f), new Vector2(-150f, 492f), new Vector2(-260f, 470f), new Vector2(-352f, 424f) },
            new[] { new Vector2(8f, 458f), new Vector2(8f, 410f), new Vector2(3f, 372f), new Vector2(-3f, 338f) },
            new[] { new Vector2(70f, 474f), new Vector2(158f, 492f), new Vector2(268f, 470f), new Vector2(358f, 424f) },
            new[] { new Vector2(-105f, 412f), new Vector2(-140f, 378f), new Vector2(-200f, 346f), new Vector2(-300f, 316f) },
            new[] { new Vector2(105f, 412f), new Vector2(140f, 378f), new Vector2(200f, 346f), new Vector2(300f, 316f) },
            new[] { new Vector2(-10f, 322f), new Vector2(-42f, 292f), new Vector2(-100f, 270f), new Vector2(-175f, 262f) },
            new[] { new Vector2(10f, 322f), new Vector2(42f, 292f), new Vector2(100f, 270f), new Vector2(175f, 262f) },
            new[] { new Vector2(-36f, 624f), new Vector2(-112f, 622f), new Vector2(-204f, 604f), new Vector2(-300f, 558f) },
            new[] { new Vector2(20f, 624f), new Vector2(96f, 622f), new Vector2(188f, 604f), new Vector2(284f, 558f) },
        };
        internal const float HubY = 504f;

        // Five nodes on the first five lanes, four on the rest.
        internal static int LaneCount(int lane) { return lane < LaneNodes ? LaneNodes : TopNodes; }
        /// <summary>
        /// Derived from the shape of the tree rather than counted from the built lists. With 13
        /// bridges it is 3 * (8 + 12 * 2 + 82) + 9 - 18 + 6, which is 339 plus the number of
        /// TreeLayout shared nodes. Adding a bridge entry raises it by 6. It does not call Build.
        /// </summary>
        internal static int TotalPoints =>
            Classes * (8 + (Bridges.Length - 1) * 2 + 82)
            + Lanes5 + TreeLayout.SharedNodes().Count - 18 + 6;

        /// <summary>
        /// Linear lookup over GlyphNames. An unknown or null name gives 0 instead of failing, so a
        /// misspelt glyph shows the first glyph.
        /// </summary>
        internal static int G(string n) { int i = System.Array.IndexOf(GlyphNames, n); return i >= 0 ? i : 0; }

        /// <summary>
        /// Out-of-range classes are clamped rather than rejected: -1 returns class 0's list and 5
        /// returns class 2's. The returned list is the live stored list, not a copy.
        /// </summary>
        internal static List<TreeNode> Nodes(int cls) { Build(); return _nodes[Mathf.Clamp(cls, 0, Classes - 1)]; }
        /// <summary>
        /// Builds on first use and clamps cls the same way. A missing id returns null. A null id
        /// throws, since Dictionary.TryGetValue rejects null keys.
        /// </summary>
        internal static TreeNode Node(int cls, string id) { Build(); _byId[Mathf.Clamp(cls, 0, Classes - 1)].TryGetValue(id, out TreeNode n); return n; }
        // the save's "0_h12" form of a node
        internal static TreeNode NodeByKey(string key)
        {
            // Null or empty keys give null rather than an exception, so save entries can be
            // checked by the caller for null.
            if (string.IsNullOrEmpty(key)) return null;
            // Splits at the first underscore only, so in "2_b31" the class part is "2" and the id
            // part is "b31".
            int u = key.IndexOf('_');
            // A missing underscore (u = -1), a leading one (u = 0), a non-numeric prefix or a
            // class outside 0 to 2 all yield null. Unlike Node, this does not clamp the class.
            if (u <= 0 || !int.TryParse(key.Substring(0, u), out int cls) || cls < 0 || cls >= Classes) return null;
            // Looks up the id within the parsed class. "1_p" returns class 1's gate, and an
            // unknown id returns null.
            return Node(cls, key.Substring(u + 1));
        }
        /// <summary>
        /// Inverse of NodeByKey. KeyOf(0, "b31") gives "0_b31", which NodeByKey resolves back to
        /// the same node.
        /// </summary>
        internal static string KeyOf(int cls, string id) { return cls + "_" + id; }
        /// <summary>
        /// The localization key carries class and lane, for example "tree.path.2.6"; the LaneNames
        /// entry is used as fallback.
        /// </summary>
        internal static string LaneName(int cls, int lane) => EternalLocalization.T("tree.path." + cls + "." + lane, LaneNames[cls][lane]);
        /// <summary>
        /// A null node gives an empty string. Otherwise the key combines the class and id, and the
        /// node's stored Name is the fallback.
        /// </summary>
        internal static string NodeName(TreeNode node) => node == null ? "" : EternalLocalization.T("tree.node." + node.Cls + "." + node.Id + ".name", node.Name);
        /// <summary>
        /// A null Flavour falls back to an empty string so the localized lookup always receives
        /// text.
        /// </summary>
        internal static string NodeFlavour(TreeNode node) => node == null ? "" : EternalLocalization.T("tree.node." + node.Cls + "." + node.Id + ".flavour", node.Flavour ?? "");
        // tier nodes are named by their number
        internal static string PathId(int tier) { return tier.ToString(); }
        /// <summary>
        /// Lane and index are concatenated as digits: lane 3, node 2 gives "b32". Since lanes stay
        /// below 9 and indexes below 5, each part is one digit and ids cannot collide. Upgrades
        /// append "a" or "b", as in "b32a".
        /// </summary>
        internal static string LaneId(int lane, int i) { return "b" + lane + i; }
        /// <summary>
        /// True only for a one-character digit id such as the root "0". Lane ids ("b32"), twig ids
        /// ("0a"), crossings ("x10"), shared nodes ("s3") and the gate "p" are all rejected.
        /// </summary>
        internal static bool IsTierId(string id) { return id != null && id.Length == 1 && char.IsDigit(id[0]); }

        /// <summary>
        /// Makes the edge symmetric by adding each id to the other's Links. Both ids must already
        /// be in the dictionary, otherwise the indexer throws KeyNotFoundException, which fixes the
        /// order in Build of adding a node before linking it.
        /// </summary>
        private static void Link(Dictionary<string, TreeNode> by, string a, string b)
        {
            by[a].Links.Add(b); by[b].Links.Add(a);
        }
        private static Vector2 Bez(Vector2[] c, float t)
        {
            // Bernstein form of a cubic Bezier. At t = 0 this is c[0] and at t = 1 it is c[3]; the
            // middle points only pull the curve.
            float a = 1f - t;
            return a * a * a * c[0] + 3f * a * a * t * c[1] + 3f * a * t * t * c[2] + t * t * t * c[3];
        }
        // Spreads the lane's nodes evenly by arc length, so a longer stretch of a curve just holds more of them.
        private static void Spread(Vector2[] c, Vector2[] pos, Vector2[] dir)
        {
            // Approximates the curve with 201 samples at t = 0, 0.005, ..., 1.
            Vector2[] s = new Vector2[201];
            float[] arc = new float[201];
            // arc[i] is the running length of the polyline up to sample i, so arc[0] is 0 and
            // arc[200] is the whole length.
            for (int i = 0; i <= 200; i++) { s[i] = Bez(c, i / 200f); if (i > 0) arc[i] = arc[i - 1] + (s[i] - s[i - 1]).magnitude; }
            float len = arc[200];
            for (int n = 0; n < pos.Length; n++)
            {
                // Nodes sit at the centres of equal slices, not at the ends. For five nodes the
                // targets are 0.1, 0.3, 0.5, 0.7 and 0.9 of the length, so the first and last
                // control points never hold a node.
                float target = len * (n + 0.5f) / pos.Length;
                // Picks the first sample whose running length reaches the target. Positions snap
                // to samples and are not interpolated; starting at 1 keeps i - 1 valid below.
                int i = 1; while (i < 200 && arc[i] < target) i++;
                pos[n] = s[i];
                // Tangent by central difference over the neighbouring samples, clamped at the last
                // sample. Build uses it to place the two upgrades at right angles to the lane.
                dir[n] = (s[Mathf.Min(200, i + 1)] - s[i - 1]).normalized;
            }
        }
        /// <summary>
        /// Moves only n, never the nodes already placed, pushing it away from any node closer than
        /// half their combined sizes plus 14.
        /// </summary>
        private static void Clear(List<TreeNode> all, TreeNode n)
        {
            // At most 80 passes. It stops early on the first pass where no overlap was found, so a
            // crowded spot may end with some overlap left.
            for (int iter = 0; iter < 80; iter++)
            {
                bool moved = false;
                foreach (TreeNode o in all)
                {
                    if (ReferenceEquals(o, n)) continue;
                    float dx = n.X - o.X, dy = n.Y - o.Y;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // Two nodes of size 20 need 20 + 14 = 34 apart. At distance 24 the overlap is
                    // 10, so n moves 6 along the line away from the other node.
                    float need = (n.Size + o.Size) * 0.5f + 14f;
                    if (d >= need) continue;
                    // Two nodes on the same point have no direction between them, so n is pushed
                    // along +X.
                    if (d < 0.01f) { dx = 1f; dy = 0f; d = 1f; }
                    // Moving 60% of the overlap each time, rather than all of it, spreads the
                    // correction over passes when several neighbours push at once.
                    n.X += dx / d * (need - d) * 0.6f; n.Y += dy / d * (need - d) * 0.6f; moved = true;
                }
                if (!moved) break;
            }
        }
        /// <summary>
        /// Builds all three classes in one call, then hands them to ApplyRoundLayout. Nodes must be
        /// created before linking because Link indexes the dictionary, which is why each section
        /// adds its nodes first.
        /// </summary>
        private static void Build()
        {
            if (_built) return;
            // Set before any work, so a call that re-enters Nodes or Node while building returns
            // at once instead of building a second time.
            _built = true;
            for (int cls = 0; cls < Classes; cls++)
            {
                List<TreeNode> list = new List<TreeNode>();
                Dictionary<string, TreeNode> by = new Dictionary<string, TreeNode>();

                for (int i = 0; i < PathTiers; i++)
                {
                    // Only the root is built: the core of the archetype.
                    if (i <= 0)
                    {
                        // For tier 0 the id is "0", the node every lane's first node and the gate
                        // link to.
                        string id = PathId(i);
                        // For tier 0 this is null, so the root carries no perks of its own.
                        // SharedPerks skips null perk arrays, so a shared node joined to a root
                        // gets nothing from that side.
                        Perk[] p = i > 0 ? BranchPerks.RootPerks[cls][i - 1] : null;
                        TreeNode n = new TreeNode
                        {
                            Id = id,
                            Name = EternalLocalization.T("tree.tier." + cls + "." + i + ".name", EternalSkillTree.TierName(cls, i)),
                            Desc = i == 0
                                ? EternalLocalization.T("tree.root.description", "The root of the tree and the core of the archetype. ") + EternalLocalization.T("tree.tier." + cls + "." + i + ".description", EternalSkillTree.TierDesc(cls, 0))
                                : (i == 2 ? "Right root. " : i == 1 ? "Left root. " : "The hub: the branches grow from here. ") + BranchPerks.Describe(p),
                            Glyph = G(PathGlyphs[cls][i]), Lane = -1, Kind = 0,
                            X = TierPos[i].x, Y = TierPos[i].y, Live = true, Perks = p,
                        };
                        // Lane -1 and Kind 0 mark the root. ApplyRoundLayout later clamps the lane
                        // to 0 when a shared node copies it.
                        list.Add(n); by[id] = n;
                    }
                }
                // Two twigs hang off the root, choose one of two: Might or Vigour.
                for (int i = 0; i < PathTiers; i++)
                {
                    if (i <= 0)
                    {
                        string pid = PathId(i);
                        // For the root the twigs are "0a" and "0b".
                        string ga = pid + "a", gb = pid + "b";
                        // For tier 0 this yields lane 7.
                        int lane = i == 2 ? 8 : 7;
                        string tier = EternalSkillTree.TierName(cls, i);
                        // Sibling points at the other twig. Each twig of the pair names the other,
                        // which the "choose one of two" text relies on.
                        TreeNode g = new TreeNode
                        {
                            Id = ga, Name = tier + ": Might", Desc = "Supports " + tier + ", choose one of two: " + BranchPerks.Describe(BranchPerks.RootTwigs[cls][i][0]), Glyph = G(PathGlyphs[cls][i]), Lane = lane, Kind = 2,
                            X = TwigPos[i][0].x, Y = TwigPos[i][0].y, Sibling = gb, Live = true, Perks = BranchPerks.RootTwigs[cls][i][0],
                        };
                        TreeNode s = new TreeNode
                        {
                            Id = gb, Name = tier + ": Vigour", Desc = "Supports " + tier + ", choose one of two: " + BranchPerks.Describe(BranchPerks.RootTwigs[cls][i][1]), Glyph = G(PathGlyphs[cls][i]), Lane = lane, Kind = 2,
                            X = TwigPos[i][1].x, Y = TwigPos[i][1].y, Sibling = ga, Live = true, Perks = BranchPerks.RootTwigs[cls][i][1],
                        };
                        list.Add(g); by[ga] = g;
                        list.Add(s); by[gb] = s;
                        // Both twigs hang directly off the root with no link between them.
                        Link(by, pid, ga); Link(by, pid, gb);
                    }
                }
                // Each lane's nodes are spread along its curve, starting from the root.
                for (int lane = 0; lane < Lanes5; lane++)
                {
                    // Lanes 0 to 4 get five nodes and lanes 5 to 8 get four, matching the lengths
                    // of the Lanes entries for each class.
                    int count = LaneCount(lane);
                    Vector2[] pos = new Vector2[count], dir = new Vector2[count];
                    // Fills pos and dir in place, one entry per node, in order along the curve
                    // from its first control point.
                    Spread(LaneCurve[lane], pos, dir);
                    for (int i = 0; i < count; i++)
                    {
                        // Row format {name, glyph name, flavour}, indexed [class][lane][node].
                        string[] l = Lanes[cls][lane][i];
                        // The lane node's own perks. The upgrades below take theirs separately
                        // from Greater and SwiftOf with the same class, lane and index.
                        Perk[] lp = BranchPerks.Of(cls, lane, i);
                        string id = LaneId(lane, i);
                        // display text only; the branch bonus below comes from BranchPerks, never from this name.
                        string ln = EternalLocalization.T("tree.node." + cls + "." + id + ".name", l[0]);
                        string lf = EternalLocalization.T("tree.node." + cls + "." + id + ".flavour", l[2]);
                        // Kind 1 marks a lane node, and its Desc at this point is only the perk
                        // description. Later steps in this loop may put a path-ability text in
                        // front of it and append Path of Valheiman text.
                        TreeNode n = new TreeNode
                        {
                            Id = id, Name = ln, Flavour = lf, Desc = BranchPerks.Describe(lp),
                            Glyph = G(l[1]), Lane = lane, Kind = 1, X = pos[i].x, Y = pos[i].y, Live = true, Perks = lp,
                        };
                        // The two upgrades sit on either side of the node, the greater one above.
                        Vector2 perp = new Vector2(-dir[i].y, dir[i].x);
                        // Distance from the lane node to each upgrade: 40 on lane 1, 26 on lanes 7
                        // to 8, 21 on lanes 5 to 6, 34 elsewhere.
                        float off = lane == 1 ? 40f : lane >= 7 ? 26f : lane >= 5 ? 21f : 34f;
                        // The sign swaps which offset starts as g1. After the swap below it only
                        // decides the order when both points share the same Y.
                        float key = lane == 2 || lane == 4 || lane == 6 || lane == 8 ? 1f : -1f;
                        Vector2 g1 = pos[i] + perp * off * key, s1 = pos[i] - perp * off * key;
                        // Ensures g1, the Greater upgrade's spot, always has the smaller Y of the
                        // two.
                        if (g1.y > s1.y) { Vector2 zz = g1; g1 = s1; s1 = zz; }
                        list.Add(n); by[n.Id] = n;
                        // The first node of a lane links to the root "0" and each later node to
                        // the one before it, so every lane is a chain starting at the root.
                        if (i == 0) Link(by, PathId(0), n.Id); else Link(by, LaneId(lane, i - 1), n.Id);
                        // The Greater upgrade takes the "a" suffix and the Swift upgrade the "b"
                        // suffix, each naming the other as Sibling.
                        string gId = n.Id + "a", sId = n.Id + "b";
                        // The Greater description is the Greater perks' text with its final period
                        // trimmed, followed by the localized "more, half again of" phrase and the
                        // node name.
                        TreeNode gA = new TreeNode { Id = gId, Name = EternalLocalization.T("tree.upgrade.greater", "Greater") + " " + ln, Desc = EternalLocalization.T("tree.upgrade.choose", "Upgrade, choose one of two: ") + BranchPerks.Describe(BranchPerks.Greater(cls, lane, i)).TrimEnd('.') + " " + EternalLocalization.T("tree.upgrade.more_half", "more, half again of") + " " + ln + ".", Glyph = n.Glyph, Lane = lane, Kind = 2, X = g1.x, Y = g1.y, Sibling = sId, Live = true, Perks = BranchPerks.Greater(cls, lane, i) };
                        // The Swift description is the SwiftOf perks' text, trimmed the same way,
                        // with the "branch's own bonus" note in brackets.
                        TreeNode sA = new TreeNode { Id = sId, Name = EternalLocalization.T("tree.upgrade.swift", "Swift") + " " + ln, Desc = EternalLocalization.T("tree.upgrade.choose", "Upgrade, choose one of two: ") + BranchPerks.Describe(BranchPerks.SwiftOf(cls, lane, i)).TrimEnd('.') + " (" + EternalLocalization.T("tree.upgrade.branch_bonus", "the branch's own bonus") + ").", Glyph = n.Glyph, Lane = lane, Kind = 2, X = s1.x, Y = s1.y, Sibling = gId, Live = true, Perks = BranchPerks.SwiftOf(cls, lane, i) };
                        list.Add(gA); by[gId] = gA; list.Add(sA); by[sId] = sA;
                        // Path of Valheiman branches: armour pierce on warrior lane 6, elemental pierce on mage lane 7, weakness-scaled damage on warrior lane 7.
                        string pom = null;
                        // Only three class and lane pairs get this text. It goes on every node of
                        // those lanes, not only the first.
                        if (cls == 2 && lane == 6) pom = "Path of Valheiman's enemies ignore part of your armour (more in later biomes). Each ability of this branch wins back 10 armour of it, in its biome.";
                        else if (cls == 0 && lane == 7) pom = "Path of Valheiman's enemies ignore part of your elemental resistance (more in later biomes). Each ability of this branch wins back 2% of it.";
                        else if (cls == 2 && lane == 7) pom = "Each ability of this branch adds 5% damage at low player power, scaling up to 20% per ability at full power, against Path of Valheiman's Armored or Warded creatures; also +10% stagger to Steadfast ones. Works in every biome.";
                        // Appended to both Flavour and Desc. Because the path-ability text below
                        // is prepended, that text still comes first on a lane's first node.
                        if (pom != null) { n.Flavour = (string.IsNullOrEmpty(n.Flavour) ? "" : n.Flavour + " ") + pom; n.Desc += " " + pom; }
                        // Before everything else added to a node: what it does without the path, then that the rest make it stronger.
                        if (i == 0 && lane < Lanes5)
                        {
                            // i is 0 here, so this runs once per lane, on its first node. The lane
                            // index picks the class's ability line.
                            string ab = (cls == 2 ? WarriorPathAbility[lane] : cls == 1 ? RangerPathAbility[lane] : MagePathAbility[lane]) + " Every later node of this path makes it stronger.";
                            // Prepended, not appended, so the ability line is read before any
                            // flavour or Path of Valheiman text already on the node.
                            n.Flavour = ab + (string.IsNullOrEmpty(n.Flavour) ? "" : " " + n.Flavour); n.Desc = ab + " " + n.Desc;
                        }
                        // Warrior lane 0, node "b01": the flavour is replaced outright, and the
                        // description only gets the shield-bash text in front.
                        if (cls == 2 && lane == 0 && i == 1)
                        {
                            n.Flavour = "Shield bash. Keep your shield up and walk or run into an enemy: you punch the shield out and step into it by yourself, with no key to press. It hurts (the shield's weight plus part of your weapon's damage), parries by itself (the enemy's swing is thrown off line, and for a moment every blow you block counts as a parry), and it costs stamina. It needs an enemy in front of you, within about 3 m, and happens at most once every 1.2 seconds. Without this node the shield does not bash.";
                            n.Desc = "Shield bash. Keep your shield up and walk or run into an enemy: you punch the shield out and step into it by yourself, with no key to press. It hurts (the shield's weight plus part of your weapon's damage), parries by itself (the enemy's swing is thrown off line, and for a moment every blow you block counts as a parry), and it costs stamina. It needs an enemy in front of you, within about 3 m, and happens at most once every 1.2 seconds. Without this node the shield does not bash. " + n.Desc;
                        }
                        // Mage lane 5, node "b52": adds totem text and renames its two upgrades.
                        // The new upgrade names still pass through LocalizeAbilityName later, in
                        // ApplyRoundLayout.
                        if (cls == 0 && lane == 5 && i == 2)
                        {
                            n.Flavour = "While an enemy is near, glowing totems circle you (everyone sees them). Choose Protection or Assault below to wake them.";
                            n.Desc = "While an enemy is near, glowing totems circle you (everyone sees them). Choose Protection or Assault below to wake them. " + n.Desc;
                            gA.Name = "Protection Totems";
                            gA.Flavour = "Choose one of two. Each totem absorbs one hit, scaling with your player power up to a full maximum-health hit, then breaks and returns after a pause.";
                            gA.Desc = gA.Flavour + " " + gA.Desc;
                            sA.Name = "Assault Totems";
                            sA.Flavour = "Choose one of two. The totems stay up and throw visible stone rocks at the nearest enemy. Each impact deals substantial blunt damage scaled by your player power and world difficulty; walls and terrain block the shot.";
                            sA.Desc = sA.Flavour + " " + sA.Desc;
                        }
                        // Ranger and warrior lane 5, node "b53": only the Greater upgrade is
                        // renamed and described; the Swift one keeps its generated text.
                        if (cls != 0 && lane == 5 && i == 3)
                        {
                            gA.Name = "Totem Breaker";
                            gA.Flavour = "Choose one of two. Hitting a creature shielded by Path of Valheiman's Totemic modifier unleashes a player-power-scaled breaker strike that destroys every nearby Ward Totem, in any biome or difficulty.";
                            gA.Desc = gA.Flavour + " " + gA.Desc;
                        }
                        // Each upgrade hangs only off its own lane node, not off its sibling or
                        // the next lane node.
                        Link(by, n.Id, gId); Link(by, n.Id, sId);
                    }
                }
                for (int i = 0; i < Bridges.Length; i++)
                {
                    // b is a reference to the shared Bridges row, so it is only read here, never
                    // written.
                    int[] b = Bridges[i];
                    // For the ranger the last bridge runs between lanes 5 and 6 instead.
                    if (i == Bridges.Length - 1 && cls == 1) b = new[] { 5, 0, 6, 0 };
                    TreeNode pa = by[LaneId(b[0], b[1])];
                    TreeNode pbN = by[LaneId(b[2], b[3])];
                    // A fixed seed per class and bridge gives each crossing the same generated
                    // name on every build. Class 1, bridge 2 seeds with 1079.
                    System.Random r = new System.Random(cls * 1000 + i * 37 + 5);
                    string last = pa.Id;
                    // two nodes between the two paths
                    for (int k = 0; k < 2; k++)
                    {
                        // Crossings sit one third and two thirds of the way along the straight
                        // line between the two lane nodes, before Clear nudges them.
                        float t = (k + 1) / 3f;
                        // The seed argument is cls * 100 + i * 3 + k, so class 1, bridge 2, second
                        // crossing passes 107.
                        Perk[] cp = BranchPerks.CrossingPerks(cls, b[0], b[1], b[2], b[3], cls * 100 + i * 3 + k, k);
                        // Ids are "x" + bridge index + crossing index, so bridge 10 gives "x100"
                        // and "x101". The last character is always the crossing index, so ids
                        // never collide.
                        TreeNode cn = new TreeNode
                        {
                            Id = "x" + i + k, Name = BridgeAdj[r.Next(BridgeAdj.Length)] + " " + BridgeNoun[r.Next(BridgeNoun.Length)],
                            Desc = EternalLocalization.T("tree.bridge.between", "A crossing between the ") + LaneName(cls, b[0]) + EternalLocalization.T("tree.word.and", " and ") + LaneName(cls, b[2]) + EternalLocalization.T("tree.bridge.paths", " paths, so it feeds both. ") + BranchPerks.Describe(cp), Glyph = pa.Glyph, Lane = b[0], Kind = 1,
                            X = Mathf.Lerp(pa.X, pbN.X, t), Y = Mathf.Lerp(pa.Y, pbN.Y, t), Live = true, Perks = cp,
                        };
                        list.Add(cn); by[cn.Id] = cn;
                        // Chains lane node, first crossing, second crossing, so the crossing node
                        // is linked to the previous one before the next is made.
                        Link(by, last, cn.Id); last = cn.Id;
                        // Runs against every node built so far for this class, including the lane
                        // nodes and the first crossing, so the second crossing is spread from the
                        // first.
                        Clear(list, cn);
                    }
                    // Closes the chain into the far lane node, giving pa, x{i}0, x{i}1, pbN.
                    Link(by, last, pbN.Id);
                }
                // Kind 3 and Portal mark the gate. Its Cost is PortalCost and its id "p" is what
                // the root link below refers to.
                TreeNode gate = new TreeNode { Id = "p", Name = "Bifrost Gate", Glyph = G("portal"), Lane = 1, Kind = 3, X = GatePos[cls].x, Y = GatePos[cls].y, Cost = PortalCost, Portal = true, Live = true, Desc = "The way into an archetype you pick later: your first archetype is free (click its starting node, the core), and each one you open after it goes through its Bifrost Gate for " + PortalCost + " skill points. You can open all three." };
                list.Add(gate); by[gate.Id] = gate;
                Link(by, PathId(0), "p");
                // Sets each node's class after creation, since the node initializers above do not
                // set it. Shared nodes added later set Cls themselves.
                foreach (TreeNode n in list) n.Cls = cls;
                _nodes[cls] = list; _byId[cls] = by;
            }
            // Runs after all three classes are stored, because shared nodes look up nodes of two
            // classes at once.
            ApplyRoundLayout();
        }

        // The name of the hybrid of two classes.
        internal static string HybridName(int a, int b)
        {
            // Sorting the pair makes the result order-free: (2, 0) and (0, 2) both give Warden.
            if (a > b) { int t = a; a = b; b = t; }
            if (a == 0 && b == 1) return EternalLocalization.T("tree.hybrid.trickster", "Trickster");
            if (a == 0 && b == 2) return EternalLocalization.T("tree.hybrid.warden", "Warden");
            if (a == 1 && b == 2) return EternalLocalization.T("tree.hybrid.armsman", "Armsman");
            // The same class twice, or any index outside 0 to 2, gives an empty string.
            return "";
        }

        // Every class node onto the round tree, and a new node where two classes meet; BranchPerks still holds each one's own bonus.
        private static string ClassWord(int cls) => EternalLocalization.T("tree.class." + cls, cls == 0 ? "Mage" : cls == 1 ? "Ranger" : "Warrior");
        /// <summary>
        /// Moves nodes to TreeLayout positions, adds nodes shared between two classes, and finally
        /// localizes every node name. Runs once from Build.
        /// </summary>
        private static void ApplyRoundLayout()
        {
            for (int c = 0; c < Classes; c++)
            {
                foreach (TreeNode n in _nodes[c])
                {
                    // Only nodes TreeLayout knows are moved and resized. Any other node keeps the
                    // position Build gave it, including any nudge from Clear.
                    if (TreeLayout.TrySpot(c, n.Id, out TreeLayout.Spot s)) { n.X = s.X; n.Y = s.Y; n.SizeOv = s.Size; }
                }
            }
            foreach (TreeLayout.Shared sh in TreeLayout.SharedNodes())
            {
                // A shared entry naming an id that either class lacks is skipped silently, so no
                // node is made for it.
                if (!_byId[sh.ClsA].TryGetValue(sh.IdA, out TreeNode a) || !_byId[sh.ClsB].TryGetValue(sh.IdB, out TreeNode b)) continue;
                // Seeded by the shared node's number, so it keeps the same name across builds.
                // Number 3 seeds with 1011.
                System.Random r = new System.Random(900 + sh.Number * 37);
                // Taken from the two parent nodes' perks at this point, so the parents' perk
                // arrays must already be set.
                Perk[] perks = SharedPerks(a, b);
                // A node shared by two classes, tagged as a bridge.
                TreeNode n = new TreeNode
                {
                    Id = "s" + sh.Number, Cls = sh.ClsA, OtherCls = sh.ClsB, Bridge = true,
                    Name = "Shared " + BridgeAdj[r.Next(BridgeAdj.Length)] + " " + BridgeNoun[r.Next(BridgeNoun.Length)],
                    Desc = "Shared by the " + ClassWord(sh.ClsA) + " and the " + ClassWord(sh.ClsB) + " (the " + HybridName(sh.ClsA, sh.ClsB)
                        + "): it joins " + a.Name + " and " + b.Name + ", and a character of either archetype can take it. " + BranchPerks.Describe(perks),
                    Glyph = a.Glyph, Lane = Mathf.Max(0, a.Lane), Kind = 1, X = sh.X, Y = sh.Y, SizeOv = 16f, Live = true, Perks = perks,
                };
                // Appended after the TreeLayout pass above, so the X and Y from the Shared entry
                // are final.
                _nodes[sh.ClsA].Add(n); _byId[sh.ClsA][n.Id] = n;
                // An ordinary two-way link within class A only.
                Link(_byId[sh.ClsA], n.Id, a.Id);
                // and crossed over to the other class's node, both ways.
                n.Cross.Add(KeyOf(sh.ClsB, b.Id));
                // Stored as "cls_id" keys because the two ends live in different per-class
                // dictionaries. Here b gets the key of n in class A, for example "0_s3".
                b.Cross.Add(KeyOf(sh.ClsA, n.Id));
            }
            // Ability names are localized once, after the whole tree is built.
            foreach (List<TreeNode> class_nodes in _nodes)
            {
                // Skips a class slot that is still null, so the loop does not fail on it.
                if (class_nodes == null) continue;
                // Every node name, shared ones included, passes through once here. Calling this
                // method a second time would pass them through again.
                foreach (TreeNode tree_node in class_nodes) if (tree_node != null) tree_node.Name = EternalActiveAbilities.LocalizeAbilityName(tree_node.Name);
            }
        }

        // Half of each parent's first two bonuses, summed where a stat repeats.
        private static Perk[] SharedPerks(TreeNode a, TreeNode b)
        {
            // Merged by stat, in first-seen order. With parent a having [Health 10, Armor 4, Speed
            // 2] and b having [Armor 6, Stamina 8], the result is Health 5, Armor 2 + 3 = 5,
            // Stamina 4, and a's third perk is ignored.
            List<Perk> list = new List<Perk>();
            foreach (TreeNode n in new[] { a, b })
            {
                // A parent with null perks, such as a root, adds nothing. If both are null the
                // result is an empty array, not null.
                if (n.Perks == null) continue;
                int used = 0;
                foreach (Perk p in n.Perks)
                {
                    // Checks before incrementing, so the first two perks pass and the loop stops
                    // at the third.
                    if (used++ >= 2) break;
                    // Stats are matched by equality of Stat, and a value found again is summed
                    // into the existing entry.
                    int found = list.FindIndex(q => q.Stat == p.Stat);
                    // Replaced with a new Perk rather than edited in place, adding half of the new
                    // value to the running total.
                    if (found >= 0) list[found] = new Perk(p.Stat, list[found].Value + p.Value * 0.5f);
                    else list.Add(new Perk(p.Stat, p.Value * 0.5f));
                }
            }
            // Returns a new array, so changing it does not touch either parent's perks.
            return list.ToArray();
        }
    }
}
