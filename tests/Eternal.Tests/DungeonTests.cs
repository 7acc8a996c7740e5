/*
 * Tests endless, cave and fixed dungeons by driving the running game. Mortal and Revive keep the
 * local player alive and back where they were. InCave builds a sky cave with the console command
 * and clears it in its finally block. Stone and TouchStone find the portal stone and press E in
 * front of it. Populate spawns a location and runs the boss coroutine on it. Tests share the
 * player's custom data, the registered sites and the setting scopes, and each one undoes its
 * changes so later tests start from the usual state.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Eternal.Tests
{
    // Endless and cave dungeons: the portal piece and its cost, the generator's sizing, the test cave commands,
    // the cave's own faction, a death in a cave and the respawn at its entrance, the rift ladder.
    public class DungeonTests
    {
        /// <summary>The local player alive and past any short guard against damage an earlier test left (the Norn Stone's).</summary>
        internal static Player Mortal()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            // Revive runs before the wait so a player left dead by an earlier test is back first.
            // The 300 frames then let any short damage guard run out.
            Revive(me);
            Example.Program.Run(300);
            return me;
        }

        /// <summary>A dead player is respawned by the game (at its spawn point); it is brought back where it fell.</summary>
        internal static void Revive(Player me)
        {
            // The position is read before the dead check, so a dead player is returned to where it
            // fell and not to the spawn point the game moves it to.
            Vector3 at = me.transform.position;
            if (!me.IsDead()) return;
            // Waits up to 1500 frames for the game to respawn the player.
            for (int i = 0; i < 1500 && me.IsDead(); i++) Example.Program.Run(1);
            me.TeleportTo(at, Quaternion.identity, true);
        }

        /// <summary>Builds a sky cave with the console command, runs the test, then clears it and brings the player back.</summary>
        internal static void InCave(int seed, Action<int> test) => InCave(seed, (rooms, home) => test(rooms));

        /// <summary>
        /// The seed is part of the pattern, so output for another seed fails the match. For
        /// example, "Spawned cave dungeon: 12 rooms, seed 42" passes 12 to the test.
        /// </summary>
        internal static void InCave(int seed, Action<int, Vector3> test)
        {
            Player me = Mortal();
            Vector3 home = me.transform.position;
            try
            {
                string said = Mod.Typed("cavespawn " + seed);
                Match m = Regex.Match(said, @"Spawned cave dungeon: (\d+) rooms, seed " + seed);
                Assert.True(m.Success, said);
                test(int.Parse(m.Groups[1].Value), home);
            }
            finally
            {
                // Revive runs first so the teleport home and caveclear act on a live player even
                // if the test killed it.
                Revive(me);
                me.TeleportTo(home, Quaternion.identity, true);
                Mod.Typed("caveclear");
            }
        }

        [Fact]
        public void CaveCommandsBuildTheSameCaveForASeedReportItAndClearIt()
        {
            int first = 0;
            using IDisposable untuned = Untuned();
            InCave(42, rooms =>
            {
                first = rooms;
                Assert.True(rooms > 1);
                Assert.True(Player.m_localPlayer.transform.position.y >= 1000f);
                Assert.True((bool)Inside.Call("BrareVia.ScaryCaveSkyDungeon", "IsInCave", Player.m_localPlayer.transform.position));
                Assert.Contains("Seed 42 | Rooms: " + rooms, Mod.Typed("caveinfo"));
                // its creatures' health goes with their levels: the least of a kind at level 2 is twice the least at level 1 (a Nemesis has more)
                var kinds = Character.GetAllCharacters().Where(c => (bool)Inside.Call("BrareVia.ScaryCaveSkyDungeon", "IsInCave", c.transform.position) && !(c is Player)).GroupBy(c => c.name);
                // Per kind and level, the lowest max health divided by the level must round to one
                // value. For example, 100 at level 1 and 200 at level 2 both give 100.
                Assert.All(kinds, kind => Assert.Single(kind.GroupBy(c => c.GetLevel()).Select(l => Mathf.Round(l.Min(c => c.GetMaxHealth()) / l.Key)).Distinct()));
            });
            // By this point InCave has run caveclear, so no test cave is left.
            Assert.Contains("No active test cave dungeons", Mod.Typed("caveinfo"));
            // A second cave with seed 42 must have the same room count as the first.
            InCave(42, rooms => Assert.Equal(first, rooms));
        }

        [Fact]
        public void CaveRoomsGetAFloorOfTheGamesStoneGroundLayer()
        {
            // the world's terrain material holds the game's ground layers; the stone floor is one of them
            using (Inside.Setting("Cave", "RoomStoneFloor", true))
                InCave(42, rooms => Assert.Contains(UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None),
                    r => r.name.StartsWith("CaveGround_") && r.sharedMaterial.name == "EternalStoneFloor"));
        }

        [Fact]
        public void DeathInACaveEndsTheRunAndRespawnsTheGameAtTheEntrance()
        {
            InCave(7, (rooms, home) =>
            {
                Player me = Player.m_localPlayer;
                var hit = new HitData();
                hit.m_damage.m_blunt = 1e6f;
                string said = Mod.Printed(() => me.Damage(hit));
                Assert.True(me.IsDead());
                Assert.Contains("Died in a cave: you will respawn where you went in", said);
                // the game, respawning the dead player, asks for the spawn point each frame until it is ready
                Assert.Contains("Respawning at your dungeon entrance.", Mod.Printed(() => { for (int i = 0; i < 1500 && me.IsDead(); i++) Example.Program.Run(1); }));
                Assert.False(me.IsDead());
                // The game's own respawn-after-death flag is left off once the player is back.
                Assert.False(Game.instance.m_respawnAfterDeath);
                // home is where the player stood before the cave was built, so a respawn at the
                // entrance puts them within 1 m of it.
                Assert.True(Vector3.Distance(me.transform.position, home) < 1f, me.transform.position + " " + home);
            });
        }

        [Fact]
        public void CreaturesInACaveJoinTheDungeonFactionAndSpareEachOther()
        {
            InCave(9, rooms =>
            {
                Vector3 at = Player.m_localPlayer.transform.position + new Vector3(1f, 0f, 1f);
                Character Made(Vector3 p) => UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Skeleton"), p, Quaternion.identity).GetComponent<Character>();
                // Two Skeletons 1 m apart, next to the player inside the cave.
                Character a = Made(at), b = Made(at + Vector3.right);
                Example.Program.Run(2);
                try
                {
                    Assert.Equal(Character.Faction.Demon, a.m_faction);
                    Assert.Equal("EternalDungeon", a.m_group);
                    float health = b.GetHealth();
                    var hit = new HitData();
                    hit.m_damage.m_slash = 1f;
                    hit.SetAttacker(a);
                    b.Damage(hit);
                    // The slash from a creature of the same group does no damage.
                    Assert.Equal(health, b.GetHealth());
                }
                finally { UnityEngine.Object.Destroy(a.gameObject); UnityEngine.Object.Destroy(b.gameObject); }
            });
        }

        /// <summary>Thor's Stone of Sveigoir by the start temple, once he has raised it.</summary>
        static Component Stone()
        {
            // Thor raises his Stone of Sveigoir by the start temple a few seconds after he appears there.
            Component stone = null;
            // Tries 30 times with 60 frames between tries.
            for (int i = 0; i < 30 && stone == null; i++)
            {
                stone = (Component)UnityEngine.Object.FindObjectsByType(Inside.Type("BrareVia.EndlessPortalInteract"), FindObjectsSortMode.None).FirstOrDefault();
                if (stone == null) Example.Program.Run(60);
            }
            Assert.NotNull(stone);
            return stone;
        }

        /// <summary>The player walks up to the stone's door, turns to face it and presses E (half a second into the touch, touching runs); what the trip logged.</summary>
        static string TouchStone(Player me, Component stone, System.Action touching = null)
        {
            Vector3 front = stone.transform.forward;
            // Places the player 2.5 m out from the stone's front.
            me.transform.position = stone.transform.position + front * 2.5f;
            float yaw(Vector3 d) => Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            // Turns by the yaw difference so the player looks along -front, toward the stone. For
            // example, a front of +z needs a yaw of 180, so a player looking along +x (90) turns
            // by 90.
            me.SetMouseLook(new Vector2(yaw(-front) - yaw(me.m_lookDir), 0f));
            Example.Program.Run(2);
            return Mod.Printed(() =>
            {
                // E is held for one frame. After 30 more frames the callback reads the touch, then
                // the loop waits up to 90 × 60 frames for the player to reach the dungeon height
                // of 1000.
                UnityEngine.Input.SetKey(KeyCode.E, true);
                Example.Program.Run(1);
                UnityEngine.Input.SetKey(KeyCode.E, false);
                Example.Program.Run(30);
                touching?.Invoke();
                for (int i = 0; i < 90 && me.transform.position.y < 1000f; i++) Example.Program.Run(60);
                Example.Program.Run(60);
            });
        }

        [Fact]
        public void StoneOfSveigoirTouchedWithETakesThePlayerToADungeonFloor()
        {
            Player me = Mortal();
            Vector3 home = me.transform.position;
            Component stone = Stone();
            // the runes round its doorway burn low, flare over the touch and die back after it
            Light runes = stone.GetComponentsInChildren<Light>(true).First(l => l.name == "Runes");
            // The resting brightness must lie in 1.04..1.1, both before the touch and after it
            // dies back.
            Assert.InRange(runes.intensity, 1.04f, 1.1f);
            try
            {
                float flare = 0f;
                string said = TouchStone(me, stone, () => flare = runes.intensity);
                Assert.True(flare > 1.5f, "runes at " + flare);
                Example.Program.Run(90);
                Assert.InRange(runes.intensity, 1.04f, 1.1f);
                Assert.Contains("Endless portal: standing inside the dungeon.", said);
                Assert.True(me.transform.position.y >= 1000f, said);
                // A ray from half a metre above the feet must hit solid ground within 1 m. All
                // layers are tested and triggers are ignored.
                Assert.True(Physics.Raycast(me.transform.position + Vector3.up * 0.5f, Vector3.down, 1f, -1, QueryTriggerInteraction.Ignore));
            }
            finally { me.TeleportTo(home, Quaternion.identity, true); Example.Program.Run(240); }
        }

        /// <summary>A trip's bosses placed in the location spawned at a far site, as a trip in ends (the way in is its inner door, 50 m above its entrance); what was logged.</summary>
        static string Populate(string location, Vector3 site, int frames, Action placed = null)
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            // The site is registered for today and given the location's theme before the location
            // is spawned.
            Inside.Call("BrareVia.EndlessReset", "Register", site, (int)Inside.Call("BrareVia.EndlessReset", "Today"));
            Inside.Call("BrareVia.DungeonTheme", "Remember", site, location, null);
            ZoneSystem.instance.SpawnLocation(ZoneSystem.instance.GetLocation(location), 0, site, Quaternion.identity, ZoneSystem.SpawnMode.Full, null);
            // A bare object with a ZNetView is passed where the coroutine takes the trip's stone.
            var stone = new GameObject("trip_stone").AddComponent<ZNetView>();
            try
            {
                return Mod.Printed(() =>
                {
                    // The coroutine runs on the player. Its third argument is the inner door, 50 m
                    // above the site.
                    me.StartCoroutine((System.Collections.IEnumerator)Inside.Call("BrareVia.EndlessBosses", "Populate", me, site, site + Vector3.up * 50f, stone));
                    Example.Program.Run(frames);
                    placed?.Invoke();
                });
            }
            finally
            {
                // Cleanup fails the site, then destroys every root object within 100 m of it,
                // which covers the location and the bosses.
                Inside.Call("BrareVia.EndlessReset", "FailSite", site, "test over");
                foreach (Transform t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
                    if (t.parent == null && (t.position - site).magnitude < 100f) UnityEngine.Object.Destroy(t.gameObject);
                UnityEngine.Object.Destroy(stone.gameObject);
                Example.Program.Run(1);
            }
        }

        /// <summary>No health from the player's offense for the creatures made in the scope.</summary>
        static IDisposable Untuned() => DifficultyTests.Settings(("HealthPerOffense", 0f), ("MeasuredHealth", false));

        /// <summary>A troll's health is a troll's 600 times its level (and a Juggernaut's half as much again), and it is whole.</summary>
        static void Levelled(Character c) => Assert.Equal(600f * c.GetLevel() * (c.GetComponent<ZNetView>().GetZDO().GetString("ed_mods", "").Contains("Juggernaut") ? 1.6f : 1f), c.GetHealth(), 1);

        [Fact]
        public void BossesOfATrollCaveTakeItsCreatureSpawnPointsDeepIn()
        {
            Vector3 site = new Vector3(-7000f, 2000f, -7000f);
            using (Untuned())
            {
                // The check runs inside the capture after 240 frames, while the bosses still
                // exist.
                string said = Populate("TrollCave02", site, 240, () => Assert.All(Character.GetAllCharacters().Where(c => !(c is Player) && (c.transform.position - site).magnitude < 100f), Levelled));
                // Exactly two trolls are logged as placed on the cave's spawn points.
                Assert.Equal(2, Regex.Matches(said, "'Troll' lvl .* on a spawn point").Count);
            }
        }

        [Fact]
        public void BossesOfACryptTakeItsRoomsPastTheEntranceChamber()
        {
            // once its rooms are laid
            string said = Populate("Crypt4", new Vector3(7000f, 2000f, -7000f), 360);
            MatchCollection placed = Regex.Matches(said, @"placed (\d+) m from the entrance");
            Assert.NotEmpty(placed);
            // Every placement must be at least 40 m from the entrance.
            Assert.All(placed, m => Assert.True(int.Parse(m.Groups[1].Value) >= 40, said));
        }

        [Fact]
        public void WalkingIntoTheDoorwayInsideAnEndlessDungeonTakesThePlayerBackToTheStone()
        {
            Player me = Mortal();
            Vector3 home = me.transform.position;
            Component stone = Stone();
            // Only the move vector is set. Every other control flag is false.
            void Walk(Vector3 dir) => me.SetControls(dir, false, false, false, false, false, false, false, false, false, false, false);
            try
            {
                Assert.Contains("Endless portal: standing inside the dungeon.", TouchStone(me, stone));
                // The Teleport nearest the player is the inner door, and its target point is the
                // front door at the stone.
                Teleport inner = UnityEngine.Object.FindObjectsByType<Teleport>(FindObjectsSortMode.None).OrderBy(t => Vector3.Distance(t.transform.position, me.transform.position)).First(), front = inner.m_targetPoint;
                // The doorway is behind where the player came in: they walk slowly back into it.
                Walk(-me.transform.forward * 0.2f);
                for (int i = 0; i < 120 && me.transform.position.y >= 1000f; i++) Example.Program.Run(1);
                Walk(Vector3.zero);
                Assert.True(Vector3.Distance(me.transform.position, stone.transform.position) < 5f, me.transform.position + " " + stone.transform.position);
                // the run is over: the dungeon is gone, both its doors with it, so the next touch opens a new one
                Assert.True(inner == null && front == null);
            }
            finally
            {
                Walk(Vector3.zero);
                me.TeleportTo(home, Quaternion.identity, true);
                // the trip's last steps (its bosses) run on after the player is out: the stone takes no touch until they end
                for (int i = 0; i < 60 && (bool)Inside.Call("BrareVia.EndlessPortal", "IsBusy"); i++) Example.Program.Run(60);
            }
        }

        [Fact]
        public void DigKeyAtASteepHighMountainFaceDigsACaveEntrance()
        {
            Player me = Mortal();
            Vector3 home = me.transform.position;
            // a valley floor among the mountain ridges: the face rises steeply eastwards
            Vector3 look = me.m_lookDir;
            // Places the player on the generated ground height at x 0, z 4375.
            me.transform.position = new Vector3(0f, WorldGenerator.instance.GetHeight(0f, 4375f), 4375f);
            float yaw(Vector3 d) => Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            // Turns the player to face +x, which is east.
            me.SetMouseLook(new Vector2(yaw(Vector3.right) - yaw(me.m_lookDir), 0f));
            GameObject dug = null;
            try
            {
                using (Rest.Setting("Cave", "DigKey", KeyCode.G))
                {
                    Example.Program.Run(2);
                    string said = Mod.Printed(() =>
                    {
                        UnityEngine.Input.SetKey(KeyCode.G, true);
                        Example.Program.Run(1);
                        UnityEngine.Input.SetKey(KeyCode.G, false);
                        Example.Program.Run(1);
                    });
                    Assert.Contains("Mountain cave entrance placed at", said);
                    // The entrance is the stonerift object within 4 m of the player.
                    dug = UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                        .First(v => v.name.StartsWith("stonerift") && Vector3.Distance(v.transform.position, me.transform.position) < 4f).gameObject;
                    Assert.True(dug.GetComponent<ZNetView>().GetZDO().GetBool("ed_cave", false));
                }
            }
            finally
            {
                // The dug entrance is removed through ZNetScene, since it is a networked object.
                if (dug != null) ZNetScene.instance.Destroy(dug);
                me.SetMouseLook(new Vector2(yaw(look) - yaw(me.m_lookDir), 0f));
                me.TeleportTo(home, Quaternion.identity, true);
                Example.Program.Run(2);
            }
        }

        [Fact]
        public void EndlessGeneratorIsSizedToTheSettingsWithinTheCapOfTheGamesOwnSize()
        {
            Mod.Start();
            // the world's crypt: 15 to 25 rooms in a 64 m box
            DungeonGenerator crypt = ZoneSystem.instance.GetLocation("Crypt4").m_prefab.GetComponentInChildren<DungeonGenerator>(true);
            using (Inside.Setting("Dungeon", "MostPercentOfVanilla", 150))
            using (Inside.Setting("Dungeon", "MinRooms", 12))
            {
                DungeonGenerator Generator(bool endless)
                {
                    var g = UnityEngine.Object.Instantiate(crypt.gameObject).GetComponent<DungeonGenerator>();
                    g.GetComponent<ZNetView>().GetZDO().Set("ed_endless", endless);
                    g.Generate(ZoneSystem.SpawnMode.Full);
                    return g;
                }
                // Both generators are made from the same crypt and differ only in the ed_endless
                // flag.
                DungeonGenerator endlessOne = Generator(true), plain = Generator(false);
                Assert.Equal(12, endlessOne.m_minRooms);   // the MinRooms setting, below the crypt's own 15
                // 25 rooms at 150% is 37.5, which becomes 38. The zone grows from 64 to 96 m.
                Assert.Equal(38, endlessOne.m_maxRooms);
                Assert.Equal(new Vector3(96f, 96f, 96f), endlessOne.m_zoneSize);
                // The plain copy keeps the crypt's own 25 rooms and 64 m zone.
                Assert.Equal(25, plain.m_maxRooms);
                Assert.Equal(new Vector3(64f, 64f, 64f), plain.m_zoneSize);
                UnityEngine.Object.Destroy(endlessOne.gameObject);
                UnityEngine.Object.Destroy(plain.gameObject);
            }
        }

        [Fact]
        public void PortalPieceIsRegisteredAtItsConfiguredCostAndABadCostKeepsTheOldOne()
        {
            Mod.Start();
            GameObject portal = ZNetScene.instance.GetPrefab("stonerift");
            Assert.NotNull(portal);
            string Cost() => string.Join(",", portal.GetComponent<Piece>().m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
            // The default cost, in the order the resources are listed.
            Assert.Equal("Wood:30,Stone:20,Flint:10,Resin:10", Cost());
            using (Inside.Setting("Portals", "Cost", "Wood:3,,Stone"))
            {
                Inside.Call("BrareVia.EndlessPortal", "RefreshCost");
                // The empty entry is skipped, and an item with no amount counts 1.
                Assert.Equal("Wood:3,Stone:1", Cost());
                using (Inside.Setting("Portals", "Cost", "Wood:3,Unobtainium:2"))
                {
                    Inside.Call("BrareVia.EndlessPortal", "RefreshCost");
                    // An unknown item rejects the whole string, and the previous cost stays.
                    Assert.Equal("Wood:3,Stone:1", Cost());
                }
            }
            // Once the scopes close, a refresh returns the default cost.
            Inside.Call("BrareVia.EndlessPortal", "RefreshCost");
            Assert.Equal("Wood:30,Stone:20,Flint:10,Resin:10", Cost());
        }

        [Fact]
        public void DeathInAnEndlessDungeonFailsItAndWipesWhatItHeld()
        {
            Player me = Mortal();
            Vector3 home = me.transform.position, site = new Vector3(6000f, 2000f, 6000f);
            Inside.Call("BrareVia.EndlessReset", "Register", site, (int)Inside.Call("BrareVia.EndlessReset", "Today"));
            // A chest placed 8 m from the site gives the wipe something to remove.
            GameObject chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), site + new Vector3(8f, 0f, 8f), Quaternion.identity);
            ZDO saved = chest.GetComponent<ZNetView>().GetZDO();
            // the player goes in without a Stone of Sveigoir: there is no entrance to come back to
            me.m_customData.TryGetValue("ed_return", out string entrance);
            // Without ed_return the player has no entrance to respawn at. The old value is put
            // back in the finally block.
            me.m_customData.Remove("ed_return");
            try
            {
                Assert.True((bool)Inside.Call("BrareVia.EndlessReset", "IsAtSite", site + Vector3.up, 10f));
                me.TeleportTo(site + Vector3.up * 2f, Quaternion.identity, true);
                var blow = new HitData();
                blow.m_damage.m_blunt = 1e6f;
                me.Damage(blow);
                Assert.True(me.IsDead());
                // The death unregisters the site, removes its endlessdungeon_ keys and deletes the
                // chest's ZDO.
                Assert.False((bool)Inside.Call("BrareVia.EndlessReset", "IsAtSite", site + Vector3.up, 10f));
                Assert.DoesNotContain(((System.Collections.Generic.List<string>)Inside.Call("BrareVia.EndlessReset", "KeysPublic")), k => k.StartsWith("endlessdungeon_") && k.EndsWith("_6000_6000"));
                Assert.Null(ZDOMan.instance.GetZDO(saved.m_uid));
                // so the game respawns the player at its spawn point: the start temple, on its floor
                for (int i = 0; i < 60 && me.IsDead(); i++) Example.Program.Run(1);
                ZoneSystem.instance.FindClosestLocation("StartTemple", me.transform.position, out ZoneSystem.LocationInstance temple);
                Assert.True(Vector3.Distance(me.transform.position, temple.m_position) < 1f, me.transform.position + " " + temple.m_position);
            }
            finally
            {
                Revive(me);
                me.TeleportTo(home, Quaternion.identity, true);
                UnityEngine.Object.Destroy(chest);
                if (entrance != null) me.m_customData["ed_return"] = entrance;
            }
        }

        [Fact]
        public void LeavingAnEndlessDungeonWithoutItsDoorFailsIt()
        {
            Player me = Mortal();
            Vector3 home = me.transform.position, site = new Vector3(-6000f, 2000f, -6000f);
            // a run that follows a death within a minute is not failed again on the way out: wait that minute out
            float since = Time.time - (float)Inside.Get("BrareVia.DungeonFail", "_lastDeathAt");
            // Waits out what is left of 61 s. For example, 20 s since the last death gives 41 s,
            // which is 2460 frames.
            if (since < 61f) Example.Program.Run(Mathf.CeilToInt((61f - since) * 60f));
            Inside.Call("BrareVia.EndlessReset", "Register", site, (int)Inside.Call("BrareVia.EndlessReset", "Today"));
            try
            {
                // Thirty frames inside the site count as entering it, and the teleport home then
                // leaves without the door.
                me.TeleportTo(site + Vector3.up * 2f, Quaternion.identity, true);
                Example.Program.Run(30);
                me.TeleportTo(home, Quaternion.identity, true);
                string said = Mod.Printed(() => Example.Program.Run(240));
                Assert.Contains("Left the endless dungeon without its exit door", said);
                Assert.False((bool)Inside.Call("BrareVia.EndlessReset", "IsAtSite", site + Vector3.up, 10f));
            }
            finally { me.TeleportTo(home, Quaternion.identity, true); }
        }

        [Fact]
        public void TimedDungeonBringsItsSlainCreaturesBackInAWaveAndOtherDungeonsKeepTheGamesRespawn()
        {
            Player me = Mortal();
            Vector3 home = me.transform.position;
            // One site becomes a troll cave and the other a crypt that holds the troll cave's
            // spawner.
            Vector3 troll = new Vector3(8000f, 2000f, 8000f), crypt = new Vector3(-8000f, 2000f, 8000f);
            foreach (Vector3 site in new[] { troll, crypt })
                Inside.Call("BrareVia.EndlessReset", "Register", site, (int)Inside.Call("BrareVia.EndlessReset", "Today"));
            Inside.Call("BrareVia.DungeonTheme", "Remember", troll, "TrollCave02", null);
            Inside.Call("BrareVia.DungeonTheme", "Remember", crypt, "Crypt3", null);
            // the troll cave as the game places it at its site, and the troll cave's spawn point placed at the crypt's
            ZoneSystem.instance.SpawnLocation(ZoneSystem.instance.GetLocation("TrollCave02"), 0, troll, Quaternion.identity, ZoneSystem.SpawnMode.Full, null);
            GameObject point = ZoneSystem.instance.GetLocation("TrollCave02").m_prefab.transform.Find("Interior/Spawner_Troll").gameObject;
            CreatureSpawner inCrypt = UnityEngine.Object.Instantiate(point, crypt + new Vector3(10f, 0f, 0f), Quaternion.identity).GetComponent<CreatureSpawner>();
            Character[] Up() => Character.GetAllCharacters().Where(c => !(c is Player) && (c.transform.position - troll).magnitude < 100f).ToArray();
            try
            {
                // The copied spawner keeps its own 20-minute respawn, so the wave applies to the
                // troll cave.
                Assert.Equal(20f, inCrypt.m_respawnTimeMinuts);
                using (Inside.Setting("Dungeon", "RespawnMinutes", 0.5f))
                using (Inside.Setting("Dungeon", "CreaturesPerSpawn", 2))
                using (Untuned())
                {
                    // in through the cave's inner door: its two spawn points make their trolls, and each one more at its level
                    me.TeleportTo(troll + Vector3.up * 50f, Quaternion.identity, true);
                    Example.Program.Run(2);
                    // Two spawn points with two creatures each give four.
                    Assert.Equal(4, Up().Length);
                    Assert.All(Up(), Levelled);
                    // all slain: the game's own respawn is put off, and the dungeon's wave comes half a minute later
                    foreach (Character c in Up()) UnityEngine.Object.Destroy(c.gameObject);
                    Assert.All(UnityEngine.Object.FindObjectsByType<CreatureSpawner>(FindObjectsSortMode.None).Where(sp => (sp.transform.position - troll).magnitude < 100f),
                        sp => Assert.Equal(1000000f, sp.m_respawnTimeMinuts));
                    // Runs 25 seconds, under the 30-second wave delay, and the area must stay
                    // empty.
                    Assert.Contains("all creatures defeated", Mod.Printed(() => Example.Program.Run(60 * 25)));
                    Assert.Empty(Up());
                    // Ten more seconds pass the 30-second mark, so the wave comes.
                    Assert.Contains("FixedDungeons: wave of 2 spawn point(s)", Mod.Printed(() => Example.Program.Run(60 * 10)));
                    Assert.NotEmpty(Up());
                }
            }
            finally
            {
                me.TeleportTo(home, Quaternion.identity, true);
                foreach (Character c in Up()) UnityEngine.Object.Destroy(c.gameObject);
                // The spawned troll cave is found by its position and destroyed.
                foreach (Location cave in UnityEngine.Object.FindObjectsByType<Location>(FindObjectsSortMode.None))
                    if ((cave.transform.position - troll).magnitude < 1f) UnityEngine.Object.Destroy(cave.gameObject);
                UnityEngine.Object.Destroy(inCrypt.gameObject);
                foreach (Vector3 site in new[] { troll, crypt }) Inside.Call("BrareVia.EndlessReset", "FailSite", site, "test over");
                Example.Program.Run(1);
            }
        }

        [Fact]
        public void BossPoolIsReadPerBiomeFromTheSetting()
        {
            Mod.Start();
            using (Inside.Setting("Bosses", "ElitePools", "BlackForest:Troll,Greydwarf_Elite; swamp : Abomination;Broken;Swamp:Draugr"))
            {
                // Biome names match without regard to case or surrounding spaces. "Broken" has no
                // colon and adds nothing.
                Assert.Equal("Troll,Greydwarf_Elite", Inside.Call("BrareVia.EndlessBosses", "PoolFor", "blackforest"));
                // The first Swamp entry wins over the later one, and its value keeps the leading
                // space.
                Assert.Equal(" Abomination", Inside.Call("BrareVia.EndlessBosses", "PoolFor", "Swamp"));
                Assert.Equal("", Inside.Call("BrareVia.EndlessBosses", "PoolFor", "Mistlands"));
                Assert.Equal("", Inside.Call("BrareVia.EndlessBosses", "PoolFor", ""));
            }
        }

        [Fact]
        public void RiftLadderClimbsOnlyOnAClearedRunAndKeepsTheLastFiveRates()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            me.m_customData.Remove("eternal_tcave_rates");
            // Starts from level 14, so Begin gives 15.
            me.m_customData["eternal_tcave_level"] = "14";
            try
            {
                Inside.Call("BrareVia.TimedCave", "Begin", me);
                Assert.Equal(15, (int)Inside.Get("BrareVia.TimedCave", "Level"));
                Inside.Call("BrareVia.TimedCave", "Finish", 15, false, false, 2, 1f);   // too few kills
                Inside.Call("BrareVia.TimedCave", "Finish", 15, true, false, 9, 1f);    // died
                Inside.Call("BrareVia.TimedCave", "Finish", 15, false, true, 9, 1f);    // time ran out
                Assert.Equal("14", me.m_customData["eternal_tcave_level"]);
                // A clear at level 15 with 3 kills moves the stored level to 15.
                Inside.Call("BrareVia.TimedCave", "Finish", 15, false, false, 3, 2f);
                Assert.Equal("15", me.m_customData["eternal_tcave_level"]);
                Inside.Call("BrareVia.TimedCave", "Finish", 3, false, false, 3, 3f);   // an easier level never lowers it
                Assert.Equal("15", me.m_customData["eternal_tcave_level"]);
                // The rate of every finish is recorded, failed ones too, and only the last five
                // are kept.
                Assert.Equal("1.00;1.00;1.00;2.00;3.00", me.m_customData["eternal_tcave_rates"]);
                Assert.Equal(1.08f, (float)Inside.Call("BrareVia.TimedCave", "PowerMultiplier"), 3);
                // never under two minutes however short the settings
                using (Inside.Setting("Cave", "MinMinutes", 1f))
                using (Inside.Setting("Cave", "MaxMinutes", 1f))
                    Assert.Equal(120f, (float)Inside.Call("BrareVia.TimedCave", "LimitSeconds", 1, 1.5f));
            }
            finally
            {
                const System.Reflection.BindingFlags Own = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
                // Clears the static state Begin set, so later tests see no pending run.
                Inside.Type("BrareVia.TimedCave").GetField("Pending", Own).SetValue(null, false);
                Inside.Type("BrareVia.TimedCave").GetField("_cachedFor", Own).SetValue(null, null);
                me.m_customData.Remove("eternal_tcave_level");
                me.m_customData.Remove("eternal_tcave_rates");
            }
        }

        [Fact]
        public void AnEndlessDungeonsSpawnerMakesItsCreatureAtThePowersLevel()
        {
            Player me = Mortal();
            Vector3 home = me.transform.position, site = new Vector3(7000f, 2000f, -7000f);
            Inside.Call("BrareVia.EndlessReset", "Register", site, (int)Inside.Call("BrareVia.EndlessReset", "Today"));
            var go = UnityEngine.Object.Instantiate(ZoneSystem.instance.GetLocation("TrollCave02").m_prefab.transform.Find("Interior/Spawner_Troll").gameObject,
                site + new Vector3(10f, 0f, 0f), Quaternion.identity);
            var spawner = go.GetComponent<CreatureSpawner>();
            Character made = null;
            try
            {
                // the player comes near: the spawner makes its creature
                using (Inside.Setting("Difficulty", "PowerScalingOn", false))
                using (Inside.Setting("Difficulty", "FallbackPower", 3f))
                {
                    me.TeleportTo(site + Vector3.up * 2f, Quaternion.identity, true);
                    Example.Program.Run(2);
                }
                // The spawned creature is the only one standing exactly at the spawner's position.
                made = Character.GetAllCharacters().Single(c => c.transform.position == go.transform.position);
                // A minimum level above 1 shows the spawner's range was raised.
                Assert.True(spawner.m_minLevel > 1, spawner.m_minLevel + "-" + spawner.m_maxLevel);
                Assert.InRange(made.GetLevel(), spawner.m_minLevel, spawner.m_maxLevel);
                // its health is its kind's times its level, and it starts whole
                Assert.Equal(spawner.m_creaturePrefab.GetComponent<Character>().m_health * made.GetLevel(), made.GetMaxHealth());
                Assert.Equal(made.GetMaxHealth(), made.GetHealth());
            }
            finally
            {
                me.TeleportTo(home, Quaternion.identity, true);
                if (made != null) UnityEngine.Object.Destroy(made.gameObject);
                UnityEngine.Object.Destroy(go);
                Inside.Call("BrareVia.EndlessReset", "FailSite", site, "test over");
                Example.Program.Run(1);
            }
        }

        [Fact]
        public void ACaveMapStoredWhileFourAreRememberedIsKept()
        {
            Mod.Start();
            var rooms = Inside.Type("BrareVia.DungeonMapUI").GetNestedType("CachedRoom", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            // An empty List of the private CachedRoom type, made by reflection.
            object list = Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(rooms));
            // Five sites, 300 m apart along x.
            Vector3[] sites = Enumerable.Range(0, 5).Select(i => new Vector3(-9000f + i * 300f, 2000f, 9000f)).ToArray();
            try
            {
                foreach (Vector3 site in sites)
                {
                    // One frame after each store, so each store is handled before the next.
                    Inside.Call("BrareVia.DungeonCache", "Store", site, 0f, 0f, 100f, list);
                    Example.Program.Run(1);
                }
                // the newest is the last one to go
                Assert.True((bool)Inside.Type("BrareVia.DungeonCache").GetMethod("TryGet").Invoke(null, new object[] { sites[4], null }));
            }
            finally
            {
                foreach (Vector3 site in sites) Inside.Call("BrareVia.DungeonCache", "ClearSite", site);
            }
        }
    }
}
