/*
 * Each test drives a BrareVia feature through its settings, calls Example.Program.Run between a
 * change and its check, and then inspects the minimap's private pin list, UI objects, drop lists
 * or chest inventories. Private members are reached with HarmonyLib: T finds a BrareVia type by
 * name, Pins reads Minimap.m_pins, and Traverse calls CorruptedStones.SpotsChanged after a stone
 * key is set or removed. Every test saves what it changes and restores it in finally, since global
 * keys, the player's position, map mode and settings are shared by all tests in the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Eternal.Tests
{
    // The map and loot features: the Corrupted Stones' map circles, the compass, the biome lock,
    // the loot gate, coins and blessings in loot chests, and normal drop amounts for starred creatures.
    public class MapMoreTests
    {
        /// <summary>
        /// The name gets the BrareVia prefix, so T("BiomeLock") looks up BrareVia.BiomeLock.
        /// </summary>
        private static Type T(string name) => AccessTools.TypeByName("BrareVia." + name);
        /// <summary>
        /// Returns the map's own list, not a copy, so RemoveAll on it takes pins off the map.
        /// </summary>
        private static List<Minimap.PinData> Pins() => Traverse.Create(Minimap.instance).Field("m_pins").GetValue<List<Minimap.PinData>>();
        private static int Amount(List<KeyValuePair<GameObject, int>> drops, string prefab)
            => drops.Where(d => d.Key != null && d.Key.name == prefab).Sum(d => d.Value);

        [Fact]
        public void StoneCircleShowsWhenNearShrinksAsYouCloseInAndMarksTheStone()
        {
            var helmet = Game4.Setting<bool>("Stones", "MapNeedsHelmet");
            Player me = Player.m_localPlayer;
            Vector3 start = me.transform.position;
            Vector3 stone = new Vector3(4000f, 0f, 4000f);
            // The key's numbers are the stone's x and z; setting it as a global key and calling
            // SpotsChanged makes that spot a known stone.
            const string key = "dtspot_4000_4000";
            Minimap.PinData Circle() => Pins().SingleOrDefault(p => p.m_type == Minimap.PinType.EventArea && p.m_pos == stone);
            // Puts the player dist metres north of the stone at height 30 and calls Run(40), so
            // the circle has been updated before it is read.
            void StandAt(float dist) { me.transform.position = new Vector3(4000f, 30f, 4000f + dist); Example.Program.Run(40); }
            try
            {
                helmet.Value = false;
                ZoneSystem.instance.SetGlobalKey(key);
                Traverse.Create(T("CorruptedStones")).Method("SpotsChanged").GetValue();
                StandAt(1000f);
                // 1000 is beyond 300 + 500 = 800, so no circle exists.
                Assert.Null(Circle());                  // farther than radius 300 + reveal 500
                StandAt(700f);
                // At 700 m, inside the 800 m reach, the circle shows at full size: m_worldSize 600
                // is twice the 300 radius. The stone's own Icon3 marker is not shown yet.
                Assert.Equal(600f, Circle().m_worldSize);
                Assert.DoesNotContain(Pins(), p => p.m_type == Minimap.PinType.Icon3 && p.m_pos == stone);
                StandAt(150f);                          // half way in: the shrink starts from here
                Assert.Equal(600f, Circle().m_worldSize);
                // Within 150 m the size follows the distance: 75 m is half of 150, so 600 halves
                // to 300. At 10 m the size is 40, twice the smallest radius of 20, and the Icon3
                // marker for the stone now appears.
                StandAt(75f);
                Assert.Equal(300f, Circle().m_worldSize, 1);
                StandAt(10f);                           // never below the smallest radius (20)
                Assert.Equal(40f, Circle().m_worldSize, 1);
                Assert.Contains(Pins(), p => p.m_type == Minimap.PinType.Icon3 && p.m_pos == stone);
                // Without the enchanted helmet nothing of the stone shows.
                helmet.Value = true;
                // With MapNeedsHelmet back on and no enchanted helmet worn, the circle and the
                // marker are both removed at the next update.
                Example.Program.Run(40);
                Assert.Null(Circle());
                Assert.DoesNotContain(Pins(), p => p.m_type == Minimap.PinType.Icon3 && p.m_pos == stone);
            }
            finally
            {
                helmet.Value = true;
                // Removing the key and calling SpotsChanged again stops the spot from being a
                // known stone for later tests.
                ZoneSystem.instance.RemoveGlobalKey(key);
                Traverse.Create(T("CorruptedStones")).Method("SpotsChanged").GetValue();
                me.transform.position = start;
                Example.Program.Run(40);
            }
        }

        [Fact]
        public void RuneRingsSpellTheirWordsInTheStonesBiomeColour()
        {
            var helmet = Game4.Setting<bool>("Stones", "MapNeedsHelmet");
            var style = Game4.Setting<string>("Stones", "MapCircleStyle");
            var word = Game4.Setting<string>("Stones", "MapRuneWord");
            var inner = Game4.Setting<bool>("Stones", "MapInnerRing");
            string oldWord = word.Value;
            Player me = Player.m_localPlayer;
            Vector3 start = me.transform.position;
            // a stone out in the Swamp
            Vector3 stone = new Vector3(-2200f, 0f, 2200f);
            // The key's numbers again match the stone's x and z.
            const string key = "dtspot_-2200_2200";
            Image icon = null;
            // Counts the Images under the named ring child of the pin's icon, hidden ones
            // included, and gives 0 when the ring is absent.
            int Runes(string ring) { Transform t = icon.transform.Find(ring); return t == null ? 0 : t.GetComponentsInChildren<Image>(true).Length; }
            try
            {
                helmet.Value = false;
                style.Value = "Runes";
                ZoneSystem.instance.SetGlobalKey(key);
                Traverse.Create(T("CorruptedStones")).Method("SpotsChanged").GetValue();
                // The player stands 400 m from the stone, inside the 800 m reach, so its circle
                // exists.
                me.transform.position = new Vector3(-2200f, 40f, 2600f);
                Example.Program.Run(40);
                // The large map draws the pin's picture; the rings hang under it.
                Minimap.instance.SetMapMode(Minimap.MapMode.Large);
                Example.Program.Run(2);
                icon = Pins().Single(p => p.m_type == Minimap.PinType.EventArea && p.m_pos == stone).m_iconElement;
                Assert.Equal(24, Runes("EDRuneOuter"));    // SVEIGDIR three times
                Assert.Equal(12, Runes("EDRuneInner"));    // ODIN three times
                // Only red, green and blue are compared, so a ring drawn with a different alpha
                // than the parsed colour still passes.
                ColorUtility.TryParseHtmlString("#A070C8", out Color swamp);
                Color c = icon.transform.Find("EDRuneOuter").GetComponentInChildren<Image>().color;
                Assert.Equal((swamp.r, swamp.g, swamp.b), (c.r, c.g, c.b));
                word.Value = "Ab cde";                     // five runes, five times
                Example.Program.Run(2);
                Assert.Equal(25, Runes("EDRuneOuter"));
                word.Value = "pqx 42";                     // no rune at all: SVEIGDIR
                inner.Value = false;
                Example.Program.Run(2);
                // The fallback word gives SVEIGDIR's 24 runes again, and with MapInnerRing off the
                // inner ring has none.
                Assert.Equal(24, Runes("EDRuneOuter"));
                Assert.Equal(0, Runes("EDRuneInner"));
                style.Value = "Stones";                    // the stone's own mark instead
                Example.Program.Run(2);
                Assert.Equal(0, Runes("EDRuneOuter"));
                // The Stones style removes the rune rings and hangs an EDStoneCircle child under
                // the same icon.
                Assert.NotNull(icon.transform.Find("EDStoneCircle"));
            }
            finally
            {
                helmet.Value = true; style.Value = "Stones"; word.Value = oldWord; inner.Value = true;
                ZoneSystem.instance.RemoveGlobalKey(key);
                Traverse.Create(T("CorruptedStones")).Method("SpotsChanged").GetValue();
                me.transform.position = start;
                // The map returns to small mode, which the other tests expect.
                Minimap.instance.SetMapMode(Minimap.MapMode.Small);
                Example.Program.Run(40);
            }
        }

        [Fact]
        public void CompassShowsAPinAheadWithItsDistanceAndHidesOnTheLargeMap()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            Minimap mm = Minimap.instance;
            Example.Program.Run(2);
            // The camera's forward is flattened and normalized, so each pin below lies straight
            // ahead or behind at a horizontal distance of exactly 250, 5000 or 300 m.
            Vector3 fwd = GameCamera.instance.transform.forward;
            fwd.y = 0f; fwd.Normalize();
            // The pins share the name T6Compass, so they can be found and removed afterwards.
            Minimap.PinData Pin(Vector3 at) => mm.AddPin(at, Minimap.PinType.Icon0, "T6Compass", false, false);
            // The sprite of the 250 m pin is kept to identify its mark on the compass.
            Sprite icon = Pin(me.transform.position + fwd * 250f).m_icon;
            Pin(me.transform.position + fwd * 5000f);   // past IconRange (1000)
            Pin(me.transform.position - fwd * 300f);    // behind: outside the 180 degrees shown
            GameObject root = GameObject.Find("EDCompass");
            try
            {
                Example.Program.Run(2);
                Assert.NotNull(root);
                // On the small map the compass is fully visible.
                Assert.Equal(1f, root.GetComponent<CanvasGroup>().alpha);
                Assert.Contains(root.GetComponentsInChildren<Text>(true), t => t.text == "250 m");
                // Exactly one active Pin image has the 250 m pin's sprite; the 5000 m pin and the
                // pin behind are not drawn.
                Assert.Single(root.GetComponentsInChildren<Image>(false), i => i.name == "Pin" && i.sprite == icon);
                // The N mark sits where north lies from the way the camera faces.
                float north = -Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
                Text n = root.GetComponentsInChildren<Text>(true).Single(t => t.text == "N");
                Assert.Equal(Mathf.Abs(north) <= 90f, n.gameObject.activeSelf);
                if (n.gameObject.activeSelf) Assert.Equal(north / 90f * 350f, n.rectTransform.anchoredPosition.x, 1);
                // IconRange 0: any distance; from 1000 m on the distance is in km.
                var range = Game4.Setting<float>("Window", "IconRange");
                // IconRange 0 lifts the distance limit. The 250 m and 300 m pins are removed, so
                // only the 5000 m pin is left and its label is read.
                range.Value = 0f;
                Pins().RemoveAll(p => p.m_name == "T6Compass" && (p.m_pos - me.transform.position).magnitude < 1000f);
                Example.Program.Run(2);
                range.Value = 1000f;
                // No Run happens between restoring IconRange and this check, so the label is the
                // one drawn with range 0. ToString("0.0") uses the current culture's decimal mark,
                // so the expected text matches the label on any locale.
                Assert.Contains(root.GetComponentsInChildren<Text>(true), t => t.text == 5.0f.ToString("0.0") + " km");
                mm.SetMapMode(Minimap.MapMode.Large);
                Example.Program.Run(2);
                // On the large map the compass is hidden by alpha 0, not destroyed.
                Assert.Equal(0f, root.GetComponent<CanvasGroup>().alpha);
            }
            finally
            {
                Game4.Setting<float>("Window", "IconRange").Value = 1000f;
                mm.SetMapMode(Minimap.MapMode.Small);
                Pins().RemoveAll(p => p.m_name == "T6Compass");
                Example.Program.Run(2);
            }
        }

        [Fact]
        public void BiomeLockGivesABossKeyToWhoFoughtItAndNotToTheWorld()
        {
            var on = Game4.Setting<bool>("Difficulty", "Enabled");
            bool was = on.Value;
            const string key = "defeated_eikthyr";
            Player me = Player.m_localPlayer;
            // The player's private key string may be absent; whether it existed decides how
            // finally restores it.
            me.m_customData.TryGetValue("eternal_private_keys", out string keysBefore);
            Character body = Rest.Spawn("Eikthyr", me.transform.position + new Vector3(5f, 0f, 0f));
            try
            {
                on.Value = true;
                // With the lock on, setting a boss key leaves the world's key list without it, and
                // GetGlobalKey reports false.
                ZoneSystem.instance.SetGlobalKey(key);          // the world gets no boss key
                Assert.DoesNotContain(key, ZoneSystem.instance.GetGlobalKeys());
                Assert.False(ZoneSystem.instance.GetGlobalKey(key));
                // A boss the player never hit gives the player nothing.
                Character other = Rest.Spawn("Eikthyr", me.transform.position + new Vector3(-5f, 0f, 0f));
                var stranger = new HitData();
                stranger.m_damage.m_damage = 1e6f;
                other.Damage(stranger);
                Assert.True(other.IsDead());
                Assert.False(ZoneSystem.instance.GetGlobalKey(key));
                var hit = new HitData();
                hit.m_damage.m_damage = 1e6f;
                // The attacker is the player, so the kill is credited to them: GetGlobalKey
                // answers true for this player while the world's list still lacks the key, which
                // is stored in the player's m_customData under eternal_private_keys.
                hit.SetAttacker(me);
                body.Damage(hit);
                Assert.True(body.IsDead());
                Assert.True(ZoneSystem.instance.GetGlobalKey(key));  // asked as this player
                Assert.DoesNotContain(key, ZoneSystem.instance.GetGlobalKeys());
                Assert.Contains(key, me.m_customData["eternal_private_keys"]);
                // With the lock off the world's own answer counts again.
                on.Value = false;
                // With the lock off, the world's own list answers, and it never got the key.
                Assert.False(ZoneSystem.instance.GetGlobalKey(key));
            }
            finally
            {
                on.Value = was;
                ZoneSystem.instance.RemoveGlobalKey(key);
                // The key is also taken out of BiomeLock's static Mine set, so it does not carry
                // into later tests.
                Traverse.Create(T("BiomeLock")).Field("Mine").GetValue<HashSet<string>>().Remove(key);
                if (keysBefore == null) me.m_customData.Remove("eternal_private_keys"); else me.m_customData["eternal_private_keys"] = keysBefore;
                // Both killed bosses drop trophies and antlers; they are destroyed so later tests
                // do not count them.
                foreach (ItemDrop d in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    if (d.name.StartsWith("TrophyEikthyr") || d.name.StartsWith("HardAntler")) Object.Destroy(d.gameObject);
                Example.Program.Run(2);
            }
        }

        [Fact]
        public void GearPastTheNextBiomeIsLeftOutOfDropsUntilTheBossBeforeItFalls()
        {
            // A sword made of Plains metal: tier 4 of the default chain, while nothing is defeated the window is 0..1.
            var tiers = Traverse.Create(T("CorruptedLoot")).Field("_itemTier");
            // The static _itemTier field is set to null before and after, so nothing stored there
            // by other code carries into or out of this test.
            tiers.SetValue(null);
            var coins = Game4.Setting<float>("Loot", "CreatureCoinChance");
            float oldCoins = coins.Value;
            var keys = ZoneSystem.instance.GetGlobalKeys();
            // Every global key is removed, so no boss counts as defeated; the same keys are set
            // again in finally.
            foreach (string k in keys) ZoneSystem.instance.RemoveGlobalKey(k);
            try
            {
                coins.Value = 0f;
                // Going by the asserts, this creature drops SwordBlackmetal and BlackMetal besides
                // its own loot.
                CharacterDrop c = Game4.Creature("Greyling", new Vector3(600f, 30f, 600f), "SwordBlackmetal", "BlackMetal");
                var drops = c.GenerateDropList();
                Assert.Equal(0, Amount(drops, "SwordBlackmetal"));
                Assert.Equal(1, Amount(drops, "BlackMetal"));   // materials always pass
                ZoneSystem.instance.SetGlobalKey("defeated_dragon");   // Mountain done: window 3..4
                // Tier 4 now lies inside the 3..4 window, so the sword is no longer filtered out.
                Assert.Equal(1, Amount(c.GenerateDropList(), "SwordBlackmetal"));
                Object.Destroy(c.gameObject);
            }
            finally
            {
                ZoneSystem.instance.RemoveGlobalKey("defeated_dragon");
                foreach (string k in keys) ZoneSystem.instance.SetGlobalKey(k);
                tiers.SetValue(null);
                coins.Value = oldCoins;
            }
        }

        [Fact]
        public void LootChestsGetCoinsOnceAndBlessingsOnlyFromTheMountainOnAfterBonemass()
        {
            Game4.Setting<bool>("Loot", "CoinDropsEnabled");
            var chance = Game4.Setting<float>("Loot", "ChestCoinChance");
            var min = Game4.Setting<int>("Loot", "ChestCoinMin");
            var max = Game4.Setting<int>("Loot", "ChestCoinMax");
            var battle = Game4.Setting<float>("Loot", "BattleBlessingChestChance");
            var guard = Game4.Setting<float>("Loot", "ProtectionBlessingChestChance");
            var unlock = Game4.Setting<string>("Loot", "BlessingUnlockKey");
            float oldChance = chance.Value, oldBattle = battle.Value, oldGuard = guard.Value;
            int oldMin = min.Value, oldMax = max.Value;
            // Count below matches items by display name, so the name behind Upgrader7Weapon is
            // checked first.
            Assert.Equal("Bloodgold Battle Blessing", ObjectDB.instance.GetItemPrefab("Upgrader7Weapon").GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            bool hadKey = ZoneSystem.instance.GetGlobalKey("defeated_bonemass");
            var made = new List<GameObject>();
            // a chest out in the Mountains, the Black Forest or the Plains
            Vector3 mountain = new Vector3(3000f, 40f, 3000f), forest = new Vector3(1500f, 40f, 0f), plains = new Vector3(4000f, 40f, 4000f);
            Inventory Chest(Vector3 at)
            {
                // Each chest is kept in made for destruction in finally; going by the asserts, a
                // new chest is already filled when read.
                made.Add(Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), at, Quaternion.identity));
                return made.Last().GetComponent<Container>().GetInventory();
            }
            // CountItems matches the shared name, which is why coins are counted by their
            // "$item_coins" token.
            int Count(Inventory inv, string name) => inv.CountItems(name);
            try
            {
                // Chance 100 makes coins certain, and min 7 with max 3 yields 7; both blessing
                // chances are certain too.
                chance.Value = 100f; min.Value = 7; max.Value = 3;
                battle.Value = 100f; guard.Value = 100f;
                ZoneSystem.instance.RemoveGlobalKey("defeated_bonemass");
                Inventory first = Chest(mountain);
                Assert.Equal(7, Count(first, "$item_coins"));     // max below min gives min
                Assert.Equal(0, Count(first, "Bloodgold Battle Blessing"));
                // Filled again, a chest that holds coins gets no more.
                AccessTools.Method(typeof(Container), "AddDefaultItems").Invoke(made[0].GetComponent<Container>(), null);
                Assert.Equal(7, Count(first, "$item_coins"));
                // With Bonemass defeated, a Mountain chest gets one of each blessing, while a
                // Black Forest chest still gets none.
                ZoneSystem.instance.SetGlobalKey("defeated_bonemass");
                Inventory blessed = Chest(mountain);
                Assert.Equal(1, Count(blessed, "Bloodgold Battle Blessing"));
                Assert.Equal(1, Count(blessed, "Bloodgold Protection Blessing"));
                Assert.Equal(0, Count(Chest(forest), "Bloodgold Battle Blessing"));
                // No unlock key: no boss needed.
                ZoneSystem.instance.RemoveGlobalKey("defeated_bonemass");
                // An unlock key of only whitespace counts as no key, so a Plains chest gets a
                // blessing while Bonemass is undefeated.
                unlock.Value = " ";
                Assert.Equal(1, Count(Chest(plains), "Bloodgold Battle Blessing"));
                chance.Value = 0f;
                Assert.Equal(0, Count(Chest(plains), "$item_coins"));
            }
            finally
            {
                chance.Value = oldChance; min.Value = oldMin; max.Value = oldMax;
                battle.Value = oldBattle; guard.Value = oldGuard; unlock.Value = "defeated_bonemass";
                if (!hadKey) ZoneSystem.instance.RemoveGlobalKey("defeated_bonemass");
                foreach (GameObject go in made) Object.Destroy(go);
                Example.Program.Run(1);
            }
        }
    }
}
