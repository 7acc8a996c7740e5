/*
 * Extends a player's hits on ordinary characters with a sweep that heavily hits every totem near
 * the struck target, using a Harmony prefix on Character.Damage(HitData). Apply installs the
 * prefix. DamagePrefix resolves the attacking player, checks the node pair through the cached Owns
 * test and a per-target cooldown, then calls Sweep. Sweep gathers totems from the live character
 * list and a physics overlap, hits or destroys each one, logs the result and starts Verify to
 * report 0.6 s later. The static fields hold state shared across calls: the ownership cache,
 * last-sweep times, and the prune and log timers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // The Wardbreaker: when the owner of a breaker node pair hits a non-totem Character, every Ward Totem
    // within Reach of the struck target is hit with a heavy, unblockable hit.
    // A target that was just handled is skipped for 1.5 s; the log line for "no totem found" is rate-limited.
    internal static class TotemBreaker
    {
        // Radius of the sweep around the struck target.
        private const float Reach = 45f;

        /// <summary>
        /// Ownership cache: the last node string seen and whether it held a pair, reused for any
        /// later call that passes an identical string, whichever player it came from.
        /// </summary>
        private static string _cachedNodeData;
        private static bool _cachedOwns;
        /// <summary>
        /// Time.time after which _last is pruned again; it starts at 0, so the first hit that gets
        /// past the cooldown also prunes.
        /// </summary>
        private static float _nextPrune;
        /// <summary>
        /// Time.time before which the "no totem found" line is not logged again.
        /// </summary>
        private static float _nextNoneLog;

        internal static void Apply(Harmony h)
        {
            // Resolves only the overload that takes a single HitData; it is null when that
            // overload does not exist.
            var damage = AccessTools.Method(typeof(Character), nameof(Character.Damage),
                new[] { typeof(HitData) });

            if (damage != null)
            {
                // The prefix returns void, so the game's own Damage still runs after the sweep.
                h.SafePatch(damage, prefix: new HarmonyMethod(typeof(TotemBreaker), nameof(DamagePrefix)));
            }
            else
            {
                BrareViaPlugin.Log.LogWarning(
                    "TotemBreaker: Character.Damage(HitData) was not found; the ability is unavailable.");
            }
        }

        private static bool Owns(Player p)
        {
            try
            {
                // A missing player, data, key or value counts as not owning, and the cache is left
                // untouched.
                if (p?.m_customData == null ||
                    !p.m_customData.TryGetValue("eternal_skilltree_nodes", out string data) || string.IsNullOrEmpty(data))
                    return false;
                // An identical string returns the cached answer without splitting it again.
                if (string.Equals(data, _cachedNodeData, StringComparison.Ordinal)) return _cachedOwns;

                _cachedNodeData = data;
                // The cache is reset before parsing, so a throw during parsing leaves the new
                // string cached with false.
                _cachedOwns = false;
                // Ids are split on commas and trimmed, so "1_b53, 1_b53a" yields both ids.
                var owned = new HashSet<string>(
                    data.Split(',').Select(x => x.Trim()), StringComparer.Ordinal);
                // Prefixes 0, 1 and 2 are tried, and both ids must share one prefix: "0_b53" with
                // "1_b53a" does not count.
                for (int i = 0; i < 3; i++)
                {
                    if (owned.Contains(i + "_b53") && owned.Contains(i + "_b53a"))
                    {
                        _cachedOwns = true;
                        break;
                    }
                }
                return _cachedOwns;
            }
            catch
            {
                return false;
            }
        }

        internal static bool IsTotem(Character c)
        {
            try
            {
                if (c == null || c is Player) return false;
                string raw = c.m_name ?? "";
                // The raw name is tested first; a name whose localized text contains "totem" also
                // counts.
                if (raw.IndexOf("totem", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                string loc = Localization.instance != null ? Localization.instance.Localize(raw) : raw;
                return loc != null && loc.IndexOf("totem", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Name-only test for objects found by physics, which may have no Character component.
        /// </summary>
        private static bool IsTotemObject(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return false;
            return prefabName.IndexOf("totem", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Maps a struck character's Unity instance id to the Time.time used for its cooldown.
        /// </summary>
        private static readonly Dictionary<int, float> _last = new Dictionary<int, float>();

        private static void DamagePrefix(Character __instance, HitData hit)
        {
            try
            {
                // Hits on totems are skipped, so the heavy hits Sweep deals to totems never start
                // another sweep.
                if (hit == null || __instance == null || __instance is Player || IsTotem(__instance)) return;

                var attacker = hit.GetAttacker() as Player;
                var local = Player.m_localPlayer;
                // Fallback for when GetAttacker yields no Player but the hit's attacker id matches
                // the local player.
                if (attacker == null && local != null && hit.m_attacker == local.GetZDOID()) attacker = local;
                if (attacker == null || !Owns(attacker)) return;

                int instance = __instance.GetInstanceID();
                float now = Time.time;
                // Cooldown: after a sweep at 9.0 s, a hit at 10.0 s is skipped; a miss stored as
                // now - 1 reopens after 0.5 s.
                if (_last.TryGetValue(instance, out float at) && now - at < 1.5f) return;

                // Every 60 s, entries older than 30 s are removed; ToArray copies the keys so the
                // dictionary is not changed while it is enumerated.
                if (now >= _nextPrune)
                {
                    _nextPrune = now + 60f;
                    foreach (int k in _last.Where(kv => now - kv.Value > 30f).Select(kv => kv.Key).ToArray())
                        _last.Remove(k);
                }

                // "(Clone)" is stripped from the name only for the log line.
                int broke = Sweep(__instance.transform.position, attacker,
                    __instance.gameObject.name.Replace("(Clone)", ""));

                // When no totem was hit, the target may trigger a sweep again sooner.
                _last[instance] = broke > 0 ? now : now - 1f;
            }
            catch
            {
                // Harmony faults never reach the game.
            }
        }

        // Every Ward Totem within Reach of center is hit with a heavy, unblockable hit. Anything that is
        // an IDestructible takes the hit through Damage; any other object is destroyed directly.
        internal static int Sweep(Vector3 center, Player attacker, string around)
        {
            // Targets keep the order they were found in; seen dedupes by GameObject instance id
            // across both passes.
            var targets = new List<GameObject>();
            var seen = new HashSet<int>();

            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || !IsTotem(c)) continue;
                // Squared distances are compared against 45 * 45 = 2025, which avoids a square
                // root.
                if ((c.transform.position - center).sqrMagnitude > Reach * Reach) continue;
                if (seen.Add(c.gameObject.GetInstanceID())) targets.Add(c.gameObject);
            }

            try
            {
                // The second pass finds totem objects that are not Characters; an exception ends
                // only this pass and keeps the first pass's targets.
                foreach (var col in Physics.OverlapSphere(center, Reach))
                {
                    if (col == null) continue;
                    var idc = col.GetComponentInParent<IDestructible>() as Component;
                    var nv = col.GetComponentInParent<ZNetView>();
                    // The root is the IDestructible's object, else the ZNetView's, else the
                    // rigidbody's, else the collider's own.
                    var go = idc != null ? idc.gameObject : nv != null ? nv.gameObject :
                        col.attachedRigidbody != null ? col.attachedRigidbody.gameObject : col.gameObject;
                    if (go == null) continue;
                    if (!IsTotemObject(go.name.Replace("(Clone)", "").Trim())) continue;
                    if (go.GetComponent<Player>() != null) continue;
                    if (!seen.Add(go.GetInstanceID())) continue;
                    targets.Add(go);
                }
            }
            catch
            {
            }

            // Returning 0 makes DamagePrefix apply the shorter cooldown.
            if (targets.Count == 0)
            {
                if (Time.time >= _nextNoneLog)
                {
                    _nextNoneLog = Time.time + 20f;
                    BrareViaPlugin.Log.LogInfo(
                        "TotemBreaker: no totem found within " + Reach + " m of " + around + ".");
                }
                return 0;
            }

            float strength = 0f;
            // Strength stays 0 when LootPower throws.
            try { strength = Mathf.Clamp(Difficulty.LootPower(attacker), 0f, 1f); } catch { }

            var report = new List<string>();
            foreach (var go in targets)
            {
                if (go == null) continue;
                string nm = go.name.Replace("(Clone)", "").Trim();
                var character = go.GetComponent<Character>();
                var destructible = go.GetComponent<IDestructible>();

                // Non-characters are assumed to have 1000 max health; hp is read only for the
                // report.
                float max = character != null ? character.GetMaxHealth() : 1000f;
                float hp = character != null ? character.GetHealth() : -1f;

                var hit = new HitData();
                hit.m_attacker = attacker.GetZDOID();
                hit.m_point = character != null ? character.GetCenterPoint() : go.transform.position;
                hit.m_dir = (go.transform.position - center).normalized;

                // At least twice the target's maximum health, scaled up with the attacker's strength.
                float damage = Mathf.Max(max * (2f + 3f * strength), 100f + attacker.GetMaxHealth() * (0.25f + 0.5f * strength));
                // Example: max 500 and strength 0.5 give 500 * 3.5 = 1750, while an attacker with
                // 100 max health gives 100 + 100 * 0.5 = 150, so 1750 is used as both pierce and
                // generic damage.
                hit.m_damage.m_pierce = damage;
                hit.m_damage.m_damage = damage;
                // Tier 100, together with turning off blocking and dodging, means the hit is not
                // stopped by either.
                hit.m_toolTier = 100;
                hit.m_blockable = false;
                hit.m_dodgeable = false;
                hit.m_hitType = HitData.HitType.PlayerHit;

                if (destructible != null)
                {
                    // The report shows health as read before the hit.
                    try { destructible.Damage(hit); report.Add(nm + (character != null ? " hp " + hp.ToString("0") : " (destructible)")); }
                    catch (Exception ex) { report.Add(nm + " (hit failed: " + ex.Message + ")"); }
                    continue;
                }

                // Not an IDestructible: hand it the hit by message, then destroy it, through the
                // network scene when it has a valid ZNetView.
                try
                {
                    // DontRequireReceiver keeps an object with no Damage handler from raising an
                    // error.
                    go.SendMessage("Damage", hit, SendMessageOptions.DontRequireReceiver);
                    var nview = go.GetComponent<ZNetView>();
                    if (nview != null && nview.IsValid())
                    {
                        // Ownership is claimed before ZNetScene destroys the object.
                        nview.ClaimOwnership();
                        ZNetScene.instance?.Destroy(go);
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(go);
                    }
                    report.Add(nm + " (destroyed directly)");
                }
                catch (Exception ex) { report.Add(nm + " (destroy failed: " + ex.Message + ")"); }
            }

            BrareViaPlugin.Log.LogInfo(
                "TotemBreaker: hit " + targets.Count + " totem(s) around " + around + ": " + string.Join("; ", report.ToArray()) + ".");
            // A coroutine needs a running MonoBehaviour, so Verify starts only when the plugin
            // instance exists.
            if (BrareViaPlugin.Instance != null)
                BrareViaPlugin.Instance.StartCoroutine(Verify(targets));
            return targets.Count;
        }

        // 0.6 s later: log how many of the struck totems fell and which are still standing.
        private static System.Collections.IEnumerator Verify(List<GameObject> targets)
        {
            yield return new WaitForSeconds(0.6f);
            int standing = 0;
            var notes = new List<string>();
            foreach (var go in targets)
            {
                // An object that has already been destroyed is skipped, so it counts as fallen.
                if (go == null) continue;
                var ch = go.GetComponent<Character>();
                // A surviving object that has no Character counts as standing.
                if (ch == null || !ch.IsDead())
                {
                    standing++;
                    notes.Add(go.name.Replace("(Clone)", "") + (ch != null ? " hp " + ch.GetHealth().ToString("0") : ""));
                }
            }
            BrareViaPlugin.Log.LogInfo(
                "TotemBreaker: " + (targets.Count - standing) + " of " + targets.Count + " fell." +
                (standing > 0 ? " Still standing: " + string.Join("; ", notes.ToArray()) + "." : ""));
        }
    }
}
