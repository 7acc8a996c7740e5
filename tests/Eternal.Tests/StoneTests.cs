using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Eternal.Tests
{
    /// <summary>What the tests hand the local player, as the game would: gear, coins in the pouch, items in the bag.</summary>
    internal static class Give
    {
        internal static Player Me { get { Mod.Start(); return Player.m_localPlayer; } }

        /// <summary>The last message the player was shown.</summary>
        internal static string Said { get { return MessageHud.instance.m_lastMessage; } }

        /// <summary>An item of the game the world here lacks, registered as the game registers its items.</summary>
        internal static GameObject Item(string prefab, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material, int maxStack = 50)
        {
            Mod.Start();
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            if (go != null) return go;
            go = new GameObject(prefab);
            go.AddComponent<ZNetView>();
            var drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + prefab.ToLowerInvariant();
            drop.m_itemData.m_shared.m_itemType = type;
            drop.m_itemData.m_shared.m_maxStackSize = maxStack;
            drop.m_itemData.m_dropPrefab = go;
            ObjectDB.instance.m_items.Add(go);
            ObjectDB.instance.UpdateRegisters();
            return go;
        }

        /// <summary>A piece of gear in the bag, worn or held.</summary>
        internal static ItemDrop.ItemData Worn(string prefab, ItemDrop.ItemData.ItemType type)
        {
            // Hands free first, so a weapon or shield goes where the test means it to.
            if (type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.Shield)
                foreach (string hand in new[] { "m_rightItem", "m_leftItem" })
                    Me.UnequipItem(Traverse.Create(Me).Field(hand).GetValue<ItemDrop.ItemData>(), false);
            var it = Item(prefab, type, 1).GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_stack = 1;
            it.m_dropPrefab = Item(prefab, type, 1);
            Me.GetInventory().AddItem(it);
            Me.EquipItem(it, true);
            return it;
        }

        internal static void Coins(int n) { Traverse.Create(AccessTools.TypeByName("BrareVia.CoinPurse")).Method("AddToBalance", n).GetValue(); }
        internal static int Balance { get { return Traverse.Create(AccessTools.TypeByName("BrareVia.CoinPurse")).Property("Balance").GetValue<int>(); } }
        internal static void Bag(string prefab, int n) { Me.GetInventory().AddItem(Item(prefab), n); }
        /// <summary>A boss beaten: the world key is set until the test ends (Unkey), so other tests see a fresh world.</summary>
        internal static void Key(string key)
        {
            foreach (string k in key.Split(','))
                if (k.Trim().Length > 0 && !ZoneSystem.instance.GetGlobalKey(k.Trim())) { ZoneSystem.instance.SetGlobalKey(k.Trim()); s_keys.Add(k.Trim()); }
        }
        internal static void Unkey()
        {
            foreach (string k in s_keys) ZoneSystem.instance.RemoveGlobalKey(k);
            s_keys.Clear();
        }
        static readonly System.Collections.Generic.List<string> s_keys = new System.Collections.Generic.List<string>();
        internal static void Remove(ItemDrop.ItemData it) { Me.UnequipItem(it, false); Me.GetInventory().RemoveItem(it); }
    }

    // The divine stones Thor (Odin) lays on gear: each is paid for, gated by a boss, bound to the player, and works
    // through the game method it hooks.
    public class StoneTests : IDisposable
    {
        public void Dispose() { Give.Unkey(); }

        static Type T(string name) { return AccessTools.TypeByName("BrareVia." + name); }
        static void Enchant(string stone) { Traverse.Create(T(stone)).Method("Enchant").GetValue(); }
        static bool Enchanted(string stone) { return Traverse.Create(T(stone)).Method("Enchanted", Give.Me).GetValue<bool>(); }

        static HitData Blow(float slash, float blunt)
        {
            var hit = new HitData();
            hit.m_damage.m_slash = slash;
            hit.m_damage.m_blunt = blunt;
            hit.SetAttacker(Give.Me);
            return hit;
        }

        [Fact]
        public void ThrudrStoneIsRefusedBeforeItsBossThenPaidAndAddsLightningToTheWeapon()
        {
            var sword = Give.Worn("SwordBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            try
            {
                Give.Coins(1000);
                Give.Bag("Thunderstone", 10);
                int balance = Give.Balance;
                float before = sword.GetDamage().m_lightning;
                // Yagluth stands: refused, nothing paid.
                Enchant("ThrudrStone");
                Assert.False(Traverse.Create(T("ThrudrStone")).Method("IsLive", sword).GetValue<bool>());
                Assert.Equal(balance, Give.Balance);
                Give.Key("defeated_goblinking");
                Enchant("ThrudrStone");
                Assert.True(Traverse.Create(T("ThrudrStone")).Method("IsLive", sword).GetValue<bool>());
                Assert.Equal(balance - 1000, Give.Balance);
                Assert.Equal(0, Give.Me.GetInventory().CountItems("$item_thunderstone"));
                float bonus = Traverse.Create(T("ThrudrStone")).Method("Damage").GetValue<float>();
                Assert.True(bonus >= 1500f);
                Assert.Equal(before + bonus, sword.GetDamage().m_lightning, 2);
                // A second weapon takes the power over; the first keeps its mark but no power.
                Give.Me.UnequipItem(sword, false);
                var axe = Give.Worn("AxeFlint", ItemDrop.ItemData.ItemType.OneHandedWeapon);
                Give.Coins(1000);
                Give.Bag("Thunderstone", 10);
                Enchant("ThrudrStone");
                Assert.True(axe.m_customData.ContainsKey("eternal_thrudrstone"));
                Assert.True(sword.m_customData.ContainsKey("eternal_thrudrstone"));
                Assert.Equal(before, sword.GetDamage().m_lightning, 2);
                Assert.True(axe.GetDamage().m_lightning >= 1500f);
                Give.Remove(axe);
            }
            finally { Give.Remove(sword); }
        }

        [Fact]
        public void LokiStoneBendsTheHoldersBlowsToTheCreaturesWeakness()
        {
            var shield = Give.Worn("ShieldWood", ItemDrop.ItemData.ItemType.Shield);
            try
            {
                // Too poor: refused, nothing taken.
                Give.Key("defeated_fader");
                Give.Me.GetInventory().RemoveItem("$item_thunderstone", 1000);
                int balance = Give.Balance;
                Enchant("LokiStone");
                Assert.False(Enchanted("LokiStone"));
                Assert.Equal(balance, Give.Balance);
                Give.Coins(3500);
                Give.Bag("Thunderstone", 35);
                Enchant("LokiStone");
                Assert.True(Enchanted("LokiStone"));

                // a skeleton, weak to blunt and spirit, facing the player (no blow from behind)
                Character skeleton = Rest.Spawn("Skeleton", Give.Me.transform.position + Vector3.back * 3f);
                float health = skeleton.GetHealth();
                HitData hit = Blow(8f, 2f);
                skeleton.Damage(hit);
                // All of it turned to the weakness the blow carries most of, which takes it one and a half times.
                Assert.Equal(0f, hit.m_damage.m_slash + hit.m_damage.m_spirit, 3);
                Assert.Equal(health - 15f, skeleton.GetHealth(), 3);
                // No weakness: the blow stays as it is.
                Character rock = Rest.Spawn("Boar", Give.Me.transform.position + Vector3.forward * 3f);
                HitData plain = Blow(40f, 10f);
                rock.Damage(plain);
                Assert.Equal(4f, plain.m_damage.m_slash / plain.m_damage.m_blunt, 3);
                // Without the shield in hand nothing is bent: only the blunt part takes the weakness.
                Give.Me.UnequipItem(shield, false);
                skeleton.Damage(Blow(8f, 2f));
                Assert.Equal(health - 15f - 11f, skeleton.GetHealth(), 3);
                UnityEngine.Object.Destroy(skeleton.gameObject);
                UnityEngine.Object.Destroy(rock.gameObject);
            }
            finally { Give.Remove(shield); }
        }

        [Fact]
        public void ValkyrieStoneGainsASoulForEachKill()
        {
            var chest = Give.Worn("ArmorLeatherChest", ItemDrop.ItemData.ItemType.Chest);
            try
            {
                string cost = Traverse.Create(T("ValkyrieStone")).Field("Cost").Property("Value").GetValue<string>();
                Give.Coins(100000);
                Give.Bag("Thunderstone", 200);
                Give.Key(Traverse.Create(T("ValkyrieStone")).Field("Gate").Property("Value").GetValue<string>());
                Enchant("ValkyrieStone");
                Assert.True(Enchanted("ValkyrieStone"), cost);
                int per = Traverse.Create(T("ValkyrieStone")).Field("PerKill").Property("Value").GetValue<int>();
                int souls = Traverse.Create(T("ValkyrieStone")).Method("Souls", Give.Me).GetValue<int>();
                Character boar = Rest.Spawn("Boar", Give.Me.transform.position + Vector3.forward * 3f);
                boar.Damage(Blow(50f, 0f));
                Assert.True(boar.IsDead());
                Assert.Equal(souls + per, Traverse.Create(T("ValkyrieStone")).Method("Souls", Give.Me).GetValue<int>());
                // A creature that dies of something else gives none: fire 30 fells a greyling of 40, weak to fire.
                Character other = Rest.Spawn("Greyling", Give.Me.transform.position + Vector3.forward * 3f);
                other.Damage(new HitData { m_damage = new HitData.DamageTypes { m_fire = 30f } });
                Assert.True(other.IsDead());
                Assert.Equal(souls + per, Traverse.Create(T("ValkyrieStone")).Method("Souls", Give.Me).GetValue<int>());
            }
            finally { Give.Remove(chest); Give.Me.GetInventory().RemoveItem("$item_thunderstone", 1000); }
        }

        [Fact]
        public void BifrostStoneTravelsByAMapClickThenRestsItsCooldown()
        {
            var legs = Give.Worn("ArmorLeatherPants", ItemDrop.ItemData.ItemType.Legs);
            var cooldown = Traverse.Create(T("BifrostStone")).Field("Cooldown").GetValue<BepInEx.Configuration.ConfigEntry<float>>();
            // A portal's pin under the click would take it (map travel to portals): that is off here.
            var portals = Traverse.Create(T("PortalMap")).Field("Teleport").GetValue<BepInEx.Configuration.ConfigEntry<bool>>();
            portals.Value = false;
            var pins = new System.Collections.Generic.List<Minimap.PinData>();
            Vector3 home = Give.Me.transform.position;
            try
            {
                Give.Coins(100000);
                Give.Bag("Thunderstone", 200);
                Give.Key(Traverse.Create(T("BifrostStone")).Field("Gate").Property("Value").GetValue<string>());
                // A click on the open map 200 pixels right of and 100 above its middle, which is where the player stands;
                // unenchanted, the stone takes no one there.
                Example.Program.Run(1);
                Minimap.instance.SetMapMode(Minimap.MapMode.Large);
                UnityEngine.Input.SetMousePosition(new Vector3(Screen.width / 2f + 200f, Screen.height / 2f + 100f, 0f));
                float perPixel = Minimap.instance.m_largeZoom * 20000f / Screen.height;
                Func<bool> atClicked = () => Mathf.Abs(Give.Me.transform.position.x - (home.x + 200f * perPixel)) < 0.01f
                    && Mathf.Abs(Give.Me.transform.position.z - (home.z + 100f * perPixel)) < 0.01f;
                Traverse.Create(Minimap.instance).Method("OnMapLeftClick").GetValue();
                Assert.False(atClicked());
                Give.Me.transform.position = home;
                Enchant("BifrostStone");
                Assert.True(Enchanted("BifrostStone"));
                // A click near a pin is the pin's: the map here has none.
                pins.AddRange(Traverse.Create(Minimap.instance).Field("m_pins").GetValue<System.Collections.Generic.List<Minimap.PinData>>());
                Traverse.Create(Minimap.instance).Field("m_pins").GetValue<System.Collections.Generic.List<Minimap.PinData>>().Clear();
                Traverse.Create(Minimap.instance).Method("OnMapLeftClick").GetValue();
                Assert.True(atClicked());
                Assert.True(Give.Me.transform.position.y > ZoneSystem.instance.m_waterLevel);
                // With a cooldown set, at once again: the stone gathers its strength.
                cooldown.Value = 30f;
                Traverse.Create(Minimap.instance).Method("OnMapLeftClick").GetValue();
                Give.Me.transform.position = home;
                Traverse.Create(Minimap.instance).Method("OnMapLeftClick").GetValue();
                Assert.False(atClicked());
            }
            finally { Minimap.instance.SetMapMode(Minimap.MapMode.Small); UnityEngine.Input.SetMousePosition(Vector3.zero); Traverse.Create(Minimap.instance).Field("m_pins").GetValue<System.Collections.Generic.List<Minimap.PinData>>().AddRange(pins); portals.Value = true; cooldown.Value = 0f; Give.Me.transform.position = home; Give.Remove(legs); Give.Me.GetInventory().RemoveItem("$item_thunderstone", 1000); }
        }

        [Fact]
        public void NornStoneTurnsAKillingBlowBack()
        {
            var belt = Give.Worn("BeltStrength", ItemDrop.ItemData.ItemType.Utility);
            Player me = Give.Me;
            try
            {
                Give.Coins(100000);
                Give.Bag("Thunderstone", 200);
                Give.Key(Traverse.Create(T("NornStone")).Field("Gate").Property("Value").GetValue<string>());
                Enchant("NornStone");
                Assert.True(Enchanted("NornStone"));
                me.SetHealth(me.GetMaxHealth());
                Example.Program.Run(600);   // ten seconds: the stone keeps where you were
                var killing = new HitData();
                killing.m_damage.m_slash = me.GetHealth() + 1000f;
                me.Damage(killing);
                Assert.False(me.IsDead());
                Assert.True(me.GetHealth() > 0f);
                // Once per cooldown: the next killing blow, once the stone's guard (TimeLoopGuard, 4 s) is over, goes through.
                Example.Program.Run(300);
                me.Damage(killing);
                Assert.True(me.IsDead());
                Assert.True(me.GetHealth() <= 0f);
            }
            finally
            {
                me.SetHealth(me.GetMaxHealth()); Traverse.Create(me).Field("m_dead").SetValue(false); Give.Remove(belt); Give.Me.GetInventory().RemoveItem("$item_thunderstone", 1000);
            }
        }

        // The Raven Stone enchanted, the player put in the air at a point, and a second jump held there: the flight starts.
        static Traverse TakeOff(Vector3 at)
        {
            var flight = Traverse.Create(T("Flight"));
            Give.Coins(100000);
            Give.Bag("Thunderstone", 200);
            Give.Key(flight.Field("Gate").Property("Value").GetValue<string>());
            Enchant("Flight");
            Assert.True(Enchanted("Flight"));
            Give.Me.transform.position = at;
            Give.Me.m_groundContact = false;
            Example.Program.Run(20);
            UnityEngine.Input.SetKey(KeyCode.Space, true);
            Example.Program.Run(30);
            UnityEngine.Input.SetKey(KeyCode.Space, false);
            Assert.True(flight.Property("Flying").GetValue<bool>(), Give.Said);
            return flight;
        }

        // Keys up, the flight over, the player back home standing still, the cape and the stones gone.
        static void BackHome(Vector3 home, ItemDrop.ItemData cape)
        {
            Player me = Give.Me;
            var flight = Traverse.Create(T("Flight"));
            UnityEngine.Input.SetKey(KeyCode.Space, false);
            UnityEngine.Input.SetKey(KeyCode.LeftControl, false);
            if (flight.Property("Flying").GetValue<bool>()) flight.Method("Stop", me).GetValue();
            // the flight's end gave the body its gravity back: the example's body starts without it
            me.m_body.useGravity = false;
            me.m_body.linearVelocity = Vector3.zero;
            me.m_groundContact = true;
            me.transform.position = home;
            Give.Remove(cape);
            me.GetInventory().RemoveItem("$item_thunderstone", 1000);
        }

        [Fact]
        public void RavenStoneFliesOnASecondJumpHeldInTheAir()
        {
            var cape = Give.Worn("CapeLinen", ItemDrop.ItemData.ItemType.Shoulder);
            Player me = Give.Me;
            Vector3 home = me.transform.position;
            try
            {
                var flight = TakeOff(home + Vector3.up * 20f);
                Assert.True(Traverse.Create(me).Field("m_debugFly").GetValue<bool>());
                flight.Method("Stop", me).GetValue();
                Assert.False(flight.Property("Flying").GetValue<bool>());
            }
            finally { BackHome(home, cape); }
        }

        [Fact]
        public void RavenStoneFlightEndsWhenThePlayerComesDownOnOpenGround()
        {
            var cape = Give.Worn("CapeLinen", ItemDrop.ItemData.ItemType.Shoulder);
            Player me = Give.Me;
            Vector3 home = me.transform.position;
            try
            {
                // in the air over the open land, away from the start temple
                var flight = TakeOff(new Vector3(0f, WorldGenerator.instance.GetHeight(0f, -200f) + 15f, -200f));
                // Crouch held: the flight goes down until it touches the ground, and ends there.
                UnityEngine.Input.SetKey(KeyCode.LeftControl, true);
                for (int i = 0; i < 600 && flight.Property("Flying").GetValue<bool>(); i++) Example.Program.Run(1);
                Assert.False(flight.Property("Flying").GetValue<bool>());
                Func<float> above = () => me.transform.position.y - WorldGenerator.instance.GetHeight(me.transform.position.x, me.transform.position.z);
                Assert.InRange(above(), -0.5f, 0.5f);
                // the body has its gravity back and stands on the ground
                Example.Program.Run(60);
                Assert.True(me.m_body.useGravity);
                Assert.InRange(above(), -0.5f, 0.5f);
            }
            finally { BackHome(home, cape); }
        }

        [Fact]
        public void CorruptedStoneRisesInTheWorldWhenThePlayerComesNearItsSpot()
        {
            Player me = Give.Me;
            Vector3 home = me.transform.position;
            // The world claims its stones' spots a while after it loads.
            var spots = Traverse.Create(T("CorruptedStones")).Method("Spots");
            for (int i = 0; i < 60 && spots.GetValue<System.Collections.IList>().Count == 0; i++) Example.Program.Run(60);
            var spot = (System.Runtime.CompilerServices.ITuple)spots.GetValue<System.Collections.IList>()[0];
            Vector3 at = (Vector3)spot[1];
            Func<bool> standing = () => UnityEngine.Object.FindObjectsByType(T("CorruptedStone"), FindObjectsSortMode.None)
                .Any(o => new Vector2(((Component)o).transform.position.x - at.x, ((Component)o).transform.position.z - at.z).magnitude < 10f);
            try
            {
                Assert.False(standing());
                me.transform.position = new Vector3(at.x + 30f, WorldGenerator.instance.GetHeight(at.x + 30f, at.z), at.z);
                // The stone rises and its object is made as the player comes near.
                for (int i = 0; i < 45 && !standing(); i++) Example.Program.Run(60);
                Assert.True(standing());
                // its look, from its first frame: a jagged stone of the game's black marble
                Example.Program.Run(2);
                Component risen = UnityEngine.Object.FindObjectsByType(T("CorruptedStone"), FindObjectsSortMode.None).Cast<Component>()
                    .First(o => new Vector2(o.transform.position.x - at.x, o.transform.position.z - at.z).magnitude < 10f);
                Assert.Contains(risen.GetComponentsInChildren<MeshRenderer>(), r => r.enabled && r.sharedMaterial.name == "blackmarble");
            }
            finally { me.transform.position = home; Example.Program.Run(2); }
        }

        [Fact]
        public void CorruptedStoneWakesWhenApproachedAndItsSealHoldsThePlayerInside()
        {
            Player me = Give.Me;
            Vector3 home = me.transform.position;
            GameObject prefab = ZNetScene.instance.GetPrefab("corruptedstone");
            Assert.NotNull(prefab);
            GameObject stone = UnityEngine.Object.Instantiate(prefab, home + new Vector3(200f, 0f, 0f), Quaternion.identity);
            object cs = stone.GetComponent(T("CorruptedStone"));
            Func<bool> awake = () => Traverse.Create(cs).Property("IsAwake").GetValue<bool>();
            try
            {
                // Far away it sleeps; walked up to, it wakes by itself.
                Example.Program.Run(10);
                Assert.False(awake());
                me.transform.position = stone.transform.position + new Vector3(3f, 0f, 0f);
                Example.Program.Run(10);
                Assert.True(awake());
                // The circle holds: a step out is put back inside, and teleporting is refused.
                float radius = Traverse.Create(T("CorruptedSeal")).Method("R").GetValue<float>();
                me.transform.position = stone.transform.position + new Vector3(radius + 10f, 0f, 0f);
                Example.Program.Run(2);
                Vector3 d = me.transform.position - stone.transform.position;
                Assert.True(new Vector2(d.x, d.z).magnitude <= radius);
                Vector3 before = me.transform.position;
                Assert.False(me.TeleportTo(home, Quaternion.identity, true));
                Assert.Equal(before, me.transform.position);
            }
            finally
            {
                // the stone and its record, or the world makes it again when the player comes near
                ZNetScene.instance.Destroy(stone);
                Example.Program.Run(2);
                me.transform.position = home;
            }
        }
    }
}
