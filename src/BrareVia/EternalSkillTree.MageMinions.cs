/*
 * Controls the local player's attack animation speed, logs attack debug data, applies the
 * hand-slot rules for shields and dual wielding, and runs the Mage archetype's minion powers.
 * UpdateSwingSpeed runs every frame. It caches the player's Animator and saves the speed from
 * before a boost so it can restore it later. UpdateMagePowers counts down the summon cooldown and
 * calls UpdateMageMinions every half second. That pass either recalls minions while flying, or
 * reloads the tracked minions, makes each one follow the player and sends them at the nearest
 * hostile. Minions are tracked both as live Character references in MageMinions and as ZDO ids in
 * MageMinionIds, so ones that unload can be picked up again when they reload. Reflection lookups
 * for tame, follow, target, alert and the external summon API are cached in static fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace BrareVia {
internal sealed partial class EternalSkillTree : MonoBehaviour {

    /// <summary>Speeds up the attack animation while it runs: one-handed grip
    /// speed, the Ranger's bow draw, or fire staff casts. The previous speed is
    /// restored once no boost applies.</summary>
    private void UpdateSwingSpeed(Player player)
    {
        // Returns early when no boost is active and no attack is running. Once a boost is active,
        // the method keeps running after the attack ends so it can restore the speed.
        if (!_swingBoosted && !player.InAttack())
        {
            return;
        }
        Animator animator = _animCached;
        // The Animator is read by reflection only when the cache is empty or the player object has
        // changed.
        if (animator == null || _animOwner != player)
        {
            animator = AnimatorField == null ? null : AnimatorField.GetValue(player) as Animator;
            _animOwner = player;
            _animCached = animator;
        }
        if (animator == null)
        {
            return;
        }
        float targetMul = 1f;
        // Order of precedence: the one-handed grip speed wins (a negative skill value means the
        // grip does not apply), then the Ranger draw, then the fire staff multiplier.
        float gripSkill = player.InAttack() ? OneHandedGripSkill(player) : -1f;
        if (gripSkill >= 0f)
        {
            targetMul = OneHandedGripSpeed(gripSkill);
        }
        else if (IsRangerRangedDrawing(player))
        {
            targetMul = RangerFireAnimMul(player);
        }
        else
        {
            // Early staffs: fire staff casts may run faster.
            float staffMul = Eternal.EarlyStaffs.EarlyStaffsFeature.FireCastMul(player);
            // Staff multipliers at or below 1.01 count as no boost.
            if (staffMul > 1.01f)
            {
                targetMul = staffMul;
            }
        }

        // A multiplier within 0.01 of 1 counts as no boost, and that restores the saved speed.
        if (Mathf.Abs(targetMul - 1f) > 0.01f)
        {
            // The base speed is captured only on the first boosted frame. Later frames multiply
            // that saved value, not the current speed, so the boost never compounds. For example,
            // a saved speed of 1.0 with a multiplier of 1.5 stays at 1.5 on every frame.
            if (!_swingBoosted)
            {
                _swingPrevSpeed = animator.speed;
                _swingBoosted = true;
            }
            animator.speed = _swingPrevSpeed * targetMul;
        }
        else if (_swingBoosted)
        {
            animator.speed = _swingPrevSpeed;
            _swingBoosted = false;
        }
    }

    /// <summary>Animation speed multiplier for the Ranger's draw: one more step
    /// for every Ranger stone claimed.</summary>
    private static float RangerFireAnimMul(Player player)
    {
        // Archetype index 1 is counted as Ranger, and other players get no boost. With 2 Ranger
        // stones the multiplier is 1 + 2 = 3, so the draw plays three times as fast.
        int rangerCount = player == Player.m_localPlayer ? CurrentArchetypeCount(player, 1) : 0;
        return rangerCount <= 0 ? 1f : 1f + rangerCount;
    }

    /// <summary>Bows and crossbows count as the Ranger's ranged weapons.</summary>
    private static bool IsRangerRangedWeapon(ItemDrop.ItemData item)
    {
        if (item?.m_shared == null)
        {
            return false;
        }
        // The Bow item type is enough on its own. Otherwise the skill type decides, so crossbows
        // match through the Crossbows skill.
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
        {
            return true;
        }
        // If reading the skill type throws, the item is treated as not a ranged weapon.
        try
        {
            if (item.m_shared.m_skillType == Skills.SkillType.Bows)
            {
                return true;
            }
            if (item.m_shared.m_skillType == Skills.SkillType.Crossbows)
            {
                return true;
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// True only for the local player with at least one Ranger stone, a bow or crossbow in the
    /// right hand, and an attack in progress.
    /// </summary>
    private static bool IsRangerRangedDrawing(Player player)
    {
        if (player == null || player != Player.m_localPlayer)
        {
            return false;
        }
        if (CurrentArchetypeCount(player, 1) < 1)
        {
            return false;
        }
        if (!IsRangerRangedWeapon(HandItem(player, RightItemField)))
        {
            return false;
        }
        try
        {
            if (player.InAttack())
            {
                return true;
            }
        }
        catch
        {
        }
        return false;
    }

    // Debug logging of the attack animation state.

    private static void DebugLog(string text)
    {
        BrareViaPlugin.Log.LogInfo("[SkillTreeDebug] " + text);
    }

    /// <summary>All primitive/string fields of an object on one line: swing timings,
    /// animation names, aux clips, everything worth comparing between weapons.</summary>
    private static string DumpFields(object o, string[] filters)
    {
        if (o == null)
        {
            return "null";
        }
        StringBuilder sb = new StringBuilder();
        // Only public instance fields of primitive, enum or string type are written. Fields
        // holding objects are skipped so the output stays on one flat line.
        foreach (FieldInfo f in o.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            Type t = f.FieldType;
            if (!(t.IsPrimitive || t.IsEnum || t == typeof(string)))
            {
                continue;
            }
            // A null filter list keeps every field. Otherwise a field stays only if its name
            // contains one of the filters, ignoring case.
            if (filters != null && !filters.Any(x => f.Name.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                continue;
            }
            object v;
            // A field whose read throws is skipped instead of ending the whole dump.
            try
            {
                v = f.GetValue(o);
            }
            catch
            {
                continue;
            }
            sb.Append(f.Name).Append('=').Append(v).Append("; ");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Logs the shared item data filtered by SharedFilters, then the primary and secondary attack
    /// objects unfiltered. The attacks are looked up by field name, so a missing field is simply
    /// left out.
    /// </summary>
    private static void DumpItem(string label, ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null)
        {
            DebugLog(label + ": (empty)");
            return;
        }
        object shared = item.m_shared;
        DebugLog(label + ": " + item.m_shared.m_name + " | " + DumpFields(shared, SharedFilters));
        foreach (string child in new[] { "m_attack", "m_secondaryAttack" })
        {
            FieldInfo info = shared.GetType().GetField(child, BindingFlags.Public | BindingFlags.Instance);
            if (info != null)
            {
                DebugLog(label + " " + child + ": " + DumpFields(info.GetValue(shared), null));
            }
        }
    }

    /// <summary>The player's Animator: every parameter with its current value, and the
    /// names of the clips each layer is playing.</summary>
    private static void DumpAnimator(Player player, string label)
    {
        Animator animator = AnimatorField == null ? null : AnimatorField.GetValue(player) as Animator;
        if (animator == null)
        {
            DebugLog(label + ": no animator");
            return;
        }
        // The parameter names and types are logged only once, through a static flag. Later dumps
        // log only the values.
        if (!_animatorParamsDumped)
        {
            _animatorParamsDumped = true;
            DebugLog("animator parameters: " + string.Join(", ",
                animator.parameters.Select(p => p.name + ":" + p.type.ToString()).ToArray()));
        }
        StringBuilder sb = new StringBuilder();
        sb.Append("speed=").Append(animator.speed).Append("; values: ");
        // Only int, bool and float parameters are read, so trigger parameters do not appear in the
        // values.
        foreach (AnimatorControllerParameter p in animator.parameters)
        {
            if (p.type == AnimatorControllerParameterType.Int)
            {
                sb.Append(p.name).Append('=').Append(animator.GetInteger(p.name)).Append(' ');
            }
            else if (p.type == AnimatorControllerParameterType.Bool)
            {
                sb.Append(p.name).Append('=').Append(animator.GetBool(p.name)).Append(' ');
            }
            else if (p.type == AnimatorControllerParameterType.Float)
            {
                sb.Append(p.name).Append('=').Append(animator.GetFloat(p.name).ToString("0.##")).Append(' ');
            }
        }
        sb.Append("| clips: ");
        // Layers with no clip playing are left out of the clip list.
        for (int layer = 0; layer < animator.layerCount; layer++)
        {
            string clips = string.Join("/", animator.GetCurrentAnimatorClipInfo(layer)
                .Where(c => c.clip != null).Select(c => c.clip.name).ToArray());
            if (clips.Length > 0)
            {
                sb.Append(animator.GetLayerName(layer)).Append('[').Append(clips).Append("] ");
            }
        }
        DebugLog(label + ": " + sb);
    }

    /// <summary>
    /// Runs only when DebugAnimations is on and the instance is the local player. Any exception is
    /// logged at debug level, so the logging cannot interrupt the attack.
    /// </summary>
    private static void AttackDebugPostfix(Humanoid __instance)
    {
        try
        {
            if (DebugAnimations == null || !DebugAnimations.Value)
            {
                return;
            }
            Player player = __instance as Player;
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }
            DebugLog("---- attack start | dualWield=" + DualWieldActive(player) + " oneHandGrip=" + OneHandGripActive(player) + " Warrior=" + CurrentArchetypeCount(player, 2));
            DumpItem("right hand", HandItem(player, RightItemField));
            DumpItem("left hand", HandItem(player, LeftItemField));
            DumpAnimator(player, "animator at attack start");
            // A second look when the state has had time to pick up the swing.
            if (_inst != null)
            {
                // Coroutines need a live MonoBehaviour, so this one runs on _inst. Without it,
                // only the first dump is written.
                _inst.StartCoroutine(DelayedAnimatorLog(player));
            }
        }
        catch (Exception ex)
        {
            BrareViaPlugin.Log.LogDebug("EternalSkillTree debug log skipped: " + ex.Message);
        }
    }

    private static System.Collections.IEnumerator DelayedAnimatorLog(Player player)
    {
        yield return new WaitForSeconds(0.15f);
        try
        {
            // Unity's overloaded null check also catches a player that was destroyed during the
            // wait.
            if (player != null)
            {
                DumpAnimator(player, "animator 0.15s into attack");
            }
        }
        catch
        {
        }
    }

    /// <summary>Without the one-hand grip, a shield is taken off while a two-handed
    /// melee weapon is held; without dual wield, a second one-handed weapon is taken
    /// off the left hand.</summary>
    private static void EnforceDualWield(Player player)
    {
        // When PovTaken reports "dual", none of these hand rules are applied.
        if (PovTaken("dual"))
        {
            return;
        }
        // The shield rule runs before the dual wield check, so it also applies when dual wield is
        // active.
        if (!OneHandGripActive(player) && IsTwoHandedMelee(HandItem(player, RightItemField)) && IsShield(HandItem(player, LeftItemField)))
        {
            player.UnequipItem(HandItem(player, LeftItemField), false);
        }
        if (DualWieldActive(player))
        {
            return;
        }
        // Both hands are read again here because the shield may have just been unequipped.
        ItemDrop.ItemData left = HandItem(player, LeftItemField);
        // One-handed only: two two-handers carried together is the vanilla style (they share the
        // 2H attack speed), not dual wield, so nothing is detached for that.
        if (IsOneHandedWeapon(left) && IsOneHandedWeapon(HandItem(player, RightItemField)))
        {
            player.UnequipItem(left, false);
        }
    }

    /// <summary>Warrior: extra melee damage for every Warrior stone claimed.</summary>
    internal static float MeleeDamageBonus(Player player)
    {
        // Other players get 0. Archetype 2 is counted as Warrior, so 3 stones give 0.06 × 3 =
        // 0.18.
        if (player != Player.m_localPlayer)
        {
            return 0f;
        }
        return 0.06f * CurrentArchetypeCount(player, 2);
    }

    /// <summary>Mage: a bonus of 0.09 for every Mage stone claimed.</summary>
    internal static float MageBonus(Player player)
    {
        // Archetype 0 is counted as Mage. For example, 2 stones return 0.18, and other players get
        // 0.
        return player == Player.m_localPlayer ? 0.09f * CurrentArchetypeCount(player, 0) : 0f;
    }

    /// <summary>
    /// Adds 20 max eitr per Mage stone for the local player. The early staffs bonus is added for
    /// any player.
    /// </summary>
    internal static float MageMaxEitrBonus(Player player) =>
        (player == Player.m_localPlayer ? 20f * CurrentArchetypeCount(player, 0) : 0f) + Eternal.EarlyStaffs.EarlyStaffsFeature.EitrBonus(player);

    /// <summary>
    /// Adds 0.06 per Mage stone, for example 0.3 at five stones, and only for the local player.
    /// </summary>
    internal static float MageEitrRegenBonus(Player player) =>
        player == Player.m_localPlayer ? 0.06f * CurrentArchetypeCount(player, 0) : 0f;

    /// <summary>
    /// Off when PovTaken reports either "minions" or "taming". Otherwise it needs the local player
    /// with at least one Mage stone.
    /// </summary>
    internal static bool MagePowersActive(Player player) =>
        !PovTaken("minions") && !PovTaken("taming") && player != null && player == Player.m_localPlayer
            && CurrentArchetypeCount(player, 0) >= 1;

    /// <summary>Tames through whichever of Tame, RPC_SetTamed or SetTamed this game
    /// build has, passing true or 0 when the method takes one argument.</summary>
    private static void TameNow(Tameable t)
    {
        if (t == null)
        {
            return;
        }
        // The lookup runs once. The first candidate with zero or one parameter is cached. If none
        // is found, a warning is logged once and taming stays off for the session.
        if (!_tameLooked)
        {
            _tameLooked = true;
            foreach (string name in new[] { "Tame", "RPC_SetTamed", "SetTamed" })
            {
                MethodInfo mi = AccessTools.Method(typeof(Tameable), name);
                if (mi != null && mi.GetParameters().Length <= 1)
                {
                    _tame = mi;
                    break;
                }
            }
            if (_tame == null)
            {
                BrareViaPlugin.Log.LogWarning("Skill tree: Tameable's tame method was not found; summons are not tamed.");
            }
        }
        if (_tame == null)
        {
            return;
        }
        // The argument is chosen from the cached method's signature. A single parameter of any
        // other type means no call is made.
        ParameterInfo[] ps = _tame.GetParameters();
        if (ps.Length == 0)
        {
            _tame.Invoke(t, null);
        }
        else if (ps[0].ParameterType == typeof(bool))
        {
            _tame.Invoke(t, new object[] { true });
        }
        else if (ps[0].ParameterType == typeof(long))
        {
            _tame.Invoke(t, new object[] { 0L });
        }
    }

    private void UpdateMagePowers(Player player)
    {
        // The cooldown is floored at 0. The minion tick runs every 0.5 s whether or not Mage
        // powers are active, so flight recall and cleanup still happen.
        _mageSummonCd = Mathf.Max(0f, _mageSummonCd - Time.deltaTime);
        _mageMinionTick -= Time.deltaTime;
        if (_mageMinionTick <= 0f)
        {
            _mageMinionTick = 0.5f;
            // Any exception from the minion pass is swallowed so the input checks below still run.
            try
            {
                UpdateMageMinions(player);
            }
            catch
            {
            }
        }

        if (!MagePowersActive(player) || TypingElsewhere())
        {
            return;
        }
        // Pressing Use tries to tame whatever TryMageTame finds.
        if (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse"))
        {
            TryMageTame(player);
        }
        // The summon key is read directly from Unity's Input, so a KeyCode.None binding turns it
        // off.
        if (_mageSummonCd <= 0f && SummonKey != null && SummonKey.Value != KeyCode.None && Input.GetKeyDown(SummonKey.Value))
        {
            TryMageSummon(player);
        }
        // _tapSummonNow is a one-shot request. It is cleared even when the cooldown blocks it, so
        // a tap during cooldown is dropped, not queued. Unlike the key path, this path also plays
        // the summon animation.
        if (_tapSummonNow)
        {
            _tapSummonNow = false;
            if (_mageSummonCd <= 0f)
            {
                PlaySummonAnimation(player);
                TryMageSummon(player);
            }
        }
    }

    private static void EnsureAiMethods()
    {
        // _setFollowTarget doubles as the done-flag. While it is still null, all three lookups run
        // again on each call.
        if (_setFollowTarget != null)
        {
            return;
        }
        // Each lookup uses exact parameter types. Follow and target try MonsterAI first, then
        // BaseAI; Alert tries BaseAI first.
        _setFollowTarget = AccessTools.Method(typeof(MonsterAI), "SetFollowTarget", new[] { typeof(GameObject) })
            ?? AccessTools.Method(typeof(BaseAI), "SetFollowTarget", new[] { typeof(GameObject) });
        _setTarget = AccessTools.Method(typeof(MonsterAI), "SetTarget", new[] { typeof(Character) })
            ?? AccessTools.Method(typeof(BaseAI), "SetTarget", new[] { typeof(Character) });
        _alertAi = AccessTools.Method(typeof(BaseAI), "Alert", Type.EmptyTypes)
            ?? AccessTools.Method(typeof(MonsterAI), "Alert", Type.EmptyTypes);
    }

    /// <summary>Mage: sets the minion's level from the owner's spirit companion
    /// level, kept between 1 and 3.</summary>
    private static void ApplyMageCompanionRank(Character ch, Player owner)
    {
        if (ch == null || owner == null)
        {
            return;
        }
        try
        {
            MethodInfo setLevel = AccessTools.Method(typeof(Character), "SetLevel", new[] { typeof(int) });
            if (setLevel != null)
            {
                // A spirit companion level of 5 sets level 3, and a level of 0 sets level 1.
                setLevel.Invoke(ch, new object[] { Mathf.Clamp(EternalActiveAbilities.SpiritCompanionLevel(owner), 1, 3) });
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Makes a character a Mage minion in this order: rank, tamed flag, player faction, Tameable
    /// taming, follow target, then tracking by reference and by ZDO id. Each step has its own try,
    /// so one failing step does not skip the rest.
    /// </summary>
    private static void RegisterMageMinion(Character ch, Player owner)
    {
        if (ch == null || owner == null)
        {
            return;
        }
        ApplyMageCompanionRank(ch, owner);
        try
        {
            MethodInfo setTamed = AccessTools.Method(typeof(Character), "SetTamed", new[] { typeof(bool) });
            setTamed?.Invoke(ch, new object[] { true });
        }
        catch
        {
        }
        try
        {
            ch.m_faction = Character.Faction.Players;
        }
        catch
        {
        }
        try
        {
            TameNow(ch.GetComponent<Tameable>());
        }
        catch
        {
        }
        EnsureAiMethods();
        try
        {
            MonsterAI ai = ch.GetComponent<MonsterAI>();
            if (ai != null && _setFollowTarget != null)
            {
                _setFollowTarget.Invoke(ai, new object[] { owner.gameObject });
            }
        }
        catch
        {
        }
        // Both lists are checked before adding, so registering the same minion twice still leaves
        // one entry in each.
        if (!MageMinions.Contains(ch))
        {
            MageMinions.Add(ch);
        }
        try
        {
            ZNetView nv = ch.GetComponent<ZNetView>();
            ZDO zdo = nv?.GetZDO();
            if (zdo != null && !MageMinionIds.Contains(zdo.m_uid))
            {
                MageMinionIds.Add(zdo.m_uid);
            }
        }
        catch
        {
        }
    }

    private static void RefreshLoadedMageMinions()
    {
        if (MageMinionIds.Count == 0 || ZDOMan.instance == null || ZNetScene.instance == null)
        {
            return;
        }
        // Iterates over a copy because ids are removed from the list inside the loop.
        foreach (ZDOID id in MageMinionIds.ToArray())
        {
            try
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                // A missing ZDO means the minion no longer exists, so its id is dropped. A minion
                // with a ZDO but no loaded instance keeps its id for a later pass.
                if (zdo == null)
                {
                    MageMinionIds.Remove(id);
                    continue;
                }
                ZNetView nv = ZNetScene.instance.FindInstance(zdo);
                if (nv == null)
                {
                    continue;
                }
                Character ch = nv.GetComponent<Character>();
                if (ch != null && !ch.IsDead() && !MageMinions.Contains(ch))
                {
                    MageMinions.Add(ch);
                }
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log.LogDebug("Mage companion refresh: " + ex.Message);
            }
        }
    }

    /// <summary>When the player flies, the Mage's minions are destroyed (ownership is
    /// taken first so the destroy goes through) and one Bone Fragment is given back
    /// for each that was still alive. Minions not loaded yet are kept for a later
    /// pass.</summary>
    private static void RecallMinionsForFlight(Player player)
    {
        // With no ids tracked, the reference list is cleared as well.
        if (MageMinionIds.Count == 0)
        {
            MageMinions.Clear();
            return;
        }
        int returned = 0;
        List<ZDOID> retryIds = new List<ZDOID>();
        try
        {
            if (ZDOMan.instance == null || ZNetScene.instance == null)
            {
                // Returning here skips the list rebuild below, so every id stays tracked until a
                // later call.
                return;
            }
            long session = ZDOMan.GetSessionID();
            foreach (ZDOID id in MageMinionIds.ToArray())
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null)
                {
                    // Ids with no ZDO are not added to retryIds, so the rebuild drops them.
                    continue;
                }
                try
                {
                    zdo.SetOwner(session);
                    ZNetView nv = ZNetScene.instance.FindInstance(zdo);
                    if (nv != null)
                    {
                        // Whether a bone comes back is decided while the
                        // character is still loaded.
                        Character ch = nv.GetComponent<Character>();
                        // A minion only yields a bone if it was loaded and alive before being
                        // destroyed.
                        bool lootCounts = ch != null && !ch.IsDead();
                        ZNetScene.instance.Destroy(nv.gameObject);
                        if (lootCounts)
                        {
                            returned++;
                        }
                    }
                    else
                    {
                        // The character is not instantiated yet (often just a
                        // spawn/load race): give it a later pass.
                        retryIds.Add(id);
                    }
                }
                catch (Exception ex)
                {
                    retryIds.Add(id);
                    BrareViaPlugin.Log.LogDebug("Mage recall: " + ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            // If the outer loop fails, every tracked id not already queued is kept.
            retryIds.AddRange(MageMinionIds.Where(id => !retryIds.Contains(id)));
            BrareViaPlugin.Log.LogDebug("Mage recall: " + ex.Message);
        }
        // Only minions that could not be recalled yet are kept for a later pass.
        MageMinionIds.Clear();
        // Distinct removes repeats. For example, with three ids (one destroyed alive, one not
        // loaded, one without a ZDO) one bone is returned and one id is kept.
        MageMinionIds.AddRange(retryIds.Distinct());
        if (MageMinionIds.Count == 0)
        {
            MageMinions.Clear();
        }
        else
        {
            // While some ids wait for a retry, only dead or destroyed references are dropped.
            MageMinions.RemoveAll(c => c == null || c.IsDead());
        }
        if (returned > 0)
        {
            GiveBones(player, returned);
        }
    }

    // ---------- Path of Valheiman summons ----------
    // Found through that mod's API by reflection.

    private static void FindPovMinionApi()
    {
        if (_povMinionApiLooked)
        {
            return;
        }
        // The flag is set before the lookup, so a failed search runs only once per session and its
        // message appears only once.
        _povMinionApiLooked = true;
        try
        {
            Type creatures = AccessTools.TypeByName("Valheiman.Api.Creatures");
            if (creatures == null)
            {
                return;
            }
            // Scans the public static methods in the API assembly's types whose namespace starts
            // with the prefix. It keeps the first IsSummoned returning bool and the first OwnerOf,
            // each taking one parameter that accepts a Character.
            foreach (Type t in creatures.Assembly.GetTypes())
            {
                if (t.Namespace == null || !t.Namespace.StartsWith("Valheiman", System.StringComparison.Ordinal))
                {
                    continue;
                }
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length != 1 || !ps[0].ParameterType.IsAssignableFrom(typeof(Character)))
                    {
                        continue;
                    }
                    if (m.Name == "IsSummoned" && m.ReturnType == typeof(bool) && _povIsSummoned == null)
                    {
                        _povIsSummoned = m;
                    }
                    else if (m.Name == "OwnerOf" && _povOwnerOf == null)
                    {
                        _povOwnerOf = m;
                    }
                }
            }
            if (_povIsSummoned == null)
            {
                BrareViaPlugin.Log.LogInfo("Mage flight: Path of Valheiman's IsSummoned was not found; its skeletons are not broken when you fly.");
            }
        }
        catch (Exception ex)
        {
            BrareViaPlugin.Log.LogDebug("Mage flight (Path of Valheiman API): " + ex.Message);
        }
    }


    // The reported owner may be a character, a ZDOID, a player or session id,
    // or a player name.

    private static bool OwnedBy(object owner, Player me)
    {
        // Matches by the owner's type: a Character by reference, a ZDOID against the player's id,
        // a long against the player id or this client's session id, and a string against the
        // player name, case-sensitive. Any other type counts as not owned.
        if (owner == null)
        {
            return false;
        }
        if (owner is Character ownerCharacter)
        {
            return ownerCharacter == me;
        }
        if (owner is ZDOID ownerId)
        {
            return ownerId == me.GetZDOID();
        }
        if (owner is long ownerNumber)
        {
            return ownerNumber == me.GetPlayerID() || ownerNumber == ZDOMan.GetSessionID();
        }
        string ownerName = owner as string;
        return ownerName != null && string.Equals(ownerName, me.GetPlayerName(), StringComparison.Ordinal);
    }

    private static void RecallPovThralls(Player player)
    {
        // Throttled to at most once per second through _recallAt.
        if (Time.time < _recallAt)
        {
            return;
        }
        _recallAt = Time.time + 1f;
        FindPovMinionApi();
        if (_povIsSummoned == null || _povOwnerOf == null || player == null || ZNetScene.instance == null)
        {
            return;
        }
        int returned = 0;
        // Iterates over a copy of the roster because characters are destroyed inside the loop.
        foreach (Character ch in Character.GetAllCharacters().ToArray())
        {
            if (ch == null || ch == player || ch.IsDead() || ch.IsPlayer())
            {
                continue;
            }
            bool summoned;
            try
            {
                summoned = (bool)_povIsSummoned.Invoke(null, new object[] { ch });
            }
            catch
            {
                continue;
            }
            if (!summoned)
            {
                continue;
            }
            // If OwnerOf throws, owner stays null and the summon counts as not owned.
            object owner = null;
            try
            {
                owner = _povOwnerOf.Invoke(null, new object[] { ch });
            }
            catch
            {
            }
            if (!OwnedBy(owner, player))
            {
                continue;
            }
            try
            {
                ZNetView nv = ch.GetComponent<ZNetView>();
                ZDO zdo = nv != null ? nv.GetZDO() : null;
                if (zdo != null)
                {
                    // Ownership is set to this client's session before destroying, as with the
                    // Mage's own minions.
                    zdo.SetOwner(ZDOMan.GetSessionID());
                }
                ZNetScene.instance.Destroy(ch.gameObject);
                // Each destroyed summon counts toward the bones returned, with no alive check
                // after the destroy.
                returned++;
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log.LogDebug("Mage recall (thrall): " + ex.Message);
            }
        }
        if (returned > 0)
        {
            GiveBones(player, returned);
        }
    }

    /// <summary>Gives Bone Fragments back, one per minion: into the inventory,
    /// dropped in front of the player when they do not fit.</summary>
    private static void GiveBones(Player player, int count)
    {
        try
        {
            // Nothing is given if the item database or the BoneItem prefab is missing.
            ItemDrop prefab = ObjectDB.instance?.GetItemPrefab(BoneItem)?.GetComponent<ItemDrop>();
            if (prefab == null || player == null)
            {
                return;
            }
            Inventory inv = player.GetInventory();
            // Bones are split into stacks of the item's max stack size, at least 1. For example,
            // 120 bones with a max stack of 50 give stacks of 50, 50 and 20.
            int factor = Mathf.Max(1, prefab.m_itemData.m_shared.m_maxStackSize);
            int remaining = count;
            while (remaining > 0)
            {
                ItemDrop.ItemData data = prefab.m_itemData.Clone();
                data.m_stack = Mathf.Min(factor, remaining);
                data.m_dropPrefab = prefab.gameObject;
                remaining -= data.m_stack;
                // A stack that does not fit is dropped at the player's position plus the forward
                // and up vectors.
                if (!inv.CanAddItem(data) || !inv.AddItem(data))
                {
                    ItemDrop.DropItem(data, data.m_stack, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
                }
            }
            // The message reports the full count, including any stacks that were dropped.
            player.Message(MessageHud.MessageType.Center, count == 1 ? "Your skeleton returned to bone (1 Bone Fragment back)." : "Your " + count + " skeletons returned to bone (" + count + " Bone Fragments back).");
        }
        catch (Exception ex)
        {
            BrareViaPlugin.Log.LogDebug("Mage bones: " + ex.Message);
        }
    }

    private static void UpdateMageMinions(Player player)
    {
        if (player == null)
        {
            return;
        }
        ExpireTempSpirits(false);
        // While flying, minions are recalled instead of led.
        if (Flight.Flying && PovTaken("minions") && CurrentArchetypeCount(player, 0) >= 1)
        {
            // With the Path of Valheiman opt-in, its summons owned by this
            // player return to bone too.
            try
            {
                RecallPovThralls(player);
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log.LogDebug("Mage recall (Path of Valheiman): " + ex.Message);
            }
        }
        // While flying with tracked ids, the minions are recalled and the follow-and-attack pass
        // is skipped for this tick.
        if (Flight.Flying && MageMinionIds.Count > 0)
        {
            RecallMinionsForFlight(player);
            return;
        }
        // Pick up loaded minions by id, drop dead ones, and have the rest follow
        // the player and attack the nearest hostile.
        RefreshLoadedMageMinions();
        EnsureAiMethods();
        // Dead or destroyed entries are removed before the rest are led.
        MageMinions.RemoveAll(c => c == null || c.IsDead());
        // One target within 28 units is chosen for all minions this tick.
        Character target = FindNearestHostile(player, 28f);
        foreach (Character ch in MageMinions)
        {
            if (ch == null || ch.IsDead())
            {
                continue;
            }
            // Rank and faction are applied again on every tick.
            ApplyMageCompanionRank(ch, player);
            try
            {
                ch.m_faction = Character.Faction.Players;
            }
            catch
            {
            }
            MonsterAI ai = ch.GetComponent<MonsterAI>();
            BaseAI baseAi = ch.GetComponent<BaseAI>();
            if (ai == null && baseAi == null)
            {
                continue;
            }
            try
            {
                if (_setFollowTarget != null)
                {
                    // Follow and target calls go to MonsterAI when present and fall back to
                    // BaseAI. Alert prefers BaseAI.
                    object inst = ai != null ? (object)ai : baseAi;
                    _setFollowTarget.Invoke(inst, new object[] { player.gameObject });
                }
            }
            catch
            {
            }
            // With no hostile in range, minions only follow and their current targets are left
            // unchanged.
            if (target != null)
            {
                try
                {
                    if (_setTarget != null)
                    {
                        object inst = ai != null ? (object)ai : baseAi;
                        _setTarget.Invoke(inst, new object[] { target });
                    }
                    if (_alertAi != null)
                    {
                        object inst = baseAi != null ? (object)baseAi : ai;
                        _alertAi.Invoke(inst, null);
                    }
                }
                catch
                {
                }
            }
        }
    }

    private static Character FindNearestHostile(Player player, float radius)
    {
        Character best = null;
        // Distances are compared as squares. A radius of 28 starts the bound at 784, and each
        // closer hostile lowers it to its own distance.
        float bestDist = radius * radius;
        List<Character> roster = null;
        try
        {
            roster = Character.GetAllCharacters();
        }
        catch
        {
        }
        if (roster == null || roster.Count == 0)
        {
            return null;
        }
        Vector3 center = player.transform.position;
        foreach (Character ch in roster)
        {
            // The player, dead characters, other players, tamed characters, the player faction and
            // own minions are all skipped before the distance and enemy checks.
            if (ch == null || ch == player || ch.IsDead() || ch.IsPlayer())
            {
                continue;
            }
            try
            {
                if (ch.IsTamed())
                {
                    continue;
                }
            }
            catch
            {
            }
            try
            {
                if (ch.m_faction == Character.Faction.Players)
                {
                    continue;
                }
            }
            catch
            {
            }
            if (MageMinions.Contains(ch))
            {
                continue;
            }
            float d = (ch.transform.position - center).sqrMagnitude;
            // Only a character strictly closer than the current best can replace it.
            if (d >= bestDist)
            {
                continue;
            }
            bool enemy = false;
            try
            {
                MethodInfo isEnemy = AccessTools.Method(typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) });
                if (isEnemy != null)
                {
                    // A character counts as hostile when IsEnemy holds in either direction. A
                    // failed check counts as not hostile.
                    enemy = (bool)isEnemy.Invoke(null, new object[] { player, ch }) || (bool)isEnemy.Invoke(null, new object[] { ch, player });
                }
            }
            catch
            {
                enemy = false;
            }
            if (!enemy)
            {
                continue;
            }
            bestDist = d;
            best = ch;
        }
        return best;
    }
}
}
