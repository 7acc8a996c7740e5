/*
 * Reshapes melee and magic combat for the local player through three Harmony patches, which Apply
 * installs once Init has bound the settings. The damage prefix scales hits the local player deals
 * according to weapon skill. It also scales hits the player takes while a miss window is open, and
 * attaches ShieldChopped or BrokenBones components to targets. The attack postfix charges extra
 * stamina, lunges the player forward and arms a miss check for club swings. The Player.Update
 * postfix later settles that check by comparing the swing time with the last recorded hit, and
 * also tops up eitr.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // Axes, hammers/clubs, spears and staves stop playing like the same weapon.
    //  - Axe: extra stamina per swing, +AxeDamage, and each hit on someone blocking stacks "cleaving"
    //    (up to five stacks, eight seconds): hits through their guard do more damage.
    //  - Hammer & club: heavy blunt hits get more damage, stagger and push, and a chance to break
    //    bones (30% slower for six seconds). A swing that hits nothing costs extra stamina and
    //    leaves you open for a moment.
    //  - Spear: more damage on something running at you.
    //  - Melee swings lunge a short step forward; magic skills raise spell damage and eitr regen.
    // All of it keys off the weapon's skill type.
    internal static class WeaponStyles
    {
        private const string S = "WeaponStyles";
        internal static ConfigEntry<bool> Enabled, Lunge, Magic;
        internal static ConfigEntry<float> AxeStamina, AxeDamage, ShieldChop, BluntStagger, BluntPush, BluntArmor,
            BoneChance, MissStamina, MissOpen, SpearCharge, LungeStamina, MagicDamage, MagicEitr;

        /// <summary>
        /// Must run before Apply, since every patch reads these entries.
        /// </summary>
        internal static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind(S, "Enabled", true, EternalLocalization.ConfigText("Axes, hammers, clubs and spears each behave like what they are (see the other entries)."));
            AxeStamina = cfg.Bind(S, "AxeExtraStamina", 2f, EternalLocalization.ConfigText("Extra stamina an axe swing costs."));
            AxeDamage = cfg.Bind(S, "AxeDamage", 1.12f, new ConfigDescription(EternalLocalization.ConfigText("Damage multiplier for axes."), new AcceptableValueRange<float>(1f, 2f)));
            ShieldChop = cfg.Bind(S, "ShieldChop", 0.08f, new ConfigDescription(EternalLocalization.ConfigText("Each axe hit on someone blocking makes hits through their guard do this much more damage, stacking up to five times for eight seconds."), new AcceptableValueRange<float>(0f, 0.3f)));
            BluntStagger = cfg.Bind(S, "BluntStagger", 2f, new ConfigDescription(EternalLocalization.ConfigText("Stagger multiplier for hammers and clubs."), new AcceptableValueRange<float>(1f, 5f)));
            BluntPush = cfg.Bind(S, "BluntPush", 2f, new ConfigDescription(EternalLocalization.ConfigText("Push (knockback) multiplier for hammers and clubs."), new AcceptableValueRange<float>(1f, 5f)));
            BluntArmor = cfg.Bind(S, "BluntArmor", 1.15f, new ConfigDescription(EternalLocalization.ConfigText("Damage multiplier on blunt hits, standing in for blunt weapons getting through armor."), new AcceptableValueRange<float>(1f, 2f)));
            BoneChance = cfg.Bind(S, "BoneBreakChance", 0.12f, new ConfigDescription(EternalLocalization.ConfigText("Chance a heavy blunt hit breaks bones: the target moves 30% slower for six seconds."), new AcceptableValueRange<float>(0f, 1f)));
            MissStamina = cfg.Bind(S, "MissStamina", 4f, EternalLocalization.ConfigText("Extra stamina a hammer or club swing that hits nothing costs."));
            MissOpen = cfg.Bind(S, "MissOpenSeconds", 0.8f, new ConfigDescription(EternalLocalization.ConfigText("Seconds you are open after such a miss (you take 25% more damage)."), new AcceptableValueRange<float>(0f, 3f)));
            SpearCharge = cfg.Bind(S, "SpearCharge", 1.4f, new ConfigDescription(EternalLocalization.ConfigText("Damage multiplier for a spear on something running at you."), new AcceptableValueRange<float>(1f, 3f)));
            Lunge = cfg.Bind(S, "Lunge", true, EternalLocalization.ConfigText("Each melee swing carries you a short step forward, more for heavy weapons."));
            LungeStamina = cfg.Bind(S, "LungeStamina", 0.5f, new ConfigDescription(EternalLocalization.ConfigText("Stamina per metre per second of lunge speed (a sword lunges at 2)."), new AcceptableValueRange<float>(0f, 5f)));
            // lower the earlier shipped stamina defaults once, leaving values the player has changed
            ConfigEntry<int> ver = cfg.Bind(S, "DefaultsVersion", 1,
                EternalLocalization.ConfigText("Internal: lets a newer version lower the stamina defaults once."));
            // DefaultsVersion starts at 1, so this block runs once per config file. Each stamina
            // entry still equal to 5, 8 or 1.2 (within 0.01) is set to the current default, and
            // any other value is kept. Storing 2 stops the block from running again; on a fresh
            // file only the version changes.
            if (ver.Value < 2)
            {
                if (Mathf.Abs(AxeStamina.Value - 5f) < 0.01f) AxeStamina.Value = 2f;
                if (Mathf.Abs(MissStamina.Value - 8f) < 0.01f) MissStamina.Value = 4f;
                if (Mathf.Abs(LungeStamina.Value - 1.2f) < 0.01f) LungeStamina.Value = 0.5f;
                ver.Value = 2;
            }
            Magic = cfg.Bind(S, "MagicSkill", true, EternalLocalization.ConfigText("Elemental and Blood magic skill raise spell damage and eitr regeneration."));
            MagicDamage = cfg.Bind(S, "MagicDamageAtMax", 0.3f, new ConfigDescription(EternalLocalization.ConfigText("Extra spell damage at skill 100 (0.3 = +30%), a straight line from 0."), new AcceptableValueRange<float>(0f, 2f)));
            MagicEitr = cfg.Bind(S, "MagicEitrRegenAtMax", 0.5f, new ConfigDescription(EternalLocalization.ConfigText("Extra eitr regeneration at skill 100 (0.5 = +50%)."), new AcceptableValueRange<float>(0f, 3f)));
        }

        /// <summary>
        /// Each target is looked up by name and patched only when found. All three share one try,
        /// so an exception ends the remaining patches.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            try
            {
                MethodInfo dmg = AccessTools.Method(typeof(Character), "RPC_Damage");
                if (dmg != null) h.Patch(dmg, prefix: new HarmonyMethod(typeof(WeaponStyles), nameof(DamagePrefix)));
                MethodInfo att = AccessTools.Method(typeof(Humanoid), "StartAttack");
                if (att != null) h.Patch(att, postfix: new HarmonyMethod(typeof(WeaponStyles), nameof(StartAttackPostfix)));
                MethodInfo upd = AccessTools.Method(typeof(Player), "Update");
                if (upd != null) h.Patch(upd, postfix: new HarmonyMethod(typeof(WeaponStyles), nameof(UpdatePostfix)));
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("WeaponStyles: " + e.Message); }
        }

        /// <summary>
        /// Time of the local player's last hit with a weapon skill; UpdatePostfix compares it with
        /// _swingStart to decide whether a club swing missed.
        /// </summary>
        private static float _lastHit;

        /// <summary>
        /// Prefix on Character.RPC_Damage, so changes to hit land before the damage is applied.
        /// Bonuses multiply into mult and are applied once at the end. For example, an axe hit
        /// (1.12) on a blocker holding two stacks after this hit (1 + 2 × 0.08 = 1.16) gives about
        /// 1.30, times Hunger.DamageFactor.
        /// </summary>
        private static void DamagePrefix(Character __instance, HitData hit)
        {
            try
            {
                if (!Enabled.Value || __instance == null || hit == null) return;
                Player me = Player.m_localPlayer;
                if (me == null) return;
                float mult = 1f;

                // Hits on the local player only get the 25% penalty inside the window
                // UpdatePostfix opens after a missed club swing; nothing below applies to them.
                if (__instance == me)    // damage taken: being open after a whiffed heavy swing
                {
                    if (Time.time < _openUntil) mult *= 1.25f;
                    if (mult != 1f) { HitData.DamageTypes d = hit.m_damage; d.Modify(mult); hit.m_damage = d; }
                    return;
                }
                if (hit.GetAttacker() != me) return;   // the rest only applies to our own strikes
                Skills.SkillType sk = hit.m_skill;
                // Hits with no skill are not recorded, so they cannot cancel a pending miss.
                if (sk != Skills.SkillType.None) _lastHit = Time.time;
                mult *= Hunger.DamageFactor();
                if (sk == Skills.SkillType.Axes)
                {
                    mult *= AxeDamage.Value;
                    // The component is created on the first axe hit on a blocking humanoid. The
                    // stack added here is already counted by the bonus applied further down.
                    if (__instance is Humanoid b && b.IsBlocking() && ShieldChop.Value > 0f)
                        (__instance.GetComponent<ShieldChopped>() ?? __instance.gameObject.AddComponent<ShieldChopped>()).Hit();
                }
                else if (sk == Skills.SkillType.Clubs)
                {
                    // Only blunt-dominant hits count: blunt 60 against slash 20 plus pierce 30
                    // qualifies, blunt 40 against slash 50 does not. The 40-damage bone threshold
                    // is tested before mult is applied.
                    if (hit.m_damage.m_blunt >= hit.m_damage.m_slash + hit.m_damage.m_pierce)
                    {
                        mult *= BluntArmor.Value;
                        hit.m_staggerMultiplier *= BluntStagger.Value;
                        hit.m_pushForce *= BluntPush.Value;
                        if (BoneChance.Value > 0f && hit.m_damage.GetTotalDamage() > 40f
                            && UnityEngine.Random.value < BoneChance.Value)
                            (__instance.GetComponent<BrokenBones>() ?? __instance.gameObject.AddComponent<BrokenBones>()).Break(__instance);
                    }
                }
                else if (sk == Skills.SkillType.Spears)
                {
                    // only a target moving toward us gets the bonus
                    Vector3 to = me.transform.position - __instance.transform.position; to.y = 0f;
                    // to runs from the target to the player on the ground plane, so the dot
                    // product is the target's closing speed. The bonus needs more than 2 per
                    // second of it. The 0.01 check avoids normalizing a zero vector, and targets
                    // without a Rigidbody never qualify.
                    Rigidbody vel = __instance.GetComponent<Rigidbody>();
                    if (vel != null && to.sqrMagnitude > 0.01f && Vector3.Dot(vel.linearVelocity, to.normalized) > 2f)
                        mult *= SpearCharge.Value;
                }
                else if (Magic.Value && (sk == Skills.SkillType.ElementalMagic || sk == Skills.SkillType.BloodMagic))
                {
                    // Straight line in the skill factor: MagicDamageAtMax 0.3 with a factor of 0.5
                    // gives 1.15.
                    mult *= 1f + MagicDamage.Value * me.GetSkillFactor(sk);
                }
                // The cleave bonus applies to hits of any skill, as long as the target is still
                // blocking and its stacks have not expired.
                ShieldChopped chop = __instance.GetComponent<ShieldChopped>();
                Humanoid bot = __instance as Humanoid;
                if (chop != null && chop.Active && bot != null && bot.IsBlocking())
                    mult *= chop.Bonus(ShieldChop.Value);
                if (Mathf.Abs(mult - 1f) > 0.001f)
                {
                    HitData.DamageTypes d = hit.m_damage; d.Modify(mult); hit.m_damage = d;
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("WeaponStyles damage skipped: " + e.Message); }
        }

        private static float _swingStart, _missCheckAt, _openUntil;
        private static bool _missPending;

        /// <summary>
        /// Acts only on attacks that started (__result) by the local player. A new club swing
        /// before the 0.8-second deadline moves _swingStart and the deadline, replacing the earlier
        /// check.
        /// </summary>
        private static void StartAttackPostfix(Humanoid __instance, bool __result)
        {
            try
            {
                if (!Enabled.Value || !__result || __instance != (Humanoid)Player.m_localPlayer) return;
                Player me = (Player)__instance;
                ItemDrop.ItemData w = me.GetCurrentWeapon();
                if (w == null || w.m_shared == null) return;
                Skills.SkillType sk = w.m_shared.m_skillType;
                if (sk == Skills.SkillType.Axes && AxeStamina.Value > 0f) me.UseStamina(AxeStamina.Value);
                if (sk == Skills.SkillType.Clubs && MissStamina.Value > 0f)
                {
                    _missPending = true; _swingStart = Time.time; _missCheckAt = Time.time + 0.8f;
                }
                // Blocking swings and skills with lunge speed 0 pay no lunge stamina. Otherwise
                // the cost is speed × LungeStamina, e.g. 2.8 × 0.5 = 1.4 for a club, and the lunge
                // is skipped when the player cannot pay it.
                if (!Lunge.Value || me.IsBlocking()) return;
                float speed = LungeSpeed(sk, w);
                if (speed <= 0f) return;
                float cost = speed * LungeStamina.Value;
                if (!me.HaveStamina(cost)) return;
                me.UseStamina(cost);
                Rigidbody body = me.GetComponent<Rigidbody>();
                if (body == null || !me.IsOnGround()) return;   // no airborne launching on a ledge
                Vector3 fwd = me.transform.forward; fwd.y = 0f; fwd.Normalize();
                // Added to the current velocity along the horizontal facing, not replacing it.
                body.linearVelocity += fwd * speed;             // one short step forward
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("WeaponStyles swing skipped: " + e.Message); }
        }

        /// <summary>
        /// Only swords look at one- versus two-handed; clubs get 2.8 either way, and any unlisted
        /// skill returns 0.
        /// </summary>
        private static float LungeSpeed(Skills.SkillType sk, ItemDrop.ItemData w)
        {
            // two-handed swords lunge farther than one-handed ones
            if (sk == Skills.SkillType.Knives) return 1.5f;
            if (sk == Skills.SkillType.Swords) return w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon ? 2.6f : 2.0f;
            if (sk == Skills.SkillType.Axes) return 2.4f;
            if (sk == Skills.SkillType.Spears) return 2.2f;
            if (sk == Skills.SkillType.Clubs) return 2.8f;
            if (sk == Skills.SkillType.Polearms) return 2.6f;
            return 0f;                                           // bows stay planted
        }

        /// <summary>
        /// Private Player fields reached by reflection; the regen lookup tries two spellings, and
        /// if either field stays null UpdatePostfix skips the eitr boost.
        /// </summary>
        private static readonly FieldInfo EitrField = AccessTools.Field(typeof(Player), "m_eitr");
        private static readonly FieldInfo EitrRegenField =
            AccessTools.Field(typeof(Player), "m_eitrRegen") ?? AccessTools.Field(typeof(Player), "m_eiterRegen");

        /// <summary>
        /// Settles a pending club miss once its deadline passes. With a swing at 10.0 and a hit at
        /// 10.3, _lastHit is not below _swingStart, so no penalty follows. With no hit, MissStamina
        /// is charged and the player is open for MissOpenSeconds.
        /// </summary>
        private static void UpdatePostfix(Player __instance)
        {
            try
            {
                if (!Enabled.Value || __instance != (Humanoid)Player.m_localPlayer) return;
                if (_missPending && Time.time >= _missCheckAt)
                {
                    _missPending = false;
                    if (_lastHit < _swingStart) { __instance.UseStamina(MissStamina.Value); _openUntil = Time.time + MissOpen.Value; }
                }
                // Higher eitr regeneration: a fraction of the player's eitr regen on top, scaled by the
                // magic skill. Only when the fields are found; otherwise nothing changes.
                if (!Magic.Value || EitrField == null || EitrRegenField == null) return;
                // The stronger magic skill drives the boost. With regen 2, MagicEitrRegenAtMax 0.5
                // and factor 1, the extra is 1 eitr per second, spread over frames by deltaTime
                // and capped at max eitr.
                float f = Mathf.Max(__instance.GetSkillFactor(Skills.SkillType.ElementalMagic), __instance.GetSkillFactor(Skills.SkillType.BloodMagic));
                if (f <= 0f) return;
                float max = __instance.GetMaxEitr();
                float cur = (float)EitrField.GetValue(__instance);
                if (max <= 0f || cur >= max) return;
                float regen = (float)EitrRegenField.GetValue(__instance);
                EitrField.SetValue(__instance, Mathf.Min(max, cur + regen * MagicEitr.Value * f * Time.deltaTime));
            }
            catch { }
        }
    }

    // axe hits on a blocking target: hits through the guard hurt more while it lasts (stacks to five)
    internal sealed class ShieldChopped : MonoBehaviour
    {
        /// <summary>
        /// Not cleared on expiry, so Active also checks the deadline.
        /// </summary>
        private int _stacks;
        private float _until;
        internal bool Active { get { return _stacks > 0 && Time.time < _until; } }
        /// <summary>
        /// A hit inside the running window adds a stack, up to five; a hit after it lapses starts
        /// over at one. Either way the window restarts at eight seconds.
        /// </summary>
        internal void Hit() { _stacks = Time.time < _until ? Mathf.Min(5, _stacks + 1) : 1; _until = Time.time + 8f; }
        /// <summary>
        /// Linear in stacks: five stacks at 0.08 give 1.4.
        /// </summary>
        internal float Bonus(float perStack) { return 1f + perStack * _stacks; }
    }

    // bone break: move speeds are scaled down for a few seconds, then restored
    internal sealed class BrokenBones : MonoBehaviour
    {
        private float _until;
        private Character _c;
        /// <summary>
        /// Speeds the character had before the slow, written back by Restore.
        /// </summary>
        private float _w, _r, _s;
        private bool _on;
        /// <summary>
        /// While already slowed, a break only pushes the end to six seconds from now. Slows never
        /// compound, and the saved speeds stay the pre-slow ones.
        /// </summary>
        internal void Break(Character c)
        {
            if (_on) { _until = Time.time + 6f; return; }        // already slowed: just extend it
            _c = c; _w = c.m_walkSpeed; _r = c.m_runSpeed; _s = c.m_speed;
            c.m_walkSpeed *= 0.7f; c.m_runSpeed *= 0.7f; c.m_speed *= 0.7f; _on = true; _until = Time.time + 6f;
        }
        private void Update()
        {
            // Ends the slow when time runs out, or early once the character is gone or dead.
            if (_on && (Time.time >= _until || _c == null || _c.IsDead())) Restore();
        }
        /// <summary>
        /// Destroying the component also restores speeds. _on lets Restore act at most once per
        /// slow, and the component stays attached for later breaks.
        /// </summary>
        private void OnDestroy() { Restore(); }
        private void Restore()
        {
            if (!_on) return; _on = false;
            if (_c != null) { _c.m_walkSpeed = _w; _c.m_runSpeed = _r; _c.m_speed = _s; }
        }
    }
}
