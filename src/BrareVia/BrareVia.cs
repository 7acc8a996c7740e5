/*
 * Periodic ticks and Harmony patches that look after dungeons in three cooperating static classes.
 * DungeonRespawn.Tick scans live dungeon generators every few seconds and stamps each occupied
 * one's network record with the game minute a player was last inside. Once a visited dungeon has
 * been empty long enough, it clears the records inside its bounds and regenerates the interior, at
 * most one dungeon per pass. DungeonRules patches creature, spawner, ore, crafting and placement
 * methods so endless dungeon sites keep only the creatures their rule sets name; awake postfixes
 * only queue objects, and its Tick judges them later. DungeonTheme resolves a position's location
 * name through several fallbacks and uses it to pick the matching rule-set entry or biome. Init
 * and Apply must run first: Tick does nothing while Enabled is unbound, and queued objects are
 * handled only when DungeonRules.Tick is called.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// The game's dungeons are cleared and generated again once they have been visited and then left
    /// empty for EmptyDays. Brarevia and excluded ones are left alone.
    /// </summary>
    internal static class DungeonRespawn
    {
        /// <summary>
        /// Key on the generator's ZDO holding the game time, in minutes as a float, when a player
        /// was last found inside the dungeon.
        /// </summary>
        private static readonly int SeenKey = StringExtensionMethods.GetStableHashCode("ed_dg_seen");

        /// <summary>
        /// Key on the generator's ZDO holding the game time, in minutes, of the last rebuild; Tick
        /// compares it against SeenKey so a dungeon is rebuilt only after a visit made since its
        /// last reset.
        /// </summary>
        private static readonly int ResetKey = StringExtensionMethods.GetStableHashCode("ed_dg_reset");

        /// <summary>
        /// Rebuild spares any ZDO with a non-zero long under this key, which is how built pieces
        /// stay out of the clearing.
        /// </summary>
        private static readonly int CreatorKey = StringExtensionMethods.GetStableHashCode("creator");

        /// <summary>
        /// Compared with ZDO.GetPrefab in Rebuild so player records are never destroyed.
        /// </summary>
        private static readonly int PlayerHash = StringExtensionMethods.GetStableHashCode("Player");

        /// <summary>
        /// Compared with ZDO.GetPrefab in Rebuild so tombstone records survive a respawn.
        /// </summary>
        private static readonly int TombHash = StringExtensionMethods.GetStableHashCode("Player_tombstone");

        internal static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Bound to the range 0.1 to 100; Tick multiplies it by the day length to get the required
        /// empty time.
        /// </summary>
        internal static ConfigEntry<float> EmptyDays;

        /// <summary>
        /// Comma-separated names, matched case-insensitively by Excluded against the generator's
        /// prefab and its root object's prefab.
        /// </summary>
        internal static ConfigEntry<string> Exclude;

        /// <summary>
        /// Resolved once by Look through reflection; stays null when the method is missing, and
        /// then every Tick returns before scanning.
        /// </summary>
        private static MethodInfo _generate;

        private static MethodInfo _destroy;

        /// <summary>
        /// Set before the lookup, so a failed lookup is neither retried nor logged a second time.
        /// </summary>
        private static bool _looked;

        /// <summary>
        /// Unscaled time before which Tick returns immediately, so the scan runs only once per
        /// interval rather than every frame.
        /// </summary>
        private static float _nextCheck;

        /// <summary>
        /// Game time in seconds seen on the previous pass; zero until the first pass, so the jump
        /// check cannot fire on that pass.
        /// </summary>
        private static double _lastNow;

        /// <summary>
        /// Unscaled time before which no dungeon is rebuilt, set after a large jump in game time.
        /// </summary>
        private static float _holdUntil;

        /// <summary>
        /// Must run before Tick does any work, because Tick returns while Enabled is still null.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Dungeon", "Enabled", true, EternalLocalization.ConfigText("The game's dungeons respawn everything inside (creatures, chests, pickables, pots and other breakables, doors and barriers, ore) once they have been visited and then left empty for EmptyDays. Brarevia keep their own reset."));
            EmptyDays = cfg.Bind("Dungeon", "EmptyDays", 1f, new ConfigDescription(EternalLocalization.ConfigText("In-game days a visited dungeon must stay empty before it respawns (1 day = 30 minutes of play)."), new AcceptableValueRange<float>(0.1f, 100f)));
            Exclude = cfg.Bind("Dungeon", "Exclude", "", EternalLocalization.ConfigText("Dungeons that never respawn: location or dungeon prefab names, separated by commas (e.g. Crypt3, Mistlands_DvergrTownEntrance1)."));
        }

        private static void Look()
        {
            if (_looked)
            {
                return;
            }
            _looked = true;
            // Both reflected methods are needed: DestroyZDO clears the old contents and the
            // Generate overload taking a SpawnMode rebuilds the interior.
            _generate = AccessTools.Method(typeof(DungeonGenerator), "Generate", new Type[1] { typeof(ZoneSystem.SpawnMode) });
            _destroy = AccessTools.Method(typeof(ZDOMan), "DestroyZDO", new Type[1] { typeof(ZDO) });
            if (_generate == null || _destroy == null)
            {
                BrareViaPlugin.Log.LogWarning("DungeonRespawn: DungeonGenerator.Generate or ZDOMan.DestroyZDO not found; dungeons do not respawn.");
            }
        }

        public static void Tick()
        {
            // Without a network or scene instance there is nothing to scan; the unscaled-time gate
            // throttles the scan even while the game is paused.
            if (Enabled == null || !Enabled.Value || ZNet.instance == null || ZNetScene.instance == null || Time.unscaledTime < _nextCheck)
            {
                return;
            }
            // The next pass is scheduled Jit.Of(5f) seconds of real time ahead.
            _nextCheck = Time.unscaledTime + Jit.Of(5f);
            Look();
            if (_generate == null || _destroy == null)
            {
                return;
            }
            double timeSeconds = ZNet.instance.GetTimeSeconds();
            // Falls back to 1800 seconds when EnvMan is absent, the same 30-minute day the
            // EmptyDays description uses.
            double dayLength = ((EnvMan.instance != null) ? EnvMan.instance.m_dayLengthSec : 1800.0);
            // If game time moved more than 120 seconds between two passes, rebuilds are held back
            // for 60 seconds of real time, so a sudden leap cannot make every empty dungeon
            // qualify at once.
            if (_lastNow > 0.0 && timeSeconds - _lastNow > 120.0)
            {
                _holdUntil = Time.unscaledTime + 60f;
            }
            _lastNow = timeSeconds;
            // Caps rebuilds at one per pass; any other due dungeons wait for later passes.
            int rebuiltThisTick = 0;
            List<Player> allPlayers = Player.GetAllPlayers();
            foreach (DungeonGenerator dungeon in LiveObjects.Alive<DungeonGenerator>(LiveObjects.Dungeons))
            {
                try
                {
                    // Brarevia have their own reset and are never handled here.
                    if (dungeon == null || DungeonRegistry.IsEndlessGenerator(dungeon) || Excluded(dungeon))
                    {
                        continue;
                    }
                    ZNetView component = dungeon.GetComponent<ZNetView>();
                    // Only the client that owns the generator's ZDO writes its keys or rebuilds
                    // it, so a dungeon is never stamped or rebuilt by two clients at once.
                    if (component == null || !component.IsValid() || !component.IsOwner())
                    {
                        continue;
                    }
                    ZDO zdo = component.GetZDO();
                    bool occupied = false;
                    foreach (Player player in allPlayers)
                    {
                        if (!(player == null) && Inside(dungeon, player.transform.position))
                        {
                            occupied = true;
                            break;
                        }
                    }
                    // While anyone is inside, the seen time is refreshed every pass; the
                    // empty-time clock therefore starts from the last pass that found a player.
                    if (occupied)
                    {
                        zdo.Set(SeenKey, (float)(timeSeconds / 60.0));
                        continue;
                    }
                    float seen = zdo.GetFloat(SeenKey, 0f);
                    float reset = zdo.GetFloat(ResetKey, 0f);
                    // A rebuild needs a visit (seen above 0), a visit after the last reset (seen
                    // above reset), enough empty time, no earlier rebuild this pass and no hold.
                    // Example: EmptyDays 1 and a 1800 s day give 30 minutes; seen 100, reset 50
                    // and now 8000 s (133.3 min) leave 33.3 minutes empty, so it rebuilds.
                    if (!(seen <= 0f) && !(seen <= reset) && !(timeSeconds / 60.0 - (double)seen < (double)EmptyDays.Value * dayLength / 60.0) && rebuiltThisTick < 1 && !(Time.unscaledTime < _holdUntil))
                    {
                        Rebuild(dungeon, zdo, timeSeconds);
                        rebuiltThisTick++;
                    }
                }
                catch (Exception ex)
                {
                    // Each dungeon is wrapped separately, so one failing dungeon is logged and the
                    // others are still checked.
                    BrareViaPlugin.Log.LogWarning("DungeonRespawn: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns false at once for an empty setting. Otherwise it compares each trimmed,
        /// non-empty entry with the generator's own prefab name and with its root object's prefab
        /// name, which lets a location name exclude the dungeon it contains.
        /// </summary>
        private static bool Excluded(DungeonGenerator g)
        {
            string value = Exclude.Value;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            string prefabName = Utils.GetPrefabName(g.gameObject);
            // Without a root, the generator's own name is used for both comparisons.
            string rootPrefabName = ((g.transform.root != null) ? Utils.GetPrefabName(g.transform.root.gameObject) : prefabName);
            string[] entries = value.Split(',');
            foreach (string entry in entries)
            {
                string name = entry.Trim();
                if (name.Length > 0 && (name.Equals(prefabName, StringComparison.OrdinalIgnoreCase) || name.Equals(rootPrefabName, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Axis-aligned box test around the generator: a square footprint from the larger
        /// horizontal zone size plus 8 m, spanning from 20 m below the origin to at least 40 m
        /// above. Example: zone size (64, 30, 64) gives a half-width of 40 and a height of 40, so a
        /// point 39 m east and 10 m up is inside.
        /// </summary>
        private static bool Inside(DungeonGenerator g, Vector3 pos)
        {
            Vector3 position = g.transform.position;
            Vector3 zoneSize = g.m_zoneSize;
            float halfWidth = Mathf.Max(zoneSize.x, zoneSize.z) * 0.5f + 8f;
            float height = Mathf.Max(zoneSize.y, 40f);
            if (Mathf.Abs(pos.x - position.x) > halfWidth || Mathf.Abs(pos.z - position.z) > halfWidth)
            {
                return false;
            }
            if (pos.y <= position.y - 20f || pos.y >= position.y + height)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Destroys the objects inside the dungeon (players, tombstones, rifts, built pieces, dropped items
        /// and portals excepted), then generates the interior again.
        /// </summary>
        private static void Rebuild(DungeonGenerator g, ZDO genZdo, double now)
        {
            // Each destroyed ZDO is first taken over by this session, then passed to DestroyZDO
            // through reflection.
            long sessionID = ZDOMan.GetSessionID();
            int removed = 0;
            // Every ZDO is scanned, and only those that fall inside the generator's box are
            // candidates.
            foreach (ZDO item in EndlessReset.AllZdosPublic())
            {
                // The generator's own record must survive, because its ZDO carries the seen and
                // reset keys.
                if (item == null || item == genZdo || !Inside(g, item.GetPosition()))
                {
                    continue;
                }
                int prefab = item.GetPrefab();
                if (prefab == PlayerHash || prefab == TombHash || EndlessPortal.IsRiftHash(prefab) || item.GetLong(CreatorKey, 0L) != 0)
                {
                    continue;
                }
                GameObject prefabGo = ZNetScene.instance.GetPrefab(prefab);
                // Prefabs with an ItemDrop, TeleportWorld or TombStone component are spared; a ZDO
                // whose prefab hash is unknown to the scene is destroyed.
                if (prefabGo != null && (prefabGo.GetComponent<ItemDrop>() != null || prefabGo.GetComponent<TeleportWorld>() != null || prefabGo.GetComponent<TombStone>() != null))
                {
                    continue;
                }
                item.SetOwner(sessionID);
                _destroy.Invoke(ZDOMan.instance, new object[1] { item });
                removed++;
            }
            // The interior is generated only after the clearing. ResetKey is then stamped with the
            // current minute, so seen is not above reset until a player enters again, which
            // prevents repeated rebuilds of an untouched dungeon.
            _generate.Invoke(g, new object[1] { ZoneSystem.SpawnMode.Full });
            genZdo.Set(ResetKey, (float)(now / 60.0));
            BrareViaPlugin.Log.LogInfo($"DungeonRespawn: {Utils.GetPrefabName(g.transform.root.gameObject)} at ({g.transform.position.x:F0}, {g.transform.position.z:F0}) respawned ({removed} old object(s) cleared).");
        }
    }
    /// <summary>
    /// Keeps each endless dungeon's own creatures: an enemy that is not in the dungeon's creature or elite
    /// rule set is deleted shortly after it appears (never a tamed, summoned or friendly one), and spawner
    /// piles are filtered to the allowed creatures. Old ore veins are removed, and crafting and portals
    /// are blocked inside.
    /// </summary>
    internal static class DungeonRules
    {
        /// <summary>
        /// Characters waiting to be judged, each with the Time.time after which Judge may run.
        /// </summary>
        private static List<(Character ch, float dieAt)> _queue = new List<(Character, float)>();

        /// <summary>
        /// Prefab names already reported, so each removed name is logged once rather than once per
        /// creature.
        /// </summary>
        private static HashSet<string> _toldRemoved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Spawner areas already filtered.
        private static HashSet<int> _areasDone = new HashSet<int>();

        /// <summary>
        /// Each patch is applied only if its target is found; the handlers are looked up by name as
        /// public static methods of this class. The same ore postfix is attached to both rock
        /// types.
        /// </summary>
        public static void Apply(Harmony h)
        {
            MethodInfo characterAwake = AccessTools.Method(typeof(Character), "Awake", null, null);
            if (characterAwake != null)
            {
                h.SafePatch(characterAwake, null, new HarmonyMethod(typeof(DungeonRules).GetMethod("CharacterAwakePostfix")));
            }
            MethodInfo spawnOne = AccessTools.Method(typeof(SpawnArea), "SpawnOne", null, null);
            if (spawnOne != null)
            {
                h.SafePatch(spawnOne, new HarmonyMethod(typeof(DungeonRules).GetMethod("SpawnAreaPrefix")));
            }
            else
            {
                BrareViaPlugin.Log.LogWarning("DungeonRules: SpawnArea.SpawnOne not found; spawner piles are not filtered (other creatures are still removed).");
            }
            MethodInfo doCrafting = AccessTools.Method(typeof(InventoryGui), "DoCrafting", null, null);
            if (doCrafting != null)
            {
                h.SafePatch(doCrafting, new HarmonyMethod(typeof(DungeonRules).GetMethod("DoCraftingPrefix")));
            }
            else
            {
                BrareViaPlugin.Log.LogWarning("DungeonRules: InventoryGui.DoCrafting not found; crafting inside dungeons is not blocked.");
            }
            HarmonyMethod postfix = new HarmonyMethod(typeof(DungeonRules).GetMethod("OreAwakePostfix"));
            Type[] array = new Type[2] { typeof(MineRock5), typeof(MineRock) };
            foreach (Type type in array)
            {
                MethodInfo rockAwake = AccessTools.Method(type, "Awake", null, null);
                if (rockAwake != null)
                {
                    h.SafePatch(rockAwake, null, postfix);
                }
            }
            MethodInfo placePiece = AccessTools.Method(typeof(Player), "PlacePiece", null, null);
            if (placePiece != null)
            {
                HarmonyMethod prefix = new HarmonyMethod(typeof(DungeonRules).GetMethod("PlacePiecePrefix"))
                {
                    priority = Priority.First
                };
                h.SafePatch(placePiece, prefix);
            }
        }

        /// <summary>
        /// Allowed names are the union of the creature and elite rule entries for the generator
        /// found within 300 m. Null means neither rule applies, and callers then leave everything
        /// alone.
        /// </summary>
        private static HashSet<string> Allowed(Vector3 pos)
        {
            DungeonGenerator generator = DungeonRegistry.Find(pos, 300f);
            string[] creatures = DungeonTheme.RuleFor(BrareViaPlugin.DungeonCreatures.Value, pos, generator);
            string[] elites = DungeonTheme.RuleFor(BrareViaPlugin.DungeonElites.Value, pos, generator);
            if (creatures == null && elites == null)
            {
                return null;
            }
            HashSet<string> hashSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (creatures != null)
            {
                hashSet.UnionWith(creatures);
            }
            if (elites != null)
            {
                hashSet.UnionWith(elites);
            }
            return hashSet;
        }

        /// <summary>
        /// Only queues the creature; exceptions are swallowed so the game's Awake is never
        /// disturbed. Players are ignored, and nothing is queued unless RemoveOtherCreatures is on
        /// and the creature spawned at an endless site.
        /// </summary>
        public static void CharacterAwakePostfix(Character __instance)
        {
            try
            {
                if (__instance == null || __instance is Player)
                {
                    return;
                }
                if (BrareViaPlugin.RemoveOtherCreatures == null || !BrareViaPlugin.RemoveOtherCreatures.Value || !EndlessPortal.IsSite(__instance.transform.position))
                {
                    return;
                }
                // The creature is judged in Tick at least half a second after Awake, not inside
                // Awake itself.
                _queue.Add((__instance, Time.time + 0.5f));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Walks both queues backwards, so RemoveAt does not shift entries still to be visited.
        /// Destroyed objects compare equal to null and are dropped; entries not yet due stay
        /// queued.
        /// </summary>
        public static void Tick()
        {
            if (_oreQueue.Count > 0)
            {
                TickOre();
            }
            if (_queue.Count == 0)
            {
                return;
            }
            for (int i = _queue.Count - 1; i >= 0; i--)
            {
                var (ch, dieAt) = _queue[i];
                if (ch == null)
                {
                    _queue.RemoveAt(i);
                    continue;
                }
                if (Time.time < dieAt)
                {
                    continue;
                }
                _queue.RemoveAt(i);
                try
                {
                    Judge(ch);
                }
                catch (Exception arg)
                {
                    BrareViaPlugin.Log.LogWarning("DungeonRules: " + arg.Message);
                }
            }
        }

        /// <summary>
        /// Keeps tamed creatures, creatures this client does not own, and prefab names containing
        /// Summoned or Friendly. The site is checked again because the creature may have moved
        /// since it was queued.
        /// </summary>
        private static void Judge(Character ch)
        {
            ZNetView component = ch.GetComponent<ZNetView>();
            if (component == null || !component.IsValid() || !component.IsOwner() || ch.IsTamed())
            {
                return;
            }
            string prefabName = Utils.GetPrefabName(ch.gameObject);
            if (prefabName.IndexOf("Summoned", StringComparison.OrdinalIgnoreCase) >= 0 || prefabName.IndexOf("Friendly", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return;
            }
            Vector3 position = ch.transform.position;
            if (!EndlessPortal.IsSite(position))
            {
                return;
            }
            HashSet<string> hashSet = Allowed(position);
            // A null set means no rule covers this spot, so the creature stays.
            if (hashSet == null || hashSet.Contains(prefabName))
            {
                return;
            }
            // HashSet.Add returns false for a name already present, which limits the log line to
            // the first removal.
            if (_toldRemoved.Add(prefabName))
            {
                BrareViaPlugin.Log.LogInfo("DungeonRules: '" + prefabName + "' does not belong in this dungeon; removed (and any more of them).");
            }
            if (ZNetScene.instance != null)
            {
                ZNetScene.instance.Destroy(ch.gameObject);
            }
        }

        // Before a pile spawns for the first time, its prefab list is cut down to the allowed creatures;
        // when none of them is allowed, its first entry is given a random creature from the rule set.
        public static void SpawnAreaPrefix(SpawnArea __instance)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }
                if (!EndlessPortal.IsSite(__instance.transform.position))
                {
                    return;
                }
                // The instance ID is recorded before the rule lookup, so each pile is handled
                // once, even when no rule applied at that moment.
                if (!_areasDone.Add(__instance.GetInstanceID()))
                {
                    return;
                }
                HashSet<string> hashSet = Allowed(__instance.transform.position);
                if (hashSet == null)
                {
                    return;
                }
                // The pile's m_prefabs field is read by reflection as a plain IList; each entry
                // exposes an m_prefab GameObject.
                if (!(Fast.Field<object>(__instance, "m_prefabs") is System.Collections.IList list) || list.Count == 0)
                {
                    return;
                }
                List<object> kept = new List<object>();
                foreach (object item in list)
                {
                    GameObject prefab = ((item == null) ? null : Fast.Field<object>(item, "m_prefab") as GameObject);
                    if (prefab != null && hashSet.Contains(Utils.GetPrefabName(prefab)))
                    {
                        kept.Add(item);
                    }
                }
                // Every entry is already allowed, so the list is left untouched.
                if (kept.Count == list.Count)
                {
                    return;
                }
                if (kept.Count == 0)
                {
                    DungeonGenerator generator = DungeonRegistry.Find(__instance.transform.position, 300f);
                    // The creature rule comes first; when only an elite rule exists, a random name
                    // from the combined set is used. Random.Range with integers excludes its upper
                    // bound, so the index is always valid.
                    string[] creatures = DungeonTheme.RuleFor(BrareViaPlugin.DungeonCreatures.Value, __instance.transform.position, generator) ?? hashSet.ToArray();
                    GameObject replacement = ((!(ZNetScene.instance != null)) ? null : ZNetScene.instance.GetPrefab(creatures[UnityEngine.Random.Range(0, creatures.Length)]));
                    if (replacement == null)
                    {
                        return;
                    }
                    object first = list[0];
                    // The first entry's prefab is overwritten in place, keeping that entry's other
                    // spawn settings.
                    Traverse.Create(first).Field("m_prefab").SetValue(replacement);
                    kept.Add(first);
                }
                // The same list object is cleared and refilled rather than replaced, so the
                // SpawnArea keeps its own reference.
                list.Clear();
                foreach (object item2 in kept)
                {
                    list.Add(item2);
                }
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log.LogWarning("DungeonRules spawner pile: " + ex.Message);
            }
        }

        // Ore veins that are removed when they appear inside a dungeon.
        private static HashSet<string> OldVeins = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "rock4_copper", "MineRock_Tin", "mudpile", "silvervein", "MineRock_Obsidian", "MineRock_Meteorite"
        };

        /// <summary>
        /// Ore veins waiting for removal, each with the Time.time after which TickOre may destroy
        /// it.
        /// </summary>
        private static List<(GameObject go, float dieAt)> _oreQueue = new List<(GameObject, float)>();

        /// <summary>
        /// Shared postfix for the MineRock5 and MineRock Awake methods, which is why it takes a
        /// Component. Only prefab names in OldVeins at an endless site are queued.
        /// </summary>
        public static void OreAwakePostfix(Component __instance)
        {
            try
            {
                if (__instance == null || !OldVeins.Contains(Utils.GetPrefabName(__instance.gameObject)))
                {
                    return;
                }
                if (!EndlessPortal.IsSite(__instance.transform.position))
                {
                    return;
                }
                _oreQueue.Add((__instance.gameObject, Time.time + 0.5f));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Entries the local client does not own are dropped from the queue without being retried.
        /// </summary>
        private static void TickOre()
        {
            for (int i = _oreQueue.Count - 1; i >= 0; i--)
            {
                var (go, dieAt) = _oreQueue[i];
                if (go == null)
                {
                    _oreQueue.RemoveAt(i);
                    continue;
                }
                if (Time.time < dieAt)
                {
                    continue;
                }
                _oreQueue.RemoveAt(i);
                ZNetView component = go.GetComponent<ZNetView>();
                if (component == null || !component.IsValid() || !component.IsOwner() || ZNetScene.instance == null)
                {
                    continue;
                }
                ZNetScene.instance.Destroy(go);
                BrareViaPlugin.Log.LogInfo("DungeonRules: removed an old ore vein '" + Utils.GetPrefabName(go) + "' from a dungeon.");
            }
        }

        /// <summary>
        /// Crafting and placement checks use the local player's position, not the position of the
        /// piece or station.
        /// </summary>
        private static bool InsideNow()
        {
            Player localPlayer = Player.m_localPlayer;
            return localPlayer != null && EndlessPortal.IsSite(localPlayer.transform.position);
        }

        private static float _nextCraftMsg;

        private static void Tell(string msg)
        {
            if (Time.time < _nextCraftMsg)
            {
                return;
            }
            // Messages are throttled by Jit.Of(1f) seconds, so repeated blocked attempts do not
            // flood the screen.
            _nextCraftMsg = Time.time + Jit.Of(1f);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, msg);
        }

        /// <summary>
        /// Returning false skips the original DoCrafting while NoCrafting is on and the local
        /// player is at a site.
        /// </summary>
        public static bool DoCraftingPrefix()
        {
            if (BrareViaPlugin.NoCrafting == null || !BrareViaPlugin.NoCrafting.Value || !InsideNow())
            {
                return true;
            }
            Tell("You cannot craft inside an endless dungeon.");
            return false;
        }

        /// <summary>
        /// Portals and the stonerift piece are refused whenever the local player is at a site;
        /// stations and extensions are refused only when NoCrafting is on. Returning true lets the
        /// placement go ahead.
        /// </summary>
        public static bool PlacePiecePrefix(Piece __0)
        {
            if (__0 == null || !InsideNow())
            {
                return true;
            }
            if (__0.GetComponent<TeleportWorld>() != null || Utils.GetPrefabName(__0.gameObject) == "stonerift")
            {
                Tell("Portals cannot be built inside an endless dungeon.");
                return false;
            }
            if (BrareViaPlugin.NoCrafting == null || !BrareViaPlugin.NoCrafting.Value)
            {
                return true;
            }
            if (__0.GetComponent<CraftingStation>() == null && __0.GetComponent<StationExtension>() == null)
            {
                return true;
            }
            Tell("Crafting stations cannot be built inside an endless dungeon.");
            return false;
        }
    }
    /// <summary>
    /// Works out which location a dungeon belongs to, which entry of a rule set ("Location:prefab,prefab;...")
    /// applies to it, and which biome it belongs to.
    /// </summary>
    internal static class DungeonTheme
    {
        // Fallback table: location name prefixes and the biome each belongs to.
        private static readonly ValueTuple<string, Heightmap.Biome>[] Known = new ValueTuple<string, Heightmap.Biome>[9]
        {
            new ValueTuple<string, Heightmap.Biome>("TrollCave", Heightmap.Biome.BlackForest),
            new ValueTuple<string, Heightmap.Biome>("Crypt", Heightmap.Biome.BlackForest),
            new ValueTuple<string, Heightmap.Biome>("SunkenCrypt", Heightmap.Biome.Swamp),
            new ValueTuple<string, Heightmap.Biome>("MountainCave", Heightmap.Biome.Mountain),
            new ValueTuple<string, Heightmap.Biome>("Mistlands_Dvergr", Heightmap.Biome.Mistlands),
            new ValueTuple<string, Heightmap.Biome>("MorgenHole", Heightmap.Biome.AshLands),
            new ValueTuple<string, Heightmap.Biome>("PlaceofMystery", Heightmap.Biome.AshLands),
            new ValueTuple<string, Heightmap.Biome>("TheHole", Heightmap.Biome.DeepNorth),
            new ValueTuple<string, Heightmap.Biome>("MorkBorg", Heightmap.Biome.DeepNorth)
        };

        // Site cell (8 m grid) -> the location remembered there.
        private static readonly Dictionary<Vector2Int, string> _siteLoc = new Dictionary<Vector2Int, string>();

        /// <summary>
        /// The same key name is used for the generator ZDO string and for the player's custom data
        /// that LocationOf reads.
        /// </summary>
        private const string PlayerKey = "ed_loc";

        /// <summary>
        /// Rounds to an 8 m grid; for example, (13, y, -5) maps to cell (2, -1).
        /// </summary>
        private static Vector2Int Cell(Vector3 site)
        {
            return new Vector2Int(Mathf.RoundToInt(site.x / 8f), Mathf.RoundToInt(site.z / 8f));
        }

        /// <summary>
        /// Clears neighbouring cells first, so one area keeps a single remembered location, and
        /// also stores the name on the player.
        /// </summary>
        public static void Remember(Vector3 site, string loc, Player p)
        {
            if (string.IsNullOrEmpty(loc))
            {
                return;
            }
            Forget(site);
            _siteLoc[Cell(site)] = loc;
            if (p != null && p.m_customData != null)
            {
                p.m_customData[PlayerKey] = loc;
            }
        }

        /// <summary>
        /// Removes every remembered cell within one step on both axes, a 3 by 3 block around the
        /// site; the key list is copied so entries can be removed during the loop.
        /// </summary>
        public static void Forget(Vector3 site)
        {
            Vector2Int v = Cell(site);
            foreach (Vector2Int key in new List<Vector2Int>(_siteLoc.Keys))
            {
                if (Mathf.Abs(key.x - v.x) <= 1 && Mathf.Abs(key.y - v.y) <= 1)
                {
                    _siteLoc.Remove(key);
                }
            }
        }

        /// <summary>
        /// Tries the generator ZDO's string first, then the exact cell of the site containing pos,
        /// then the local player's stored name if that player is at a site within 400 m
        /// horizontally, and finally the nearest remembered cell. Returns null when every step
        /// finds nothing.
        /// </summary>
        public static string LocationOf(Vector3 pos, DungeonGenerator gen)
        {
            string found = null;
            try
            {
                ZNetView nv = ((gen != null) ? gen.GetComponent<ZNetView>() : null);
                if (nv != null && nv.IsValid())
                {
                    found = nv.GetZDO().GetString("ed_loc", "");
                }
            }
            catch
            {
            }
            if (string.IsNullOrEmpty(found) && EndlessReset.TryGetSiteAt(pos, out Vector3 site))
            {
                _siteLoc.TryGetValue(Cell(site), out found);
            }
            if (string.IsNullOrEmpty(found))
            {
                Player me = Player.m_localPlayer;
                if (me != null && me.m_customData != null && EndlessPortal.IsSite(me.transform.position) && new Vector2(me.transform.position.x - pos.x, me.transform.position.z - pos.z).magnitude < 400f)
                {
                    me.m_customData.TryGetValue("ed_loc", out found);
                }
            }
            if (string.IsNullOrEmpty(found))
            {
                // Nearest cell by grid steps (|dx| + |dz|), accepted only up to 40 steps (320 m).
                // Example: cells (2, 3) and (10, -4) are 8 + 7 = 15 steps apart, so they match.
                Vector2Int cell = Cell((gen != null) ? gen.transform.position : pos);
                int bestDistance = int.MaxValue;
                foreach (KeyValuePair<Vector2Int, string> item in _siteLoc)
                {
                    int distance = Mathf.Abs(item.Key.x - cell.x) + Mathf.Abs(item.Key.y - cell.y);
                    if (distance <= 40 && distance < bestDistance)
                    {
                        bestDistance = distance;
                        found = item.Value;
                    }
                }
            }
            if (!string.IsNullOrEmpty(found))
            {
                // An empty string from any source is returned as null.
                return found;
            }
            return null;
        }

        // The prefab list a rule set supplies for this dungeon, or null when nothing applies.
        // An entry whose key starts the dungeon's location wins; without a location, the longest key
        // contained in the generator's name decides.
        public static string[] RuleFor(string setting, Vector3 pos, DungeonGenerator gen)
        {
            if (string.IsNullOrEmpty(setting))
            {
                return null;
            }
            List<(string key, string[] list)> list = new List<(string, string[])>();
            // Parses "Key:a,b;Key2:c". Entries without a colon or with an empty key are skipped;
            // only the first colon splits, so a name list may not add another key.
            string[] rules = setting.Split(new char[1] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < rules.Length; i++)
            {
                string[] pair = rules[i].Split(new char[1] { ':' }, 2);
                if (pair.Length != 2 || pair[0].Trim().Length == 0)
                {
                    continue;
                }
                string[] names = pair[1].Split(new char[1] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                List<string> valid = new List<string>();
                foreach (string raw in names)
                {
                    string prefabName = raw.Trim();
                    // Names unknown to ZNetScene are dropped; with no scene instance, all
                    // non-empty names are kept. A key left with no names is omitted.
                    if (prefabName.Length > 0 && (ZNetScene.instance == null || ZNetScene.instance.GetPrefab(prefabName) != null))
                    {
                        valid.Add(prefabName);
                    }
                }
                if (valid.Count > 0)
                {
                    list.Add((pair[0].Trim(), valid.ToArray()));
                }
            }
            if (list.Count == 0)
            {
                return null;
            }
            string name;
            string location = LocationOf(pos, gen);
            if (location != null)
            {
                // The first key in setting order that begins the location wins. If the location is
                // known but matches no key, null is returned without trying the name.
                foreach (var (key, prefabs) in list)
                {
                    if (location.StartsWith(key, StringComparison.OrdinalIgnoreCase))
                    {
                        return prefabs;
                    }
                }
            }
            name = ((gen != null) ? (gen.name ?? "") : "");
            if (location == null && name.Length > 0)
            {
                // Longest key first, so for a generator named "SunkenCrypt4" the key "SunkenCrypt"
                // wins over "Crypt".
                list.Sort(((string key, string[] list) a, (string key, string[] list) b) => b.key.Length.CompareTo(a.key.Length));
                foreach (var (key, prefabs) in list)
                {
                    if (name.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return prefabs;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The location is checked through LootGate.ThemeBiome first, then against the Known
        /// prefixes, and last the generator's own name goes through LootGate. The biome stays None
        /// and the result is false when none of them matches.
        /// </summary>
        public static bool TryGet(Vector3 pos, DungeonGenerator gen, out Heightmap.Biome biome)
        {
            biome = Heightmap.Biome.None;
            string location = LocationOf(pos, gen);
            if (!string.IsNullOrEmpty(location))
            {
                if (LootGate.ThemeBiome(location, out biome))
                {
                    return true;
                }
                ValueTuple<string, Heightmap.Biome>[] known = Known;
                for (int i = 0; i < known.Length; i++)
                {
                    var (prefix, knownBiome) = known[i];
                    if (location.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        biome = knownBiome;
                        return true;
                    }
                }
            }
            // Then the generator's own name.
            if (gen != null && LootGate.ThemeBiome(gen.name, out biome))
            {
                return true;
            }
            // Reset because the failed ThemeBiome call has already written its out value.
            biome = Heightmap.Biome.None;
            return false;
        }
    }
}
