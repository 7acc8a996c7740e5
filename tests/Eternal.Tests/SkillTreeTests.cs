/*
 * Drives the skill tree through the same routes a player uses: console lines through Mod.Typed,
 * key presses through Press, and button onClick handlers. Results are read back from the local
 * player's m_customData strings and from private members looked up by name. Nodes are granted by
 * writing a comma-separated list under eternal_skilltree_nodes, with entries such as 2_b30, and
 * every test that writes it restores the previous value, or removes the key, in finally, because
 * all test classes share one world and one player. Creature and Slash build the greyling targets
 * and the player-credited hits that the combat tests use.
 */
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Eternal.Tests
{
    // The Eternal skill tree: points, the window on its key, its settings gear and class mist, kill experience, an owned
    // node's active ability, the perk report.
    public class SkillTreeTests
    {
        /// <summary>
        /// int.Parse throws if the balance key is absent, so callers make sure it has been written
        /// first.
        /// </summary>
        static int Points() => int.Parse(Player.m_localPlayer.m_customData["eternal_skilltree_points"]);

        /// <summary>
        /// Reads with the invariant culture, so a stored value such as "12.5" is not misread under
        /// a locale that uses a decimal comma; a missing key counts as 0.
        /// </summary>
        static float Exp() => Player.m_localPlayer.m_customData.TryGetValue("eternal_exp", out string raw)
            ? float.Parse(raw, CultureInfo.InvariantCulture) : 0f;

        /// <summary>
        /// Two frames are run between spawning the greyling and calling SetLevel.
        /// </summary>
        internal static Character Creature(Vector3 at, int level = 1)
        {
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("Greyling"), at, Quaternion.identity);
            Example.Program.Run(2);
            Character ch = go.GetComponent<Character>();
            ch.SetLevel(level);
            return ch;
        }

        /// <summary>
        /// Only slash damage is set, and the attacker is the local player; the test of another's
        /// kill leaves the attacker out to get the opposite case.
        /// </summary>
        static HitData Slash(float amount)
        {
            var hit = new HitData();
            hit.m_damage.m_slash = amount;
            hit.SetAttacker(Player.m_localPlayer);
            return hit;
        }

        [Fact]
        public void PointsCommandAddsToTheSavedBalanceAndRefusesBadAmounts()
        {
            Mod.Start();
            // Adding one point first makes sure the balance key is written before Points reads it.
            Mod.Typed("eternal_points 1");
            int before = Points();
            string said = Mod.Typed("eternal_points 7");
            Assert.Equal(before + 7, Points());
            Assert.Contains("POINTS balance: " + (before + 7), said);
            // A non-number, 0 and 100001 are all rejected with the usage text, and the last
            // assertion checks that none of them changed the balance.
            Assert.Contains("Usage: eternal_points", Mod.Typed("eternal_points lots"));
            Assert.Contains("Usage: eternal_points", Mod.Typed("eternal_points 0"));
            Assert.Contains("Usage: eternal_points", Mod.Typed("eternal_points 100001"));
            Assert.Equal(before + 7, Points());
        }

        [Fact]
        public void TreeKeyOpensAndClosesTheWindow()
        {
            Mod.Start();
            Assert.False((bool)Inside.Get("BrareVia.EternalSkillTree", "IsOpen"));
            Press(KeyCode.K);
            Assert.True((bool)Inside.Get("BrareVia.EternalSkillTree", "IsOpen"));
            Press(KeyCode.K);
            Assert.False((bool)Inside.Get("BrareVia.EternalSkillTree", "IsOpen"));
        }

        [Fact]
        public void GuideOpensFromTheTreesInfoButtonShowsATopicPerButtonAndClosesWithTheTree()
        {
            Mod.Start();
            Press(KeyCode.K);
            try
            {
                Transform window = ((RectTransform)Inside.Get("BrareVia.EternalSkillTree", "WindowRect")).transform;
                // Buttons are found by GameObject name, and First throws if no such button exists.
                window.GetComponentsInChildren<UnityEngine.UI.Button>().First(b => b.name == "EternalGuideInfo").onClick.Invoke();
                Assert.True((bool)Inside.Get("BrareVia.EternalGuide", "IsOpen"));
                var heading = (UnityEngine.UI.Text)Inside.Get("BrareVia.EternalGuide", "_heading");
                Assert.Equal("Welcome", heading.text);
                Transform list = window.GetComponentsInChildren<Transform>().First(t => t.name == "ListContent");
                // The topic button is matched by its visible label, not by its name.
                list.GetComponentsInChildren<UnityEngine.UI.Button>()
                    .First(b => b.GetComponentsInChildren<UnityEngine.UI.Text>().Any(t => t.text == "Skill tree")).onClick.Invoke();
                Assert.Equal("Skill tree", heading.text);
            }
            finally { Press(KeyCode.K); }
            // Closing the tree with K is expected to close the guide as well.
            Assert.False((bool)Inside.Get("BrareVia.EternalGuide", "IsOpen"));
        }

        [Fact]
        public void SettingsGearOpensThePanelOnTheFirstClickAndClosesItOnTheNext()
        {
            Mod.Start();
            Press(KeyCode.K);
            try
            {
                Transform window = ((RectTransform)Inside.Get("BrareVia.EternalSkillTree", "WindowRect")).transform;
                UnityEngine.UI.Button gear = window.GetComponentsInChildren<UnityEngine.UI.Button>().First(b => b.name == "EternalSettingsGear");
                gear.onClick.Invoke();
                // Passing true includes inactive children, so the panel is still found after it
                // has been hidden.
                GameObject panel = window.GetComponentsInChildren<Transform>(true).First(t => t.name == "EternalSettingsPanel").gameObject;
                Assert.True(panel.activeSelf);
                gear.onClick.Invoke();
                Assert.False(panel.activeSelf);
            }
            finally { Press(KeyCode.K); }
        }

        [Fact]
        public void EachClassLiesUnderItsOwnMistThatDriftsWhenAsked()
        {
            Mod.Start();
            using (Inside.Setting("SkillTree", "ClassCloudsDrift", true))
            {
                Press(KeyCode.K);
                try
                {
                    // the tree's own full rebuild, which reads the mist's settings
                    Component tree = (Component)Object.FindFirstObjectByType(Inside.Type("BrareVia.EternalSkillTree"));
                    // FullRebuild is non-public and is invoked directly so the clouds are rebuilt
                    // with ClassCloudsDrift on; one frame is then run.
                    tree.GetType().GetMethod("FullRebuild", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(tree, null);
                    Example.Program.Run(1);
                    Transform window = ((RectTransform)Inside.Get("BrareVia.EternalSkillTree", "WindowRect")).transform;
                    var clouds = window.GetComponentsInChildren<UnityEngine.UI.Image>().Where(i => i.name.StartsWith("ClassCloud")).ToList();
                    Assert.Equal(3, clouds.Count);
                    var colours = (Color[])Inside.Get("BrareVia.TreeClouds", "ClassColour");
                    float strength = Game4.Setting<float>("SkillTree", "ClassCloudStrength").Value;
                    for (int cls = 0; cls < 3; cls++)
                    {
                        UnityEngine.UI.Image cloud = clouds.Single(i => i.name == "ClassCloud" + cls);
                        // Each cloud takes its class's RGB with alpha set to ClassCloudStrength; a
                        // colour of (1, 0, 0) at strength 0.4, for example, gives (1, 0, 0, 0.4).
                        Assert.Equal(new Color(colours[cls].r, colours[cls].g, colours[cls].b, strength), cloud.color);
                        Assert.NotNull(cloud.sprite);
                        // raycastTarget false means the mist image does not take UI clicks meant
                        // for the nodes above it.
                        Assert.False(cloud.raycastTarget);
                        Assert.NotNull(cloud.GetComponent(Inside.Type("BrareVia.TreeClouds+Drift")));
                    }
                }
                finally { Press(KeyCode.K); }
            }
        }

        /// <summary>
        /// Holds the key down for two frames and then up for two, so a toggle key sees a single
        /// press; each call flips the window.
        /// </summary>
        internal static void Press(KeyCode key)
        {
            Input.SetKey(key, true);
            Example.Program.Run(2);
            Input.SetKey(key, false);
            Example.Program.Run(2);
        }

        [Fact]
        public void ClickingTheCoreOpensTheFirstArchetypeFreeThenANodeCostsItsPoints()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            var saved = new System.Collections.Generic.Dictionary<string, string>(me.m_customData);
            // a character with no node yet
            foreach (string key in new[] { "nodes", "free", "starts", "grand" }) me.m_customData.Remove("eternal_skilltree_" + key);
            Press(KeyCode.K);
            try
            {
                Transform window = ((RectTransform)Inside.Get("BrareVia.EternalSkillTree", "WindowRect")).transform;
                // A node button is clicked first and then the ACCEPT button, with a frame after
                // each so the window can react.
                void Click(string node)
                {
                    window.GetComponentsInChildren<UnityEngine.UI.Button>().First(b => b.name == "Node " + node).onClick.Invoke();
                    Example.Program.Run(1);
                    window.GetComponentsInChildren<UnityEngine.UI.Button>()
                        .First(b => b.GetComponentsInChildren<UnityEngine.UI.Text>().Any(t => t.text == "ACCEPT")).onClick.Invoke();
                    Example.Program.Run(1);
                }
                string Nodes() => me.m_customData.TryGetValue("eternal_skilltree_nodes", out string n) ? n : "";
                Assert.Equal("", Nodes());
                int points = Points();
                Click("0");
                string opened = Nodes();
                // Opening the core writes two entries, the core and a p entry, each behind a
                // single digit, for example 1_0,1_p, and costs no points.
                Assert.Matches(@"^\d_0,\d_p$", opened);
                Assert.Equal(points, Points());
                Mod.Typed("eternal_points 5");
                Click("b00");
                // opened[0] is the leading digit of the first entry, so b00 is expected under that
                // same digit.
                Assert.Contains(opened[0] + "_b00", Nodes());
                // The five added points are checked only against points + 5, which proves that b00
                // cost something without fixing its price.
                Assert.True(Points() < points + 5);
            }
            finally
            {
                Press(KeyCode.K);
                // Restores the saved data as a whole, which also brings back the four keys removed
                // above.
                me.m_customData.Clear();
                foreach (var kv in saved) me.m_customData[kv.Key] = kv.Value;
            }
        }

        [Fact]
        public void KillingBlowGivesExperienceByHealthAndLevelButOthersKillsGiveNone()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            Character mine = Creature(me.transform.position + new Vector3(4f, 0f, 0f), level: 3);
            float max = mine.GetMaxHealth();
            float before = Exp();
            mine.Damage(Slash(max * 100f));
            // max health x 1 per health x (1 + 0.25 per level above 1) x the world's factor (1 + 1 per boss beaten)
            float gained = max * 1.5f * (float)Inside.Call("BrareVia.EternalSkillTree", "WorldExpFactor");
            Assert.Equal(before + gained, Exp(), 1);

            Character theirs = Creature(me.transform.position + new Vector3(4f, 0f, 0f));
            var hit = new HitData();
            hit.m_damage.m_slash = theirs.GetMaxHealth() * 100f;
            // This hit has no attacker, so the kill is not credited to the player and experience
            // stays at the earlier total.
            theirs.Damage(hit);
            Assert.Equal(before + gained, Exp(), 1);
            Example.Program.Run(2);
        }

        [Fact]
        public void CleavingStrikesNodeSpreadsAMeleeHitToEnemiesNearTheTarget()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            string nodes = me.m_customData.TryGetValue("eternal_skilltree_nodes", out string n) ? n : null;
            ItemDrop.ItemData sword = me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("SwordBronze"), 1);
            me.EquipItem(sword);
            Vector3 at = me.transform.position + new Vector3(5f, 0f, 0f);
            // near stands 2 units beyond the target and far stands 9 units beyond it, so only near
            // should be within the cleave's reach.
            Character target = Creature(at), near = Creature(at + new Vector3(2f, 0f, 0f)), far = Creature(at + new Vector3(9f, 0f, 0f));
            try
            {
                float nearBefore = near.GetHealth();
                target.Damage(Slash(1f));
                Assert.Equal(nearBefore, near.GetHealth());

                // With no node, a 1-point slash leaves near untouched. Owning 2_b30 makes the same
                // hit reach near but not far.
                me.m_customData["eternal_skilltree_nodes"] = "2_b30";
                target.Damage(Slash(1f));
                Assert.True(near.GetHealth() < nearBefore);
                Assert.Equal(far.GetMaxHealth(), far.GetHealth());
            }
            finally
            {
                if (nodes == null) me.m_customData.Remove("eternal_skilltree_nodes"); else me.m_customData["eternal_skilltree_nodes"] = nodes;
                me.UnequipItem(sword);
                me.GetInventory().RemoveItem(sword);
                foreach (Character c in new[] { target, near, far }) if (c != null) Object.Destroy(c.gameObject);
                Example.Program.Run(2);
            }
        }

        [Fact]
        public void PerkReportShowsTheGameMaximumsItComputes()
        {
            Mod.Start();
            string said = Mod.Typed("eternal_perks");
            // Maximum health is rounded to a whole number with the "0" format before it is
            // compared with the report.
            Assert.Contains("Max health " + Player.m_localPlayer.GetMaxHealth().ToString("0"), said);
            Assert.Contains("Skill tree nodes you own:", said);
        }

        [Fact]
        public void AnAttackKeepsThePassivesAttackClockRunningWhileItLasts()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            using var sword = Rest.Wield(me, Inside.Item("SwordBronze"));
            Assert.True(me.StartAttack(null, false));
            Example.Program.Run(30);
            Assert.True(me.InAttack());
            // The attack-clock timestamp must be no more than 0.05 s old while the attack is still
            // running after 30 frames.
            Assert.True((float)Inside.Get("BrareVia.EternalActiveAbilities", "LastAttackAt") >= Time.time - 0.05f);
        }

        [Fact]
        public void SwingsAtATrollInReachCallTheStormEachTimeAndTheWarriorTurnsUnstoppable()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            string nodes = me.m_customData.TryGetValue("eternal_skilltree_nodes", out string n) ? n : null;
            using var sword = Rest.Wield(me, Inside.Item("SwordBronze"));
            Character troll = Rest.Spawn("Troll", me.transform.position + me.transform.forward * 4f);
            // Proc and alongside chances of 1 and a 0.5 s cooldown make every swing trigger; with
            // ElementNeedsWeaponElement off, the plain bronze sword qualifies.
            using var passive = Inside.Setting("EternalSkillTree.ActiveAbilities", "PassiveProcChance", 1f);
            using var along = Inside.Setting("EternalSkillTree.ActiveAbilities", "MageAlongsideChance", 1f);
            using var wait = Inside.Setting("EternalSkillTree.ActiveAbilities", "MageAlongsideCooldownSeconds", 0.5f);
            using var element = Inside.Setting("NodeEffects", "ElementNeedsWeaponElement", false);
            try
            {
                me.m_customData["eternal_skilltree_nodes"] = "0_b40,2_b70";
                // each swing calls the storm on the troll; the swings' lunges are short steps, so it stays in reach
                for (int swing = 0; swing < 4; swing++)
                {
                    float health = troll.GetHealth();
                    Assert.True(me.StartAttack(null, false));
                    Assert.True(troll.GetHealth() < health, "swing " + swing);
                    // The 66 frames between swings let each attack finish before the next
                    // StartAttack.
                    Example.Program.Run(66);
                }
                Assert.True((bool)Inside.Call("BrareVia.EternalActiveAbilities", "HasUnstoppable", me));
                // The troll started 4 units ahead, and the lunges must leave it between 3 and 4
                // units away.
                Assert.InRange(Vector3.Distance(me.transform.position, troll.transform.position), 3f, 4f);
                // Blood Rage strikes the troll by itself; its greater node makes the blow half as strong again, once.
                using (Inside.Setting("EternalSkillTree.ActiveAbilities", "PassiveAttackWindowSeconds", 0f))
                using (Inside.Setting("EternalSkillTree.ActiveAbilities", "PassiveProcCooldownSeconds", 2f))
                {
                    // _nextProc holds the next allowed proc time for each slot, and Rage watches
                    // slot 6.
                    float[] next = (float[])Inside.Get("BrareVia.EternalActiveAbilities", "_nextProc");
                    // Waits until slot 6 is free, sets the owned nodes, and then runs up to 600
                    // frames while the slot stays due, recording health before each frame. The
                    // loop stops on the frame the proc fires and moves the slot forward, so the
                    // result is the damage of that one frame. If nothing fires, it returns the
                    // last frame's damage.
                    float Rage(string owned)
                    {
                        while (next[6] > Time.time) Example.Program.Run(1);
                        me.m_customData["eternal_skilltree_nodes"] = owned;
                        float health = troll.GetHealth();
                        for (int frame = 0; frame < 600 && next[6] <= Time.time; frame++) { health = troll.GetHealth(); Example.Program.Run(1); }
                        return health - troll.GetHealth();
                    }
                    float plain = Rage("2_b40");
                    Assert.True(plain > 0f);
                    // The greater node must multiply a single blow by 1.5, to two decimals; a
                    // plain blow of 10, for example, must become 15.
                    Assert.Equal(plain * 1.5f, Rage("2_b40,2_b40a"), 2);
                }
            }
            finally
            {
                if (nodes == null) me.m_customData.Remove("eternal_skilltree_nodes"); else me.m_customData["eternal_skilltree_nodes"] = nodes;
                Object.Destroy(troll.gameObject);
            }
        }

        [Fact]
        public void TheQuickDrawNodeDrawsABowFaster()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            string nodes = me.m_customData.TryGetValue("eternal_skilltree_nodes", out string n) ? n : null;
            ItemDrop.ItemData bow = me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Bow"), 1), held = me.GetCurrentWeapon();
            try
            {
                me.m_customData["eternal_skilltree_nodes"] = "";
                me.EquipItem(bow);
                Assert.True(me.StartAttack(null, false));
                Example.Program.Run(30);
                float draw = me.GetAttackDrawPercentage();
                Assert.True(draw > 0.3f);
                me.m_customData["eternal_skilltree_nodes"] = "1_b03";
                // The draw is read again in the same frame after granting 1_b03 and must be 1.2
                // times the earlier reading, so 0.5 becomes 0.6.
                Assert.Equal(draw * 1.2f, me.GetAttackDrawPercentage(), 4);
            }
            finally
            {
                if (nodes == null) me.m_customData.Remove("eternal_skilltree_nodes"); else me.m_customData["eternal_skilltree_nodes"] = nodes;
                Example.Program.Run(60);
                me.UnequipItem(bow);
                me.GetInventory().RemoveItem(bow);
                // held was the weapon in hand before the bow and is equipped again only if there
                // was one.
                if (held != null) me.EquipItem(held);
            }
        }

        [Fact]
        public void SpiritSwarmRaisesSkeletonsAtTheMagesCompanionRankWithTheRanksHealth()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            var saved = new System.Collections.Generic.Dictionary<string, string>(me.m_customData);
            Character foe = Creature(me.transform.position + new Vector3(8f, 0f, 0f));
            Character[] Spirits() => Character.GetAllCharacters().Where(c => c.IsTamed() && c.name.StartsWith("Skeleton")).ToArray();
            // The using statements have no braces, so all three settings stay applied through both
            // the try and the finally.
            using (Inside.Setting("EternalSkillTree.ActiveAbilities", "PassiveProcChance", 1f))
            using (Inside.Setting("EternalSkillTree.ActiveAbilities", "MageEitrCostScale", 0f))
            using (Inside.Setting("EternalSkillTree.ActiveAbilities", "PassiveAttackWindowSeconds", 0f))
                try
                {
                    // Spirit Swarm, with the node that raises companions to rank 3, casts on the enemy near
                    me.m_customData["eternal_skilltree_nodes"] = "0_b50,0_b53";
                    Example.Program.Run(60);
                    Assert.NotEmpty(Spirits());
                    // Each spirit must be rank 3, with three times its prefab's base health; a
                    // base of 40, for example, gives 120.
                    Assert.All(Spirits(), s => Assert.Equal((3, ZNetScene.instance.GetPrefab(Utils.GetPrefabName(s.gameObject)).GetComponent<Character>().m_health * 3f),
                        (s.GetLevel(), s.GetMaxHealth())));
                }
                finally
                {
                    // the tree (read four times a second) lets the nodes go, and the character's saved data is as it was
                    me.m_customData["eternal_skilltree_nodes"] = "";
                    foreach (Character c in Spirits().Append(foe)) if (c != null) Object.Destroy(c.gameObject);
                    // Frames are run before and after the saved data is restored, so the tree
                    // reads the empty node list and then the original data.
                    Example.Program.Run(20);
                    me.m_customData.Clear();
                    foreach (var kv in saved) me.m_customData[kv.Key] = kv.Value;
                    Example.Program.Run(20);
                }
        }

        [Fact]
        public void FoodRaisesTheGamesHealthBaseAndThePerkReportStillMatches()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            float own = me.GetMaxHealth();
            // A meal worth 20 health lasting 60 s is added directly to m_foods, without eating an
            // item.
            var meal = new Player.Food { m_name = "$item_t16_meal", m_health = 20f, m_time = 60f };
            me.m_foods.Add(meal);
            try
            {
                Example.Program.Run(2);
                string said = Mod.Typed("eternal_perks");
                // The expected base is own health plus 20, formatted "0.#" in the invariant
                // culture, so 25 gives "45" and 25.5 gives "45.5".
                Assert.Contains("HEALTH: game base " + (own + 20f).ToString("0.#", CultureInfo.InvariantCulture), said);
                Assert.Contains("Matches.", said);
            }
            finally { meal.m_time = 0f; Example.Program.Run(2); }
        }
    }
}
