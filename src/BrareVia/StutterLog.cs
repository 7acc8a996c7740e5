/*
 * Measures each frame at this component's LateUpdate and logs frames at or over StutterMs, while a
 * local player exists, with the labelled work that took the most time. Harmony prefixes and
 * finalizers time chosen game methods and other plugins' update methods into a per-frame table,
 * which LateUpdate reads and then clears. Three player loop markers split the same window into
 * update, late update, rendering and wait. Lines queue in memory and are appended to disk every
 * two seconds, with a summary every five minutes and on quit. Init binds the settings Apply reads,
 * and Apply stores the Harmony instance the first enabled frame needs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;

namespace BrareVia
{
    // Writes the performance log used to hunt stutters. Every frame that takes longer than StutterMs is
    // recorded, together with what the game and Eternal were doing in that frame, into one file on disk.
    internal sealed class StutterLog : MonoBehaviour
    {
        /// <summary>
        /// Master switch. When false, Add, Note and the markers do nothing, and LateUpdate only
        /// clears the frame table.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Threshold in milliseconds. A frame of exactly this length counts, because every test
        /// against it uses &gt;=.
        /// </summary>
        internal static ConfigEntry<float> StutterMs;
        /// <summary>
        /// Stutters actually written this session. Frames dropped by the ten-lines-a-second cap in
        /// Record are not counted.
        /// </summary>
        internal static int Count;

        /// <summary>
        /// Per label, the milliseconds and number of calls summed since the last LateUpdate. It is
        /// cleared at the end of every LateUpdate, so it covers the same window that the frame
        /// length measures.
        /// </summary>
        private static readonly Dictionary<string, System.ValueTuple<double, int>> _frame = new Dictionary<string, System.ValueTuple<double, int>>();
        /// <summary>
        /// Finished text waiting for Flush. Record, Note and Summary add to it, and nothing reaches
        /// the file until Flush runs.
        /// </summary>
        private static readonly List<string> _pending = new List<string>();
        /// <summary>
        /// Number of recorded stutters per cause string. _byCauseMs holds the matching
        /// milliseconds, and both feed Summary and Report.
        /// </summary>
        private static readonly Dictionary<string, int> _byCause = new Dictionary<string, int>();
        private static double _worstMs;
        private static string _worstWhen = "";
        /// <summary>
        /// Clock reading at the previous LateUpdate, in milliseconds. It is zero until the first
        /// frame, which makes the first measured length zero.
        /// </summary>
        private static double _lastFrameAt;
        private static float _nextFlush;
        private static float _nextSummary;
        /// <summary>
        /// With _secondStart, the one-second window for the ten-lines cap in Record.
        /// </summary>
        private static int _linesThisSecond;
        private static float _secondStart;
        /// <summary>
        /// Set by Start0 on the first enabled frame and never cleared, so later toggles of the log
        /// do not rotate or re-head the file.
        /// </summary>
        private static bool _started;
        private static HarmonyLib.Harmony _h;

        /// <summary>
        /// One clock serves frame, marker and split times, so every stored time can be compared
        /// with the others.
        /// </summary>
        private static readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Play totals over frames with a local player and a length above 0 and below 5000 ms.
        /// _stutterMs is the part of _playMs in frames at or over the threshold.
        /// </summary>
        private static double _playMs;
        private static double _stutterMs;
        private static int _playFrames;
        /// <summary>
        /// GC collection counts at the previous frame. Two arrays are swapped each frame, so the
        /// counts are compared without allocating a new array.
        /// </summary>
        private static int[] _gc = new int[3];
        private static int[] _gcSpare = new int[3];
        /// <summary>
        /// Object count at the previous enabled frame, or -1 when unknown, which makes the change
        /// zero in Record.
        /// </summary>
        private static int _lastInstances = -1;
        /// <summary>
        /// unscaledTime when the local player appeared, or -1 while there is none. Record calls
        /// stutters within 30 s of it arrival stutters.
        /// </summary>
        private static float _inGameSince = -1f;
        /// <summary>
        /// Buffer for FrameTimingManager.GetLatestTimings. Only its first entry is requested.
        /// </summary>
        private static readonly FrameTiming[] _ft = new FrameTiming[2];
        private static readonly Dictionary<string, double> _byCauseMs = new Dictionary<string, double>();
        /// <summary>
        /// CPU and GPU sums from sampled frames. The plain ones cover the whole session and are
        /// read by Report. The S ones run since the last FrameTimingReport, which resets them.
        /// </summary>
        private static double _ftCpu, _ftGpu, _ftSCpu, _ftSGpu;
        /// <summary>
        /// _ftTick counts in-game frames so that only every tenth one is sampled.
        /// </summary>
        private static int _ftN, _ftGpuBound, _ftSN, _ftSGpuBound, _ftTick;
        /// <summary>
        /// Clock times written by Mark0, Mark1 and Mark2 at the player loop stages they are
        /// inserted into.
        /// </summary>
        private static double _m0, _m1, _m2;
        private static bool _markersOn;
        /// <summary>
        /// The four parts of the last frame, as computed by SplitFrame. They are valid only while
        /// _sValid is true.
        /// </summary>
        private static double _sU, _sL, _sR, _sW;
        private static bool _sValid;
        /// <summary>
        /// Split sums over every valid in-game frame, and in the _st fields over stutter frames
        /// only, for Report's FRAME SPLIT lines.
        /// </summary>
        private static double _allU, _allL, _allR, _allW;
        private static int _allN;
        private static double _stU, _stL, _stR, _stW;
        private static int _stN;

        /// <summary>
        /// The current session's file. Start0 moves the previous session's file to
        /// Eternal_stutters.prev.log beside it.
        /// </summary>
        internal static string FilePath => Path.Combine(EternalPaths.Dir, "Eternal_stutters.log");
        internal static string PathShown => FilePath;

        // Extra player loop stages: one at the start of the frame, one after the late updates and one at the very
        // end, so the frame can be split into update time, late update time, rendering and the wait before the next frame.
        private struct EtMark0 { }
        private struct EtMark1 { }
        private struct EtMark2 { }

        /// <summary>
        /// Each marker stores the clock time only while the log is on. After the log is turned back
        /// on, an older stored time breaks the order SplitFrame checks, so that frame simply gets
        /// no split.
        /// </summary>
        private static void Mark0() { if (Enabled != null && Enabled.Value) _m0 = _clock.Elapsed.TotalMilliseconds; }
        private static void Mark1() { if (Enabled != null && Enabled.Value) _m1 = _clock.Elapsed.TotalMilliseconds; }
        private static void Mark2() { if (Enabled != null && Enabled.Value) _m2 = _clock.Elapsed.TotalMilliseconds; }

        /// <summary>
        /// Takes the current player loop, puts Mark0 first in Initialization and Mark1 and Mark2
        /// last in PreLateUpdate and PostLateUpdate. PlayerLoopSystem is a struct, so each changed
        /// stage is written back into the root array before the root is installed.
        /// </summary>
        private static void InstallMarkers()
        {
            try
            {
                PlayerLoopSystem root = PlayerLoop.GetCurrentPlayerLoop();
                int placed = 0;
                for (int i = 0; i < root.subSystemList.Length; i++)
                {
                    PlayerLoopSystem sub = root.subSystemList[i];
                    if (sub.type == typeof(Initialization))
                    {
                        // The stage's existing systems are kept and the marker is added to them. A
                        // stage without a list starts from an empty one.
                        List<PlayerLoopSystem> subs = new List<PlayerLoopSystem>(sub.subSystemList ?? new PlayerLoopSystem[0]);
                        subs.Insert(0, new PlayerLoopSystem { type = typeof(EtMark0), updateDelegate = Mark0 });
                        sub.subSystemList = subs.ToArray();
                        placed++;
                    }
                    else if (sub.type == typeof(PreLateUpdate))
                    {
                        List<PlayerLoopSystem> subs = new List<PlayerLoopSystem>(sub.subSystemList ?? new PlayerLoopSystem[0]);
                        subs.Add(new PlayerLoopSystem { type = typeof(EtMark1), updateDelegate = Mark1 });
                        sub.subSystemList = subs.ToArray();
                        placed++;
                    }
                    else if (sub.type == typeof(PostLateUpdate))
                    {
                        List<PlayerLoopSystem> subs = new List<PlayerLoopSystem>(sub.subSystemList ?? new PlayerLoopSystem[0]);
                        subs.Add(new PlayerLoopSystem { type = typeof(EtMark2), updateDelegate = Mark2 });
                        sub.subSystemList = subs.ToArray();
                        placed++;
                    }
                    root.subSystemList[i] = sub;
                }
                // With fewer than three markers the split cannot be computed, so the changed loop
                // is not installed at all and _markersOn stays false.
                if (placed == 3)
                {
                    PlayerLoop.SetPlayerLoop(root);
                    _markersOn = true;
                }
                BrareViaPlugin.Log.LogInfo(_markersOn ? "StutterLog: frame split markers installed." : "StutterLog: frame split not available (found " + placed + " of 3 player loop stages).");
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("StutterLog: frame split not available: " + e.Message);
            }
        }

        /// <summary>
        /// Splits the window from the previous LateUpdate to this one into four parts that add up
        /// to ms. Markers run in this order: Mark1 after the rest of the previous frame's late
        /// updates, Mark2 after its rendering, Mark0 at this frame's start, then this LateUpdate.
        /// Example: prevLate 1000, _m1 1002, _m2 1010, _m0 1015, now 1030 gives ms 30 = late 2 +
        /// rendering 8 + wait 5 + update 15.
        /// </summary>
        private static bool SplitFrame(double prevLate, double now, double ms)
        {
            _sValid = false;
            // There is nothing to split without markers, without a previous frame (prevLate zero)
            // or without a length.
            if (!_markersOn || prevLate <= 0 || ms <= 0) return false;
            // A marker that did not run inside the window keeps an older time and breaks this
            // order. The frame is then left unsplit rather than given negative or overlapping
            // parts.
            if (_m1 < prevLate || _m2 < _m1 || _m0 < _m2 || now < _m0) return false;
            _sL = _m1 - prevLate;
            _sR = _m2 - _m1;
            _sW = _m0 - _m2;
            _sU = now - _m0;
            _sValid = true;
            return true;
        }

        /// <summary>
        /// Binds Enabled and StutterMs together. LateUpdate reads StutterMs without its own check
        /// once it finds Enabled set.
        /// </summary>
        internal static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Performance", "StutterLog", false, EternalLocalization.ConfigText(
                "Write every frame slower than StutterMs, with what the game and Eternal were doing in it, to BepInEx/Eternal_stutters.log. Off by default: turn it on when you want to hunt a stutter."));

            // The log was switched on by default once. Turning it off now is something the player can change, and it
            // is the last thing a player trying to judge their game performance wants turned on at the start.
            ConfigEntry<int> ver = cfg.Bind("Performance", "StutterLogDefaultsVersion", 1,
                EternalLocalization.ConfigText("Internal: lets a newer version change the stutter log default once."));
            // A config without this entry reads 1, so the log is switched off once and the entry
            // is raised to 2. After that, a player who turns the log on again keeps that choice.
            if (ver.Value < 2) { Enabled.Value = false; ver.Value = 2; }
            StutterMs = cfg.Bind("Performance", "StutterMs", 50f,
                new ConfigDescription(EternalLocalization.ConfigText("A frame slower than this (milliseconds) counts as a stutter. 16.7 ms = 60 fps; 50 ms is a hitch you can feel."), new AcceptableValueRange<float>(20f, 1000f)));
        }

        // The game's methods whose time decides where a slow frame went. Each is patched once, which gives the
        // stopwatch and nothing else.
        private static readonly (Type t, string method, string label)[] Timed =
        {
            (typeof(ZNet), "Save", "world save"),
            (typeof(Game), "SavePlayerProfile", "character save"),
            (typeof(ZNetScene), "CreateObjects", "new objects (area loading)"),
            (typeof(ZNetScene), "RemoveObjects", "objects unloading"),
            (typeof(ZoneSystem), "SpawnZone", "zone spawning"),
            (typeof(ZoneSystem), "CreateLocalZones", "zone creation"),
            (typeof(Heightmap), "Regenerate", "terrain building"),
            (typeof(Minimap), "UpdateExplore", "minimap exploring"),
            (typeof(ZDOMan), "Update", "network objects (ZDOs)")
        };

        // More of the game's per-frame work, turned on only while the log is on. Nothing here changes the
        // game: a timing method runs before and after its real one, finds the running time in a lookup table
        // and is done. The numbers it gives say which of these the slow frame was actually in, instead of
        // the list only being a guess.
        private static readonly (Type t, string method, string label)[] Suspects =
        {
            (typeof(Character), "Update", "creature updates"),
            (typeof(Character), "FixedUpdate", "creature physics"),
            (typeof(BaseAI), "UpdateAI", "creature AI"),
            (typeof(Player), "Update", "player update"),
            (typeof(Player), "FixedUpdate", "player physics"),
            (typeof(Hud), "Update", "game HUD"),
            (typeof(EnemyHud), "UpdateHuds", "enemy name plates"),
            (typeof(EnvMan), "Update", "weather and sky"),
            (typeof(WearNTear), "UpdateWear", "building wear and rain"),
            (typeof(WearNTear), "UpdateCover", "building cover check"),
            (typeof(Smelter), "UpdateSmelter", "smelters and windmills"),
            (typeof(Fireplace), "UpdateFireplace", "fires"),
            (typeof(CraftingStation), "UpdateKnownStationsInRange", "crafting stations in range"),
            (typeof(Piece), "Awake", "pieces appearing"),
            (typeof(Minimap), "Update", "minimap"),
            (typeof(StatusEffect), "UpdateStatusEffect", "status effects"),
            (typeof(SEMan), "Update", "status effect manager"),
            (typeof(VisEquipment), "UpdateEquipmentVisuals", "equipment visuals")
        };

        /// <summary>
        /// Maps each patched method to the label its time is added under. TimeFinalizer looks the
        /// running method up here, and TimeOtherMods uses it to skip methods already timed.
        /// </summary>
        private static readonly Dictionary<MethodBase, string> _labels = new Dictionary<MethodBase, string>();

        // Inventory: what an open inventory costs a frame, and whether Eternal's own work is in that cost.
        private static readonly Dictionary<string, double> _invSum = new Dictionary<string, double>();
        /// <summary>
        /// Totals for the current stretch of open inventory: summed frame milliseconds, frames
        /// counted and the unscaledTime it began. They reset when the inventory closes and after
        /// each report.
        /// </summary>
        private static double _invMs;
        private static int _invFrames;
        private static float _invStart;

        /// <summary>
        /// Installs the markers, then patches every declared method with a listed name using the
        /// shared timing prefix and finalizer. A failed patch is logged and the rest go on.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            _h = h;
            InstallMarkers();
            int n = 0;
            // Enabled is read once here. The suspects are patched only if the log is already on
            // when Apply runs; turning it on later adds only other mods' methods, through Start0.
            foreach ((Type t, string method, string label) in Enabled != null && Enabled.Value ? Timed.Concat(Suspects).ToArray() : Timed)
            {
                // Overloads share a name, so every one with the right name gets the same label.
                foreach (MethodInfo m in AccessTools.GetDeclaredMethods(t))
                {
                    if (m.Name != method || m.IsAbstract || m.IsGenericMethodDefinition) continue;
                    _labels[m] = label;
                    try
                    {
                        // Priority.First puts this prefix ahead of other prefixes, and
                        // Priority.Last puts the finalizer after other finalizers. The measured
                        // time therefore includes other patches on the same method.
                        h.Patch(m,
                            prefix: new HarmonyMethod(typeof(StutterLog), nameof(TimePrefix)) { priority = Priority.First },
                            finalizer: new HarmonyMethod(typeof(StutterLog), nameof(TimeFinalizer)) { priority = Priority.Last });
                        n++;
                    }
                    catch (Exception e) { BrareViaPlugin.Log.LogWarning("StutterLog: could not time " + t.Name + "." + method + ": " + e.Message); }
                }
            }
            BrareViaPlugin.Log.LogInfo("StutterLog: " + n + " game job(s) timed; stutters go to " + FilePath + ".");

            // The console command is added when the terminal starts.
            try
            {
                // When AccessTools.Method finds nothing, no command is added. Errors here are
                // swallowed, so timing works without the command.
                MethodInfo init = AccessTools.Method(typeof(Terminal), "InitTerminal");
                if (init != null) h.Patch(init, postfix: new HarmonyMethod(typeof(StutterLog), nameof(TerminalPostfix)));
            }
            catch { }
        }

        /// <summary>
        /// Stores the start tick in Harmony's per-call state, which the finalizer receives as
        /// __state.
        /// </summary>
        private static void TimePrefix(out long __state) { __state = Stopwatch.GetTimestamp(); }

        /// <summary>
        /// Runs after the original method whether it returned or threw, and adds (ticks × 1000 /
        /// Frequency) ms under the method's label. Example: 30,000 ticks at 10,000,000 per second
        /// is 3 ms. Returning __exception unchanged passes on whatever the original did, and a
        /// failure in the timing code is swallowed.
        /// </summary>
        private static Exception TimeFinalizer(MethodBase __originalMethod, long __state, Exception __exception)
        {
            try
            {
                string label;
                // A zero start or a method without a label adds nothing.
                if (__state != 0 && __originalMethod != null && _labels.TryGetValue(__originalMethod, out label))
                    Add(label, (Stopwatch.GetTimestamp() - __state) * 1000.0 / Stopwatch.Frequency);
            }
            catch { }
            return __exception;
        }

        /// <summary>
        /// Adds one timed call to the current frame's table. Labels beginning with 'Eternal ' are
        /// listed and categorised apart from the game's.
        /// </summary>
        internal static void Add(string what, double ms)
        {
            if (Enabled == null || !Enabled.Value) return;
            // A missing label leaves cur at (0, 0), so the first call stores (ms, 1).
            _frame.TryGetValue(what, out System.ValueTuple<double, int> cur);
            _frame[what] = (cur.Item1 + ms, cur.Item2 + 1);
        }

        /// <summary>
        /// Queues a time-stamped line for the next Flush. It does nothing while the log is off.
        /// </summary>
        internal static void Note(string line)
        {
            if (Enabled == null || !Enabled.Value) return;
            _pending.Add($"[{DateTime.Now:HH:mm:ss}] {line}");
        }

        /// <summary>
        /// Runs once per frame and drives everything. In order, it measures the frame, updates play
        /// totals, samples frame timings, records a stutter, samples the inventory, clears the
        /// frame table, and then queues a summary and flushes on their timers.
        /// </summary>
        private void LateUpdate()
        {
            double now = _clock.Elapsed.TotalMilliseconds;
            // The time stamp moves forward even while the log is off, so the first frame after
            // turning it on measures only that one frame.
            double prevLate = _lastFrameAt;
            double ms = _lastFrameAt > 0 ? now - _lastFrameAt : 0;
            _lastFrameAt = now;
            try
            {
                if (Enabled == null || !Enabled.Value) { _frame.Clear(); return; }
                if (!_started) Start0();
                // gcNow reuses the spare array. After use it becomes _gc, and the old _gc becomes
                // the spare.
                int[] gcNow = _gcSpare;
                gcNow[0] = GC.CollectionCount(0); gcNow[1] = GC.CollectionCount(1); gcNow[2] = GC.CollectionCount(2);
                int inst = Instances();
                var p = Player.m_localPlayer;
                // The arrival time is set on the first frame with a local player and forgotten
                // when the player is gone. Each entry into a world therefore starts a new
                // 30-second arrival window.
                if (p == null) _inGameSince = -1f; else if (_inGameSince < 0) _inGameSince = Time.unscaledTime;
                bool split = SplitFrame(prevLate, now, ms);
                // Only frames in a world count toward play time. Gaps of 5000 ms or more are kept
                // out of play time and splits, but such a frame can still reach Record.
                if (p != null && ms > 0 && ms < 5000)
                {
                    _playMs += ms;
                    _playFrames++;
                    if (ms >= StutterMs.Value) _stutterMs += ms;
                    if (split)
                    {
                        _allU += _sU; _allL += _sL; _allR += _sR; _allW += _sW; _allN++;
                        if (ms >= StutterMs.Value) { _stU += _sU; _stL += _sL; _stR += _sR; _stW += _sW; _stN++; }
                    }
                }
                // Frame timings are captured on every frame, even outside a world. An error there
                // cannot stop the rest of the frame's work.
                try { SampleFrameTimings(p != null, ms >= StutterMs.Value); } catch { }
                // Record compares gcNow with _gc, the previous frame's counts, so the swap must
                // come after it.
                if (ms >= StutterMs.Value && p != null) Record(ms, gcNow, inst, p);
                _gcSpare = _gc; _gc = gcNow; _lastInstances = inst;
                // Inventory sampling reads _frame, so it runs before the table is cleared.
                try { SampleInventory(ms, p != null); } catch { }

                // Clearing here starts the next frame's table at the same point the next ms is
                // measured from.
                _frame.Clear();

                // A summary is queued every 300 s, but only once a stutter is recorded. While
                // Count is zero the timer stays put, so the first summary comes on the first frame
                // after a stutter once 300 s from Start0 have passed.
                if (Time.unscaledTime >= _nextSummary && Count > 0)
                {
                    _nextSummary = Time.unscaledTime + 300f;
                    Summary("5-minute summary");
                }
                // Flushing every 2 s keeps disk writes out of most frames. Queued lines can wait
                // up to that long.
                if (Time.unscaledTime >= _nextFlush) { _nextFlush = Time.unscaledTime + 2f; Flush(); }
            }
            catch (Exception e) { _frame.Clear(); BrareViaPlugin.Log.LogWarning("StutterLog: " + e.Message); enabled = false; }
        }

        // Per-frame times come from Unity itself rather than from stopwatches around the game's methods: the
        // engine keeps track of where each frame was spent on its own threads and can be asked, once a frame,
        // what that frame's CPU and GPU times were. A frame that the graphics card took longer over was held
        // up by the graphics card (or its driver, or vSync); a frame the processor took longer over was held
        // up by the game's code or by another mod. On some builds these numbers are not reported at all.
        private static void SampleFrameTimings(bool inGame, bool stutter)
        {
            // Unity only returns timings if CaptureFrameTimings is called every frame, so this
            // comes before the in-game and tenth-frame checks.
            FrameTimingManager.CaptureFrameTimings();
            if (!inGame || (++_ftTick) < 10) return;
            _ftTick = 0;
            // A result below one means no timing was available for this frame.
            if (FrameTimingManager.GetLatestTimings(1, _ft) < 1) return;
            double cpu = _ft[0].cpuFrameTime, gpu = _ft[0].gpuFrameTime;
            // A zero CPU or GPU time counts as not reported and is skipped. A build without GPU
            // timing therefore adds no samples, and Report falls back to its 'does not report'
            // line.
            if (cpu <= 0 || gpu <= 0) return;
            _ftCpu += cpu; _ftGpu += gpu; _ftN++;
            // A tie counts toward the graphics card.
            if (gpu >= cpu) _ftGpuBound++;
            _ftSCpu += cpu; _ftSGpu += gpu; _ftSN++;
            if (gpu >= cpu) _ftSGpuBound++;
        }

        // The averages since the last call, for the log.
        internal static string FrameTimingReport()
        {
            // Fewer than five samples returns null and drops them; either way the since-last-call
            // sums start again. Example: 12 samples with 3 GPU-bound give 100*3/12 = 25 percent,
            // by integer division.
            if (_ftSN < 5) { _ftSCpu = _ftSGpu = 0; _ftSN = _ftSGpuBound = 0; return null; }
            string what = string.Format("typical frame: processor {0:0.0} ms, graphics card {1:0.0} ms; the graphics card was the slower one in {2}% of {3} sampled frames",
                _ftSCpu / _ftSN, _ftSGpu / _ftSN, 100 * _ftSGpuBound / _ftSN, _ftSN);
            _ftSCpu = _ftSGpu = 0; _ftSN = _ftSGpuBound = 0;
            return what;
        }

        // The per-inventory-frame cost, in Eternal's own scopes, plus the total the whole frame took.
        private static void SampleInventory(double ms, bool inGame)
        {
            // An exception while checking counts as closed. Closed resets every inventory total,
            // so the next opening starts a fresh stretch.
            bool inv = false;
            try { inv = inGame && InventoryGui.instance != null && InventoryGui.IsVisible(); } catch { }
            if (!inv) { _invSum.Clear(); _invMs = 0; _invFrames = 0; _invStart = 0; return; }
            if (_invFrames == 0) _invStart = Time.unscaledTime;
            // Frames of 2000 ms or more are left out of the frame count and the average.
            if (ms > 0 && ms < 2000) { _invMs += ms; _invFrames++; }
            foreach (KeyValuePair<string, System.ValueTuple<double, int>> kv in _frame)
            {
                _invSum.TryGetValue(kv.Key, out double s);
                _invSum[kv.Key] = s + kv.Value.Item1;
            }
            // Report only once at least three seconds and five frames have been gathered.
            if (Time.unscaledTime - _invStart < 3f || _invFrames < 5) return;
            // Sums are divided by the frames counted to get per-frame figures. What the timed work
            // does not cover is 'everything else', clamped at zero. Example: 100 ms over 5 frames
            // is 20 ms a frame; with 4 ms of Eternal labels and 6 ms of others, everything else is
            // 10 ms.
            double avg = _invMs / _invFrames;
            double eternal = 0, other = 0;
            foreach (KeyValuePair<string, double> kv in _invSum)
                if (kv.Key.StartsWith("Eternal ", StringComparison.Ordinal)) eternal += kv.Value; else other += kv.Value;
            eternal /= _invFrames;
            other /= _invFrames;
            // Lists the four largest 'Eternal ' labels per frame, with the eight-character prefix
            // cut off.
            string[] top = _invSum.Where(kv => kv.Key.StartsWith("Eternal ", StringComparison.Ordinal)).OrderByDescending(kv => kv.Value).Take(4)
                .Select(kv => string.Format("{0} {1:0.0}", kv.Key.Substring(8), kv.Value / _invFrames)).ToArray();
            Note(string.Format("INVENTORY OPEN, last {0:0}s: average frame {1:0.0} ms ({2:0} fps); Eternal's timed work {3:0.0} ms per frame",
                Time.unscaledTime - _invStart, avg, 1000.0 / Math.Max(0.1, avg), eternal)
                + (top.Length > 0 ? " (" + string.Join(", ", top) + ")" : "")
                + string.Format("; the game's timed jobs {0:0.0} ms; everything else {1:0.0} ms",
                    other, Math.Max(0, avg - eternal - other)));
            // A new stretch starts at once after a report, so one long opening produces a line
            // roughly every three seconds.
            _invSum.Clear(); _invMs = 0; _invFrames = 0; _invStart = Time.unscaledTime;
        }

        private static void Start0()
        {
            // Runs on the first enabled frame. It times other mods, sets the first summary 300 s
            // away, keeps the last session's file as the .prev log and starts the file again with
            // a header.
            _started = true;
            try { TimeOtherMods(); }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("StutterLog: other mods not timed: " + e.Message); }
            _nextSummary = Time.unscaledTime + 300f;
            try
            {
                string old = Path.Combine(EternalPaths.Dir, "Eternal_stutters.prev.log");
                if (File.Exists(FilePath))
                {
                    // File.Move fails if the target exists, so the older backup is deleted first;
                    // only one earlier session is kept.
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(FilePath, old);
                }
                // The header records the threshold, frame settings, screen, hardware, quality
                // settings and loaded plugins, so the numbers below can be read against the setup
                // they came from.
                StringBuilder head = new StringBuilder();
                head.AppendLine(string.Format("Eternal {0} stutter log, {1:yyyy-MM-dd HH:mm:ss}", "4.4.39", DateTime.Now));
                head.AppendLine(string.Format("A stutter is a frame slower than {0:0} ms. Target {1:0} fps; governor {2}; ", StutterMs.Value, Optimizer.TargetFps.Value, FpsGovernor.Enabled.Value ? "on" : "off")
                    + "optimizer: " + Optimizer.Shown + ".");
                head.AppendLine(string.Format("Screen {0}x{1} @ {2:0.##} Hz; graphics {3} ({4} MB); ", Screen.width, Screen.height, Screen.currentResolution.refreshRateRatio.value,
                    SystemInfo.graphicsDeviceName, SystemInfo.graphicsMemorySize)
                    + $"CPU {SystemInfo.processorType} ({SystemInfo.processorCount} threads); RAM {SystemInfo.systemMemorySize} MB.");
                head.AppendLine(string.Format("Game settings now: lodBias {0:0.##}, shadow distance {1:0} m, vSync {2}, frame cap {3}; texture streaming {4}, budget {5:0} MB, upload buffer {6} MB.",
                    QualitySettings.lodBias, QualitySettings.shadowDistance, QualitySettings.vSyncCount, Application.targetFrameRate,
                    QualitySettings.streamingMipmapsActive ? "on" : "off", QualitySettings.streamingMipmapsMemoryBudget, QualitySettings.asyncUploadBufferSize));
                // Plugin names with versions are sorted, so the list has the same order from one
                // run to the next.
                head.AppendLine("Mods: " + string.Join(", ", BepInEx.Bootstrap.Chainloader.PluginInfos.Values.Select(i => $"{i.Metadata.Name} {i.Metadata.Version}").OrderBy(x => x).ToArray()));
                head.AppendLine("How to read this: every stutter line says what the game was doing in that slow frame and gives a 'Likely' cause. Every 5 minutes, and when you quit, an IN PLAIN ENGLISH block says in everyday words what is causing your stutters (memory, graphics card, the game itself, Eternal or another mod, and which one).");
                head.AppendLine("Limits: Eternal times its own systems, the game's heavy jobs, and the Update/LateUpdate/FixedUpdate/OnGUI of each other mod. A mod that works only through patches on the game's code cannot be timed, and shows up as 'not identified'.");
                head.AppendLine(new string('-', 100));
                // Everything after the header is appended to this file by Flush.
                File.WriteAllText(FilePath, head.ToString());
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("StutterLog: could not start the file: " + e.Message); }
        }

        // Each other mod's own Update, LateUpdate, FixedUpdate and OnGUI are timed under that mod's name.
        // A method that is missing, already timed or cannot be patched is skipped.
        private static readonly string[] _modMethods = { "Update", "LateUpdate", "FixedUpdate", "OnGUI" };
        /// <summary>
        /// Needs the Harmony instance Apply stored; without it nothing is patched. Each plugin's
        /// main instance type is searched for parameterless methods declared on that type itself.
        /// Each one found is labelled 'Other mod: ' plus the plugin's name.
        /// </summary>
        private static void TimeOtherMods()
        {
            if (_h == null) return;
            int modsHit = 0, patched = 0;
            foreach (BepInEx.PluginInfo info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
            {
                // This plugin's own class is skipped, as is any plugin without a loaded instance.
                if (info == null || info.Instance == null || info.Instance is BrareViaPlugin) continue;
                string label = "Other mod: " + info.Metadata.Name;
                bool any = false;
                foreach (string name in _modMethods)
                {
                    try
                    {
                        MethodInfo m = AccessTools.DeclaredMethod(info.Instance.GetType(), name, Type.EmptyTypes);
                        // A method already in _labels, such as one Apply patched, keeps its first
                        // label and is not patched twice.
                        if (m == null || m.IsAbstract || m.IsGenericMethodDefinition || _labels.ContainsKey(m)) continue;
                        _labels[m] = label;
                        _h.Patch(m,
                            prefix: new HarmonyMethod(typeof(StutterLog), nameof(TimePrefix)) { priority = Priority.First },
                            finalizer: new HarmonyMethod(typeof(StutterLog), nameof(TimeFinalizer)) { priority = Priority.Last });
                        patched++;
                        any = true;
                    }
                    catch { }
                }
                if (any) modsHit++;
            }
            BrareViaPlugin.Log.LogInfo("StutterLog: timing " + patched + " method(s) of " + modsHit + " other mod(s).");
        }

        /// <summary>
        /// Returns the entry count of the scene's m_instances dictionary, read by name, or -1 if it
        /// cannot be read.
        /// </summary>
        private static int Instances()
        {
            try
            {
                System.Collections.IDictionary d = Fast.Field<System.Collections.IDictionary>(ZNetScene.instance, "m_instances");
                return d != null ? d.Count : -1;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Writes one stutter entry: the frame's timed labels, a guessed cause, the place and
        /// surroundings, the frame split and the memory state. It also updates the per-cause
        /// counts, per-cause milliseconds and the worst frame.
        /// </summary>
        private static void Record(double ms, int[] gc, int inst, Player p)
        {
            // Cap how much can go to disk in one second, so a stutter that lasts ten seconds does not write
            // a hundred lines a second.
            if (Time.unscaledTime - _secondStart >= 1f) { _secondStart = Time.unscaledTime; _linesThisSecond = 0; }
            // The eleventh and later stutters in one window return here, before Count and the
            // cause tables. They are missing from every total except the play-time stutter share.
            if (++_linesThisSecond > 10) return;

            Count++;

            // Everything the game did in this frame, biggest first, with Eternal's own parts listed separately.
            var all = _frame.Where(kv => !kv.Key.StartsWith("Eternal ", StringComparison.Ordinal)).OrderByDescending(kv => kv.Value.Item1).ToList();
            // Eternal's own labels are listed only from 1 ms up. The game's and other mods' labels
            // are listed at any size.
            var eternal = _frame.Where(kv => kv.Key.StartsWith("Eternal ", StringComparison.Ordinal) && kv.Value.Item1 >= 1.0).OrderByDescending(kv => kv.Value.Item1).ToList();

            // A count that changed since the previous frame means a collection of that generation
            // ran during this frame.
            bool gen2 = gc[2] != _gc[2], gen1 = gc[1] != _gc[1], gen0 = gc[0] != _gc[0];
            // Without a valid count on both frames the change is taken as zero, so the new-area
            // cause cannot fire.
            int instDelta = _lastInstances >= 0 && inst >= 0 ? inst - _lastInstances : 0;

            // Guess the cause.
            string cause;
            // Causes are tried in order, and the first that fits wins. First, the largest label,
            // if it took at least 35 percent of the frame: in an 80 ms frame, 30 ms qualifies (30
            // >= 28) but 25 ms does not. Then gen 1 or 2 collection, the first 30 s in the world,
            // over 40 new objects, gen 0 collection, and a split part of half the frame or more.
            var top = _frame.OrderByDescending(kv => kv.Value.Item1).FirstOrDefault();
            // FirstOrDefault on an empty table gives a pair with a null key, which this check
            // turns away.
            if (top.Key != null && top.Value.Item1 >= ms * 0.35)
                cause = top.Key.StartsWith("Eternal ", StringComparison.Ordinal) ? top.Key : "game: " + top.Key;
            else if (gen2 || gen1) cause = "garbage collection (memory clean-up)";
            else if (Time.unscaledTime - _inGameSince < 30f) cause = "just arrived (loading in)";
            else if (instDelta > 40) cause = "new area loading (many objects appeared)";
            else if (gen0) cause = "garbage collection (small) or not measured";
            else if (_sValid && _sW >= ms * 0.5) cause = "waiting at the start of the frame (graphics card, vSync or frame cap)";
            else if (_sValid && _sR >= ms * 0.5) cause = "rendering (drawing the frame)";
            else if (_sValid && _sU + _sL >= ms * 0.5) cause = "update work not timed here (the game or a mod's patches)";
            else cause = "not measured here: drawing (graphics card), another mod, or the game's own untimed work";

            // Other plugins' labels come through the game branch as 'game: Other mod: ...'.
            // Removing the six characters of 'game: ' lets Category file them as mod.
            if (cause.StartsWith("game: Other mod: ", StringComparison.Ordinal)) cause = cause.Substring(6);
            _byCause.TryGetValue(cause, out int n); _byCause[cause] = n + 1;
            _byCauseMs.TryGetValue(cause, out double m0m); _byCauseMs[cause] = m0m + ms;
            string when = $"{DateTime.Now:HH:mm:ss}";
            // Only a strictly longer frame replaces the worst, so a tie keeps the earlier time.
            if (ms > _worstMs) { _worstMs = ms; _worstWhen = when; }

            StringBuilder line = new StringBuilder();
            // The fps for that frame is 1000 / ms, with ms held to at least 1; a 125 ms frame
            // shows 8 fps.
            line.Append($"[{when}] {ms:0} ms (about {1000.0 / Math.Max(1, ms):0} fps for that frame). Likely: {cause}. In plain words: {Plain(cause)}");
            line.AppendLine();
            // instDelta gets a '+' when it is zero or more. A negative number carries its own
            // sign.
            line.Append("    where: ").Append(Where(p)).Append($"; {inst} objects loaded ({(instDelta >= 0 ? "+" : "")}{instDelta} this frame); {Creatures(p)} creatures within 40 m");
            string ctx = Context(p);
            if (ctx.Length > 0) line.Append("; ").Append(ctx);
            line.AppendLine();
            // A label called more than once in the frame also shows its call count, such as
            // '(3x)'.
            if (all.Count > 0) line.Append("    game: ").AppendLine(string.Join("; ", all.Select(kv => $"{kv.Key} {kv.Value.Item1:0.0} ms" + (kv.Value.Item2 > 1 ? $" ({kv.Value.Item2}x)" : ""))));
            if (eternal.Count > 0) line.Append("    eternal: ").AppendLine(string.Join("; ", eternal.Select(kv => $"{kv.Key.Substring(8)} {kv.Value.Item1:0.0} ms")));
            if (_sValid)
                line.Append($"    frame split: game update {_sU:0.0} ms | late updates {_sL:0.0} ms | rendering and present {_sR:0.0} ms | wait before the frame {_sW:0.0} ms (vSync {QualitySettings.vSyncCount}, frame cap {Application.targetFrameRate})").AppendLine();
            else line.AppendLine("    frame split: not available for this frame");
            var gcs = new List<string>();
            // Only the highest generation that changed is named.
            if (gen2) gcs.Add("full (gen 2)"); else if (gen1) gcs.Add("gen 1"); else if (gen0) gcs.Add("gen 0");
            // Managed memory is read without forcing a collection and shown in whole megabytes.
            line.Append($"    memory: {GC.GetTotalMemory(false) / (1024 * 1024)} MB managed" + (gcs.Count > 0 ? "; garbage collection ran: " + gcs[0] : ""));
            line.Append($"; governor level {FpsGovernor.Level}");
            _pending.Add(line.ToString());
        }

        /// <summary>
        /// The biome comes from the world generator at the player's position. A height above 1000
        /// is named dungeon instead, and '(inside)' is added when the player is indoors.
        /// </summary>
        private static string Where(Player p)
        {
            var pos = p.transform.position;
            string biome = "";
            try { biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(pos).ToString() : ""; } catch { }
            if (pos.y > 1000) biome = "dungeon";
            try { if (p.InInterior()) biome += " (inside)"; } catch { }
            return $"{biome} ({pos.x:0}, {pos.z:0})";
        }

        /// <summary>
        /// Counts non-player characters whose squared distance is under 1600, which is 40 m without
        /// a square root. An error stops the count and returns what was counted so far.
        /// </summary>
        private static int Creatures(Player p)
        {
            int n = 0;
            try
            {
                foreach (var c in Character.GetAllCharacters())
                    if (c != null && !c.IsPlayer() && (c.transform.position - p.transform.position).sqrMagnitude < 40f * 40f) n++;
            }
            catch { }
            return n;
        }

        /// <summary>
        /// Each check has its own try, so one failing check does not hide the others. The big map
        /// test compares the minimap's m_mode value with 'Large' by its name.
        /// </summary>
        private static string Context(Player p)
        {
            var list = new List<string>();
            try { if (InventoryGui.IsVisible()) list.Add("inventory open"); } catch { }
            try { if (StoreGui.IsVisible()) list.Add("trader open"); } catch { }
            try { if (Minimap.instance != null) { if (Fast.Field<object>(Minimap.instance, "m_mode")?.ToString() == "Large") list.Add("big map open"); } } catch { }
            try { if (Flight.Flying) list.Add("flying"); } catch { }
            try { if (StoneStorm.Active) list.Add("Corrupted Stone storm"); } catch { }
            return string.Join(", ", list.ToArray());
        }

        /// <summary>
        /// Queues the counts by cause and the plain-language report for the next Flush. Nothing is
        /// queued while no cause exists. The counts are never reset, so every summary covers the
        /// whole session.
        /// </summary>
        private static void Summary(string title)
        {
            if (_byCause.Count == 0) return;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(new string('-', 100));
            sb.AppendLine($"[{DateTime.Now:HH:mm:ss}] {title}: {Count} stutter(s); the worst {_worstMs:0} ms at {_worstWhen}. By likely cause:");
            foreach (var kv in _byCause.OrderByDescending(k => k.Value)) sb.AppendLine($"    {kv.Value,4}  {kv.Key}");
            sb.AppendLine(Report());
            sb.Append(new string('-', 100));
            _pending.Add(sb.ToString());
        }

        // Turning the raw cause list into the things the player actually has to choose between.
        private static string Category(string cause)
        {
            // Prefixes are tested in this order. Both garbage collection causes fall into memory,
            // and any cause that matches none of them, including the final 'not measured here', is
            // unknown.
            if (cause.StartsWith("garbage", StringComparison.Ordinal)) return "memory";
            if (cause.StartsWith("Other mod: ", StringComparison.Ordinal)) return "mod";
            if (cause.StartsWith("Eternal ", StringComparison.Ordinal)) return "eternal";
            if (cause.StartsWith("game: ", StringComparison.Ordinal)) return "game";
            if (cause.StartsWith("just arrived", StringComparison.Ordinal)) return "arriving";
            if (cause.StartsWith("waiting at", StringComparison.Ordinal)) return "waiting";
            if (cause.StartsWith("rendering", StringComparison.Ordinal)) return "rendering";
            if (cause.StartsWith("update work", StringComparison.Ordinal)) return "untimed update";
            if (cause.StartsWith("new area", StringComparison.Ordinal)) return "area";
            return "unknown";
        }

        // Said back in everyday words, for the line that goes with one stutter in the file.
        private static string Plain(string cause)
        {
            // The Substring cuts remove the prefixes Category matched: 11 characters for 'Other
            // mod: ', 8 for 'Eternal ' and 6 for 'game: '.
            switch (Category(cause))
            {
                case "memory": return "memory. The game stopped for a moment to clean up memory it no longer needs. The bigger the game's memory use, the longer that pause.";
                case "mod": return "the mod '" + cause.Substring(11) + "' used a lot of time in this frame.";
                case "eternal": return "Eternal's '" + cause.Substring(8) + "' feature used a lot of time in this frame.";
                case "game": return "the game's own job '" + cause.Substring(6) + "' (saving or loading the world); usually normal.";
                case "waiting": return "the game finished its own work and then waited for the graphics card, vSync or the frame cap. Not Eternal and not another mod's code.";
                case "rendering": return "drawing the frame took most of the time (graphics card or driver). Not Eternal and not another mod's code.";
                case "untimed update": return "the game's update phase was slow, but nothing Eternal or the other mods' update methods timed explains it: the game itself or a mod that works through patches.";
                case "arriving": return "you had just entered the world; the game is still loading, which is normal.";
                case "area": return "the game was building the area around you as you moved; normal, but it shows when a lot appears at once.";
                default: return "nothing timed here explains it: most likely the graphics card, another mod's patches on the game, or the game's own work.";
            }
        }

        /// <summary>
        /// Builds the plain-language block from the session totals without resetting any of them,
        /// so the summaries and the console command can all call it.
        /// </summary>
        internal static string Report()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("IN PLAIN ENGLISH:");
            // The frame rate is 1000 over the average frame length, and the stutter share is
            // stutter time over play time. Example: 6000 frames in 120000 ms average 20 ms, about
            // 50 fps; 6000 ms in stutters is 5.0 percent.
            double avgMs = _playFrames > 0 ? _playMs / _playFrames : 0;
            if (_playFrames > 0)
                sb.AppendLine(string.Format("  You averaged about {0:0} frames a second while playing; {1:0.0}% of your play time was spent in stutters (slow frames of {2:0} ms or more).",
                    1000.0 / Math.Max(1, avgMs), 100.0 * _stutterMs / Math.Max(1, _playMs), StutterMs.Value));
            // Which side held the sampled frames back: the graphics card or the processor.
            if (_ftN >= 20)
            {
                // Integer percent of samples where GPU time was at least CPU time. 70 or more
                // reads as graphics-bound, 30 or less as processor-bound, and anything between as
                // mixed.
                int gpuPct = 100 * _ftGpuBound / _ftN;
                sb.AppendLine(gpuPct >= 70
                    ? string.Format("  GRAPHICS: the graphics card was the slower part in {0}% of sampled frames, so your frame rate is mainly held back by drawing. Lowering resolution, shadows or grass in the game's graphics settings will help most.", gpuPct)
                    : gpuPct <= 30
                        ? string.Format("  GRAPHICS: the processor (not the graphics card) was the slower part in {0}% of sampled frames, so lowering graphics settings will help little. The limit is game and mod work.", 100 - gpuPct)
                        : string.Format("  GRAPHICS: the graphics card and the processor take turns being the slower part ({0}% graphics card).", gpuPct));
            }
            else sb.AppendLine("  GRAPHICS: this game build does not report graphics-card time here, so the graphics card can only be judged by elimination (see 'not identified' below).");

            // Per frame: typical, and for the stutter frames only.
            if (_allN >= 100)
            {
                // The typical split needs 100 split frames. Below that, a line appears only when
                // the markers are missing.
                sb.AppendLine(string.Format("  FRAME SPLIT, a typical frame ({0} frames): game update {1:0.0} ms, late updates {2:0.0} ms, rendering and present {3:0.0} ms, wait before the frame {4:0.0} ms.",
                    _allN, _allU / _allN, _allL / _allN, _allR / _allN, _allW / _allN));
                if (_stN > 0)
                {
                    // The stutter split is shown as shares of its own total, floored at 0.001 ms
                    // against division by zero. Rendering plus wait at 60 percent or more reads as
                    // graphics-side; update plus late update at 60 percent or more reads as
                    // update-side.
                    double tot = Math.Max(0.001, _stU + _stL + _stR + _stW);
                    sb.AppendLine(string.Format("  FRAME SPLIT, the {0} stutter frame(s) together: game update {1:0}%, late updates {2:0}%, rendering and present {3:0}%, wait before the frame {4:0}% of {5:0.0} s.",
                        _stN, 100 * _stU / tot, 100 * _stL / tot, 100 * _stR / tot, 100 * _stW / tot, tot / 1000.0)
                        + (100 * (_stR + _stW) / tot >= 60 ? " Most of the lost time is on the graphics side (graphics card, driver, vSync): not Eternal's or another mod's code."
                        : 100 * (_stU + _stL) / tot >= 60 ? " Most of the lost time is the game's update phase (game or mods)."
                        : " The lost time is spread over update and graphics."));
                }
            }
            else if (!_markersOn) sb.AppendLine("  FRAME SPLIT: not available (the player loop markers could not be installed).");

            // Totals, by category, with the biggest items named under each.
            var catMs = new Dictionary<string, double>();
            var catN = new Dictionary<string, int>();
            // Counts and milliseconds per cause are folded into their categories.
            foreach (KeyValuePair<string, int> kv in _byCause)
            {
                string c = Category(kv.Key);
                catN.TryGetValue(c, out int n); catN[c] = n + kv.Value;
                _byCauseMs.TryGetValue(kv.Key, out double ms); catMs.TryGetValue(c, out double acc); catMs[c] = acc + ms;
            }
            // The main cause is the category with the most lost milliseconds, ignoring arriving.
            // With only arriving stutters, main stays null and no MAIN CAUSE line is written.
            string main = null; double mainMs = 0;
            foreach (KeyValuePair<string, double> kv in catMs)
                if (kv.Key != "arriving" && kv.Value > mainMs) { mainMs = kv.Value; main = kv.Key; }
            foreach (KeyValuePair<string, double> kv in catMs.OrderByDescending(k => k.Value))
            {
                string what = string.Format("{0} stutter(s), {1:0.0} s lost", catN[kv.Key], kv.Value / 1000.0);
                // Names up to three causes per category by lost time, with their counts. Prefixes
                // are cut as in Plain, and memory and unknown get no names.
                string[] big = _byCause.Where(x => Category(x.Key) == kv.Key).OrderByDescending(x => (_byCauseMs.TryGetValue(x.Key, out double ms) ? ms : 0)).Take(3)
                    .Select(x => (kv.Key == "mod" ? x.Key.Substring(11) : kv.Key == "eternal" ? x.Key.Substring(8) : kv.Key == "game" ? x.Key.Substring(6) : x.Key) + $" ({x.Value}x)").ToArray();
                string names = big.Length > 0 && kv.Key != "memory" && kv.Key != "unknown" ? " Biggest: " + string.Join(", ", big) + "." : "";
                switch (kv.Key)
                {
                    case "memory": sb.AppendLine("  MEMORY: " + what + ". The game paused to clean up unused memory (it holds " + (GC.GetTotalMemory(false) / (1024 * 1024)) + " MB now). That memory belongs to the game and all mods together; the MEMORY CENSUS lines show how much of it is Eternal's."); break;
                    case "mod": sb.AppendLine("  ANOTHER MOD: " + what + "." + names + " The time is spent in that mod's own update code."); break;
                    case "eternal": sb.AppendLine("  ETERNAL: " + what + "." + names + " These are Eternal's own features taking too long in a frame."); break;
                    case "game": sb.AppendLine("  THE GAME ITSELF: " + what + "." + names + " Saving and loading the world; normal in small amounts."); break;
                    case "area": sb.AppendLine("  LOADING THE WORLD: " + what + ". The game building the area around you; most noticeable when you move fast or enter a busy place."); break;
                    case "waiting": sb.AppendLine("  WAITING ON THE GRAPHICS SIDE: " + what + ". The game had finished its work and was held up at the start of the frame by the graphics card, vSync or the frame cap. If vSync is on, turn it off in the game's graphics settings and test again."); break;
                    case "rendering": sb.AppendLine("  RENDERING: " + what + ". Drawing the frame (graphics card or driver) took most of the time."); break;
                    case "untimed update": sb.AppendLine("  UNTIMED GAME UPDATE: " + what + ". The update phase was slow but nothing timed explains it: the game itself or a mod that works only through patches."); break;
                    case "arriving": sb.AppendLine("  JUST ARRIVED: " + what + ". Loading in; normal."); break;
                    default: sb.AppendLine("  NOT IDENTIFIED: " + what + ". Nothing timed here explains them: the graphics card, another mod that works through patches on the game, or the game's own work."); break;
                }
            }
            if (main != null)
            {
                string who = main == "memory" ? "memory clean-up (garbage collection)"
                    : main == "mod" ? "another mod (named above)"
                    : main == "eternal" ? "an Eternal feature (named above)"
                    : main == "game" ? "the game's own saving and loading"
                    : main == "area" ? "loading the world around you"
                    : main == "waiting" ? "waiting on the graphics card, vSync or the frame cap (not a mod)"
                    : main == "rendering" ? "drawing the frame (graphics card or driver, not a mod)"
                    : main == "untimed update" ? "untimed update work in the game or in a mod that works through patches"
                    : "something this log cannot time (graphics card, patches from another mod, or the game's own work)";
                sb.AppendLine("  MAIN CAUSE so far, by time lost: " + who + ".");
            }
            sb.Append("  This is measured, but it is the log's best reading, not proof; send the whole file when asking for help.");
            return sb.ToString();
        }

        /// <summary>
        /// Appends all queued lines in one write, then clears the queue whether or not the write
        /// succeeded.
        /// </summary>
        private static void Flush()
        {
            if (_pending.Count == 0) return;
            try { File.AppendAllText(FilePath, string.Join(Environment.NewLine, _pending.ToArray()) + Environment.NewLine); }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("StutterLog: could not write: " + e.Message); }
            _pending.Clear();
        }

        private void OnApplicationQuit()
        {
            // FpsGovernor.Restore is called even when the log is off. The session summary and its
            // flush happen only while the log is on.
            try { FpsGovernor.Restore(); } catch { }
            try { if (Enabled != null && Enabled.Value) { Summary("Session summary"); Flush(); } } catch { }
        }

        // Console command that shows where the log is and what it has counted so far (the log file stays the full record).
        private static void TerminalPostfix()
        {
            try
            {
                // Registers the command each time the terminal initialises. It prints the path,
                // count, worst frame, up to six causes and the Report lines, then flushes so the
                // file holds what was shown.
                new Terminal.ConsoleCommand("eternal_stutters", "Eternal: where the stutter log is and what it has counted so far.", args =>
                {
                    args.Context.AddString("Stutter log: " + FilePath);
                    args.Context.AddString($"{Count} stutter(s) over {StutterMs.Value:0} ms this session; the worst {_worstMs:0} ms. Governor {FpsGovernor.Shown}.");
                    foreach (var kv in _byCause.OrderByDescending(k => k.Value).Take(6)) args.Context.AddString($"  {kv.Value} x {kv.Key}");
                    // Report's lines end in Environment.NewLine. Splitting on '\n' and trimming
                    // '\r' gives one console line each with either line ending.
                    foreach (string t in Report().Split('\n')) args.Context.AddString(t.TrimEnd('\r'));
                    Flush();
                });
            }
            catch { }
        }
    }
}
