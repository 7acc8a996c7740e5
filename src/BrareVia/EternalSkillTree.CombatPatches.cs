/*
 * Applies the skill-tree bonuses for the local player through Harmony patch bodies: faster ranger
 * projectiles with extra arrows, silent sneaking, scaled weapon and hit damage, tooltip
 * breakdowns, stagger immunity, and larger health, stamina and Eitr maximums. Most tier-based
 * bonuses come from CurrentArchetypeCount. It parses the node list in the player's custom data and
 * caches the parse in static fields, so it only re-splits when that string changes. Stamina and
 * Eitr use prefix/postfix pairs: a Capture method snapshots the current resource into a static
 * field, and the matching Apply method raises the backing maximum and then restores a value the
 * game clamped to the old maximum. Most hooks act only when the character involved is
 * Player.m_localPlayer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace BrareVia
{
    internal sealed partial class EternalSkillTree : MonoBehaviour
    {
        /// <summary>
        /// Acts only on projectiles owned by the local player that IsRangerRangedShot accepts. It
        /// multiplies the stored velocity by RangerArrowSpeedMul, then spawns RangerExtraArrows
        /// clones of the projectile in rings around it, aimed at the crosshair point. The outer
        /// catch keeps any error here from reaching the game's setup call.
        /// </summary>
        public static void RangerProjectileSetupPostfix(Projectile __instance)
        {
            try
            {
                if (__instance == null) return;
                Player local = Player.m_localPlayer;
                if (local == null) return;
                // The reflected fields are looked up by name once and cached. Velocity is tried
                // under two names, and without it nothing below can work.
                if (_projOwnerField == null) _projOwnerField = AccessTools.Field(typeof(Projectile), "m_owner");
                if (_projVelField == null) _projVelField = AccessTools.Field(typeof(Projectile), "m_vel") ?? AccessTools.Field(typeof(Projectile), "m_velocity");
                if (_projVelField == null) return;
                Character owner = null;
                // If reading the owner fails, owner stays null and the shot is ignored by the next
                // check.
                try { owner = _projOwnerField != null ? _projOwnerField.GetValue(__instance) as Character : null; } catch { }
                if (owner != local) return;
                if (!IsRangerRangedShot(local, __instance)) return;
                float speedMul = RangerArrowSpeedMul(local);
                object velObj = _projVelField.GetValue(__instance);
                if (!(velObj is Vector3)) return;
                Vector3 vel = (Vector3)velObj;
                // A speed under 0.1 (sqrMagnitude 0.01) gives no usable direction to normalize or
                // spread around.
                if (vel.sqrMagnitude < 0.01f) return;
                // The 1.01 threshold skips rewriting the field when the multiplier is effectively
                // 1.
                if (speedMul > 1.01f) _projVelField.SetValue(__instance, vel * speedMul);
                // _rangerSprayDepth is raised while the clones below are created, so a re-entry
                // into this postfix during that loop spawns no further clones.
                if (_rangerSprayDepth > 0) return;
                int extra = RangerExtraArrows(local);
                if (extra <= 0) return;
                // speedVel is the velocity the original arrow now flies with, after any speed
                // multiplier.
                Vector3 speedVel = vel * (speedMul > 1.01f ? speedMul : 1f);
                Vector3 aim = RangerAimPoint(local, __instance.transform.position, speedVel);
                Vector3 origin = __instance.transform.position;
                Vector3 center = aim - origin;
                // toCenter turns the muzzle-to-aim direction onto the arrow's real flight
                // direction. Clones aimed at the aim point are bent by the same offset and stay
                // parallel to the player's actual shot. Within 1 unit of the aim point no
                // correction is used.
                Quaternion toCenter = center.sqrMagnitude > 1f
                    ? Quaternion.FromToRotation(center.normalized, speedVel.normalized)
                    : Quaternion.identity;
                // perp and up form a frame across the flight direction. For a shot straight up or
                // down the cross product with world up vanishes, so the player's right vector is
                // used instead.
                Vector3 perp = Vector3.Cross(Vector3.up, speedVel.normalized);
                if (perp.sqrMagnitude < 0.0001f) perp = local.transform.right;
                perp.Normalize();
                Vector3 up = Vector3.Cross(speedVel.normalized, perp).normalized;
                GameObject template = __instance.gameObject;
                _rangerSprayDepth++;
                try
                {
                    for (int i = 0; i < extra; i++)
                    {
                        // Six clones per ring, each ring rotated 30 degrees and 0.2 units wider.
                        // Indices 0 to 5 sit at 0, 60 and on up to 300 degrees at radius 0.22.
                        // Index 6 is at 30 degrees and index 7 at 90 degrees, both at radius 0.42.
                        int ring = i / 6;
                        float angle = (i % 6) * 60f + ring * 30f;
                        float radius = 0.22f + 0.2f * ring;
                        Vector3 radial = perp * Mathf.Cos(angle * Mathf.Deg2Rad) + up * Mathf.Sin(angle * Mathf.Deg2Rad);
                        Vector3 spawnPos = origin + radial * radius;
                        // Each clone aims from its own offset spawn point at the aim point, is
                        // rotated by toCenter, and gets the original speed. If the aim point is
                        // within 1 unit it just copies speedVel.
                        Vector3 shotVel = aim - spawnPos;
                        shotVel = shotVel.sqrMagnitude > 1f ? toCenter * shotVel.normalized * speedVel.magnitude : speedVel;
                        GameObject child = UnityEngine.Object.Instantiate(template, spawnPos, Quaternion.LookRotation(shotVel.normalized));
                        Projectile childProj = child.GetComponent<Projectile>();
                        if (childProj == null) continue;
                        // Each setter is guarded separately so one failure does not skip the
                        // others; the clone inherits the original owner.
                        try { if (_projOwnerField != null) _projOwnerField.SetValue(childProj, owner); } catch { }
                        try { _projVelField.SetValue(childProj, shotVel); } catch { }
                        try { child.transform.rotation = Quaternion.LookRotation(shotVel.normalized); } catch { }
                    }
                }
                finally
                {
                    // Restoring the counter in finally keeps later shots spraying even if
                    // Instantiate throws partway through the loop.
                    _rangerSprayDepth--;
                }
            }
            catch { }
        }

        /// <summary>
        /// Finds the world point under the camera's forward ray. RaycastAll returns hits unordered,
        /// so they are sorted by distance and the first hit that is neither part of the player's
        /// hierarchy nor a projectile wins. Mask -5 clears only bit 2, Unity's Ignore Raycast
        /// layer, and trigger colliders are ignored. With no hit the point is 60 units along the
        /// camera's forward vector. With no camera or an exception it is 60 units along vel from
        /// the given position.
        /// </summary>
        private static Vector3 RangerAimPoint(Player local, Vector3 from, Vector3 vel)
        {
            try
            {
                Transform cam = GameCamera.instance != null
                    ? GameCamera.instance.transform
                    : (Camera.main != null ? Camera.main.transform : null);
                if (cam != null)
                {
                    RaycastHit[] hits = Physics.RaycastAll(cam.position, cam.forward, InfoPanelH, -5,
                        QueryTriggerInteraction.Ignore);
                    Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                    foreach (RaycastHit hit in hits)
                    {
                        if (hit.collider == null) continue;
                        if (hit.collider.transform.IsChildOf(local.transform)) continue;
                        if (hit.collider.GetComponentInParent<Projectile>() != null) continue;
                        return hit.point;
                    }
                    return cam.position + cam.forward * 60f;
                }
            }
            catch { }
            return from + vel.normalized * 60f;
        }

        /// <summary>
        /// Ranger is archetype id 1. The tier is 0 to 4, so this gives 0 to 0.6.
        /// </summary>
        private static float RangerStaminaBonus(Player player)
        {
            if (player != Player.m_localPlayer) return 0f;
            int n = CurrentArchetypeCount(player, 1);
            return 0.15f * n;
        }

        /// <summary>
        /// This is 0.02 per Ranger tier, at most 0.08, and is applied only while sneaking.
        /// </summary>
        private static float RangerSneakDamageBonus(Player player)
        {
            if (player != Player.m_localPlayer) return 0f;
            int n = CurrentArchetypeCount(player, 1);
            return 0.02f * n;
        }

        /// <summary>
        /// Active from Ranger tier 1 onward, and only for the local player.
        /// </summary>
        private static bool RangerSneakInvisActive(Player player)
        {
            return player == Player.m_localPlayer
                && CurrentArchetypeCount(player, 1) >= 1;
        }

        /// <summary>
        /// While the invisibility perk is active and the player sneaks, the reported noise is
        /// forced to zero.
        /// </summary>
        private static void GetNoisePostfix(Character __instance, ref float __result)
        {
            Player p = __instance as Player;
            if (p != null && RangerSneakInvisActive(p) && p.IsSneaking())
                __result = 0f;
        }

        /// <summary>
        /// This zeroes the stealth factor under the same condition as GetNoisePostfix.
        /// </summary>
        private static void StealthFactorPostfix(Character __instance, ref float __result)
        {
            Player p = __instance as Player;
            if (p != null && RangerSneakInvisActive(p) && p.IsSneaking())
                __result = 0f;
        }

        /// <summary>
        /// Warrior is archetype id 2: 0.08 per tier, at most 0.32, added as a fraction of base max
        /// health.
        /// </summary>
        internal static float WarriorHealthBonus(Player player)
        {
            if (player != Player.m_localPlayer) return 0f;
            int tier = CurrentArchetypeCount(player, 2);
            return 0.08f * tier;
        }

        /// <summary>
        /// This is 0.05 per Warrior tier, at most 0.2. DamagePrefix removes it as a share of
        /// incoming damage.
        /// </summary>
        private static float WarriorReduction(Player player)
        {
            if (player != Player.m_localPlayer) return 0f;
            int tier = CurrentArchetypeCount(player, 2);
            return 0.05f * tier;
        }

        /// <summary>
        /// Sums the Warrior share, the Ranger stamina share and the stamina perks. For example,
        /// Warrior tier 2 and Ranger tier 1 give 0.16 + 0.15 plus perks.
        /// </summary>
        private static float MaxStaminaBonus(Player player)
        {
            if (player != Player.m_localPlayer) return 0f;
            int tier = CurrentArchetypeCount(player, 2);
            return 0.08f * tier + RangerStaminaBonus(player) + BranchPerks.Total(PerkStat.Stamina);
        }

        /// <summary>
        /// Returns a tier from 0 to 4 for archetypeId. The stored string is comma separated. Core
        /// keys of the form prefix_digit, with digit 0 to 3, go into _archCore. Five-character lane
        /// keys "A_bLR" (A 0-2, L 0-8, R 0-4) add one to _archLane[A*9+L], which has 27 slots. The
        /// cache is static and keyed only by the raw string, so a different string forces a full
        /// re-parse.
        /// </summary>
        private static int CurrentArchetypeCount(Player player, int archetypeId)
        {
            if (player == null || player.m_customData == null) return 0;
            string raw;
            if (!player.m_customData.TryGetValue(NodesKey, out raw) || string.IsNullOrEmpty(raw)) return 0;
            // Re-split only when the stored string actually changes.
            if (!ReferenceEquals(raw, _archRaw) && raw != _archRaw)
            {
                _archRaw = raw;
                _archCore.Clear();
                Array.Clear(_archLane, 0, _archLane.Length);
                foreach (string part in raw.Split(','))
                {
                    string key = part.Trim();
                    int us = key.IndexOf('_');
                    // "1_2" passes here because the underscore is at index 1 and the length is 3.
                    // "1_b34" has length 5, so it falls through to the lane test.
                    if (us > 0 && key.Length == us + 2 && key[us + 1] >= '0' && key[us + 1] <= '3')
                    {
                        _archCore.Add(key);
                    }
                    else if (key.Length == 5 && key[1] == '_' && key[2] == 'b' && key[0] >= '0' && key[0] <= '2' && key[3] >= '0' && key[3] <= '8' && key[4] >= '0' && key[4] <= '4')
                    {
                        // For example, "2_b51" increments slot 2*9+5 = 23. The last digit is only
                        // validated, so each distinct rank of the same lane adds to the same slot.
                        _archLane[(key[0] - '0') * 9 + (key[3] - '0')]++;
                    }
                }
            }
            int coreCount = 0;
            // Counts core nodes archetypeId_0 through _3. _archKeys caches the built strings under
            // archetypeId*10+i; id 2 uses keys 20 to 23 for "2_0" to "2_3".
            for (int i = 0; i < 4; i++)
            {
                long k = (long)archetypeId * 10 + i;
                string coreKey;
                if (!_archKeys.TryGetValue((int)k, out coreKey)) _archKeys[(int)k] = coreKey = archetypeId + "_" + i;
                if (_archCore.Contains(coreKey)) coreCount++;
            }
            // Without the root node _0 the archetype scores 0, even if other core nodes or lanes
            // are present.
            if (!_archCore.Contains(archetypeId + "_0")) return 0;
            int laneCount = 0;
            // A lane counts as completed when its node count reaches the length of the matching
            // BranchPerks.Abilities entry. A lane with no entry requires 99.
            if (archetypeId >= 0 && archetypeId < 3)
            {
                for (int idx = 0; idx < 9; idx++)
                {
                    int required = BranchPerks.Abilities[archetypeId].Length > idx
                        ? BranchPerks.Abilities[archetypeId][idx].Length
                        : 99;
                    if (_archLane[archetypeId * 9 + idx] >= required) laneCount++;
                }
            }
            // The first completed lane adds nothing, and each further one adds one, up to 3. With
            // core nodes 0 and 1 and three completed lanes the result is 2 + 2 = 4; the total is
            // capped at 4.
            int extraLane = Mathf.Clamp(laneCount - 1, 0, 3);
            return Math.Min(4, coreCount + extraLane);
        }

        /// <summary>
        /// True for the seven listed melee skill types, and false when the item or its shared data
        /// is null.
        /// </summary>
        private static bool IsMeleeSkillItem(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            Skills.SkillType skill = item.m_shared.m_skillType;
            return skill == Skills.SkillType.Swords
                || skill == Skills.SkillType.Knives
                || skill == Skills.SkillType.Clubs
                || skill == Skills.SkillType.Polearms
                || skill == Skills.SkillType.Spears
                || skill == Skills.SkillType.Axes
                || skill == Skills.SkillType.Unarmed;
        }

        /// <summary>
        /// Scales the computed damage of any item while a local player exists. Blunt and slash use
        /// 1 + melee bonus + their own perk. Pierce adds the ranger, pierce and melee bonuses
        /// together. Each element uses 1 + mage bonus + its own perk. Chop and pickaxe get no bonus
        /// here; weapon mastery scales the physical types and chop.
        /// </summary>
        private static void GetDamagePostfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null || __instance == null) return;
                float meleeMul = 1f + MeleeDamageBonus(p) + BranchPerks.Total(PerkStat.Melee);
                float mageMul = 1f + MageBonus(p);
                float rangerMul = 1f + RangerBonus(p) + BranchPerks.Total(PerkStat.Pierce);
                // Pierce also gets the melee bonus. With ranger 0.1, pierce perk 0.05 and melee
                // 0.1 the pierce multiplier is 1.25.
                rangerMul += MeleeDamageBonus(p) + BranchPerks.Total(PerkStat.Melee);
                float fireMul = mageMul + BranchPerks.Total(PerkStat.Fire);
                float frostMul = mageMul + BranchPerks.Total(PerkStat.Frost);
                float lightningMul = mageMul + BranchPerks.Total(PerkStat.Lightning);
                float poisonMul = mageMul + BranchPerks.Total(PerkStat.Poison);
                float spiritMul = mageMul + BranchPerks.Total(PerkStat.Spirit);
                // With MageAnyWeapon on, any non-ElementalMagic item also gets the mage bonus on
                // its melee and pierce multipliers.
                if (NodeEffects.MageAnyWeapon != null && NodeEffects.MageAnyWeapon.Value
                    && __instance.m_shared != null
                    && __instance.m_shared.m_skillType != Skills.SkillType.ElementalMagic)
                {
                    meleeMul += MageBonus(p);
                    rangerMul += MageBonus(p);
                }
                __result.m_blunt *= meleeMul + BranchPerks.Total(PerkStat.Blunt);
                __result.m_slash *= meleeMul + BranchPerks.Total(PerkStat.Slash);
                __result.m_pierce *= rangerMul;
                __result.m_fire *= fireMul;
                __result.m_frost *= frostMul;
                __result.m_lightning *= lightningMul;
                __result.m_poison *= poisonMul;
                __result.m_spirit *= spiritMul;
                float mastery = EternalActiveAbilities.WeaponMasteryDamageMultiplier(p, __instance);
                if (mastery > 1f)
                {
                    __result.m_blunt *= mastery;
                    __result.m_slash *= mastery;
                    __result.m_pierce *= mastery;
                    __result.m_chop *= mastery;
                }
            }
            catch (Exception ex) { BrareViaPlugin.Log.LogDebug("EternalSkillTree GetDamage perk skipped: " + ex.Message); }
        }

        /// <summary>
        /// Picks the first ItemData among the hooked method's arguments, or passes null when there
        /// is none.
        /// </summary>
        private static void ItemTooltipPostfix(object[] __args, ref string __result)
        {
            ItemTooltipPostfixFor(__args != null ? Array.Find(__args, a => a is ItemDrop.ItemData) as ItemDrop.ItemData : null, ref __result);
        }

        private static void ItemTooltipPostfix0(ItemDrop.ItemData __0, ref string __result)
        {
            ItemTooltipPostfixFor(__0, ref __result);
        }

        /// <summary>
        /// Appends a bonus breakdown to weapon, bow, tool and torch tooltips. The sums mirror
        /// GetDamagePostfix as fractions above 1. It runs in two passes: it first leaves if every
        /// bonus is zero, then zeroes the bonuses for damage types the item does not deal.
        /// </summary>
        private static void ItemTooltipPostfixFor(ItemDrop.ItemData item, ref string __result)
        {
            try
            {
                if (string.IsNullOrEmpty(__result)) return;
                // Master toggle: off = tooltips are pure vanilla (no "Eternal skill
                // tree:" breakdown appended).
                if (Enabled == null || !Enabled.Value) return;
                Player p = Player.m_localPlayer;
                if (item == null || item.m_shared == null || p == null) return;
                ItemDrop.ItemData.ItemType ty = item.m_shared.m_itemType;
                if (ty != ItemDrop.ItemData.ItemType.OneHandedWeapon
                    && ty != ItemDrop.ItemData.ItemType.TwoHandedWeapon
                    && ty != ItemDrop.ItemData.ItemType.Bow
                    && ty != ItemDrop.ItemData.ItemType.Tool
                    && ty != ItemDrop.ItemData.ItemType.Torch
                    && ty != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) return;
                float melee = MeleeDamageBonus(p) + BranchPerks.Total(PerkStat.Melee);
                float blunt = BranchPerks.Total(PerkStat.Blunt);
                float slash = BranchPerks.Total(PerkStat.Slash);
                float mage = MageBonus(p);
                float ranger = RangerBonus(p) + BranchPerks.Total(PerkStat.Pierce);
                ranger += MeleeDamageBonus(p) + BranchPerks.Total(PerkStat.Melee);
                float rangerSneak = RangerSneakDamageBonus(p);
                float fire = mage + BranchPerks.Total(PerkStat.Fire);
                float frost = mage + BranchPerks.Total(PerkStat.Frost);
                float lightning = mage + BranchPerks.Total(PerkStat.Lightning);
                float poison = mage + BranchPerks.Total(PerkStat.Poison);
                float spirit = mage + BranchPerks.Total(PerkStat.Spirit);
                if (NodeEffects.MageAnyWeapon != null && NodeEffects.MageAnyWeapon.Value
                    && item.m_shared.m_skillType != Skills.SkillType.ElementalMagic)
                {
                    melee += mage;
                    ranger += mage;
                }
                // This early exit avoids calling GetDamage on items that would show nothing.
                if (melee <= 0f && blunt <= 0f && slash <= 0f && fire <= 0f && frost <= 0f
                    && lightning <= 0f && poison <= 0f && spirit <= 0f && ranger <= 0f
                    && rangerSneak <= 0f) return;
                HitData.DamageTypes damage = default(HitData.DamageTypes);
                // If GetDamage throws, damage stays all zero. Every typed bonus is then dropped
                // and only the sneak line can remain.
                try { damage = item.GetDamage(); }
                catch { }
                bool hasBlunt = damage.m_blunt > 0f;
                bool hasSlash = damage.m_slash > 0f;
                if (!hasBlunt) blunt = 0f;
                if (!hasSlash) slash = 0f;
                // The generic melee bonus is shown only through the blunt or slash lines, so it is
                // dropped when the item deals neither.
                if (!hasBlunt && !hasSlash) melee = 0f;
                if (damage.m_pierce <= 0f) ranger = 0f;
                if (damage.m_fire <= 0f) fire = 0f;
                if (damage.m_frost <= 0f) frost = 0f;
                if (damage.m_lightning <= 0f) lightning = 0f;
                if (damage.m_poison <= 0f) poison = 0f;
                if (damage.m_spirit <= 0f) spirit = 0f;
                if (melee <= 0f && blunt <= 0f && slash <= 0f && fire <= 0f && frost <= 0f
                    && lightning <= 0f && poison <= 0f && spirit <= 0f && ranger <= 0f
                    && rangerSneak <= 0f) return;
                System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
                // When the blunt and slash perks match within 0.0005, one combined line is shown.
                // {0:P0} prints a fraction as a whole percent, so 0.15 shows as 15 percent.
                if (hasBlunt && hasSlash && Mathf.Abs(blunt - slash) < 0.0005f)
                {
                    if (melee + blunt > 0f) lines.Add(string.Format("Blunt / slash +{0:P0}", melee + blunt));
                }
                else
                {
                    if (hasBlunt && melee + blunt > 0f) lines.Add(string.Format("Blunt +{0:P0}", melee + blunt));
                    if (hasSlash && melee + slash > 0f) lines.Add(string.Format("Slash +{0:P0}", melee + slash));
                }
                float mastery = EternalActiveAbilities.WeaponMasteryDamageMultiplier(p, item);
                // The mastery multiplier is shown as its gain, so 1.2 reads as +20 percent.
                if (mastery > 1f) lines.Add(string.Format("Weapon Mastery +{0:P0}", mastery - 1f));
                if (ranger > 0f) lines.Add(string.Format("Pierce +{0:P0}", ranger));
                if (fire > 0f) lines.Add(string.Format("Fire +{0:P0}", fire));
                if (frost > 0f) lines.Add(string.Format("Frost +{0:P0}", frost));
                if (lightning > 0f) lines.Add(string.Format("Lightning +{0:P0}", lightning));
                if (poison > 0f) lines.Add(string.Format("Poison +{0:P0}", poison));
                if (spirit > 0f) lines.Add(string.Format("Spirit +{0:P0}", spirit));
                if (rangerSneak > 0f) lines.Add(string.Format("While sneaking +{0:P0}", rangerSneak));
                // The block is added after a blank line and wrapped in a rich-text color tag.
                __result = __result + "\n\n<color=#9fd8ff>Eternal skill tree:\n" + string.Join("\n", lines.ToArray()) + "</color>";
            }
            catch { }
        }

        /// <summary>
        /// Returning false skips the game's stagger for the local player when Unstoppable or
        /// IgnoreStagger applies. It returns true for everyone else, and also after an exception.
        /// </summary>
        private static bool StaggerPrefix(Character __instance)
        {
            try
            {
                Player local = Player.m_localPlayer;
                if (__instance == local && EternalActiveAbilities.HasUnstoppable(local)) return false;
                if (__instance == local && NodeEffects.IgnoreStagger(local)) return false;
            }
            catch (Exception ex) { BrareViaPlugin.Log.LogDebug("EternalSkillTree Unstoppable hook skipped: " + ex.Message); }
            return true;
        }

        /// <summary>
        /// Runs after damage lands, so a local player's hit can trigger a cleave on the struck
        /// character.
        /// </summary>
        private static void DamagePostfix(Character __instance, HitData hit)
        {
            try
            {
                Player attacker = hit != null ? hit.GetAttacker() as Player : null;
                if (attacker == Player.m_localPlayer)
                    EternalActiveAbilities.TryCleave(attacker, __instance, hit);
            }
            catch (Exception ex) { BrareViaPlugin.Log.LogDebug("Eternal Cleaving Strikes hook skipped: " + ex.Message); }
        }

        /// <summary>
        /// HitData.DamageTypes is a struct, so the hit's damage is edited as a copy and written
        /// back only when changed is set. The local player's outgoing hits gain offhand, grip,
        /// savage, node and sneak bonuses. Hits from any player gain Battle Cry. Damage taken by
        /// the local player is cut by the keep factor. While CleaveInProgress is set, the outgoing
        /// bonuses and Battle Cry are not applied.
        /// </summary>
        private static void DamagePrefix(Character __instance, HitData hit)
        {
            try
            {
                Player local = Player.m_localPlayer;
                if (local == null || hit == null) return;
                Character attacker = hit.GetAttacker();
                HitData.DamageTypes damage = hit.m_damage;
                bool changed = false;
                if (attacker == local && !EternalActiveAbilities.CleaveInProgress)
                {
                    AddOffhandDamage(local, hit, ref damage);
                    float gripSkill = OneHandedGripSkill(local);
                    // The grip bonus applies only when OneHandedGripSkill returns a non-negative
                    // value and the hit's skill matches the right-hand item's skill.
                    if (gripSkill >= 0f && hit.m_skill == HandItem(local, RightItemField).m_shared.m_skillType)
                    {
                        float gripMul = OneHandedGripDamage(gripSkill);
                        damage.Modify(gripMul);
                    }
                    float savage = EternalActiveAbilities.SavageStrikesDamageMultiplier(local);
                    if (savage > 1f)
                    {
                        damage.m_blunt *= savage;
                        damage.m_slash *= savage;
                        damage.m_pierce *= savage;
                        damage.m_chop *= savage;
                        damage.m_pickaxe *= savage;
                    }
                    NodeEffects.Dealt(local, __instance, hit, ref damage);
                    // At Ranger tier 3 a sneaking hit is multiplied by 1.06. The 1.001 threshold
                    // skips the multiply when there is no bonus.
                    float sneakMul = 1f;
                    if (local.IsSneaking()) sneakMul += RangerSneakDamageBonus(local);
                    if (sneakMul > 1.001f)
                    {
                        damage.m_blunt *= sneakMul;
                        damage.m_slash *= sneakMul;
                        damage.m_fire *= sneakMul;
                        damage.m_frost *= sneakMul;
                        damage.m_lightning *= sneakMul;
                        damage.m_poison *= sneakMul;
                        damage.m_spirit *= sneakMul;
                        damage.m_pierce *= sneakMul;
                    }
                    changed = true;
                }
                Player attackerPlayer = attacker as Player;
                if (attackerPlayer != null && !EternalActiveAbilities.CleaveInProgress)
                {
                    float battleCry = EternalActiveAbilities.BattleCryDamageMultiplier(attackerPlayer);
                    if (battleCry > 1f)
                    {
                        damage.Modify(battleCry);
                        changed = true;
                    }
                }
                // A hit by the local player on itself goes through both the outgoing block and
                // this block.
                if (__instance == local)
                {
                    // keep is the share of damage kept. With TakenKeep 1, Warrior tier 2 (0.9) and
                    // reduction perks of 0.7 capped to 0.6 (0.4), keep is 0.36 before the ability
                    // multipliers.
                    float keep = NodeEffects.TakenKeep(local, hit) * (1f - WarriorReduction(local))
                        * (1f - Mathf.Min(0.6f, BranchPerks.Total(PerkStat.Reduction)));
                    if (EternalActiveAbilities.HasLastStandDefense(local))
                        keep *= EternalActiveAbilities.LastStandDamageKeepMultiplier(local);
                    keep *= EternalActiveAbilities.IronSkinDamageKeepMultiplier(local);
                    keep *= EternalActiveAbilities.NatureDefenseKeepMultiplier(local);
                    damage.m_blunt *= keep;
                    damage.m_slash *= keep;
                    damage.m_pierce *= keep;
                    damage.m_chop *= keep;
                    damage.m_pickaxe *= keep;
                    damage.m_fire *= keep;
                    damage.m_frost *= keep;
                    damage.m_lightning *= keep;
                    damage.m_poison *= keep;
                    damage.m_spirit *= keep;
                    changed = true;
                }
                if (changed) hit.m_damage = damage;
            }
            catch (Exception ex) { BrareViaPlugin.Log.LogDebug("EternalSkillTree damage perk skipped: " + ex.Message); }
        }

        /// <summary>
        /// Replaces the max-health argument for the local player with base * max(0, 1 + warrior and
        /// health perks) + armor bonus, floored at 0. Base 100 with 0.2 in bonuses and a buff of 10
        /// gives 130. The base and the result are stored in _baseMaxHealth and _lastMaxHealth.
        /// </summary>
        private static void BoostMaxHealthPrefix(Character __instance, ref float __0)
        {
            try
            {
                Player local = Player.m_localPlayer;
                if (__instance == null || local == null || __instance != local) return;
                float baseMax = __0;
                float warriorHP = WarriorHealthBonus(local) + BranchPerks.Total(PerkStat.Health);
                float archetypeHP = baseMax * Mathf.Max(0f, 1f + warriorHP);
                float buffHP = AngelicArmorAffixes.HealthBonus(local);
                float target = Mathf.Max(0f, archetypeHP + buffHP);
                _baseMaxHealth = baseMax;
                _lastMaxHealth = target;
                __0 = target;
            }
            catch (Exception ex) { BrareViaPlugin.Log.LogDebug("Eternal health bonus skipped: " + ex.Message); }
        }

        /// <summary>
        /// Snapshots stamina before the game's max-stamina setter runs. NaN marks no snapshot,
        /// which makes RestoreSetterClamp do nothing.
        /// </summary>
        private static void CaptureBeforeSetMaxStamina(Player __instance)
        {
            try
            {
                _staminaBeforeSetMax = __instance == Player.m_localPlayer && _staminaField != null
                    ? Convert.ToSingle(_staminaField.GetValue(__instance))
                    : float.NaN;
            }
            catch { _staminaBeforeSetMax = float.NaN; }
        }

        /// <summary>
        /// Reads the maximum the game just set and extends it with the multiplier and affix bonus.
        /// It then undoes a clamp the setter applied to the current stamina. Clearing the snapshot
        /// in finally keeps it from being reused by a later call.
        /// </summary>
        private static void ApplyAfterSetMaxStamina(Player __instance)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || _maxStaminaField == null) return;
                float setClamp = Convert.ToSingle(_maxStaminaField.GetValue(__instance));
                ApplyBackingMaximum(_maxStaminaField, __instance, ref _baseMaxStamina, ref _lastMaxStamina,
                    1f + MaxStaminaBonus(__instance), AngelicUtilityAffixes.StaminaBonus(__instance));
                RestoreSetterClamp(_staminaField, __instance, _staminaBeforeSetMax, setClamp, _lastMaxStamina);
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log.LogDebug("Eternal stamina setter sync skipped: " + ex.Message);
            }
            finally
            {
                _staminaBeforeSetMax = float.NaN;
            }
        }

        private static void CaptureBeforeSetMaxEitr(Player __instance)
        {
            try
            {
                _eitrBeforeSetMax = __instance == Player.m_localPlayer && _eitrField != null
                    ? Convert.ToSingle(_eitrField.GetValue(__instance))
                    : float.NaN;
            }
            catch { _eitrBeforeSetMax = float.NaN; }
        }

        private static void ApplyAfterSetMaxEitr(Player __instance)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || _maxEitrField == null) return;
                float setClamp = Convert.ToSingle(_maxEitrField.GetValue(__instance));
                // Eitr uses a multiplier of 1, so all of its bonuses are flat additions to the
                // maximum.
                ApplyBackingMaximum(_maxEitrField, __instance, ref _baseMaxEitr, ref _lastMaxEitr,
                    1f, MageMaxEitrBonus(__instance) + BranchPerks.Total(PerkStat.Eitr) + AngelicUtilityAffixes.EitrBonus(__instance));
                RestoreSetterClamp(_eitrField, __instance, _eitrBeforeSetMax, setClamp, _lastMaxEitr);
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log.LogDebug("Eternal Eitr setter sync skipped: " + ex.Message);
            }
            finally
            {
                _eitrBeforeSetMax = float.NaN;
            }
        }

        /// <summary>
        /// Restores the value only when the extended maximum exceeds the clamp by more than 0.01,
        /// the snapshot exceeded it by more than 0.05, and the current value sits within 0.05 of
        /// the clamp. With clamp 100, extended 130 and current 100, a snapshot of 120 is restored
        /// to 120 and a snapshot of 140 becomes 130.
        /// </summary>
        private static void RestoreSetterClamp(FieldInfo resourceField, Player player, float before,
            float clamp, float extendedMaximum)
        {
            if (resourceField == null || float.IsNaN(before) || float.IsNaN(clamp)
                || float.IsNaN(extendedMaximum) || extendedMaximum <= clamp + 0.01f
                || before <= clamp + 0.05f) return;
            if (Mathf.Abs(Convert.ToSingle(resourceField.GetValue(player)) - clamp) <= 0.05f)
                resourceField.SetValue(player, Mathf.Min(before, extendedMaximum));
        }

        // Vanilla's UpdateStats/SetMaxStamina/SetMaxEitr can clamp an over-spent exertion
        // resource to the old backing maximum before the matching Apply...MaximaPostfix
        // sees it. Snapshot it in the prefix and restore only that resource when it is
        // knocked to the old clamp while the new kit maximum is higher.
        private static void CaptureResourceBeforeUpdate(Player __instance)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;
                _staminaBeforeUpdate = _staminaField != null
                    ? Convert.ToSingle(_staminaField.GetValue(__instance))
                    : float.NaN;
                _eitrBeforeUpdate = _eitrField != null
                    ? Convert.ToSingle(_eitrField.GetValue(__instance))
                    : float.NaN;
                // The baseline prefers the stored base maximum, and falls back to the current
                // maximum field before one has been recorded.
                _staminaBaselineBeforeUpdate = !float.IsNaN(_baseMaxStamina)
                    ? _baseMaxStamina
                    : _maxStaminaField != null ? Convert.ToSingle(_maxStaminaField.GetValue(__instance)) : float.NaN;
                _eitrBaselineBeforeUpdate = !float.IsNaN(_baseMaxEitr)
                    ? _baseMaxEitr
                    : _maxEitrField != null ? Convert.ToSingle(_maxEitrField.GetValue(__instance)) : float.NaN;
            }
            catch
            {
                // On failure both resource snapshots become NaN, so the postfix's restore steps do
                // nothing.
                _staminaBeforeUpdate = _eitrBeforeUpdate = float.NaN;
            }
        }

        /// <summary>
        /// Recomputes both extended maxima, then passes the base maxima as the clamp values when
        /// repairing resources clamped during the update.
        /// </summary>
        private static void ApplyBackingMaximaPostfix(Player __instance)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;
                ApplyBackingMaximum(_maxStaminaField, __instance, ref _baseMaxStamina, ref _lastMaxStamina,
                    1f + MaxStaminaBonus(__instance), AngelicUtilityAffixes.StaminaBonus(__instance));
                ApplyBackingMaximum(_maxEitrField, __instance, ref _baseMaxEitr, ref _lastMaxEitr,
                    1f, MageMaxEitrBonus(__instance) + BranchPerks.Total(PerkStat.Eitr) + AngelicUtilityAffixes.EitrBonus(__instance));
                RestoreIfClampedByOldMaximum(_staminaField, __instance, _staminaBeforeUpdate,
                    _baseMaxStamina, _lastMaxStamina);
                RestoreIfClampedByOldMaximum(_eitrField, __instance, _eitrBeforeUpdate,
                    _baseMaxEitr, _lastMaxEitr);
            }
            catch (Exception ex) { BrareViaPlugin.Log.LogDebug("EternalSkillTree maximum-stat sync skipped: " + ex.Message); }
        }

        /// <summary>
        /// Uses the same rule as RestoreSetterClamp, with the old base maximum as the clamp. With
        /// base 100, new maximum 125, a snapshot of 110 and a current value of 100, the resource is
        /// set back to 110.
        /// </summary>
        private static void RestoreIfClampedByOldMaximum(FieldInfo resourceField, Player player, float before,
            float clampMaximum, float newMaximum)
        {
            if (resourceField == null || float.IsNaN(before) || float.IsNaN(clampMaximum)
                || float.IsNaN(newMaximum) || newMaximum <= clampMaximum + 0.01f || before <= clampMaximum + 0.05f) return;
            if (Mathf.Abs(Convert.ToSingle(resourceField.GetValue(player)) - clampMaximum) <= 0.05f)
                resourceField.SetValue(player, Mathf.Min(before, newMaximum));
        }

    }
}
