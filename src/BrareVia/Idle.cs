using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace BrareVia
{
    // Work the mod knows it still owes is done while you stand somewhere and fight nothing; nothing is ever done twice.
    internal static class Idle
    {
        /// <summary>
        /// First in, first out; a job is removed before it runs, so one that throws is not tried
        /// again.
        /// </summary>
        private static readonly List<Job> Jobs = new List<Job>();
        private static float _stillSince = -1f;
        private static float _next;
        private static bool _built;
        /// <summary>
        /// Far in the past so the 120 second gap never blocks the first cleanup.
        /// </summary>
        private static float _lastTidy = -999f;

        private static readonly string[] ShaderNames =
        {
            "Sprites/Default", "Standard", "Legacy Shaders/Diffuse",
            "Unlit/Color", "Unlit/Texture", "Unlit/Transparent",
            "Particles/Standard Unlit", "Legacy Shaders/Particles/Alpha Blended",
            "Legacy Shaders/Particles/Additive", "UI/Default",
        };

        internal static ConfigEntry<bool> WarmShaders;
        internal static ConfigEntry<bool> TidyMemory;

        // The first standing still only records the game's memory level; a cleanup waits until the game has grown
        // 150 MB past it, and after each cleanup the same rule is measured from there.
        private static long _heapAtTidy;
        private const long TidyHeadroomBytes = 150L * 1024 * 1024;

        private static void Warm(string name)
        {
            Shader s = Shader.Find(name);
            // Missing or unsupported shaders are skipped; a pass that cannot be added is ignored.
            if (s == null || !s.isSupported) { return; }
            var vc = new ShaderVariantCollection();
            foreach (var pass in new[] { UnityEngine.Rendering.PassType.Normal, UnityEngine.Rendering.PassType.ForwardBase })
            {
                try { vc.Add(new ShaderVariantCollection.ShaderVariant(s, pass)); } catch { }
            }
            if (vc.shaderCount > 0) { vc.WarmUp(); }
            // The temporary collection is destroyed right after warming.
            UnityEngine.Object.Destroy(vc);
        }

        // While you stand and fight nothing: ask for a cleanup pass of script memory the game no longer needs but has
        // not cleared yet. It cannot free anything that is actually in use. Runs at most once every two minutes.
        private static void TidyIfStill()
        {
            if (TidyMemory == null || !TidyMemory.Value) { return; }
            if (Time.time - _lastTidy < 120f) { return; }  // never back to back
            // false reads the size without forcing a collection first.
            long before = GC.GetTotalMemory(false);
            // With a 600 MB mark, 700 MB is skipped and 760 MB triggers a cleanup.
            if (_heapAtTidy > 0 && before - _heapAtTidy < TidyHeadroomBytes) { return; }  // not enough new to be worth one
            // Zero means no mark has been taken yet this session.
            if (_heapAtTidy == 0)
            {
                // The first chance only learns the game's own level this session.
                _heapAtTidy = before;
                return;
            }
            var sw = System.Diagnostics.Stopwatch.StartNew();
            GC.Collect();
            sw.Stop();
            _lastTidy = Time.time;
            _heapAtTidy = GC.GetTotalMemory(false);  // measured from here next time, not from the last cleanup
            BrareViaPlugin.Log.LogInfo("Idle: unused script memory cleared while you stood still ("
                + (before >> 20) + " MB -> " + (_heapAtTidy >> 20) + " MB, " + sw.ElapsedMilliseconds + " ms).");
        }

        // Adds work to be done only while you are not fighting; jobs run in the order they were added.
        internal static void Queue(string name, Action run)
        {
            Jobs.Add(new Job { Name = name, Run = run });
        }

        private static void Build()
        {
            _built = true;
            Queue("texture memory settings", () => { TextureCache.ApplyOnce(); });
            Queue("Thor price list", () => { ThorMarket.Goods(); });
            Queue("cave mist material", () => { FixedDungeonLife.PrewarmMist(); });
            // The game's plain button sprite is loaded before the menus need it.
            Queue("game button sprite", () => { TabLook.GameButton(); });
            // Each shader is warmed up as its own job, so they do not all hitch at once.
            foreach (string sn in ShaderNames)
            {
                // A copy per loop pass, so each closure keeps its own shader name.
                string capture = sn;
                // The setting is read when the job runs, not when it is queued.
                Queue("shader " + capture, () => { if (WarmShaders != null && WarmShaders.Value) { Warm(capture); } });
            }
        }

        internal static void Tick(Player p)
        {
            // Anyone but the living local player resets the still timer.
            if (p == null || p != Player.m_localPlayer || p.IsDead()) { _stillSince = -1f; return; }
            // Jobs are queued once, on the first tick with a local player.
            if (!_built) { Build(); }
            // Any activity restarts the 1.5 second wait.
            if (Fight.Fighting || Fight.Moving || EternalSkillTree.IsOpen || p.InAttack() || p.IsDead()) { _stillSince = -1f; return; }
            if (_stillSince < 0f) { _stillSince = Time.time; }
            // Stand still for a moment first; one small job every couple of seconds after that.
            if (Time.time - _stillSince < 1.5f || Time.time < _next) { return; }
            if (Jobs.Count == 0)
            {
                // No work owed: the only thing left while you stand still is the occasional memory housekeeping
                // (see TidyIfStill).
                if (Time.time - _stillSince >= 4f) { _next = Time.time + 5f; try { TidyIfStill(); } catch { } }
                return;
            }
            var job = Jobs[0]; Jobs.RemoveAt(0);
            // Jobs are spaced 2 seconds apart whatever they take.
            _next = Time.time + 2f;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try { job.Run(); }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("Idle job '" + job.Name + "' skipped: " + e.Message); }
            sw.Stop();
            // Only jobs long enough to notice are reported.
            if (sw.ElapsedMilliseconds >= 15)
            {
                BrareViaPlugin.Log.LogInfo("Idle: '" + job.Name + "' was prepared while you stood still (" + sw.ElapsedMilliseconds + " ms).");
            }
        }

        private sealed class Job { public string Name; public Action Run; }
    }
}
