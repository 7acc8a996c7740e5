/*
 * Holds the shared state and fixed data for the other parts of the EternalSkillTree component.
 * This includes node names and texts per archetype and tier, the unlocked and free node sets, and
 * reflection handles into the game's Character, Humanoid and Player classes. It also holds UI
 * caches for the tree and the character sheet, and colour and sprite tables. Static fields are
 * shared by every instance of the component and outlive any one of them, while instance fields
 * belong to a single component. Many caches start at -1, NaN or a large negative number so they
 * hold no real value until first set. TreeNode describes one node, and its Size property turns
 * Kind or an override into a circle size.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrareVia
{
    internal sealed partial class EternalSkillTree : MonoBehaviour
    {
        /// <summary>
        /// Ids of unlocked nodes, kept per component; a HashSet stores each id once, so adding an
        /// id that is already present changes nothing.
        /// </summary>
        private readonly HashSet<string> _unlocked = new HashSet<string>();
        /// <summary>
        /// Index 0 is Mage, 1 Ranger, 2 Warrior; the rows of NodeNames, NodeDescriptions and
        /// NodeDescriptionsPov follow the same order, as their texts show.
        /// </summary>
        private static readonly string[] ArchetypeNames = new string[] { "Mage", "Ranger", "Warrior" };
        /// <summary>
        /// Three rows of four names, row by archetype and column by tier, so NodeNames[1][2] is
        /// Deadeye, the third Ranger node.
        /// </summary>
        private static readonly string[][] NodeNames = new string[][]
        {
            new string[] { "Emberheart", "Elemental Mastery", "Stormcaller", "Worldshaper" },
            new string[] { "True Aim", "Ranger's Mark", "Deadeye", "Skyhunter" },
            new string[] { "Endurance", "Long March", "Tireless", "Unyielding" }
        };
        /// <summary>
        /// Same three-by-four shape as NodeNames, so a node's text sits at the same pair of
        /// indexes, for example [2][0] for Endurance; the Mage damage bonus climbs by 9 points per
        /// tier here, giving 9, 18, 27 and 36%.
        /// </summary>
        private static readonly string[][] NodeDescriptions = new string[][]
        {
            new string[] {
                "Deal 9% more fire, frost, lightning, poison and spirit damage, regenerate eitr 6% faster, increase maximum eitr by 20, instantly tame any animal, and summon random skeletons: hold any staff and press the summon key (V by default, setting MageSummonKey) with a Bone Fragment in your inventory; one press raises 5 at once (setting MageSummonCount), each uses one bone, you can have 5 skeletons at tier 1, 10 at tier 2, 15 at tier 3 (Ashlands sword fighters and archers from tier 3) and 20 at tier 4, they follow and attack, and they turn back to bone when you fly.",
                "Deal 18% more elemental damage, regenerate eitr 12% faster, increase maximum eitr by 40, and keep instant taming and staff skeleton summons.",
                "Deal 27% more elemental damage, regenerate eitr 18% faster, increase maximum eitr by 60, and keep instant taming and staff skeleton summons.",
                "Deal 36% more elemental damage, regenerate eitr 24% faster, increase maximum eitr by 80, and keep instant taming and staff skeleton summons." },
            new string[] {
                "Deal 6% more pierce damage, increase maximum stamina by 15%, improve dodging by 5% (lower stamina cost), shoot much faster (2× draw/fire) with very fast arrows (2× flight), fire a spray of 4 arrows per shot (all of them fly at what you aim at), while sneaking gain full invisibility (100% reduced visibility to enemies, works while walking or running), sneak invisibility prevents sneak from being cancelled, and deal 2% more damage while sneaking.",
                "Deal 12% more pierce damage, increase maximum stamina by 30%, improve dodging by 10%, shoot even faster (3× draw/fire) with faster arrows (2.5× flight), fire a spray of 8 arrows per shot (all of them fly at what you aim at), while sneaking gain full invisibility, sneak cannot be cancelled, and deal 4% more damage while sneaking.",
                "Deal 18% more pierce damage, increase maximum stamina by 45%, improve dodging by 15%, shoot as fast as possible (4× draw/fire) with the fastest arrows (3× flight), fire a spray of 16 arrows per shot (all of them fly at what you aim at), while sneaking gain full invisibility, sneak cannot be cancelled, and deal 6% more damage while sneaking.",
                "Deal 24% more pierce damage, increase maximum stamina by 60%, improve dodging by 20%, shoot at 5× draw/fire with 3.5× arrow flight, fire a spray of 20 arrows per shot (all of them fly at what you aim at), while sneaking gain full invisibility, sneak cannot be cancelled, and deal 8% more damage while sneaking." },
            new string[] {
                "Deal 6% more blunt and slash damage, increase maximum stamina by 8%, increase maximum health by 8%, reduce incoming damage by 5%, increase shield block power by 6% and regenerate stamina 4% faster.",
                "Deal 12% more blunt and slash damage, increase maximum stamina by 16%, increase maximum health by 16% and reduce incoming damage by 10%.",
                "Deal 18% more blunt and slash damage, increase maximum stamina by 24%, increase maximum health by 24% and reduce incoming damage by 15%.",
                "Deal 24% more blunt and slash damage, increase maximum stamina by 32%, increase maximum health by 32% and reduce incoming damage by 20%." }
        };
        /// <summary>
        /// A second set of texts with the same shape and order but different numbers: Mage damage
        /// goes 9, 15, 21, 27% instead of 9, 18, 27, 36%, the Mage texts swap taming and skeletons
        /// for health regeneration and move speed, and the Ranger texts drop the arrow spray;
        /// editing one table leaves the other unchanged.
        /// </summary>
        private static readonly string[][] NodeDescriptionsPov = new string[][]
        {
            new string[] {
                "Deal 9% more fire, frost, lightning, poison and spirit damage, regenerate eitr 6% faster, increase maximum eitr by 20, regenerate health 5% faster and move 2% faster.",
                "Deal 15% more elemental damage, regenerate eitr 9% faster, increase maximum eitr by 40, regenerate health 10% faster and move 4% faster.",
                "Deal 21% more elemental damage, regenerate eitr 12% faster, increase maximum eitr by 60, regenerate health 15% faster and move 6% faster.",
                "Deal 27% more elemental damage, regenerate eitr 15% faster, increase maximum eitr by 80, regenerate health 20% faster and move 8% faster." },
            new string[] {
                "Deal 6% more pierce damage, increase maximum stamina by 15%, improve dodging by 5% (lower stamina cost), shoot much faster (2× draw/fire) with very fast arrows (2× flight), regenerate stamina 4% faster and move 2% faster; while sneaking gain full invisibility (sneak cannot be cancelled) and deal 2% more damage.",
                "Deal 12% more pierce damage, increase maximum stamina by 30%, improve dodging by 10%, shoot even faster (3× draw/fire) with faster arrows (2.5× flight), regenerate stamina 8% faster and move 4% faster; sneaking: full invisibility, 4% more damage.",
                "Deal 18% more pierce damage, increase maximum stamina by 45%, improve dodging by 15%, shoot as fast as possible (4× draw/fire) with the fastest arrows (3× flight), regenerate stamina 12% faster and move 6% faster; sneaking: full invisibility, 6% more damage.",
                "Deal 24% more pierce damage, increase maximum stamina by 60%, improve dodging by 20%, shoot at 5× draw/fire with 3.5× arrow flight, regenerate stamina 16% faster and move 8% faster; sneaking: full invisibility, 8% more damage." },
            new string[] {
                "Deal 6% more blunt and slash damage, increase maximum stamina by 8%, increase maximum health by 8%, reduce incoming damage by 5%, increase shield block power by 6% and regenerate stamina 4% faster.",
                "Deal 12% more blunt and slash damage, increase maximum stamina by 16%, increase maximum health by 16%, reduce incoming damage by 10%, increase shield block power by 12% and regenerate stamina 8% faster.",
                "Deal 18% more blunt and slash damage, increase maximum stamina by 24%, increase maximum health by 24%, reduce incoming damage by 15%, increase shield block power by 18% and regenerate stamina 12% faster.",
                "Deal 24% more blunt and slash damage, increase maximum stamina by 32%, increase maximum health by 32%, reduce incoming damage by 20%, increase shield block power by 24% and regenerate stamina 16% faster." }
        };
        /// <summary>Describes what makes each archetype different.</summary>
        private static readonly string[] ArchetypeDescriptions = new string[]
        {
            "Elemental mastery: fire, frost, lightning, poison and spirit damage, maximum eitr, eitr regeneration, flight (hold Jump to take off, Shift to speed up), instant animal taming, and random skeleton summons from a staff using bones.",
            "Ranged mastery: pierce damage, multi-arrow sprays, very fast shoot speed and arrow flight (all scale with Ranger tier), stamina, dodging, full sneak invisibility (while walking/running), sneak that cannot be cancelled, and bonus damage while sneaking.",
            "Warrior mastery: blunt and slash damage, maximum stamina, health and damage resistance, shield block power and stamina regeneration."
        };
        private string _levelSource = "Vanilla skill progression";
        private string _notice = "";
        private float _swingPrevSpeed = 1f;
        /// <summary>
        /// Static, so one value is kept for all instances; -999 starts it far below zero.
        /// </summary>
        private static float _keysAt = -999f;
        /// <summary>
        /// Reflection handle for Character's m_animator field, found by name through HarmonyLib's
        /// AccessTools once, when the type is initialised, and reused afterwards.
        /// </summary>
        private static readonly FieldInfo AnimatorField = AccessTools.Field(typeof(Character), "m_animator");
        /// <summary>The left (shield) and right (weapon) hand slots, read to tell a shield from a weapon.</summary>
        private static readonly FieldInfo LeftItemField = AccessTools.Field(typeof(Humanoid), "m_leftItem");
        private static readonly FieldInfo RightItemField = AccessTools.Field(typeof(Humanoid), "m_rightItem");
        /// <summary>
        /// Static, so its entries are shared by all instances and kept after any one of them is
        /// destroyed.
        /// </summary>
        private static readonly Dictionary<string, bool> _povTaken = new Dictionary<string, bool>();
        private static float _povTakenAt = -100f;
        /// <summary>Everything a PoV buff that alters an attack or a defence can gate itself on: what the hit is made of,
        /// which skill it uses, its animation, whether you are moving, attacking, blocking and how worn the weapon is.</summary>
        private static readonly string[] SharedFilters = new string[] { "name", "itemtype", "skill", "anim", "move", "attack", "block", "usedur" };

        /// <summary>Skeletons the Elemental Mastery staff has summoned.</summary>
        private static readonly List<Character> MageMinions = new List<Character>();
        /// <summary>
        /// Four skeleton prefab names; the node text promises random skeletons, with the Ashlands
        /// list joining them from tier 3.
        /// </summary>
        private static readonly string[] MageSkeletonPrefabs = new string[] { "Skeleton", "Skeleton_Poison", "Skeleton_NoArcher", "Skeleton_Hildir" };
        /// <summary>The creatures a tier-3 and above staff may summon: Ashlands sword fighters and archers.</summary>
        private static readonly string[] AshlandsSummonPrefabs = new string[] { "Charred_Melee", "Charred_Archer" };
        /// <summary>The same skeletons, re-found from their ZDOIDs after a save has been reloaded.</summary>
        private static readonly List<ZDOID> MageMinionIds = new List<ZDOID>();
        /// <summary>
        /// Pairs a character with a float; being a list rather than a dictionary, the same
        /// character can appear more than once.
        /// </summary>
        private static readonly List<KeyValuePair<Character, float>> TempSpirits = new List<KeyValuePair<Character, float>>();

        /// <summary>When the summon key was pressed.</summary>
        private static float _tapDownAt = -1f;
        /// <summary>
        /// Reflection handle for Character's m_zanim field, resolved once in the same way as
        /// AnimatorField.
        /// </summary>
        private static readonly FieldInfo _zanimField = AccessTools.Field(typeof(Character), "m_zanim");

        /// <summary>The start nodes, ordered by lane: Emberheart, True Aim, Endurance.</summary>
        private readonly List<KeyValuePair<int, string>> _starts = new List<KeyValuePair<int, string>>();
        /// <summary>
        /// Per-component set of node ids kept apart from _unlocked, so an id can be in both, in one
        /// or in neither.
        /// </summary>
        private readonly HashSet<string> _free = new HashSet<string>();
        private string _selectedNode = "";

        /// <summary>The archetype tabs.</summary>
        private readonly List<RectTransform> _tabs = new List<RectTransform>();

        /// <summary>The search box's text.</summary>
        private string _query = "";

        /// <summary>
        /// Both start at -1, below any real size, so they hold no recorded size until one is
        /// stored.
        /// </summary>
        private float _lastSheetW = -1f;
        private float _lastSheetH = -1f;

        /// <summary>Arrows per shot by Ranger tier: 4, 8, 16, 20.</summary>
        private static readonly int[] RangerArrowTotals = new int[] { 4, 8, 16, 20 };

        /// <summary>
        /// Twenty-seven lane numbers, all zero until filled; static, so every instance reads the
        /// same array.
        /// </summary>
        private static readonly int[] _archLane = new int[27];
        /// <summary>
        /// The ordinal comparer makes two ids match only when their characters are identical, case
        /// included, whatever the current culture.
        /// </summary>
        private static readonly HashSet<string> _archCore = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps an int to a string key and is shared across instances.
        /// </summary>
        private static readonly Dictionary<int, string> _archKeys = new Dictionary<int, string>();

        private float _searchAt = -1f;
        private float _searchFocusAt = -1f;
        /// <summary>
        /// Starts at 540 until a sheet layout sets it.
        /// </summary>
        private float _sheetW = 540f;
        /// <summary>
        /// Starts at -2, apart from both -1 and every non-negative index, so it equals no picture
        /// number at first.
        /// </summary>
        private int _sheetPicShown = -2;
        /// <summary>
        /// These arrays fix their slot counts: the box arrays take indexes 0 and 1, the bar arrays
        /// 0 to 2, and any index beyond that throws IndexOutOfRangeException.
        /// </summary>
        private readonly Text[] _shBoxHead = new Text[2];
        private readonly Text[] _shBoxBig = new Text[2];
        private readonly Text[] _shBoxSub = new Text[2];
        private readonly RectTransform[] _shBox = new RectTransform[2];
        private readonly RectTransform[] _shBarBg = new RectTransform[3];
        private readonly RectTransform[] _shBarFill = new RectTransform[3];
        private readonly Text[] _shBarName = new Text[3];
        private readonly Text[] _shBarVal = new Text[3];
        /// <summary>
        /// Holds 140 image slots, null until assigned; writing past index 139 throws.
        /// </summary>
        private readonly Image[] _bands = new Image[140];
        /// <summary>
        /// Three parallel arrays of 24 slots, so one section uses the same index in its title,
        /// label and value arrays.
        /// </summary>
        private readonly Text[] _secTitle = new Text[24];
        private readonly Text[] _secL = new Text[24];
        private readonly Text[] _secV = new Text[24];
        /// <summary>
        /// Starts at 560 until something sets it.
        /// </summary>
        private float _sheetBodyH = 560f;
        private string _backgroundShown = "";
        private float _fit = 1f;

        /// <summary>
        /// The base and last values for health, stamina and eitr start as NaN; NaN compares unequal
        /// to everything, itself included, so only float.IsNaN can tell whether one has been set.
        /// </summary>
        private static float _baseMaxHealth = float.NaN;
        private static float _lastMaxHealth = float.NaN;
        private static float _baseMaxStamina = float.NaN;
        private static float _lastMaxStamina = float.NaN;
        private static float _baseMaxEitr = float.NaN;
        private static float _lastMaxEitr = float.NaN;
        /// <summary>
        /// Stamina and eitr captured before an update and before a maximum is set, also NaN until
        /// stored; being static, one value is kept for the whole process, not one per instance.
        /// </summary>
        private static float _staminaBeforeUpdate = float.NaN;
        private static float _eitrBeforeUpdate = float.NaN;
        private static float _staminaBaselineBeforeUpdate = float.NaN;
        private static float _eitrBaselineBeforeUpdate = float.NaN;
        private static float _staminaBeforeSetMax = float.NaN;
        private static float _eitrBeforeSetMax = float.NaN;
        /// <summary>
        /// Handles for Player's m_maxStamina, m_maxEitr, m_stamina and m_eitr, resolved once by
        /// name so those values can be read and written by reflection.
        /// </summary>
        private static readonly FieldInfo _maxStaminaField = AccessTools.Field(typeof(Player), "m_maxStamina");
        private static readonly FieldInfo _maxEitrField = AccessTools.Field(typeof(Player), "m_maxEitr");
        private static readonly FieldInfo _staminaField = AccessTools.Field(typeof(Player), "m_stamina");
        private static readonly FieldInfo _eitrField = AccessTools.Field(typeof(Player), "m_eitr");
        private float _layoutSig = -1f;
        /// <summary>
        /// Sprite cache keyed by int, shared by every instance and kept after one is destroyed.
        /// </summary>
        private static readonly Dictionary<int, Sprite> _cells = new Dictionary<int, Sprite>();
        /// <summary>
        /// Both start at -1, below any level or point count, so neither equals a real value at
        /// first.
        /// </summary>
        private int _labelLevel = -1;
        private int _labelPoints = -1;
        private string _hoverNode = "";
        /// <summary>
        /// Both timestamps start at -1, before any hover has been recorded.
        /// </summary>
        private float _hoverNodeExitAt = -1f;
        private float _hoverNodeEnteredAt = -1f;
        private static readonly Dictionary<string, Sprite> _iconSprites = new Dictionary<string, Sprite>();
        /// <summary>
        /// Keyed by node id: _nodeSig and _lineSig hold one string or flag per id beside the
        /// objects in _nodeGos and _lineGos, and one line id can own several GameObjects.
        /// </summary>
        private readonly Dictionary<string, GameObject> _nodeGos = new Dictionary<string, GameObject>();
        private readonly Dictionary<string, string> _nodeSig = new Dictionary<string, string>();
        private readonly Dictionary<string, List<GameObject>> _lineGos = new Dictionary<string, List<GameObject>>();
        private readonly Dictionary<string, bool> _lineSig = new Dictionary<string, bool>();
        private float _zoom = 1f;

        /// <summary>
        /// A table read by position; inserting, removing or reordering an entry moves every later
        /// value to a different position.
        /// </summary>
        private static readonly int[] ArtOf =
            { 0, 17, 51, 66, 7, 4, 16, 37, 58, 69, 11, 8, 25, 15, 44, 27, 13, 1, 55, 5, 10, 62, 2, 6,
              21, 53, 26, 36, 65, 40, 60, 59, 43, 54, 48, 47, 39 };
        /// <summary>
        /// Sprites cached by int key, static like the other caches.
        /// </summary>
        private static readonly Dictionary<int, Sprite> _art = new Dictionary<int, Sprite>();

        /// <summary>
        /// Another positional table with 17 entries; its order matters in the same way as ArtOf.
        /// </summary>
        private static readonly int[] StatArt = new int[] { 0, 15, 4, 5, 6, 19, 65, 11, 54, 10, 67, 40, 16, 13, 33, 47, 7 };
        /// <summary>Picks particular icons by skill name.</summary>
        private static readonly Dictionary<string, int> ArtByName = new Dictionary<string, int>()
        {
            { "Poison Trap", 19 },
            { "Spear Wall", 15 },
            { "Barkskin", 60 }
        };
        private static readonly int[] GoldStrips = new int[] { 2 };
        private static readonly int[] EmberStrips = new int[] { 0 };
        /// <summary>
        /// Strip sprites cached by int key and shared by all instances.
        /// </summary>
        private static readonly Dictionary<int, Sprite> _strips = new Dictionary<int, Sprite>();
        /// <summary>
        /// Resource file names; the first three follow the ArchetypeNames order, and two more
        /// follow them.
        /// </summary>
        static readonly string[] PortraitRes =
            { "portrait_mage.png", "portrait_ranger.png", "portrait_warrior.png",
              "portrait_trickster.png", "portrait_armsman.png" };
        /// <summary>
        /// Three slots, the same count as ArchetypeNames, null until set.
        /// </summary>
        private static readonly Sprite[] _classStrips = new Sprite[3];
        /// <summary>The class line colours: blue, green, gold.</summary>
        private static readonly UnityEngine.Color[] ClassLineColours = new UnityEngine.Color[]
        {
            new UnityEngine.Color(0.45f, 0.72f, 1.0f, 1f),
            new UnityEngine.Color(0.50f, 0.92f, 0.50f, 1f),
            new UnityEngine.Color(1.0f, 0.80f, 0.35f, 1f)
        };
        /// <summary>
        /// Static and writable, unlike the readonly tables, so any instance can change these and
        /// every instance sees the change.
        /// </summary>
        private static float ViewW = 920f;
        private static float ViewSX = 1.0f;
        /// <summary>
        /// Static, so the open state is shared by all instances and starts as true.
        /// </summary>
        private static bool _sheetOpen = true;

        /// <summary>
        /// Colours built from three values get an alpha of 1 from Unity's Color constructor.
        /// </summary>
        static readonly UnityEngine.Color EtCol = new UnityEngine.Color(0.43f, 0.78f, 1f);
        static readonly UnityEngine.Color PoCol = new UnityEngine.Color(0.55f, 0.90f, 0.47f);
        /// <summary>
        /// The band colours carry 0.85 alpha, so what lies behind them shows through a little.
        /// </summary>
        static readonly UnityEngine.Color EtBand = new UnityEngine.Color(0.08f, 0.20f, 0.30f, 0.85f);
        static readonly UnityEngine.Color CoBand = new UnityEngine.Color(0.27f, 0.22f, 0.07f, 0.85f);
        static readonly UnityEngine.Color PoBand = new UnityEngine.Color(0.10f, 0.24f, 0.12f, 0.85f);
        static readonly UnityEngine.Color LitRed = new UnityEngine.Color(1f, 0.27f, 0.21f);

        static readonly UnityEngine.Color BarHealth = new UnityEngine.Color(0.78f, 0.24f, 0.20f);
        static readonly UnityEngine.Color BarStamina = new UnityEngine.Color(0.90f, 0.78f, 0.27f);
        static readonly UnityEngine.Color BarEitr = new UnityEngine.Color(0.43f, 0.59f, 1f);
        static readonly UnityEngine.Color Gold = new UnityEngine.Color(1f, 0.8f, 0.42f);

        static float _cmLook = -99f;
    }
    /// <summary>One node on the skill tree.</summary>
    sealed class TreeNode
    {
        /// <summary>A stable identity for the node.</summary>
        public string Id;
        /// <summary>What the circle's label shows.</summary>
        public string Name;
        /// <summary>The one-line summary under the name.</summary>
        public string Desc;
        public string Flavour;
        public int Glyph;
        public int Lane;
        public int Kind;
        public float X;
        public float Y;
        /// <summary>Overrides the circle's size when above zero.</summary>
        public float SizeOv;
        public string Sibling;
        public bool Portal;
        public bool Live;
        /// <summary>The stat modifiers.</summary>
        public Perk[] Perks;
        public int Cost = 1;
        /// <summary>
        /// Both lists start empty rather than null, so a caller can add to or loop over them
        /// without a null check unless another value is assigned.
        /// </summary>
        public List<string> Links = new List<string>();
        public List<string> Cross = new List<string>();
        public int Cls;
        /// <summary>
        /// Defaults to -1 while Cls defaults to 0; -1 lies outside any array index.
        /// </summary>
        public int OtherCls = -1;
        public bool Bridge;

        /// <summary>
        /// Worked example: Kind 2 with SizeOv 0 gives 11, the same node with SizeOv 30 gives 30,
        /// and Kind 3 or -1 with no override gives 21.
        /// </summary>
        public float Size
        {
            get
            {
                // Any positive override wins before Kind is looked at; zero, the default, or a
                // negative value falls through to the Kind checks.
                if (SizeOv > 0f) return SizeOv;
                if (Kind == 0) return 19f;
                if (Kind == 1) return 19f;
                if (Kind == 2) return 11f;
                // Every Kind other than 0, 1 and 2, negative values included, ends here.
                return 21f;
            }
        }
    }
}
