/*
 * Shows a ring of small rock totems around the local player while a hostile character is within
 * range, and shares that ring with other clients. A Harmony postfix on Player.Update drives
 * everything: for the local player it rereads the owned skill nodes once a second, scans for
 * enemies, sets each totem's up/down state as a bit mask and broadcasts that mask over routed
 * RPCs; for every other player it draws the ring from the last mask received. In Protection mode a
 * prefix on Character.RPC_Damage shrinks a hit on the local player and sends one up totem into
 * cooldown. In Assault mode each up totem throws a physics rock at the nearest enemy it can see,
 * and the throw is replayed on other clients as a visual only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
namespace BrareVia
{
/// <summary>
/// The Mage's Spirit Tide node, two branches (instructions 59): small totems circle you while an
/// enemy is near. Protection: a totem soaks a hit up to a capped share of your maximum health and
/// goes down for a time. Assault: totems throw rocks at the nearest enemy.
/// </summary>
internal static class GuardianTotems
{
    private const string S = "GuardianTotems";
    /// <summary>
    /// Routed RPC name for the mask/mode broadcast; RpcRock below carries the thrown rocks.
    /// </summary>
    private const string Rpc = "Eternal_Totems";
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<int> Count;
    internal static ConfigEntry<float> Cooldown;
    internal static ConfigEntry<float> MaxAbsorb;
    internal static ConfigEntry<float> Range;
    internal static ConfigEntry<float> Linger;
    internal static ConfigEntry<float> AssaultEvery;
    internal static ConfigEntry<float> AssaultShare;
    internal static ConfigEntry<float> AssaultRange;

    internal static void Init(ConfigFile cfg)
    {
        Enabled = cfg.Bind(S, "Enabled", true,
            EternalLocalization.ConfigText("Guardian totems (the Mage's Spirit Tide node, then Protection or Assault): small totems circle you while an enemy is near. Off: they never appear."));
        Count = cfg.Bind(S, "Count", 3, new ConfigDescription(EternalLocalization.ConfigText("How many totems circle you."),
            new AcceptableValueRange<int>(1, 8)));
        Cooldown = cfg.Bind(S, "ReturnSeconds", 25f, new ConfigDescription(EternalLocalization.ConfigText("Protection: seconds before a broken totem returns."),
            new AcceptableValueRange<float>(3f, 300f)));
        MaxAbsorb = cfg.Bind(S, "MaxAbsorbShare", 0.35f, new ConfigDescription(EternalLocalization.ConfigText("Protection: the most damage one totem soaks up, as a share of your maximum health. A bigger hit gets through for the rest."),
            new AcceptableValueRange<float>(0.02f, 1f)));
        Range = cfg.Bind(S, "EnemyRange", 30f, new ConfigDescription(EternalLocalization.ConfigText("Metres within which an enemy makes the totems appear."),
            new AcceptableValueRange<float>(5f, 80f)));
        Linger = cfg.Bind(S, "LingerSeconds", 6f, new ConfigDescription(EternalLocalization.ConfigText("Seconds the totems stay after the last enemy has gone."),
            new AcceptableValueRange<float>(0f, 60f)));
        AssaultEvery = cfg.Bind(S, "AssaultShotSeconds", 1.4f, new ConfigDescription(EternalLocalization.ConfigText("Assault: seconds between one totem's shots."),
            new AcceptableValueRange<float>(0.3f, 10f)));
        AssaultShare = cfg.Bind(S, "AssaultDamageShare", 0.06f, new ConfigDescription(EternalLocalization.ConfigText("Assault: blunt damage of one thrown rock, as a share of your maximum health. Rocks collide with walls and terrain and cannot hit through them."),
            new AcceptableValueRange<float>(0.005f, 1f)));
        AssaultRange = cfg.Bind(S, "AssaultRange", 20f, new ConfigDescription(EternalLocalization.ConfigText("Assault: metres a totem can shoot."),
            new AcceptableValueRange<float>(3f, 60f)));
    }

    internal static void Apply(Harmony h)
    {
        var dmg = AccessTools.Method(typeof(Character), "RPC_Damage");
        if (dmg != null)
        {
            // Priority.Last makes this prefix run after other prefixes, so it scales the hit as
            // they left it.
            h.Patch(dmg, prefix: new HarmonyMethod(typeof(GuardianTotems), nameof(DamagePrefix)){ priority = Priority.Last });
        }
        else BrareViaPlugin.Log.LogWarning("GuardianTotems: Character.RPC_Damage not found; Protection cannot soak hits.");
        var pU = AccessTools.Method(typeof(Player), "Update");
        // The postfix runs for every Player instance each frame, both local and remote, and
        // UpdatePostfix branches on which one it is.
        if (pU != null) h.Patch(pU, postfix: new HarmonyMethod(typeof(GuardianTotems), nameof(UpdatePostfix)));
    }

    /// <summary>
    /// Reads the comma-separated node list in the player's custom data and looks for the entry "0_"
    /// plus the node id; a missing key, null data or any exception counts as not owned.
    /// </summary>
    static bool Owns(Player p, string node)
    {
        try {
            string v; if (p?.m_customData == null ||
                !p.m_customData.TryGetValue("eternal_skilltree_nodes", out v)) return false;
            string key = "0_" + node;
            foreach (var part in v.Split(','))
                if (string.Equals(part.Trim(), key, StringComparison.Ordinal)) return true;
        } catch { }
        return false;
    }

    /// <summary>
    /// Returns 0 for off, 1 for Protection and 2 for Assault; if both branch nodes are owned,
    /// "b52a" is checked first and Protection wins.
    /// </summary>
    static int ModeOf(Player p)
    {
        if (!Owns(p, "b52")) return 0;  // not the Mage
        if (Owns(p, "b52a")) return 1;  // Protection
        if (Owns(p, "b52b")) return 2;  // Assault
        return 0;
    }

    /// <summary>
    /// Per-slot state for the local player's totems; UpdatePostfix keeps its length equal to Count
    /// and empties it whenever the mode is off or the player is dead, which also drops every
    /// cooldown.
    /// </summary>
    static readonly List<Totem> _totems = new List<Totem>();
    static readonly Ring _mine = new Ring();
    /// <summary>
    /// Starts far in the past so the ring stays hidden until the first enemy is seen, even at the
    /// largest Linger value of 60 s.
    /// </summary>
    static float _lastEnemyAt = -999f;
    /// <summary>
    /// Caps the Protection log lines at 40 in a session, so repeated hits do not flood the log.
    /// </summary>
    static int _hitLog;

    /// <summary>
    /// ReadyAt is when a broken totem may come back, NextShot is when it may throw again, and Up is
    /// its current state as worked out in UpdatePostfix.
    /// </summary>
    sealed class Totem { public float ReadyAt; public float NextShot; public bool Up; }

    /// <summary>A ring of small glowing totems around a player, hidden or shown by a mask.</summary>
    sealed class Ring
    {
        readonly List<GameObject> _go = new List<GameObject>();
        /// <summary>
        /// Starts at -1 so the first Show always records the mode; the colour of a totem depends on
        /// the mode, so a change of mode destroys and rebuilds every object.
        /// </summary>
        int _builtMode = -1;

        internal void Show(Vector3 centre, int mask, int count, int mode)
        {
            if (_builtMode != mode) { Clear(); _builtMode = mode; }
            for (int i = 0; i < count; i++)
            {
                while (_go.Count <= i) _go.Add(null);
                // Bit i of the mask decides slot i: with 3 totems and the middle one down the mask
                // is 0b101 = 5, so slot 1 is hidden but kept for reuse.
                if ((mask & (1 << i)) == 0) { if (_go[i] != null && _go[i].activeSelf) _go[i].SetActive(false); continue; }
                if (_go[i] == null) _go[i] = MakeTotem(mode);
                if (!_go[i].activeSelf) _go[i].SetActive(true);
                float t = Time.time;
                // Orbits at 80 degrees a second, with slots spread evenly; for count 3 the offsets
                // are 0, 120 and 240 degrees on a 1.6 m circle, at 1.2 m height with a 0.12 m bob.
                float a = (t * 80f + i * 360f / Mathf.Max(1, count)) * Mathf.Deg2Rad;
                _go[i].transform.position = centre + new Vector3(Mathf.Cos(a) * 1.6f,
                    1.2f + Mathf.Sin(t * 2f + i) * 0.12f, Mathf.Sin(a) * 1.6f);
                _go[i].transform.rotation = Quaternion.Euler(0f, t * 120f, 0f);
            }
            // Hides slots left over from a larger earlier count without destroying them.
            for (int i = count; i < _go.Count; i++)
                if (_go[i] != null && _go[i].activeSelf) _go[i].SetActive(false);
        }

        internal void Hide()
        {
            foreach (var g in _go) if (g != null && g.activeSelf) g.SetActive(false);
        }

        internal void Clear()
        {
            foreach (var g in _go) if (g != null) UnityEngine.Object.Destroy(g);
            _go.Clear();
        }

        /// <summary>
        /// Returns Vector3.zero for a slot that has never been built.
        /// </summary>
        internal Vector3 PositionOf(int i)
        {
            return i < _go.Count && _go[i] != null ? _go[i].transform.position : Vector3.zero;
        }
    }

    static Material _mat;
    static Material _rockMaterial;
    static Mesh _rockMesh;

    static Material Mat()
    {
        if (_mat != null) return _mat;
        // Falls back through shaders in order, in case the first one cannot be found.
        _mat = new Material(Shader.Find("Standard") ?? Shader.Find("Diffuse") ?? Shader.Find("Unlit/Texture"));
        _mat.color = new Color(0.42f, 0.46f, 0.50f, 1f);
        return _mat;
    }

    static void FindRockLook()
    {
        // Caches the first match; while the prefab list is not available it returns early, and the
        // search runs again on the next call.
        if (_rockMesh != null && _rockMaterial != null) return;
        try {
            var zn = ZNetScene.instance;
            var prefabs = AccessTools.Field(typeof(ZNetScene), "m_prefabs")
                ?.GetValue(zn) as List<GameObject>;
            if (prefabs == null) return;
            // Keeps prefabs whose names suggest a rock or a pickable stone and that have a mesh
            // and a renderer, then tries them in rank order: pickable stone first, then "small",
            // "destruction", anything else, and "mine" last.
            foreach (var g in prefabs.Where(g => g != null
                    && (g.name.IndexOf("rock", StringComparison.OrdinalIgnoreCase) >= 0
                        || (g.name.IndexOf("Pickable", StringComparison.OrdinalIgnoreCase) >= 0
                            && g.name.IndexOf("Stone", StringComparison.OrdinalIgnoreCase) >= 0))
                    && g.name.IndexOf("drop", StringComparison.OrdinalIgnoreCase) < 0
                    && g.name.IndexOf("projectile", StringComparison.OrdinalIgnoreCase) < 0
                    && g.name.IndexOf("Dolmen", StringComparison.OrdinalIgnoreCase) < 0
                    && g.GetComponentInChildren<MeshFilter>() != null
                    && g.GetComponentInChildren<MeshRenderer>() != null)
                .OrderBy(g => g.name.IndexOf("Pickable", StringComparison.OrdinalIgnoreCase) >= 0
                    && g.name.IndexOf("Stone", StringComparison.OrdinalIgnoreCase) >= 0 ? 0
                    : g.name.IndexOf("small", StringComparison.OrdinalIgnoreCase) >= 0 ? 1
                    : g.name.IndexOf("destruction", StringComparison.OrdinalIgnoreCase) >= 0 ? 2
                    : g.name.IndexOf("mine", StringComparison.OrdinalIgnoreCase) >= 0 ? 4 : 3).ToList())
            {
                var mesh = g.GetComponentInChildren<MeshFilter>();
                var ren = g.GetComponentInChildren<MeshRenderer>();
                // Skips candidates whose child mesh or material is empty and moves on to the next
                // ranked prefab.
                if (mesh == null || ren == null || mesh.sharedMesh == null
                    || ren.sharedMaterial == null) continue;
                _rockMesh = mesh.sharedMesh;
                _rockMaterial = ren.sharedMaterial;
                BrareViaPlugin.Log.LogInfo("GuardianTotems: totem stone mesh from prefab '" + g.name + "'.");
                break;
            }
        } catch (Exception e) { BrareViaPlugin.Log.LogDebug("GuardianTotems rock material: " + e.Message); }
    }

    static void AddRockVisual(GameObject parent, Vector3 scale, bool tinted)
    {
        FindRockLook();
        var rock = new GameObject("UnminedStone",
            typeof(MeshFilter), typeof(MeshRenderer));
        rock.transform.SetParent(parent.transform, false);
        rock.transform.localScale = scale;
        // Without a game rock the built-in Unity sphere and the plain material from Mat are used.
        rock.GetComponent<MeshFilter>().sharedMesh = _rockMesh != null ? _rockMesh
            : Resources.GetBuiltinResource<Mesh>("Sphere.fbx");
        var renderer = rock.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = _rockMaterial != null ? _rockMaterial : Mat();
        if (tinted)
        {
            // A separate material copy, so the tint changes only this totem and not the shared
            // rock material that other objects use.
            renderer.material = new Material(renderer.sharedMaterial);
            renderer.material.color = new Color(0.62f, 0.72f, 0.78f, 1f);
        }
    }

    static GameObject MakeTotem(int mode)
    {
        // Assault totems glow orange and Protection totems glow blue.
        Color col = mode == 2 ? new Color(1f, 0.42f, 0.16f, 1f) : new Color(0.35f, 0.72f, 1f, 1f);
        var go = new GameObject("EternalGuardianTotem");
        AddRockVisual(go, new Vector3(0.28f, 0.43f, 0.28f), true);
        var glow = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        glow.name = "TotemRuneGlow";
        glow.transform.SetParent(go.transform, false);
        glow.transform.localPosition = new Vector3(0f, 0.30f, 0f);
        glow.transform.localScale = Vector3.one * 0.09f;
        var gc = glow.GetComponent<Collider>();
        // The glow sphere's collider is removed so the decoration cannot block or be hit by
        // anything.
        if (gc != null) UnityEngine.Object.Destroy(gc);
        glow.GetComponent<Renderer>().material = new Material(Mat()){ color = col };
        var l = new GameObject("glow").AddComponent<Light>();
        l.transform.SetParent(go.transform, false);
        l.transform.localPosition = new Vector3(0f, 0.30f, 0f);
        l.type = LightType.Point; l.range = 1.6f; l.intensity = 0.35f; l.color = col;
        return go;
    }

    /// <summary>Show a remote player's totems near them (multiplayer, instructions 59.2).</summary>
    static void OnTotems(long sender, ZDOID who, int mask, int mode)
    {
        // Ignores the echo of the local player's own broadcast, since their ring is drawn
        // directly.
        if (Player.m_localPlayer != null && who == Player.m_localPlayer.GetZDOID()) return;
        Remote r;
        // A new entry gets Drawn set to now, so SweepRemote does not drop it before that player's
        // next Update has a chance to draw it.
        if (!_remote.TryGetValue(who, out r)) _remote[who] = r = new Remote { Drawn = Time.time };
        // Count is set to 8, the largest allowed Count, so every bit the sender may set in the
        // mask has a slot.
        r.Mask = mask; r.Mode = mode; r.Count = 8; r.Seen = Time.time;
    }

    const string RpcRock = "Eternal_TotemRock";

    static void Send(Player p, int mask, int mode)
    {
        try {
            var rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            rpc.InvokeRoutedRPC(0L, Rpc, p.GetZDOID(), mask, mode);
        } catch { }
    }

    /// <summary>
    /// The routed RPC instance the handlers were registered on; a different instance gets them
    /// registered again.
    /// </summary>
    static ZRoutedRpc _rpcFor;

    /// <summary>An enemy within range (measured every ~0.5 s).</summary>
    static bool EnemyNear(Player p)
    {
        // Compares squared distances so no square root is needed; Range 30 gives a limit of 900.
        float r2 = Range.Value * Range.Value;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c is Player || c.IsDead() || c.IsTamed()) continue;
            if ((c.transform.position - p.transform.position).sqrMagnitude > r2) continue;
            if (!BaseAI.IsEnemy(p, c)) continue;
            return true;
        }
        return false;
    }

    static readonly List<Character> _enemies = new List<Character>();
    static float _enemiesAt = -99f;

    /// <summary>Enemies within a wider sense range, for the Assault branch's shots (measured at most
    /// every 0.25 s).</summary>
    static List<Character> NearbyEnemies(Player p, float range)
    {
        // Returns the cached list for 0.25 s whatever range or player is passed; all the totems of
        // one frame share one scan.
        if (Time.time - _enemiesAt < 0.25f) return _enemies;
        _enemiesAt = Time.time;
        _enemies.Clear();
        // Gathers 30 m beyond the shot range so the cached list still covers enemies that move
        // during the cache window; NearestEnemy applies the true range from each totem.
        float r2 = (range + 30f) * (range + 30f);
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c is Player || c.IsDead() || c.IsTamed()) continue;
            if ((c.transform.position - p.transform.position).sqrMagnitude > r2) continue;
            if (!BaseAI.IsEnemy(p, c)) continue;
            _enemies.Add(c);
        }
        return _enemies;
    }

    /// <summary>The nearest enemy to a given point, within a range.</summary>
    static Character NearestEnemy(Vector3 from, Player p, float range)
    {
        Character best = null;
        // Starts the best distance at the squared range, so an enemy exactly at the range limit or
        // beyond it is never chosen and null is returned.
        float bd = range * range;
        foreach (var c in NearbyEnemies(p, range))
        {
            if (c == null || c.IsDead()) continue;
            float d = (c.transform.position - from).sqrMagnitude;
            if (d < bd) { bd = d; best = c; }
        }
        return best;
    }

    static int _mode;
    static float _nextScan, _nextSend, _nextNode;
    /// <summary>
    /// Starting at -1 makes the first frame always differ from the real mask and mode, which forces
    /// an initial broadcast.
    /// </summary>
    static int _lastMask = -1, _lastMode = -1;

    static void UpdatePostfix(Player __instance)
    {
        try {
            // Remote players only draw what was last received for them and do nothing else.
            if (__instance != Player.m_localPlayer)
            {
                ShowRemote(__instance);
                return;
            }
            var rpc = ZRoutedRpc.instance;
            // Registration happens from the local player's update, so the handlers exist only once
            // a local player is updating.
            if (rpc != null && rpc != _rpcFor)
            {
                rpc.Register<ZDOID, int, int>(Rpc, OnTotems);
                rpc.Register<ZDOID, Vector3, Vector3>(RpcRock, OnRock);
                _rpcFor = rpc;
            }
            SweepRemote();
            // Skill nodes and the Enabled switch are read once a second, not on every frame.
            if (Time.time >= _nextNode) { _nextNode = Time.time + 1f; _mode = Enabled.Value ? ModeOf(__instance) : 0; }
            if (_mode == 0 || __instance.IsDead())
            {
                _mine.Hide();
                // Broadcasts one empty mask so other clients hide this ring, then stays quiet
                // until the mask changes again.
                if (_lastMask != 0) { _lastMask = 0; _lastMode = 0; Send(__instance, 0, 0); }
                _totems.Clear();
                return;
            }
            if (Time.time >= _nextScan)
            {
                _nextScan = Time.time + 0.5f;
                if (EnemyNear(__instance)) _lastEnemyAt = Time.time;
            }
            // The ring stays up for Linger seconds after the last scan that found an enemy; scans
            // run every 0.5 s.
            bool show = (Time.time - _lastEnemyAt) <= Linger.Value;
            int n = Count.Value;
            while (_totems.Count < n) _totems.Add(new Totem());
            while (_totems.Count > n) _totems.RemoveAt(_totems.Count - 1);
            int mask = 0;
            for (int i = 0; i < _totems.Count; i++)
            {
                var t = _totems[i];
                // A totem is up only while the ring is shown and its cooldown has run out.
                t.Up = show && Time.time >= t.ReadyAt;
                if (t.Up) mask |= 1 << i;
            }
            _mine.Show(__instance.transform.position, mask, n, _mode);
            if (_mode == 2 && show) Shoot(__instance);
            // Other players see my totems too.
            if (mask != _lastMask || _mode != _lastMode || Time.time >= _nextSend)
            {
                // Besides sending on every change, the state is repeated every 1.5 s, well inside
                // the 4 s after which other clients drop a silent ring.
                _lastMask = mask; _lastMode = _mode; _nextSend = Time.time + 1.5f;
                Send(__instance, mask, _mode);
            }
        } catch (Exception e) { BrareViaPlugin.Log.LogDebug("GuardianTotems: " + e.Message); }
    }

    /// <summary>A remote player's totems, shown from the last masks their client sent.</summary>
    sealed class Remote { public int Mask; public int Mode; public int Count; public float Seen;
        public float Drawn; public Ring Ring = new Ring(); }
    /// <summary>
    /// One entry for each remote player, keyed by their ZDOID.
    /// </summary>
    static readonly Dictionary<ZDOID, Remote> _remote = new Dictionary<ZDOID, Remote>();
    static readonly List<ZDOID> _stale = new List<ZDOID>();

    /// <summary>Destroys and forgets rings whose player has gone silent or is no longer updated.</summary>
    static void SweepRemote()
    {
        if (_remote.Count == 0) return;
        _stale.Clear();
        foreach (var kv in _remote)
            if (Time.time - kv.Value.Seen > 4f || Time.time - kv.Value.Drawn > 4f) _stale.Add(kv.Key);
        foreach (var id in _stale) { _remote[id].Ring.Clear(); _remote.Remove(id); }
    }

    static void ShowRemote(Player p)
    {
        if (p == null || _remote.Count == 0) return;
        Remote r;
        if (!_remote.TryGetValue(p.GetZDOID(), out r)) return;
        r.Drawn = Time.time;
        // Hides instead of drawing when the data is old, when no totem is up or when the sender
        // reported mode 0.
        if (Time.time - r.Seen > 4f || r.Mask == 0 || r.Mode == 0) { r.Ring.Hide(); return; }
        r.Ring.Show(p.transform.position, r.Mask, r.Count, r.Mode);
    }

    /// <summary>The wearer's loot power (0-1), used to make a stronger player's totems
    /// stronger (instructions 59.1).</summary>
    static float PlayerPower(Player p)
    {
        // Clamped to 0..1, and any exception counts as no power.
        try { return Mathf.Clamp(Difficulty.LootPower(p), 0f, 1f); }
        catch { return 0f; }
    }

    static void Shoot(Player p)
    {
        for (int i = 0; i < _totems.Count; i++)
        {
            var t = _totems[i];
            // Skips totems that are down or still waiting between shots.
            if (!t.Up || Time.time < t.NextShot) continue;
            var from = _mine.PositionOf(i) + Vector3.up * 0.15f;
            var target = NearestEnemy(from, p, AssaultRange.Value);
            if (target == null) continue;
            var at = target.GetCenterPoint();
            RaycastHit wall;
            // The mask ~4 leaves out only layer 2, Unity's Ignore Raycast layer, and trigger
            // colliders are ignored.
            if (Physics.Linecast(from, at, out wall, ~4, QueryTriggerInteraction.Ignore))
            {
                var hitChar = wall.collider != null ? wall.collider.GetComponentInParent<Character>() : null;
                // If something other than the target blocks the line, this totem does not fire and
                // NextShot is not advanced, so it tries again next frame.
                if (hitChar != target) continue;
            }
            t.NextShot = Time.time + AssaultEvery.Value;
            float power = PlayerPower(p);
            // The multiplier runs from 2 at power 0 to 4 at power 1; with 100 maximum health and a
            // share of 0.06 a rock deals 12 to 24, and never less than 1.
            float chip = 2f + 2f * power;
            float damage = Mathf.Max(1f, p.GetMaxHealth() * AssaultShare.Value * chip);
            Vector3 dir = (at - from).normalized;
            Vector3 spawn = from + dir * 0.45f + Vector3.up * 0.12f;
            // Thrown at 19 m/s along the aim line plus 3.5 m/s upward, so it arcs under gravity.
            Vector3 velocity = dir * 19f + Vector3.up * 3.5f;
            SpawnThrownRock(spawn, velocity, p, damage, false);
            try {
                var rpc = ZRoutedRpc.instance;
                if (rpc != null) rpc.InvokeRoutedRPC(0L, RpcRock, p.GetZDOID(), spawn, velocity);
            } catch { }
        }
    }

    static void OnRock(long sender, ZDOID ownerId, Vector3 position, Vector3 velocity)
    {
        try {
            var local = Player.m_localPlayer;
            // The thrower already spawned this rock in Shoot.
            if (local != null && local.GetZDOID() == ownerId) return; // already spawned locally
            Player owner = null;
            // If the owner cannot be found, owner stays null and the rock is spawned without
            // ignoring any collisions.
            foreach (var c in Character.GetAllCharacters()) if (c is Player pl && pl != null && pl.GetZDOID() == ownerId) { owner = pl; break; }
            SpawnThrownRock(position, velocity, owner, 0f, true);
        } catch (Exception e) { BrareViaPlugin.Log.LogDebug("GuardianTotems remote rock: " + e.Message); }
    }

    static void SpawnThrownRock(Vector3 position, Vector3 velocity, Player owner, float damage, bool visualOnly)
    {
        var rock = new GameObject("EternalTotemThrownRock",
            typeof(Rigidbody), typeof(SphereCollider), typeof(TotemRockProjectile));
        rock.transform.position = position;
        // Faces along the velocity; a near-zero velocity has no direction, so the identity
        // rotation is used.
        rock.transform.rotation = velocity.sqrMagnitude > 0.01f
            ? Quaternion.LookRotation(velocity.normalized) : Quaternion.identity;
        AddRockVisual(rock, new Vector3(0.24f, 0.20f, 0.27f), false);
        var collider = rock.GetComponent<SphereCollider>();
        collider.radius = 0.38f; collider.isTrigger = false;
        var body = rock.GetComponent<Rigidbody>();
        body.mass = 0.8f; body.useGravity = true; body.linearDamping = 0.05f;
        // Continuous detection keeps a fast small rock from tunnelling through thin walls between
        // physics steps.
        body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        body.interpolation = RigidbodyInterpolation.Interpolate;
        body.linearVelocity = velocity;
        body.angularVelocity = new Vector3(7f, 11f, 5f);
        // The rock ignores every collider of its owner, so it cannot strike the player who threw
        // it.
        if (owner != null) foreach (var ownerCollider in owner.GetComponentsInChildren<Collider>())
            if (ownerCollider != null) Physics.IgnoreCollision(collider, ownerCollider, true);
        rock.GetComponent<TotemRockProjectile>().Setup(owner, damage, visualOnly);
        // Every rock is destroyed after 6 s, hit or not.
        UnityEngine.Object.Destroy(rock, 6f);
    }

    /// <summary>Protection: soak a share of an incoming hit, then let the totem go down for a time.</summary>
    static void DamagePrefix(Character __instance, HitData hit)
    {
        try {
            // Only the local player's own incoming hits are handled, and only in Protection mode.
            if (_mode != 1 || hit == null || __instance == null || __instance != Player.m_localPlayer) return;
            Totem up = null;
            int upCount = 0;
            // The first totem that is up takes the hit; upCount is kept only for the log.
            foreach (var t in _totems) if (t.Up) { upCount++; if (up == null) up = t; }
            float before = hit.GetTotalDamage();
            // The totems are a farmable, spendable, multiplayer-readable source of protection, so each
            // one soaks a capped share: a bigger hit gets through (instructions 59.1).
            if (up == null) { if (_hitLog < 40 && before > 0.5f) { _hitLog++; BrareViaPlugin.Log.LogInfo("GuardianTotems: Protection: a hit of " + Mathf.Round(before) + " reached you with no totem up (" + _totems.Count + " totems, enemy near or lingering: " + ((Time.time - _lastEnemyAt) <= Linger.Value) + ")."); } return; }
            // Tiny hits of 0.5 or less pass through without using up a totem.
            if (before <= 0.5f) return;
            var p = __instance as Player;
            float power = p != null ? PlayerPower(p) : 0f;
            // A stronger player's totem chips at a higher share: the cap rises with their loot power.
            float cap = Mathf.Clamp(MaxAbsorb.Value * (1f + 2f * power), 0.05f, 1f);
            float max = Mathf.Max(1f, __instance.GetMaxHealth() * cap);
            float soaked = Mathf.Min(before, max);
            // All damage types are scaled by one factor; with 100 maximum health, a cap of 0.7 and
            // a hit of 100, 70 is soaked, the factor is 0.3 and 30 gets through.
            hit.m_damage.Modify(Mathf.Clamp01(1f - soaked / before));
            if (_hitLog < 40) { _hitLog++; BrareViaPlugin.Log.LogInfo("GuardianTotems: Protection: a hit of " + Mathf.Round(before) + " on you (max health " + Mathf.Round(__instance.GetMaxHealth()) + "); " + upCount + " totem(s) up; one soaked " + Mathf.Round(soaked) + " and " + Mathf.Round(before - soaked) + " got through."); }
            // The totem goes down for Cooldown seconds, and the next UpdatePostfix clears its mask
            // bit.
            up.Up = false;
            up.ReadyAt = Time.time + Cooldown.Value;
            int left = 0; foreach (var tt in _totems) if (tt.Up) left++;
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                "A totem soaked " + Mathf.RoundToInt(soaked) + " damage (" + left + " left)", 0, null);
        } catch (Exception e) { BrareViaPlugin.Log.LogDebug("GuardianTotems hit: " + e.Message); }
    }
}
}
