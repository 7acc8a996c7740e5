/*
 * Keeps persistent Nemesis creatures for each world. It promotes loaded non-animal creatures into
 * named records, stores them as one JSON file per world, and reapplies their scaled health, names
 * and visuals whenever they load again. The runtime link from a Unity instance ID to a record ID
 * lives in _instanceToNemesis. ScanLoadedCreatures, TryPromote and ProcessStrongholdRegeneration
 * fill it, and the per-creature methods (UpdateCombat, TryEscape, RecordDeath, RecordIncomingHit,
 * NameOf) look records up through it, so a creature gets Nemesis behaviour only after one of those
 * has registered it. GetCurrentWorld loads the save for the current world name once and caches it;
 * Save writes it through a temporary file and keeps a .bak copy. A defeated territory overlord
 * returns later as a roaming Nemesis somewhere else, and combat steering only sets the game AI's
 * own target and alert state on characters this process owns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EternalNemesisSystem
{
    /// <summary>
    /// All maps here are plain dictionaries and sets with no locking; _inPovLookup is the only
    /// thread-static state, and the saves in _worlds are shared by every method through
    /// GetCurrentWorld.
    /// </summary>
    internal sealed class NemesisManager
    {
        private readonly ManualLogSource _log;
        /// <summary>
        /// Directory that holds one "&lt;world&gt;.json" per world, plus the ".tmp" and ".bak"
        /// files that Save uses; it is created in the constructor and again before every write.
        /// </summary>
        private readonly string _root;
        /// <summary>
        /// Reflected AI SetTarget and Alert methods shared by all instances; EnsureAiTargetMethods
        /// resolves them and TrySetAiTarget invokes them.
        /// </summary>
        private static MethodInfo _aiSetTarget, _aiAlert;

        /// <summary>
        /// One-shot flag, so SpawnNetworked writes at most one spawn diagnostic per process no
        /// matter how many spawns fail.
        /// </summary>
        private static bool _spawnApiDiagnosticLogged;
        /// <summary>
        /// Accumulates the configured scan interval on each ScanLoadedCreatures call; reaching 120
        /// triggers SaveAll and a reset to zero.
        /// </summary>
        private float _saveClock;

        /// <summary>
        /// Reflected BaseAI.GetTargetCreature; it may stay null when the game has no such method,
        /// in which case FindNemesisTarget skips the vanilla-target stage.
        /// </summary>
        private static MethodInfo _baseAiGetTargetCreature;
        /// <summary>
        /// Marks that the GetTargetCreature lookup has already run, so a failed lookup (null
        /// method) is not repeated on every call.
        /// </summary>
        private static bool _baseAiTargetLookupResolved;

        /// <summary>
        /// Builds one status line. Each Part reports a map's total entries, how many of them belong
        /// to characters currently loaded, and the difference, which is labelled stale. For
        /// example, an instance map of 5 entries where 3 match loaded characters prints "instance
        /// map 5 (3 loaded, 2 stale)".
        /// </summary>
        internal string Census()
        {
            // Saved record counts (the world file) vs. entries in the runtime creature-keyed maps.
            string Part(string name, int total, int active)
            {
                return string.Format("{0} {1} ({2} loaded, {3} stale)", name, total, active, total - active);
            }

            // Record and territory counts are summed over every cached world, not just the current
            // one; null saves and null records are skipped.
            int alive = 0, dead = 0, territories = 0;
            foreach (WorldNemesisSave save in _worlds.Values)
            {
                if (save == null) continue;
                if (save.Nemeses != null)
                    foreach (NemesisRecord r in save.Nemeses)
                        if (r != null) { if (r.IsAlive) alive++; else dead++; }
                territories += save.Territories != null ? save.Territories.Count : 0;
            }

            // Each counter pairs with one runtime map, in the same order as the Part calls below.
            int creaturesLoaded = 0, ownQueriedEver = 0, ownGateRan = 0, ownGateEligible = 0, ownGateRejected = 0;
            try
            {
                List<Character> all = Character.GetAllCharacters();
                // When all four maps are empty, the character walk is skipped, and every loaded
                // count, including creaturesLoaded, stays 0.
                if (all != null && _instanceToNemesis.Count + _promotedThisSession.Count + _observationSaveClock.Count + _recentEscapeUntil.Count > 0)
                {
                    foreach (Character c in all)
                    {
                        if (c == null) continue;
                        creaturesLoaded++;
                        int idN = c.GetInstanceID();
                        // The instance map is keyed by the instance ID as a string (see
                        // InstanceKey), while the other three maps use the int itself.
                        if (_instanceToNemesis.Count > 0 && _instanceToNemesis.ContainsKey(idN.ToString())) ownQueriedEver++;
                        if (_promotedThisSession.Contains(idN)) ownGateRan++;
                        if (_observationSaveClock.ContainsKey(idN)) ownGateEligible++;
                        if (_recentEscapeUntil.ContainsKey(idN)) ownGateRejected++;
                    }
                }
            }
            catch { }

            // The dead count covers kept history records; dead Nemeses are never deleted except
            // animal records removed by ScanLoadedCreatures.
            return string.Format("Nemesis: {0} world(s), records {1} alive / {2} dead (history, kept), {3} territories; creature-keyed lists with {4} creatures loaded: ",
                                 _worlds.Count, alive, dead, territories, creaturesLoaded)
                + Part("instance map", _instanceToNemesis.Count, ownQueriedEver) + ", "
                + Part("promoted-this-session", _promotedThisSession.Count, ownGateRan) + ", "
                + Part("save clocks", _observationSaveClock.Count, ownGateEligible) + ", "
                + Part("escapes", _recentEscapeUntil.Count, ownGateRejected);
        }

        /// <summary>
        /// ZDO string key that carries the published Nemesis name between peers; only the ZDO owner
        /// writes it (PublishName, SyncExternalName), and NetworkName reads it on any peer.
        /// </summary>
        internal const string NameKey = "eternal_nemesis_name";
        /// <summary>
        /// Cached world saves keyed by SafeFile(world name); an entry is added on the first
        /// GetCurrentWorld for that world and never removed.
        /// </summary>
        private readonly Dictionary<string, WorldNemesisSave> _worlds = new Dictionary<string, WorldNemesisSave>();
        /// <summary>
        /// Instance IDs already handled this session, either matched to a saved record or newly
        /// promoted, so later scans do not roll promotion for them again. Dead Nemeses stay in here
        /// too.
        /// </summary>
        private readonly HashSet<int> _promotedThisSession = new HashSet<int>();
        /// <summary>
        /// Per-instance time total that RecordCombatObservation uses to spread out its saves.
        /// </summary>
        private readonly Dictionary<int, float> _observationSaveClock = new Dictionary<int, float>();
        /// <summary>
        /// Instance-ID string to NemesisRecord.Id. Instance IDs change when a creature reloads, so
        /// this map is rebuilt from the persisted creature identity by ScanLoadedCreatures.
        /// </summary>
        private readonly Dictionary<string, string> _instanceToNemesis = new Dictionary<string, string>();
        /// <summary>
        /// Instance ID to the Time.time up to which the creature counts as having just escaped;
        /// WasRecentlyEscaped reads it and removes expired entries.
        /// </summary>
        private readonly Dictionary<int, float> _recentEscapeUntil = new Dictionary<int, float>();
        /// <summary>
        /// Re-entry guard for TryGetPovDisplayName. It is per thread, so a lookup that calls back
        /// into the name code returns null instead of recursing.
        /// </summary>
        [ThreadStatic]
        private static bool _inPovLookup;


        // id -> Time.time of the last hunt order given to it
        private readonly Dictionary<int, float> _huntOrderAt = new Dictionary<int, float>();

        /// <summary>
        /// Stores the log and root path and creates the save directory at once; an exception from
        /// CreateDirectory reaches the caller.
        /// </summary>
        internal NemesisManager(ManualLogSource log, string root)
        {
            _log = log;
            _root = root;
            Directory.CreateDirectory(_root);
        }

        /// <summary>
        /// Periodic pass over every loaded character. Animal records are removed first. Each
        /// non-player creature not yet handled this session is then either re-linked to its saved
        /// record through the ZDO identity, or rolled for promotion while the living count is below
        /// the cap. After the loop, the save clock advances.
        /// </summary>
        internal void ScanLoadedCreatures()
        {
            // The list is copied to an array, so spawns and despawns triggered inside the loop
            // cannot change what is being enumerated.
            Character[] all = Character.GetAllCharacters().ToArray();
            if (all == null || all.Length == 0) return;
            WorldNemesisSave worldRec = GetCurrentWorld();
            if (worldRec == null || worldRec.Nemeses == null) return;

            // Remove animal Nemesis records from older builds, including dead ones.
            int removedAnimalNemeses = worldRec.Nemeses.RemoveAll(r => r != null && IsAnimalPrefab(r.Prefab));
            // Both runtime maps are cleared when any record was removed, because their entries
            // could point at deleted record IDs. The loop below rebuilds them only for creatures
            // that are loaded now.
            if (removedAnimalNemeses > 0)
            {
                _instanceToNemesis.Clear(); _promotedThisSession.Clear();
                _log.LogMessage("Nemesis: removed " + removedAnimalNemeses + " animal Nemesis record(s); only non-animal creatures can be Nemeses.");
                Save(worldRec);
            }

            // Count living Nemeses directly from the saved records.
            int activeCount = 0;
            // The living count is taken once here and then raised on each promotion, so the cap
            // also holds within a single pass. With a cap of 3 and 2 alive, the first eligible
            // creature is promoted (count 3) and every later one is skipped.
            foreach (NemesisRecord r in worldRec.Nemeses)
                if (r != null && r.IsAlive) activeCount++;

            foreach (Character character in all)
            {
                if (character == null || character.gameObject == null) continue;
                if (IsPlayer(character)) continue;
                int id = character.GetInstanceID();
                // Creatures already handled are skipped; creatures that lost the promotion roll
                // are not in the set, so they are rolled again on each later scan.
                if (_promotedThisSession.Contains(id)) continue;
                WorldNemesisSave world = worldRec;
                // The identity is "zdo:<uid>" and stays the same across reloads, unlike the
                // instance ID. It is null when the creature has no ZDO; such a creature never
                // matches a record and goes straight to the promotion checks.
                string identity = GetCreatureIdentity(character);
                if (!string.IsNullOrEmpty(identity))
                {
                    // A match means this creature is an existing Nemesis that has reloaded under a
                    // new instance ID.
                    NemesisRecord existing = world.Nemeses.FirstOrDefault(n => n.CreatureIdentity == identity);
                    if (existing != null)
                    {
                        // The instance is marked as handled even when the record is dead, so a
                        // fallen Nemesis's body is neither re-linked nor rolled for promotion.
                        _promotedThisSession.Add(id);
                        // A fallen Nemesis is not reborn as a copy of itself.
                        if (!existing.IsAlive) continue;
                        existing.LastSeenUtcTicks = DateTime.UtcNow.Ticks;
                        // Re-links the new instance ID to the saved record, which every
                        // per-creature method needs.
                        _instanceToNemesis[InstanceKey(character)] = existing.Id;
                        bool territoriesEnabled = NemesisFeature.EnableTerritories != null && NemesisFeature.EnableTerritories.Value;
                        if (territoriesEnabled) EnsureTerritory(world, existing, character);
                        bool statsApplied = ApplyNemesisStats(character, existing);
                        NemesisMutationVisuals.Apply(character, existing);
                        // Saves when health was rewritten (or base health first captured), or when
                        // territories are on, because EnsureTerritory may have created or changed
                        // a territory.
                        if (statsApplied || territoriesEnabled) Save(world);
                        continue;
                    }
                }
                // Never crown an animal, and never reach past the cap.
                if (activeCount >= NemesisFeature.MaxActiveNemeses.Value) continue;
                // Animals never pass. PromotionChance is clamped to 0..1 and compared with a fresh
                // random value, so a chance of 0.05 promotes about one in twenty eligible
                // creatures per scan. Because losers are rolled again on each scan, the chance per
                // creature grows over time.
                if (!(!IsAnimalCreature(character) && UnityEngine.Random.value <= Mathf.Clamp01(NemesisFeature.PromotionChance.Value))) continue;
                // Bosses are identified by substrings in their object name (see IsBoss) and are
                // promoted only when AllowBosses is set.
                if (IsBoss(character) && !NemesisFeature.AllowBosses.Value) continue;
                // The identity may be null here; such a record can be linked only during this
                // session, through the instance map.
                NemesisRecord record = CreateNemesis(character, world, identity);
                world.Nemeses.Add(record); activeCount++;
                _promotedThisSession.Add(id);
                _instanceToNemesis[InstanceKey(character)] = record.Id;
                ApplyNemesisStats(character, record);
                NemesisMutationVisuals.Apply(character, record);
                _log.LogMessage("A new Nemesis has emerged: " + record.Name + " (" + record.Prefab + "), level " + record.Level + ".");
                // Announces only when the local player is in range and announcements are enabled
                // (see Announce).
                Announce(record, character);
                if (NemesisFeature.EnableTerritories.Value) EnsureTerritory(world, record, character);
                Save(world);
            }

            // Each scan adds the configured interval, with a floor of 5 seconds. An interval of 30
            // triggers SaveAll every 4th scan (120); an interval of 2 counts as 5, so SaveAll runs
            // every 24th scan.
            _saveClock += Mathf.Max(5f, NemesisFeature.ScanInterval.Value);
            if (_saveClock >= 120f) { SaveAll(); _saveClock = 0f; }
        }

        /// <summary>
        /// Brings defeated territories back. Only the world server (or a single-player process)
        /// does this. For each defeated territory whose delay has passed and that has no
        /// replacement yet, it takes a template record, finds a new location, spawns a networked
        /// creature of the same prefab, and registers it as a roaming Nemesis with a fresh
        /// territory of its own.
        /// </summary>
        internal void ProcessStrongholdRegeneration()
        {
            if (NemesisFeature.EnableTerritories == null || !NemesisFeature.EnableTerritories.Value) return;
            if (!IsWorldServer()) return;
            WorldNemesisSave save = GetCurrentWorld();
            if (save == null || save.Territories == null) return;

            // One timestamp is used for the delay checks and for every update made in this pass.
            long now = DateTime.UtcNow.Ticks;
            // Iterates a snapshot because the loop appends new territories to save.Territories.
            foreach (TerritoryRecord retired in save.Territories.ToArray())
            {
                // The territory must be defeated, still waiting for a replacement, and past its
                // RegenerateAfterUtcTicks, which RecordDeath sets.
                if (retired == null || !retired.IsDefeated || retired.ReplacementSpawned ||
                    retired.RegenerateAfterUtcTicks <= 0L || now < retired.RegenerateAfterUtcTicks) continue;

                // RecordDeath clears OverlordNemesisId, so the first lookup usually finds nothing.
                // The fallback takes the most recently seen dead record whose TerritoryId is this
                // territory.
                NemesisRecord template = save.Nemeses.FirstOrDefault(n => n != null && n.Id == retired.OverlordNemesisId) ??
                    save.Nemeses.Where(n => n != null && !n.IsAlive && n.TerritoryId == retired.Id)
                        .OrderByDescending(n => n.LastSeenUtcTicks).FirstOrDefault();
                // Without a template, nothing can be respawned, so the territory is marked as
                // replaced for good and never retried.
                if (template == null)
                {
                    retired.ReplacementSpawned = true;
                    Save(save);
                    continue;
                }

                Vector3 spawnPosition;
                string replacementBiome;
                // No flag changes on failure, so the location search runs again on the next call
                // and the warning repeats until a spot is found.
                if (!TryFindReplacementLocation(retired, save, out spawnPosition, out replacementBiome))
                {
                    _log?.LogWarning("Nemesis roaming return is waiting for a valid new location at least 1,000m from " + retired.StrongholdName + ".");
                    continue;
                }

                GameObject prefab = null;
                // Resolves the creature prefab by the saved prefab name; a null scene or a failed
                // lookup leaves prefab null and the territory is retried later.
                try { if (ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(template.Prefab); } catch { }
                if (prefab == null)
                {
                    _log?.LogWarning("Nemesis replacement could not find creature prefab '" + template.Prefab + "'; it will retry on the next scan.");
                    continue;
                }

                // Spawns through the networked path so other peers see the creature; see
                // SpawnNetworked for the overload matching.
                GameObject spawned = SpawnNetworked(prefab, spawnPosition, Quaternion.identity);
                Character character = spawned != null ? spawned.GetComponent<Character>() : null;
                if (character == null)
                {
                    _log?.LogWarning("Nemesis replacement spawn failed for prefab '" + template.Prefab + "'; it will retry on the next scan.");
                    continue;
                }

                // The new creature's ZDO identity lets later scans re-link it after a reload.
                string identity = GetCreatureIdentity(character);
                NemesisRecord replacement = CreateNemesis(character, save, identity);
                // A GUID keeps this ID distinct from the chunk-based IDs made by EnsureTerritory.
                // The shared "wildlands-" prefix is what RoamingPins filters on.
                replacement.TerritoryId = "wildlands-" + replacement.Prefab + "-reborn-" + Guid.NewGuid().ToString("N");
                replacement.IsRoaming = true;
                if (NemesisFeature.EnableRevengeHunting != null && NemesisFeature.EnableRevengeHunting.Value)
                {
                    // The feud target is the template's last attacker when one was recorded,
                    // otherwise its older revenge target.
                    replacement.RevengePlayerId = !string.IsNullOrEmpty(template.LastAttackerPlayerId) ? template.LastAttackerPlayerId : template.RevengePlayerId;
                    replacement.RevengePlayerName = !string.IsNullOrEmpty(template.LastAttackerPlayerName) ? template.LastAttackerPlayerName : template.RevengePlayerName;
                    // Revenge coordinates come from the last attack when LastAttackerUtcTicks is
                    // set; otherwise the old revenge position is kept.
                    replacement.RevengeX = template.LastAttackerUtcTicks > 0L ? template.LastAttackerX : template.RevengeX;
                    replacement.RevengeY = template.LastAttackerUtcTicks > 0L ? template.LastAttackerY : template.RevengeY;
                    replacement.RevengeZ = template.LastAttackerUtcTicks > 0L ? template.LastAttackerZ : template.RevengeZ;
                    // The feud is active only when either a player ID or a player name was
                    // inherited.
                    replacement.RevengeActive = !string.IsNullOrEmpty(replacement.RevengePlayerId) || !string.IsNullOrEmpty(replacement.RevengePlayerName);
                }
                replacement.History.Add("Returned as a roaming Nemesis at a new location after the fall of " + retired.Name + ".");
                if (replacement.RevengeActive) replacement.History.Add("Inherited a blood feud with " + (replacement.RevengePlayerName ?? "its former attacker") + ".");
                save.Nemeses.Add(replacement);
                // Marks the new instance as handled and maps it to its record, so the next scan
                // does not roll it and UpdateCombat can find it.
                _promotedThisSession.Add(character.GetInstanceID());
                _instanceToNemesis[InstanceKey(character)] = replacement.Id;
                ApplyNemesisStats(character, replacement);
                NemesisMutationVisuals.Apply(character, replacement);
                Announce(replacement, character);

                // The new territory is centred on the spawn point, with this replacement as
                // overlord and a stronghold level of at least 1.
                TerritoryRecord territory = new TerritoryRecord
                {
                    Id = replacement.TerritoryId,
                    Name = "The " + replacement.Prefab + " Marches",
                    Biome = string.IsNullOrEmpty(replacementBiome) ? "Unknown" : replacementBiome,
                    OverlordNemesisId = replacement.Id,
                    StrongholdName = "Roaming ground: " + replacement.Name,
                    StrongholdX = spawnPosition.x,
                    StrongholdY = spawnPosition.y,
                    StrongholdZ = spawnPosition.z,
                    StrongholdLevel = Mathf.Max(1, replacement.Rank),
                    LastUpdatedUtcTicks = now
                };
                save.Territories.Add(territory);
                // The old territory is closed only after the spawn and the records succeed, so
                // every failure path above leads to a retry.
                retired.ReplacementSpawned = true;
                retired.LastUpdatedUtcTicks = now;
                Save(save);
                _log?.LogMessage("A defeated Nemesis has returned as " + replacement.Name + " in " + territory.Biome + " at a new roaming location.");
            }
        }

        /// <summary>
        /// Samples at most 200 random points (100 per pass) on a ring 1100 to 2400 m around the old
        /// stronghold. A point is accepted when it lies within 9000 of the origin, has ground
        /// within ±300 in height, lies in a non-ocean biome, and is at least 1000 m from every
        /// other undefeated named stronghold. For example, a centre of (0,0,0), an angle of 90° and
        /// a distance of 1500 give the candidate (0, ground, 1500).
        /// </summary>
        private bool TryFindReplacementLocation(TerritoryRecord retired, WorldNemesisSave save, out Vector3 result, out string biome)
        {
            result = Vector3.zero;
            biome = null;
            Vector3 center = new Vector3(retired.StrongholdX, retired.StrongholdY, retired.StrongholdZ);
            string previousBiome = retired.Biome;

            // The first pass stays within familiar land. Only when that familiar ground is
            // unavailable may Nemesis leave its original biome in search of a valid home.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int attempt = 0; attempt < 100; attempt++)
                {
                    float angle = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
                    float distance = UnityEngine.Random.Range(1100f, 2400f);
                    // Only x and z are offset; y keeps the old stronghold's height until
                    // GetGroundHeight replaces it.
                    Vector3 candidate = center + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
                    // The distance is the full vector magnitude measured from the world origin,
                    // not from the old stronghold.
                    if (candidate.magnitude > 9000f) continue;
                    // If ZoneSystem is missing, the candidate keeps the old height; if
                    // GetGroundHeight throws, the sample is dropped.
                    try { if (ZoneSystem.instance != null) candidate.y = ZoneSystem.instance.GetGroundHeight(candidate); }
                    catch { continue; }
                    if (Mathf.Abs(candidate.y) > 300f) continue; // avoids ocean and unloaded terrain

                    string candidateBiome = GetBiomeName(candidate);
                    // Any biome name containing "Ocean" is rejected, as is a point whose biome
                    // cannot be read.
                    if (string.IsNullOrEmpty(candidateBiome) || candidateBiome.IndexOf("Ocean", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    // The first pass demands the old biome. When the old biome is empty or
                    // "Unknown", the first pass accepts any biome, so the second pass only repeats
                    // it.
                    if (pass == 0 && !string.IsNullOrEmpty(previousBiome) && previousBiome != "Unknown" &&
                        !string.Equals(candidateBiome, previousBiome, StringComparison.OrdinalIgnoreCase)) continue;

                    bool occupied = false;
                    foreach (TerritoryRecord territory in save.Territories)
                    {
                        // The retired territory itself, defeated territories and unnamed
                        // territories never block a candidate.
                        if (territory == null || territory == retired || territory.IsDefeated || string.IsNullOrEmpty(territory.StrongholdName)) continue;
                        Vector3 other = new Vector3(territory.StrongholdX, territory.StrongholdY, territory.StrongholdZ);
                        // Compares squared distances; a stronghold closer than 1000 m blocks the
                        // spot.
                        if ((candidate - other).sqrMagnitude < 1000f * 1000f) { occupied = true; break; }
                    }
                    if (occupied) continue;

                    result = candidate;
                    biome = candidateBiome;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true when there is no ZNet (single player), otherwise ZNet.IsServer(); any
        /// exception counts as not the server.
        /// </summary>
        private static bool IsWorldServer()
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null) return true; // single player; that process owns the world
                return net.IsServer();
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Runs the combat side for each registered Nemesis this process owns and whose record is
        /// alive. It picks a player target, renews a revenge order, recruits a warband, and then
        /// tries one signature ability. It returns at once when all four features are off, when no
        /// creature is registered, or when no characters or players are loaded.
        /// </summary>
        internal void UpdateCombat()
        {
            if (!NemesisFeature.EnableSignatureAttacks.Value &&
                (NemesisFeature.EnableRevengeHunting == null || !NemesisFeature.EnableRevengeHunting.Value) &&
                (NemesisFeature.HuntRange == null || NemesisFeature.HuntRange.Value <= 0f) &&
                (NemesisFeature.EnableWarbands == null || !NemesisFeature.EnableWarbands.Value)) return;
            if (_instanceToNemesis.Count == 0) return;
            Character[] characters = Character.GetAllCharacters().ToArray();
            Player[] players = Player.GetAllPlayers().ToArray();
            // Both arrays come from ToArray, so only the length checks can stop the pass here.
            if (characters == null || players == null || characters.Length == 0 || players.Length == 0) return;
            WorldNemesisSave save = GetCurrentWorld();
            bool updated = false;

            foreach (Character character in characters)
            {
                // Players are never treated as Nemeses, even if an entry for them exists in the
                // map.
                if (character == null || character.gameObject == null || IsPlayer(character)) continue;
                string nemesisId;
                // Only creatures with a runtime link are considered; unlinked creatures with a
                // networked name belong to another peer's bookkeeping.
                if (!_instanceToNemesis.TryGetValue(InstanceKey(character), out nemesisId)) continue;
                // Only the owner steers or fires abilities, so two peers never issue orders to the
                // same creature.
                if (!IsLocalOwner(character)) continue;

                NemesisRecord record = save.Nemeses.FirstOrDefault(n => n.Id == nemesisId && n.IsAlive);
                if (record == null) continue;
                // Targeting falls back to HuntNearest when no target is found; HuntNearest returns
                // null when the hunt range is 0 or less.
                Player target = FindNemesisTarget(character, players, record);
                if (target == null) target = HuntNearest(character, players);
                if (target == null) continue;
                // A revenge order is given only when the chosen target is the sworn player; any
                // other target leaves the feud untouched.
                if (record.RevengeActive && NemesisFeature.EnableRevengeHunting != null && NemesisFeature.EnableRevengeHunting.Value && IsRevengeTarget(target, record))
                    TryOrderRevenge(character, target, record);
                if (NemesisFeature.EnableWarbands != null && NemesisFeature.EnableWarbands.Value)
                    RecruitWarband(character, target, characters, record);

                // Health is read through ReadFloat; a result of 0 means it could not be read, and
                // the creature is skipped for abilities.
                float max = ReadFloat(character, "GetMaxHealth", "m_maxHealth", "m_maxHealthBase");
                float current = ReadFloat(character, "GetHealth", "m_health");
                if (max <= 0f) continue;
                // The fraction is clamped to 0..1; for example 300 of 1200 gives 0.25, which the
                // ability engine weighs together with distance.
                float healthFraction = Mathf.Clamp01(current / max);
                float distance = Vector3.Distance(character.transform.position, target.transform.position);

                // Only test the signature ability here. Vanilla AI still decides
                // chase, pathing, and normal targeting; the Nemesis never moves or
                // attacks an ownerless/local proxy unless it owns that character.
                if ((NemesisFeature.EnableSignatureAttacks == null || NemesisFeature.EnableSignatureAttacks.Value) &&
                    NemesisAbilityEngine.TryChoose(record, healthFraction, distance, DateTime.UtcNow.Ticks,
                                                   out NemesisAbilityEngine.AbilityDecision ability) &&
                    NemesisCombatExecutor.TryExecute(character, target, players, record, ability))
                {
                    // The cooldown is committed only after the executor reports success, so a
                    // chosen but failed ability does not use up its cooldown.
                    NemesisAbilityEngine.CommitExecution(record, ability, DateTime.UtcNow.Ticks);
                    record.LastSeenUtcTicks = DateTime.UtcNow.Ticks;
                    updated = true;
                    _log.LogMessage(record.Name + " executed " + ability.Ability + " against " + target.name + ".");
                }
            }
            // At most one save per tick, and only when an ability actually fired.
            if (updated) Save(save);
        }

        /// <summary>
        /// Picks a player in three stages: the avenged player within the pursuit range, then the
        /// creature's own AI target, then the nearest player within a short radius of 20 or 24 m.
        /// It returns null when all three find nothing.
        /// </summary>
        private static Player FindNemesisTarget(Character nemesis, Player[] players, NemesisRecord record)
        {
            // A revenge Nemesis is a vendetta, not an opportunistic aggro rule. Hunt
            // its supported avenger up to the configured distance; only when that
            // avenger is absent or dead may vanilla nearest-player targeting continue.
            if (record != null && record.RevengeActive && NemesisFeature.EnableRevengeHunting != null && NemesisFeature.EnableRevengeHunting.Value)
            {
                // The pursuit range is clamped to 20..250 m, with 80 when unset. A setting of 500
                // becomes 250, which gives a squared limit of 62,500.
                float pursuit = NemesisFeature.RevengePursuitRange != null ? Mathf.Clamp(NemesisFeature.RevengePursuitRange.Value, 20f, 250f) : 80f;
                float pursuitSqr = pursuit * pursuit;
                // Returns the first matching avenger within range, not the nearest; dead players
                // are skipped.
                foreach (Player p in players)
                    if (p != null && p.gameObject != null && !IsDead(p) && IsRevengeTarget(p, record))
                    {
                        float avengerDistance = (p.transform.position - nemesis.transform.position).sqrMagnitude;
                        if (avengerDistance <= pursuitSqr) return p;
                    }
            }

            // Prefer the Nemesis' own AI target when it already has one. This preserves
            // the mobs' own sight/hearing/aggro checks instead of applying a second range.
            try
            {
                // The method is resolved once per process; a null result is remembered and the
                // lookup is not repeated.
                if (!_baseAiTargetLookupResolved)
                {
                    _baseAiGetTargetCreature = AccessTools.Method(typeof(BaseAI), "GetTargetCreature", Type.EmptyTypes);
                    _baseAiTargetLookupResolved = true;
                }
                BaseAI ai = nemesis.GetComponent<BaseAI>();
                if (ai != null && _baseAiGetTargetCreature != null)
                {
                    // Only a Player target is used; if the AI targets a creature, the cast gives
                    // null and the bounded fallback runs.
                    Player vanillaTarget = _baseAiGetTargetCreature.Invoke(ai, null) as Player;
                    if (vanillaTarget != null && !IsDead(vanillaTarget))
                    {
                        // A revenge target the AI already chose is kept only within the pursuit
                        // range; beyond it, control falls to the bounded fallback, which ignores
                        // revenge.
                        if (record != null && record.RevengeActive && IsRevengeTarget(vanillaTarget, record))
                        {
                            float pursuit = NemesisFeature.RevengePursuitRange != null ? Mathf.Clamp(NemesisFeature.RevengePursuitRange.Value, 20f, 250f) : 80f;
                            if ((vanillaTarget.transform.position - nemesis.transform.position).sqrMagnitude <= pursuit * pursuit) return vanillaTarget;
                        }
                        else return vanillaTarget;
                    }
                }
            }
            catch { }

            // A bounded fallback for creatures that have no current target.
            // It deliberately uses a tight pursuit distance.
            Player best = null;
            // The fallback radius is 24 m for a Pursuer doctrine or the Predator mutation,
            // otherwise 20 m. The comparison is strict, so a player at exactly 20 m is not chosen.
            float bestDistanceSqr = record != null &&
                (record.CombatDoctrine == "Pursuer" || (record.Mutations != null && record.Mutations.Contains("Predator")))
                ? 24f * 24f : 20f * 20f;
            foreach (Player p in players)
            {
                if (p == null || p.gameObject == null || IsDead(p)) continue;
                float dSqr = (p.transform.position - nemesis.transform.position).sqrMagnitude;
                if (dSqr < bestDistanceSqr) { bestDistanceSqr = dSqr; best = p; }
            }
            return best;
        }

        /// <summary>
        /// An ID match needs the record to hold an ID and the player's ID to be equal. A name
        /// match, ignoring case, counts only when the record or the player lacks an ID. If the
        /// record holds ID "123" and the player has a different readable ID, a matching name is not
        /// enough.
        /// </summary>
        private static bool IsRevengeTarget(Player player, NemesisRecord record)
        {
            if (player == null || record == null) return false;
            string identity = GetPlayerIdentity(player);
            // A matching player name is only enough when an ID is missing.
            bool idMatches = !string.IsNullOrEmpty(record.RevengePlayerId) && identity == record.RevengePlayerId;
            bool legacyNameMatches = (string.IsNullOrEmpty(record.RevengePlayerId) || string.IsNullOrEmpty(identity)) && !string.IsNullOrEmpty(record.RevengePlayerName) && string.Equals(player.GetPlayerName(), record.RevengePlayerName, StringComparison.OrdinalIgnoreCase);
            return idMatches || legacyNameMatches;
        }

        /// <summary>
        /// Reads the player ID through a GetPlayerID method or an m_playerID field. Empty and "0"
        /// both become null, so IsRevengeTarget treats them as a missing ID.
        /// </summary>
        private static string GetPlayerIdentity(Player player)
        {
            if (player == null) return null;
            try
            {
                // The lookup runs on every call; nothing is cached here.
                MethodInfo getId = AccessTools.Method(player.GetType(), "GetPlayerID", null, null);
                if (getId != null)
                {
                    string id = Convert.ToString(getId.Invoke(player, null));
                    return string.IsNullOrEmpty(id) || id == "0" ? null : id;
                }
                FieldInfo idField = AccessTools.Field(player.GetType(), "m_playerID");
                if (idField != null)
                {
                    string id = Convert.ToString(idField.GetValue(player));
                    return string.IsNullOrEmpty(id) || id == "0" ? null : id;
                }
            }
            catch { }
            return null;
        }

        // MonsterAI.SetTarget is the game's own aggro call, so this steers the AI
        // without changing how the creature fights.

        private static void EnsureAiTargetMethods()
        {
            if (_aiSetTarget != null) return;
            _aiSetTarget = AccessTools.Method(typeof(MonsterAI), "SetTarget", new Type[] { typeof(Character) })
                        ?? AccessTools.Method(typeof(BaseAI), "SetTarget", new Type[] { typeof(Character) });
            _aiAlert = AccessTools.Method(typeof(BaseAI), "Alert", Type.EmptyTypes)
                      ?? AccessTools.Method(typeof(MonsterAI), "Alert", Type.EmptyTypes);
        }

        /// <summary>
        /// Looks for MonsterAI first, then BaseAI. It invokes SetTarget and then Alert when
        /// present, and returns true once SetTarget has run. Any reflection exception gives false.
        /// </summary>
        private static bool TrySetAiTarget(Character creature, Player target)
        {
            if (creature == null || target == null) return false;
            try
            {
                EnsureAiTargetMethods();
                if (_aiSetTarget == null) return false;
                Component ai = creature.GetComponent<MonsterAI>();
                if (ai == null) ai = creature.GetComponent<BaseAI>();
                if (ai == null) return false;
                _aiSetTarget.Invoke(ai, new object[] { target });
                if (_aiAlert != null) _aiAlert.Invoke(ai, null);
                return true;
            }
            catch { return false; }
        }

        // Steers the Nemesis AI toward the nearest living player within the hunt range.
        private Player HuntNearest(Character nemesis, Player[] players)
        {
            try
            {
                // A hunt range of zero or less disables hunting.
                float huntRange = NemesisFeature.HuntRange != null ? NemesisFeature.HuntRange.Value : 0f;
                if (huntRange <= 0f || nemesis == null) return null;
                Player best = null; float bestSqr = huntRange * huntRange;
                foreach (Player p in players)
                {
                    if (p == null || p.IsDead()) continue;
                    float d = (p.transform.position - nemesis.transform.position).sqrMagnitude;
                    if (d < bestSqr) { bestSqr = d; best = p; }
                }
                if (best == null) return null;

                // SetTarget re-alerts the creature, so re-aim at most every 3s;
                // the game keeps pursuing on its own in between.
                int key = nemesis.GetInstanceID();
                // Throttles re-aiming per creature. With the last order at 10.0, a call at 12.5
                // only returns the player, while a call at 13.0 re-aims. The nearest player is
                // returned whether or not an order was given.
                float now = Time.time;
                if (!_huntOrderAt.TryGetValue(key, out float last) || now - last >= 3f)
                {
                    _huntOrderAt[key] = now;
                    if (_huntOrderAt.Count > 200) _huntOrderAt.Clear(); // keys reused after despawn
                    TrySetAiTarget(nemesis, best);
                    // SetHuntPlayer is asked for in addition to the target; a missing AI or an
                    // exception is ignored.
                    try { nemesis.GetBaseAI()?.SetHuntPlayer(true); } catch { }
                }
                return best;
            }
            catch { return null; }
        }

        /// <summary>Every live creature the local client holds a Nemesis for. The owner check is
        /// deliberately NOT applied here — callers decide.</summary>
        internal List<KeyValuePair<Character, string>> LiveNemeses()
        {
            var result = new List<KeyValuePair<Character, string>>();
            try
            {
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c.gameObject == null || IsPlayer(c) || IsDead(c)) continue;
                    string name = NameOf(c);
                    if (name != null) result.Add(new KeyValuePair<Character, string>(c, name));
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Re-issues the revenge aggro order at most every 4 seconds per record. Because the time
        /// difference is clamped at zero, a clock that moves backwards holds further orders until
        /// it passes the stored time again. The recorded revenge position follows the target only
        /// when the order succeeded.
        /// </summary>
        private void TryOrderRevenge(Character nemesis, Player target, NemesisRecord record)
        {
            if (nemesis == null || target == null || record == null || !IsRevengeTarget(target, record)) return;
            long now = DateTime.UtcNow.Ticks;
            if (record.LastRevengeOrderUtcTicks > 0L &&
                TimeSpan.FromTicks(Math.Max(0L, now - record.LastRevengeOrderUtcTicks)).TotalSeconds < 4.0) return;
            if (TrySetAiTarget(nemesis, target))
            {
                record.LastRevengeOrderUtcTicks = now;
                record.RevengeX = target.transform.position.x;
                record.RevengeY = target.transform.position.y;
                record.RevengeZ = target.transform.position.z;
            }
        }

        /// <summary>
        /// Orders nearby allies at the Nemesis's target. An ally counts when it has the same
        /// faction, is locally owned, is within 24 m, is alive and has a ZDO identity. Existing
        /// members are always re-ordered; a new one joins only while the roster is below the wanted
        /// size. With a size of 3 and 3 members, a fourth ally in range is ignored while the three
        /// are re-targeted. The pass runs at most every 6 seconds.
        /// </summary>
        private void RecruitWarband(Character nemesis, Player target, Character[] characters, NemesisRecord record)
        {
            if (nemesis == null || target == null || characters == null || record == null) return;
            // The configured size is clamped to 0..8, with 3 when unset; 0 turns recruiting off.
            int wanted = NemesisFeature.WarbandSize != null ? Mathf.Clamp(NemesisFeature.WarbandSize.Value, 0, 8) : 3;
            if (wanted <= 0) return;
            long now = DateTime.UtcNow.Ticks;
            if (record.LastWarbandOrderUtcTicks > 0L &&
                TimeSpan.FromTicks(Math.Max(0L, now - record.LastWarbandOrderUtcTicks)).TotalSeconds < 6.0) return;

            bool recruitedNew = false;
            foreach (Character member in characters)
            {
                if (member == null || member == nemesis || member.gameObject == null || IsPlayer(member) || IsDead(member)) continue;
                if (member.m_faction != nemesis.m_faction) continue; // only the same hostile faction may be summoned
                if (!IsLocalOwner(member)) continue;               // never remote-order another client/server creature
                float distance = (member.transform.position - nemesis.transform.position).sqrMagnitude;
                if (distance > 24f * 24f) continue;                // "nearby allies", not a long-distance puppet master
                string identity = GetCreatureIdentity(member);
                if (string.IsNullOrEmpty(identity)) continue;

                // Members are stored by persistent ZDO identity, so a warrior stays on the roster
                // across reloads.
                if (!record.WarbandMembers.Contains(identity))
                {
                    if (record.WarbandMembers.Count >= wanted) continue;
                    record.WarbandMembers.Add(identity); recruitedNew = true;
                }
                TrySetAiTarget(member, target);
            }
            record.WarbandRecruitments = record.WarbandMembers.Count;
            // The throttle stamp is set on every pass that gets past the checks, even when no one
            // was in range.
            record.LastWarbandOrderUtcTicks = now;
            if (recruitedNew)
            {
                record.History.Add("Recruited " + record.WarbandMembers.Count + " persistent warriors into its warband.");
                // Saves only when someone new joined; the throttle stamp alone reaches disk with a
                // later save.
                Save(GetCurrentWorld());
            }
        }

        /// <summary>
        /// Map pins for every living roaming Nemesis that overlords an undefeated territory whose
        /// ID starts with "wildlands-". The pin sits at the stronghold coordinates. Chunk
        /// territories from EnsureTerritory share that prefix, so they qualify too. Any exception
        /// gives the pins gathered so far.
        /// </summary>
        internal List<KeyValuePair<string, Vector3>> RoamingPins()
        {
            var result = new List<KeyValuePair<string, Vector3>>();
            try
            {
                WorldNemesisSave save = GetCurrentWorld();
                if (save == null || save.Nemeses == null || save.Territories == null) return result;
                foreach (NemesisRecord record in save.Nemeses)
                {
                    if (record == null || !record.IsAlive || !record.IsRoaming) continue;
                    TerritoryRecord place = save.Territories.FirstOrDefault(t => t != null && !t.IsDefeated && t.OverlordNemesisId == record.Id && t.Id != null && t.Id.StartsWith("wildlands-"));
                    if (place != null) result.Add(new KeyValuePair<string, Vector3>(WithNemesisSuffix(record.Name), new Vector3(place.StrongholdX, place.StrongholdY, place.StrongholdZ)));
                }
            }
            catch { }
            return result;
        }

        /// <summary>Instantiate() gives a local object only; Valheim requires the
        /// networked ZNetScene spawn path for creatures. The overload shape differs by version,
        /// so choose a compatible (Vector3, Quaternion) create path from the
        /// current game assembly at runtime.</summary>
        internal static GameObject SpawnNetworked(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            if (prefab == null || ZNetScene.instance == null) return null;
            MethodInfo[] spawnMethods;
            try
            {
                // Collects every SpawnObject overload whose return type is GameObject, shortest
                // parameter list first, so the simplest matching shape is tried first.
                spawnMethods = typeof(ZNetScene).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(m => m.Name == "SpawnObject" && typeof(GameObject).IsAssignableFrom(m.ReturnType))
                    .OrderBy(m => m.GetParameters().Length)
                    .ToArray();
            }
            catch (Exception ex)
            {
                // A diagnostic is worth one line; later attempts retry silently.
                if (!_spawnApiDiagnosticLogged)
                {
                    _spawnApiDiagnosticLogged = true;
                    NemesisFeature.Logger?.LogWarning("Nemesis could not inspect SpawnObject overloads: " + ex.GetType().Name + ": " + ex.Message);
                }
                return null;
            }

            foreach (MethodInfo spawn in spawnMethods)
            {
                var parameters = spawn.GetParameters();
                object[] args = new object[parameters.Length];
                bool ok = true, hasPosition = false, hasPrefab = false;
                // Fills each argument by type: each Vector3 gets the position, each Quaternion the
                // rotation and each GameObject the prefab. Numbers get 0, bools get false, and
                // declared defaults are used. Any other parameter rules the overload out.
                for (int i = 0; i < parameters.Length; i++)
                {
                    Type t = parameters[i].ParameterType;
                    if (t == typeof(Vector3))    { args[i] = position; hasPosition = true; }
                    else if (t == typeof(Quaternion)){ args[i] = rotation; }
                    else if (t == typeof(GameObject)){ args[i] = prefab; hasPrefab = true; }
                    else if (t == typeof(long))  { args[i] = 0L; }
                    else if (t == typeof(int))   { args[i] = 0; }
                    else if (t == typeof(bool))  { args[i] = false; }
                    else if (parameters[i].HasDefaultValue) { args[i] = parameters[i].DefaultValue; }
                    else { ok = false; break; }
                }
                // Never fall into an overload that lacks a position or a prefab.
                if (!ok || !hasPosition || !hasPrefab) continue;
                try
                {
                    // The first overload that returns a non-null object wins; exceptions move on
                    // to the next candidate.
                    GameObject result = spawn.Invoke(ZNetScene.instance, args) as GameObject;
                    if (result != null) return result;
                }
                catch (Exception ex)
                {
                    if (!_spawnApiDiagnosticLogged)
                    {
                        _spawnApiDiagnosticLogged = true;
                        NemesisFeature.Logger?.LogWarning("Nemesis SpawnObject overload failed (" + spawn + "): " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
                    }
                }
            }

            // Reached only when no overload produced an object; it falls back to a plain Unity
            // Instantiate of the prefab.
            try
            {
                GameObject local = UnityEngine.Object.Instantiate(prefab, position, rotation);
                if (local != null) return local;
            }
            catch (Exception ex) { NemesisFeature.Logger?.LogWarning("Nemesis Instantiate fallback failed: " + ex.Message); }
            // Logs the candidate signatures when Instantiate also gave nothing and no spawn
            // diagnostic has been written yet.
            if (!_spawnApiDiagnosticLogged)
            {
                _spawnApiDiagnosticLogged = true;
                string shapes = string.Join("; ", spawnMethods.Select(m => m.ToString()).ToArray());
                NemesisFeature.Logger?.LogWarning("Nemesis found no compatible SpawnObject overload. Candidates: " + (string.IsNullOrEmpty(shapes) ? "none found" : shapes));
            }
            return null;
        }

        /// <summary>
        /// Calls IsDead through reflection, or else reads an m_dead field. Anything missing or
        /// failing gives false, so the character counts as alive.
        /// </summary>
        private static bool IsDead(Character character)
        {
            try
            {
                MethodInfo isDead = AccessTools.Method(character.GetType(), "IsDead", null, null);
                if (isDead != null) return Convert.ToBoolean(isDead.Invoke(character, null));
                FieldInfo deadField = AccessTools.Field(character.GetType(), "m_dead");
                if (deadField != null) return Convert.ToBoolean(deadField.GetValue(character));
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Gives a registered, living Nemesis the chance to survive. It returns true only when
        /// health was set and the record advanced. Escapes are capped by MaxEscapes; each try
        /// raises EscapeAttempts, and a lost roll saves that count. On success, health is set to
        /// the escape fraction, and the level, rank, territory, scars, mutations and feud are
        /// updated before the creature is pushed away and saved.
        /// </summary>
        internal bool TryEscape(Character character)
        {
            if (character == null || character.gameObject == null) return false;
            string id; string key = InstanceKey(character);
            if (!_instanceToNemesis.TryGetValue(key, out id)) return false;
            WorldNemesisSave save = GetCurrentWorld();
            NemesisRecord record = save.Nemeses.FirstOrDefault(n => n.Id == id && n.IsAlive);
            if (record == null) return false;
            if (!NemesisFeature.EnableEscapes.Value || record.Escapes >= NemesisFeature.MaxEscapes.Value) return false;
            record.EscapeAttempts++;
            // A lost roll still saves, so the raised EscapeAttempts reaches disk.
            if (UnityEngine.Random.value > Mathf.Clamp01(NemesisFeature.EscapeChance.Value)) { Save(save); return false; }

            try
            {
                float max = ReadFloat(character, "GetMaxHealth", "m_maxHealth", "m_maxHealthBase");
                if (max <= 0f) return false;
                // The fraction is clamped to 0.05..0.75 and the result is at least 1. With a max
                // of 800 and a fraction of 0.3, the creature keeps 240 health.
                float retained = Mathf.Max(1f, max * Mathf.Clamp(NemesisFeature.EscapeHealthFraction.Value, 0.05f, 0.75f));
                // If health cannot be written, the escape fails. The raised attempt count stays in
                // memory until the next save.
                if (!TrySetHealth(character, retained)) return false;
                // Opens a 3-second window that WasRecentlyEscaped reports.
                _recentEscapeUntil[character.GetInstanceID()] = Time.time + 3f;

                record.Escapes++;
                // Each escape adds at least one level. From level 7 with 2 levels per escape, the
                // Nemesis reaches 9, so its rank goes from 1 (Scout) to 2 (Hunter) and a new
                // signature ability is chosen.
                record.Level += Mathf.Max(1, NemesisFeature.LevelsPerEscape.Value);
                int previousRank = record.Rank;
                record.Rank = RankForLevel(record.Level);
                record.RankTitle = RankTitleForLevel(record.Level);
                if (record.Rank > previousRank)
                {
                    record.SignatureAbility = PickSignatureAbility(record.Personality, record.CombatTrait);
                    record.History.Add("Advanced to " + record.RankTitle + " and developed " + record.SignatureAbility + ".");
                }
                // The stronghold level rises with the rank only when this record is the
                // territory's overlord; it is never lowered.
                TerritoryRecord territory = save.Territories.FirstOrDefault(t => t.Id == record.TerritoryId);
                if (territory != null && territory.OverlordNemesisId == record.Id)
                {
                    territory.StrongholdLevel = Mathf.Max(territory.StrongholdLevel, record.Rank);
                    territory.LastUpdatedUtcTicks = DateTime.UtcNow.Ticks;
                }
                EvolveAfterEscape(record);
                // A feud starts only when a player hit the creature within the last 45 seconds;
                // RecordIncomingHit clears this stamp when a non-player lands the latest hit.
                bool recentPlayerAttack = record.LastAttackerUtcTicks > 0L &&
                    TimeSpan.FromTicks(Math.Max(0L, DateTime.UtcNow.Ticks - record.LastAttackerUtcTicks)).TotalSeconds <= 45.0;
                if (NemesisFeature.EnableRevengeHunting != null && NemesisFeature.EnableRevengeHunting.Value && recentPlayerAttack &&
                    (!string.IsNullOrEmpty(record.LastAttackerPlayerId) || !string.IsNullOrEmpty(record.LastAttackerPlayerName)))
                {
                    record.RevengePlayerId = record.LastAttackerPlayerId;
                    record.RevengePlayerName = record.LastAttackerPlayerName;
                    record.RevengeX = record.LastAttackerX;
                    record.RevengeY = record.LastAttackerY;
                    record.RevengeZ = record.LastAttackerZ;
                    record.RevengeActive = true;
                    record.History.Add("Swore revenge on " + (record.RevengePlayerName ?? "its attacker") + ".");
                }
                record.HasEscaped = true;
                record.LastEscapeUtcTicks = DateTime.UtcNow.Ticks;
                record.LastSeenUtcTicks = record.LastEscapeUtcTicks;
                // Stored as a whole percent; 240 of 800 gives 30.
                record.LastKnownHealthPercent = Mathf.RoundToInt((retained / max) * 100f);
                record.History.Add("Escaped a killing blow on " + DateTime.UtcNow.ToString("u") + "; returned at level " + record.Level + ".");
                // Reapplies the scaled health for the new level. ApplyNemesisStats keeps the
                // health ratio, so the escaped health is carried over to the new maximum.
                ApplyNemesisStats(character, record);
                NemesisMutationVisuals.Apply(character, record);
                TryRetreat(character);
                Save(save);
                _log.LogMessage("Nemesis escaped: " + record.Name + " (escape " + record.Escapes + ", level " + record.Level + ").");
                return true;
            }
            catch (Exception ex)
            {
                _log.LogWarning("Nemesis escape was skipped safely: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Every escape adds one random scar, which may repeat. A mutation is then added only when
        /// mutations are on, the count is below the cap (clamped to 1..5), and the chance roll
        /// succeeds. It is chosen among the five that the record does not have yet.
        /// </summary>
        private void EvolveAfterEscape(NemesisRecord record)
        {
            if (record == null) return;
            if (record.Mutations == null) record.Mutations = new List<string>();
            if (record.Scars == null) record.Scars = new List<string>();

            string scar = Pick(new[] { "Ash-scarred", "Riven-hide", "Frostbitten", "Storm-seared", "Battle-split" });
            record.Scars.Add(scar);
            record.History.Add("Earned a lasting scar: " + scar + ".");

            if (NemesisFeature.EnableMutations == null || !NemesisFeature.EnableMutations.Value) return;
            if (record.Mutations.Count >= Mathf.Clamp(NemesisFeature.MaxMutationsPerNemesis.Value, 1, 5)) return;
            if (UnityEngine.Random.value > Mathf.Clamp01(NemesisFeature.MutationChanceOnEscape.Value)) return;

            List<string> available = new[] { "Ironhide", "Bloodrage", "Fleetfoot", "Predator", "Stormblood" }
                .Where(m => !record.Mutations.Contains(m)).ToList();
            if (available.Count == 0) return;
            string mutation = Pick(available.ToArray());
            record.Mutations.Add(mutation);
            record.LastMutationUtcTicks = DateTime.UtcNow.Ticks;
            record.History.Add("Evolved with permanent mutation: " + mutation + ".");
            _log.LogMessage(record.Name + " developed the mutation " + mutation + ".");
        }

        /// <summary>
        /// Renames a plain vanilla name from the biome pool and publishes the name on every call.
        /// Then, on the owner only, it scales max health. The return value is true when health was
        /// written or the base health was captured for the first time, which tells
        /// ScanLoadedCreatures to save.
        /// </summary>
        private bool ApplyNemesisStats(Character character, NemesisRecord record)
        {
            if (character == null || record == null || !record.IsAlive) return false;
            // Always publish the name; publishing is idempotent.
            try
            {
                // A plain vanilla name is replaced by a unique name from the biome pool.
                if (NemesisHoverNamePatch.IsPlainVanillaName(character, record.Name))
                {
                    WorldNemesisSave rebornSave = GetCurrentWorld();
                    if (rebornSave != null)
                    {
                        string plain = record.Name;
                        record.Name = WithNemesisSuffix(UniqueNemesisName(GetBiomeName(character.transform.position), rebornSave));
                        record.History.Add("Renamed from '" + plain + "' to '" + record.Name + "'.");
                    }
                }
            }
            catch { }
            PublishName(character, record);
            // Non-owners stop after publishing; PublishName itself writes the ZDO only on the
            // owner.
            if (!IsLocalOwner(character)) return false;
            try
            {
                float currentMax = ReadFloat(character, "GetMaxHealth", "m_maxHealth");
                if (currentMax <= 0f) return false;
                // Tracks whether the record changed even when health ends up unchanged.
                bool persisted = false;

                // m_maxHealth belongs to the owner. Remember the unscaled max health once.
                if (record.BaseMaxHealth <= 0f) { record.BaseMaxHealth = currentMax; persisted = true; }

                // HealthPerLevel is clamped to 0..2. With base 500, level 5 and 0.1 per level, the
                // level multiplier is 1.4; Ironhide at 0.08 makes it 1.08 more, so the target is
                // 500 × 1.4 × 1.08 = 756.
                float healthPerLevel = NemesisFeature.HealthPerLevel == null ? 0f : Mathf.Clamp(NemesisFeature.HealthPerLevel.Value, 0f, 2f);
                float levelMultiplier = 1f + Mathf.Max(0, record.Level - 1) * healthPerLevel;
                float traitMultiplier = 1f;
                if (record.Mutations != null && record.Mutations.Contains("Ironhide"))
                {
                    float perStack = NemesisFeature.MutationHealthBonusPerStack == null ? 0.08f : Mathf.Clamp(NemesisFeature.MutationHealthBonusPerStack.Value, 0f, 0.25f);
                    traitMultiplier += perStack;
                }
                // The target is never below the base. When both the last applied value and the
                // current max are within 0.5 of it, nothing is rewritten.
                float target = Mathf.Max(record.BaseMaxHealth, record.BaseMaxHealth * levelMultiplier * traitMultiplier);
                // Idempotent: skip the ZDO rewrite when already at the target value.
                if (record.LastAppliedMaxHealth > 0f && Math.Abs(record.LastAppliedMaxHealth - target) < 0.5f
                    && Math.Abs(currentMax - target) < 0.5f)
                {
                    return persisted;
                }
                // Without a SetMaxHealth(float) method, nothing is scaled, but a newly captured
                // base is still reported.
                MethodInfo setMax = AccessTools.Method(character.GetType(), "SetMaxHealth", new Type[] { typeof(float) });
                if (setMax == null) return persisted;
                float oldHealth = ReadFloat(character, "GetHealth", "m_health");
                // Keeps the fraction of health that was left. At 250 of 500, the ratio is 0.5, so
                // a new max of 756 gives 378 health, clamped to 1..target.
                float healthRatio = currentMax > 0f ? Mathf.Clamp01(oldHealth / currentMax) : 1f;
                setMax.Invoke(character, new object[] { target });
                TrySetHealth(character, Mathf.Clamp(target * healthRatio, 1f, target));
                record.LastAppliedMaxHealth = target;
                record.LastSeenUtcTicks = DateTime.UtcNow.Ticks;
                return true;
            }
            catch (Exception ex) { _log.LogDebug("Nemesis health scaling skipped for " + record.Name + ": " + ex.Message); }
            return false;
        }

        /// <summary>
        /// A character without a ZNetView counts as local; a failed owner check counts as not
        /// owned.
        /// </summary>
        internal static bool IsLocalOwner(Character character)
        {
            try
            {
                ZNetView view = character != null ? character.GetComponent<ZNetView>() : null;
                if (view == null) return true;
                return view.IsOwner();
            }
            catch { return false; }
        }

        /// <summary>
        /// Caches reflection per "type|method" key. The first call for a key decides which fields
        /// are stored, and only the first field found is ever read.
        /// </summary>
        private sealed class FloatReader { internal MethodInfo Method; internal FieldInfo[] Fields; }
        private static readonly Dictionary<string, FloatReader> _floatReaders = new Dictionary<string, FloatReader>();

        /// <summary>
        /// Prefers the named method and falls back to the first field that exists. It returns 0
        /// when neither exists or a call throws; callers treat 0 as unreadable health.
        /// </summary>
        internal static float ReadFloat(object target, string methodName, params string[] fieldNames)
        {
            try
            {
                Type targetType = target.GetType();
                string key = targetType.FullName + "|" + methodName;
                FloatReader reader;
                if (!_floatReaders.TryGetValue(key, out reader))
                {
                    reader = new FloatReader { Method = AccessTools.Method(targetType, methodName, null, null) };
                    var fields = new List<FieldInfo>();
                    foreach (string name in fieldNames)
                    {
                        FieldInfo field = AccessTools.Field(targetType, name);
                        if (field != null) fields.Add(field);
                    }
                    reader.Fields = fields.ToArray();
                    _floatReaders[key] = reader;
                }
                if (reader.Method != null) return Convert.ToSingle(reader.Method.Invoke(target, null));
                if (reader.Fields.Length > 0) return Convert.ToSingle(reader.Fields[0].GetValue(target));
            }
            catch { }
            return 0f;
        }

        /// <summary>
        /// Writes through SetHealth(float), or else a float m_health field, and returns false when
        /// neither exists. Reflection exceptions are not caught here and reach the caller's
        /// handler.
        /// </summary>
        internal static bool TrySetHealth(Character character, float health)
        {
            Type type = character.GetType();
            MethodInfo setter = AccessTools.Method(type, "SetHealth", new Type[] { typeof(float) });
            if (setter != null) { setter.Invoke(character, new object[] { health }); return true; }
            FieldInfo field = AccessTools.Field(type, "m_health");
            if (field != null && field.FieldType == typeof(float)) { field.SetValue(character, health); return true; }
            return false;
        }

        /// <summary>
        /// Pushes the creature 5 m in a random horizontal direction, and only when it has no view
        /// or this process owns it. A nearly vertical random vector falls back to forward, so the
        /// step is never zero.
        /// </summary>
        private static void TryRetreat(Character character)
        {
            try
            {
                ZNetView view = character != null ? character.GetComponent<ZNetView>() : null;
                if (view != null && !view.IsOwner()) return;
                Vector3 direction = UnityEngine.Random.insideUnitSphere;
                direction.y = 0f;
                if (direction.sqrMagnitude < 0.01f) direction = Vector3.forward;
                character.transform.position += direction.normalized * 5f;
            }
            catch { }
        }

        /// <summary>
        /// True while Time.time is at or before the stored deadline; an expired entry is removed on
        /// the first check after it lapses.
        /// </summary>
        internal bool WasRecentlyEscaped(Character character)
        {
            if (character == null) return false;
            int id = character.GetInstanceID();
            float until;
            if (!_recentEscapeUntil.TryGetValue(id, out until)) return false;
            if (Time.time <= until) return true;
            _recentEscapeUntil.Remove(id);
            return false;
        }

        /// <summary>
        /// Marks the linked, living record dead and counts the defeat. The owner alone rolls the
        /// reward drop. If the record overlorded an undefeated territory, the territory is closed,
        /// its capture is cleared, its warlords are released, and the regeneration time is set that
        /// ProcessStrongholdRegeneration waits for. Finally the instance link is dropped and the
        /// world is saved.
        /// </summary>
        internal void RecordDeath(Character character)
        {
            if (character == null) return;
            WorldNemesisSave save = GetCurrentWorld();
            string key = InstanceKey(character);
            string id;
            if (!_instanceToNemesis.TryGetValue(key, out id)) return;

            NemesisRecord record = save.Nemeses.FirstOrDefault(n => n.Id == id && n.IsAlive);
            if (record == null) return;
            record.IsAlive = false;
            record.TimesDefeated++;

            if (IsLocalOwner(character)) NemesisLegendaryItems.TryDropReward(character, record);

            // Keep an anti-farm delay: killing a Territory Overlord does not cancel
            // replacement forever, but still prevents an instant self-respawn loop.
            TerritoryRecord territory = save.Territories.FirstOrDefault(t => t.Id == record.TerritoryId);
            if (territory != null && territory.OverlordNemesisId == record.Id && !territory.IsDefeated)
            {
                long now = DateTime.UtcNow.Ticks;
                territory.IsDefeated = true;
                // The delay is clamped to 1..1440 minutes, with 10 when unset; a death at time T
                // can regenerate at T + 10 minutes at the earliest.
                territory.RegenerateAfterUtcTicks = now + TimeSpan.FromMinutes(NemesisFeature.StrongholdRegenerationDelayMinutes != null ? Mathf.Clamp(NemesisFeature.StrongholdRegenerationDelayMinutes.Value, 1f, 1440f) : 10f).Ticks;
                territory.ReplacementSpawned = false;
                territory.OverlordNemesisId = null;
                territory.IsCaptured = false;
                territory.CapturedByPlayerId = null;
                territory.CapturedByName = null;
                territory.LastUpdatedUtcTicks = now;
                // Warlords lose their territory link, so a later EnsureTerritory can place them
                // somewhere new.
                foreach (string warlordId in territory.WarlordIds)
                {
                    NemesisRecord warlord = save.Nemeses.FirstOrDefault(n => n != null && n.Id == warlordId && n.IsAlive);
                    if (warlord != null) warlord.TerritoryId = null;
                }
                territory.WarlordIds.Clear();
                record.History.Add("Defeated. It will return as a roaming Nemesis at a different location.");
            }
            record.LastSeenUtcTicks = DateTime.UtcNow.Ticks;
            record.History.Add("Defeated on " + DateTime.UtcNow.ToString("u"));
            // Only the instance link is removed; the ID stays in _promotedThisSession, so the body
            // is not rolled for promotion again.
            _instanceToNemesis.Remove(key);
            Save(save);
        }

        /// <summary>
        /// Builds a new living record with a fresh GUID, the prefab name without "(Clone)", and a
        /// level of at least 1 with the matching rank and title. Personality, trait, affinity and
        /// weakness are random picks. The name is the PoV display name when one exists, otherwise
        /// an unused name from the biome pool. The nested History initializer adds to the list the
        /// record already holds rather than assigning a new one.
        /// </summary>
        private NemesisRecord CreateNemesis(Character character, WorldNemesisSave save, string identity)
        {
            string prefab = NormalizePrefab(character.gameObject.name);
            int startLevel = Mathf.Max(1, NemesisFeature.StartingLevel.Value);
            string[] personalities = { "Vengeful", "Cunning", "Brutal", "Defiant", "Patient", "Bloodthirsty" };
            string[] traits = { "Shieldbreaker", "Stalker", "Berserker", "Ambusher", "Ironhide", "Spellhunter" };
            string[] affinities = { "Fire", "Frost", "Lightning", "Poison", "Spirit", "None" };
            string id = Guid.NewGuid().ToString("N");
            string biome = GetBiomeName(character.transform.position);
            string povName = TryGetPovDisplayName(character);
            string name = povName ?? UniqueNemesisName(biome, save);
            string personality = Pick(personalities);
            string trait = Pick(traits);
            return new NemesisRecord { Id = id, Name = WithNemesisSuffix(name), Prefab = prefab, CreatureIdentity = identity, WorldId = save.WorldId, Level = startLevel,
                Rank = RankForLevel(startLevel), Personality = personality, CombatTrait = trait, ElementalAffinity = Pick(affinities), Weakness = Pick(new[] { "Fire", "Frost", "Lightning", "Poison", "Spirit", "Blunt" }),
                SignatureAbility = PickSignatureAbility(personality, trait), CombatDoctrine = "Adaptive", RankTitle = RankTitleForLevel(startLevel), IsAlive = true,
                IsRoaming = NemesisFeature.EnableRoaming.Value, CreatedUtcTicks = DateTime.UtcNow.Ticks, LastSeenUtcTicks = DateTime.UtcNow.Ticks,
                Mutations = new List<string>(), Scars = new List<string>(), History = {{ "First emerged as a Nemesis: " + DateTime.UtcNow.ToString("u") }} };
        }

        // Uses PoV's display name, but never a plain vanilla reading; _inPovLookup
        // keeps a re-entrant lookup from recursing.
        private static string TryGetPovDisplayName(Character character)
        {
            // Returns null without PoV, when the call is re-entered, when the reading is a plain
            // vanilla name or blank, and on any exception. The finally block clears the guard on
            // every path.
            if (character == null || !NemesisHoverNamePatch.HasPoV) return null;
            if (_inPovLookup) return null;
            _inPovLookup = true;
            try
            {
                // Strip rich text so the name stays plain.
                string plain = NemesisHoverNamePatch.StripRichText(character.GetHoverName());
                if (NemesisHoverNamePatch.IsPlainVanillaName(character, plain)) return null;
                return string.IsNullOrWhiteSpace(plain) ? null : WithNemesisSuffix(plain);
            }
            catch { return null; }
            finally { _inPovLookup = false; }
        }

        // Call this after PoV or another UI renamer has evaluated its own reading.
        // The owner publishes the name to the ZDO and the saved record follows it.
        internal void SyncExternalName(Character character, string externalName)
        {
            // A blank external name is ignored, so an empty reading never overwrites a saved name.
            if (character == null || string.IsNullOrWhiteSpace(externalName)) return;
            try
            {
                string name = WithNemesisSuffix(NemesisHoverNamePatch.StripRichText(externalName));
                ZNetView view = character.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    ZDO zdo = view.GetZDO();
                    // Writes the ZDO only when this peer owns it and the value differs.
                    if (zdo != null && zdo.IsOwner() && zdo.GetString(NameKey, "") != name) zdo.Set(NameKey, name);
                }

                string id;
                if (!_instanceToNemesis.TryGetValue(InstanceKey(character), out id)) return;
                WorldNemesisSave save = GetCurrentWorld();
                NemesisRecord record = save?.Nemeses?.FirstOrDefault(n => n != null && n.Id == id && n.IsAlive);
                // The record changes only for a linked, living Nemesis whose name actually
                // differs; nothing is saved here, so the change reaches disk with the next Save.
                if (record == null || string.Equals(record.Name, name, StringComparison.Ordinal)) return;
                string oldName = record.Name;
                record.Name = name;
                // Keep the saved territory label from diverging from the new name.
                if (!string.IsNullOrEmpty(record.TerritoryId) && save.Territories != null)
                {
                    TerritoryRecord territory = save.Territories.FirstOrDefault(t => t != null && t.Id == record.TerritoryId && t.OverlordNemesisId == record.Id);
                    // Replaces the old name inside the stronghold label; for example, "Old
                    // Nemesis's Stronghold" becomes "New Nemesis's Stronghold" when the old name
                    // was "Old Nemesis".
                    if (territory != null && !string.IsNullOrEmpty(territory.StrongholdName) && !string.IsNullOrEmpty(oldName))
                        territory.StrongholdName = territory.StrongholdName.Replace(oldName, name);
                }
            }
            catch { }
        }

        /// <summary>
        /// Counts how the player fights a linked Nemesis. Melee, ranged, magic and block each raise
        /// one counter, ignoring case, while any other style only refreshes the last-seen time. The
        /// learned counter and the doctrine are then re-derived.
        /// </summary>
        internal void RecordCombatObservation(Character character, string style)
        {
            if (character == null || string.IsNullOrEmpty(style)) return;
            string id;
            if (!_instanceToNemesis.TryGetValue(InstanceKey(character), out id)) return;
            // The lookup does not require the record to be alive.
            NemesisRecord record = GetCurrentWorld().Nemeses.FirstOrDefault(n => n.Id == id);
            if (record == null) return;

            switch (style.ToLowerInvariant())
            {
                case "melee": record.MeleePressure++; break;
                case "ranged": record.RangedPressure++; break;
                case "magic": record.MagicPressure++; break;
                case "block": record.BlockPressure++; break;
            }
            record.LastSeenUtcTicks = DateTime.UtcNow.Ticks;
            UpdateLearnedCounter(record);
            UpdateCombatDoctrine(record);
            float clock;
            _observationSaveClock.TryGetValue(character.GetInstanceID(), out clock);
            // The clock grows by the current frame time per observation, not by wall time. At 0.02
            // s per frame, a save needs 750 observations.
            clock += Time.deltaTime;
            if (clock >= 15f) { Save(GetCurrentWorld()); clock = 0f; }
            _observationSaveClock[character.GetInstanceID()] = clock;
        }

        /// <summary>
        /// For a linked Nemesis, stores the attacker when it is a Player: ID, name, position and
        /// time. When the attacker is another Character, the attacker fields are cleared; when it
        /// is unknown or null, they are left alone. The hit is then classified and passed on as a
        /// combat observation.
        /// </summary>
        internal void RecordIncomingHit(Character character, object hit)
        {
            if (character == null || hit == null) return;
            string id;
            if (_instanceToNemesis.TryGetValue(InstanceKey(character), out id))
            {
                try
                {
                    // Reads the attacker through a GetAttacker method, or else an m_attacker
                    // field.
                    object raw = AccessTools.Method(hit.GetType(), "GetAttacker", null, null)?.Invoke(hit, null)
                              ?? AccessTools.Field(hit.GetType(), "m_attacker")?.GetValue(hit);
                    Player player = raw as Player;
                    NemesisRecord record = GetCurrentWorld().Nemeses.FirstOrDefault(n => n.Id == id && n.IsAlive);
                    if (record != null && player != null)
                    {
                        record.LastAttackerPlayerId = GetPlayerIdentity(player);
                        record.LastAttackerPlayerName = player.GetPlayerName();
                        Vector3 attackedFrom = player.transform.position;
                        record.LastAttackerX = attackedFrom.x; record.LastAttackerY = attackedFrom.y; record.LastAttackerZ = attackedFrom.z;
                        record.LastAttackerUtcTicks = DateTime.UtcNow.Ticks;
                    }
                    else if (record != null && raw is Character)
                    {
                        // The most recent hostile attacker was not a player. Do not inherit
                        // or promote a stale player feud onto a PvE kill.
                        record.LastAttackerPlayerId = null; record.LastAttackerPlayerName = null; record.LastAttackerUtcTicks = 0;
                    }
                }
                catch { }
            }

            // Runs for every hit; RecordCombatObservation then ignores creatures with no link.
            string style = ClassifyHit(hit);
            if (!string.IsNullOrEmpty(style)) RecordCombatObservation(character, style);
        }

        /// <summary>
        /// Sums the fire, frost, lightning, poison and spirit damage. A sum above 0.01 means magic,
        /// anything else melee; this classifier never returns ranged or block.
        /// </summary>
        private static string ClassifyHit(object hit)
        {
            try
            {
                object damage = AccessTools.Field(hit.GetType(), "m_damage")?.GetValue(hit);
                if (damage == null) return null;
                Type type = damage.GetType();
                float elemental = ReadDamage(damage, type, "m_fire") + ReadDamage(damage, type, "m_frost") +
                                  ReadDamage(damage, type, "m_lightning") + ReadDamage(damage, type, "m_poison") +
                                  ReadDamage(damage, type, "m_spirit");
                if (elemental > 0.01f) return "magic";
                // Non-elemental hits are treated as melee pressure.
                return "melee";
            }
            catch { return null; }
        }

        /// <summary>
        /// A missing field or an unconvertible value counts as 0 damage.
        /// </summary>
        private static float ReadDamage(object damage, Type type, string field)
        {
            object value = AccessTools.Field(type, field)?.GetValue(damage);
            if (value == null) return 0f;
            try { return Convert.ToSingle(value); } catch { return 0f; }
        }

        /// <summary>
        /// Once the largest pressure reaches 3, the matching counter is added. Ties resolve melee,
        /// then ranged, then magic, then block, so melee 3 and magic 3 give AntiMelee. Counters
        /// only accumulate.
        /// </summary>
        private static void UpdateLearnedCounter(NemesisRecord record)
        {
            int highest = Math.Max(Math.Max(record.MeleePressure, record.RangedPressure), Math.Max(record.MagicPressure, record.BlockPressure));
            if (highest < 3) return;
            string counter = record.MeleePressure == highest ? "AntiMelee" :
                             record.RangedPressure == highest ? "AntiRanged" :
                             record.MagicPressure == highest ? "AntiMagic" : "GuardBreaker";
            if (!record.LearnedCounters.Contains(counter)) record.LearnedCounters.Add(counter);
        }

        /// <summary>
        /// Needs at least 6 observations in total and uses the same tie order. Melee 2 with magic 4
        /// gives Spellbreaker. History gets an entry only when the doctrine changes.
        /// </summary>
        private static void UpdateCombatDoctrine(NemesisRecord record)
        {
            int total = record.MeleePressure + record.RangedPressure + record.MagicPressure + record.BlockPressure;
            if (total < 6) return;
            int highest = Math.Max(Math.Max(record.MeleePressure, record.RangedPressure), Math.Max(record.MagicPressure, record.BlockPressure));
            string doctrine = record.MeleePressure == highest ? "Duelist" : record.RangedPressure == highest ? "Pursuer" :
                              record.MagicPressure == highest ? "Spellbreaker" : "GuardCrusher";
            if (!string.Equals(record.CombatDoctrine, doctrine, StringComparison.Ordinal))
            {
                record.CombatDoctrine = doctrine;
                if (record.History == null) record.History = new List<string>();
                record.History.Add("Adapted combat doctrine: " + doctrine + ".");
            }
        }

        private static string UniqueNemesisName(string biome, WorldNemesisSave save)
        {
            // Removes underscores and spaces and lowers the case, so "BlackForest" finds
            // "blackforest", and "Mountains" is mapped to the "mountain" pool. An unknown or null
            // biome falls back to every pool combined.
            string normalized = (biome ?? string.Empty).Replace("_", string.Empty).Replace(" ", string.Empty).ToLowerInvariant();
            if (normalized == "mountains") normalized = "mountain";
            string[] baseNames;
            if (!NamePools.TryGetValue(normalized, out baseNames))
            {
                var all = new List<string>();
                foreach (var pool in NamePools.Values) all.AddRange(pool);
                baseNames = all.ToArray();
            }

            // Taken names are compared with the suffix and ignoring case, so "Urgrim Stonebark"
            // and "Urgrim Stonebark Nemesis" clash.
            HashSet<string> existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (save != null && save.Nemeses != null)
                foreach (NemesisRecord record in save.Nemeses)
                    if (record != null && !string.IsNullOrEmpty(record.Name)) existing.Add(WithNemesisSuffix(record.Name));

            List<string> available = new List<string>();
            foreach (string baseName in baseNames)
                if (!existing.Contains(WithNemesisSuffix(baseName))) available.Add(baseName);
            if (available.Count > 0) return available[UnityEngine.Random.Range(0, available.Count)];

            // If every proper name in the biome is already in use, retain a generated epithet.
            string baseName2 = baseNames[UnityEngine.Random.Range(0, baseNames.Length)];
            for (int number = 2; number < 100; number++)
            {
                string candidate = baseName2 + " " + ToRoman(number);
                if (!existing.Contains(WithNemesisSuffix(candidate))) return candidate;
            }
            return baseName2;
        }

        /// <summary>
        /// 1..10 become Roman numerals and larger numbers stay decimal, so 11 gives "11"; 0 gives
        /// an empty string.
        /// </summary>
        private static string ToRoman(int n)
        {
            string[] roman = { "", "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X" };
            if (n < roman.Length) return roman[n];
            return n.ToString();
        }

        /// <summary>
        /// The first rule that matches wins, checking trait and personality together. A Stalker
        /// trait with a Brutal personality gives Ambush, and any combination that matches no rule
        /// gives RelentlessPursuit.
        /// </summary>
        private static string PickSignatureAbility(string personality, string trait)
        {
            if (trait == "Stalker" || personality == "Cunning") return "Ambush";
            if (trait == "Shieldbreaker" || trait == "Berserker" || personality == "Brutal") return "SunderingStrike";
            if (trait == "Spellhunter") return "DisruptingHowl";
            if (trait == "Ironhide" || personality == "Defiant") return "IronResolve";
            if (personality == "Bloodthirsty") return "BloodFrenzy";
            return "RelentlessPursuit";
        }

        /// <summary>
        /// Title thresholds at levels 8, 15, 25, 35 and 50; they must stay in step with
        /// RankForLevel.
        /// </summary>
        private static string RankTitleForLevel(int level)
        {
            if (level >= 50) return "Eternal Nemesis";
            if (level >= 35) return "Overlord";
            if (level >= 25) return "Warlord";
            if (level >= 15) return "Champion";
            if (level >= 8) return "Hunter";
            return "Scout";
        }

        /// <summary>
        /// Ranks 1..6, with the same thresholds as RankTitleForLevel; NormalizeSave recomputes any
        /// rank outside this range.
        /// </summary>
        private static int RankForLevel(int level)
        {
            if (level >= 50) return 6;   // Eternal Nemesis
            if (level >= 35) return 5;   // Overlord
            if (level >= 25) return 4;   // Warlord
            if (level >= 15) return 3;   // Champion
            if (level >= 8) return 2;    // Hunter
            return 1;                    // Scout
        }

        /// <summary>
        /// A blank name becomes "Nameless Nemesis". Otherwise the name is trimmed and " Nemesis" is
        /// appended unless already present, ignoring case, so applying it twice changes nothing. A
        /// name that is exactly "Nemesis" has no leading space and still gets the suffix.
        /// </summary>
        internal static string WithNemesisSuffix(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "Nameless Nemesis";
            name = name.Trim();
            if (!name.EndsWith(" Nemesis", StringComparison.OrdinalIgnoreCase)) return name + " Nemesis";
            return name;
        }

        /// <summary>
        /// Takes the PoV reading into the record when one is available, then publishes the suffixed
        /// name to the ZDO.
        /// </summary>
        private static void PublishName(Character character, NemesisRecord record)
        {
            if (character == null || record == null) return;
            try
            {
                // Prefer PoV's already computed reading; a plain vanilla reading is
                // skipped, and the re-entry guard falls back to the saved name.
                string pov = TryGetPovDisplayName(character);
                if (!string.IsNullOrEmpty(pov)) record.Name = pov;
                string publishedName = WithNemesisSuffix(record.Name);
                ZNetView view = character.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) return;
                ZDO zdo = view.GetZDO();
                if (zdo == null) return;
                // Never steal ownership; only the owner publishes, and only when the value changed.
                if (zdo.IsOwner() && zdo.GetString(NameKey, "") != publishedName) zdo.Set(NameKey, publishedName);
            }
            catch { }
        }

        /// <summary>
        /// Reads the published name from the ZDO on any peer; an invalid view, a missing ZDO or an
        /// empty value gives null.
        /// </summary>
        internal static string NetworkName(Character character)
        {
            try
            {
                ZNetView view = character != null ? character.GetComponent<ZNetView>() : null;
                if (view == null || !view.IsValid()) return null;
                string name = view.GetZDO().GetString(NameKey, "");
                return string.IsNullOrEmpty(name) ? null : name;
            }
            catch { return null; }
        }

        /// <summary>
        /// A character counts as a Nemesis when a published ZDO name exists or a living linked
        /// record does.
        /// </summary>
        internal bool IsNemesis(Character character) { return NameOf(character) != null; }

        /// <summary>
        /// The published ZDO name wins, replaced by the PoV reading when there is one. Otherwise
        /// the local record is used through the instance map, and a PoV reading found on the way is
        /// copied into the record.
        /// </summary>
        internal string NameOf(Character character)
        {
            if (character == null) return null;
            string povName = TryGetPovDisplayName(character);
            string networked = NetworkName(character);
            if (networked != null) return povName ?? networked;

            string id;
            if (!_instanceToNemesis.TryGetValue(InstanceKey(character), out id)) return null;
            NemesisRecord record = GetCurrentWorld()?.Nemeses?.FirstOrDefault(n => n != null && n.Id == id && n.IsAlive);
            if (record == null) return null;
            if (!string.IsNullOrEmpty(povName)) record.Name = povName;
            return WithNemesisSuffix(record.Name);
        }




        /// <summary>
        /// Shows a centre-screen "has come" message with a direction cue. Nothing is shown when
        /// announcements are off, when there is no local player or HUD, or when the player is at a
        /// loot site or at a height of 1000 or more. Nothing is shown either when the creature is
        /// beyond the announce range, which defaults to 300; a range of 0 or less removes the
        /// distance check.
        /// </summary>
        private static void Announce(NemesisRecord record, Character character)
        {
            try
            {
                if (NemesisFeature.AnnounceArrival == null || !NemesisFeature.AnnounceArrival.Value || record == null) return;
                Player local = Player.m_localPlayer;
                if (local == null || MessageHud.instance == null) return;

                // No announcement while the local player is at a loot site or up in the arena.
                if (BrareVia.EndlessPortal.IsLootSite(local.transform.position) ||
                    local.transform.position.y >= 1000f) return;

                float range = NemesisFeature.AnnounceRange != null
                    ? NemesisFeature.AnnounceRange.Value : 300f;
                if (range > 0f && character != null)
                {
                    Vector3 d = character.transform.position - local.transform.position;
                    if (d.sqrMagnitude > range * range) return;
                }

                string displayName = TryGetPovDisplayName(character);
                if (!string.IsNullOrEmpty(displayName)) record.Name = displayName;
                string who = string.IsNullOrEmpty(record.Name)
                    ? "A Nemesis" : WithNemesisSuffix(record.Name);

                // Direction cue: a steady threat is findable, not just a surprise.
                string compass = "";
                try
                {
                    if (character != null)
                    {
                        Vector3 d = character.transform.position - local.transform.position;
                        float hFlat = new Vector2(d.x, d.z).magnitude;
                        string[] dirs = { "east", "north-east", "north", "north-west", "west", "south-west", "south", "south-east" };
                        // The angle is measured from east (+x) toward north (+z) and rounded to
                        // 45° steps. An offset of (0,·,100) gives 90°, step 2, north;
                        // (−100,·,−100) gives 225°, step 5, south-west; 350° rounds to step 8,
                        // which the modulo turns into 0, east.
                        int dir = Mathf.RoundToInt(Mathf.Repeat(Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg, 360f) / 45f) % 8;
                        // The vertical note is added only when the height difference exceeds 15 m.
                        compass = " (" + Mathf.RoundToInt(hFlat) + " m " + dirs[dir] +
                                  (Mathf.Abs(d.y) > 15f ? (d.y > 0f ? ", above you" : ", below you") : "") + ")";
                        // Arrival diagnostics: position, distance and whether the creature is active.
                        NemesisFeature.Logger?.LogInfo("Nemesis announced: " + who + " at " +
                            character.transform.position + ", " + Mathf.RoundToInt(hFlat) +
                            " m from you, active=" + character.gameObject.activeInHierarchy + ".");
                    }
                }
                catch { }

                // The text comes from the localization key, with "{0} has come!" as the fallback,
                // and is coloured red.
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                    "<color=#C0392B>" + BrareVia.EternalLocalization.F("nemesis.has_come", "{0} has come!", who) + compass + "</color>",
                    0, null, false, true);
            }
            catch { }
        }

        /// <summary>
        /// Promotes a specific creature with no chance roll, unlike the scan. The Enabled toggle,
        /// the boss and animal rules and the living cap still apply. The cap is checked before the
        /// existing-link check, so at the cap even a creature that is already registered returns
        /// false.
        /// </summary>
        internal bool TryPromote(Character character)
        {
            try
            {
                if (character == null || character.gameObject == null || IsPlayer(character)) return false;
                if (NemesisFeature.Enabled == null || !NemesisFeature.Enabled.Value) return false;
                if (IsBoss(character) && !NemesisFeature.AllowBosses.Value) return false;
                if (IsAnimalCreature(character)) return false;

                WorldNemesisSave save = GetCurrentWorld();
                if (save == null || save.Nemeses == null) return false;
                int active = 0;
                foreach (NemesisRecord r in save.Nemeses) if (r != null && r.IsAlive) active++;
                if (active >= NemesisFeature.MaxActiveNemeses.Value) return false;

                string key = InstanceKey(character);
                // An already-linked creature reports success without creating a second record.
                if (_instanceToNemesis.ContainsKey(key)) return true;

                string identity = GetCreatureIdentity(character);
                NemesisRecord record = CreateNemesis(character, save, identity);
                record.History.Add("Summoned by a Corrupted Stone.");
                save.Nemeses.Add(record);
                _promotedThisSession.Add(character.GetInstanceID());
                _instanceToNemesis[key] = record.Id;
                ApplyNemesisStats(character, record);
                NemesisMutationVisuals.Apply(character, record);
                _log?.LogMessage("A Corrupted Stone summoned a Nemesis: " + record.Name + " (" + record.Prefab + "), level " + record.Level + ".");
                Announce(record, character);
                if (NemesisFeature.EnableTerritories != null && NemesisFeature.EnableTerritories.Value)
                    EnsureTerritory(save, record, character);
                Save(save);
                return true;
            }
            catch (Exception ex)
            {
                _log?.LogWarning("Nemesis promotion at a Corrupted Stone failed safely: " + ex.Message);
                return false;
            }
        }

        // Animal prefabs can never become Nemeses. Matching strips the
        // Unity "(Clone)" suffix and compares the exact prefab name.
        private static readonly HashSet<string> AnimalNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Boar", "Boar_piggy", "Deer", "Neck", "Wolf", "Wolf_cub", "Hare",
            "Hen", "Chicken", "Chicken_Adult", "Lox", "Lox_Calf", "Turtle", "Serpent",
            "Crow", "Gull", "Bat", "Fox", "Asksvin", "Asksvin_hatchling",
            "Volture", "Deathsquito", "Tick", "Leech", "Leech_cave", "Blob", "BlobElite", "BlobTar"
        };
        /// <summary>
        /// Cuts everything from "(Clone)" on when it is not at the start, so "Wolf(Clone)" becomes
        /// "Wolf" and matches the list, ignoring case. Names not in the list are then passed to the
        /// external wildlife check.
        /// </summary>
        internal static bool IsAnimalPrefab(string n)
        {
            if (string.IsNullOrEmpty(n)) return false;
            int idx = n.IndexOf("(Clone)", StringComparison.Ordinal);
            if (idx > 0) n = n.Substring(0, idx).Trim();
            if (AnimalNames.Contains(n)) return true;
            // A dungeon's own critters are animals by its ecology, not by this list.
            if (BrareVia.GlobalLootCurrency.IsAnimalOrWildlife(n)) return true;
            return false;
        }

        // A creature is an animal when its faction is the animal faction or its
        // prefab is a known animal.
        internal static bool IsAnimalCreature(Character c)
        {
            try
            {
                if (c == null || c.gameObject == null) return false;
                string p = Utils.GetPrefabName(c.gameObject);
                if (c.m_faction == Character.Faction.AnimalsVeg) return true;
                return IsAnimalPrefab(p);
            }
            catch { return false; }
        }

        /// <summary>
        /// Instance IDs last only for a session, so these keys never persist; the saved link
        /// between a creature and its record is the ZDO identity.
        /// </summary>
        private static string InstanceKey(Character character)
        {
            return character == null ? string.Empty : character.GetInstanceID().ToString();
        }

        /// <summary>
        /// Gives "zdo:" plus the ZDO uid, or null when there is no view or ZDO or the uid text is
        /// blank.
        /// </summary>
        private static string GetCreatureIdentity(Character character)
        {
            try
            {
                ZNetView view = character != null ? character.GetComponent<ZNetView>() : null;
                ZDO zdo = view != null ? view.GetZDO() : null;
                if (zdo == null) return null;
                string uid = zdo.m_uid.ToString();
                return string.IsNullOrWhiteSpace(uid) ? null : "zdo:" + uid;
            }
            catch { return null; }
        }

        /// <summary>
        /// Gives the record a territory. It uses the record's existing territory, or else one keyed
        /// by prefab and 256 m grid cell, created when missing. An empty overlord slot makes this
        /// record overlord with its stronghold here; otherwise the record is added as a warlord
        /// once. Without a character, the position is the origin.
        /// </summary>
        private void EnsureTerritory(WorldNemesisSave save, NemesisRecord record, Character character = null)
        {
            Vector3 position = character != null ? character.transform.position : Vector3.zero;
            TerritoryRecord territory = !string.IsNullOrEmpty(record.TerritoryId)
                ? save.Territories.FirstOrDefault(t => t.Id == record.TerritoryId) : null;
            if (territory == null)
            {
                // Chunk-based stable identifier.
                string cell = Mathf.FloorToInt(position.x / 256f) + "_" + Mathf.FloorToInt(position.z / 256f);
                string territoryId = "wildlands-" + record.Prefab + "-" + cell;
                territory = save.Territories.FirstOrDefault(t => t.Id == territoryId);
                if (territory == null)
                {
                    territory = new TerritoryRecord { Id = territoryId, Name = "The " + record.Prefab + " Marches", Biome = "Unknown", LastUpdatedUtcTicks = DateTime.UtcNow.Ticks };
                    save.Territories.Add(territory);
                }
            }
            if (string.IsNullOrEmpty(territory.OverlordNemesisId))
            {
                territory.OverlordNemesisId = record.Id;
                territory.StrongholdName = record.Name + "'s Stronghold";
                territory.StrongholdX = position.x; territory.StrongholdY = position.y; territory.StrongholdZ = position.z;
                territory.StrongholdLevel = Mathf.Max(1, record.Rank);
                // A new Overlord inherits the wild area, never a conquest from its predecessor.
                territory.IsCaptured = false;
                territory.CapturedByPlayerId = null;
                territory.CapturedByName = null;
            }
            else if (territory.OverlordNemesisId != record.Id && !territory.WarlordIds.Contains(record.Id)) territory.WarlordIds.Add(record.Id);
            if (string.IsNullOrEmpty(territory.StrongholdName))
            {
                territory.StrongholdName = record.Name + "'s Stronghold";
                territory.StrongholdX = position.x; territory.StrongholdY = position.y; territory.StrongholdZ = position.z;
                territory.StrongholdLevel = Mathf.Max(1, record.Rank);
                territory.LastUpdatedUtcTicks = DateTime.UtcNow.Ticks;
            }
            // A placeholder biome is filled in once it can be read at the position.
            if (string.IsNullOrEmpty(territory.Biome) || territory.Biome == "Unknown")
            {
                string resolvedBiome = GetBiomeName(position);
                if (!string.IsNullOrEmpty(resolvedBiome)) territory.Biome = resolvedBiome;
            }
            record.TerritoryId = territory.Id;
        }

        /// <summary>
        /// Returns the text form of the biome found at the position, or null when the lookup
        /// throws.
        /// </summary>
        private static string GetBiomeName(Vector3 position)
        {
            try
            {
                object biome = Heightmap.FindBiome(position);
                return biome == null ? null : biome.ToString();
            }
            catch { return null; }
        }

        /// <summary>
        /// Uses the ZNet world name, or "default-world" when there is none. The first request per
        /// world loads the JSON file, then the .bak, and otherwise creates a new schema 5 save. The
        /// result is normalized and cached, so the file is read only once per world per process.
        /// </summary>
        private WorldNemesisSave GetCurrentWorld()
        {
            string worldId = "default-world";
            try
            {
                ZNet net = ZNet.instance;
                string name = net != null ? net.GetWorldName() : null;
                if (name != null) worldId = name;
            }
            catch { }
            string key = SafeFile(worldId);
            WorldNemesisSave save;
            if (!_worlds.TryGetValue(key, out save))
            {
                string path = Path.Combine(_root, key + ".json");
                save = TryLoadWorld(path);
                if (save == null)
                {
                    save = TryLoadWorld(path + ".bak");
                    if (save != null) _log.LogWarning("Recovered Nemesis data from backup for world " + worldId + ".");
                }
                if (save == null) save = new WorldNemesisSave { WorldId = worldId, SchemaVersion = 5 };
                NormalizeSave(save, worldId);
                _worlds[key] = save;
            }
            return save;
        }

        /// <summary>
        /// Writes every cached world, not only the current one.
        /// </summary>
        internal void SaveAll()
        {
            foreach (WorldNemesisSave save in _worlds.Values) Save(save);
        }

        /// <summary>
        /// A missing file or unreadable JSON gives null, which leads GetCurrentWorld to try the
        /// backup and then a new save.
        /// </summary>
        private static WorldNemesisSave TryLoadWorld(string path)
        {
            try { if (!File.Exists(path)) return null; return JsonUtility.FromJson<WorldNemesisSave>(File.ReadAllText(path)); }
            catch { return null; }
        }

        /// <summary>
        /// Replaces null lists with empty ones and adds the name suffix. Levels below 1 become 1,
        /// ranks outside 1..6 are recomputed from the level, and an empty title is filled. A rank
        /// already within range is kept even if it disagrees with the level. Null entries are
        /// skipped.
        /// </summary>
        private static void NormalizeSave(WorldNemesisSave save, string worldId)
        {
            if (save == null) return;
            if (string.IsNullOrEmpty(save.WorldId)) save.WorldId = worldId;
            if (save.Nemeses == null) save.Nemeses = new List<NemesisRecord>();
            if (save.Territories == null) save.Territories = new List<TerritoryRecord>();
            foreach (NemesisRecord record in save.Nemeses)
            {
                if (record == null) continue;
                if (record.History == null) record.History = new List<string>();
                if (record.LearnedCounters == null) record.LearnedCounters = new List<string>();
                if (record.Mutations == null) record.Mutations = new List<string>();
                if (record.Scars == null) record.Scars = new List<string>();
                if (record.WarbandMembers == null) record.WarbandMembers = new List<string>();
                record.Name = WithNemesisSuffix(record.Name);
                if (record.Level < 1) record.Level = 1;
                if (record.Rank < 1 || record.Rank > 6) record.Rank = RankForLevel(record.Level);
                if (string.IsNullOrEmpty(record.RankTitle)) record.RankTitle = RankTitleForLevel(record.Level);
            }
            foreach (TerritoryRecord territory in save.Territories)
            {
                if (territory == null) continue;
                if (territory.WarlordIds == null) territory.WarlordIds = new List<string>();
                if (territory.ChampionIds == null) territory.ChampionIds = new List<string>();
                if (territory.FortressPrefabNames == null) territory.FortressPrefabNames = new List<string>();
            }
            save.SchemaVersion = 5;
        }

        private void Save(WorldNemesisSave save)
        {
            if (save == null) return;
            // The file name comes from the save's WorldId, which matches the cache key whenever
            // WorldId equals the world name.
            string path = Path.Combine(_root, SafeFile(save.WorldId) + ".json");
            string temporary = path + ".tmp";
            string backup = path + ".bak";
            try
            {
                Directory.CreateDirectory(_root);
                NormalizeSave(save, save.WorldId);
                File.WriteAllText(temporary, JsonUtility.ToJson(save, true));
                // Atomic where the platform supports it; the Copy/Move fallback still
                // preserves the previous file as a .bak if Replace is unavailable.
                if (File.Exists(path))
                {
                    try { File.Replace(temporary, path, backup, true); }
                    catch { File.Copy(path, backup, true); File.Delete(path); File.Move(temporary, path); }
                }
                else File.Move(temporary, path);
            }
            catch (Exception ex)
            {
                try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
                _log.LogError("Could not save Nemesis world data: " + ex.Message);
            }
        }

        private static bool IsPlayer(Character c)
        {
            // A character is a player when its type name contains "Player", ignoring case, or an
            // IsPlayer method returns true; exceptions give false.
            try { return c.GetType().Name.IndexOf("Player", StringComparison.OrdinalIgnoreCase) >= 0 || (bool)(AccessTools.Method(c.GetType(), "IsPlayer")?.Invoke(c, null) ?? false); }
            catch { return false; }
        }

        private static bool IsBoss(Character c)
        {
            // Lowercased substring match on the object name, so "Eikthyr(Clone)" matches. Any name
            // containing "elder", "queen" or "boss" also counts.
            string prefab = c.gameObject.name.ToLowerInvariant();
            return prefab.Contains("boss") || prefab.Contains("eikthyr") || prefab.Contains("elder") || prefab.Contains("bonemass") || prefab.Contains("moder") || prefab.Contains("goblinking") || prefab.Contains("queen") || prefab.Contains("fader");
        }

        /// <summary>
        /// Removes "(Clone)" wherever it appears and trims; null becomes "Unknown".
        /// </summary>
        private static string NormalizePrefab(string name) { return (name ?? "Unknown").Replace("(Clone)", "").Trim(); }

        /// <summary>
        /// Keys are lowercase biome names without spaces or underscores, matching what
        /// UniqueNemesisName builds; each pool holds six names.
        /// </summary>
        private static readonly Dictionary<string, string[]> NamePools = new Dictionary<string, string[]>
        {
            ["meadows"] = new[] { "Hjallvarg the Antlered Oathbreaker", "Gnarlfen the Hedge-Wolf", "Brakka Thistlehide", "Ormund Mudtusk", "Skerra the Cairn-Watcher", "Vellmar the Hollow Stag" },
            ["blackforest"] = new[] { "Rotviðr the Hollow Root", "Greydrak Thornhide", "Moldrun the Pinebreaker", "Askvarg the Lantern-Eater", "Urgrim Stonebark", "Nyhvel the Deep-Canopy" },
            ["swamp"] = new[] { "Draugrkon the Drowned King", "Mirewrack the Bloated", "Sotmaw Bogcaller", "Vrakul the Leech-Crowned", "Bylgja Rotwater", "Hrafnmyr the Sunken" },
            ["mountain"] = new[] { "Skjoldrime the Frostmaw", "Isvarg Cragfang", "Jökulbrand the Snowblind", "Hrimdalr Peakbreaker", "Fenrisk the Howling Scar", "Stormtorr Whitepaw" },
            ["plains"] = new[] { "Skarnulf the Fuling-Bane", "Gorvak Tallgrass", "Hakkarn the Ember-Rider", "Ulfgard Sunscourge", "Brannoth the Spear-Sworn", "Tharkul Dustmane" },
            ["mistlands"] = new[] { "Myrkveig the Veil Matriarch", "Seidrak the Fogwoven", "Dimmuvar Gloamthorn", "Nebulor the Hushed", "Vethra Mistwalker", "Skuggar the Lantern-Thief" },
            ["ashlands"] = new[] { "Surtvar the Cinder Reaver", "Eldmaw the Ashen Crown", "Brennisk Emberhide", "Kolvarg the Slag-Born", "Azrath the Soulflayer", "Belzakar the Ashen Crown" },
            ["deepnorth"] = new[] { "Hrimkall the White Warden", "Frostgrim Icebound", "Valdrisk the Rimed Throne", "Jotunar Coldmaw", "Skadrun the Glacier-Hearted", "Nivalis the Endless Winter" }
        };

        /// <summary>
        /// A blank value becomes "default-world". Every character invalid in file names, and both
        /// slash kinds, becomes '_', so world names map to flat files under _root.
        /// </summary>
        private static string SafeFile(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) value = "default-world";
            foreach (char invalid in Path.GetInvalidFileNameChars()) value = value.Replace(invalid, '_');
            value = value.Replace('/', '_').Replace('\\', '_');
            return value;
        }

        /// <summary>
        /// Uniform pick; the integer Random.Range excludes its upper bound, so every index from 0
        /// to Length−1 can come up.
        /// </summary>
        private static string Pick(string[] values) { return values[UnityEngine.Random.Range(0, values.Length)]; }
    }
}
