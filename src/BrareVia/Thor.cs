/*
 * Runs Thor, a floating figure, as static helpers polled through Tick. Tick finds his waiting
 * spot: beside his Stone of Sveigoir, between the Queen's and Fader's sacrificial stones, before
 * the Eikthyr vegvisir, or in the Sacrificial Stones' circle. It makes or removes a ThorBody by
 * the player's distance and keeps map pins on him and his Stone. When no Stone carries the ed_thor
 * marker, StoneTick builds one against a cliff near him, and a second figure can hover over an
 * awakened CorruptedStone. Init must bind the config before Tick runs; all state is static and
 * shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BrareVia
{
    /// <summary>
    /// All members are static and the fields below are the only state, so at most one waiting
    /// figure and one figure over Corrupted Stones exist at a time.
    /// </summary>
    internal static class Thor
    {
        internal static ConfigEntry<float> DuplicateSafeRadius;
        internal static ConfigEntry<bool> RemoveDuplicateStones;
        /// <summary>
        /// Null until Init binds them; StoneAtSpawn and InsteadOfHugin check for null, while Tick
        /// reads Enabled.Value directly inside its try block.
        /// </summary>
        internal static ConfigEntry<bool> Enabled, AtStones, TellsTips, ShowOnMap, StoneToCliff, StoneRockFace, StoneHill,
            FreeRepair;
        internal static ConfigEntry<float> Hover, StoneHeight, VegvisirDistance;
        internal static ConfigEntry<Vector3> SpawnOffset;
        internal static ConfigEntry<string> StandAt, CapeColor,
            Weapon, Shield, Helmet, Chest, Legs, Cape, Hair, Beard, HairColour;
        /// <summary>
        /// Fixed at false, so EnterDungeon returns before doing anything.
        /// </summary>
        internal static bool HandlesDungeons { get { return false; } }
        /// <summary>
        /// True only once Init has bound Enabled and it is on; Tick uses it to decide whether
        /// StoneTick runs.
        /// </summary>
        internal static bool StoneAtSpawn { get { return Enabled != null && Enabled.Value; } }
        /// <summary>
        /// Both Enabled and TellsTips (saved under the key InsteadOfHugin) must be bound and on.
        /// </summary>
        internal static bool InsteadOfHugin { get { return Enabled != null && Enabled.Value && TellsTips != null && TellsTips.Value; } }

        /// <summary>
        /// _atSpawn is the figure at the chosen waiting spot, _atStones the one floating above an
        /// awakened Corrupted Stone; either is null when not present.
        /// </summary>
        private static ThorBody _atSpawn, _atStones;
        /// <summary>
        /// The awakened stone _atStones floats over. Tick tests it both cast to object and with
        /// Unity's ==, so a destroyed stone (equal to null under Unity) is told apart from no stone
        /// at all.
        /// </summary>
        private static CorruptedStone _watching;
        /// <summary>
        /// Time.time before which Tick returns at once.
        /// </summary>
        private static float _next;
        /// <summary>
        /// _spawn is valid only while _spawnKnown is set; _spawnLook is when the next FindSpawn
        /// attempt may run.
        /// </summary>
        private static Vector3 _spawn;
        private static bool _spawnKnown;
        private static float _spawnLook;
        /// <summary>
        /// Set after the first exception in Tick is logged, so later ones stay silent.
        /// </summary>
        private static bool _told;
        /// <summary>
        /// Thor's own map pin, replaced by MapPin when his target shifts.
        /// </summary>
        private static Minimap.PinData _pin;
        private static Sprite _pinIcon;
        /// <summary>
        /// The reflected Minimap.AddPin overload shared by MapPin and StoneMapPin; _addLooked stops
        /// MapPin searching again after one try, found or not.
        /// </summary>
        private static MethodInfo _addPin;
        private static bool _addLooked;
        /// <summary>
        /// Key set through EndlessReset when StoneTick builds the Stone, and cleared there when it
        /// is present yet no marked Stone exists.
        /// </summary>
        private const string StoneKey = "eternal_thor_stone";
        /// <summary>
        /// The tag on the Stone whose ZDO holds ed_thor = true; null until found or built.
        /// </summary>
        private static EndlessPortalTag _stone;
        /// <summary>
        /// Next time StoneTick may scan for a marked Stone.
        /// </summary>
        private static float _stoneLook;
        private static bool _stoneKnown;
        /// <summary>
        /// World point right of the Stone's door where Thor waits, set by Remember and used only
        /// while _stoneKnown is set.
        /// </summary>
        private static Vector3 _stoneSpot;
        /// <summary>
        /// Next time FindStone may scan.
        /// </summary>
        private static float _stoneFindAt;
        /// <summary>
        /// Attempts TryRockFace has made for the current Stone; 99 marks the rock face built, so no
        /// further attempts run. _faceNext spaces the attempts.
        /// </summary>
        private static int _faceTries;
        private static float _faceNext;
        /// <summary>
        /// Time of the first StoneTick; -1 means not yet set. A new Stone is built only 6 seconds
        /// after it, giving the scans time to find an existing one.
        /// </summary>
        private static float _nearSince = -1f;
        /// <summary>
        /// Map pin on the Stone, replaced on each StoneMapPin call.
        /// </summary>
        private static Minimap.PinData _stonePin;
        /// <summary>
        /// Instance IDs already passed through Protect, so each object is stripped once; IDs stay
        /// in the set after the object is destroyed.
        /// </summary>
        private static readonly HashSet<int> _protected = new HashSet<int>();

        /// <summary>
        /// Binds every [Thor] entry and rewrites a few stored values; must run once before Tick,
        /// since Tick and the properties read these entries.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            RemoveDuplicateStones = cfg.Bind("Thor", "RemoveDuplicateStones", false,
                EternalLocalization.ConfigText("Legacy setting retained for existing configs. Automatic duplicate removal is disabled: Eternal never deletes or relocates an existing Stone of Sveigoir. Use eternal_stones to inspect duplicates; the dedupe command is manual."));
            DuplicateSafeRadius = cfg.Bind("Thor", "DuplicateSafeRadius", 300f, new ConfigDescription(
                EternalLocalization.ConfigText("RemoveDuplicateStones never removes a Stone this close to the world's spawn (metres)."),
                new AcceptableValueRange<float>(0f, 5000f)));
            ShowOnMap = cfg.Bind("Thor", "ShowOnMap", true,
                EternalLocalization.ConfigText("Thor's place shows on the map: his figure, named Thor."));
            Enabled = cfg.Bind("Thor", "Enabled", true,
                EternalLocalization.ConfigText("Thor waits near the world's spawn; press E to talk to him about the Corrupted Stones of Sveigðir and the BrareVia."));
            try
            {
                // OrphanedEntries is the ConfigFile's store of keys read from the file but not
                // bound, which BepInEx writes back on save; it is reached by reflection so the
                // retired key can be removed. Any failure, such as the property being absent, is
                // ignored.
                var orphans = Traverse.Create(cfg).Property("OrphanedEntries").GetValue() as System.Collections.IDictionary;
                orphans?.Remove(new ConfigDefinition("Thor", "OpensDungeons"));
            }
            catch { }
            // The config key is InsteadOfHugin while the field is TellsTips; the InsteadOfHugin
            // property reads this entry.
            TellsTips = cfg.Bind("Thor", "InsteadOfHugin", true,
                EternalLocalization.ConfigText("Thor's window has \"Thor's counsel\": this mod's advice (inside a dungeon, when it fades, maps, the Corrupted Stones). Hugin never speaks about this mod."));
            // StoneToCliff defaults to false, and TryRockFace does nothing unless it is on, so by
            // default no hill or rock face is built.
            StoneToCliff = cfg.Bind("Thor", "StoneToCliff", false,
                EternalLocalization.ConfigText("Safety: disabled by default. Existing Stones of Sveigoir are never relocated automatically. New Stone placement may still choose a cliff when first created."));
            
            StoneRockFace = cfg.Bind("Thor", "StoneRockFace", true,
                EternalLocalization.ConfigText("A rock cliff (a model fitted to the ground, not an edit of the terrain) stands around Thor's Stone of Sveigoir, with the Stone set into it and its top running back into the hillside. Needs StoneToCliff. Off: the Stone stands as it is."));
            FreeRepair = cfg.Bind("Thor", "FreeRepair", true,
                EternalLocalization.ConfigText("Talking to Thor offers \"Mend my gear\": every worn or damaged item you carry (worn or in your bag) is repaired to full, for free."));
            
            ThorAngelic.Apply(cfg);
            
            StoneHill = cfg.Bind("Thor", "StoneHill", true,
                EternalLocalization.ConfigText("The world's own ground (with its grass) is raised behind and over the rock cliff of Thor's Stone and slopes down into the land around it, so the cliff is the front of a hill instead of a bare rock slab. Made once per Stone with the game's terrain operations (saved in the world, like a hoe's work); the ground is only raised, never dug, and never in front of the cliff. The cliff round the doorway keeps its full height; the game lets ground rise at most 8 m, so a taller cliff's rocky top shows above the grass. Needs StoneRockFace. Turning it off later does not lower ground already raised."));
            AtStones = cfg.Bind("Thor", "AtCorruptedStones", false,
                EternalLocalization.ConfigText("Thor appears above Corrupted Stones of Sveigðir while they are awakened, silent, and flies back to the spawn when the fight is over."));
            Hover = cfg.Bind("Thor", "FloatHeight", 0.45f, new ConfigDescription(
                EternalLocalization.ConfigText("How far above the ground he floats (metres): enough to see, low enough to talk to him."),
                new AcceptableValueRange<float>(0f, 1.5f)));
            // A stored height of 0.25 or 0.4 is rewritten to 0.45 at every start; Approximately
            // absorbs rounding from the text file, so those two exact heights cannot be kept.
            if (Mathf.Approximately(Hover.Value, 0.25f) || Mathf.Approximately(Hover.Value, 0.4f)) Hover.Value = 0.45f;
            try
            {
                // Drops the retired HoverHeight key from the orphan store in the same way.
                var orphans = Traverse.Create(cfg).Property("OrphanedEntries").GetValue() as System.Collections.IDictionary;
                orphans?.Remove(new ConfigDefinition("Thor", "HoverHeight"));
            }
            catch { }
            StoneHeight = cfg.Bind("Thor", "HeightAboveStones", 7f, new ConfigDescription(
                EternalLocalization.ConfigText("How high above awakened Corrupted Stones of Sveigðir he floats (metres)."),
                new AcceptableValueRange<float>(0f, 40f)));
            // Saved under the key Place; AcceptableValueList limits it to four names, and Tick
            // compares them ignoring case.
            StandAt = cfg.Bind("Thor", "Place", "SveigdirStone",
                new ConfigDescription(EternalLocalization.ConfigText("Where he waits. SveigdirStone (default) = just outside his Stone of Sveigoir, to the right of its door (until the Stone is made for a new world he waits at the spawn, and moves to it once it stands). At the Sacrificial Stones in the Meadows (the stone circle at the world's spawn): QueenFader = between the Queen's and Fader's sacrificial stones; Stones = in the middle of the circle (StonesOffset moves him from there); Vegvisir = in front of the Eikthyr vegvisir."),
                    new AcceptableValueList<string>("SveigdirStone", "QueenFader", "Stones", "Vegvisir")));
            try
            {
                var orphans = Traverse.Create(cfg).Property("OrphanedEntries").GetValue() as System.Collections.IDictionary;
                // The StandAt and WaitAt keys are dropped from the orphan store.
                if (orphans != null) { orphans.Remove(new ConfigDefinition("Thor", "StandAt")); orphans.Remove(new ConfigDefinition("Thor", "WaitAt")); }
            }
            catch { }
            VegvisirDistance = cfg.Bind("Thor", "VegvisirDistance", 3f, new ConfigDescription(
                EternalLocalization.ConfigText("How far in front of the Eikthyr vegvisir he floats (metres)."),
                new AcceptableValueRange<float>(1f, 20f)));
            // Added to _spawn only when no other place applies, which includes SveigdirStone
            // before its Stone is known.
            SpawnOffset = cfg.Bind("Thor", "StonesOffset", Vector3.zero, EternalLocalization.ConfigText("WaitAt = Stones: where he floats, from the middle of the Sacrificial Stones (x = east, z = north, metres; 0,0,0 = the very middle)."));
            Weapon = cfg.Bind("Thor", "Weapon", "auto",
                EternalLocalization.ConfigText("His weapon (an item's prefab name). auto = a hammer: Mjölnir or a Thunderblood sledge if a mod has one, else the Demolisher or the iron sledge; failing those, the Nord greataxe, else the battleaxe."));
            Shield = cfg.Bind("Thor", "Shield", "", EternalLocalization.ConfigText("A shield in his left hand (an item's prefab name; empty = none, a sledge takes both hands)."));
            Helmet = cfg.Bind("Thor", "Helmet", "none",
                EternalLocalization.ConfigText("none = bare-headed (default: he is no king); auto = the Crown of Valheim (found by its name); or a helmet's prefab name."));
            // A stored auto is turned into none at start, so Item's helmet branch runs only if the
            // value is set to auto later in the session.
            if ((Helmet.Value ?? "").Trim().Equals("auto", StringComparison.OrdinalIgnoreCase)) Helmet.Value = "none";
            Chest = cfg.Bind("Thor", "Chest", "auto",
                EternalLocalization.ConfigText("auto = the carapace breastplate; or an item's prefab name."));
            Legs = cfg.Bind("Thor", "Legs", "auto",
                EternalLocalization.ConfigText("auto = the carapace greaves; or an item's prefab name."));
            Cape = cfg.Bind("Thor", "Cape", "CapeLinen", EternalLocalization.ConfigText("A cape (an item's prefab name; none = no cape). The linen cape by default."));
            // Only an empty value falls back to the linen cape; none is kept as written.
            if ((Cape.Value ?? "").Trim().Length == 0) Cape.Value = "CapeLinen";
            CapeColor = cfg.Bind("Thor", "CapeColor", "#B3141A", EternalLocalization.ConfigText("The colour his cape is dyed (red). Empty = the cape's own colour."));
            Hair = cfg.Bind("Thor", "HairStyle", "Hair6",
                EternalLocalization.ConfigText("His hair: a hair's prefab name (Hair1 ...; the log lists them); auto = the game's longest long hair."));
            // auto is rewritten to Hair6 at start, so Item's hair branch runs only if auto is set
            // later in the session.
            if (Hair.Value.Equals("auto", StringComparison.OrdinalIgnoreCase)) Hair.Value = "Hair6";
            Beard = cfg.Bind("Thor", "BeardStyle", "auto",
                EternalLocalization.ConfigText("His beard: auto = the game's longest long beard; or a beard's prefab name (Beard1 ...; the log lists them)."));
            HairColour = cfg.Bind("Thor", "HairColor", "#B5481C", EternalLocalization.ConfigText("The colour of his hair and beard (red, like the god of the myths)."));
            // Only this exact colour is replaced by the red default; any other value is kept.
            if (string.Equals(HairColour.Value, "#E8C872", StringComparison.OrdinalIgnoreCase)) HairColour.Value = "#B5481C";
            try
            {
                var orphans = Traverse.Create(cfg).Property("OrphanedEntries").GetValue() as System.Collections.IDictionary;
                // Retired Hair, Beard and HairColour keys are dropped, since these settings are
                // bound under HairStyle, BeardStyle and HairColor.
                orphans?.Remove(new ConfigDefinition("Thor", "Hair"));
                orphans?.Remove(new ConfigDefinition("Thor", "Beard"));
                orphans?.Remove(new ConfigDefinition("Thor", "HairColour"));
            }
            catch { }
            ThorLines.Ensure();
        }

        /// <summary>
        /// Does its work at most once per Jit.Of(0.5f) interval. Each run finds the spawn and picks
        /// the waiting target, then makes, moves or removes the figure there. It updates the
        /// figure's pin and lets StoneTick run, then handles the figure over Corrupted Stones.
        /// </summary>
        public static void Tick()
        {
            if (Time.time < _next) return;
            // _next is advanced before the work, so after an exception below the next try still
            // waits a full interval.
            _next = Time.time + Jit.Of(0.5f);
            try
            {
                Player player = Player.m_localPlayer;
                // Without a player, scene or ObjectDB, or with Thor off, both figures are
                // destroyed so none lingers after leaving a world; the next valid run makes them
                // again.
                if (!Enabled.Value || player == null || ZNetScene.instance == null || ObjectDB.instance == null)
                {
                    if (_atSpawn != null) { UnityEngine.Object.Destroy(_atSpawn.gameObject); _atSpawn = null; }
                    if (_atStones != null) { UnityEngine.Object.Destroy(_atStones.gameObject); _atStones = null; }
                    return;
                }
                Vector3 me = player.transform.position;

                // Retries every Jit.Of(3f) until found; once known, the spawn is not looked up
                // again in this session.
                if (!_spawnKnown && Time.time >= _spawnLook)
                {
                    _spawnLook = Time.time + Jit.Of(3f);
                    _spawnKnown = FindSpawn(out _spawn);
                    if (_spawnKnown) BrareViaPlugin.Log.LogInfo(
                        $"Thor: the Sacrificial Stones found ({_spawn.x:0}, {_spawn.z:0}).");
                }
                bool wantVeg = string.Equals(StandAt.Value, "Vegvisir", StringComparison.OrdinalIgnoreCase);
                // Called only for its side effect of filling _vegKnown, _vegAt and _vegFwd; its
                // return value is ignored.
                if (wantVeg) EikthyrVegvisir();
                bool vegHere = wantVeg && _vegKnown;
                // With the Sacrificial Stones not found, the vegvisir's position becomes _spawn,
                // so the later checks and the fly-away point have a place.
                if (vegHere && !_spawnKnown) { _spawn = _vegAt; _spawnKnown = true; }
                bool wantPair = string.Equals(StandAt.Value, "QueenFader", StringComparison.OrdinalIgnoreCase);
                bool wantOwn = string.Equals(StandAt.Value, "SveigdirStone", StringComparison.OrdinalIgnoreCase);
                // Called every run while Place is SveigdirStone, so _stoneSpot follows the Stone's
                // current transform.
                if (wantOwn) FindStone();
                bool ownHere = wantOwn && _stoneKnown;
                if (wantPair && _spawnKnown && !_pairKnown)
                {
                    // Look for the pair only while the player is near the circle.
                    if (new Vector2(_spawn.x - me.x, _spawn.z - me.z).magnitude < 150f) QueenFader();
                }
                bool pairHere = wantPair && _pairKnown;
                // Placing waits while QueenFader is chosen but the pair is neither found nor given
                // up. Example: Place = QueenFader, pair not yet seen: no figure. After four empty
                // searches _pairGaveUp is set and he appears at _spawn + StonesOffset, moving to
                // the pair if it is found later.
                bool wantCircle = ownHere || !wantPair || _pairKnown || _pairGaveUp;
                if ((_spawnKnown || ownHere) && wantCircle)
                {
                    // Priority: own Stone spot, the pair's point, VegvisirDistance metres along
                    // the vegvisir's flat facing, then the circle's middle plus StonesOffset.
                    // SveigdirStone with no Stone known falls through to the last.
                    Vector3 target = ownHere ? _stoneSpot : pairHere ? _pairAt :
                        vegHere ? _vegAt + _vegFwd * VegvisirDistance.Value : _spawn + SpawnOffset.Value;
                    // Horizontal distance only; height differences are ignored.
                    float away = new Vector2(target.x - me.x, target.z - me.z).magnitude;
                    float gy;
                    // Made within 120 m and destroyed beyond 200 m; between the two the figure is
                    // left as it is, so walking along one boundary doesn't make and destroy it
                    // repeatedly. It appears only where Ground finds a surface.
                    if (_atSpawn == null && away < 120f && Ground(target, out gy))
                    {
                        _atSpawn = ThorBody.Make(new Vector3(target.x, gy + Hover.Value, target.z), true);
                        if (_atSpawn != null) BrareViaPlugin.Log.LogInfo(
                            $"Thor: waits {(ownHere ? "by his Stone of Sveigoir, right of its door" : pairHere ? "between the Queen's and Fader's sacrificial stones" : vegHere ? "by the Eikthyr vegvisir" : "in the middle of the Sacrificial Stones")} ({target.x:0}, {target.z:0}).");
                    }
                    else if (_atSpawn != null && away > 200f)
                    {
                        UnityEngine.Object.Destroy(_atSpawn.gameObject);
                        _atSpawn = null;
                    }
                    else if (_atSpawn != null && !_atSpawn.Leaving && GroundCached(target, out gy))
                        _atSpawn.Home = new Vector3(target.x, gy + Hover.Value, target.z);
                    // Runs every tick so the pin follows the target and reacts to ShowOnMap being
                    // changed.
                    MapPin(target);
                }
                // StoneTick runs only while the waiting figure exists and isn't leaving, so the
                // player came within 120 m and hasn't gone past 200 m.
                if (StoneAtSpawn && _atSpawn != null && !_atSpawn.Leaving)
                    StoneTick(_atSpawn);

                if (AtStones.Value)
                {
                    // True when the figure over the stones is more than 300 m from the player,
                    // horizontally.
                    bool watchedNear = _atStones != null && new Vector2(_atStones.transform.position.x - me.x, _atStones.transform.position.z - me.z).magnitude > 300f;
                    // The first test is true even for a destroyed stone; the stone is then
                    // released if destroyed, asleep, disabled, or the figure is that far off.
                    if ((object)_watching != null && ((_watching == null || !_watching.IsAwake || !_watching.isActiveAndEnabled) || watchedNear))
                    {
                        // He flies to the spawn if known, else 500 m north of where he is; the
                        // reference is dropped at once, leaving the flight to ThorBody.
                        if (_atStones != null) { _atStones.FlyAway(_spawnKnown ? _spawn : _atStones.transform.position + Vector3.forward * 500f); _atStones = null; }
                        _watching = null;
                    }
                    // Only one stone is watched: the first awake one in CorruptedStone.Loaded
                    // within 150 m, with Thor placed StoneHeight metres above it.
                    if (_watching == null)
                        foreach (CorruptedStone c in CorruptedStone.Loaded)
                        {
                            if (c == null || !c.IsAwake) continue;
                            Vector3 p = c.transform.position;
                            if (new Vector2(p.x - me.x, p.z - me.z).magnitude > 150f) continue;
                            _watching = c;
                            _atStones = ThorBody.Make(p + Vector3.up * StoneHeight.Value, false);
                            if (_atStones != null) BrareViaPlugin.Log.LogInfo("Thor: appears above the awakened Corrupted Stones.");
                            break;
                        }
                }
                else if (_atStones != null || (object)_watching != null)
                {
                    // With AtCorruptedStones turned off mid-session, a present figure is sent away
                    // the same way and the watched stone released.
                    if (_atStones != null) { _atStones.FlyAway(_spawnKnown ? _spawn : _atStones.transform.position + Vector3.forward * 500f); _atStones = null; }
                    _watching = null;
                }
            }
            catch (Exception e)
            {
                // Later exceptions are swallowed without a log; the work is retried after the next
                // interval.
                if (!_told) { _told = true; BrareViaPlugin.Log.LogWarning("Thor: " + e); }
            }
        }

        /// <summary>
        /// Keeps one pin at the target. It removes the pin when unwanted or when the target has
        /// moved more than 1 m (squared distance over 1). It then adds a pin through the reflected
        /// AddPin and keeps its icon set.
        /// </summary>
        private static void MapPin(Vector3 at)
        {
            Minimap map = Minimap.instance;
            if (map == null) return;
            bool want = ShowOnMap.Value && Enabled.Value;
            if (_pin != null && (!want || new Vector2(_pin.m_pos.x - at.x, _pin.m_pos.z - at.z).sqrMagnitude > 1f))
            {
                try { map.RemovePin(_pin); } catch { }
                _pin = null;
            }
            if (!want) return;
            if (_pin == null)
            {
                // The search runs once; if it fails, _addPin stays null and MapPin returns early
                // from then on, unless StoneMapPin's own search finds the overload.
                if (!_addLooked)
                {
                    _addLooked = true;
                    // The AddPin overload that starts with position, type, name and two
                    // flags; anything past the fifth is filled by its default.
                    _addPin = HarmonyLib.AccessTools.GetDeclaredMethods(typeof(Minimap))
                        .Where(m => m.Name == "AddPin" && m.ReturnType == typeof(Minimap.PinData))
                        .FirstOrDefault(m =>
                        {
                            ParameterInfo[] p = m.GetParameters();
                            return p.Length >= 5 && p[0].ParameterType == typeof(Vector3)
                                && p[1].ParameterType == typeof(Minimap.PinType)
                                && p[2].ParameterType == typeof(string)
                                && p[3].ParameterType == typeof(bool)
                                && p[4].ParameterType == typeof(bool);
                        });
                }
                if (_addPin == null) return;
                ParameterInfo[] pp = _addPin.GetParameters();
                // Parameters after the fifth get their declared default, else a zeroed value type,
                // else null, so any number of extra parameters is filled.
                var args = new object[pp.Length];
                args[0] = at;
                args[1] = Minimap.PinType.Icon3;
                args[2] = ThorLines.Name;
                args[3] = false;
                args[4] = false;
                for (int i = 5; i < pp.Length; i++)
                    args[i] = pp[i].HasDefaultValue ? pp[i].DefaultValue
                        : pp[i].ParameterType.IsValueType ? Activator.CreateInstance(pp[i].ParameterType) : null;
                // A failed call leaves _pin null, so the next tick tries again.
                try { _pin = _addPin.Invoke(map, args) as Minimap.PinData; }
                catch { _pin = null; }
                if (_pin != null) BrareViaPlugin.Log.LogInfo(
                    $"Thor: on the map at ({at.x:0}, {at.z:0}).");
            }
            if (_pin == null) return;
            Sprite icon = PinIcon();
            // The icon is put on the pin data and, through its m_iconElement image, on the pin
            // already drawn; each is written only when it differs.
            if (icon != null && _pin.m_icon != icon) _pin.m_icon = icon;
            Image im = Fast.Field<Image>(_pin, "m_iconElement");
            if (im != null && icon != null && im.sprite != icon) im.sprite = icon;
        }

        /// <summary>
        /// Built once and cached: the embedded Eternal.thor_icon.png if it loads, otherwise a drawn
        /// 64 by 64 helmet.
        /// </summary>
        private static Sprite PinIcon()
        {
            bool InBox(int cx, int cy, int x0, int y0, int x1, int y1)
            {
                // Inclusive bounds on both axes.
                return cx >= x0 && cx <= x1 && cy >= y0 && cy <= y1;
            }
            if (_pinIcon != null) return _pinIcon;
            try
            {
                using (Stream s = typeof(Thor).Assembly.GetManifestResourceStream(
                    "Eternal.thor_icon.png"))
                {
                    if (s != null)
                    {
                        byte[] b = new byte[s.Length];
                        int n = 0;
                        // Stream.Read may return fewer bytes than asked, so reading loops until
                        // the buffer is full or the stream ends.
                        while (n < b.Length)
                        {
                            int k = s.Read(b, n, b.Length - n);
                            if (k <= 0) break;
                            n += k;
                        }
                        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                        tex.filterMode = FilterMode.Trilinear;
                        tex.wrapMode = TextureWrapMode.Clamp;
                        // If LoadPicture fails or the resource is missing, control falls through
                        // to the drawn picture.
                        if (InventoryLook.LoadPicture(tex, b, false))
                        {
                            tex.filterMode = FilterMode.Trilinear;
                            _pinIcon = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                                new Vector2(0.5f, 0.5f), 100f);
                            _pinIcon.name = "ED_thor_pin";
                            return _pinIcon;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Thor: his map picture: " + e.Message);
            }
            // The drawn fallback: a horned helmet in the map pin's own palette.
            var px = new bool[64, 64];
            // First pass builds a mask: a disc of radius 7.5 pixels (56.25 is 7.5 squared) centred
            // at (32, 46), joined with axis-aligned boxes.
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float dx = x - 32f, dy = y - 46f;
                    bool dome = dx * dx + dy * dy <= 56.25f;
                    bool band = InBox(x, y, 25, 53, 39, 55)
                        || InBox(x, y, 25, 55, 27, 60)
                        || InBox(x, y, 31, 55, 33, 62)
                        || InBox(x, y, 37, 55, 39, 60);
                    bool face = InBox(x, y, 23, 20, 41, 37);
                    bool brow = InBox(x, y, 15, 31, 49, 37);
                    bool hornsR = InBox(x, y, 15, 16, 20, 35) || InBox(x, y, 44, 16, 49, 35);
                    bool hornsU = InBox(x, y, 24, 2, 30, 21) || InBox(x, y, 34, 2, 40, 21);
                    px[x, y] = dome || band || face || brow || hornsR || hornsU;
                }
            var tex2 = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex2.filterMode = FilterMode.Bilinear;
            tex2.wrapMode = TextureWrapMode.Clamp;
            Color ink = new Color(0.95f, 0.8f, 0.42f, 1f);
            Color rim = new Color(0.18f, 0.11f, 0.04f, 1f);
            // Second pass: mask pixels take the ink colour, other pixels within two pixels in x
            // and y of the mask take the rim colour, and the rest stay transparent, giving a
            // 2-pixel outline.
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    Color c = new Color(0, 0, 0, 0);
                    if (px[x, y]) c = ink;
                    else
                        for (int dy2 = -2; dy2 <= 2 && c.a == 0f; dy2++)
                            for (int dx2 = -2; dx2 <= 2; dx2++)
                            {
                                // The inner break leaves the x loop and the c.a == 0f test stops
                                // the y loop, so scanning ends at the first mask neighbour found.
                                int nx = x + dx2, ny = y + dy2;
                                if (nx >= 0 && ny >= 0 && nx < 64 && ny < 64 && px[nx, ny])
                                {
                                    c = rim;
                                    break;
                                }
                            }
                    tex2.SetPixel(x, y, c);
                }
            // Apply uploads the SetPixel changes; without it the sprite would show the texture's
            // earlier contents.
            tex2.Apply();
            _pinIcon = Sprite.Create(tex2, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
            _pinIcon.name = "ED_thor_pin";
            return _pinIcon;
        }

        /// <summary>
        /// The Stone's GameObject, or null when none is known or it has been destroyed.
        /// </summary>
        internal static GameObject Stone { get { return _stone == null ? null : _stone.gameObject; } }

        /// <summary>
        /// Sets every durability-using item in the inventory that is below its maximum to full, and
        /// returns how many changed; 0 for a null player. Example: 99.995 of 100 counts as full
        /// within the 0.01 tolerance and is skipped.
        /// </summary>
        internal static int RepairAll(Player p)
        {
            if (p == null) return 0;
            int n = 0;
            try
            {
                // Only items which use durability are mended; the rest are untouched.
                foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                {
                    if (it == null || it.m_shared == null || !it.m_shared.m_useDurability)
                        continue;
                    float max = it.GetMaxDurability();
                    if (it.m_durability >= max - 0.01f) continue;
                    it.m_durability = max;
                    n++;
                }
                if (n > 0)
                {
                    // Inventory.Changed is invoked by reflection only when something was mended;
                    // its failure is ignored so the count is still returned.
                    try { System.Reflection.MethodInfo changed = HarmonyLib.AccessTools.Method(typeof(Inventory), "Changed");
                        changed?.Invoke(p.GetInventory(), null); } catch { }
                    AutoEquip.CheckSoon();
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Thor: mending gear: " + e.Message); }
            return n;
        }

        /// <summary>
        /// With a Stone known, only refreshes the waiting spot, so a moved Stone moves Thor.
        /// Otherwise it scans every EndlessPortalTag each Jit.Of(4f) for one whose valid ZDO holds
        /// ed_thor = true. It then resets the rock-face attempts for that Stone and protects it.
        /// </summary>
        private static void FindStone()
        {
            if (_stone != null) { Remember(_stone.transform); return; }
            if (Time.time < _stoneFindAt) return;
            _stoneFindAt = Time.time + Jit.Of(4f);
            foreach (EndlessPortalTag t in EndlessPortalTag.All())
            {
                ZNetView nv = t != null ? t.GetComponent<ZNetView>() : null;
                ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                if (z == null || !z.GetBool("ed_thor", false)) continue;
                _stone = t;
                _faceTries = 0;
                Protect(t.gameObject);
                Remember(t.transform);
                return;
            }
        }

        private static void Remember(Transform stone)
        {
            // Model scale is clamped to at least 0.1, and is 1 when the setting isn't bound.
            float scale = BrareViaPlugin.PortalModelScale != null
                ? Mathf.Max(0.1f, BrareViaPlugin.PortalModelScale.Value) : 1f;
            // Local offset scaled with the model: at scale 1, 3.4 m along the Stone's -x and 3 m
            // along its +z, turned into a world point.
            Vector3 spot = stone.TransformPoint(new Vector3(-3.4f * scale, 0f, 3f * scale));
            // Updated and logged only on first sight or a move of more than 0.5 m (0.25 squared),
            // so small shifts don't fill the log.
            if (!_stoneKnown || (spot - _stoneSpot).sqrMagnitude > 0.25f)
            {
                _stoneSpot = spot;
                _stoneKnown = true;
                BrareViaPlugin.Log.LogInfo(string.Format(
                    "Thor: his Stone of Sveigoir is at ({0:0}, {1:0}); he waits right of its door.",
                    stone.position.x, stone.position.z));
            }
        }

        /// <summary>
        /// A known Stone is only maintained. Otherwise a marked Stone is sought, then an existing
        /// one adopted, and only after 6 seconds is a new one built. Called from Tick only while
        /// the waiting figure is present.
        /// </summary>
        private static void StoneTick(ThorBody thor)
        {
            // Set on the first call and never reset, so the 6-second wait counts once per session.
            if (_nearSince < 0f) _nearSince = Time.time;
            if (_stone != null)
            {
                // Runs every tick while the Stone is known: re-protects (nothing new after the
                // first time for the same object), calls EndlessPortal.ApplyToExisting and tries
                // the hill and rock face.
                Protect(_stone.gameObject);
                EndlessPortal.ApplyToExisting();
                TryRockFace();
                return;
            }
            if (Time.time < _stoneLook) return;
            _stoneLook = Time.time + Jit.Of(2f);
            foreach (EndlessPortalTag t in EndlessPortalTag.All())
            {
                ZNetView nv = t != null ? t.GetComponent<ZNetView>() : null;
                ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                if (z == null || !z.GetBool("ed_thor", false)) continue;
                _stone = t;
                _faceTries = 0;
                Protect(t.gameObject);
                // A pin failure is ignored here; the Stone is still taken as his.
                try { StoneMapPin(t.transform.position); } catch { }
                BrareViaPlugin.Log.LogInfo("Thor: his Stone of Sveigoir found.");
                return;
            }
            // An existing stone in the world is adopted rather than a second one built.
            if (StoneCleanup.AdoptExistingStoneAsThor()) return;
            // The six seconds from the first StoneTick give the scans above time before a new
            // Stone is made.
            if (Time.time - _nearSince < 6f) return;
            // A set StoneKey with no marked Stone found is cleared before building, and set again
            // once the new Stone exists.
            if (EndlessReset.KeysPublic().Any(k => string.Equals(k, StoneKey, StringComparison.OrdinalIgnoreCase)))
            {
                EndlessReset.ClearKeyPublic(StoneKey);
                BrareViaPlugin.Log.LogInfo("Thor: cleared stale stone key; no existing Stone ZDO was found.");
            }
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("stonerift") : null;
            // Without the stonerift prefab nothing is built; the attempt repeats after the next
            // scan interval.
            if (prefab == null) return;
            Vector3 place;
            Quaternion rot;
            // The cliff search is centred on Thor's Home, which at this point is the current
            // waiting spot.
            bool onCliff = FindMountainCliffNearSpawn(thor.Home, out place, out rot);
            if (!onCliff)
            {
                // No cliff: 30 m north of the ground point under Thor, dropped onto the ground
                // when found, facing north.
                place = thor.Home - Vector3.up * Hover.Value + Vector3.forward * 30f;
                float gy;
                if (Ground(place, out gy)) place.y = gy;
                rot = Quaternion.identity;
                BrareViaPlugin.Log.LogWarning("Thor: no suitable mountain cliff near spawn; stone placed on flat ground instead.");
            }
            GameObject go = UnityEngine.Object.Instantiate(prefab, place, rot);
            ZNetView nvNew = go.GetComponent<ZNetView>();
            // ed_thor is what FindStone and StoneTick look for and ed_cliff what TryRockFace
            // requires; both are set only with a valid ZNetView.
            if (nvNew != null && nvNew.IsValid())
            {
                nvNew.GetZDO().Set("ed_thor", true);
                if (onCliff) nvNew.GetZDO().Set("ed_cliff", true);
            }
            // StoneKey is set on every build.
            EndlessReset.SetKeyPublic(StoneKey);
            _stone = go.GetComponent<EndlessPortalTag>();
            Protect(go);
            try { StoneMapPin(place); } catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Stone map pin: " + e.Message);
            }
            BrareViaPlugin.Log.LogInfo(string.Format(
                "Thor: his Stone of Sveigoir made against a mountain cliff at ({0:0}, {1:0}, {2:0}).",
                place.x, place.y, place.z));
        }

        // The hill and rock cliff around his Stone, when it was placed on a cliff.
        private static void TryRockFace()
        {
            // Needs both StoneRockFace and StoneToCliff on, and StoneToCliff defaults to off.
            if (StoneRockFace == null || !StoneRockFace.Value || StoneToCliff == null || !StoneToCliff.Value) return;
            // At most six attempts per Stone, each at least Jit.Of(4f) apart; setting 99 after a
            // built rock face ends them.
            if (_faceTries >= 6 || Time.time < _faceNext || _stone == null) return;
            var nv = _stone.GetComponent<ZNetView>();
            ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (z == null) return;
            // Only Stones built against a cliff (ed_cliff) get a hill and rock face.
            if (!z.GetBool("ed_cliff", false)) return;
            _faceNext = Time.time + Jit.Of(4f);
            // The hill is made first.
            if (!ThorHill.Ensure(_stone.transform, nv, _faceTries >= 3))
            {
                // A failed hill uses up an attempt and the rock face waits; ThorHill.Ensure gets
                // false as its third argument for attempts 0 to 2 and true for 3 to 5.
                _faceTries++;
                return;
            }
            _faceTries++;
            // A built rock face sets the counter to 99; a failed one leaves the attempt counted,
            // so the hill is ensured again next time.
            if (RockFace.TryBuild(_stone.transform, ZNetScene.instance)) _faceTries = 99;
        }

        /// <summary>
        /// Samples terrain on rings around the given point and scores steep, high faces turned
        /// toward it. Returns false, with pos at the point and rot at identity, when the best score
        /// is under 30.
        /// </summary>
        private static bool FindMountainCliffNearSpawn(Vector3 spawn, out Vector3 pos, out Quaternion rot)
        {
            pos = spawn;
            rot = Quaternion.identity;
            int mask = LayerMask.GetMask("terrain");
            float best = float.MinValue;
            Vector3 bestPoint = spawn;
            Vector3 bestNormal = Vector3.up;
            // Rings run 35, 53, up to 269 m, fourteen in all; each has at least 12 samples, rising
            // with radius: 12 at 35 m, 94 at 269 m.
            for (float ring = 35f; ring <= 280f; ring += 18f)
            {
                int steps = Mathf.Max(12, (int)(ring * 0.35f));
                for (int i = 0; i < steps; i++)
                {
                    float a = (float)i / steps * Mathf.PI * 2f;
                    // Each ray starts 80 m above the centre's height and reaches 250 m down,
                    // hitting only the terrain layer.
                    Vector3 probe = spawn + new Vector3(Mathf.Cos(a) * ring, 80f, Mathf.Sin(a) * ring);
                    RaycastHit hit;
                    if (!Physics.Raycast(probe, Vector3.down, out hit, 250f, mask)) continue;
                    Vector3 n = hit.normal;
                    float slope = Vector3.Angle(n, Vector3.up);
                    if (slope < 28f) continue; // not steep enough to read as a mountain face
                    // A world height below 8 m is rejected, whatever the centre's height.
                    if (hit.point.y < 8f) continue; // too low to be a mountain
                    Vector3 fromSpawn = hit.point - spawn;
                    fromSpawn.y = 0f;
                    // Guards a hit right at the centre, whose horizontal direction would be zero.
                    if (fromSpawn.sqrMagnitude < 1f) fromSpawn = Vector3.forward;
                    fromSpawn.Normalize();
                    Vector3 faceOut = n;
                    faceOut.y = 0f;
                    // A nearly flat normal has no horizontal facing, so the sample is skipped.
                    if (faceOut.sqrMagnitude < 0.01f) continue;
                    faceOut.Normalize();
                    float align = Vector3.Dot(faceOut, fromSpawn);
                    if (align < -0.15f) continue; // face turned away from the spawn
                    float dist = new Vector2(hit.point.x - spawn.x, hit.point.z - spawn.z).magnitude;
                    // Example: slope 40°, height 30 m, distance 100 m, facing straight at the
                    // centre (align 1): 56 + 10.5 - 12 + 25 = 79.5.
                    float score = slope * 1.4f + hit.point.y * 0.35f - dist * 0.12f + align * 25f;
                    if (score > best)
                    {
                        best = score;
                        bestPoint = hit.point;
                        bestNormal = n;
                    }
                }
                // Once a ring beyond 80 m finishes with a best score over 55, farther rings are
                // skipped.
                if (best > 55f && ring > 80f) break;
            }
            if (best < 30f) return false;
            Vector3 outward = bestNormal;
            outward.y = 0f;
            if (outward.sqrMagnitude < 0.01f) outward = Vector3.forward;
            outward.Normalize();
            // The Stone stands 0.6 m out from the face; its height comes from ground 1.2 m further
            // out (1.8 m from the hit), sunk 0.05 m, or from the hit's height if that ray misses.
            pos = bestPoint + outward * 0.6f;
            Vector3 probeDown = pos + outward * 1.2f;
            pos.y = bestPoint.y;
            RaycastHit dHit;
            if (Physics.Raycast(new Vector3(probeDown.x, probeDown.y + 100f, probeDown.z), Vector3.down, out dHit, 300f, mask))
                pos.y = dHit.point.y - 0.05f;
            // The Stone faces out of the cliff along the flattened normal.
            rot = Quaternion.LookRotation(outward, Vector3.up);
            return true;
        }

        /// <summary>
        /// Replaces any earlier Stone pin with one named Stone of Sveigoir at the point, carrying
        /// EndlessPortal's own icon. Unlike MapPin, it repeats the AddPin search whenever _addPin
        /// is null.
        /// </summary>
        private static void StoneMapPin(Vector3 at)
        {
            Minimap map = Minimap.instance;
            if (map == null) return;
            if (_stonePin != null) { try { map.RemovePin(_stonePin); } catch { } _stonePin = null; }
            if (_addPin == null)
            {
                _addLooked = true;
                _addPin = HarmonyLib.AccessTools.GetDeclaredMethods(typeof(Minimap))
                    .Where(m => m.Name == "AddPin" && m.ReturnType == typeof(Minimap.PinData))
                    .FirstOrDefault(m =>
                    {
                        ParameterInfo[] p = m.GetParameters();
                        return p.Length >= 5 && p[0].ParameterType == typeof(Vector3)
                            && p[1].ParameterType == typeof(Minimap.PinType)
                            && p[2].ParameterType == typeof(string)
                            && p[3].ParameterType == typeof(bool)
                            && p[4].ParameterType == typeof(bool);
                    });
            }
            if (_addPin == null) return;
            ParameterInfo[] pp = _addPin.GetParameters();
            var args = new object[pp.Length];
            args[0] = at;
            args[1] = Minimap.PinType.Icon3;
            args[2] = "Stone of Sveigoir";
            args[3] = false;
            args[4] = false;
            // Extra parameters are filled as in MapPin: default value, else zeroed value type,
            // else null.
            for (int i = 5; i < pp.Length; i++)
                args[i] = pp[i].HasDefaultValue ? pp[i].DefaultValue
                    : pp[i].ParameterType.IsValueType ? Activator.CreateInstance(pp[i].ParameterType) : null;
            try { _stonePin = _addPin.Invoke(map, args) as Minimap.PinData; }
            catch { _stonePin = null; }
            if (_stonePin != null)
            {
                Sprite icon = EndlessPortal.OwnIconPublic();
                if (icon != null) _stonePin.m_icon = icon;
                // The icon also goes onto the pin's drawn image element, read through Fast.Field.
                Image im = Fast.Field<Image>(_stonePin, "m_iconElement");
                if (im != null && icon != null) im.sprite = icon;
                BrareViaPlugin.Log.LogInfo(string.Format(
                    "Stone of Sveigoir: map pin at ({0:0}, {1:0}).", at.x, at.z));
            }
        }
        /// <summary>
        /// Removes components whose type is named WearNTear from the object and its children,
        /// inactive ones included, and marks every Piece as not removable.
        /// </summary>
        private static void Protect(GameObject go)
        {
            if (go == null || !_protected.Add(go.GetInstanceID())) return;
            foreach (MonoBehaviour wnt in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (wnt != null && wnt.GetType().Name == "WearNTear") UnityEngine.Object.Destroy(wnt);
            }
            foreach (Piece p in go.GetComponentsInChildren<Piece>(true))
            {
                if (p != null) p.m_canBeRemoved = false;
            }
        }

        /// <summary>
        /// Returns at once while HandlesDungeons is false; past that, it needs a player, a figure
        /// and a known Stone before calling EndlessPortal.EnterViaThor.
        /// </summary>
        internal static void EnterDungeon(ThorBody thor)
        {
            if (!HandlesDungeons) return;
            Player player = Player.m_localPlayer;
            if (player == null || thor == null) return;
            if (_stone == null)
            {
                player.Message(MessageHud.MessageType.Center,
                    "Thor: \"Give me a moment, the way is not open yet.\"", 0, null);
                return;
            }
            // The ground point under him (Home minus Hover), 2.5 m along his flat facing, 0.5 m
            // up.
            Vector3 spot = thor.Home - Vector3.up * Hover.Value + Flat(thor.transform.forward) * 2.5f
                + Vector3.up * 0.5f;
            EndlessPortal.EnterViaThor(player, _stone.gameObject, spot);
        }

        // The Eikthyr vegvisir, found by its type name.
        private static Transform _veg;
        /// <summary>
        /// Type found by name on the first search and reused.
        /// </summary>
        private static Type _vegType;
        /// <summary>
        /// Next allowed search time; searches run every Jit.Of(3f) until one succeeds.
        /// </summary>
        private static float _vegLook;
        private static bool _vegKnown;
        /// <summary>
        /// Position and flat facing taken when found; _vegFwd starts as north.
        /// </summary>
        private static Vector3 _vegAt, _vegFwd = Vector3.forward;
        /// <summary>
        /// Returns the cached transform. Once a vegvisir has been found no new search runs, and
        /// null comes back if it is gone, while _vegAt keeps its last position.
        /// </summary>
        private static Transform EikthyrVegvisir()
        {
            if (_veg != null) return _veg;
            if (_vegKnown) return null;
            if (Time.time < _vegLook) return null;
            _vegLook = Time.time + Jit.Of(3f);
            try
            {
                // Tries the type names Vegvisit and Vegvisir; with neither, every MonoBehaviour
                // whose type name starts with Vegvis is scanned.
                if (_vegType == null)
                    _vegType = HarmonyLib.AccessTools.TypeByName("Vegvisit") ?? HarmonyLib.AccessTools.TypeByName("Vegvisir");
                foreach (Component c in _vegType != null
                    ? UnityEngine.Object.FindObjectsByType(_vegType, FindObjectsSortMode.None).OfType<Component>()
                    : UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)
                        .Where(m => m != null && m.GetType().Name.StartsWith("Vegvis", StringComparison.Ordinal))
                        .Cast<Component>())
                {
                    if (c == null) continue;
                    // Matches eikthyr, ignoring case, in the m_locationName field read through
                    // Fast.Field or in the object's name; the first match wins.
                    string loc = Fast.Field<string>(c, "m_locationName") ?? "";
                    if (loc.IndexOf("eikthyr", StringComparison.OrdinalIgnoreCase) < 0
                        && c.name.IndexOf("eikthyr", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    _veg = c.transform;
                    _vegAt = _veg.position;
                    _vegFwd = Flat(_veg.forward);
                    _vegKnown = true;
                    BrareViaPlugin.Log.LogInfo(string.Format(
                        "Thor: the Eikthyr vegvisir found ('{0}' at {1:0}, {2:0}).", c.name, _veg.position.x, _veg.position.z));
                    break;
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Thor: looking for the vegvisir: " + e.Message); }
            return _veg;
        }

        // The Queen's and Fader's sacrificial stones, recognised by their names and
        // the items their stands take, and a point between them, moved up to two
        // metres towards the spawn.
        private static bool _pairKnown;
        /// <summary>
        /// _pairGaveUp only lets Tick place Thor at the circle meanwhile; searching goes on while
        /// the pair is unknown.
        /// </summary>
        private static bool _pairGaveUp;
        private static Vector3 _pairAt;
        /// <summary>
        /// Next allowed search: every Jit.Of(8f), or Jit.Of(30f) after an exception.
        /// </summary>
        private static float _pairLook;
        /// <summary>
        /// Count of failed searches; the fourth sets _pairGaveUp and logs the stones seen.
        /// </summary>
        private static int _pairTries;
        /// <summary>
        /// Finds the two sacrificial stones among loaded BossStone objects and sets _pairAt between
        /// them. Tick calls it only while the player is within 150 m of the spawn.
        /// </summary>
        private static void QueenFader()
        {
            if (Time.time < _pairLook) return;
            _pairLook = Time.time + Jit.Of(8f);
            try
            {
                Type stoneType = HarmonyLib.AccessTools.TypeByName("BossStone");
                Type standType = HarmonyLib.AccessTools.TypeByName("ItemStand");
                Component queen = null, fader = null;
                var names = new List<string>();
                if (stoneType != null)
                    foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsByType(stoneType, FindObjectsSortMode.None))
                    {
                        var c = o as Component;
                        if (c == null) continue;
                        // Each stone's tag is its name plus the names of the items its ItemStand
                        // children accept, so a stone is recognised even when its own name doesn't
                        // say which it is.
                        string tag = c.name;
                        if (standType != null)
                            foreach (Component st in c.GetComponentsInChildren(standType, true))
                            {
                                System.Collections.IEnumerable list = Fast.Field<System.Collections.IEnumerable>(st, "m_supportedItems");
                                if (list != null) foreach (object s in list)
                                    {
                                        var so = s as Component;
                                        if (so != null) tag += " " + so.name;
                                    }
                            }
                        names.Add(tag);
                        // queen is tested first, so a tag holding both words counts as the
                        // Queen's; a later match overwrites an earlier one.
                        if (tag.IndexOf("queen", StringComparison.OrdinalIgnoreCase) >= 0) queen = c;
                        else if (tag.IndexOf("fader", StringComparison.OrdinalIgnoreCase) >= 0) fader = c;
                    }
                if (queen != null && fader != null)
                {
                    Vector3 mid = (queen.transform.position + fader.transform.position) * 0.5f;
                    Vector3 pull = _spawn - mid;
                    pull.y = 0f;
                    // Example: a midpoint 5 m from the spawn moves 2 m toward it, leaving 3 m; one
                    // 1.5 m away stays where it is.
                    if (pull.magnitude > 2f) mid += pull.normalized * 2f;
                    _pairAt = mid;
                    _pairKnown = true;
                    BrareViaPlugin.Log.LogInfo("Thor: the Queen's and Fader's sacrificial stones found ('" + queen.name + "', '" + fader.name + "').");
                }
                else if (++_pairTries == 4)
                {
                    // Only the fourth failure sets this and logs; later failures pass 4 and stay
                    // silent.
                    _pairGaveUp = true;
                    BrareViaPlugin.Log.LogInfo("Thor: the Queen's and Fader's sacrificial stones are not found yet; he waits in the middle of the circle until they are. Sacrificial stones seen: " + (names.Count > 0 ? string.Join(" | ", names.ToArray()) : "none"));
                }
            }
            catch (Exception e)
            {
                // An exception sets _pairGaveUp at once and delays the next search by Jit.Of(30f).
                _pairGaveUp = true;
                _pairLook = Time.time + Jit.Of(30f);
                BrareViaPlugin.Log.LogWarning("Thor: looking for the Queen's and Fader's stones: " + e.Message);
            }
        }

        /// <summary>
        /// Horizontal unit vector of v; near-vertical or zero vectors give north.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude > 0.001f ? v.normalized : Vector3.forward;
        }

        // The Sacrificial Stones (the StartTemple location) at the world's spawn.
        internal static bool FindSpawn(out Vector3 at)
        {
            // Tries three ways in order, returning at the first success:
            // ZoneSystem.FindClosestLocation for the StartTemple nearest the world origin, then
            // the location icons, then loaded Location objects. Each way's exceptions are ignored.
            at = Vector3.zero;
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return false;
            try
            {
                // Looked up with an out LocationInstance parameter; after Invoke the out value is
                // read back from args[2].
                MethodInfo closest = HarmonyLib.AccessTools.Method(typeof(ZoneSystem), "FindClosestLocation",
                    new[] { typeof(string), typeof(Vector3), typeof(ZoneSystem.LocationInstance).MakeByRefType() });
                if (closest != null)
                {
                    object[] args = { "StartTemple", Vector3.zero, null };
                    bool ok = (bool)closest.Invoke(zs, args);
                    if (ok && args[2] is ZoneSystem.LocationInstance li)
                    {
                        at = li.m_position;
                        return true;
                    }
                }
            }
            catch { }
            try
            {
                var icons = new Dictionary<Vector3, string>();
                // GetLocationIcons fills the dictionary with positions and location names; the
                // first StartTemple entry is taken.
                MethodInfo found = HarmonyLib.AccessTools.Method(typeof(ZoneSystem), "GetLocationIcons");
                found?.Invoke(zs, new object[] { icons });
                foreach (KeyValuePair<Vector3, string> kv in icons)
                {
                    if (kv.Value == "StartTemple") { at = kv.Key; return true; }
                }
            }
            catch { }
            try
            {
                // This last way finds the temple only when its object is loaded.
                Type loc = HarmonyLib.AccessTools.TypeByName("Location");
                if (loc != null)
                    foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsByType(loc, FindObjectsSortMode.None))
                    {
                        var c = o as Component;
                        if (c != null && c.name.StartsWith("StartTemple", StringComparison.OrdinalIgnoreCase)) { at = c.transform.position; return true; }
                    }
            }
            catch { }
            return false;
        }

        // The ground under a target, kept for 15 seconds while the target stays put.
        private static float _gcWhen = -100f;
        /// <summary>
        /// Last queried point, its ground height and whether ground was found; a miss is cached
        /// too.
        /// </summary>
        private static Vector3 _gcAt;
        private static float _gcY;
        private static bool _gcFound;
        /// <summary>
        /// Reuses the last answer for 15 seconds while the point stays within 0.1 m (0.01 squared);
        /// _gcWhen starts at -100, so the first call always casts.
        /// </summary>
        private static bool GroundCached(Vector3 at, out float y)
        {
            if (_gcWhen > 0f && Time.time - _gcWhen < 15f && (at - _gcAt).sqrMagnitude < 0.01f)
            {
                y = _gcY;
                return _gcFound;
            }
            _gcFound = Ground(at, out _gcY);
            _gcAt = at;
            _gcWhen = Time.time;
            y = _gcY;
            return _gcFound;
        }

        /// <summary>
        /// -1 until the layer mask is built on the first Ground call.
        /// </summary>
        private static int _groundMask = -1;
        /// <summary>
        /// Casts down from 200 m above the point through 600 m, to 400 m below, and takes the
        /// highest non-trigger hit not belonging to a ThorBody. Example: a roof at 12 over ground
        /// at 3 gives 12. With no hit, y stays at.y and false is returned.
        /// </summary>
        internal static bool Ground(Vector3 at, out float y)
        {
            y = at.y;
            if (_groundMask < 0) _groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            int mask = _groundMask;
            bool found = false;
            float best = float.MinValue;
            foreach (RaycastHit h in Physics.RaycastAll(at + Vector3.up * 200f, Vector3.down, 600f, mask))
            {
                if (h.collider == null) continue;
                if (h.collider.GetComponentInParent<ThorBody>() != null) continue;
                if (h.collider.isTrigger) continue;
                if (h.point.y > best) { best = h.point.y; found = true; }
            }
            if (found) y = best;
            return found;
        }

        /// <summary>
        /// Per-slot results of auto lookups, kept for the session, empty ones included.
        /// </summary>
        private static readonly Dictionary<string, string> _resolved = new Dictionary<string, string>();
        /// <summary>
        /// Returns the trimmed setting unless it is auto. auto is resolved once per slot from
        /// ObjectDB, logged and cached, so later ObjectDB changes aren't seen; with no ObjectDB
        /// yet, the empty result is cached too.
        /// </summary>
        internal static string Item(ConfigEntry<string> entry, string slot)
        {
            string v = (entry.Value ?? "").Trim();
            if (!v.Equals("auto", StringComparison.OrdinalIgnoreCase)) return v;
            string cached;
            if (_resolved.TryGetValue(slot, out cached)) return cached;

            string found = "";
            ObjectDB o = ObjectDB.instance;
            if (o != null)
            {
                var names = o.m_items.Where(x => x != null).Select(x => x.name).ToList();
                string First(Func<string, bool> match) { return names.FirstOrDefault(match) ?? ""; }
                switch (slot)
                {
                    // Order: Mjölnir in either spelling or a name with both thunder and sledge,
                    // then the Demolisher, the iron sledge, a prefab name with nord and axe, a
                    // shown name with nord and axe, then Battleaxe or any battleaxe.
                    case "weapon":
                        {
                            // Thor swings the hammer Mjölnir; with no Mjölnir mod the
                            // game's sledges take its place, then the axes.
                            found = First(n => HasAll(n, "mjolnir") || HasAll(n, "mjölnir")
                                || (HasAll(n, "thunder") && HasAll(n, "sledge")));
                            if (found.Length == 0 && names.Contains("SledgeDemolisher")) found = "SledgeDemolisher";
                            if (found.Length == 0 && names.Contains("SledgeIron")) found = "SledgeIron";
                            if (found.Length == 0) found = First(n => HasAll(n, "nord") && IsAxe(n));
                            if (found.Length == 0)
                            {
                                // The prefab name may not say it; match the shown name instead.
                                foreach (GameObject q in o.m_items)
                                {
                                    if (q == null) continue;
                                    string nm = ShownName(q);
                                    if (nm.IndexOf("nord", StringComparison.OrdinalIgnoreCase) >= 0 && IsAxe(nm))
                                    {
                                        found = q.name;
                                        break;
                                    }
                                }
                            }
                            // Before the battleaxe fallback, the two-handed axe candidates are
                            // logged by prefab and shown name, to help set Weapon by hand.
                            if (found.Length == 0)
                                BrareViaPlugin.Log.LogInfo("Thor: no Nord greataxe found; two-handed axes in the game: "
                                    + string.Join(", ", o.m_items.Where(x => x != null && (HasAll(x.name, "battleaxe") || HasAll(ShownName(x), "greataxe") || HasAll(ShownName(x), "battleaxe"))).Select(x => x.name + " (" + ShownName(x) + ")").ToArray()));
                            if (found.Length == 0)
                                found = names.Contains("Battleaxe") ? "Battleaxe" : First(n => HasAll(n, "battleaxe"));
                            break;
                        }
                    case "hair":
                    case "beard":
                        {
                            string pre = slot == "hair" ? "Hair" : "Beard";
                            // Styles are items whose prefab name starts with Hair or Beard,
                            // case-sensitive; all of them are logged first.
                            var all = o.m_items.Where(x => x != null && x.name.StartsWith(pre, StringComparison.Ordinal)).ToList();
                            BrareViaPlugin.Log.LogInfo("Thor: " + slot + " styles in the game: " + string.Join(", ", all.Select(g => g.name + " (" + StyleName(g) + ")").ToArray()) + ".");
                            // Names holding None are dropped before picking.
                            all = all.Where(g => g.name.IndexOf("None", StringComparison.OrdinalIgnoreCase) < 0).ToList();
                            var longest = all.Where(g => StyleName(g).IndexOf("long", StringComparison.OrdinalIgnoreCase) >= 0 || g.name.IndexOf("long", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                            // No style that says "long": a beard falls back to the first
                            // of these words found; beyond them, the last style in the list.
                            if (longest.Count == 0 && slot == "beard")
                                foreach (string word in new[] { "Majestic", "Royal", "Bushy", "Thick", "Jarl" })
                                {
                                    GameObject byWord = all.FirstOrDefault(x => StyleName(x).IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0);
                                    if (byWord != null) { longest.Add(byWord); break; }
                                }
                            // The last match in ObjectDB order is taken, not the highest number.
                            // Example: Hair2 and Hair10 both long, Hair10 listed last, gives
                            // Hair10; with no long style and no beard word, the last style is
                            // taken.
                            found = longest.Count > 0 ? longest[longest.Count - 1].name
                                : all.Count > 0 ? all[all.Count - 1].name : "";
                            break;
                        }
                    case "helmet":
                        // Every item with crown in its prefab or shown name is logged; the first
                        // of type Helmet becomes the pick.
                        var crowns = new List<string>();
                        foreach (GameObject q in o.m_items)
                        {
                            ItemDrop.ItemData.SharedData d = q != null ? q.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                            if (d == null) continue;
                            string disp = Localization.instance != null ? Localization.instance.Localize(d.m_name) : "";
                            if (q.name.IndexOf("crown", StringComparison.OrdinalIgnoreCase) < 0
                                && disp.IndexOf("crown", StringComparison.OrdinalIgnoreCase) < 0) continue;
                            crowns.Add(q.name + " (" + disp + ", " + d.m_itemType + ")");
                            if (found.Length == 0 && d.m_itemType == ItemDrop.ItemData.ItemType.Helmet) found = q.name;
                        }
                        BrareViaPlugin.Log.LogInfo("Thor: crowns in the game: " + (crowns.Count > 0 ? string.Join(", ", crowns.ToArray()) : "none")
                            + (found.Length == 0 ? " - none is worn on the head; he goes bare-headed ([Thor] Helmet takes a helmet's prefab name)." : ""));
                        break;
                    case "chest":
                        // First prefab name holding both carapace and chest; legs are found the
                        // same way.
                        found = First(n => HasAll(n, "carapace") && HasAll(n, "chest"));
                        break;
                    case "legs":
                        found = First(n => HasAll(n, "carapace") && HasAll(n, "legs"));
                        break;
                }
            }
            _resolved[slot] = found;
            BrareViaPlugin.Log.LogInfo("Thor: " + slot + " = '" + (found.Length > 0 ? found : "none found") + "'.");
            return found;
        }

        // True when the name holds every part, ignoring case.
        internal static bool HasAll(string n, params string[] parts)
        {
            // An empty parts list gives true.
            return parts.All(pp => n.IndexOf(pp, StringComparison.OrdinalIgnoreCase) >= 0);
        }
        /// <summary>
        /// Localised item name, or empty when the prefab has no ItemDrop data or Localization isn't
        /// ready.
        /// </summary>
        internal static string ShownName(GameObject g)
        {
            ItemDrop.ItemData.SharedData d = g.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            return d == null || Localization.instance == null ? "" : Localization.instance.Localize(d.m_name);
        }
        /// <summary>
        /// True for any text containing axe, ignoring case; used on both prefab and shown names.
        /// </summary>
        internal static bool IsAxe(string t) { return HasAll(t, "axe"); }
        /// <summary>
        /// Same lookup as ShownName, used for hair and beard styles.
        /// </summary>
        internal static string StyleName(GameObject g)
        {
            // A hair or beard style has a localised name the way a weapon does.
            ItemDrop.ItemData.SharedData d = g.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            return d == null || Localization.instance == null ? "" : Localization.instance.Localize(d.m_name);
        }
    }
}
