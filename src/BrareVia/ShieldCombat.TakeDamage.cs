using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // bleeding over time, for hits declared as bleed: the damage is split into four ticks one
    // second apart, dealt through the hit pipeline. Ticks end when the creature dies.
    internal sealed class Bleeding : MonoBehaviour
    {
        private Character _victim;
        private Player _by;
        private float _per;
        private int _left;
        private float _next;

        internal static void Apply(Character victim, Player by, float total)
        {
            var b = victim.GetComponent<Bleeding>() ?? victim.gameObject.AddComponent<Bleeding>();
            b._victim = victim;
            b._by = by;
            // A repeat while ticks remain keeps the larger per-tick amount and restarts four ticks
            // one second out. Example: 5 per tick still running, new total 8 gives 2, so 5 stays;
            // after the last tick the old amount counts as zero.
            b._per = Mathf.Max(b._per * (b._left > 0 ? 1f : 0f), total / 4f);
            b._left = 4;
            b._next = Time.time + 1f;
        }

        private void Update()
        {
            if (_left <= 0 || Time.time < _next) return;
            _next = Time.time + 1f;
            _left--;
            // The tick is spent before this check, so a dead or destroyed victim ends all
            // remaining ticks without a hit.
            if (_victim == null || _victim.IsDead()) { _left = 0; return; }
            // Zero direction, and neither blockable nor dodgeable, so a tick always lands as plain
            // slash damage.
            var hit = new HitData { m_point = _victim.GetCenterPoint(), m_dir = Vector3.zero, m_blockable = false, m_dodgeable = false };
            hit.m_damage.m_slash = _per;
            if (_by != null) hit.SetAttacker(_by);
            // The flag is raised only for the length of this Damage call and cleared even if
            // Damage throws.
            ShieldCombat.BleedTick = true;
            try { _victim.Damage(hit); }
            finally { ShieldCombat.BleedTick = false; }
        }
    }

    // Drives a character's arms on top of the animation for a short time: thrown off after a
    // parry, a thrust, or the shield held out for a bash. Also pushes the body for a lunge.
    internal sealed class ArmPose : MonoBehaviour
    {
        private enum Kind { None, Knock, Thrust, Bash }
        private Kind _kind = Kind.None;
        private float _start, _len;
        private float _openUntil;
        private Transform _upper, _fore, _lUpper, _lFore;
        private bool _looked;
        private Vector3 _bashDir;
        private static readonly string[] CancelNames = { "CancelAttack", "StopAttack", "AbortAttack", "ResetAttack" };
        private static bool _cancelWarned;
        private bool _poseLogged;
        private Vector3 _lungeDir;
        private float _lungeSpeed, _lungeUntil;
        private Rigidbody _body;
        private Vector3 _lungeFrom;
        private string _lungeWhy;
        private bool _lungeLog;

        // the character stays open for half a second past the knock
        internal bool Open { get { return Time.time < _openUntil; } }

        internal static void Knock(Character c, float seconds)
        {
            if (c == null) return;
            var p = c.GetComponent<ArmPose>() ?? c.gameObject.AddComponent<ArmPose>();
            p._kind = Kind.Knock;
            p._start = Time.time;
            p._len = Mathf.Max(0.2f, seconds);
            // The open window uses the unclamped seconds: 0.1 gives a 0.2 s pose but stays open
            // until 0.6 s.
            p._openUntil = Time.time + seconds + 0.5f;
            var h = c as Humanoid;
            // An attacker caught mid-attack also has its attack cancelled.
            if (h != null && h.InAttack()) Cancel(h);
        }

        internal static void Thrust(Character c, float seconds)
        {
            if (c == null) return;
            var p = c.GetComponent<ArmPose>() ?? c.gameObject.AddComponent<ArmPose>();
            p._kind = Kind.Thrust;
            p._start = Time.time;
            p._len = Mathf.Max(0.15f, seconds);
        }

        // the shield arm held out towards the given direction (flattened; the character's own
        // forward if there is none), eased in and back out over the given time
        internal static void Bash(Character c, Vector3 dir, float seconds)
        {
            if (c == null) return;
            var p = c.GetComponent<ArmPose>() ?? c.gameObject.AddComponent<ArmPose>();
            p._kind = Kind.Bash;
            p._start = Time.time;
            p._len = Mathf.Max(0.2f, seconds);
            dir.y = 0f;
            p._bashDir = dir.sqrMagnitude > 0.001f ? dir.normalized : c.transform.forward;
        }

        // A timed push of the body along the ground; stopped by characters, static geometry and
        // building pieces in front of it.
        internal static void Lunge(Character c, Vector3 dir, float speed, float seconds)
        {
            if (c == null) return;
            var p = c.GetComponent<ArmPose>() ?? c.gameObject.AddComponent<ArmPose>();
            // A flat zero direction leaves any lunge already running untouched.
            dir.y = 0f; if (dir.sqrMagnitude < 0.001f) return;
            p._lungeDir = dir.normalized;
            p._lungeSpeed = speed;
            p._lungeUntil = Time.time + seconds;
            p._body = c.GetComponent<Rigidbody>();
            p._lungeFrom = p._body != null ? p._body.position : Vector3.zero;
            p._lungeWhy = null;
            p._lungeLog = true;
        }

        private void FixedUpdate()
        {
            // Without a rigidbody there is no lunge and no log.
            if (_body == null) return;
            if (Time.time >= _lungeUntil)
            {
                // The distance is logged once per lunge, on the first fixed step after it ends.
                if (_lungeLog)
                {
                    _lungeLog = false;
                    BrareViaPlugin.Log.LogInfo("ShieldCombat lunge moved " + Vector3.Distance(_body.position, _lungeFrom).ToString("0.00") + " m" + (_lungeWhy != null ? " (" + _lungeWhy + ")" : ""));
                }
                return;
            }
            var ce = GetComponent<Character>();
            // Airborne steps are skipped but the clock keeps running, so the lunge simply covers
            // less ground.
            if (ce != null && !ce.IsOnGround()) { _lungeWhy = "not on the ground"; return; }
            // Example: speed 6 at a 0.02 s fixed step moves 0.12 m, and the cast reaches 0.62 m.
            var step = _lungeSpeed * Time.fixedDeltaTime;
            // look a little past this step, so the push stops before it reaches anything solid
            foreach (RaycastHit hit in Physics.SphereCastAll(_body.position + Vector3.up * 0.9f, 0.3f, _lungeDir, step + 0.5f, ~0, QueryTriggerInteraction.Ignore))
            {
                Collider h = hit.collider;
                // The character's own colliders never stop it.
                if (h == null || h.transform.IsChildOf(base.transform)) continue;
                // Players never block the push.
                if (h.GetComponentInParent<Player>() != null) continue;
                // Only this step is skipped; the next fixed step casts again, so the push resumes
                // if the way clears before time runs out.
                if (h.GetComponentInParent<Character>() != null || h.gameObject.layer == LayerMask.NameToLayer("static_solid") || h.gameObject.layer == LayerMask.NameToLayer("piece")) { _lungeWhy = "stopped by " + h.name; return; }
            }
            _body.MovePosition(_body.position + _lungeDir * step);
        }

        private static void Cancel(Humanoid h)
        {
            // The first parameterless method found by these names, in this order, is invoked; the
            // rest are not tried.
            foreach (var name in CancelNames)
            {
                var m = AccessTools.Method(typeof(Humanoid), name);
                if (m != null && m.GetParameters().Length == 0) { m.Invoke(h, null); return; }
            }
            // Warned only once per session, as the flag is static.
            if (!_cancelWarned)
            {
                _cancelWarned = true;
                BrareViaPlugin.Log.LogWarning("ShieldCombat: no way found to cancel an attack; a parried attacker finishes its swing (the arm is still thrown off).");
            }
        }

        // runs an action after a delay on this body, so a destroyed body simply never runs it
        private System.Action _later;
        private float _laterAt;

        /// <summary>
        /// One pending action per character: a second call replaces the first.
        /// </summary>
        internal static void Later(Character c, float seconds, System.Action act)
        {
            if (c == null || act == null) return;
            var p = c.GetComponent<ArmPose>() ?? c.gameObject.AddComponent<ArmPose>();
            p._later = act;
            p._laterAt = Time.time + Mathf.Max(0f, seconds);
        }

        private void Update()
        {
            if (_later != null && Time.time >= _laterAt)
            {
                // Cleared before the call, so the action may schedule another one.
                var a = _later; _later = null; a();
            }
        }

        /// <summary>
        /// Runs after animation each frame, so every rotation below is a world-space change on top
        /// of the animated pose.
        /// </summary>
        private void LateUpdate()
        {
            if (_kind == Kind.None) return;
            // t runs 0 to 1 over the pose length; past 1 the pose ends.
            var t = (Time.time - _start) / _len;
            if (t > 1f) { _kind = Kind.None; return; }
            float w;
            // Bones are searched only once per component; one not found stays missing for later
            // poses too.
            if (!_looked)
            {
                _looked = true;
                var anim = GetComponentInChildren<Animator>(true);
                var root = anim != null ? anim.transform : transform;
                _upper = TrollGear.Limb(root, true, false);
                _fore = TrollGear.Limb(root, true, true);
                _lUpper = TrollGear.Limb(root, false, false);
                _lFore = TrollGear.Limb(root, false, true);
            }
            if (_kind == Kind.Bash)
            {
                if (!_poseLogged) { _poseLogged = true; BrareViaPlugin.Log.LogInfo("ShieldCombat bash pose: left arm " + (_lUpper != null ? _lUpper.name : "NOT FOUND") + ", forearm " + (_lFore != null ? _lFore.name : "NOT FOUND")); }
                // Without both left arm bones no bash pose is drawn; the log above reports this
                // once.
                if (_lUpper == null || _lFore == null) return;
                // eased in and out with e, so the arm lands where the animation left it on exit
                var e = t < 0.3f ? Mathf.SmoothStep(0f, 1f, t / 0.3f) : Mathf.SmoothStep(1f, 0f, (t - 0.3f) / 0.7f);
                // the upper arm points forward, a little low and to the side; the forearm
                // points straight ahead
                var up = Vector3.up;
                var fwd = _bashDir;
                var dShield = (fwd * 0.85f - up * 0.15f + transform.right * -0.15f).normalized;
                var dSword = (fwd * 0.98f + up * 0.05f).normalized;
                // Rotates the bone's current direction toward the target, scaled by the weight
                // from identity.
                var q0 = Quaternion.FromToRotation((_lFore.position - _lUpper.position).normalized, dShield);
                _lUpper.rotation = Quaternion.Slerp(Quaternion.identity, q0, e) * _lUpper.rotation;
                // The forearm's first child stands in for the hand direction; with no child the
                // forearm keeps its animated pose.
                var lh = _lFore.childCount > 0 ? _lFore.GetChild(0) : null;
                if (lh != null) { var q1 = Quaternion.FromToRotation((lh.position - _lFore.position).normalized, dSword); _lFore.rotation = Quaternion.Slerp(Quaternion.identity, q1, e) * _lFore.rotation; }
                return;
            }
            if (_upper == null) return;
            // Rises over the first quarter and falls over the rest. Example: a 0.4 s pose peaks at
            // 0.1 s.
            w = t < 0.25f ? Mathf.SmoothStep(0f, 1f, t / 0.25f) : Mathf.SmoothStep(1f, 0f, (t - 0.25f) / 0.75f);
            if (_kind == Kind.Knock)
            {
                // At the peak the upper arm is turned 70° about up and -45° about right.
                _upper.rotation = Quaternion.AngleAxis(70f * w, transform.up) * Quaternion.AngleAxis(-45f * w, transform.right) * _upper.rotation;
                if (_fore != null) _fore.rotation = Quaternion.AngleAxis(-30f * w, transform.right) * _fore.rotation;
            }
            else
            {
                // the sword arm swings from back and low at the side to forward across the body,
                // then settles back to the animation over the last quarter
                var out0 = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.30f));
                // Between 30% and 50% the aim moves from the start directions to the end
                // directions.
                var ret = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.30f) / 0.20f));
                var settle = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.75f) / 0.25f));
                // Fades in over the first 15% and out with the settle; the 0.001 floor keeps the
                // weight from being exactly zero while fading in.
                var gg = Mathf.Clamp01(Mathf.Min(t / 0.15f, 1f) * (1f - settle));
                var fwdS = transform.forward; var rightS = transform.right; var up = Vector3.up;
                var start = (rightS * 0.75f - fwdS * 0.45f - up * 0.35f).normalized;
                var turn = (fwdS * 0.25f + up * 0.9f + rightS * 0.1f).normalized;
                var endA = (fwdS * 0.80f + rightS * 0.3f - up * 0.35f).normalized;
                var endB = (fwdS * 0.98f + up * 0.05f).normalized;
                var orient = Vector3.Slerp(start, endA, ret);
                var orientF = Vector3.Slerp(turn, endB, ret);
                if (_fore != null)
                {
                    var q = Quaternion.FromToRotation((_fore.position - _upper.position).normalized, orient);
                    _upper.rotation = Quaternion.Slerp(Quaternion.identity, q, gg * Mathf.Max(out0, 0.001f)) * _upper.rotation;
                    var fh = _fore.childCount > 0 ? _fore.GetChild(0) : null;
                    if (fh != null) { var q2 = Quaternion.FromToRotation((fh.position - _fore.position).normalized, orientF); _fore.rotation = Quaternion.Slerp(Quaternion.identity, q2, gg * Mathf.Max(out0, 0.001f)) * _fore.rotation; }
                }
            }
        }
    }

    // Health a new creature appears with: read at 0.5 s and again at 2.5 s after its Awake. A
    // creature that is still well below full health at 2.5 s is filled up once to its maximum
    // by whoever owns it; players, bosses and tamed animals are left alone.
    internal static class SpawnHealth
    {
        private static BepInEx.Configuration.ConfigEntry<bool> TopUp;
        private static BepInEx.Configuration.ConfigEntry<bool> LogIt;
        private static int _logged;

        internal static void Init(BepInEx.Configuration.ConfigFile cfg)
        {
            TopUp = cfg.Bind("Difficulty", "FullHealthOnSpawn", true, EternalLocalization.ConfigText("A new creature that is still well below full health 2.5 s after it appears is filled up once. Players, bosses and tamed animals are left alone."));
            LogIt = cfg.Bind("Performance", "LogSpawnHealth", true, EternalLocalization.ConfigText("Log the health and maximum health of new creatures (first 60 per session) to find what lowers it."));
        }

        internal static void Apply(Harmony h)
        {
            var awake = AccessTools.Method(typeof(Character), "Awake");
            if (awake == null) return;
            // postfix on Awake
            h.SafePatch(awake, null, new HarmonyMethod(typeof(SpawnHealth), nameof(Post)), null, null);
        }

        private static void Post(Character __instance)
        {
            try
            {
                // A null TopUp means Init has not run.
                if (__instance == null || __instance is Player || TopUp == null) return;
                __instance.StartCoroutine(Watch(__instance));
            }
            catch { }
        }

        private static IEnumerator Watch(Character ch)
        {
            yield return new WaitForSeconds(0.5f);
            if (ch == null) yield break;
            // The name and first reading are taken at 0.5 s, only for the log.
            var n = ch.gameObject.name.Replace("(Clone)", "");
            float h1 = ch.GetHealth(), m1 = ch.GetMaxHealth();
            yield return new WaitForSeconds(2f);
            if (ch == null || ch.IsDead()) yield break;
            float h = ch.GetHealth();
            float max = ch.GetMaxHealth();
            try
            {
                var zn = ch.GetComponent<ZNetView>();
                // only the owner of the creature changes its health
                if (zn == null || !zn.IsValid() || !zn.IsOwner()) yield break;
                var z = zn.GetZDO();
                // Example: maximum 200 and health 170 counts, as 170 is below 180.
                bool seen = max > 1f && h < max * 0.9f;
                // Logged before the tamed and boss checks, so those appear too; the static counter
                // stops at 60.
                if (LogIt.Value && seen && _logged < 60) { _logged++; BrareViaPlugin.Log.LogInfo(string.Format("SpawnHealth: {0} level {1}: at 0.5 s {2:0}/{3:0}, at 2.5 s {4:0}/{5:0}{6}", n, ch.GetLevel(), h1, m1, h, max, ch.IsTamed() ? " (tamed)" : "")); }
                // The ZDO mark keeps a creature that wakes again from being filled a second time.
                if (!TopUp.Value || !seen || ch.IsTamed() || ch.IsBoss() || z.GetBool("ed_topup", false)) yield break;
                // exactly once per creature: the mark is kept in its ZDO
                z.Set("ed_topup", true);
                ch.SetHealth(max);
            }
            catch { }
        }
    }

    // A full health, stamina and eitr pool at login or respawn, filled once the maximum health
    // has stopped changing for 1.5 s (or after 10 s at most).
    internal static class LoginFill
    {
        private static BepInEx.Configuration.ConfigEntry<bool> On;

        internal static void Init(BepInEx.Configuration.ConfigFile cfg)
        {
            On = cfg.Bind("Difficulty", "FullStatsOnLogin", true, EternalLocalization.ConfigText("When you log in or respawn, your health, stamina and eitr start at their maximum (once food and the skill tree have set the maximums) instead of low and climbing. Off: the game's own values."));
        }

        internal static void Apply(Harmony h)
        {
            var m = AccessTools.Method(typeof(Player), "OnSpawned");
            if (m == null) { BrareViaPlugin.Log.LogWarning("LoginFill: Player.OnSpawned not found; stats are not filled on login."); return; }
            h.SafePatch(m, null, new HarmonyMethod(typeof(LoginFill), nameof(Post)), null, null);
        }

        // OnSpawned runs on login and on respawn from a death
        private static void Post(Player __instance)
        {
            try
            {
                // Only the local player is filled.
                if (On == null || !On.Value || __instance == null || __instance != Player.m_localPlayer) return;
                __instance.StartCoroutine(Fill(__instance));
            }
            catch { }
        }

        private static IEnumerator Fill(Player p)
        {
            float last = -1f;
            // last starts at -1, so the first reading always counts as a change.
            float stableSince = Time.time;
            float start = Time.time;
            // Polls every 0.25 s. Example: a maximum that stops changing at 1 s is filled at about
            // 2.5 s.
            while (p != null && !p.IsDead() && Time.time - start < 10f)
            {
                yield return new WaitForSeconds(0.25f);
                if (p == null) yield break;
                float m = p.GetMaxHealth();
                if (Mathf.Abs(m - last) > 0.01f) { last = m; stableSince = Time.time; }
                else if (Time.time - stableSince >= 1.5f) break;
            }
            // After the wait the player must still be alive and still the local player.
            if (p == null || p.IsDead() || p != Player.m_localPlayer) yield break;
            try
            {
                p.SetHealth(p.GetMaxHealth());
                // stamina and eitr are topped up through the Add calls by what is missing
                float needStam = p.GetMaxStamina() - p.GetStamina();
                if (needStam > 0f) p.AddStamina(needStam);
                float needEitr = p.GetMaxEitr() - p.GetEitr();
                if (needEitr > 0f) p.AddEitr(needEitr);
                BrareViaPlugin.Log.LogInfo(string.Format("LoginFill: health {0:0}/{1:0}, stamina {2:0}/{3:0}, eitr {4:0}/{5:0} filled after login.",
                    p.GetHealth(), p.GetMaxHealth(), p.GetStamina(), p.GetMaxStamina(), p.GetEitr(), p.GetMaxEitr()));
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("LoginFill: " + e.Message); }
        }
    }

    // Logs creatures within 120 m of the local player that stand in a biome other than their
    // own, once each and at most 25 per session. Bosses, tamed animals and loot sites are
    // skipped; the check runs every 3 s.
    internal static class SpawnWatch
    {
        private static readonly HashSet<int> _seen = new HashSet<int>();
        private static float _next;
        private static int _logged;

        internal static void Apply(Harmony h)
        {
            var m = AccessTools.Method(typeof(Player), "Update");
            if (m != null) h.Patch(m, null, new HarmonyMethod(typeof(SpawnWatch), nameof(Postfix)), null, null);
        }

        private static void Postfix(Player __instance)
        {
            // Local player only, once every 3 s, and nothing more after 25 logs.
            if (__instance != Player.m_localPlayer || Time.time < _next || _logged >= 25) return;
            // Set before the work, so a failing pass still waits 3 s.
            _next = Time.time + 3f;
            try
            {
                var o = __instance.transform.position;
                foreach (var c in Character.GetAllCharacters())
                {
                    if (c == null || c is Player || c.IsTamed() || c.IsBoss()) continue;
                    var p = c.transform.position;
                    // Compared squared: 14400 is 120 m.
                    if ((p - o).sqrMagnitude > 120f * 120f) continue;
                    // judged by the creature's own biome and the biome of the ground it stands on
                    var nm = c.gameObject.name.Replace("(Clone)", "").Trim();
                    Heightmap.Biome owner;
                    // Creatures with no listed biome are skipped.
                    if (!EndlessSpawns.CreatureBiome.TryGetValue(nm, out owner)) continue;
                    Heightmap.Biome stand = Heightmap.FindBiome(p);
                    if (stand == owner || stand == Heightmap.Biome.None) continue;
                    int id = c.GetInstanceID();
                    // Added before the loot site check, so a creature first seen at a loot site is
                    // never logged, even after it moves away.
                    if (!_seen.Add(id) || EndlessPortal.IsLootSite(p)) continue;
                    _logged++;
                    string tag = "";
                    // A failing site check just leaves the tag empty.
                    try { tag = EndlessPortal.IsSite(p) ? "at an Eternal site" : ""; } catch { }
                    BrareViaPlugin.Log.LogInfo("Stray: " + nm
                        + " (belongs to " + owner + ") stands in " + stand + " at " + p.ToString("F0")
                        + ", level " + c.GetLevel()
                        + ", ZDO age check: " + ((c.GetComponent<ZNetView>() != null && c.GetComponent<ZNetView>().IsValid()) ? "valid" : "n/a") + " " + tag);
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("Stray log: " + e.Message); }
        }
    }
}
