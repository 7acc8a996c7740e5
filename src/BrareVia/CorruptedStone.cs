using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BrareVia
{
    // =====================================================================
    //  CORRUPTED STONES OF SVEIGDIR
    //  While nobody is near, the stones stand dormant. When a player comes
    //  close, the stone wakes and creatures come in waves for the whole
    //  wave time, with extra elites at planned moments. The encounter ends
    //  when the time is up, or when the players have been away for a while
    //  (then it is won only if most of the creatures were beaten). A won
    //  stone drops its rewards, explodes and is moved to a spot of the same
    //  biome; a lost one goes back to rest and waits.
    // =====================================================================

    // One Corrupted Stone. State (dormant / active) lives in the ZDO so it
    // survives server and client restarts and is seen by everyone.
    internal sealed class CorruptedStone : MonoBehaviour
    {
        /// <summary>
        /// Filled and emptied by OnEnable and OnDisable, so it only ever holds enabled stones.
        /// </summary>
        internal static readonly HashSet<CorruptedStone> Loaded = new HashSet<CorruptedStone>();

        // What the stones look like: either the built-in jagged black marble
        // stone, or the world object or location named by "Stone model",
        // built once and scaled to the configured size.
        private bool _lookDone;
        private float _lookTry;
        private static GameObject _look;
        private static bool _lookSearched;
        private static bool _lookTold;

        private static GameObject Look() {
            var want = (CorruptedStones.Model.Value ?? "").Trim();
            // An empty name means no model: null, so nothing is searched.
            if (want.Length == 0) return null;
            // Once found, the model is kept for all stones.
            if (_look != null) return _look;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(want) : null;
            if (prefab != null) return _look = prefab;
            // Not a world object: look through the zone system's locations.
            var zs = ZoneSystem.instance;
            if (zs == null) return null;
            try {
                // Every location is walked: the handle resolves its prefab by
                // name, or by an asset that may have to be loaded first.
                var all = Fast.Field<System.Collections.IEnumerable>(zs, "m_locations");
                if (all == null) return null;
                foreach (var loc in all) {
                    if (loc == null) continue;
                    var name = Fast.Field<string>(loc, "m_prefabName") ?? "";
                    var asset = Fast.Field<object>(loc, "m_prefab");
                    var prefab_ = asset as GameObject;
                    if (prefab_ == null && asset != null) {
                        // Not loaded yet: ask it to load, and look again.
                        try {
                            var load = AccessTools.Method(asset.GetType(), "Load");
                            load?.Invoke(asset, null);
                        } catch { }
                        prefab_ = AccessTools.Property(asset.GetType(), "Asset")?.GetValue(asset, null) as GameObject;
                    }
                    if (name.Length == 0 && prefab_ != null) name = prefab_.name;
                    if (name.Equals(want, StringComparison.OrdinalIgnoreCase) && prefab_ != null) {
                        _look = prefab_;
                        break;
                    }
                }
            } catch (Exception e) {
                if (!_lookTold) {
                    _lookTold = true;
                    BrareViaPlugin.Log.LogWarning("Corrupted Stones: looking for the model: " + e.Message);
                }
            }
            // A name that is never found only warns once, and only after a player is in the world.
            if (_look == null && !_lookSearched && ZNet.instance != null
                && Player.m_localPlayer != null) {
                // Once a player is in the world, everything that can be
                // found has been: say so once.
                _lookSearched = true;
                BrareViaPlugin.Log.LogWarning("Corrupted Stones: '" + want + "' not found as an object or a location; the Ward stone look stays.");
            } else if (_look != null) {
                BrareViaPlugin.Log.LogInfo("Corrupted Stones: they look like '" + _look.name + "'.");
            }
            return _look;
        }

        // Give the holder an instance of the model: jagged stone, flat bottom.
        private void TryLook() {
            // Retried at most every 2 s until a look is applied.
            if (_lookDone || Time.time < _lookTry) return;
            _lookTry = Time.time + 2f;
            var want = (CorruptedStones.Model.Value ?? "").Trim();
            var corrupted = want.Length == 0
                || want.Equals("Corrupted", StringComparison.OrdinalIgnoreCase)
                || want.Equals("StoneCircle", StringComparison.OrdinalIgnoreCase);
            var model = corrupted ? null : Look();
            // The named model is not found yet: _lookDone stays false, so the search runs again
            // later.
            if (!corrupted && model == null) return;
            _lookDone = true;
            try {
                // Hidden while it is cloned and its scripts are taken away.
                var holder = new GameObject("EDLookHolder");
                // Cloned under an inactive parent, the copy's scripts do not run Awake or OnEnable
                // before they are removed.
                holder.SetActive(false);
                var look = corrupted ? BuildCorruptedStoneLook() : Instantiate(model, holder.transform);
                if (look == null) {
                    Destroy(holder);
                    // Cleared so the next try, 2 s later, builds it again.
                    _lookDone = false;
                    return;
                }
                if (!corrupted) {
                    // Three passes: some scripts check at install time that their
                    // siblings are still there.
                    for (var pass = 0; pass < 3; pass++)
                        foreach (var mb in look.GetComponentsInChildren<MonoBehaviour>(true))
                            if (mb != null) try { DestroyImmediate(mb); } catch { }

                    // A model is only a look: no network ID, no physics, no
                    // particle effects.
                    foreach (var nv in look.GetComponentsInChildren<ZNetView>(true))
                        if (nv != null) DestroyImmediate(nv);
                    foreach (var rb in look.GetComponentsInChildren<Rigidbody>(true))
                        if (rb != null) DestroyImmediate(rb);
                    foreach (var fx in look.GetComponentsInChildren<ParticleSystem>(true))
                        if (fx != null) fx.gameObject.SetActive(false);
                }
                look.name = "CorruptedStoneLook";
                // Held by the stone, and given the size before the holder
                // goes, so nothing of the first moment is missed.
                look.transform.SetParent(transform, false);
                // The built-in stone is raised so it rises from the ground.
                look.transform.localPosition = corrupted ? Vector3.up * 2.7f : Vector3.zero;
                look.transform.localRotation = Quaternion.identity;
                // Always the configured metres, whatever the prefab's own size
                // and whatever the scale of the object it is put on.
                var lsc = transform.lossyScale;
                var ss = CorruptedStones.ModelScale.Value;
                // Divides out the stone's own scale. Example: ModelScale 2 on a stone scaled 0.5
                // gives a local scale of 4, which is 2 in the world. The 0.001 floor keeps a zero
                // scale from dividing by zero.
                look.transform.localScale = new Vector3(ss / Mathf.Max(0.001f, lsc.x),
                    ss / Mathf.Max(0.001f, lsc.y), ss / Mathf.Max(0.001f, lsc.z));
                Destroy(holder);

                // The plain stone here is only the marker and the trigger: its
                // look is the model now.
                foreach (var r in GetComponentsInChildren<Renderer>(true))
                    if (r != null && !r.transform.IsChildOf(look.transform)
                        && (_mist == null || !r.transform.IsChildOf(_mist.transform)))
                        r.enabled = false;

                if (corrupted) {
                    BrareViaPlugin.Log.LogInfo("Corrupted Stones: native jagged mesh applied with the vanilla Black Marble material.");
                }
            } catch (Exception e) {
                BrareViaPlugin.Log.LogWarning("Corrupted Stones: could not give a stone its look: " + e.Message);
            }
        }

        // Built-in look: a procedural jagged stone mesh with a vanilla
        // Black Marble material, without touching prefab assets.
        private static GameObject BuildCorruptedStoneLook()
        {
            // Paired by index: ring i sits at heights[i] with radii[i], so both arrays must have
            // the same length. There are 6 rings of 12 points each.
            float[] heights = new[] { -2.70f, -1.75f, 0.15f, 2.00f, 3.55f, 4.85f };
            float[] radii = new[] { 1.30f, 1.42f, 1.18f, 0.98f, 0.78f, 0.60f };
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            var rings = new Vector3[heights.Length, 12];
            for (int ring = 0; ring < heights.Length; ring++) {
                for (int sector = 0; sector < 12; sector++) {
                    var a = sector / 12f * Mathf.PI * 2f;
                    var wave = 1f + 0.10f * Mathf.Sin(sector * 2.17f + ring * 0.83f)
                        + 0.045f * Mathf.Cos(sector * 3.31f - ring);
                    // From 0 at the bottom ring to 1 at the top. It shifts each ring by up to 0.22
                    // in x and −0.13 in z, so the stone leans.
                    var height = (float)ring / Mathf.Max(1, heights.Length - 1);
                    var x = Mathf.Cos(a) * radii[ring] * wave + 0.22f * height;
                    var z = Mathf.Sin(a) * radii[ring] * wave - 0.13f * height;
                    var y = heights[ring] + 0.10f * Mathf.Sin(sector * 1.73f + ring * 1.2f);
                    // Only the top ring gets the large extra offsets, which give the jagged crown.
                    if (ring == heights.Length - 1) {
                        y += 0.58f * Mathf.Sin(sector * 1.91f)
                            + 0.24f * Mathf.Cos(sector * 0.77f);
                    }
                    rings[ring, sector] = new Vector3(x, y, z);
                }
            }

            // Each band between two rings is made of 12 quads, each split into two triangles, with
            // the same winding throughout.
            for (int ring = 0; ring < heights.Length - 1; ring++) {
                for (int sector = 0; sector < 12; sector++) {
                    // Sector 11 joins back to sector 0, closing the ring.
                    var next = (sector + 1) % 12;
                    AddStoneTriangle(rings[ring, sector], rings[ring + 1, sector],
                        rings[ring + 1, next], vertices, uvs, triangles);
                    AddStoneTriangle(rings[ring, sector], rings[ring + 1, next],
                        rings[ring, next], vertices, uvs, triangles);
                }
            }

            var top = new Vector3(0.18f, 4.72f, -0.10f);
            for (int sector = 0; sector < 12; sector++)
                AddStoneTriangle(rings[heights.Length - 1, sector], top,
                    rings[heights.Length - 1, (sector + 1) % 12], vertices, uvs, triangles);

            // Listed in the opposite order to the top cap, so the bottom faces outward.
            var bottom = new Vector3(0f, -2.82f, 0f);
            for (int sector = 0; sector < 12; sector++)
                AddStoneTriangle(bottom, rings[0, (sector + 1) % 12],
                    rings[0, sector], vertices, uvs, triangles);

            // Every triangle has its own three vertices: 5×12×2 + 12 + 12 = 144 triangles, or 432
            // vertices, well under the 16-bit index limit.
            var mesh = new Mesh { name = "Eternal_CorruptedStone_Mesh" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            // Since no vertex is shared, normals come out flat per face, which keeps the stone
            // faceted.
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();

            var go = new GameObject("CorruptedStone_Mesh");
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            Material blackMarble = FindVanillaBlackMarbleMaterial(ZNetScene.instance);
            if (blackMarble != null) {
                mr.sharedMaterial = blackMarble;
                BrareViaPlugin.Log.LogInfo("Corrupted Stones: using vanilla Black Marble material ('" + blackMarble.name + "').");
                return go;
            }
            BrareViaPlugin.Log.LogWarning("Corrupted Stones: vanilla Black Marble material was not found yet; mesh will retry on the next world load.");
            return go;
        }

        /// <summary>
        /// A material whose name contains "blackmarble" is preferred. The " (Instance)" suffix
        /// Unity adds to copies is stripped first.
        /// </summary>
        private static Material FindVanillaBlackMarbleMaterial(ZNetScene scene)
        {
            if (scene == null) scene = ZNetScene.instance;
            if (scene == null) return null;
            var names = new[] {
                "blackmarble_1x1",
                "blackmarble_post01",
                "blackmarble_tip",
                "blackmarble_2x2x2",
                "BlackMarble"
            };
            foreach (var name in names) {
                var prefab = scene.GetPrefab(name);
                if (prefab == null) continue;
                foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true)) {
                    if (renderer == null) continue;
                    foreach (var material in renderer.sharedMaterials) {
                        if (material == null) continue;
                        var materialName = (material.name ?? string.Empty)
                            .Replace(" (Instance)", string.Empty);
                        if (materialName.IndexOf("blackmarble", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        return material;
                    }
                }
            }
            // Last resort: any material of those prefabs' mesh renderers.
            foreach (var name in names) {
                var prefab = scene.GetPrefab(name);
                if (prefab == null) continue;
                foreach (var renderer in prefab.GetComponentsInChildren<MeshRenderer>(true)) {
                    if (renderer == null) continue;
                    foreach (var material in renderer.sharedMaterials)
                        if (material != null) return material;
                }
            }
            return null;
        }

        private static void AddStoneTriangle(Vector3 a, Vector3 b, Vector3 c,
            List<Vector3> vertices, List<Vector2> uvs, List<int> triangles)
        {
            // The largest component of the face normal picks the plane the UVs are projected on:
            // side faces use z/y, top and bottom use x/z.
            var normal = Vector3.Cross(b - a, c - a);
            var nx = Mathf.Abs(normal.x);
            var ny = Mathf.Abs(normal.y);
            var nz = Mathf.Abs(normal.z);
            var raw = new[] { a, b, c };
            for (int i = 0; i < 3; i++) {
                var p = raw[i];
                triangles.Add(vertices.Count);
                vertices.Add(p);
                var uv = nx >= ny && nx >= nz ? new Vector2(p.z, p.y)
                    : ny >= nz ? new Vector2(p.x, p.z)
                    : new Vector2(p.x, p.y);
                // Black marble is large; this keeps its pattern in a ruined
                // wall scale instead of making tiny repeats across the stone.
                uvs.Add(uv * 0.25f);
            }
        }
        private static bool _huntLooked;
        private static MethodInfo _setHunt, _alert;
        private float _nextGround;

        // States of dt_state
        private const int Ready = 0;      // dormant (or waiting to be reset)
        private const int Active = 1;     // a wave is running
        private const int OldDefeated = 2; // internal: rolled back for recovery/cleanup
        private const int Exploding = 3;  // internal: vanishing with explosion

        private ZNetView _nv;
        private float _next;
        private int _shownState = -1, _shownWave = -1;
        private bool _exploded, _vanishing;
        private GameObject _mist;   // the stone's own mist
        private float _nextMist;
        private bool _grounded;
        private float _nobodySince = -1f;

        private void Awake() { _nv = GetComponent<ZNetView>(); }
        private void OnEnable() { Loaded.Add(this); }
        private void OnDisable() { Loaded.Remove(this); }

        internal bool IsAwake {
            get { var z = Zdo; return z != null && z.GetInt("dt_state", Ready) == Active; }
        }

        // True when the stone is not awake, or when the encounter has run
        // more than 30 seconds past its wave time.
        internal bool SealFailsafeExpired {
            get {
                var z = Zdo;
                if (z == null || !IsAwake) return true;
                // Example: 5 wave minutes gives 300 + 30 = 330 s after dt_start.
                return Now - z.GetFloat("dt_start", 0f)
                    > CorruptedStones.WaveMinutes.Value * 60f + 30f;
            }
        }

        private ZDO Zdo { get {
            if (_nv == null || !_nv.IsValid()) return null;
            return _nv.GetZDO();
        }}

        /// <summary>
        /// Network time, so every peer reads dt_start against the same clock; before ZNet exists,
        /// local time stands in.
        /// </summary>
        private static double Now { get {
            return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        }}

        private string Id { get {
            var z = Zdo;
            return z == null ? "" : z.m_uid.ToString();
        }}

        // Set once on the ground if it stands above or in it. Quick: a
        // single look a second, then done. Only asks the game for the ground
        // once the nearby ground is loaded.
        private void SnapToGround() {
            if (_grounded || Time.time < _nextGround) return;
            _nextGround = Time.time + 1f;
            try {
                var p = transform.position;
                float g;
                if (!Heightmap.GetHeight(p, out g)) return; // not loaded (yet)
                // Marked done as soon as the height is known, even on a non-owner. A non-owner
                // never moves the stone and never looks again.
                _grounded = true;
                // Within 0.3 m it is left where it stands.
                if (Mathf.Abs(p.y - g) < 0.3f) return;
                // Only the owner moves it, in the world's own data too.
                if (_nv == null || !_nv.IsValid() || !_nv.IsOwner()) return;
                var old = p.y - g;
                p.y = g;
                transform.position = p;
                _nv.GetZDO().SetPosition(p);
                BrareViaPlugin.Log.LogInfo(string.Format(
                    "Corrupted Stones: a stone at ({0:F0}, {1:F0}) was {2:F1} m off the ground: set on it.",
                    p.x, p.z, old));
            } catch { _grounded = true; }
        }

        private void Update() {
            // No data: the stone's network object is not ready here yet.
            var z = Zdo;
            if (z == null || !CorruptedStones.Enabled.Value) return;
            TryLook();
            SnapToGround();

            int state = z.GetInt("dt_state", Ready);
            // Folded into Ready. Only the owner writes it back; other clients treat it as Ready
            // locally.
            if (state == OldDefeated) {
                if (_nv.IsOwner()) z.Set("dt_state", Ready);
                state = Ready;
            }

            Announce(z, state);

            // A defeated stone that has not started vanishing yet (e.g. after
            // an ownership change): the owner removes it and moves it on.
            if (state == Exploding && _nv.IsOwner() && !_vanishing) {
                _vanishing = true;
                // Runs on the plugin for the same reason as in End: the stone's own object is
                // removed while Vanish is still waiting.
                BrareViaPlugin.Instance.StartCoroutine(Vanish(_nv, transform.position, Biome()));
            }

            UpdateMist();
            Hover(z, state);
            // Only the owner runs the encounter, so waves and timers advance in one place.
            if (state == Active && _nv.IsOwner() && Time.time >= _next) {
                _next = Time.time + Jit.Of(1f);
                try { Run(z); } catch (Exception e) {
                    BrareViaPlugin.Log.LogWarning("Corrupted Stone: " + e.Message);
                }
            }
        }

        // A dormant stone wakes when the local player comes within the wake
        // distance (and not too far above or below it).
        private void Hover(ZDO zdo, int state) {
            var player = Player.m_localPlayer;
            // Every client checks its own player, and whichever one is in range claims ownership
            // in Activate.
            if (player == null || player.IsDead() || state == Exploding) return;
            if (state == Active) return;
            float r = CorruptedStones.WakeDistance.Value;
            var d = player.transform.position - transform.position;
            // Horizontal distance against the wake range; up to 15 m above or below.
            if (d.x * d.x + d.z * d.z <= r * r && Mathf.Abs(d.y) <= 15f)
                Activate(zdo);
        }

        // --- awake -----------------------------------------------------------

        private void Activate(ZDO zdo) {
            // Taken so this client runs the encounter from now on.
            if (!_nv.IsOwner()) _nv.ClaimOwnership();
            double now = Now;
            float waveLimit = CorruptedStones.WaveMinutes.Value * 60f;

            // When the extra elites come in, worked out now: between 10
            // seconds in and 20 seconds before the cutoff.
            var elitePlan = new List<string>();
            // Times are in seconds after the start. Example: 5 wave minutes gives a range of
            // 10–280 s. With a very short wave time the upper end is held at 11 so the range never
            // inverts.
            for (int i = 0; i < CorruptedStones.EliteCount.Value; i++)
                elitePlan.Add(UnityEngine.Random.Range(10f,
                    Mathf.Max(11f, waveLimit - 20f)).ToString("0", System.Globalization.CultureInfo.InvariantCulture));

            zdo.Set("dt_state", Active);
            zdo.Set("dt_start", (float)now);
            zdo.Set("dt_last_player", (float)now);
                    zdo.Set("dt_empty_since", 0f);
            // Dated one wave interval back, so the first Run already passes the wave check.
            zdo.Set("dt_lastwave", (float)(now - CorruptedStones.WaveSeconds.Value)); // the first wave comes quickly
            zdo.Set("dt_wave", 0);
            zdo.Set("dt_spawned", 0);
            // −1 means the count at the cutoff has not been taken yet; Run records it only once.
            zdo.Set("dt_alive_end", -1);
            zdo.Set("dt_elitesdone", 0);
            // Sorted ascending, because Run only ever checks the entry at index dt_elitesdone.
            zdo.Set("dt_elitesplan", string.Join(",", elitePlan.OrderBy(x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray()));
            _nobodySince = -1f;
            BrareViaPlugin.Log.LogInfo(string.Format("Corrupted Stone at ({0:F0}, {1:F0}) awakened ({2}).",
                transform.position.x, transform.position.z, Biome()));
        }

        private Heightmap.Biome Biome() {
            return WorldGenerator.instance == null ? Heightmap.Biome.Meadows
                : WorldGenerator.instance.GetBiome(transform.position);
        }

        private List<Player> Near() {
            float r = CorruptedStones.FailDistance.Value;
            return Player.GetAllPlayers()
                .Where(p => p != null && !p.IsDead()
                    && (p.transform.position - transform.position).sqrMagnitude < r * r)
                .ToList();
        }

        private List<Character> Mine() {
            string id = Id;
            return Character.GetAllCharacters().Where(c => {
                if (c == null || c is Player || c.IsDead()) return false;
                var nv = c.GetComponent<ZNetView>();
                return nv != null && nv.IsValid() && nv.GetZDO().GetString("dt_id", "") == id;
            }).ToList();
        }

        private void Run(ZDO zdo) {
            double now = Now;
            double elapsed = now - zdo.GetFloat("dt_start", 0f);
            float waveLimit = CorruptedStones.WaveMinutes.Value * 60f;

            var near = Near();
            var alive = Mine();

            // Players seen nearby again after a gap of 10 seconds or more
            // (e.g. after a logout): the encounter is settled by how many
            // creatures were beaten.
            float lastSeen = zdo.GetFloat("dt_last_player",
                zdo.GetFloat("dt_start", (float)now));
            if (near.Count > 0) {
                // A gap of 10 s or more since players were last seen settles the encounter as soon
                // as anyone is back, before any new wave can come.
                if (now - lastSeen >= 10d) {
                    bool eligible = OfflineCompletionEarned(zdo, alive);
                    zdo.Set("dt_alive_end", alive.Count);
                    int spawned = zdo.GetInt("dt_spawned", 0);
                    BrareViaPlugin.Log.LogInfo(
                        $"Corrupted Stone logout recovery: {spawned - alive.Count}/{spawned} creatures defeated; "
                        + (eligible
                            ? "90% threshold met, awarding victory and loot."
                            : "90% threshold not met, resetting encounter."));
                    End(zdo, won: eligible, mine: alive);
                    return;
                }
                // Refreshed only while players are near, so the gap checks measure absence.
                zdo.Set("dt_last_player", (float)now);
                zdo.Set("dt_empty_since", 0f);
                _nobodySince = -1f;
            } else {
                // Nobody nearby: after 10 seconds the encounter is settled
                // the same way.
                if (zdo.GetFloat("dt_empty_since", 0f) <= 0f)
                    zdo.Set("dt_empty_since", (float)now);
                if (_nobodySince < 0f) _nobodySince = Time.time;
                // Either clock may trip. dt_last_player also covers an owner who was away and did
                // not tick.
                if (now - lastSeen >= 10d
                    || now - zdo.GetFloat("dt_empty_since", (float)now) >= 10d) {
                    bool eligible = OfflineCompletionEarned(zdo, alive);
                    zdo.Set("dt_alive_end", alive.Count);
                    int spawned = zdo.GetInt("dt_spawned", 0);
                    BrareViaPlugin.Log.LogInfo(
                        $"Corrupted Stone abandoned encounter: {spawned - alive.Count}/{spawned} creatures defeated; "
                        + (eligible
                            ? "90% threshold met, awarding victory and loot."
                            : "90% threshold not met, resetting encounter."));
                    End(zdo, won: eligible, mine: alive);
                    return;
                }
            }

            if (elapsed < waveLimit) {
                // Another wave, with everyone living at that moment.
                if (now - zdo.GetFloat("dt_lastwave", 0f) >= CorruptedStones.WaveSeconds.Value
                    && near.Count > 0) {
                    zdo.Set("dt_lastwave", (float)now);
                    zdo.Set("dt_wave", zdo.GetInt("dt_wave", 0) + 1);
                    int n = CorruptedStones.WaveSize.Value
                        + CorruptedStones.PerExtraPlayer.Value * (near.Count - 1);
                    // Capped by the room left under MaxAlive. Example: WaveSize 4, PerExtraPlayer
                    // 2 and 3 players give 8; with MaxAlive 10 and 5 alive, 5 are spawned.
                    n = Mathf.Min(n, Mathf.Max(0, CorruptedStones.MaxAlive.Value - alive.Count));
                    float power = near.Average(p => Difficulty.PowerOf(p));
                    var list = CorruptedStones.ListFor(CorruptedStones.Creatures, Biome());
                    if (n > 0 && list.Length > 0) StartCoroutine(SpawnSpread(list, n, power, near));
                }
                // The extra elites, when their moment comes.
                var plan = (zdo.GetString("dt_elitesplan", "") ?? "")
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                int done = zdo.GetInt("dt_elitesdone", 0);
                // Only one elite per Run call. Times are kept sorted, so dt_elitesdone always
                // points at the next one due; two that fall due together come on consecutive
                // ticks.
                if (done < plan.Length && float.TryParse(plan[done],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var at)
                    && elapsed >= at && near.Count > 0) {
                    // Counted even when the elite list is empty or SpawnOne fails, so a missed
                    // elite is never retried.
                    zdo.Set("dt_elitesdone", done + 1);
                    var elst = CorruptedStones.ListFor(CorruptedStones.Elites, Biome());
                    if (elst.Length > 0)
                        SpawnOne(elst[UnityEngine.Random.Range(0, elst.Length)], true,
                            1.5f, near);
                }
            } else {
                // The time is up. Beaten at once (unless it has to be empty).
                if (zdo.GetInt("dt_alive_end", -1) < 0) zdo.Set("dt_alive_end", alive.Count);
                // With RequireClear the encounter keeps running past the wave time until every
                // creature is gone; no new waves or elites come in that time.
                if (!CorruptedStones.RequireClear.Value || alive.Count == 0)
                    End(zdo, won: true, mine: alive);
            }
        }

        /// <summary>
        /// Returns false when nothing was spawned. Example: with 20 spawned and 2 left, 18/20 =
        /// 0.90 wins; with 3 left, 17/20 = 0.85 loses.
        /// </summary>
        private static bool OfflineCompletionEarned(ZDO zdo, List<Character> alive)
        {
            int spawned = zdo == null ? 0 : Mathf.Max(0, zdo.GetInt("dt_spawned", 0));
            int remaining = alive == null ? 0 : alive.Count;
            if (spawned <= 0) return false;
            float defeated = Mathf.Clamp(spawned - remaining, 0, spawned);
            return defeated / spawned >= 0.90f;
        }

        // A few at a time, over a few seconds, at random points around the stone.
        private IEnumerator SpawnSpread(string[] list, int n, float power, List<Player> players) {
            for (int i = 0; i < n; i++) {
                var zdo = Zdo;
                // Stops the remaining spawns as soon as the encounter has ended.
                if (zdo == null || zdo.GetInt("dt_state", Ready) != Active) yield break;
                try { SpawnOne(list[UnityEngine.Random.Range(0, list.Length)], false, power, players); }
                catch (Exception e) {
                    BrareViaPlugin.Log.LogWarning("Corrupted Stone spawn: " + e.Message);
                }
                yield return new WaitForSeconds(0.15f);
            }
        }
        private void SpawnOne(string name, bool elite, float power, List<Player> players) {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null) return;
            var circle = UnityEngine.Random.insideUnitCircle;
            // A zero vector cannot be normalized; this keeps every spawn on the 22–30 m ring.
            if (circle.sqrMagnitude < 0.001f) circle = Vector2.right;
            circle.Normalize();
            var xz = circle * UnityEngine.Random.Range(22f, 30f);
            var pos = transform.position + new Vector3(xz.x, 0f, xz.y);
            pos.y = CorruptedStones.GroundY(pos.x, pos.z) + 0.5f;

            var go = Instantiate(prefab, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            var c = go.GetComponent<Character>();
            var nv = go.GetComponent<ZNetView>();
            if (c == null || nv == null || !nv.IsValid()) return;

            var zdo = nv.GetZDO();
            // Mark it as mine, for the wave cutoff and for the finishing move.
            zdo.Set("dt_id", Id);
            zdo.Set("dt_biome", (int)Biome());

            // How many this encounter spawned: the base for the defeat count.
            var zdo0 = Zdo;
            // Counted only after the creature exists with a valid view. Prefabs that fail earlier
            // do not count against the 90% rule.
            if (zdo0 != null) zdo0.Set("dt_spawned",
                zdo0.GetInt("dt_spawned", 0) + 1);
            if (elite) {
                zdo.Set("dt_elite", true);
                // Real elite modifiers where possible, else a fixed level.
                string how;
                if (!EliteMods.ApplyElite(c, power, out how, CorruptedStones.EliteModifiers.Value))
                    c.SetLevel(CorruptedStones.EliteLevel.Value);
                BossRewards.Apply(c);
                BrareViaPlugin.Log.LogInfo(string.Format(
                    "Corrupted Stone elite '{0}' lvl {1}: {2}.", name, CorruptedStones.EliteLevel.Value, how));
            } else {
                int lvl = Difficulty.BaseLevel(power, false);
                // Level 1 is the default, so it is not set.
                if (lvl > 1) c.SetLevel(lvl);
            }
            Hunt(go, players);
        }

        // Reflection is looked up once: there are many of these calls a
        // minute in a wave.
        private static void Hunt(GameObject go, List<Player> players) {
            var mai = go.GetComponent<MonsterAI>();
            if (mai == null) return;
            // Looked up only once; if a method is not found, its call is skipped every time.
            if (!_huntLooked) {
                _huntLooked = true;
                _setHunt = AccessTools.Method(typeof(MonsterAI), "SetHuntPlayer", new[] { typeof(bool) });
                _alert = AccessTools.Method(typeof(BaseAI), "Alert");
            }
            try { _setHunt?.Invoke(mai, new object[] { true }); } catch { }
            try { _alert?.Invoke(mai, null); } catch { }
        }

        // --- end -------------------------------------------------------------

        private void End(ZDO zdo, bool won, List<Character> mine) {
            // Everything still here from this encounter. Nemesis creatures
            // are never destroyed: they are only released from the
            // encounter. The rest are removed.
            foreach (var c in mine) {
                // Nothing can be removed or released without a scene.
                if (c == null || ZNetScene.instance == null) continue;
                var mgr = EternalNemesisSystem.NemesisFeature.Manager;
                if (mgr != null && mgr.IsNemesis(c)) {
                    var nzdo = c.GetComponent<ZNetView>()?.GetZDO();
                    if (nzdo != null) { nzdo.Set("dt_id", ""); nzdo.Set("dt_elite", false); }
                } else {
                    ZNetScene.instance.Destroy(c.gameObject);
                }
            }
            // 1 won, 2 lost. Announce reads 2 to show the silence message.
            zdo.Set("dt_result", won ? 1 : 2);
            if (won) {
                var p = transform.position;
                var biome = Biome();
                CorruptedLoot.DropElite(p + transform.forward * 2f, CorruptedStones.StoneDrops.Value);
                CorruptedLoot.DropAll(p + transform.forward * 2f, CorruptedStones.StoneLoot.Value);
                // The stone's boss rolls: how many, and at how many stars.
                float rolls = CorruptedStones.PovRollsStone.Value;
                int stars = CorruptedStones.PovTopStars.Value;
                string bonuses = "";
                if (CorruptedStones.SpeedLoot.Value) {
                    // How many of the creatures were beaten, and how far past
                    // the wave time it ran.
                    float spawned = Mathf.Max(1, zdo.GetInt("dt_spawned", 0));
                    float left = Mathf.Max(0, zdo.GetInt("dt_alive_end", 0));
                    float overTime = Mathf.Max(0f, (float)(Now - zdo.GetFloat("dt_start", 0f))
                        - CorruptedStones.WaveMinutes.Value * 60f);
                    // The kill share is scaled down by overtime, capped at 120 s, so the factor
                    // never drops below 0.5. Example: 20 spawned, 2 left, 60 s over gives 0.9 × (1
                    // − 60/240) = 0.675; stars rise by round(3 × 0.675) = 2.
                    float speed = Mathf.Clamp01((spawned - left) / spawned)
                        * (1f - Mathf.Min(overTime, 120f) / 240f);
                    // At speed 0 the rolls are cut to 0.6×; at speed 1 they are multiplied by
                    // SpeedMaxRolls.
                    rolls *= Mathf.Lerp(0.6f, CorruptedStones.SpeedMaxRolls.Value, speed);
                    stars += Mathf.RoundToInt(3f * speed);
                    bonuses += string.Format("speed {0:0.00} ({1:0}/{2:0} beaten in time, {3:0} s over)",
                        speed, spawned - left, spawned, overTime);
                }
                if (CorruptedStones.ProgressLoot.Value) {
                    // How far into the game the world is: later, better.
                    float wp = Difficulty.WorldProgress();
                    // Example: world progress 0.5 gives 1.5× rolls and 1 extra star.
                    rolls *= 1f + wp;
                    stars += Mathf.RoundToInt(2f * wp);
                    bonuses += string.Format("{0}world {1:0.00}",
                        bonuses.Length > 0 ? ", " : "", wp);
                }
                if (CorruptedStones.ExtraBossRolls.Value) {
                    BrareViaPlugin.Log.LogInfo(string.Format(
                        "Corrupted Stone reward ({0}): {1:0.0} boss roll(s) at {2} stars ({3}).",
                        biome, rolls, stars, bonuses));
                    // Eikthyr when the biome has no boss of its own.
                    PovBridge.SendStoneRolls(p, CorruptedStones.BossFor(biome) ?? "Eikthyr",
                        CorruptedStones.EliteLevel.Value, rolls, stars, -1f);
                }
                // A certain Angelic item, when switched on.
                var at = p + transform.forward * 2f;
                if (CorruptedStones.StoneAngelic.Value) {
                    bool ok = AngelicDrops.DropForStone(at, biome);
                    BrareViaPlugin.Log.LogInfo(string.Format(
                        "Corrupted Stone reward ({0}): certain Angelic item {1}.",
                        biome, ok ? "dropped" : "could NOT be made (no equipment found)"));
                }
                // The stone's own upgrade materials, where the biome allows them.
                if (CorruptedStones.StoneUpgradeMats.Value
                    && GlobalLootCurrency.BlessingEligible(biome))
                    CorruptedLoot.DropAll(at, CorruptedStones.StoneUpgradeList.Value);
                // The stone goes, and comes back somewhere else.
                zdo.Set("dt_state", Exploding);
                // Set before the coroutine starts so Update, seeing Exploding on the owner, does
                // not start a second Vanish.
                _vanishing = true;
                // Started on the plugin, not on this stone, because Vanish removes this stone's
                // own object and a coroutine stops with the object that runs it.
                BrareViaPlugin.Instance.StartCoroutine(Vanish(_nv, p, biome));
            } else {
                zdo.Set("dt_state", Ready);
            }
            BrareViaPlugin.Log.LogInfo(string.Format(
                "Corrupted Stone at ({0:F0}, {1:F0}): {2}.", transform.position.x, transform.position.z,
                won ? "defeated" : "the fight was lost"));
        }

        // --- mist ------------------------------------------------------------

        // The stone vanishes with the exploding cloud: a short delay so the
        // burst is seen, then the world object and its spot are removed. It
        // does not come back where it stood: a new one is placed elsewhere
        // in the same biome.
        private static IEnumerator Vanish(ZNetView nv, Vector3 pos, Heightmap.Biome biome) {
            // 4 s so the burst is seen before the stone goes.
            yield return new WaitForSeconds(4f);
            CorruptedStones.RemoveAt(pos, nv);
            CorruptedStones.RemoveSpot(pos);
            // The second removal passes no view, so it also catches a copy of the stone other than
            // the one this coroutine was started for.
            yield return new WaitForSeconds(1f);
            // Even a copy that survived the first removal is requested to go.
            if (CorruptedStones.RemoveAt(pos, null) > 0)
                BrareViaPlugin.Log.LogWarning(string.Format(
                    "Corrupted Stones: a stone at ({0:F0}, {1:F0}) came back after removal; removed again.",
                    pos.x, pos.z));
            else
                BrareViaPlugin.Log.LogInfo(string.Format(
                    "Corrupted Stones: the defeated stone at ({0:F0}, {1:F0}) is gone.", pos.x, pos.z));
            yield return CorruptedStones.Relocate(pos, biome);
        }

        private void UpdateMist() {
            if (Time.time < _nextMist) return;
            _nextMist = Time.time + Jit.Of(1f);
            var player = Player.m_localPlayer;
            // The mist is only kept within 150 m of the local player, and never after the
            // explosion.
            bool want = CorruptedStones.Mist.Value && !_exploded && player != null
                && (player.transform.position - transform.position).sqrMagnitude < 150f * 150f;
            if (want && _mist == null) {
                Color mc;
                // If the configured color does not parse, a dark red is used.
                var col = UnityEngine.ColorUtility.TryParseHtmlString(CorruptedStones.MistColor.Value ?? "", out mc)
                    ? mc : new Color(0.48f, 0.06f, 0.06f);
                _mist = FixedDungeonLife.CreateMist(transform, col,
                    CorruptedStones.MistDensity.Value,
                    new Vector3(30f, 3f, 30f), "CorruptedStoneMist");
            } else if (!want && _mist != null) {
                Destroy(_mist);
                _mist = null;
            }
        }

        // --- announcements + explosion ---------------------------------------

        private void Announce(ZDO zdo, int state) {
            int wave = zdo.GetInt("dt_wave", 0);
            var player = Player.m_localPlayer;
            bool nearby = player != null
                && (player.transform.position - transform.position).sqrMagnitude < 120f * 120f;

            if (state != _shownState) {
                // The first state seen after this stone loads is only recorded. A player who
                // arrives at a stone already exploding gets no message and no explosion, but its
                // look and colliders are still switched off below.
                bool first = _shownState < 0;
                _shownState = state;

                if (!first && nearby) {
                    if (state == Active)
                        player.Message(MessageHud.MessageType.Center,
                            "The Corrupted Stones of Sveigðir awaken! "
                            + CorruptedStones.WakeMessageRule(), 0, null);
                    else if (state == Exploding) {
                        player.Message(MessageHud.MessageType.Center, "The Corrupted Stones of Sveigðir are defeated! They will rise again elsewhere.", 0, null);
                        ThorQuests.StoneDefeated(Biome());
                    }
                    else if (zdo.GetInt("dt_result", 0) == 2)
                        player.Message(MessageHud.MessageType.Center,
                            "The Corrupted Stones of Sveigðir fall silent. Nobody was left standing near them. They wait for you to try again.", 0, null);
                }

                if (state == Exploding && !_exploded) {
                    _exploded = true;
                    // Skipped on the first state seen, so a stone loaded while Exploding does not
                    // replay the burst.
                    if (!first) CorruptedStones.Explode(transform.position, Biome());
                    foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = false; // the look
                    foreach (var c in GetComponentsInChildren<Collider>(true)) c.enabled = false;
                }
            }

            if (state == Active && wave != _shownWave) {
                // Not shown for the first wave seen after loading, nor for wave 0.
                if (_shownWave >= 0 && wave > 0 && nearby)
                    player.Message(MessageHud.MessageType.TopLeft, $"Wave {wave}", 0, null);
                _shownWave = wave;
            }
        }

        private static string Mmss(double s) {
            // Rounded up and never below zero. Example: 61.2 s becomes 62, shown as "1:02".
            int t = Mathf.Max(0, (int)Math.Ceiling(s));
            return $"{t / 60}:{t % 60:00}";
        }
    }
}
