/*
 * Holds the shared constants, cached objects and settings of the Worldwalker Cape feature, and
 * installs the game hooks that drive it. Init must run first: it stores the logger, binds every
 * setting through BindConfig, then attaches Harmony postfixes to scene and item-database start-up,
 * equipment visual updates, creature drops, chest filling and helmet equipping. Each setting is
 * read through a property that returns a built-in default whenever its entry was never bound. Code
 * that runs with no config file, or after a failed bind, therefore still gets usable values. Some
 * properties also clamp the stored value into a fixed range before returning it.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Eternal.WorldwalkerCape
{
    internal static partial class WorldwalkerCapeFeature
    {
        /// <summary>
        /// Prefab name, display name and description of the normal style; the holy style has its
        /// own matching set of three constants below.
        /// </summary>
        public const string ItemPrefabName = "Eternal_WorldwalkerCape";
        public const string DisplayName = "Eternal Worldwalker Cape";
        public const string Description =
            "A feather cape with a mage's hood drawn over the head, hiding the face behind " +
            "glowing eyes of your own colour. Slows your fall and spares you fall damage. " +
            "Comes in a normal and a holy white style.";
        public const string HolyPrefabName = "Eternal_WorldwalkerCape_Holy";
        public const string HolyDisplayName = "Eternal Holy Worldwalker Cape";
        public const string HolyDescription =
            "The Worldwalker Cape in holy white: white feathers and a white hood, " +
            "the face hidden behind glowing eyes of your own colour. Slows your fall " +
            "and spares you fall damage.";

        /// <summary>
        /// Fixed strings shared across the class; changing one changes what every lookup that uses
        /// it searches for.
        /// </summary>
        private const string ResPrefix = "Eternal.";
        private const string EquipBoneName = "Spine2";
        private const string EquipAnchorName = "attach_Spine2";
        private const string EquipVisualName = "WorldwalkerCape_EquipVisual";

        // Cached instances
        private static GameObject _registeredPrefab;
        /// <summary>
        /// Static reference fields such as _holyPrefab and _registeredPrefab start null, and
        /// _featherBuilt starts false, until some step assigns them.
        /// </summary>
        private static GameObject _holyPrefab;
        private static bool _featherBuilt;
        private static Material _capeMaterial;
        private static Material _wolfFurMaterial;
        private static Sprite _capeIcon;

        /// <summary>
        /// Mesh caches start null; nothing in this part fills them.
        /// </summary>
        private static Mesh _cachedCapeMesh;
        private static Mesh _cachedFurMesh;
        /// <summary>
        /// Assigned first thing in Init; every log call goes through ?. because it stays null if
        /// Init is never called or is given no logger.
        /// </summary>
        private static ManualLogSource _log;

        private static Mesh _cachedBodyMesh;
        private static Mesh _cachedHoodMesh;
        private static Mesh _sphereMesh;

        // Entries may be null until Init binds them; every reader goes
        // through a property that falls back to the default below.
        private static ConfigEntry<float> _capeDown;
        private static ConfigEntry<float> _hoodScale;
        private static ConfigEntry<float> _hoodForward;
        private static ConfigEntry<float> _hoodUp;
        private static ConfigEntry<float> _faceForward;
        private static ConfigEntry<float> _faceUp;
        private static ConfigEntry<float> _hoodLower;
        private static ConfigEntry<float> _hoodLength;
        private static ConfigEntry<float> _faceRaise;
        private static ConfigEntry<bool> _faceCover;
        private static ConfigEntry<bool> _blueEyes;
        private static ConfigEntry<bool> _hideHelmet;
        private static ConfigEntry<bool> _backCover;
        private static ConfigEntry<float> _backUp;
        private static ConfigEntry<float> _backBack;
        private static ConfigEntry<float> _capeBack;
        private static ConfigEntry<bool> _useFeatherHood;
        private static ConfigEntry<float> _hoodWiden;
        private static ConfigEntry<bool> _holyCape;
        private static ConfigEntry<bool> _hoodStatic;
        private static ConfigEntry<string> _eyeColor;
        private static ConfigEntry<string> _hoodBone;
        // Hood eyes. 'Player' makes the hood's eyes take the worn character's
        // eye colour; 'Blue' recolours them blue; 'Original' leaves them as the
        // model authored them; 'Hidden' removes the glow so the player's own
        // face shows in the hood's opening.
        private static ConfigEntry<string> _hoodEyes;
        private static ConfigEntry<float> _backItemOffset;
        private static ConfigEntry<bool> _helmetFace;
        private static ConfigEntry<bool> _faceOpening;
        private static ConfigEntry<float> _openWidth;
        private static ConfigEntry<float> _openLow;
        private static ConfigEntry<float> _openHigh;
        private static ConfigEntry<float> _openFront;
        private static ConfigEntry<float> _helmetHoodWiden;
        private static ConfigEntry<float> _holyBright;
        private static ConfigEntry<bool> _helmetHideHorns;
        private static ConfigEntry<float> _helmetCutMargin;
        private static ConfigEntry<float> _backpackOffset;
        private static ConfigEntry<string> _backpackNames;
        private static ConfigEntry<string> _recipeList;
        private static ConfigEntry<bool> _dropEnabled;
        private static ConfigEntry<float> _dropCreatureChance;
        private static ConfigEntry<float> _dropChestChance;
        /// <summary>
        /// Parsed per the Recipe setting's text as Prefab:amount:extraPerUpgradeLevel, so
        /// "LoxPelt:6:3" means 6 Lox Pelt plus 3 more for each upgrade level; entries are separated
        /// by commas.
        /// </summary>
        private const string DefaultRecipe = "LoxPelt:6:3, BlackMetal:6:3, Carapace:6:3, Sap:10:5";
        private static ObjectDB _buildDb;
        private static bool _hoodListLogged;
        private static bool _hoodHasSkinned;
        private const string AltMark = "_EtAlt";
        private static bool _holyNow;
        private const string HoodMark = "_EtHood";
        private static ConfigEntry<float> _overHood;
        private static ConfigEntry<bool> _cowlOn;
        private static ConfigEntry<float> _cowlSize;
        private static ConfigEntry<float> _cowlUp;
        private static ConfigEntry<float> _cowlFwd;
        private static ConfigEntry<float> _cowlOpen;
        private const string CowlName = "WorldwalkerCape_OpenHood";
        private static bool _eyeSourceLogged;
        /// <summary>
        /// Reflection handles start null.
        /// </summary>
        private static FieldInfo[] _backItemFields;
        private static FieldInfo _helmetField;
        private static float _nextHelmetRescan;
        private static ConfigEntry<bool> _faceHideHelmet;
        private static FieldInfo[] _shoulderFields;

        /// <summary>
        /// Reads true when the entry is unbound. The other bool properties built the same way
        /// (HolyCape, HelmetFaceStyle, FaceCover, HideHelmet, BackCover, BlueEyes and the rest)
        /// share this rule, so a missing entry leaves the feature switched on.
        /// </summary>
        private static bool UseFeatherHood
        {
            get { return _useFeatherHood == null || _useFeatherHood.Value; }
        }

        /// <summary>
        /// A null, empty or whitespace value falls back to Player. Otherwise only surrounding
        /// spaces are trimmed, so case and spelling pass through unchanged: " blue " becomes
        /// "blue", not "Blue".
        /// </summary>
        private static string HoodEyes
        {
            get
            {
                if (_hoodEyes == null || string.IsNullOrWhiteSpace(_hoodEyes.Value))
                {
                    return "Player";
                }
                return _hoodEyes.Value.Trim();
            }
        }

        /// <summary>
        /// Not clamped, so a negative configured value passes through as is; 0.08 m is used only
        /// when the entry is unbound.
        /// </summary>
        private static float BackItemOffset
        {
            get { return _backItemOffset == null ? 0.08f : _backItemOffset.Value; }
        }

        private static bool HoodStaticParts
        {
            get { return _hoodStatic == null || _hoodStatic.Value; }
        }

        private static bool HolyCape
        {
            get { return _holyCape == null || _holyCape.Value; }
        }

        /// <summary>
        /// Returns an empty string both when the entry is unbound and when it holds only spaces,
        /// since "   " trims to "". Empty therefore covers both "no colour set" cases.
        /// </summary>
        private static string EyeColorText
        {
            get
            {
                if (_eyeColor == null || _eyeColor.Value == null)
                {
                    return "";
                }
                return _eyeColor.Value.Trim();
            }
        }

        /// <summary>
        /// Clamped to 0 to 0.5 m, so a configured 0.8 gives 0.5 and -0.2 gives 0; 0.1 is used only
        /// when unbound.
        /// </summary>
        private static float BackpackOffset
        {
            get { return _backpackOffset == null ? 0.1f : Mathf.Clamp(_backpackOffset.Value, 0f, 0.5f); }
        }

        /// <summary>
        /// Builds a new array on every read. Commas and semicolons both separate words, and each
        /// word is trimmed, so "backpack; ,satchel" yields backpack and satchel. Only a null value
        /// falls back to the built-in list; a configured empty string yields an empty array,
        /// matching nothing.
        /// </summary>
        private static string[] BackpackWords
        {
            get
            {
                string names = _backpackNames != null ? _backpackNames.Value : null;
                if (names == null)
                {
                    names = "backpack,rucksack,satchel,knapsack";
                }
                return names.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim())
                    .Where(x => x.Length > 0)
                    .ToArray();
            }
        }

        private static bool HelmetHideHorns
        {
            get { return _helmetHideHorns == null || _helmetHideHorns.Value; }
        }

        /// <summary>
        /// Clamped to -0.1 to 0.3 m, so a value of 0.5 acts as 0.3; 0.03 is used when unbound.
        /// </summary>
        private static float HelmetCutMargin
        {
            get { return _helmetCutMargin == null ? 0.03f : Mathf.Clamp(_helmetCutMargin.Value, -0.1f, 0.3f); }
        }

        private static bool HelmetFaceStyle
        {
            get { return _helmetFace == null || _helmetFace.Value; }
        }

        /// <summary>
        /// Clamped to 1 to 1.8, so the helmet-face hood is never smaller than the game's own hood:
        /// a configured 2.0 acts as 1.8 and 0.9 acts as 1.
        /// </summary>
        private static float HelmetHoodWiden
        {
            get { return _helmetHoodWiden == null ? 1.1f : Mathf.Clamp(_helmetHoodWiden.Value, 1f, 1.8f); }
        }

        /// <summary>
        /// Brightness b is clamped to 0.4 to 1.2, with 0.86 when unbound. Green and blue are scaled
        /// slightly below red: at 0.86 the colour is about (0.86, 0.851, 0.826). Alpha is passed
        /// through unchanged.
        /// </summary>
        private static Color HolyColor(float a = 1f)
        {
            float b = _holyBright != null ? Mathf.Clamp(_holyBright.Value, 0.4f, 1.2f) : 0.86f;
            return new Color(b, b * 0.99f, b * 0.96f, a);
        }

        /// <summary>
        /// Clamped to 0.9 to 1.5, where 1 is the game's own size; a configured 2 acts as 1.5.
        /// </summary>
        private static float HoodWiden
        {
            get { return _hoodWiden == null ? 1.1f : Mathf.Clamp(_hoodWiden.Value, 0.9f, 1.5f); }
        }

        /// <summary>
        /// Blank values fall back to the bone name Head; any other value is trimmed but otherwise
        /// used exactly as typed.
        /// </summary>
        private static string HoodBone
        {
            get
            {
                if (_hoodBone == null || string.IsNullOrWhiteSpace(_hoodBone.Value))
                {
                    return "Head";
                }
                return _hoodBone.Value.Trim();
            }
        }

        /// <summary>
        /// The numeric properties from here down return the raw configured value without clamping.
        /// Their fallback literals equal the defaults given in BindConfig, so an unbound entry and
        /// an entry freshly created in a new config file give the same result.
        /// </summary>
        private static float CapeDown
        {
            get { return _capeDown == null ? 0.09f : _capeDown.Value; }
        }

        private static float HoodScale
        {
            get { return _hoodScale == null ? 1.25f : _hoodScale.Value; }
        }

        private static float HoodForward
        {
            get { return _hoodForward == null ? -0.04f : _hoodForward.Value; }
        }

        private static float HoodUp
        {
            get { return _hoodUp == null ? 0f : _hoodUp.Value; }
        }

        private static float FaceForward
        {
            get { return _faceForward == null ? 0.02f : _faceForward.Value; }
        }

        private static float FaceUp
        {
            get { return _faceUp == null ? -0.02f : _faceUp.Value; }
        }

        private static float HoodLower
        {
            get { return _hoodLower == null ? 0.12f : _hoodLower.Value; }
        }

        private static float HoodLength
        {
            get { return _hoodLength == null ? 0.8f : _hoodLength.Value; }
        }

        private static float FaceRaise
        {
            get { return _faceRaise == null ? 0.1f : _faceRaise.Value; }
        }

        private static bool FaceCover
        {
            get { return _faceCover == null || _faceCover.Value; }
        }

        private static bool HideHelmet
        {
            get { return _hideHelmet == null || _hideHelmet.Value; }
        }

        private static bool BackCover
        {
            get { return _backCover == null || _backCover.Value; }
        }

        private static float BackUp
        {
            get { return _backUp == null ? 0.14f : _backUp.Value; }
        }

        private static float BackBack
        {
            get { return _backBack == null ? 0.26f : _backBack.Value; }
        }

        private static float CapeBack
        {
            get { return _capeBack == null ? 0.14f : _capeBack.Value; }
        }

        private static bool BlueEyes
        {
            get { return _blueEyes == null || _blueEyes.Value; }
        }

        /// <summary>
        /// With no config file every entry stays null and all properties use their fallbacks. All
        /// binds share one try block: if one throws, entries bound before it keep their values, and
        /// the rest stay null and fall back one by one.
        /// </summary>
        private static void BindConfig(ConfigFile cfg)
        {
            if (cfg == null)
            {
                return;
            }
            // Every entry lives under this one section. The key names are what users see in the
            // file, so renaming a key means a value saved under the old name is no longer read.
            const string section = "WorldwalkerCape";
            try
            {
                _capeDown = cfg.Bind(section, "CapeDown", 0.09f, "How far the cape body hangs lower, in metres (0 = old position). Restart the game after changing.");
                _hoodScale = cfg.Bind(section, "HoodScale", 1.25f, "Size of the hood. Larger covers more of the helmet. Restart the game after changing.");
                _hoodForward = cfg.Bind(section, "HoodForward", -0.04f, "Moves the hood forward over the head (negative = back). Restart the game after changing.");
                _hoodUp = cfg.Bind(section, "HoodUp", 0f, "Moves the hood up (negative = down). Restart the game after changing.");
                _faceCover = cfg.Bind(section, "FaceCover", true, "A dark hollow in the hood that hides the helmet and face.");
                _blueEyes = cfg.Bind(section, "BlueEyes", true, "Glowing blue eyes (recolours the red eyes of the Ashlands hood, or draws two blue eyes on the old custom hood).");
                _faceForward = cfg.Bind(section, "FaceForward", 0.02f, "Moves the dark face hollow and eyes forward/back. Restart the game after changing.");
                _hideHelmet = cfg.Bind(section, "HideHelmet", true, "Hide the worn helmet while the cape is on (the hood covers the head). Works live.");
                _backCover = cfg.Bind(section, "BackCover", true, "A dark shell behind the shoulders and upper back that hides the back armour above and around the cape. Restart the game after changing.");
                _backUp = cfg.Bind(section, "BackCoverUp", 0.14f, "Height of the back cover relative to the cape's anchor (up/down). Restart the game after changing.");
                _capeBack = cfg.Bind(section, "CapeBack", 0.14f, "How far the cape body is moved back from the body (the cape used to sit inside the back armour). Raise it if the body still shows through the cape. Restart the game after changing.");
                _backBack = cfg.Bind(section, "BackCoverBack", 0.26f, "How far behind the body the back cover sits. Raise it if armour still pokes through. Restart the game after changing.");
                _useFeatherHood = cfg.Bind(section, "UseFeatherHood", true, "Build the cape from the vanilla Feather Cape plus the Hood of Embla (Ashlands mage hood) with blue eyes. False = the old custom mesh. Restart the game after changing.");
                _hoodEyes = cfg.Bind(section, "HoodEyes", "Player", "Player = the hood's glowing eyes take your character's eye colour. Blue = recolour them blue. Original = leave them red. Hidden = remove the glow so your own face shows. Restart the game after changing.");
                _backItemOffset = cfg.Bind(section, "BackItemOffset", 0.08f, "While the cape is worn, items carried on your back (shield, bow, staff) are moved this far away from your back, in metres, so they stop poking through the cape cloth. 0 = off. Works live.");
                _hoodWiden = cfg.Bind(section, "HoodWiden", 1.1f, "Makes the hood bigger around the neck and shoulders so the chest armour does not clip through it (1 = the game's size, 1.1 = 10% wider). Restart the game after changing.");
                _holyCape = cfg.Bind(section, "HolyCape", true, "Adds a white Holy style to the Worldwalker Cape (feathers and hood included), picked like a shield's style when crafting. Same item, recipe and stats. Restart the game after changing.");
                _helmetFace = cfg.Bind(section, "HelmetFaceStyles", true, "Adds two styles (normal and gray-white) where your helmet stays visible under the hood, so only the front of the helmet shows. Same item, recipe and stats. Restart the game after changing.");
                _helmetHoodWiden = cfg.Bind(section, "HelmetHoodWiden", 1.1f, "How big the hood is in the helmet-face styles (it must be big enough to cover the helmet's top and sides; 1.45 = 45% bigger than the game's hood). Raise it if a helmet pokes through the hood, lower it if the hood looks too baggy. Restart the game after changing.");
                _backpackOffset = cfg.Bind(section, "BackpackOffset", 0.1f, "Layer order with the cape worn: cape (innermost), then shield / sword on your back, then backpack (outermost). The backpack is moved back by BackItemOffset + this value, in metres, so it always sits over the shield and sword and the cape cloth. 0 = backpack sits exactly at the shield/sword layer. Works live.");
                _backpackNames = cfg.Bind(section, "BackpackNames", "backpack,rucksack,satchel,knapsack", "Comma-separated words: a worn item model whose name contains one of these is treated as a backpack. Add the name your backpack mod uses (the BepInEx log lists it as 'backpack moved back'). Works live.");
                _recipeList = cfg.Bind(section, "Recipe", DefaultRecipe, "Materials to craft the cape, as Prefab:amount:extraPerUpgradeLevel, separated by commas. Default: Plains (Lox Pelt, Black Metal) and Mistlands (Carapace, Sap). It is crafted at the Artisan Table. Restart the game after changing.");
                _dropEnabled = cfg.Bind(section, "MistlandsDrops", true, "The cape can drop from creatures and generated chests in the Mistlands. Works live.");
                // Entries declared with an AcceptableValueRange are kept within that range by
                // BepInEx: the drop chances stay within 0 to 100, and the opening and built-hood
                // values stay within their listed bounds. Entries without one, such as the hood
                // and face offsets, accept any number.
                _dropCreatureChance = cfg.Bind(section, "DropChanceCreature", 0.5f, new ConfigDescription("Chance (0-100%) for a non-animal Mistlands creature to drop the cape. Works live.", new AcceptableValueRange<float>(0f, 100f)));
                _dropChestChance = cfg.Bind(section, "DropChanceChest", 2f, new ConfigDescription("Chance (0-100%) for a generated Mistlands chest to contain the cape. Works live.", new AcceptableValueRange<float>(0f, 100f)));
                _helmetHideHorns = cfg.Bind(section, "HelmetHideHorns", true, "In the helmet-face styles, hide any part of the helmet (horns, crests, plumes) that would stick out above the top of the hood. Works live.");
                _helmetCutMargin = cfg.Bind(section, "HelmetCutMargin", 0.03f, "Helmet parts higher than (top of the hood minus this many metres) are hidden. Raise it to cut more off the top of helmets, lower it (even negative) to keep more. Works live.");
                _holyBright = cfg.Bind(section, "WhiteBrightness", 0.86f, "How bright the gray-white styles are (1 = bright white, 0.86 = dull dark gray-white, 0.6 = darker). Restart the game after changing.");
                _hoodStatic = cfg.Bind(section, "HoodStaticParts", true, "Include the Hood of Embla's rigid (non-cloth) parts. Set to false if an extra piece (horns, a second hood shape) shows on top of the hood; the cloth hood stays. Restart the game after changing.");
                _eyeColor = cfg.Bind(section, "EyeColor", "", "Colour of the hood's glowing eyes as a hex code (for example 3399FF). Empty = your character's own eye colour, read from the game or the mod that sets it; blue if none is found. Only used with HoodEyes = Player. Restart the game after changing.");
                _hoodBone = cfg.Bind(section, "HoodBone", "Head", "Player bone the hood is attached to (only change it if the log says the hood did not appear). Restart the game after changing.");
                _hoodLower = cfg.Bind(section, "HoodLower", 0.12f, "Moves the hood DOWN over the head, in metres (0 = old position, which floated above the head). Restart the game after changing.");
                _hoodLength = cfg.Bind(section, "HoodLength", 0.8f, "Height of the hood relative to the old hood (1 = old, taller dome). The hood is shortened from the top so its lower edge drapes onto the cape. Restart the game after changing.");
                _faceRaise = cfg.Bind(section, "FaceRaise", 0.1f, "Raises the dark face hollow and eyes inside the hood (they follow the hood when it is lowered). Restart the game after changing.");
                _faceUp = cfg.Bind(section, "FaceUp", -0.02f, "Moves the dark face hollow and eyes up/down. Restart the game after changing.");
                _faceOpening = cfg.Bind(section, "HelmetFaceOpening", true, "In the helmet-face styles, cut the cloth that covers the front of the hood away so the helmet's face shows. The log line 'face opening' says how much was cut. Restart the game after changing.");
                _openWidth = cfg.Bind(section, "OpeningWidth", 0.4f, new ConfigDescription("Width of the face opening, as a share of half the hood's width (0.4 = the middle 40%). Bigger = a wider opening.", new AcceptableValueRange<float>(0.1f, 0.95f)));
                _openLow = cfg.Bind(section, "OpeningBottom", 0.1f, new ConfigDescription("Where the opening starts, as a share of the hood's height from its lower edge. Raise it to leave more cloth under the chin.", new AcceptableValueRange<float>(0f, 0.9f)));
                _openHigh = cfg.Bind(section, "OpeningTop", 0.8f, new ConfigDescription("Where the opening ends, as a share of the hood's height. Lower it to leave more cloth over the forehead.", new AcceptableValueRange<float>(0.1f, 1f)));
                _openFront = cfg.Bind(section, "OpeningDepth", 0.45f, new ConfigDescription("How much of the hood's front is cut: 0.45 = the front 45% (front to back). Lower cuts only the very front.", new AcceptableValueRange<float>(0.05f, 0.95f)));
                _faceHideHelmet = cfg.Bind(section, "HelmetFaceHidesHelmet", true, "In the helmet-face styles, hide the helmet itself (its horns and dome stick out of the hood and cannot be trimmed); your own face shows in the hood's opening. Set to false to keep the helmet visible. Restart the game after changing.");
                _overHood = cfg.Bind(section, "HoodOverHoodWiden", 1.25f, new ConfigDescription("Extra size for the cape hood when the helmet you wear is itself a hood (so the helmet's hood does not show through). 1 = no extra. Restart the game after changing.", new AcceptableValueRange<float>(1f, 1.6f)));
                _cowlOn = cfg.Bind(section, "OpenHoodWhenCutImpossible", true, "In the helmet-face styles, when the game's hood mesh cannot be cut (it is locked), swap it for a plain open-faced hood the mod builds, so the helmet's face shows. Restart the game after changing.");
                _cowlSize = cfg.Bind(section, "OpenHoodSize", 1f, new ConfigDescription("Size of the built hood (1 = about the size of a head with a helmet).", new AcceptableValueRange<float>(0.5f, 2f)));
                _cowlUp = cfg.Bind(section, "OpenHoodUp", 0.03f, "Moves the built hood up (+) or down (-) from the helmet joint, in metres.");
                _cowlFwd = cfg.Bind(section, "OpenHoodForward", 0f, "Moves the built hood forward (+) or back (-), in metres.");
                _cowlOpen = cfg.Bind(section, "OpenHoodFaceAngle", 62f, new ConfigDescription("Half-width of the face opening of the built hood, in degrees.", new AcceptableValueRange<float>(20f, 100f)));

                // Old defaults saved by earlier versions are moved to the current ones.
                if (Mathf.Abs(_hoodForward.Value - 0.07f) < 0.0005f)
                {
                    // The saved value is replaced only when it lies within 0.0005 of the old
                    // default, a tolerance that absorbs float rounding: a stored 0.07 becomes
                    // -0.04, while 0.075 is kept. A user who deliberately chose exactly the old
                    // value is reset as well.
                    _hoodForward.Value = -0.04f;
                }
                if (Mathf.Abs(_hoodLower.Value - 0.18f) < 0.0005f)
                {
                    _hoodLower.Value = 0.12f;
                }
                // Both old defaults, 1.45 and 1.3, map to 1.1; any other saved value, such as 1.4,
                // is kept. These rewrites sit inside the same try block, so a bind failure earlier
                // on skips them.
                if (Mathf.Abs(_helmetHoodWiden.Value - 1.45f) < 0.0005f || Mathf.Abs(_helmetHoodWiden.Value - 1.3f) < 0.0005f)
                {
                    _helmetHoodWiden.Value = 1.1f;
                }
            }
            catch (Exception e)
            {
                // Only the exception message is written, not the stack, and nothing is written if
                // _log is null.
                _log?.LogWarning("WorldwalkerCape: config binding failed, defaults used: " + e.Message);
            }
        }

        /// <summary>
        /// Stores the logger before binding so BindConfig's warning can be logged, then binds
        /// settings and installs the patches. Each target is looked up by name with AccessTools,
        /// and a target that is not found in the running game is skipped. Each postfix handler is
        /// named by a string that must match a method on this class.
        /// </summary>
        internal static void Init(Harmony harmony, ManualLogSource log, ConfigFile cfg = null)
        {
            _log = log;
            BindConfig(cfg);
            try
            {
                // A postfix runs after the target method returns, so this handler sees the scene
                // once its Awake has finished.
                MethodInfo sceneAwake = AccessTools.Method(typeof(ZNetScene), "Awake");
                if (sceneAwake != null)
                {
                    harmony.Patch(sceneAwake, postfix: new HarmonyMethod(typeof(WorldwalkerCapeFeature), "OnZNetSceneAwake"));
                }

                MethodInfo dbAwake = AccessTools.Method(typeof(ObjectDB), "Awake");
                if (dbAwake != null)
                {
                    harmony.Patch(dbAwake, postfix: new HarmonyMethod(typeof(WorldwalkerCapeFeature), "OnObjectDBAwake"));
                }

                // CopyOtherDB is given the same handler as ObjectDB.Awake, so OnObjectDBAwake is
                // reached from both and can run more than once in a session.
                MethodInfo dbCopy = AccessTools.Method(typeof(ObjectDB), "CopyOtherDB");
                if (dbCopy != null)
                {
                    harmony.Patch(dbCopy, postfix: new HarmonyMethod(typeof(WorldwalkerCapeFeature), "OnObjectDBAwake"));
                }

                MethodInfo shoulder = AccessTools.Method(typeof(VisEquipment), "SetShoulderEquipped");
                if (shoulder != null)
                {
                    harmony.Patch(shoulder, postfix: new HarmonyMethod(typeof(WorldwalkerCapeFeature), "OnShoulderEquipped"));
                    // Logs the target's real signature as "TypeName name" pairs joined by commas.
                    // Harmony passes postfix arguments by parameter name, so this line shows which
                    // names the handler can receive.
                    string parameters = string.Join(", ", shoulder.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name));
                    _log?.LogInfo("WorldwalkerCape: VisEquipment.SetShoulderEquipped hook installed (" + parameters + ").");
                }
                else
                {
                    // Only this hook logs a warning when its target is missing; the other lookups
                    // are skipped without a log line.
                    _log?.LogWarning("WorldwalkerCape: VisEquipment.SetShoulderEquipped was not found; equipped-model repair hook is unavailable.");
                }

                MethodInfo visuals = AccessTools.Method(typeof(VisEquipment), "UpdateEquipmentVisuals");
                if (visuals != null)
                {
                    harmony.Patch(visuals, postfix: new HarmonyMethod(typeof(WorldwalkerCapeFeature), "OnEquipmentVisualsUpdated"));
                }

                MethodInfo drops = AccessTools.Method(typeof(CharacterDrop), "GenerateDropList");
                if (drops != null)
                {
                    // Priority 0 equals Harmony's Priority.Last, so this postfix runs after any
                    // higher-priority postfixes on GenerateDropList and sees the drop list they
                    // leave behind.
                    harmony.Patch(drops, postfix: new HarmonyMethod(typeof(WorldwalkerCapeFeature), "OnCreatureDrops") { priority = 0 });
                }

                MethodInfo chest = AccessTools.Method(typeof(Container), "AddDefaultItems");
                if (chest != null)
                {
                    // Same ordering as the drop hook: running last lets this postfix see the chest
                    // contents after other postfixes have added theirs.
                    harmony.Patch(chest, postfix: new HarmonyMethod(typeof(WorldwalkerCapeFeature), "OnChestDefaults") { priority = 0 });
                }

                MethodInfo helmet = AccessTools.Method(typeof(VisEquipment), "SetHelmetEquipped");
                if (helmet != null)
                {
                    harmony.Patch(helmet, postfix: new HarmonyMethod(typeof(WorldwalkerCapeFeature), "OnHelmetEquipped"));
                }
            }
            catch (Exception e)
            {
                // Any exception here stops the remaining patches from being installed, while those
                // already installed stay active. The full exception text, including its stack
                // trace, is logged.
                _log?.LogError("WorldwalkerCape: failed to install registration hooks: " + e);
            }
        }
    }
}
