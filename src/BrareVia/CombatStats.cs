/*
 * Tracks how the local player fares in combat, uses it to move a saved automatic difficulty scale,
 * and rescales creature damage aimed at the player. The public methods take Harmony's __instance
 * and __state parameters. They record the player's hits, kills, close calls and deaths, and all
 * adjustments go through Nudge, which clamps, saves under a custom-data key and invalidates
 * Difficulty. Kills are also kept in a rolling window in the player's custom data, from which
 * CapNumbers derives a level floor and swing. A timed cave run is bracketed by CaveRunStart and
 * CaveRunEnd, which scores kills per minute less idle time. HitPrefix scales incoming blows by a
 * measured or per-creature factor, plus an elite reduction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    internal static class CombatStats
    {
        /// <summary>
        /// ZDO float read from the attacker as the flat damage factor when measured damage is off;
        /// missing means 1.
        /// </summary>
        internal const string DamageKey = "ed_dmgm";
        /// <summary>
        /// ZDO bool on the attacker; when true and elite damage is enabled, the blow may be reduced
        /// further by EliteFactor.
        /// </summary>
        internal const string EliteKey = "ed_celite";

        /// <summary>
        /// Custom-data key holding the auto scale as text with three decimals in invariant culture.
        /// </summary>
        private const string SaveKey = "eternal_autoscale";

        private static Player _autoFor;
        /// <summary>
        /// Below zero means nothing is loaded yet; _autoFor says which character the cached value
        /// belongs to.
        /// </summary>
        private static float _auto = -1f;
        private static bool _runOn;
        /// <summary>
        /// Times are Time.time seconds; _runIdle sums only the part of each gap beyond the idle
        /// threshold.
        /// </summary>
        private static float _runStart, _runLast, _runIdle;
        private static int _runKills;
        internal static int LastRunKills;
        internal static float LastRunRate;
        /// <summary>
        /// Starts far in the past so the first close call clears the 90 second cooldown.
        /// </summary>
        private static float _closeCallAt = -999f;

        private const int KillWindow = 30;
        private const string KillsKey = "eternal_kills";

        /// <summary>
        /// Each entry is (level, 1 if we were at 80% health or more at the kill, else 0), oldest
        /// first.
        /// </summary>
        private static readonly List<Vector2Int> Kills = new List<Vector2Int>();
        private static Player _killsFor;

        // The auto scale for the local player: the saved value, seeded from
        // the difficulty scale, kept within the configured bounds.
        internal static float AutoScaleValue()
        {
            Player me = Player.m_localPlayer;
            float lo = BrareViaPlugin.AutoScaleMin.Value;
            // hi never falls below lo: with min 1.2 and max 0.8 every result is 1.2.
            float hi = Mathf.Max(lo, BrareViaPlugin.AutoScaleMax.Value);
            float seed = BrareViaPlugin.DifficultyScale?.Value ?? 1f;
            // Without a player the cache is left untouched and the clamped seed is returned.
            if (me == null || me.m_customData == null)
                return Mathf.Clamp(seed, lo, hi);
            // Re-read the save on a character switch (this cache outlives one)
            if (_auto < 0f || !ReferenceEquals(_autoFor, me))
            {
                _autoFor = me;
                _auto = seed;
                // A missing or unparsable saved value leaves the seed in place.
                if (me.m_customData.TryGetValue(SaveKey, out string raw)
                    && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                    _auto = v;
            }
            // The clamp applies on read only: a saved 3.0 with max 2 returns 2 while _auto stays 3
            // until the next nudge.
            return Mathf.Clamp(_auto, lo, hi);
        }

        // Moves the auto scale by delta and saves it as a character value;
        // noticeable steps are logged.
        private static void Nudge(float delta, string why)
        {
            try
            {
                // With auto scaling off nothing moves and nothing is saved.
                if (BrareViaPlugin.AutoScale?.Value != true) return;
                Player me = Player.m_localPlayer;
                if (me == null || me.m_customData == null) return;
                // Called first so the cache holds this character's value, not -1 or another
                // character's, before delta is added.
                float cur = AutoScaleValue();
                float lo = BrareViaPlugin.AutoScaleMin.Value;
                float hi = Mathf.Max(lo, BrareViaPlugin.AutoScaleMax.Value);
                _auto = Mathf.Clamp(cur + delta, lo, hi);
                me.m_customData[SaveKey] = _auto.ToString("0.000", CultureInfo.InvariantCulture);
                Difficulty.Invalidate();
                // A close call (-0.02) or death is logged; an easy win (+0.004) changes the value
                // silently.
                if (Mathf.Abs(delta) >= 0.01f)
                    BrareViaPlugin.Log.LogInfo(
                        $"Auto scale: {why}: {cur:0.00} -> {_auto:0.00}.");
            }
            catch { }
        }

        // ---- timed-run performance ----
        private static float _bestHit;
        /// <summary>
        /// Starts far in the past so RecentBigHit returns 0 before any hit.
        /// </summary>
        private static float _bestHitAt = -999f;

        internal static bool RunActive => _runOn;
        internal static void CaveRunStart()
        {
            _runOn = true;
            _runStart = _runLast = Time.time;
            _runIdle = 0f;
            _runKills = 0;
        }


        private static void RunTouch()
        {
            if (!_runOn) return;
            // Example: idle threshold 20 s and a 50 s gap since the last activity adds 30 s of
            // idle time.
            float now = Time.time, gap = now - _runLast;
            float idle = BrareViaPlugin.CaveIdleSeconds.Value;
            if (gap > idle) _runIdle += gap - idle;
            _runLast = now;
        }
        internal static void CaveRunEnd(bool died)
        {
            if (!_runOn) return;
            // Touching first counts the final quiet stretch before the end as idle.
            RunTouch();
            _runOn = false;
            LastRunKills = _runKills;
            // Divisor is at least one minute, so 6 kills in 30 s give a rate of 6, not 12.
            LastRunRate = _runKills / Mathf.Max(1f, (Time.time - _runStart) / 60f);
            try
            {
                // The last-run figures above are set even when a death or the disabled option
                // skips the nudge.
                if (died || BrareViaPlugin.CaveScaleFromRun?.Value != true) return;
                float minutes = (Time.time - _runStart) / 60f;
                if (minutes < 1f) return;      // too short a run to tell anything
                float idle = Mathf.Clamp01(_runIdle / (Time.time - _runStart));
                float perMin = _runKills / minutes;
                // Example: target 4/min, 6 kills/min gives 1.5; 10% idle makes 1.35, so delta is
                // 0.35 × 0.06 = 0.021. At 0.5 delta is -0.025; the extremes are +0.06 and -0.05.
                float perf = Mathf.Clamp(perMin / BrareViaPlugin.CaveTargetKills.Value, 0f, 2f)
                             * (1f - idle);            // stall tax
                float delta = perf >= 1f ? Mathf.Min(0.06f, (perf - 1f) * 0.06f)
                                         : Mathf.Max(-0.05f, (perf - 1f) * 0.05f);
                BrareViaPlugin.Log.LogInfo(
                    $"Timed cave run: {_runKills} kill(s) in {minutes:0.0} min ({perMin:0.0}/min), idle {idle*100:0}%.");
                Nudge(delta, "a timed cave run");
            }
            catch { }
        }
        // ---- observed kills: creatures we recently killed ----
        // (level, healthy at the time); the cap measurement is the
        // median level, the swing is the healthy share
        private static void LoadKills(Player p)
        {
            // The list is reloaded only on a character change; the same player returns at once.
            if (ReferenceEquals(_killsFor, p)) return;
            _killsFor = p;
            Kills.Clear();
            try
            {
                if (p == null || p.m_customData == null
                    || !p.m_customData.TryGetValue(KillsKey, out string raw) || string.IsNullOrEmpty(raw))
                    return;
                // Stored as "level:healthy" pairs joined by ';'; malformed pairs are skipped.
                foreach (string part in raw.Split(';'))
                {
                    string[] bits = part.Split(':');
                    if (bits.Length == 2 && int.TryParse(bits[0], out int l) && int.TryParse(bits[1], out int h))
                        Kills.Add(new Vector2Int(l, h));
                }
            }
            catch { }
        }
        private static void AddKill(Player p, int level, bool healthy)
        {
            try
            {
                LoadKills(p);
                // Levels below 1 are stored as 1.
                Kills.Add(new Vector2Int(Mathf.Max(1, level), healthy ? 1 : 0));
                while (Kills.Count > KillWindow) Kills.RemoveAt(0);
                // Without custom data the kill stays in memory only.
                if (p.m_customData != null)
                {
                    string[] chunks = new string[Kills.Count];
                    for (int i = 0; i < Kills.Count; i++)
                        chunks[i] = Kills[i].x + ":" + Kills[i].y;
                    p.m_customData[KillsKey] = string.Join(";", chunks);
                }
                Difficulty.Invalidate();
            }
            catch { }
        }
        // Level floor and per-level swing factor, from the observed kills
        // (failure falls back to the flat defaults)
        internal static void CapNumbers(out float floor, out float climb)
        {
            floor = 2f;
            climb = 3f;
            try
            {
                if (BrareViaPlugin.CapFromKills?.Value != true) return;
                LoadKills(Player.m_localPlayer);
                // Under five kills the flat defaults 2 and 3 stand.
                if (Kills.Count < 5) return;
                var il = new List<int>();
                int hv = 0;
                foreach (Vector2Int k in Kills) { il.Add(k.x); hv += k.y; }
                il.Sort();
                // For an even count this takes the upper middle: [1,1,2,2,3,3] gives 2, so floor
                // is max(2, 3) = 3.
                int med = il[il.Count / 2];
                floor = Mathf.Max(2f, med + 1f);
                // Ranges from 1.5 (no healthy kills) to 4.5 (all healthy); 4 healthy of 10 gives
                // 2.7.
                climb = 1.5f + 3f * hv / Kills.Count;
            }
            catch { floor = 2f; climb = 3f; }
        }

        // ---- observed damage: our recent hits on non-player creatures ----
        private static readonly List<Vector2> Dealt = new List<Vector2>();

        private static float Dps()
        {
            float now = Time.time;
            while (Dealt.Count > 0 && now - Dealt[0].x > 30f) Dealt.RemoveAt(0);
            if (Dealt.Count == 0) return -1f;
            float sum = 0f;
            foreach (Vector2 d in Dealt) sum += d.y;
            // The span is clamped to 5..30 s so a burst is not overstated: three 50-damage hits
            // within 1 s give 150 / 5 = 30.
            return sum / Mathf.Clamp(now - Dealt[0].x, 5f, 30f);
        }

        // Observed damage per second over the last 30 seconds (at least 5
        // hits), or false.
        internal static bool TryDps(out float dps)
        {
            dps = Dps();
            return dps > 0f && Dealt.Count >= 5;
        }

        // Best single hit landed in the last two minutes, 0 for none
        internal static float RecentBigHit()
            => Time.time - _bestHitAt < 120f ? _bestHit : 0f;

        // Records our hits on living non-player creatures; __state carries
        // whether the target was already dead before the hit.
        public static void DealtPrefix(Character __instance, HitData hit, out bool __state)
        {
            __state = false;
            try
            {
                if (__instance == null || hit == null) return;
                // Lets the postfix count a kill only for the blow that took a living target down.
                __state = __instance.IsDead();
                Player me = Player.m_localPlayer;
                if (me == null || __instance is Player || __state) return;
                // Only blows whose attacker is the local player are recorded.
                if (!ReferenceEquals(hit.GetAttacker(), me)) return;
                float dmg = hit.GetTotalDamage();
                if (dmg > 0f)
                {
                    Dealt.Add(new Vector2(Time.time, dmg));
                    RunTouch();
                    // Best hit over the last two minutes
                    if (dmg >= _bestHit || Time.time - _bestHitAt >= 120f)
                    {
                        _bestHit = dmg;
                        _bestHitAt = Time.time;
                    }
                }
            }
            catch { }
        }

        // Close calls lower the auto scale; our kills are recorded, and
        // easy wins raise it a little
        public static void DealtPostfix(Character __instance, HitData hit, bool __state)
        {
            try
            {
                Player me = Player.m_localPlayer;
                if (me == null || __instance == null || hit == null) return;
                // Blows landing on us only check for a close call; they never count as kills.
                if (ReferenceEquals(__instance, me))
                {
                    // Close call: a fight we stayed in with under a fifth
                    // of our health left
                    if (!me.IsDead() && me.GetMaxHealth() > 1f
                        && me.GetHealth() / me.GetMaxHealth() < 0.2f
                        && Time.time - _closeCallAt > 90f)
                    {
                        _closeCallAt = Time.time;
                        Nudge(-0.02f, "a close call");
                    }
                    return;
                }
                // Max health of 100 or more leaves weak creatures out; bosses and hits after our
                // own death are also excluded.
                if (!__state && __instance.IsDead() && !(__instance is Player)
                    && ReferenceEquals(hit.GetAttacker(), me)
                    && __instance.GetMaxHealth() >= 100f
                    && !__instance.IsBoss() && !me.IsDead()
                    && me.GetMaxHealth() > 1f)
                {
                    bool healthy = me.GetHealth() / me.GetMaxHealth() >= 0.8f;
                    AddKill(me, __instance.GetLevel(), healthy);
                    if (_runOn) _runKills++;
                    if (healthy)
                        Nudge(0.004f, "an easy win");
                }
            }
            catch { }
        }

        // Dying lowers the auto scale
        public static void PlayerDeathPostfix(Player __instance)
        {
            try
            {
                if (__instance != null && ReferenceEquals(__instance, Player.m_localPlayer))
                    Nudge(-0.05f, "you died");
            }
            catch { }
        }

        // ---- creature hits on us: measured damage and elites ----
        public static void HitPrefix(Character __instance, HitData hit)
        {
            try
            {
                Player me = Player.m_localPlayer;
                // Only blows on the local player from non-player attackers with a valid network
                // view are adjusted.
                if (me == null || !ReferenceEquals(__instance, me) || hit == null) return;
                Character attacker = hit.GetAttacker();
                if (attacker == null || attacker is Player) return;
                ZNetView view = attacker.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) return;
                ZDO zdo = view.GetZDO();
                RunTouch();
                float total = hit.GetTotalDamage();
                float f1 = BrareViaPlugin.MeasuredDamage?.Value == true
                    ? MeasuredFactor(total, me) : zdo.GetFloat(DamageKey, 1f);
                if (BrareViaPlugin.AutoCaveEliteDamage.Value && zdo.GetBool(EliteKey, false))
                    f1 = Mathf.Min(f1, f1 * EliteFactor(attacker, total * f1, me));
                // Factors within 1% of 1 leave the hit unchanged.
                if (Mathf.Abs(f1 - 1f) < 0.01f) return;
                HitData.DamageTypes dd = hit.m_damage;
                // Every listed damage type gets the same factor, so the mix of types stays as it
                // was.
                dd.m_blunt *= f1; dd.m_slash *= f1; dd.m_pierce *= f1; dd.m_chop *= f1;
                dd.m_pickaxe *= f1; dd.m_fire *= f1; dd.m_frost *= f1;
                dd.m_lightning *= f1; dd.m_poison *= f1; dd.m_spirit *= f1;
                hit.m_damage = dd;
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogDebug("Creature hit adjust skipped: " + e.Message);
            }
        }

        // Damage factor from how many blows of this size, through our
        // armor, it takes to bring us down compared with HitsToKill
        private static float MeasuredFactor(float hitTotal, Player me)
        {
            if (hitTotal <= 1f || me.GetMaxHealth() < 1f) return 1f;
            float sample = Mathf.Max(0f, me.GetBodyArmor());
            // Below twice the armor, damage falls off quadratically: armor 20 and a 30 hit let 900
            // / 80 = 11.25 through; a 50 hit lets 30 through.
            float through = hitTotal < 2f * sample
                ? hitTotal * hitTotal / (4f * sample) : hitTotal - sample;
            through = Mathf.Max(1f, through);
            // Example: 100 health and HitsToKill 5 want 20 per blow; 40 through gives 0.5, so the
            // factor clamps to 0.6, while 5 through gives 4 and a factor of 1.33, capped at 1.4 or
            // 1 + CapPerFactor.
            float blows = me.GetMaxHealth()
                / BrareViaPlugin.HitsToKill.Value / through;
            if (blows < 1f) return Mathf.Clamp(blows, 0.6f, 1f);
            if (blows > 3f)
                return Mathf.Clamp(blows / 3f, 1f,
                    Difficulty.Capped ? 1f + Difficulty.CapPerFactor : 1.4f);
            // Between one and three, the blow is left as is.
            return 1f;
        }

        // Damage factor for an elite's blow, from how long our damage
        // takes to kill it against EliteTimeToDie
        private static float EliteFactor(Character elite, float hitTotal, Player me)
        {
            if (hitTotal <= 1f) return 1f;
            float dps = Dps();
            if (dps <= 0f)
            {
                ItemDrop.ItemData w = me.GetCurrentWeapon();
                // With no recent hits, damage per second is estimated from the current weapon's
                // damage / 1.2, or 10 / 1.2 unarmed.
                dps = (w != null ? w.GetDamage().GetTotalDamage() : 10f) / 1.2f;
            }
            float kill = elite.GetMaxHealth() / Mathf.Max(1f, dps);
            // Example: elite with 600 health against 60 dps gives kill 10; our 200 health with
            // EliteTimeToDie 2 gives blow 10; a 30 hit gives hits 20, so the factor is 0.5.
            float blow = me.GetMaxHealth() / (BrareViaPlugin.EliteTimeToDie.Value * Mathf.Max(1f, kill));
            float hits = hitTotal / 1.5f;
            // The elite reduction never cuts a blow below 40%.
            return Mathf.Clamp(blow / hits, 0.4f, 1f);
        }

    }
}
