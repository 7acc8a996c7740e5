/*
 * Each frame this checks the local player against the dungeon box, enlarged by 12, 16 and 12
 * units. While the player is inside, it shows a mist that follows them and forces an environment
 * on EnvMan; when they leave, both are cleared. Once the player has been inside, leaving for
 * LeaveGrace seconds, being dead for 3 seconds, or running out of time removes the cave through
 * RemoveCave. RemoveCave first closes any CombatStats run this instance opened. A timed cave opens
 * that run on first entry and reports it to TimedCave.Finish when it closes.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// Fixed Scary Cave skybox dungeons. Inside the dungeon footprint: a cave mist and forced cave environment.
    /// </summary>
    internal sealed class ScaryCaveAtmosphere : MonoBehaviour
    {
        /// <summary>
        /// Used unchanged for the faction sweep, and enlarged in Update for the inside test.
        /// </summary>
        public Bounds DungeonBounds;
        public string ForceEnvironment = "Crypt";
        public Color MistTint = new Color(0.10f, 0.12f, 0.15f, 1f);
        public float MistDensity = 0.17f;

        /// <summary>Time limit of the cave run in seconds. 0 = no limit.</summary>
        public float TimeLimit = 0f;

        /// <summary>
        /// -1 means the player has not entered yet. It is set on first entry and never reset, so
        /// the timer keeps counting from first entry even if the player steps out and back in.
        /// </summary>
        private float _enteredAt = -1f;
        private bool _timedOut;
        // Our scaled run only while a time limit is on.
        private bool _runMine;
        /// <summary>
        /// Highest warning already shown: 1 is five minutes, 2 is one minute, 3 is ten seconds.
        /// Warnings only move upward.
        /// </summary>
        private int _warned;
        private GameObject _mistGo;
        private ParticleSystem _mistPs;
        private bool _wasInside;
        private bool _everInside;
        private float _nextCheck;
        private float _nextFactionSweep;

        private static System.Reflection.MethodInfo _setForceEnv;
        /// <summary>
        /// Set after the first lookup even if the lookup found nothing, so the lookup is not
        /// repeated.
        /// </summary>
        private static bool _envLooked;
        private const float LeaveGrace = 4f;
        private float _outsideSince = -1f;
        private float _deadSince = -1f;

        private void Update()
        {
            Player p = Player.m_localPlayer;
            if (p == null) { SetInside(false, Vector3.zero); return; }
            if (p.IsDead())
            {
                SetInside(false, Vector3.zero);
                // Remove the cave once the player has been inside and dead for 3 seconds.
                if (_everInside)
                {
                    // Example: death at t=100 means the cave is removed on the first dead frame
                    // with t>=103.
                    if (_deadSince < 0f) _deadSince = Time.time;
                    else if (Time.time - _deadSince >= 3f) RemoveCave("you died");
                }
                return;
            }
            // Cleared whenever the player is alive, so a revival restarts the 3 second count.
            _deadSince = -1f;
            if (Time.time >= _nextFactionSweep)
            {
                _nextFactionSweep = Time.time + Jit.Of(1.0f);
                DungeonFaction.Sweep(DungeonBounds);
            }
            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + Jit.Of(0.5f);
                // Example: a size of (40,20,40) becomes (52,36,52), giving a margin of 6 units on
                // each side horizontally and 8 units vertically.
                Bounds inner = new Bounds(DungeonBounds.center, DungeonBounds.size + new Vector3(12f, 16f, 12f));
                bool inside = inner.Contains(p.transform.position);
                SetInside(inside, p.transform.position);
                if (inside)
                {
                    _everInside = true;
                    _outsideSince = -1f;
                    if (_enteredAt < 0f)
                    {
                        _enteredAt = Time.time;
                        // Start a run for our scaled timer. Plain caves have no limit.
                        if (TimeLimit > 0f) { CombatStats.CaveRunStart(); _runMine = true; }
                    }
                    CheckTimer(p);
                }
                else if (_everInside)
                {
                    if (_outsideSince < 0f) _outsideSince = Time.time;
                    else if (Time.time - _outsideSince >= LeaveGrace) { RemoveCave("you left"); return; }
                }
            }
            if (_wasInside) CaveSounds.Tick(p);
            if (_wasInside && _mistGo != null)
                _mistGo.transform.position = p.transform.position + Vector3.up * 0.35f;
        }

        /// <summary>Closes our own run counter, once.</summary>
        private void EndRun(bool died)
        {
            // The guard lets both RemoveCave and OnDestroy call this while the run is still ended
            // only once.
            if (!_runMine) return;
            _runMine = false;
            CombatStats.CaveRunEnd(died);
            if (TimedLevel > 0)
            {
                int L = TimedLevel;
                // Cleared before Finish so that the timed result is reported only once.
                TimedLevel = 0;
                TimedCave.Finish(L, died, _timedOut, CombatStats.LastRunKills, CombatStats.LastRunRate);
            }
        }

        /// <summary>Level of the timed cave this instance is: 0 for plain caves.</summary>
        public int TimedLevel;

        private void CheckTimer(Player p)
        {
            if (TimeLimit <= 0f || _enteredAt < 0f || p == null) return;
            // Example: TimeLimit 600 and entry at t=100 give left=300 at t=400. That shows the
            // five-minute warning, because 600 is greater than 360.
            float left = TimeLimit - (Time.time - _enteredAt);
            if (left <= 0f)
            {
                _timedOut = true;
                ScaryCaveDungeonInstance inst = GetComponent<ScaryCaveDungeonInstance>();
                p.Message(MessageHud.MessageType.Center, EternalLocalization.T("cave.collapses", "The cave collapses!"));
                try
                {
                    if (inst != null && inst.HasReturn)
                        p.TeleportTo(inst.ReturnPos, p.transform.rotation, true);
                }
                catch (Exception e) { BrareViaPlugin.Log.LogWarning("ScaryCaveSkyDungeon: could not leave when the time ran out: " + e.Message); }
                RemoveCave("time ran out");
                return;
            }
            // The else chain shows at most one warning per check. If the first check already finds
            // under 10 seconds, _warned jumps to 3 and the longer warnings never appear.
            if (left <= 10f && _warned < 3) { _warned = 3; p.Message(MessageHud.MessageType.Center, EternalLocalization.T("cave.ten_seconds", "The cave is collapsing! 10 seconds!")); }
            else if (left <= 60f && _warned < 2) { _warned = 2; p.Message(MessageHud.MessageType.Center, EternalLocalization.T("cave.one_minute", "The cave shakes... 1 minute left.")); }
            else if (left <= 300f && _warned < 1 && TimeLimit > 360f) { _warned = 1; p.Message(MessageHud.MessageType.Center, EternalLocalization.T("cave.five_minutes", "The cave rumbles... 5 minutes left.")); }
        }

        private void RemoveCave(string why)
        {
            ScaryCaveDungeonInstance inst = GetComponent<ScaryCaveDungeonInstance>();
            BrareViaPlugin.Log.LogInfo("ScaryCaveSkyDungeon: " + why + "; the cave is removed.");
            // End our own run first.
            EndRun(why == "you died");
            if (inst != null)
            {
                // When a dungeon instance exists, it does the teardown and this object is not
                // destroyed directly.
                ScaryCaveSkyDungeon.Destroy(inst);
                return;
            }
            Destroy(gameObject);
        }

        private void SetInside(bool inside, Vector3 playerPos)
        {
            if (inside)
            {
                // The mist is created lazily on first entry and then reused by being enabled and
                // disabled.
                if (_mistGo == null)
                {
                    _mistGo = FixedDungeonLife.CreateMist(null, MistTint, MistDensity,
                        new Vector3(36f, 3.2f, 36f), "ScaryCaveSkyMist");
                    if (_mistGo != null) _mistPs = _mistGo.GetComponent<ParticleSystem>();
                }
                if (_mistGo != null && !_mistGo.activeSelf)
                {
                    _mistGo.transform.position = playerPos + Vector3.up * 0.35f;
                    _mistGo.SetActive(true);
                }
                ApplyEnvironment(ForceEnvironment);
            }
            else if (_wasInside)
            {
                if (_mistGo != null && _mistGo.activeSelf)
                {
                    // Clears live particles so that old mist does not appear again when the object
                    // is enabled once more.
                    if (_mistPs != null) _mistPs.Clear(true);
                    _mistGo.SetActive(false);
                }
                // An empty name releases the forced environment.
                ApplyEnvironment("");
            }
            _wasInside = inside;
        }

        private static void ApplyEnvironment(string envName)
        {
            try
            {
                EnvMan em = EnvMan.instance;
                if (em == null) return;
                if (!_envLooked)
                {
                    _envLooked = true;
                    _setForceEnv = AccessTools.Method(typeof(EnvMan), "SetForceEnvironment", new[] { typeof(string) });
                }
                // Compares with the current forced value so the reflected call runs only on a
                // change. A null field is treated as empty.
                string cur = Fast.Field<string>(em, "m_forceEnv") ?? "";
                if (!string.Equals(cur, envName ?? "", StringComparison.Ordinal))
                    _setForceEnv?.Invoke(em, new object[] { envName ?? "" });
            }
            catch { }
        }

        private void OnDestroy()
        {
            EndRun(false);
            // Releases the environment only if this instance had forced it.
            if (_wasInside) ApplyEnvironment("");
            if (_mistGo != null) Destroy(_mistGo);
        }
    }
}
