/*
 * Checks what the plug-in enforces at a dungeon site registered 2000 units above a fixed distant
 * point, calling the game's own non-public methods through reflection and asserting on the
 * results. Each test runs inside AtTrollCave. Before the test it registers the site for today's
 * day number and remembers its theme. Afterwards it clears the pending entry, the per-day key, the
 * remembered theme and a cache timestamp, so classes that run later against the same shared world
 * find no site there. Objects a test creates are destroyed in finally blocks through Gone, and a
 * frame is then run so the destroys take effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Eternal.Tests
{
    // What the plug-in does at an endless dungeon site up in the sky: only the dungeon's own creatures
    // (dungeon rules), room spawners make them (endless spawns), no pieces that do not belong, no
    // ground changes (endless terrain), no world spawns below while someone is inside (outside spawn guard).
    public class SiteRulesTests
    {
        /// <summary>
        /// The site sits at x = z = 30000. Up(dx) gives a point 2000 units above it, shifted dx
        /// along x, and the tests treat these points as inside the dungeon.
        /// </summary>
        static readonly Vector3 Site = new Vector3(30000f, 0f, 30000f);

        static Vector3 Up(float dx) => new Vector3(Site.x + dx, 2000f, Site.z);

        /// <summary>
        /// Resolves the named type through Rest.Type and invokes the named method with a null
        /// target, so only static methods can be called this way; callers cast the boxed result
        /// themselves.
        /// </summary>
        static object Call(string type, string method, params object[] args) => AccessTools.Method(Rest.Type(type), method).Invoke(null, args);

        /// <summary>A Troll Cave dungeon site, as entering one records it, for the length of the test.</summary>
        static void AtTrollCave(Action test)
        {
            Mod.Start();
            // Register and the key cleared in the finally block both depend on this day number, so
            // it is read once and reused for both.
            int day = (int)Call("EndlessReset", "Today");
            Call("EndlessReset", "Register", Site, day);
            Call("DungeonTheme", "Remember", Site, "TrollCave", null);
            var made = new List<GameObject>();
            try { test(); }
            finally
            {
                // Pending holds 2D points, so the site is compared on x and z only; any entry
                // within 5 units of (30000, 30000) is dropped.
                Traverse.Create(Rest.Type("EndlessReset")).Field("Pending").GetValue<List<Vector2>>().RemoveAll(p => (p - new Vector2(Site.x, Site.z)).magnitude < 5f);
                // The key is built from the day and the site's whole coordinates; on day 12, for
                // example, it is endlessdungeon_12_30000_30000.
                Call("EndlessReset", "ClearKeyPublic", "endlessdungeon_" + day + "_30000_30000");
                Call("DungeonTheme", "Forget", Site);
                // Sets the private timestamp _siteCacheAt back to -99 so the next test does not
                // inherit the time this test set.
                Traverse.Create(Rest.Type("EndlessReset")).Field("_siteCacheAt").SetValue(-99f);
            }
        }

        /// <summary>
        /// Adds a ZNetView before T, so T is added to an object that already carries a network
        /// view.
        /// </summary>
        static T Made<T>(string name, Vector3 pos) where T : Component
        {
            var go = new GameObject(name);
            go.transform.position = pos;
            go.AddComponent<ZNetView>();
            return go.AddComponent<T>();
        }

        /// <summary>
        /// Unity's destroyed objects compare equal to null, so components the plug-in has already
        /// removed are skipped. Object.Destroy is deferred, which is why one frame is run
        /// afterwards.
        /// </summary>
        static void Gone(params Component[] all)
        {
            foreach (Component c in all) if (c != null) UnityEngine.Object.Destroy(c.gameObject);
            Rest.Run(1);
        }

        [Fact]
        public void OnlyTheDungeonsOwnCreaturesStayAndPilesMakeOnlyThem()
        {
            AtTrollCave(() =>
            {
                // A wild boar and a troll go up in the cave, a third boar is tamed on the next
                // line, and one more boar stays on the ground by the player, outside the site;
                // only the wild boar inside is expected to vanish.
                Character boar = Rest.Spawn("Boar", Up(3f)), troll = Rest.Spawn("Troll", Up(-3f)), tame = Rest.Spawn("Boar", Up(6f));
                Character below = Rest.Spawn("Boar", Player.m_localPlayer.transform.position + new Vector3(4f, 0f, 0f));
                tame.SetTamed(true);
                var pile = Made<SpawnArea>("BonePileSpawner", Up(0f));
                foreach (string p in new[] { "Boar", "Troll", "Greyling" })
                    pile.m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = ZNetScene.instance.GetPrefab(p) });
                try
                {
                    Rest.Run(45);   // judged half a second after they appear
                    Assert.True(boar == null);
                    Assert.False(troll == null);
                    Assert.False(tame == null);
                    Assert.False(below == null);
                    // SpawnOne is non-public. After it runs, the pile's list has been cut down
                    // from Boar, Troll and Greyling to the one creature the cave allows, Troll.
                    AccessTools.Method(typeof(SpawnArea), "SpawnOne").Invoke(pile, null);
                    Assert.Equal(new[] { "Troll" }, pile.m_prefabs.Select(d => d.m_prefab.name));
                    // A pile with none of them gets one of the dungeon's own.
                    var other = Made<SpawnArea>("BonePileSpawner", Up(9f));
                    other.m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = ZNetScene.instance.GetPrefab("Boar") });
                    AccessTools.Method(typeof(SpawnArea), "SpawnOne").Invoke(other, null);
                    Assert.Equal("Troll", other.m_prefabs.Single().m_prefab.name);
                    Gone(other);
                }
                finally
                {
                    // Gone tolerates the boar being null already, since the plug-in removed it.
                    Gone(boar, troll, tame, below, pile);
                    // Also sweeps any character above height 1000 that lies within 50 units of the
                    // site horizontally, which catches whatever the two piles spawned.
                    foreach (Character c in Character.GetAllCharacters().ToArray())
                        if (c != null && c.transform.position.y > 1000f && Vector2.Distance(new Vector2(c.transform.position.x, c.transform.position.z), new Vector2(Site.x, Site.z)) < 50f)
                            UnityEngine.Object.Destroy(c.gameObject);
                    Rest.Run(1);
                }
            });
        }

        [Fact]
        public void RoomSpawnersMakeTheDungeonsCreaturesAndBrokenShadowsBecomeSkeletons()
        {
            AtTrollCave(() =>
            {
                var inside = Made<CreatureSpawner>("Spawner_Boar", Up(2f));
                var outside = Made<CreatureSpawner>("Spawner_Boar", Player.m_localPlayer.transform.position + new Vector3(0f, 0f, 30f));
                var shadow = Made<CreatureSpawner>("Spawner_Shadow", Player.m_localPlayer.transform.position + new Vector3(0f, 0f, 40f));
                // A bare, inactive object named ShadowPerson with no components is used as the
                // shadow spawner's creature, and the test expects a Skeleton out of it.
                var shadowPrefab = new GameObject("ShadowPerson");
                shadowPrefab.SetActive(false);
                inside.m_creaturePrefab = outside.m_creaturePrefab = ZNetScene.instance.GetPrefab("Boar");
                shadow.m_creaturePrefab = shadowPrefab;
                var spawned = new List<ZNetView>();
                // Spawn is private. Each returned view is recorded so the finally block can
                // destroy what every call made; the view may be null, so cleanup filters out
                // nulls.
                Func<CreatureSpawner, ZNetView> spawn = s => { var v = (ZNetView)AccessTools.Method(typeof(CreatureSpawner), "Spawn").Invoke(s, null); spawned.Add(v); return v; };
                try
                {
                    Assert.Equal("Troll", Utils.GetPrefabName(spawn(inside).gameObject));
                    Assert.Equal("Troll", inside.m_creaturePrefab.name);
                    Assert.Equal("Boar", Utils.GetPrefabName(spawn(outside).gameObject));
                    Assert.Equal("Skeleton", Utils.GetPrefabName(spawn(shadow).gameObject));
                    // Gear-based spawns off: the room keeps its own creature.
                    inside.m_creaturePrefab = ZNetScene.instance.GetPrefab("Boar");
                    using (Rest.Setting("Difficulty", "GearBasedSpawns", false))
                        Assert.Equal("Boar", Utils.GetPrefabName(spawn(inside).gameObject));
                }
                finally
                {
                    Gone(spawned.Where(v => v != null).Cast<Component>().Concat(new Component[] { inside, outside, shadow }).ToArray());
                    UnityEngine.Object.Destroy(shadowPrefab);
                }
            });
        }

        [Fact]
        public void InsideNoPortalsOrStationsAreBuiltTheGroundStaysAndTheWorldBelowSpawnsNothing()
        {
            Player me = Player.m_localPlayer;
            // Reassigned inside AtTrollCave, after Mod.Start there, because the local player can
            // be missing before the mod has first started.
            Vector3 home = me != null ? me.transform.position : Vector3.zero;
            AtTrollCave(() =>
            {
                me = Player.m_localPlayer;
                home = me.transform.position;
                Piece stationPiece = ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<Piece>();
                Piece portal = ZNetScene.instance.GetPrefab("portal_wood").GetComponent<Piece>();
                // under is the zone cell that contains the site's x and z, so boars() counts only
                // Boar characters in the zone beneath the dungeon.
                Vector2i under = ZoneSystem.GetZone(Site);
                Func<Character[]> boars = () => Character.GetAllCharacters()
                    .Where(c => Utils.GetPrefabName(c.gameObject) == "Boar" && ZoneSystem.GetZone(c.transform.position) == under).ToArray();
                var ground = new List<TerrainModifier>();
                // The modifier is added while the object is inactive, so m_level is already set
                // when activation runs its start-up code. The private m_applied flag reports
                // whether the levelling took effect, and every leveller is kept for cleanup.
                Func<Vector3, bool> levelled = pos =>
                {
                    var go = new GameObject("leveller");
                    go.SetActive(false);
                    go.transform.position = pos;
                    var tm = go.AddComponent<TerrainModifier>();
                    tm.m_level = true;
                    go.SetActive(true);
                    ground.Add(tm);
                    return Traverse.Create(tm).Field("m_applied").GetValue<bool>();
                };
                try
                {
                    // Outside the ground is levelled and a station is built.
                    Assert.True(levelled(home));
                    Assert.True(me.PlacePiece(stationPiece));
                    // Moving the player up to the site makes the placement and levelling checks
                    // that follow happen inside the dungeon.
                    me.transform.position = Up(0f);
                    Assert.False(levelled(Up(5f)));
                    Assert.False(me.PlacePiece(portal));
                    Assert.False(me.PlacePiece(stationPiece));
                    // With NoCraftingInside off, the station is allowed but the portal is still
                    // refused, so the two rules are separate.
                    using (Rest.Setting("Difficulty", "NoCraftingInside", false))
                    {
                        Assert.True(me.PlacePiece(stationPiece));
                        Assert.False(me.PlacePiece(portal));
                    }
                    // World spawning in the zone below waits while someone is inside, and for 15 s after.
                    using (Rest.Setting("Difficulty", "BlockOutsideSpawns", true))
                    {
                        Rest.Run(5);
                        SpawnSystem below = UnityEngine.Object.FindObjectsByType<SpawnSystem>(FindObjectsSortMode.None)
                            .Single(s => ZoneSystem.GetZone(s.transform.position) == under);
                        // Each Single() throws unless there is exactly one spawn list and exactly
                        // one spawner in that zone's system.
                        below.m_spawnLists.Single().m_spawners.Single().m_spawnInterval = 5f;   // a boar every 5 s there, for the test
                        // The three run lengths are sized so that the time with the player inside
                        // and the wait after leaving both stay empty, and the last window ends
                        // with exactly one boar. Changing the lengths or the interval changes the
                        // expected count.
                        Rest.Run(600);
                        Assert.Empty(boars());
                        // Putting the player onto the terrain at the site means leaving the
                        // dungeon while standing in the zone below.
                        me.transform.position = new Vector3(Site.x, ZoneSystem.instance.GetGroundHeight(Site), Site.z);
                        Rest.Run(600);
                        Assert.Empty(boars());
                        Rest.Run(360);
                        Assert.Single(boars());
                    }
                }
                finally
                {
                    me.transform.position = home;
                    // Successful placements leave instances whose names start with
                    // piece_workbench(Clone), so these are removed by name.
                    foreach (Piece p in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
                        if (p != null && p.name.StartsWith("piece_workbench(Clone)")) UnityEngine.Object.Destroy(p.gameObject);
                    Gone(ground.Cast<Component>().Concat(boars()).ToArray());
                }
            });
        }
            [Fact]
        public void CreaturesInTheDungeonShowTheirLevelAndModifiersByTheirName()
        {
            AtTrollCave(() =>
            {
                Player me = Player.m_localPlayer;
                Vector3 home = me.transform.position, look = me.m_lookDir;
                // a troll the player looks at, outside and then in the dungeon: the name on the plate over its head
                Character troll = Rest.Spawn("Troll", home + new Vector3(3f, 0f, 0f));
                // Aims the player one unit above the troll, runs three frames for the HUD to
                // update, then reads the label out of EnemyHud's private m_huds dictionary. The
                // lookup throws if the troll has no HUD entry.
                string Plate()
                {
                    Rest.LookAt(me, troll.transform.position + Vector3.up);
                    Rest.Run(3);
                    return Traverse.Create(EnemyHud.instance).Field("m_huds").GetValue<Dictionary<Character, EnemyHud.HudData>>()[troll].m_name.text;
                }
                try
                {
                    troll.SetLevel(3);
                    // The modifiers are stored comma-separated without spaces, and the plate is
                    // expected to show them as "[Juggernaut, Swift]" after " Lv 3".
                    troll.GetComponent<ZNetView>().GetZDO().Set("ed_mods", "Juggernaut,Swift");
                    string name = Plate();
                    Assert.DoesNotContain(" Lv ", name);
                    troll.transform.position = Up(4f);
                    me.transform.position = Up(0f);
                    Assert.Equal(name + " Lv 3 [Juggernaut, Swift]", Plate());
                    using (Rest.Setting("Dungeon", "ShowLevelInName", false)) Assert.Equal(name, Plate());
                }
                finally
                {
                    me.transform.position = home;
                    // Restores the original facing by aiming at the eye position plus the saved
                    // look direction.
                    Rest.LookAt(me, me.m_eye.position + look);
                    Gone(troll);
                }
            });
        }
    }
}
