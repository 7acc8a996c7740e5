/*
 * Drives the plug-in's gameplay features through the game's own objects and checks what comes out.
 * The static Rest helper collects what the tests do as the player or the game. Setting changes one
 * config entry and returns an Undo that restores the previous boxed value. Run advances frames,
 * and the spawn, shoot, click and wield helpers act in the live scene. Each RestTests fact undoes
 * its changes with using scopes or try/finally, because the local player, its custom data and the
 * scene are shared by all tests. Many checks wait a fixed number of frames because the features
 * look at the world on a timer; the tests count sixty frames to a second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Eternal.Tests
{
    /// <summary>What the rest tests do as the player or the game: a setting for a while, frames, a look inside.</summary>
    internal static class Rest
    {
        /// <summary>
        /// Every reflective type lookup in the tests adds this namespace prefix, so a plug-in type
        /// must live directly under BrareVia to be found by its short name.
        /// </summary>
        internal static Type Type(string name) => AccessTools.TypeByName("BrareVia." + name);

        /// <summary>
        /// Reads a static field of a plug-in type by reflection. The tests use it for live state
        /// such as the hunger level, and for config entries the plug-in keeps in static fields.
        /// </summary>
        internal static T Get<T>(string type, string member) => Traverse.Create(Type(type)).Field(member).GetValue<T>();

        internal static ConfigFile Config
        {
            // Starts the mod first so the plugin component exists, then takes the first
            // BrareViaPlugin in the scene and returns its BepInEx ConfigFile. Every Setting call
            // and every direct entry edit in the tests goes through this.
            get { Mod.Start(); return ((BrareVia.BrareViaPlugin)UnityEngine.Object.FindFirstObjectByType(typeof(BrareVia.BrareViaPlugin))).Config; }
        }

        /// <summary>Sets one of the mod's settings until the returned scope ends (as the player edits it).</summary>
        internal static IDisposable Setting(string section, string key, object value)
        {
            // The entry is looked up by exact section and key, so the pair a test passes must
            // match an entry the plug-in bound.
            ConfigEntryBase entry = Config[new ConfigDefinition(section, key)];
            // The old value is captured before the write so the Undo can put exactly it back.
            // Nested using scopes unwind in reverse order, so two settings of the same key each
            // restore the value they found.
            object old = entry.BoxedValue;
            // Writing BoxedValue goes through the entry's value setter, the same path as an edit
            // made in the config, so the plug-in reacts as it would to the player.
            entry.BoxedValue = value;
            return new Undo(() => entry.BoxedValue = old);
        }

        /// <summary>
        /// All waiting in the tests goes through this one call. The tests count sixty frames to a
        /// second, so Run(60) stands for one second of play.
        /// </summary>
        internal static void Run(int frames) => Example.Program.Run(frames);

        /// <summary>The player clicks the crafting panel's row of that name and presses Craft.</summary>
        internal static void Craft(string row)
        {
            InventoryGui gui = InventoryGui.instance;
            // Takes the single recipe row whose name child shows exactly this text; Single throws
            // if none or several match, so the crafting panel must already list the recipe.
            gui.m_recipeListRoot.Cast<Transform>().Single(r => r.Find("name").GetComponent<UnityEngine.UI.Text>().text == row).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            // The row's click selects the recipe first; pressing Craft before it would act on
            // whichever recipe was selected earlier.
            gui.m_craftButton.onClick.Invoke();
        }

        /// <summary>The player clicks the slot of the open inventory window that holds the bag's item.</summary>
        internal static void ClickSlot(ItemDrop.ItemData item)
        {
            // Slot buttons under Grid/Root are laid out row by row, so the child index is y times
            // the bag's width plus x. In a bag 8 wide, the item at (3, 1) is child 11.
            InventoryGui.instance.m_player.Find("Grid/Root").GetChild(item.m_gridPos.y * Player.m_localPlayer.GetInventory().GetWidth() + item.m_gridPos.x)
                .GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        }

        /// <summary>The player turns its look from its eyes to a point, as the mouse turns it.</summary>
        internal static void LookAt(Player me, Vector3 at)
        {
            // The wanted direction is taken from the eye, not the feet, and compared with the
            // current look direction. The difference is turned into one mouse movement for
            // SetMouseLook.
            Vector3 to = (at - me.m_eye.position).normalized, now = me.m_lookDir;
            // Yaw is the heading in degrees measured from +z toward +x. Looking along +z and
            // turning to +x gives 0 and 90, a mouse x delta of 90.
            float yaw(Vector3 d) => Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            // Pitch is the negated arcsine of the height, so it grows as the look points down. The
            // y delta is current minus target pitch, the opposite order from yaw.
            float pitch(Vector3 d) => -(float)Math.Asin(d.y) * Mathf.Rad2Deg;
            me.SetMouseLook(new Vector2(yaw(to) - yaw(now), pitch(now) - pitch(to)));
        }

        /// <summary>A creature of a known prefab placed in the world, as a spawn makes it.</summary>
        internal static Character Spawn(string prefab, Vector3 pos)
        {
            // Starts the mod so ZNetScene holds the prefabs; the name must be one the scene knows.
            Mod.Start();
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), pos, Quaternion.identity);
            // Returns the Character component. The caller owns the new object and destroys it in
            // its finally block.
            return go.GetComponent<Character>();
        }

        /// <summary>The projectile a ranged attack lets go as it ends, as the game's attack ends it: the attacker draws, frame by frame.</summary>
        internal static Projectile Shoot(Humanoid by)
        {
            // StartAttack must accept the attack with no target, or no projectile will ever leave.
            Assert.True(by.StartAttack(null, false));
            while (by.InAttack()) Run(1);
            // Single demands exactly one projectile in the scene owned by this attacker. A shot
            // left from an earlier test by the same attacker would break it, so tests clear their
            // shots afterwards. m_owner is private and read by reflection.
            return UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Single(p => Traverse.Create(p).Field("m_owner").GetValue<Character>() == by);
        }

        /// <summary>The projectiles still flying, gone.</summary>
        internal static void ClearShots()
        {
            // Destroys every projectile in the scene, not only the tests' own, so later Shoot
            // calls find only their fresh shot.
            foreach (Projectile p in UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None)) UnityEngine.Object.Destroy(p.gameObject);
        }

        /// <summary>
        /// Velocity is read from the private m_vel field; the homing checks compare its direction
        /// and length over frames.
        /// </summary>
        internal static Vector3 Velocity(Projectile p) => Traverse.Create(p).Field("m_vel").GetValue<Vector3>();

        /// <summary>What deaths left around a spot: bodies, their smoke and the drops lying there.</summary>
        internal static void ClearDeaths(Vector3 at, float radius = 6f)
        {
            // Removes only root objects within the radius, and among them only drops, ragdolls and
            // objects whose name starts with vfx_; creatures and child objects stay. With the
            // default 6 metres around a spot 8 metres out, this reaches from 2 to 14 metres along
            // that line.
            foreach (Transform t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
                if (t.parent == null && (t.GetComponent<ItemDrop>() != null || t.GetComponent<Ragdoll>() != null || t.name.StartsWith("vfx_")) && (t.position - at).magnitude < radius)
                    UnityEngine.Object.Destroy(t.gameObject);
        }

        /// <summary>The player takes the item up and holds it until the returned scope ends; then, its swing over, it is put away and the hands hold what they held.</summary>
        internal static IDisposable Wield(Player me, ItemDrop.ItemData item)
        {
            // The current weapon is remembered before equipping so the scope can give it back.
            ItemDrop.ItemData held = me.GetCurrentWeapon();
            // The item is added to the bag before EquipItem, so it is equipped from the player's
            // own inventory and can be removed from there later.
            me.GetInventory().AddItem(item);
            me.EquipItem(item);
            return new Undo(() =>
            {
                while (me.InAttack()) Run(1);
                me.UnequipItem(item);
                me.GetInventory().RemoveItem(item);
                // The earlier weapon is equipped again only if there was one; empty hands stay
                // empty.
                if (held != null) me.EquipItem(held);
            });
        }

        /// <summary>
        /// Wraps one restore action in IDisposable, so setting changes and other temporary state
        /// fit using blocks and unwind in reverse order.
        /// </summary>
        internal sealed class Undo : IDisposable
        {
            private Action _undo;
            internal Undo(Action undo) { _undo = undo; }
            /// <summary>
            /// The action runs at most once: Dispose clears the delegate, so a second Dispose does
            /// nothing.
            /// </summary>
            public void Dispose() { _undo?.Invoke(); _undo = null; }
        }
    }

    // The rest the plug-in starts: spawn grace, hunger, run fatigue, regeneration by power, skill
    // strength and smart skills, day length, auto equip, fast teleport, plant anything, echo bosses,
    // the cave leak guard, the optimizer (with live objects), the frame governor and the HD texture limit, the skill tree
    // freeze, weapon styles, shield combat, archer homing, frameless portals and the portal switch,
    // clearing the ground, loot away from the hotbar, spawn health, login fill, Stone Sense.
    public class RestTests
    {
        /// <summary>
        /// Every test reaches the local player through here, after the mod has started. All tests
        /// share this one player, so each puts back what it changes.
        /// </summary>
        static Player Me { get { Mod.Start(); return Player.m_localPlayer; } }

        [Fact]
        public void OverweightIsIgnoredOnlyForTheGraceAfterACharacterEntersTheWorld()
        {
            Player me = Me;
            // A second Player object plays a character that has just entered the world, while the
            // regular player plays one that has been in for long.
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"));
            Player fresh = go.GetComponent<Player>();
            // The real player's carry limit is saved here because the last check overwrites it.
            float carry = me.m_maxCarryWeight;
            try
            {
                // A new character in the world: over its weight, but not encumbered while the grace lasts.
                Player.m_localPlayer = fresh;
                // A carry limit of -1 makes any load overweight, so IsEncumbered answers only from
                // the grace rule.
                fresh.m_maxCarryWeight = -1f;
                using (Rest.Setting("Difficulty", "SpawnGraceSeconds", 120f)) Assert.False(fresh.IsEncumbered());
                // The grace length alone is not enough: with the separate SpawnGraceEnabled switch
                // off, encumbrance returns even inside the 120 seconds.
                using (Rest.Setting("Difficulty", "SpawnGraceSeconds", 120f))
                using (Rest.Setting("Difficulty", "SpawnGraceEnabled", false)) Assert.True(fresh.IsEncumbered());
                // The grace is over.
                using (Rest.Setting("Difficulty", "SpawnGraceSeconds", 0f)) Assert.True(fresh.IsEncumbered());
                // Another player than the local one gets no grace.
                me.m_maxCarryWeight = -1f;
                // The real player is no longer m_localPlayer at this point, so it is over its
                // limit with the same 120-second setting and still encumbered.
                using (Rest.Setting("Difficulty", "SpawnGraceSeconds", 120f)) Assert.True(me.IsEncumbered());
            }
            finally
            {
                // The real player becomes the local one again before anything else, since every
                // later test reaches it through Player.m_localPlayer.
                Player.m_localPlayer = me;
                me.m_maxCarryWeight = carry;
                UnityEngine.Object.Destroy(go);
                // Unity carries out Destroy at the end of the frame, so one frame passes before
                // the next test can run.
                Rest.Run(1);
            }
        }

        [Fact]
        public void HungerWeakensTheUnfedPlayerAndFoodCanLastLonger()
        {
            Player me = Me;
            // The base stamina regen and the walk and run speeds are saved to prove that switching
            // hunger off gives back exactly these values.
            float regen = me.m_staminaRegen, walk = me.m_walkSpeed, run = me.m_runSpeed;
            // Hunger.Level is a static field read by reflection each time the lambda is called, so
            // every call sees the live value.
            Func<float> level = () => Rest.Get<float>("Hunger", "Level");
            using (Rest.Setting("Hunger", "MinutesToStarving", 1f))
            using (Rest.Setting("Hunger", "MaxPenalty", 0.5f))
            {
                using (Rest.Setting("Hunger", "Hunger", true))
                {
                    Rest.Run(600);   // ten seconds with no food of a minute to starving
                    float l = level();
                    // Ten seconds of a one-minute starving time is 10 / 60 ≈ 0.167, so the level
                    // is checked within 0.15 to 0.18 to allow for frame timing.
                    Assert.InRange(l, 0.15f, 0.18f);
                    // With MaxPenalty 0.5 the regen scales by 1 − 0.5 × level, about 0.917 at
                    // 0.167. The speeds lose a tenth of the level, keeping about 98.3%.
                    Assert.Equal(regen * (1f - 0.5f * l), me.m_staminaRegen, 3);
                    Assert.Equal(walk * (1f - 0.1f * l), me.m_walkSpeed, 3);
                    Assert.Equal(run * (1f - 0.1f * l), me.m_runSpeed, 3);
                    // DamageFactor is static and takes no arguments, so it reads the current level
                    // itself: 1 − 0.15 × 0.167 ≈ 0.975.
                    Assert.Equal(1f - 0.15f * l, (float)AccessTools.Method(Rest.Type("Hunger"), "DamageFactor").Invoke(null, null), 3);
                    // Fed, the meter goes down again; once the meal has run out, it rises.
                    Player.Food meal = Eat(me);
                    // One second after eating, the level must already read lower than the starving
                    // value.
                    Rest.Run(60);
                    float fed = level();
                    Assert.True(fed < l);
                    // With half a second left, the meal expires within the next 32 frames, half a
                    // second plus a margin. After that the food list must be empty.
                    meal.m_time = 0.5f;   // its last half second
                    Rest.Run(32);
                    Assert.Empty(me.GetFoods());
                    fed = level();
                    // Half a second with no food must raise the level again.
                    Rest.Run(30);
                    Assert.True(level() > fed);
                }
                // Switched off: the player's own stats come back.
                Rest.Run(2);
                // Two frames after the Hunger switch scope ends, the level reads 0 and the three
                // stats equal the saved base values, so the plug-in restores them rather than
                // leaving them scaled.
                Assert.Equal(0f, level());
                Assert.Equal((regen, walk, run), (me.m_staminaRegen, me.m_walkSpeed, me.m_runSpeed));
            }

            // Long food: the catalog's food lasts the multiplier times as long, once.
            float burn = ObjectDB.instance.GetItemPrefab("Raspberries").GetComponent<ItemDrop>().m_itemData.m_shared.m_foodBurnTime;
            using (Rest.Setting("Hunger", "LongFood", true))
            using (Rest.Setting("Hunger", "FoodMultiplier", 6f))
            {
                // ObjectDB.Awake runs twice. The meal time must still be six times the burn time,
                // not 36 times, so the multiplier is applied to the catalog once.
                Mod.Printed(() => ObjectDB.instance.Awake());
                Mod.Printed(() => ObjectDB.instance.Awake());
                // A positive burn time keeps the next comparison from passing trivially as 0 = 0.
                Assert.True(burn > 0f);
                Player.Food meal = Eat(me);
                Assert.Equal(burn * 6f, meal.m_time);
                // the tooltip shows the new time
                Assert.Contains("Duration: " + Mathf.CeilToInt(burn * 6f / 60f) + "m", meal.m_item.GetTooltip());
                // A time of zero lets the meal run out in the next frame, so it does not carry
                // into later tests.
                meal.m_time = 0f;
                Rest.Run(1);
            }
        }

        // A raspberry from the bag eaten as the player uses it; the meal it gives.
        static Player.Food Eat(Player me)
        {
            // Adds one raspberry and uses it as the player would. The berry must be gone from the
            // bag. Assert.Single both checks that exactly one food is active and returns it, so a
            // meal already eaten makes the helper fail.
            ItemDrop.ItemData berry = me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Raspberries"), 1);
            me.UseItem(null, berry, false);
            Assert.False(me.GetInventory().ContainsItem(berry));
            return Assert.Single(me.GetFoods());
        }

        [Fact]
        public void RunningFartherCostsMoreStaminaUntilTheRunnerRests()
        {
            Player me = Me;
            // The start position is saved because every sample moves the player another 60 metres
            // along x.
            Vector3 home = me.transform.position;
            // Runs one metre a frame for a second and returns the stamina it cost.
            Func<float> runASecond = () =>
            {
                // Each sample starts at full stamina, so its cost is the maximum minus what is
                // left.
                me.m_stamina = me.m_maxStamina;
                me.m_run = true;
                Vector3 from = me.transform.position;
                try
                {
                    // The player is placed one metre further each frame for sixty frames. Each
                    // frame's fatigue is figured on the distance run so far, 1, 2 … 60 metres,
                    // which sums to 1830.
                    for (int i = 1; i <= 60; i++) { me.transform.position = from + new Vector3(i, 0f, 0f); Rest.Run(1); }
                }
                finally { me.m_run = false; }
                return me.m_maxStamina - me.m_stamina;
            };
            try
            {
                // Its own switch, [Difficulty] RunFatigueEnabled.
                ConfigEntry<bool> on = Rest.Get<ConfigEntry<bool>>("RunFatigue", "Enabled");
                bool was = on.Value;
                on.Value = true;
                using (new Rest.Undo(() => on.Value = was))
                using (Rest.Setting("Difficulty", "MetersToFullFatigue", 400f))
                using (Rest.Setting("Difficulty", "MaxExtraDrain", 2f))
                {
                    // 150 frames, two and a half seconds, with no running count as a rest before
                    // the first sample.
                    Rest.Run(150);   // rested
                    // 1 + 2 + ... + 60 metres of 400, twice the run drain of 10 a second, 1/60 s a frame
                    float first = runASecond();
                    // The expected cost is 1830 / 400 = 4.575 units of full fatigue, times twice
                    // the run drain of 10 a second, over 60 frames: 4.575 × 20 / 60 ≈ 1.525
                    // stamina, checked to one decimal.
                    Assert.Equal(1830f / 400f * 20f / 60f, first, 1);
                    // Running on without a rest costs more for the same second.
                    Assert.True(runASecond() > first * 2f);
                    // A rest of two seconds starts the count again.
                    Rest.Run(130);
                    // After 130 frames of rest the count starts again, so the same second costs
                    // the same as the first.
                    Assert.Equal(first, runASecond(), 1);
                    Rest.Run(130);
                    on.Value = false;
                    // With the switch off the sample reads exactly 0, so the whole measured cost
                    // in this setup comes from run fatigue.
                    Assert.Equal(0f, runASecond());
                }
            }
            finally { me.transform.position = home; Rest.Run(130); }
        }

        [Fact]
        public void OwnRegenerationGrowsWithPowerUpToItsCap()
        {
            Player me = Me;
            // Runs the status-effect stamina modifier on a multiplier of 1, so the result is the
            // total factor applied.
            Func<SEMan, float> stamina = s => { float r = 1f; s.ModifyStaminaRegen(ref r); return r; };
            // Power scaling off with a fallback power of 1 fixes the power the regen bonus is
            // based on.
            using (Rest.Setting("Difficulty", "PowerScalingOn", false))
            using (Rest.Setting("Difficulty", "FallbackPower", 1f))
            {
                float plain;
                using (Rest.Setting("PowerRegen", "Enabled", false)) plain = stamina(me.GetSEMan());
                // With power fixed at 1, a rate of 1 doubles the plain factor and a rate of 0
                // leaves it unchanged. The default rate gives the 1.5 checked here.
                Assert.Equal(plain * 1.5f, stamina(me.GetSEMan()), 4);
                using (Rest.Setting("PowerRegen", "StaminaPerPower", 1f)) Assert.Equal(plain * 2f, stamina(me.GetSEMan()), 4);
                using (Rest.Setting("PowerRegen", "StaminaPerPower", 0f)) Assert.Equal(plain, stamina(me.GetSEMan()), 4);
                // Someone else's regeneration is the game's.
                Character other = Rest.Spawn("Boar", me.transform.position + new Vector3(5f, 0f, 0f));
                // The boar's SEMan returns exactly 1, so the bonus is tied to the player only.
                try { Assert.Equal(1f, stamina(other.GetSEMan())); }
                finally { UnityEngine.Object.Destroy(other.gameObject); }
            }
        }

        [Fact]
        public void MissingHealthIsToppedUpByTwoASecond()
        {
            Player me = Me;
            // A player killed by an earlier test is respawned first so its health can be set and
            // topped up.
            if (me.IsDead()) me.OnSpawned(false);
            float was = me.GetHealth();
            try
            {
                me.SetHealth(me.GetMaxHealth() - 5f);
                Rest.Run(60);   // a second of the player's Update
                // Five below the maximum, one second at 2 a second leaves it 3 below, checked to
                // one decimal.
                Assert.Equal(me.GetMaxHealth() - 3f, me.GetHealth(), 1);
            }
            finally { me.SetHealth(was); }
        }

        [Fact]
        public void SkillsGiveTheirFullEffectSoonerAndLaggingSkillsLearnFaster()
        {
            Player me = Me;
            Skills skills = me.GetSkills();
            // GetSkillLevel runs before the search so the skill has gone through the game's lookup
            // once; First throws if the list still has no entry for it.
            Func<Skills.SkillType, Skills.Skill> skill = t => { skills.GetSkillLevel(t); return skills.GetSkillList().First(s => s.m_info.m_skill == t); };
            // The three levels are saved and written back in the finally block, since the tests
            // overwrite them.
            float clubs = skill(Skills.SkillType.Clubs).m_level, polearms = skill(Skills.SkillType.Polearms).m_level, swim = skill(Skills.SkillType.Swim).m_level;
            try
            {
                // Clubs and Swim at 80 are the best skills. Polearms at 20 lags 60 levels behind
                // them, which drives both the mastery and the catch-up checks.
                skill(Skills.SkillType.Clubs).m_level = 80f;
                skill(Skills.SkillType.Polearms).m_level = 20f;
                skill(Skills.SkillType.Swim).m_level = 80f;
                using (Rest.Setting("SkillStrength", "Mastery", 0.5f))
                {
                    Assert.Equal(0.3f, skills.GetSkillFactor(Skills.SkillType.Polearms), 4);   // 20 / 100 x 1.5
                    Assert.Equal(1f, skills.GetSkillFactor(Skills.SkillType.Clubs), 4);   // 1.2, at most all of it
                    // The exclude list is matched after trimming and without regard to case: '
                    // polearms ' still excludes Polearms, and the unknown name Nothing is skipped.
                    // The factor falls back to the game's 20 / 100 = 0.2.
                    using (Rest.Setting("SkillStrength", "Exclude", " polearms ,Nothing"))
                        Assert.Equal(0.2f, skills.GetSkillFactor(Skills.SkillType.Polearms), 4);
                }
                Rest.Run(130);   // the best skill is looked up again
                using (Rest.Setting("SmartSkills", "CatchUpPer10", 0.5f))
                using (Rest.Setting("SmartSkills", "MaxCatchUp", 5f))
                using (Rest.Setting("SmartSkills", "BodyMultiplier", 3f))
                {
                    // 60 levels behind the best: four times as fast. A body skill at the top: its body bonus.
                    Func<Skills.SkillType, float> gain = t => { float a = skill(t).m_accumulator; skills.RaiseSkill(t, 1f); return skill(t).m_accumulator - a; };
                    // Catch-up adds CatchUpPer10 for each ten levels behind the best: 60 behind
                    // gives 6 × 0.5 = 3 extra, so one raw point becomes 4.
                    Assert.Equal(4f, gain(Skills.SkillType.Polearms), 4);
                    // Swim is at the top, so it gets no catch-up, but as a body skill
                    // BodyMultiplier 3 gives 3.
                    Assert.Equal(3f, gain(Skills.SkillType.Swim), 4);
                    // Clubs is at the top and is no body skill, so it gains exactly the raw 1.
                    Assert.Equal(1f, gain(Skills.SkillType.Clubs), 4);
                    // MaxCatchUp 2 caps the factor of 4 at 2.
                    using (Rest.Setting("SmartSkills", "MaxCatchUp", 2f)) Assert.Equal(2f, gain(Skills.SkillType.Polearms), 4);
                    // With smart skills disabled, the gain is the game's own 1.
                    using (Rest.Setting("SmartSkills", "Enabled", false)) Assert.Equal(1f, gain(Skills.SkillType.Polearms), 4);
                }
            }
            finally
            {
                skill(Skills.SkillType.Clubs).m_level = clubs;
                skill(Skills.SkillType.Polearms).m_level = polearms;
                skill(Skills.SkillType.Swim).m_level = swim;
            }
        }

        [Fact]
        public void TheSkillsWindowTellsWhatEachSkillGivesNow()
        {
            Player me = Me;
            Skills skills = me.GetSkills();
            skills.GetSkillLevel(Skills.SkillType.Polearms);
            Skills.Skill polearms = skills.GetSkillList().First(s => s.m_info.m_skill == Skills.SkillType.Polearms);
            float level = polearms.m_level;
            SkillsDialog dialog = InventoryGui.instance.m_skillsDialog;
            try
            {
                polearms.m_level = 20f;
                using (Rest.Setting("SkillStrength", "Mastery", 0.5f))
                using (Rest.Setting("SkillStrength", "DamageAt100", 0.2f))
                {
                    // Clicking the Skills button on the inventory panel opens the dialog, which
                    // fills in each skill's tooltip text.
                    InventoryGui.instance.m_player.Find("Skills").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
                    // The row is found by its name text, which here is the untranslated key
                    // $skill_polearms; Single requires exactly one such row.
                    string tip = dialog.GetComponentsInChildren<UITooltip>().Single(t => t.transform.Find("name").GetComponent<UnityEngine.UI.Text>().text == "$skill_polearms").m_text;
                    // 0.3 is 20 / 100 × 1.5, and full effect needs 100 / 1.5 ≈ 66.7, shown rounded
                    // as 67. The game's own figure is the plain 0.2.
                    Assert.Contains(string.Format("Stronger skills: {0:P0} of its full effect (the game: {1:P0}); full effect at level 67.", 0.3f, 0.2f), tip);
                    // Extra damage grows with level up to DamageAt100: 0.2 × 20 / 100 = 0.04,
                    // shown with P0 as a whole percent.
                    Assert.Contains(string.Format("Hits {0:P0} harder (up to +{1:P0} at level 100).", 0.04f, 0.2f), tip);
                }
            }
            finally { polearms.m_level = level; dialog.gameObject.SetActive(false); }
        }

        [Fact]
        public void LongDaysSetTheGameDayLengthAndGiveTheGamesBack()
        {
            Mod.Start();
            // The game's own day length is saved to check that it returns once LongDays is off.
            long game = EnvMan.instance.m_dayLengthSec;
            using (Rest.Setting("WorldTime", "DayLengthHours", 8f))
            {
                using (Rest.Setting("WorldTime", "LongDays", true))
                {
                    // Eight hours are 8 × 3600 = 28 800 seconds.
                    Assert.Equal(8L * 3600L, EnvMan.instance.m_dayLengthSec);
                    // A request for 100 hours is held to 48 hours, 172 800 seconds.
                    using (Rest.Setting("WorldTime", "DayLengthHours", 100f)) Assert.Equal(48L * 3600L, EnvMan.instance.m_dayLengthSec);
                }
                // Once LongDays is off, the game's saved length is back even though DayLengthHours
                // is still 8.
                Assert.Equal(game, EnvMan.instance.m_dayLengthSec);
            }
        }

        [Fact]
        public void WornGearGoesBackOnButWhatThePlayerTakesOffStaysOff()
        {
            Player me = Me;
            Inventory inv = me.GetInventory();
            ItemDrop.ItemData helmet = inv.AddItem(ObjectDB.instance.GetItemPrefab("HelmetBronze"), 1);
            try
            {
                me.EquipItem(helmet, true);
                // Taken off with the body at a death: it goes back on once the game has respawned the player.
                var blow = new HitData();
                blow.m_damage.m_blunt = 1e6f;
                // A blunt blow of a million kills the player, and the helmet leaves the body with
                // the death.
                me.Damage(blow);
                Assert.Null(me.m_helmetItem);
                DungeonTests.Revive(me);
                // One second after the respawn, the very same helmet object is worn again.
                Rest.Run(60);
                Assert.Same(helmet, me.m_helmetItem);
                // Taken off by the game (it broke, or the body was looted): it goes back on once usable.
                helmet.m_shared.m_useDurability = true;
                helmet.m_durability = 0f;
                me.UnequipItem(helmet, false);
                Rest.Run(60);
                // A broken helmet taken off stays off while its durability is 0, and goes back on
                // once it has 10.
                Assert.Null(me.m_helmetItem);
                helmet.m_durability = 10f;
                Rest.Run(60);
                Assert.Same(helmet, me.m_helmetItem);
                // Taken off by the player: it stays off.
                me.UseItem(inv, helmet, true);
                Assert.Null(me.m_helmetItem);
                Rest.Run(60);
                Assert.Null(me.m_helmetItem);
            }
            finally
            {
                // m_useDurability is reset on the shared data because the test turned it on there.
                // The helmet is unequipped only if still worn, then removed from the bag.
                helmet.m_shared.m_useDurability = false;
                if (helmet.m_equipped) me.UnequipItem(helmet, false);
                inv.RemoveItem(helmet);
            }
        }

        [Fact]
        public void TeleportWaitStartsLaterButIsNeverPushedBack()
        {
            Player me = Me;
            Vector3 home = me.transform.position;
            try
            {
                using (Rest.Setting("Teleport", "SkipSeconds", 1.6f))
                {
                    // With SkipSeconds 1.6, the teleport timer starts at 1.6 instead of the game's
                    // own start.
                    Assert.True(me.TeleportTo(home + Vector3.right, Quaternion.identity, true));
                    Assert.Equal(1.6f, me.m_teleportTimer);
                    Rest.Run(30);   // there
                    Assert.False(me.IsTeleporting());
                    // A timer already at 1.8, past the 1.6 skip, is kept. Starting a new teleport
                    // never lowers it.
                    me.m_teleportTimer = 1.8f;
                    Assert.True(me.TeleportTo(home, Quaternion.identity, true));
                    Assert.Equal(1.8f, me.m_teleportTimer);
                    Rest.Run(30);
                    // One asked for while another is under way is refused: it has no wait to shorten.
                    using (Rest.Setting("Teleport", "SkipSeconds", 1f)) Assert.True(me.TeleportTo(home + Vector3.right, Quaternion.identity, true));
                    // A second request during a running teleport is refused, and the timer keeps
                    // the 1 from the first.
                    Assert.False(me.TeleportTo(home, Quaternion.identity, true));
                    Assert.Equal(1f, me.m_teleportTimer);
                }
            }
            finally
            {
                // Waits up to 130 frames for a teleport still under way before setting the player
                // home, so a late arrival cannot move it again.
                for (int i = 0; i < 130 && me.IsTeleporting(); i++) Rest.Run(1);
                me.transform.position = home;
            }
        }

        [Fact]
        public void CultivatorPlantsWildBushesAndSaplingsOfTreesThatHaveNone()
        {
            Mod.Start();
            // The cultivator's build table is read from the item prefab's shared data; the pieces
            // it lists are what the player can plant.
            var table = ObjectDB.instance.GetItemPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            GameObject bush = table.m_pieces.Single(p => p.name == "RaspberryBush");
            Piece.Requirement cost = bush.GetComponent<Piece>().m_resources.Single();
            // The raspberry bush has exactly one requirement: 5 raspberries.
            Assert.Equal(("Raspberries", 5), (cost.m_resItem.name, cost.m_amount));
            GameObject sapling = table.m_pieces.Single(p => p.name == "ED_Sapling_Birch1_aut");
            // The added sapling grows into the Birch1_aut prefab and nothing else.
            Assert.Same(ZNetScene.instance.GetPrefab("Birch1_aut"), sapling.GetComponent<Plant>().m_grownPrefabs.Single());
            cost = sapling.GetComponent<Piece>().m_resources.Single();
            Assert.Equal(("Wood", 2), (cost.m_resItem.name, cost.m_amount));
            // The sapling is registered in ZNetScene under its own name as the same object, so it
            // can be placed and loaded like the game's prefabs.
            Assert.Same(sapling, ZNetScene.instance.GetPrefab("ED_Sapling_Birch1_aut"));
            // Beech has the game's own sapling, and a tree the game lacks gets none.
            Assert.DoesNotContain(table.m_pieces, p => p.name == "ED_Sapling_Beech1" || p.name == "ED_Sapling_SwampTree1");
            // The scene loading again adds nothing twice; every plant grows in any biome.
            Mod.Printed(() => { ZNetScene.instance.Awake(); ObjectDB.instance.Awake(); });
            // After ZNetScene and ObjectDB wake again, each added piece is listed once.
            Assert.Single(table.m_pieces, p => p.name == "ED_Sapling_Birch1_aut");
            Assert.Single(table.m_pieces, p => p.name == "RaspberryBush");
            var plant = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Beech_Sapling")).GetComponent<Plant>();
            // All biome flags are ORed together, and the sapling's m_biome must equal that full
            // mask.
            try { Assert.Equal(Enum.GetValues(typeof(Heightmap.Biome)).Cast<int>().Aggregate(0, (a, b) => a | b), (int)plant.m_biome); }
            finally { UnityEngine.Object.Destroy(plant.gameObject); }
        }
        /// <summary>
        /// Player custom-data key for the Eikthyr echo state. The tests read its value: it starts
        /// with r once reforming and is e after the echo fell.
        /// </summary>
        const string EchoState = "eternal_echo_defeated_eikthyr";

        /// <summary>The world's Eikthyr come as an echo: its echo name on it as it wakes.</summary>
        static Character Echo(Vector3 at)
        {
            Character c = Rest.Spawn("Eikthyr", at);
            // The ed_echo value on the creature's ZDO marks it as an echo, and its hover name then
            // reads that text.
            c.GetComponent<ZNetView>().GetZDO().Set("ed_echo", "Echo of Eikthyr");
            return c;
        }

        /// <summary>Eikthyr beaten, with no days to wait: it begins at once to reform as an echo.</summary>
        static void EikthyrReforms(Player me)
        {
            // DelayDays 0 removes the wait. Key and state are cleared and 70 frames pass so the
            // plug-in sees Eikthyr unbeaten. Then the key is set, and 70 more frames let it start
            // the reforming. The feature looks about once a second, so each step waits a little
            // longer.
            using (Rest.Setting("Factions", "DelayDays", 0))
            {
                ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
                me.m_customData.Remove(EchoState);
                Rest.Run(70);
                ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
                Rest.Run(70);
            }
        }

        /// <summary>The echo, what it dropped, Eikthyr's world key and the player's echo state and count gone.</summary>
        static void EchoGone(Player me, Character echo)
        {
            // Clears the world key, the echo state and the fall count, then the echo and whatever
            // dropped around the spot 8 metres out. The last frame lets the destroys take effect.
            ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
            me.m_customData.Remove(EchoState);
            me.m_customData.Remove("eternal_echo_n_defeated_eikthyr");
            if (echo != null) UnityEngine.Object.Destroy(echo.gameObject);
            Rest.ClearDeaths(me.transform.position + new Vector3(8f, 0f, 0f));
            Rest.Run(1);
        }

        [Fact]
        public void BeatenBossReformsAsAnEchoThatIsFasterAndDropsNoKeys()
        {
            Player me = Me;
            ZoneSystem zs = ZoneSystem.instance;
            Character c = null;
            try
            {
                using (Rest.Setting("Factions", "DelayDays", 0))
                {
                    zs.RemoveGlobalKey("defeated_eikthyr");
                    me.m_customData.Remove(EchoState);
                    Rest.Run(70);
                    // After 70 frames with Eikthyr unbeaten, the plug-in has stored
                    // eternal_echo_baseline and no echo state.
                    Assert.True(me.m_customData.ContainsKey("eternal_echo_baseline"));
                    Assert.False(me.m_customData.ContainsKey(EchoState));
                    // The boss falls: with no days to wait it begins to reform at once.
                    zs.SetGlobalKey("defeated_eikthyr");
                    Rest.Run(70);
                    Assert.StartsWith("r", me.m_customData[EchoState]);
                }

                // An echo (its name on the boss): its name shows, it runs at echo speed, and drops its trophy but no world key.
                c = Echo(me.transform.position + new Vector3(8f, 0f, 0f));
                // The run speed is taken before EchoSpeed changes so the factor can be checked.
                float speed = c.m_runSpeed;
                Assert.Equal("Echo of Eikthyr", c.GetHoverName());
                // The drop list keeps the trophy but leaves out HardAntler.
                var list = c.GetComponent<CharacterDrop>().GenerateDropList();
                Assert.DoesNotContain(list, kv => kv.Key.name == "HardAntler");
                Assert.Contains(list, kv => kv.Key.name == "TrophyEikthyr");
                // EchoSpeed 3 for 70 frames gives the next look time to apply it. The speed is
                // checked after the scope ended, so the change stays on the creature.
                using (Rest.Setting("Factions", "EchoSpeed", 3f)) Rest.Run(70);
                Assert.Equal(speed * 3f, c.m_runSpeed, 3);
            }
            finally { EchoGone(me, c); }
        }

        [Fact]
        public void AnEchoThatFallsIsCountedAndIsThenFreeToRaise()
        {
            Player me = Me;
            Character echo = null;
            try
            {
                EikthyrReforms(me);
                echo = Echo(me.transform.position + new Vector3(8f, 0f, 0f));
                Rest.Run(70);
                // it falls just after a look: by the next, a second later, it is gone from the world
                Traverse.Create(Rest.Type("EchoBosses")).Field("_acc").SetValue(0f);
                echo.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 1e6f } });
                Rest.Run(70);
                // One interval later the fall count reads 1 and the state reads e.
                Assert.Equal("1", me.m_customData["eternal_echo_n_defeated_eikthyr"]);
                Assert.Equal("e", me.m_customData[EchoState]);
            }
            finally { EchoGone(me, echo); }
        }

        [Fact]
        public void CreaturesLeftInTheSkyOrComeOutOfACaveAreClearedAroundThePlayer()
        {
            Player me = Me;
            Vector3 here = me.transform.position;
            // One boar is placed 1500 metres up, one tagged as a cave creature beside the player,
            // and one wild boar on the other side as the control.
            Character sky = Rest.Spawn("Boar", new Vector3(here.x + 20f, 1500f, here.z));
            Character tagged = Rest.Spawn("Boar", here + new Vector3(6f, 0f, 0f));
            Character wild = Rest.Spawn("Boar", here + new Vector3(-6f, 0f, 0f));
            try
            {
                // The EternalCaveCreature value on the ZDO is what marks the tagged boar.
                tagged.GetComponent<ZNetView>().GetZDO().Set("EternalCaveCreature", 1);
                Rest.Run(320);   // it looks every five seconds
                // Unity's overloaded == reports a destroyed object as null. The comparisons check
                // whether the objects are gone while the C# references still exist.
                Assert.True(sky == null);
                Assert.True(tagged == null);
                Assert.False(wild == null);
            }
            finally
            {
                // The overloaded != skips boars already destroyed by the clearing.
                foreach (Character c in new[] { sky, tagged, wild }) if (c != null) UnityEngine.Object.Destroy(c.gameObject);
            }
        }

        [Fact]
        public void OptimizerDimsFarFiresAndPutsThemBackWhenSwitchedOff()
        {
            Mod.Start();
            // Distances are measured from the camera, so the fires are placed along x from its
            // position.
            Vector3 eye = GameCamera.instance.transform.position;
            Func<float, GameObject> fire = d =>
            {
                // Each fire pit gets a light with soft shadows and a playing particle system, so
                // the dimming shows on both.
                GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("fire_pit"), eye + new Vector3(d, 0f, 0f), Quaternion.identity);
                var light = new GameObject("light").AddComponent<Light>();
                light.shadows = LightShadows.Soft;
                light.transform.SetParent(go.transform, false);
                new GameObject("smoke").AddComponent<ParticleSystem>().transform.SetParent(go.transform, false);
                go.GetComponentInChildren<ParticleSystem>(true).Play();
                return go;
            };
            // The far fire at 100 metres lies past both the 40-metre shadow limit and the 60-metre
            // particle limit; the near one at 5 metres lies inside both.
            GameObject far = fire(100f), near = fire(5f);
            try
            {
                using (Rest.Setting("Performance", "OptimizerSafeOnly", false))
                using (Rest.Setting("Performance", "OptimizerShadowMetres", 40f))
                using (Rest.Setting("Performance", "OptimizerParticleMetres", 60f))
                using (Rest.Setting("Performance", "OptimizerMode", Rest.Type("Optimizer").GetNestedType("PerfMode", System.Reflection.BindingFlags.NonPublic).GetField("Balanced").GetValue(null)))
                {
                    // Forty frames give the optimizer time for its pass over the scene.
                    Rest.Run(40);
                    Assert.Equal(LightShadows.None, far.GetComponentInChildren<Light>().shadows);
                    Assert.False(far.GetComponentInChildren<ParticleSystem>().isPlaying);
                    Assert.Equal(LightShadows.Soft, near.GetComponentInChildren<Light>().shadows);
                    Assert.True(near.GetComponentInChildren<ParticleSystem>().isPlaying);
                    // The far fire's shadows and particles are back as soon as the switch goes
                    // off, without a frame passing.
                    using (Rest.Setting("Performance", "Optimizer", false))
                    {
                        Assert.Equal(LightShadows.Soft, far.GetComponentInChildren<Light>().shadows);
                        Assert.True(far.GetComponentInChildren<ParticleSystem>().isPlaying);
                    }
                }
            }
            finally { UnityEngine.Object.Destroy(far); UnityEngine.Object.Destroy(near); Rest.Run(1); }
        }

        [Fact]
        public void GovernorAppliesThePlayersFrameCapAndVsyncAndGivesBackTheGames()
        {
            Mod.Start();
            // The game's vsync count is saved, and the setting asks for the opposite, so a change
            // is visible either way.
            int vsync = QualitySettings.vSyncCount;
            using (Rest.Setting("Performance", "FrameCap", 30))
            using (Rest.Setting("Performance", "VSync", vsync == 0 ? "On" : "Off"))
            {
                Rest.Run(130);   // looked at every two seconds
                Assert.Equal(30, Application.targetFrameRate);
                // VSync On reads as a count of 1, Off as 0.
                Assert.Equal(vsync == 0 ? 1 : 0, QualitySettings.vSyncCount);
            }
            Rest.Run(130);
            // After the scopes end and one more look, the frame rate goes back to -1 and vsync to
            // the saved count.
            Assert.Equal(-1, Application.targetFrameRate);
            Assert.Equal(vsync, QualitySettings.vSyncCount);
        }

        [Fact]
        public void HdTextureOverTheLimitLoadsSmallerAndIsCounted()
        {
            Mod.Start();
            // the HD texture mod's bundle: a 1024 texture and a 256 one
            var replacer = new NS_HDValheimTextures.TextureReplacer();
            int loaded;
            using (Rest.Setting("Performance", "HDTexturesMaxSize", 512))
                loaded = replacer.LoadBundle(new NS_HDValheimTextures.TextureReplacer.Bundle());
            Assert.Equal(512, replacer.m_Textures["big"].width);
            Assert.Equal(256, replacer.m_Textures["small"].width);
            Assert.Equal(2, loaded);
        }

        [Fact]
        public void HdTerrainArraysOverTheLimitAreReplacedBySmallerOnes()
        {
            Mod.Start();
            // The four terrain arrays, diffuse and normal at full size and at LOD, are checked
            // together.
            Texture2DArray[] Arrays() => new[] { ValheimHDTerrain.Mod.DiffuseArray, ValheimHDTerrain.Mod.NormalArray, ValheimHDTerrain.Mod.DiffuseArrayLod, ValheimHDTerrain.Mod.NormalArrayLod };
            // the next world load builds them
            using (Rest.Setting("Performance", "HDTerrainMaxSize", 512)) ValheimHDTerrain.Mod.CreateTerrainArrays();
            try
            {
                // Each array is 512 × 512 with 4 layers and 10 mip levels: 512 halved down to 1 is
                // log2(512) + 1 = 10 levels.
                Assert.All(Arrays(), a => Assert.Equal((512, 512, 4, 10), (a.width, a.height, a.depth, a.mipmapCount)));
            }
            finally { ValheimHDTerrain.Mod.CreateTerrainArrays(); Rest.Run(1); }
        }

        [Fact]
        public void OpenSkillTreeFreezesCreaturesNearbyAndSparesThePlayer()
        {
            Player me = Me;
            // Greylings are placed at 10 and 100 metres. The 40-metre freeze radius covers only
            // the near one.
            Func<float, MonsterAI> monster = d => Rest.Spawn("Greyling", me.transform.position + new Vector3(d, 0f, 0f)).GetComponent<MonsterAI>();
            MonsterAI near = monster(10f), far = monster(100f);
            // Deals 5 blunt through RPC_Damage, puts the health back and returns what was lost. A
            // result of 0 means the player was spared.
            Func<float> hurt = () =>
            {
                float before = me.GetHealth();
                var hit = new HitData();
                hit.m_damage.m_blunt = 5f;
                me.RPC_Damage(0L, hit);
                float lost = before - me.GetHealth();
                me.SetHealth(before);
                return lost;
            };
            try
            {
                using (Rest.Setting("SkillTree", "FreezeRadius", 40f))
                {
                    // Alone, the open tree pauses the game and nothing needs freezing; with others (no pause) it freezes.
                    using (Rest.Setting("EternalSkillTree", "PauseWhileOpen", true))
                    {
                        SkillTreeKey();
                        Assert.True(Game.IsPaused());
                        // With the game paused, the near creature's UpdateAI still returns true,
                        // so nothing was frozen.
                        Assert.True(near.UpdateAI(0.1f));
                        SkillTreeKey();
                        Assert.False(Game.IsPaused());
                    }
                    // PauseWhileOpen is written directly on the entry, not through Setting. The
                    // finally block puts true back.
                    Rest.Config[new BepInEx.Configuration.ConfigDefinition("EternalSkillTree", "PauseWhileOpen")].BoxedValue = false;
                    Assert.True(near.UpdateAI(0.1f));
                    SkillTreeKey();
                    // IsOpen is a static property read by reflection, confirming the tree really
                    // opened.
                    Assert.True((bool)Traverse.Create(Rest.Type("EternalSkillTree")).Property("IsOpen").GetValue());
                    Assert.False(near.UpdateAI(0.1f));
                    // The far greyling, outside the radius, keeps returning true.
                    Assert.True(far.UpdateAI(0.1f));
                    // While the tree is open the player takes no damage, and after closing it
                    // takes some again.
                    Assert.Equal(0f, hurt());
                    SkillTreeKey();
                    Assert.True(near.UpdateAI(0.1f));
                    Assert.True(hurt() > 0f);
                }
            }
            finally
            {
                // The tree is closed if a failed assert left it open, since SkillTreeKey toggles
                // it.
                if ((bool)Traverse.Create(Rest.Type("EternalSkillTree")).Property("IsOpen").GetValue()) SkillTreeKey();
                Rest.Config[new BepInEx.Configuration.ConfigDefinition("EternalSkillTree", "PauseWhileOpen")].BoxedValue = true;
                UnityEngine.Object.Destroy(near.gameObject);
                UnityEngine.Object.Destroy(far.gameObject);
            }
        }

        static void SkillTreeKey()
        {
            // K is held for two frames and released for two, so the key-down and the key-up are
            // seen in separate frames. Each call toggles the tree once.
            Input.SetKey(KeyCode.K, true);
            Rest.Run(2);
            Input.SetKey(KeyCode.K, false);
            Rest.Run(2);
        }
            [Fact]
        public void WeaponsHitLikeWhatTheyAre()
        {
            Player me = Me;
            // A frame passes before the health change so the boar is set up. Its maximum of a
            // million keeps the blows from killing it.
            Character target = Rest.Spawn("Boar", me.transform.position + new Vector3(3f, 0f, 0f));
            Rest.Run(1);
            target.SetMaxHealth(1e6f);
            // One of the player's blows as the target receives it, with or without weapon styles.
            Func<bool, Skills.SkillType, float, float, HitData> blow = (on, skill, blunt, slash) =>
            {
                // Builds a blow from the player with push force 1. Weapon styles are switched only
                // for the RPC_Damage call. The same HitData is returned so what changed on receipt
                // can be read, and the boar is refilled.
                var hit = new HitData { m_skill = skill, m_pushForce = 1f };
                hit.m_damage.m_blunt = blunt;
                hit.m_damage.m_slash = slash;
                hit.SetAttacker(me);
                using (Rest.Setting("WeaponStyles", "Enabled", on)) target.RPC_Damage(0L, hit);
                target.SetHealth(target.GetMaxHealth());
                return hit;
            };
            try
            {
                // A bone-break chance of 0 keeps any random extra out of the comparisons.
                using (Rest.Setting("WeaponStyles", "BoneBreakChance", 0f))
                {
                    // An axe's slash lands at 1.12 times the plain value.
                    Assert.Equal(blow(false, Skills.SkillType.Axes, 0f, 20f).m_damage.m_slash * 1.12f, blow(true, Skills.SkillType.Axes, 0f, 20f).m_damage.m_slash, 3);
                    // A heavy blunt blow gets through armour and staggers and pushes twice as hard.
                    HitData plain = blow(false, Skills.SkillType.Clubs, 30f, 0f), heavy = blow(true, Skills.SkillType.Clubs, 30f, 0f);
                    // A heavy club blow lands at 1.15 times the plain blunt damage.
                    Assert.Equal(plain.m_damage.m_blunt * 1.15f, heavy.m_damage.m_blunt, 3);
                    Assert.Equal((plain.m_staggerMultiplier * 2f, plain.m_pushForce * 2f), (heavy.m_staggerMultiplier, heavy.m_pushForce));
                    // A club blow that is mostly slash is no blunt blow.
                    Assert.Equal(blow(false, Skills.SkillType.Clubs, 5f, 20f).m_damage.m_slash, blow(true, Skills.SkillType.Clubs, 5f, 20f).m_damage.m_slash, 3);
                }
            }
            finally { UnityEngine.Object.Destroy(target.gameObject); }
        }

        [Fact]
        public void ASwordSwingLungesAShortStepForwardAndStops()
        {
            Player me = Me;
            using IDisposable sword = Rest.Wield(me, Inside.Item("SwordBronze"));
            Vector3 from = me.transform.position;
            // The distance moved is projected on the player's forward direction, so sideways drift
            // does not count.
            Func<float> moved = () => Vector3.Dot(me.transform.position - from, me.transform.forward);
            Assert.True(me.StartAttack(null, false));
            Rest.Run(30);
            float step = moved();
            // Half a second into the swing the player has stepped 0.1 to 0.5 metres forward.
            Assert.InRange(step, 0.1f, 0.5f);
            Rest.Run(60);
            // A second later the distance is unchanged to three decimals, so the lunge has
            // stopped.
            Assert.Equal(step, moved(), 3);
        }

        [Fact]
        public void RaisedShieldAlwaysTakesAShareOfPhysicalDamageMostFromTheFront()
        {
            Player me = Me;
            ItemDrop.ItemData shield = Inside.Item("ShieldWood");
            ItemDrop.ItemData left = me.m_leftItem;
            // The Block total from BranchPerks is read by reflection, so the expected shares
            // include whatever the player's tree gives.
            float perks = (float)AccessTools.Method(Rest.Type("BranchPerks"), "Total").Invoke(null, new[] { Enum.Parse(Rest.Type("PerkStat"), "Block") });
            Func<Vector3, HitData> blocked = from =>
            {
                // The hit travels opposite to from, so from = forward is a blow arriving at the
                // player's front.
                var hit = new HitData { m_dir = -from, m_blockable = true };
                hit.m_damage.m_slash = 100f;
                hit.m_damage.m_fire = 10f;
                me.BlockAttack(hit, null);
                return hit;
            };
            try
            {
                // The shield goes in the left hand, blocking is on, and the block timer is large,
                // so the block started long ago.
                me.m_leftItem = shield;
                me.m_blocking = true;
                me.m_blockTimer = 9999f;
                using (Rest.Setting("ShieldCombat", "BlockFloor", 0.5f))
                {
                    HitData front = blocked(me.transform.forward), back = blocked(-me.transform.forward);
                    // The front share is 0.55 plus half the perks, clamped to 0.9. With no perks,
                    // 55 of 100 slash is taken and 45 gets through; from behind the base is 0.3,
                    // so 70 gets through.
                    Assert.Equal(100f * (1f - Mathf.Clamp(0.55f + perks * 0.5f, 0f, 0.9f)), front.m_damage.m_slash, 2);
                    Assert.Equal(100f * (1f - Mathf.Clamp(0.3f + perks * 0.5f, 0f, 0.9f)), back.m_damage.m_slash, 2);
                    // The fire part stays at its full 10; only physical damage is shared.
                    Assert.Equal(10f, front.m_damage.m_fire);
                    using (Rest.Setting("ShieldCombat", "Enabled", false)) Assert.Equal(100f, blocked(me.transform.forward).m_damage.m_slash);
                    me.m_blocking = false;
                    // Without blocking the full 100 arrives even with the feature on.
                    Assert.Equal(100f, blocked(me.transform.forward).m_damage.m_slash);
                }
            }
            finally { me.m_leftItem = left; me.m_blocking = false; }
        }

        [Fact]
        public void AHitFromBehindHurtsMoreThanOneFromTheFront()
        {
            Player me = Me;
            Character boar = Rest.Spawn("Boar", me.transform.position + new Vector3(3f, 0f, 0f));
            // The boar looks toward the player or away and its body turns that way, then the player's blow lands.
            Func<Vector3, float> blow = facing =>
            {
                boar.SetLookDir(facing);
                // Forty frames after the look direction is set, the body has turned.
                Rest.Run(40);
                var hit = new HitData();
                hit.m_damage.m_blunt = 1f;
                hit.SetAttacker(me);
                boar.RPC_Damage(0L, hit);
                boar.SetHealth(boar.GetMaxHealth());
                return hit.m_damage.m_blunt;
            };
            // The boar stands at +x from the player, so Vector3.left faces the player and
            // Vector3.right faces away. The blow from behind is 1.25 times the one from the front.
            try { Assert.Equal(blow(Vector3.left) * 1.25f, blow(Vector3.right), 3); }
            finally { UnityEngine.Object.Destroy(boar.gameObject); }
        }

        [Fact]
        public void ADraugrsArrowSteersTowardThePlayer()
        {
            Player me = Me;
            var archer = (Humanoid)Rest.Spawn("Draugr_Ranged", me.transform.position + new Vector3(20f, 0f, 0f));
            try
            {
                // it takes up its bow, and aims 45 degrees wide of the player
                Rest.Run(1);
                // The direction (-1, 0, 1) points toward the player along -x and 45 degrees off
                // toward +z.
                archer.SetLookDir(new Vector3(-1f, 0f, 1f));
                Projectile arrow = Rest.Shoot(archer);
                // The angle is taken between the arrow's velocity and the line from the arrow to
                // the player's centre.
                Func<float> off = () => Vector3.Angle(Rest.Velocity(arrow), me.GetCenterPoint() - arrow.transform.position);
                Assert.True(off() > 40f);
                Rest.Run(10);
                // Ten frames later the angle is under 30 degrees, having started above 40.
                Assert.True(off() < 30f);
            }
            finally
            {
                Rest.ClearShots();
                UnityEngine.Object.Destroy(archer.gameObject);
            }
        }

        [Fact]
        public void EnemyBoltsSteerTowardThePlayerButRocksFlyStraight()
        {
            Player me = Me;
            Character archer = Rest.Spawn("Skeleton", me.transform.position + new Vector3(20f, 0f, 0f));
            var shots = new System.Collections.Generic.List<Projectile>();
            Vector3 aim = new Vector3(-10f, 0f, 10f);
            // the world's creatures throw no bolts or rocks: these are set off as the game's staffs and trolls would
            Func<string, Projectile> shoot = name =>
            {
                // Bare projectile objects take the game's prefab names. The two shots differ only
                // in name, so the steering tells bolts from rocks by that.
                var p = new GameObject(name).AddComponent<Projectile>();
                p.transform.position = archer.transform.position + Vector3.up;
                // Setup gives each shot the aim as its velocity, from the skeleton as owner.
                p.Setup(archer, aim, 0f, new HitData(), null, null);
                shots.Add(p);
                return p;
            };
            try
            {
                Projectile bolt = shoot("staff_fireball_projectile"), rock = shoot("troll_throw_rock");
                Rest.Run(10);
                // The bolt keeps the speed it started with, |aim| = √200 ≈ 14.14; only its
                // direction turns.
                Assert.Equal(aim.magnitude, Rest.Velocity(bolt).magnitude, 3);
                Assert.True(Vector3.Angle(Rest.Velocity(bolt), me.GetCenterPoint() - bolt.transform.position) < 40f);
                // The rock's velocity equals the aim exactly, so nothing steered it.
                Assert.Equal(aim, Rest.Velocity(rock));
            }
            finally
            {
                foreach (Projectile p in shots) UnityEngine.Object.Destroy(p.gameObject);
                UnityEngine.Object.Destroy(archer.gameObject);
            }
        }

        [Fact]
        public void BuiltPortalShowsNoFrameButKeepsItsSwirlWhileThePortalSystemIsOn()
        {
            Mod.Start();
            // Each portal is placed 12 metres in front of the player's start.
            Func<GameObject> portal = () => UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("portal_wood"), Me.transform.position + new Vector3(0f, 0f, 12f), Quaternion.identity);
            // its frame, and its swirl
            Func<GameObject, string, bool> shown = (go, part) => go.transform.Find(part).GetComponent<Renderer>().enabled;
            GameObject hidden = null, vanilla = null, off = null;
            try
            {
                using (Rest.Setting("Portals", "HideFrame", true))
                {
                    // In Sheet style with HideFrame on, the small_portal renderer is off, but the
                    // blue flames keep showing.
                    using (Rest.Setting("Portals", "Style", "Sheet")) hidden = portal();
                    Assert.False(shown(hidden, "small_portal"));
                    Assert.True(shown(hidden, "_target_found/blue flames"));
                    using (Rest.Setting("Portals", "Style", "Vanilla")) vanilla = portal();
                    // Vanilla style keeps the frame even with HideFrame on.
                    Assert.True(shown(vanilla, "small_portal"));
                }
                // The portal system switch: on (Auto, no other portal mod here), Eternal's portals light up; off, they are the game's.
                Assert.NotNull(hidden.GetComponent(Rest.Type("PortalLit")));
                using (Rest.Setting("Portals", "System", "Off")) off = portal();
                // With System Off, a newly built portal gets no PortalLit.
                Assert.Null(off.GetComponent(Rest.Type("PortalLit")));
            }
            finally { UnityEngine.Object.Destroy(hidden); UnityEngine.Object.Destroy(vanilla); UnityEngine.Object.Destroy(off); Rest.Run(1); }
        }

        [Fact]
        public void BuiltPortalGlowsInItsPrefabsIceBlueNotShiftedAgain()
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("portal_wood");
            GameObject built = UnityEngine.Object.Instantiate(prefab, Me.transform.position + new Vector3(0f, 0f, 12f), Quaternion.identity);
            try
            {
                Rest.Run(2);
                // the game's orange glow turned ice blue on the prefab, and the built portal keeps it
                Color glow = prefab.GetComponent<TeleportWorld>().m_colorTargetfound;
                // More blue than red in the prefab's target-found colour shows the glow was turned
                // ice blue.
                Assert.True(glow.b > glow.r);
                Assert.Equal(glow, built.GetComponent<TeleportWorld>().m_colorTargetfound);
                // A stronger swirl, the effects off a moment (the prefabs back to the game's), then a world loaded
                // again: the prefab's flames take a copy made afresh, not the one made at the old strength.
                Func<Material> flames = () => prefab.transform.Find("_target_found/blue flames").GetComponent<Renderer>().sharedMaterial;
                Action reload = () =>
                {
                    using (Rest.Setting("Portals", "IceBlueEffects", false)) Rest.Run(40);
                    // IceBlueEffects off for 40 frames puts the prefabs back, then
                    // ZNetAwakePostfix is called by reflection with the scene, so the effects are
                    // applied again.
                    AccessTools.Method(Rest.Type("PortalLook"), "ZNetAwakePostfix").Invoke(null, new object[] { ZNetScene.instance });
                };
                // The material is taken at the present strength. After a reload at SwirlStrength
                // 3, the flames must hold a different material object.
                Material old = flames();
                using (Rest.Setting("Portals", "SwirlStrength", 3f))
                {
                    reload();
                    Assert.NotSame(old, flames());
                }
                // A last reload outside the scope rebuilds the flames at the restored strength for
                // the tests that follow.
                reload();
            }
            finally { UnityEngine.Object.Destroy(built); Rest.Run(1); }
        }

        [Fact]
        public void ClearingTheGroundRemovesOnlyTheLooseItemsThisPcOwns()
        {
            Player me = Me;
            // Both stones are dropped one metre in front of the player, so only ownership tells
            // them apart.
            Func<GameObject> drop = () => UnityEngine.Object.Instantiate(ObjectDB.instance.GetItemPrefab("Stone"), me.transform.position + Vector3.forward, Quaternion.identity);
            GameObject mine = drop(), theirs = drop();
            try
            {
                // The second stone's ZDO gets another owner id, so ClearNow must leave it.
                theirs.GetComponent<ZNetView>().GetZDO().SetOwner(12345L);
                int cleared = (int)AccessTools.Method(Rest.Type("WorldClutter"), "ClearNow").Invoke(null, null);
                // ClearNow returns how many items it removed; at least 1, since other items nearby
                // may count too.
                Assert.True(cleared >= 1);
                Assert.True(mine == null);
                Assert.False(theirs == null);
                // With nothing of its own left, it clears nothing.
                Assert.Equal(0, (int)AccessTools.Method(Rest.Type("WorldClutter"), "ClearNow").Invoke(null, null));
            }
            finally { if (theirs != null) UnityEngine.Object.Destroy(theirs); Rest.Run(1); }
        }
            [Fact]
        public void NewLootGoesIntoTheBackpackRowsBeforeTheHotbar()
        {
            Player me = Me;
            Inventory inv = me.GetInventory();
            var added = new System.Collections.Generic.List<ItemDrop.ItemData>();
            // Every item given is recorded so the finally can take it back out of the player's
            // bag.
            Func<Inventory, ItemDrop.ItemData> give = i => { var it = i.AddItem(ObjectDB.instance.GetItemPrefab("SwordBronze"), 1); added.Add(it); return it; };
            // A small 4 × 2 chest inventory checks that other inventories keep filling from the
            // top row.
            var chest = new Inventory("Chest", null, 4, 2);
            try
            {
                Assert.Contains(Enumerable.Range(0, inv.GetWidth()), x => inv.GetItemAt(x, 0) == null);   // room in the hotbar
                using (Rest.Setting("Window", "LootSkipsHotbar", true))
                {
                    // With the setting on, a sword goes to row 1 or below even though the hotbar
                    // has room.
                    Assert.True(give(inv).m_gridPos.y >= 1);
                    Assert.Equal(0, give(chest).m_gridPos.y);   // only the player's own bag
                }
                // With the setting off, the same sword lands in row 0, the hotbar.
                using (Rest.Setting("Window", "LootSkipsHotbar", false)) Assert.Equal(0, give(inv).m_gridPos.y);
            }
            finally { foreach (var it in added) inv.RemoveItem(it); }
        }

        [Fact]
        public void NewCreatureWellBelowFullHealthIsFilledUpOnce()
        {
            Player me = Me;
            Character wild = Rest.Spawn("Boar", me.transform.position + new Vector3(7f, 0f, 0f));
            Character tame = Rest.Spawn("Boar", me.transform.position + new Vector3(-7f, 0f, 0f));
            try
            {
                // The tame boar is tamed and given two frames before its health drops, so the fill
                // sees it as tame.
                tame.SetTamed(true);
                Rest.Run(2);
                foreach (Character c in new[] { wild, tame }) { c.SetMaxHealth(100f); c.SetHealth(20f); }
                // After 160 frames the wild boar is full at 100 while the tame one stays at 20.
                Rest.Run(160);
                Assert.Equal(100f, wild.GetHealth());
                Assert.Equal(20f, tame.GetHealth());
                wild.SetHealth(20f);
                Rest.Run(160);
                // Dropped to 20 again, the wild boar stays at 20: each creature is filled only
                // once.
                Assert.Equal(20f, wild.GetHealth());
            }
            finally { UnityEngine.Object.Destroy(wild.gameObject); UnityEngine.Object.Destroy(tame.gameObject); }
        }

        [Fact]
        public void SpawningFillsTheHealthAndEitrPoolsOnceTheMaximumsSettle()
        {
            Player me = Me;
            float max = me.m_maxEitr, eitr = me.m_eitr, regen = me.m_eitrRegen;
            try
            {
                // no regen: only the fill raises the pools (and health's top-up, 2 a second)
                me.m_eitrRegen = 0f;
                me.m_maxEitr = 40f;
                me.m_eitr = 0f;
                me.SetHealth(1f);
                me.OnSpawned(false);
                Rest.Run(30);
                Assert.Equal(0f, me.GetEitr());   // the maximums may still change
                // Half a second after spawning, eitr is still 0 while health rose only by the
                // top-up: 1 + 2 × 0.5 = 2.
                Assert.Equal(2f, me.GetHealth(), 1);
                Rest.Run(150);
                Assert.Equal(40f, me.GetEitr());
                // 150 frames later both pools are at their maximums.
                Assert.Equal(me.GetMaxHealth(), me.GetHealth());
                using (Rest.Setting("Difficulty", "FullStatsOnLogin", false))
                {
                    me.m_eitr = 0f;
                    me.OnSpawned(false);
                    Rest.Run(180);
                    // With FullStatsOnLogin off, eitr stays at 0 three seconds after spawning.
                    Assert.Equal(0f, me.GetEitr());
                }
            }
            finally { me.m_maxEitr = max; me.m_eitr = eitr; me.m_eitrRegen = regen; }
        }
            [Fact]
        public void HelmetWithOdinsStoneSenseSaysSoWhileItIsTheEnchantedOne()
        {
            Player me = Me;
            // A clone of the prefab's item data gives a helmet whose custom data can be changed
            // freely.
            var helmet = ObjectDB.instance.GetItemPrefab("HelmetBronze").GetComponent<ItemDrop>().m_itemData.Clone();
            string plain = helmet.GetTooltip();
            me.m_customData.TryGetValue("eternal_stonesense", out string had);
            try
            {
                helmet.m_customData["eternal_stonesense"] = "t5mark";
                me.m_customData["eternal_stonesense"] = "t5mark";
                // With the same mark on helmet and player, the tooltip is the plain text plus a
                // newline and the extra lines.
                Assert.StartsWith(plain + "\n", helmet.GetTooltip());
                Assert.Contains("Enchanted by Odin", helmet.GetTooltip());
                // Enchanted again onto another helmet: this one tells that it has passed.
                me.m_customData["eternal_stonesense"] = "othermark";
                // When the player's mark no longer matches the helmet's, the tooltip says the
                // enchantment passed on and no longer claims it.
                Assert.Contains("passed to another helmet", helmet.GetTooltip());
                Assert.DoesNotContain("Enchanted by Odin", helmet.GetTooltip());
            }
            finally
            {
                // The player's mark is put back only if there was one; otherwise the key is
                // removed.
                if (had != null) me.m_customData["eternal_stonesense"] = had;
                else me.m_customData.Remove("eternal_stonesense");
            }
        }
            [Fact]
        public void ProtectionTotemsEachSoakOneHitWhileAnEnemyIsNear()
        {
            Player me = Me;
            // The player's node list is saved so the finally can give it back.
            me.m_customData.TryGetValue("eternal_skilltree_nodes", out string nodes);
            // A troll 10 metres away provides the enemy the totems need nearby.
            Character troll = Rest.Spawn("Troll", me.transform.position + new Vector3(10f, 0f, 0f));
            float health = me.GetHealth();
            // A food with 100000 health lifts the maximum high enough that a totem's share covers
            // a 1000 hit in full.
            var feast = new Player.Food { m_name = "$item_feast", m_health = 100000f, m_time = 3600f };
            Func<float> through = () =>
            {
                var hit = new HitData();
                hit.m_damage.m_blunt = 1000f;
                me.RPC_Damage(0L, hit);
                me.SetHealth(100000f);
                // Each hit's total damage is read after the player received it, then health is
                // refilled to 100000.
                return hit.GetTotalDamage();
            };
            try
            {
                // The Mage's Spirit Tide node, Protection branch.
                me.m_customData["eternal_skilltree_nodes"] = (string.IsNullOrEmpty(nodes) ? "" : nodes + ",") + "0_b52,0_b52a";
                // the maximum health is the player's own plus its food each frame
                me.m_foods.Add(feast);
                me.SetHealth(100000f);
                using (Rest.Setting("GuardianTotems", "Count", 3))
                {
                    // Seventy frames give the totems time to appear before the first hit.
                    Rest.Run(70);
                    // A totem soaks up to a share of the maximum health: all of this hit, three times.
                    Assert.Equal(new[] { 0f, 0f, 0f }, new[] { through(), through(), through() });
                    // The fourth hit goes through in full, so each totem soaked one hit.
                    Assert.Equal(1000f, through());   // all three are down
                }
            }
            finally
            {
                // The player's nodes are put back, the troll removed and the feast timed out, and
                // health restored. The last 70 frames let the totems go before the next test.
                if (nodes != null) me.m_customData["eternal_skilltree_nodes"] = nodes;
                else me.m_customData.Remove("eternal_skilltree_nodes");
                UnityEngine.Object.Destroy(troll.gameObject);
                feast.m_time = 0f;   // it runs out
                Rest.Run(1);
                me.SetHealth(health);
                Rest.Run(70);
            }
        }

        [Fact]
        public void AssaultTotemsThrowRocksThatHitTheNearestEnemy()
        {
            Player me = Me;
            me.m_customData.TryGetValue("eternal_skilltree_nodes", out string nodes);
            // no other creature near, so the troll is the nearest enemy
            foreach (Character near in Character.GetAllCharacters().ToArray())
                if (!(near is Player) && Vector3.Distance(near.transform.position, me.transform.position) < 50f) UnityEngine.Object.Destroy(near.gameObject);
            // The troll stands 8 metres away, after other creatures within 50 metres were removed.
            Character troll = Rest.Spawn("Troll", me.transform.position + new Vector3(8f, 0f, 0f));
            float health = troll.GetHealth();
            try
            {
                // The Mage's Spirit Tide node, Assault branch.
                me.m_customData["eternal_skilltree_nodes"] = (string.IsNullOrEmpty(nodes) ? "" : nodes + ",") + "0_b52,0_b52b";
                // Waits up to 300 frames, five seconds, stopping as soon as the troll's health
                // changes.
                for (int i = 0; i < 300 && troll.GetHealth() == health; i++) Rest.Run(1);
                Assert.True(troll.GetHealth() < health);
            }
            finally
            {
                if (nodes != null) me.m_customData["eternal_skilltree_nodes"] = nodes;
                else me.m_customData.Remove("eternal_skilltree_nodes");
                UnityEngine.Object.Destroy(troll.gameObject);
                // Seventy frames after the nodes are put back, the totems have had time to go.
                Rest.Run(70);
            }
        }

        [Fact]
        public void PowerSpeedsTheStaminaTheGameGivesBack()
        {
            Player me = Me;
            float stamina = me.m_stamina;
            // Empties stamina, zeroes m_staminaRegenTimer and runs one UpdateStats of 0.1 seconds.
            // The result is the stamina the game gave back in that step.
            Func<float> regen = () => { me.m_stamina = 0f; me.m_staminaRegenTimer = 0f; me.UpdateStats(0.1f); return me.m_stamina; };
            try
            {
                using (Rest.Setting("Difficulty", "PowerScalingOn", false))
                using (Rest.Setting("Difficulty", "FallbackPower", 1f))
                {
                    float plain;
                    using (Rest.Setting("PowerRegen", "Enabled", false)) plain = regen();
                    // A positive plain value keeps the 1.5 comparison from passing as 0 = 0.
                    Assert.True(plain > 0f);
                    Assert.Equal(plain * 1.5f, regen(), 4);
                }
            }
            finally { me.m_stamina = stamina; }
        }

        [Fact]
        public void AWeaponSkillRisesWithUseAndItsDamageRollGrowsAtTheTop()
        {
            Skills skills = Me.GetSkills();
            skills.GetSkillLevel(Skills.SkillType.Swords);
            Skills.Skill swords = skills.GetSkillList().First(s => s.m_info.m_skill == Skills.SkillType.Swords);
            float level = swords.m_level, gathered = swords.m_accumulator;
            try
            {
                swords.m_level = 99f;
                swords.m_accumulator = 0f;
                // From level 99 with an empty accumulator, a raise of 100 with smart skills off
                // takes the level to 100.
                using (Rest.Setting("SmartSkills", "Enabled", false)) skills.RaiseSkill(Skills.SkillType.Swords, 100f);
                Assert.Equal(100f, swords.m_level);
                // At level 100 the roll is 1 + DamageAt100: 1.2 with 0.2, and exactly 1 with 0.
                using (Rest.Setting("SkillStrength", "DamageAt100", 0.2f)) Assert.Equal(1.2f, skills.GetRandomSkillFactor(Skills.SkillType.Swords), 4);
                using (Rest.Setting("SkillStrength", "DamageAt100", 0f)) Assert.Equal(1f, skills.GetRandomSkillFactor(Skills.SkillType.Swords), 4);
            }
            finally { swords.m_level = level; swords.m_accumulator = gathered; }
        }

        [Fact]
        public void OfferingAtTheAltarOfAReformingBossAsksAndRaisesItsEchoOnTheAnswer()
        {
            Player me = Me;
            // Exactly one deer altar must be in the scene. m_bossItems of its boss item are added,
            // two as the count below shows.
            OfferingBowl altar = UnityEngine.Object.FindObjectsByType<OfferingBowl>(FindObjectsSortMode.None).Single(a => a.name.StartsWith("offeraltar_deer"));
            int trophies = me.GetInventory().CountItems("$item_trophydeer");
            ItemDrop.ItemData offered = me.GetInventory().AddItem(altar.m_bossItem.gameObject, altar.m_bossItems);
            Character echo = null;
            try
            {
                EikthyrReforms(me);
                // The question comes first: nothing is taken yet.
                Assert.False(altar.UseItem(me, offered));
                Assert.Equal(trophies + 2, me.GetInventory().CountItems("$item_trophydeer"));
                // Y is held for one frame to answer yes. Seventy frames later the trophies are
                // gone.
                UnityEngine.Input.SetKey(KeyCode.Y, true);
                Rest.Run(1);
                UnityEngine.Input.SetKey(KeyCode.Y, false);
                Rest.Run(70);
                Assert.Equal(trophies, me.GetInventory().CountItems("$item_trophydeer"));
                // The echo is found as a creature with Eikthyr's defeat key within 10 metres of
                // the altar.
                echo = Character.GetAllCharacters().FirstOrDefault(c => c.m_defeatSetGlobalKey == "defeated_eikthyr" && Vector3.Distance(c.transform.position, altar.transform.position) < 10f);
                Assert.NotNull(echo);
                Assert.Equal("Echo of Eikthyr", echo.GetHoverName());
            }
            finally
            {
                EchoGone(me, echo);
                // Removes any trophies above the count the player had before the test.
                me.GetInventory().RemoveItem("$item_trophydeer", me.GetInventory().CountItems("$item_trophydeer") - trophies);
            }
        }
    }
}
