/*
 * Lets the local player fly by switching on the game's own debug-fly mode, started by a second
 * Jump in the air when the worn item carries the Raven Stone mark. A tap of that second Jump does
 * an air roll instead. Init binds the settings, and Apply finds the private game fields and
 * methods by reflection and patches them; Tick does nothing until Apply has found them. Each
 * frame, Tick decides on take-off, roll, sinking and landing. While flying, FlyPrefix swaps the
 * game's fly step for Step, and LatePostfix runs after every physics step to put the chosen
 * velocity back. All state lives in static fields shared by these paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>Thor's Raven Stone Enchantment: Odin lays it on the worn cape; jump, then jump again in the air and hold it
    /// to fly with the game's own fly mode switched on. A tap of the second Jump rolls you through the air instead.
    /// Not usable beside an awake Corrupted Stone (you only sink to the ground there), and needs the world keys of the gate.
    /// With Path of Valheiman, its Levitation skill is ignored (config). Every take-off writes a line to the log, and while
    /// you fly, each second in which the flight was pulled down is reported together with the other mods that change movement.</summary>
    internal static class Flight
    {
        /// <summary>
        /// Price parsed from a fixed text; StoneSense charges it in Enchant and shows it through
        /// PriceText.
        /// </summary>
        internal static FixedText Cost;
        /// <summary>
        /// World keys that StoneSense.Open must find set before Enchant goes ahead; when they are
        /// missing, the text it returns is shown to the player.
        /// </summary>
        internal static ConfigEntry<string> Gate;
        /// <summary>
        /// Flight speed when not running; it also caps the upward height-hold push in LatePostfix.
        /// </summary>
        internal static ConfigEntry<float> Speed;        // m/s
        /// <summary>
        /// Used by Step instead of Speed whenever the private m_run flag is true.
        /// </summary>
        internal static ConfigEntry<float> RunSpeed;
        /// <summary>
        /// Step cost per second, taken each frame in Tick as value × deltaTime and doubled while
        /// running. At 0 no stamina is taken, and the "too tired" check at take-off is skipped.
        /// </summary>
        internal static ConfigEntry<float> StaminaPerSecond;
        /// <summary>
        /// Ceiling measured in Step above the higher of the ground height and the water level.
        /// </summary>
        internal static ConfigEntry<float> MaxHeight;
        /// <summary>
        /// Downward speed that Step sets while _sinking is true.
        /// </summary>
        internal static ConfigEntry<float> SinkSpeed;
        internal static ConfigEntry<float> TiltDegrees;
        /// <summary>
        /// Checked in HeadFirstCheck; when off, head-first is never reported.
        /// </summary>
        internal static ConfigEntry<bool> HeadFirst;
        internal static ConfigEntry<bool> Wind;
        /// <summary>
        /// When true, Allowed skips its height, portal and interior tests, and Step drops the
        /// height ceiling in those places. The Corrupted Stone test still applies.
        /// </summary>
        internal static ConfigEntry<bool> InDungeons;

        /// <summary>
        /// Key under which matching ids are stored in both the item's and the player's
        /// m_customData; flight needs the two values to be equal.
        /// </summary>
        private const string Key = "eternal_ravenstone";
        /// <summary>
        /// Private game members found in Apply. Step and LatePostfix read and write them on every
        /// physics step while flying.
        /// </summary>
        private static FieldInfo _debugFly, _moveDir, _run, _currentVel, _body, _lookYaw, _turnSpeed, _lastGround, _maxAir;
        private static MethodInfo _eye, _takeInput;
        /// <summary>
        /// Hash of ZDOVars.s_debugFly. It is 0 when that field is not found, and then SetFly skips
        /// the networked write.
        /// </summary>
        private static int _zdoFly;
        /// <summary>
        /// True only when the members and the fly step that flight needs were found; Tick returns
        /// at once while this is false.
        /// </summary>
        private static bool _ok;

        /// <summary>The air roll: a second Jump while in the air rolls you in the direction you were moving
        /// (once per jump, it uses the roll's stamina, you are hard to hit while rolling).</summary>
        internal static ConfigEntry<bool> AirRoll;
        /// <summary>
        /// Sideways speed at the start of a roll; RollPush scales it down to 35% by the end.
        /// </summary>
        internal static ConfigEntry<float> AirRollSpeed;   // m/s
        /// <summary>
        /// Base upward speed of the vault; DoAirRoll multiplies it by AirRollJump.
        /// </summary>
        internal static ConfigEntry<float> AirRollLift;
        /// <summary>
        /// Factor on AirRollLift. With the defaults, 2.5 × 1.9 = 4.75 m/s upward.
        /// </summary>
        internal static ConfigEntry<float> AirRollJump;
        /// <summary>
        /// Share of the roll during which RollPush keeps the vault at full strength before fading
        /// it out.
        /// </summary>
        internal static ConfigEntry<float> AirRollRise;
        /// <summary>
        /// The second Jump must stay held at least this long to start flight; letting go earlier
        /// rolls.
        /// </summary>
        private const float AirRollHoldSeconds = 0.25f;

        /// <summary>
        /// _rolledInAir is cleared only when Tick sees the player on the ground.
        /// </summary>
        private static bool _rolledInAir, _rollRefusedSaid;  // the roll is used once per jump; the fallback roll is logged once
        /// <summary>
        /// Flat, normalised roll direction chosen in DoAirRollNow and applied by RollPush.
        /// </summary>
        private static Vector3 _rollDir;
        /// <summary>
        /// Player.Dodge(Vector3), found in Apply. While it is null, canRoll is false and a second
        /// Jump never rolls.
        /// </summary>
        private static MethodInfo _dodge;

        /// <summary>
        /// With IgnoreLevitation off, this makes Levitation give way only while Flying is true.
        /// </summary>
        internal static ConfigEntry<bool> OverridesLevitation;
        /// <summary>
        /// When true, FlightOwnsAir is true even on the ground, so Levitation never runs.
        /// </summary>
        internal static ConfigEntry<bool> IgnoreLevitation;
        /// <summary>
        /// Static Stop method of the Levitate type, called once when flight first takes the air
        /// from it.
        /// </summary>
        private static MethodInfo _levStop;
        /// <summary>
        /// Remembers that Stop has been called, so it runs once per stretch in which flight owns
        /// the air.
        /// </summary>
        private static bool _levStopped;

        /// <summary>
        /// Cleared by Start and Stop; while true, Step ignores Jump and Crouch and height holding
        /// is off.
        /// </summary>
        private static bool _sinking;                          // coming down slowly
        private static int _sinkWhy;                           // why the flight is being cut short (0 = other, 1 = the item is no longer worn)
        private const int SinkNotWorn = 1;
        /// <summary>
        /// Time.time at take-off; the touch-ground landing in Tick is ignored for the first 0.6 s,
        /// so a take-off close to the ground does not end at once.
        /// </summary>
        private static float _started;
        /// <summary>
        /// Allowed is run again at most every 0.25 s; in between, Tick uses _allowedHere and _why.
        /// </summary>
        private static float _nextCheck;
        /// <summary>
        /// LatePostfix puts this back onto the body after other steps, and HeadFirstCheck reads its
        /// flat speed.
        /// </summary>
        private static Vector3 _flyVel;                        // velocity last chosen by the fly code (what we put on the body)
        /// <summary>
        /// True when the last Step followed Jump or Crouch; height holding and the pull-down snap
        /// are skipped then.
        /// </summary>
        private static bool _vertical;

        /// <summary>
        /// A second Left Ctrl press within this many seconds of the first triggers SafeLand.
        /// </summary>
        private const float DoubleTapWindow = 0.4f;
        /// <summary>
        /// Makes the "fly step did not run" line appear only once per session.
        /// </summary>
        private static bool _noGameStepSaid;
        /// <summary>
        /// Previous head-first result, so the reason it ended is logged only on the change from
        /// true to false.
        /// </summary>
        private static bool _wasHeadFirst;
        /// <summary>
        /// Number of LatePostfix calls since the last report in which the body's vertical speed was
        /// more than 1.5 m/s below the chosen one.
        /// </summary>
        private static int _pulls;
        /// <summary>
        /// Counts how often Tick found debug fly switched off during flight; it is never reset.
        /// </summary>
        private static int _flyOffByOthers;
        /// <summary>
        /// Largest downward gap (m/s) between chosen and found vertical speed since the last
        /// report.
        /// </summary>
        private static float _pullWorst;
        /// <summary>
        /// Time before which Report stays silent; it moves one second ahead on each check.
        /// </summary>
        private static float _reportAt;
        private static bool _patchesLogged;
        /// <summary>
        /// Upward speed given by the vault; 0 means a plain roll, and RollPush then leaves vertical
        /// speed alone.
        /// </summary>
        private static float _liftV;

        private static float _liftAt = -1f;
        /// <summary>
        /// Time.time when the second Jump went down while the tap-or-hold choice is still open; -1
        /// means none is pending.
        /// </summary>
        private static float _pendingAt = -1f;
        /// <summary>
        /// End time of the current roll, 0.45 s after it starts; -1 or a past time means no roll.
        /// </summary>
        private static float _rollUntil = -1f;
        /// <summary>
        /// First time the enchantment was found missing during flight; sinking starts after 1.5 s
        /// of this.
        /// </summary>
        private static float _notWornSince = -1f;
        /// <summary>
        /// When the player left the ground; a Jump press within the first 0.15 s is ignored, so the
        /// take-off jump itself is not taken as the second one.
        /// </summary>
        private static float _airSince = -1f;
        /// <summary>
        /// Height held when there is no vertical input; NaN means none yet, and the next Step takes
        /// the current height.
        /// </summary>
        private static float _holdY = float.NaN;
        /// <summary>
        /// Cached result of Allowed, refreshed every 0.25 s by Tick.
        /// </summary>
        private static bool _allowedHere = true;
        private static string _why = "";
        /// <summary>
        /// Shared hit buffer for NearGround and HeadFirstCheck; any hits beyond 32 are dropped.
        /// </summary>
        private static readonly RaycastHit[] _hits = new RaycastHit[32];
        /// <summary>
        /// Starts at -10, so the first Ctrl press can never count as a double tap.
        /// </summary>
        private static float _lastCtrlDown = -10f;
        /// <summary>
        /// Comma-joined list of distinct Type.Method names after which a pull-down was seen;
        /// cleared by Report.
        /// </summary>
        private static string _pullWhere = "";
        /// <summary>
        /// Limits the attack log lines to one every 2 s.
        /// </summary>
        private static float _attackSaidAt = -10f;
        /// <summary>
        /// Time.fixedTime of the last Step; LatePostfix compares it with the current one to find
        /// physics steps in which the game's fly step did not run.
        /// </summary>
        private static float _stepAt = -1f;

        /// <summary>
        /// Binds every setting under the "Thor" section. Apply and Tick read these entries later,
        /// so this must run before flight is used.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            // Fixed cost, not a config entry: 500 Coins and 5 Thunderstone.
            Cost = new FixedText("Coins:500,Thunderstone:5");
            Gate = cfg.Bind("Thor", "RavenStoneGate", "defeated_dragon", EternalLocalization.ConfigText("Angelic gear drops with the Raven Stone (flight) only once these world keys are set. World key(s) of the boss(es) that must be beaten first (comma = all of them): defeated_eikthyr, defeated_gdking (the Elder), defeated_bonemass, defeated_dragon (Moder), defeated_goblinking (Yagluth), defeated_queen, defeated_fader. Empty = from the start."));
            InDungeons = cfg.Bind("Thor", "RavenStoneInDungeons", true, EternalLocalization.ConfigText("(not compiled, untested) The Raven Stone Enchantment works in the BrareVia, caves and under the earth too. Off = flight stays on the open ground and sea only (the Corrupted Stones' storm still stops it)."));
            Speed = cfg.Bind("Thor", "FlightSpeed", 8f, new ConfigDescription(EternalLocalization.ConfigText("How fast you fly (metres a second)."), new AcceptableValueRange<float>(2f, 40f)));
            RunSpeed = cfg.Bind("Thor", "FlightRunSpeed", 14f, new ConfigDescription(EternalLocalization.ConfigText("How fast you fly while holding Run."), new AcceptableValueRange<float>(2f, 60f)));
            OverridesLevitation = cfg.Bind("Thor", "FlightOverridesLevitation", true, EternalLocalization.ConfigText("With Path of Valheiman: while you fly with the Raven Stone, its Levitation skill is switched off (it pulled the flight down). On the ground, Levitation works as usual."));
            IgnoreLevitation = cfg.Bind("Thor", "IgnoreLevitation", true, EternalLocalization.ConfigText("With Path of Valheiman: its Levitation skill is ignored altogether (never hovers, slows or sinks you), on the ground and in the air, so it cannot fight the Raven Stone's flight or its take-off (both use Jump)."));
            StaminaPerSecond = cfg.Bind("Thor", "FlightStamina", 0f, new ConfigDescription(EternalLocalization.ConfigText("Stamina flying uses each second (twice that while holding Run). 0 = none (the default: flying with the Raven Stone is free)."), new AcceptableValueRange<float>(0f, 50f)));
            // A stored marker that makes the stamina change below happen only once per config
            // file.
            var def = cfg.Bind("Thor", "FlightStaminaDefaultsVersion", 1, EternalLocalization.ConfigText("Internal: lets a newer version change the flight stamina default once."));
            // If the marker is below 2 and the stamina setting is still 5, it is set to 0; the
            // marker then becomes 2, so later edits by the user are kept.
            if (def.Value < 2) { if (Mathf.Abs(StaminaPerSecond.Value - 5f) < 0.01f) { StaminaPerSecond.Value = 0f; } def.Value = 2; }
            MaxHeight = cfg.Bind("Thor", "FlightMaxHeight", 50f, new ConfigDescription(EternalLocalization.ConfigText("How high (metres) above the ground or the sea you can fly."), new AcceptableValueRange<float>(5f, 500f)));
            HeadFirst = cfg.Bind("Thor", "FlightHeadFirst", true, EternalLocalization.ConfigText("While you fly fast (holding Run) in a direction, your body tilts to fly head first; it turns upright again when you let go of Run, sink or come down to land. Only how you look: your hit box and the camera stay as they are."));
            Wind = cfg.Bind("Thor", "FlightWind", true, EternalLocalization.ConfigText("While you fly head first, air looks pushed aside around your head and body: thin rings widen as they slide back along you, and fine streaks flare outward from the head. They stay with you and do not trail behind. Only how it looks."));
            TiltDegrees = cfg.Bind("Thor", "FlightTiltDegrees", 75f, new ConfigDescription(EternalLocalization.ConfigText("How far the body tilts forward when flying head first (90 = flat)."), new AcceptableValueRange<float>(10f, 90f)));
            SinkSpeed = cfg.Bind("Thor", "FlightSinkSpeed", 4f, new ConfigDescription(EternalLocalization.ConfigText("How fast you sink when your stamina runs out or flying is not allowed here (metres a second)."), new AcceptableValueRange<float>(1f, 20f)));
            AirRoll = cfg.Bind("Thor", "AirRoll", true, EternalLocalization.ConfigText("Press Jump a second time while in the air to roll in the air (once per jump, uses the roll's stamina, you are hard to hit while rolling). With the Raven Stone Enchantment outside the dungeons: tap the second Jump to roll, hold it to fly. In dungeons and caves, or without the enchantment, the second Jump always rolls."));
            AirRollLift = cfg.Bind("Thor", "AirRollLift", 2.5f, new ConfigDescription(EternalLocalization.ConfigText("The second Jump vaults you up this fast (metres a second) as you roll, the push fading over the roll. 0 = roll without the vault."), new AcceptableValueRange<float>(0f, 12f)));
            AirRollJump = cfg.Bind("Thor", "AirRollJump", 1.9f, new ConfigDescription(EternalLocalization.ConfigText("How many times the lift the second Jump really throws you up (1.6 = a proper jump). Lift x this = the upward speed."), new AcceptableValueRange<float>(0.5f, 3f)));
            AirRollRise = cfg.Bind("Thor", "AirRollRise", 0.4f, new ConfigDescription(EternalLocalization.ConfigText("How much of the roll the upward push stays at full strength before it fades (0 = fades at once, 1 = the whole roll)."), new AcceptableValueRange<float>(0f, 1f)));
            AirRollSpeed = cfg.Bind("Thor", "AirRollSpeed", 8.5f, new ConfigDescription(EternalLocalization.ConfigText("How fast the roll in the air carries you sideways (metres a second); it slows down as it ends."), new AcceptableValueRange<float>(2f, 20f)));
        }

        /// <summary>
        /// Looks up the private members that flight uses, then adds the patches. If the fly step or
        /// a required field is missing, it logs a warning and patches nothing; _ok stays false and
        /// flight never starts.
        /// </summary>
        public static void Apply(Harmony h)
        {
            _debugFly = AccessTools.Field(typeof(Player), "m_debugFly");
            _moveDir = AccessTools.Field(typeof(Character), "m_moveDir");
            _run = AccessTools.Field(typeof(Character), "m_run");
            _currentVel = AccessTools.Field(typeof(Character), "m_currentVel");
            _body = AccessTools.Field(typeof(Character), "m_body");
            _lookYaw = AccessTools.Field(typeof(Character), "m_lookYaw");
            _turnSpeed = AccessTools.Field(typeof(Character), "m_turnSpeed");
            _lastGround = AccessTools.Field(typeof(Character), "m_lastGroundTouch");
            _maxAir = AccessTools.Field(typeof(Character), "m_maxAirAltitude");
            _eye = AccessTools.Method(typeof(Character), "UpdateEyeRotation");
            _takeInput = AccessTools.Method(typeof(Player), "TakeInput");
            try
            {
                // ZDOVars may not exist; a missing type or field leaves _zdoFly at 0, and SetFly
                // then only sets the local flag.
                Type z = AccessTools.TypeByName("ZDOVars");
                FieldInfo zf = z != null ? AccessTools.Field(z, "s_debugFly") : null;
                _zdoFly = zf != null ? (int)zf.GetValue(null) : 0;
            }
            catch { _zdoFly = 0; }
            // Player.Dodge(Vector3) is not public: find it once, then call with reflection
            try
            {
                // Scans the declared methods for Dodge with a single Vector3 parameter; if several
                // match, the last one wins.
                foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(Player)))
                {
                    var ps = m.GetParameters();
                    if (m.Name == "Dodge" && ps.Length == 1 && ps[0].ParameterType == typeof(Vector3)) _dodge = m;
                }
            }
            catch { _dodge = null; }
            MethodInfo fly = AccessTools.Method(typeof(Character), "UpdateDebugFly");
            // Only these members are required; _run, _lookYaw, _turnSpeed, _lastGround, _maxAir,
            // _eye and _takeInput are each null-checked where they are used.
            _ok = _debugFly != null && _moveDir != null && _body != null && _currentVel != null && fly != null;
            if (!_ok)
            {
                BrareViaPlugin.Log.LogWarning("Thor's flight: the game's fly mode was not found; flying is off.");
                return;
            }
            // run our step instead of the game's fly step while flying
            h.SafePatch(fly, prefix: new HarmonyMethod(typeof(Flight).GetMethod(nameof(FlyPrefix))) { priority = Priority.First });

            // a mod that writes the body's gravity switch or motion after the fly step each frame:
            // put the flight back afterwards (Character and Player declare their own steps)
            int post = 0;
            // Postfixes every declared FixedUpdate, CustomFixedUpdate and UpdateMotion on
            // Character and Player. Priority.Last plus the "after" ordering place LatePostfix
            // behind other postfixes, so the flight velocity is written last.
            foreach (Type t in new[] { typeof(global::Character), typeof(global::Player) })
                foreach (MethodInfo m in AccessTools.GetDeclaredMethods(t))
                    if ((m.Name == "FixedUpdate" || m.Name == "CustomFixedUpdate" || m.Name == "UpdateMotion") && !m.IsAbstract)
                    { h.SafePatch(m, postfix: new HarmonyMethod(typeof(Flight).GetMethod(nameof(LatePostfix))) { priority = Priority.Last, after = new[] { "treextr.pathofvalheiman" } }); post++; }
            if (post == 0)
                BrareViaPlugin.Log.LogWarning("Thor's flight: no physics step found to follow; other mods may pull flight down.");
            // The attack patch only writes log lines; it changes nothing in the attack.
            MethodInfo attack = AccessTools.Method(typeof(Humanoid), "StartAttack");
            if (attack != null)
                h.SafePatch(attack, postfix: new HarmonyMethod(typeof(Flight).GetMethod(nameof(AttackPostfix))));

            // Patches each static GetTooltip overload that returns a string and takes an ItemData,
            // so the enchantment line shows whichever overload the game calls.
            foreach (MethodInfo tip in AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData)))
            {
                if (tip.Name != "GetTooltip" || !tip.IsStatic || tip.ReturnType != typeof(string)) continue;
                if (!tip.GetParameters().Any(p => p.ParameterType == typeof(ItemDrop.ItemData))) continue;
                // When the item is the first parameter it is bound directly as __0; otherwise it
                // is looked for among all the arguments.
                h.SafePatch(tip, postfix: new HarmonyMethod(typeof(Flight).GetMethod(
                    Fast.FirstParamIsItem(tip) ? nameof(TooltipPostfix0) : nameof(TooltipPostfix))));
            }
        }

        /// <summary>
        /// Takes the first ItemData among the arguments; if there is none, item is null and nothing
        /// is added.
        /// </summary>
        public static void TooltipPostfix(object[] __args, ref string __result) { TooltipPostfixFor(__args?.OfType<ItemDrop.ItemData>().FirstOrDefault(), ref __result); }
        public static void TooltipPostfix0(ItemDrop.ItemData __0, ref string __result) { TooltipPostfixFor(__0, ref __result); }

        /// <summary>
        /// Appends one line to the tooltip of an item whose m_customData holds a non-empty id under
        /// Key. Items whose intrinsic text already states it are skipped. Any error is swallowed,
        /// so the tooltip is left as the game built it.
        /// </summary>
        private static void TooltipPostfixFor(ItemDrop.ItemData item, ref string __result)
        {
            try
            {
                string v; if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(Key, out v) || string.IsNullOrEmpty(v)) return;
                if (AngelicItems.HasIntrinsic(item, Key)) return; // already stated by the item's own intrinsic text
                global::Player p = global::Player.m_localPlayer;
                // Example: the item holds id A. If the player also holds A, the blue "jump twice
                // to fly" line is added. If the player holds B, from a later Enchant on another
                // item, the grey "passed to another" line is added.
                bool mine = p != null && p.m_customData != null && p.m_customData.TryGetValue(Key, out var mv) && mv == v;
                __result += mine ? "\n<color=#7fd0ff>Raven Stone Enchantment: jump twice to fly</color>" : "\n<color=#8a8a8a>The Raven Stone Enchantment has passed to another of your things</color>";
            }
            catch { }
        }

        internal static string PriceText() { return StoneSense.PriceTextOf(Cost.Value); }

        /// <summary>
        /// Reads the player's m_shoulderItem field; Enchant and Enchanted treat that item as the
        /// cape.
        /// </summary>
        private static ItemDrop.ItemData Legs(global::Player p) => Fast.Field<ItemDrop.ItemData>(p, "m_shoulderItem");

        /// <summary>
        /// Checks in order: Odin's rejection rules, the world-key gate, a worn item, an existing
        /// enchantment, then payment. Each failure shows its message and returns before anything is
        /// charged or written.
        /// </summary>
        internal static void Enchant()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            ItemDrop.ItemData cape = Legs(p);
            if (AngelicItems.RejectOdinEnchant(p, cape, "Raven Stone")) return;
            string need;
            if (!StoneSense.Open(Gate.Value, out need))
            {
                p.Message(MessageHud.MessageType.Center, "Odin: \"The Raven Stone is not for you yet. Come back when " + need + ".\"", 0, null, false);
                return;
            }
            if (cape == null)
            {
                p.Message(MessageHud.MessageType.Center, "Odin: \"Put on the cape you want me to enchant.\"", 0, null, false);
                return;
            }
            // Makes sure the dictionary exists before the id is written below.
            if (cape.m_customData == null) cape.m_customData = new Dictionary<string, string>();
            // Runs after the null-cape check, so this only returns for an already matching mark or
            // an intrinsic one.
            if (Enchanted(p))
            {
                p.Message(MessageHud.MessageType.Center, "Odin: \"You already wear the Raven Stone Enchantment.\"", 0, null, false);
                return;
            }
            // The cost is taken only after all checks pass; if payment fails, nothing is marked.
            if (!StoneSense.TryPay(p, Cost.Value)) return;
            // A new 32-character hex id. Writing it to both the item and the player makes any item
            // marked earlier stop matching, so only the newest item flies.
            string id = Guid.NewGuid().ToString("N");
            MarkProbe.Own(cape);
            cape.m_customData[Key] = id;
            p.m_customData[Key] = id;
            // Falls back to the raw token name when localization is not ready.
            string name = Localization.instance != null ? Localization.instance.Localize(cape.m_shared.m_name) : cape.m_shared.m_name;
            p.Message(MessageHud.MessageType.Center, "Odin lays the Raven Stone Enchantment on your " + name + ". Jump, then jump again in the air, to fly.", 0, null, false);
            BrareViaPlugin.Log.LogInfo("Raven Stone Enchantment: on '" + cape.m_shared.m_name + "'.");
        }

        /// <summary>
        /// True when the worn m_shoulderItem has the mark as an intrinsic, or when it or m_legItem
        /// holds the same id as the player. Example: player id A, cape id A → true; cape id B from
        /// an older enchant → false. A null player returns false unless the cape passes the
        /// intrinsic test.
        /// </summary>
        internal static bool Enchanted(Player p)
        {
            ItemDrop.ItemData cape = Legs(p);
            if (AngelicItems.HasIntrinsic(cape, Key)) return true;
            string mine;
            if (p == null || p.m_customData == null || !p.m_customData.TryGetValue(Key, out mine) || string.IsNullOrEmpty(mine)) return false;
            bool Has(ItemDrop.ItemData it) { string v; return it != null && it.m_customData != null && it.m_customData.TryGetValue(Key, out v) && v == mine; }
            return Has(cape) || Has(Fast.Field<ItemDrop.ItemData>(p, "m_legItem"));
        }

        /// <summary>
        /// Set by Start, cleared by Stop and by Tick when there is no local player; FlyPrefix and
        /// LatePostfix act only while it is true.
        /// </summary>
        internal static bool Flying { get; private set; }

        /// <summary>
        /// Runs only when PovBridge reports the Levitation mod as present. It finds the Levitate
        /// type by name, or else by scanning for a top-level PassiveTree type whose name contains
        /// "Levitat". It then prefixes its FixedUpdate postfix and its Held method and keeps its
        /// Stop method. Failures are logged, not thrown.
        /// </summary>
        internal static void ApplyPov(Harmony h)
        {
            if (!PovBridge.Present) return;
            try
            {
                Type lev = PovLegacyCompat.FindType("PassiveTree.Levitate");
                if (lev == null && PovLegacyCompat.Supported)
                    lev = AccessTools.AllTypes().FirstOrDefault(t => t.FullName != null && t.FullName.StartsWith("PassiveTree.", StringComparison.Ordinal)
                        && t.Name.IndexOf("Levitat", StringComparison.OrdinalIgnoreCase) >= 0 && t.DeclaringType == null);
                Type stepType = PovLegacyCompat.FindType("PassiveTree.Levitate+Player_FixedUpdate_Levitate")
                    ?? lev?.GetNestedType("Player_FixedUpdate_Levitate", BindingFlags.Public | BindingFlags.NonPublic);
                MethodInfo step = stepType != null ? PovLegacyCompat.Method(stepType, "Postfix", null) : null;
                MethodInfo held = lev != null ? PovLegacyCompat.Method(lev, "Held", null) : null;
                _levStop = lev != null ? PovLegacyCompat.Method(lev, "Stop", null) : null;
                int hooks = 0;
                if (step != null) { h.SafePatch(step, prefix: new HarmonyMethod(typeof(Flight).GetMethod(nameof(LevitateStepPrefix)))); hooks++; }
                if (held != null) { h.SafePatch(held, prefix: new HarmonyMethod(typeof(Flight).GetMethod(nameof(LevitateHeldPrefix)))); hooks++; }
                BrareViaPlugin.Log.LogInfo(hooks > 0
                    ? "Thor's flight: Path of Valheiman's Levitation is ignored (" + (IgnoreLevitation.Value ? "always" : "while you fly") + "); hooks: type " + (lev != null ? lev.FullName : "none")
                      + ", step " + (step != null ? "yes" : "NO") + ", held " + (held != null ? "yes" : "NO") + ", stop " + (_levStop != null ? "yes" : "NO") + "."
                    : "Thor's flight: Path of Valheiman's Levitation was not found.");
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Thor's flight and Levitation: " + e.Message);
            }
        }

        /// <summary>
        /// True when Levitation is to be ignored everywhere, or when flight is on and set to
        /// override it. The null checks cover calls made before Init has bound the entries.
        /// </summary>
        private static bool FlightOwnsAir => (IgnoreLevitation != null && IgnoreLevitation.Value) || (Flying && OverridesLevitation != null && OverridesLevitation.Value);

        /// <summary>
        /// Skips the Levitation step while flight owns the air, calling its Stop once at the start
        /// of each such stretch. When flight gives the air back, the flag is cleared so the next
        /// stretch calls Stop again.
        /// </summary>
        public static bool LevitateStepPrefix()
        {
            if (!FlightOwnsAir) { _levStopped = false; return true; }
            if (!_levStopped)
            {
                _levStopped = true;
                try { _levStop?.Invoke(null, null); } catch { }
            }
            return false;
        }

        /// <summary>
        /// Makes Levitation read Jump as not held, so it never starts from the same key that takes
        /// off.
        /// </summary>
        public static bool LevitateHeldPrefix(ref bool __result)
        {
            if (!FlightOwnsAir) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// Returns false with a message for the first rule that fails: the BrareVia (above 1000 m
        /// or an EndlessPortal site), interiors, or a nearby awake Corrupted Stone. The first two
        /// are skipped when InDungeons is on.
        /// </summary>
        private static bool Allowed(Player p, out string why)
        {
            why = "";
            Vector3 pos = p.transform.position;
            bool inDungeons = InDungeons != null && InDungeons.Value;
            // Any height above 1000 m counts as the BrareVia.
            if (!inDungeons && (pos.y > 1000f || EndlessPortal.IsSite(pos)))
            {
                why = "The Raven Stone Enchantment does not work in the BrareVia.";
                return false;
            }
            // An error from InInterior is ignored, and the place counts as allowed.
            try
            {
                if (!inDungeons && p.InInterior())
                {
                    why = "The Raven Stone Enchantment does not work under the earth.";
                    return false;
                }
            }
            catch { }
            // Falls back to 150 m when the storm radius setting is not bound.
            float radius = StoneStorm.Radius != null ? StoneStorm.Radius.Value : 150f;
            foreach (CorruptedStone stone in CorruptedStone.Loaded)
            {
                if (stone == null || !stone.IsAwake) continue;
                Vector3 d = stone.transform.position - pos;
                // Distance is horizontal only, so a stone far below or above still stops flight if
                // it is within the radius sideways.
                d.y = 0f;
                if (d.magnitude < radius)
                {
                    why = "The storm of the Corrupted Stones of Sveigðir will not let you fly.";
                    return false;
                }
            }
            return true;
        }

        // solid ground just below (not plants, trees, logs, destructibles, pickables or creatures)
        private static bool NearGround(Player p)
        {
            // True when a solid collider lies within 0.3 m under the feet: the ray starts 0.3 m up
            // and is 0.6 m long. Rising faster than 0.5 m/s always gives false, so climbing away
            // from the ground never counts as landing. Own colliders, creatures, trees, logs,
            // destructibles, pickables and the "vegetation" layer are passed over.
            try
            {
                Rigidbody body = _body.GetValue(p) as Rigidbody;
                if (body != null && body.linearVelocity.y > 0.5f) return false;
                int n = Physics.RaycastNonAlloc(p.transform.position + Vector3.up * 0.3f, Vector3.down, _hits, 0.6f, -1, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    Collider c = _hits[i].collider;
                    if (c == null || c.transform.IsChildOf(p.transform)) continue;
                    if (c.GetComponentInParent<Character>() != null || c.GetComponentInParent<TreeBase>() != null || c.GetComponentInParent<TreeLog>() != null
                        || c.GetComponentInParent<Destructible>() != null || c.GetComponentInParent<Pickable>() != null) continue;
                    if (LayerMask.LayerToName(c.gameObject.layer) == "vegetation") continue;
                    return true;
                }
            }
            catch { }
            return false;
        }

        private static bool TakesInput(Player p)
        {
            // No input while a modal is open. If TakeInput is missing or throws, input is assumed
            // to be taken.
            if (ModalInput.IsModal) return false;
            try { return _takeInput == null || (bool)_takeInput.Invoke(p, null); }
            catch { return true; }
        }

        /// <summary>
        /// Sets the private debug-fly flag, and, when this client owns the network object, the
        /// matching ZDO value, so others see the same state.
        /// </summary>
        private static void SetFly(Player p, bool on)
        {
            try
            {
                _debugFly.SetValue(p, on);
                ZNetView nview = p.GetComponent<ZNetView>();
                if (_zdoFly != 0 && nview != null && nview.IsValid() && nview.IsOwner())
                    nview.GetZDO().Set(_zdoFly, on);
                // On switch-off, gravity comes back and m_maxAirAltitude starts at the current
                // height, not the highest point reached while flying.
                if (!on)
                {
                    Rigidbody body = _body.GetValue(p) as Rigidbody;
                    if (body != null) body.useGravity = true;
                    _maxAir?.SetValue(p, p.transform.position.y);
                }
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Thor's flight: " + e.Message);
            }
        }

        // double-tap Ctrl: put the player straight down on the ground below and end the flight
        private static void SafeLand(Player p)
        {
            // Puts the player on the higher of the terrain height and the first non-creature hit
            // up to 500 m below, then ends flight. Example: terrain 20 m, a roof hit at 35 m →
            // placed at 35.03 m. Without ZoneSystem, the start value is 50 m below the player. On
            // any error, flight still stops.
            try
            {
                Vector3 from = p.transform.position;
                float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(from) : from.y - 50f;
                RaycastHit hit;
                if (Physics.Raycast(from + Vector3.up * 0.5f, Vector3.down, out hit, 500f, -1, QueryTriggerInteraction.Ignore)
                    && hit.collider != null && hit.collider.GetComponentInParent<Character>() == null)
                    ground = Mathf.Max(ground, hit.point.y);
                Rigidbody body = _body?.GetValue(p) as Rigidbody;
                if (body != null)
                {
                    Vector3 to = from;
                    to.y = ground + 0.03f;
                    body.position = to;
                    p.transform.position = to;
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                    // Keeps only the yaw, so a head-first tilt left on the body is removed.
                    body.rotation = Quaternion.Euler(0f, body.rotation.eulerAngles.y, 0f);
                }
                _maxAir?.SetValue(p, ground + 0.03f);
                try
                {
                    // Marks the player as grounded this frame so the game does not treat the
                    // teleport as a fall.
                    FieldInfo contact = AccessTools.Field(typeof(Character), "m_groundContact");
                    if (contact != null) contact.SetValue(p, true);
                    FieldInfo touch = AccessTools.Field(typeof(Character), "m_lastGroundTouch");
                    if (touch != null) touch.SetValue(p, 0f);
                }
                catch { }
                FlightPose.SnapUpright();
                Stop(p);
                p.Message(MessageHud.MessageType.Center, "Landed safely.", 0, null, false);
                Trace("safe-land: teleported from " + from.y.ToString("0.0") + " to ground at " + ground.ToString("0.0"));
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Thor's flight SafeLand failed: " + e.Message);
                Stop(p);
            }
        }

        /// <summary>
        /// Wraps HeadFirstCheck and logs why head-first ended, only on the change from true to
        /// false and only when a reason was set.
        /// </summary>
        internal static bool HeadFirstNow(Player p)
        {
            string why;
            bool now = HeadFirstCheck(p, out why);
            if (_wasHeadFirst && !now && why != null) Trace("head first ended: " + why);
            _wasHeadFirst = now;
            return now;
        }

        /// <summary>
        /// Head-first needs flight without sinking, the setting on, Run active (the m_run flag or
        /// the Run button held), a flat speed of at least 3 m/s, and no non-creature collider under
        /// the 3.5 m ray that starts 0.3 m above the feet. Unlike NearGround, vegetation and trees
        /// do count here.
        /// </summary>
        private static bool HeadFirstCheck(Player p, out string why)
        {
            why = null;
            if (!Flying || _sinking || HeadFirst == null || !HeadFirst.Value || p == null) return false;
            bool run = _run != null && (bool)_run.GetValue(p);
            if (!run)
            {
                bool held = false;
                try { held = TakesInput(p) && (ZInput.GetButton("Run") || ZInput.GetButton("JoyRun")); } catch { }
                run = held;
            }
            if (!run) { why = "Run was let go"; return false; }
            Vector3 flat = new Vector3(_flyVel.x, 0f, _flyVel.z);
            if (flat.magnitude < 3f)
            {
                why = "flying too slowly (" + flat.magnitude.ToString("0.0") + " m/s)";
                return false;
            }
            try
            {
                int n = Physics.RaycastNonAlloc(p.transform.position + Vector3.up * 0.3f, Vector3.down, _hits, 3.5f, -1, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    Collider c = _hits[i].collider;
                    if (c != null && !c.transform.IsChildOf(p.transform) && c.GetComponentInParent<Character>() == null)
                    {
                        why = "within 3.5 m of the ground";
                        return false;
                    }
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Resets all per-flight state before switching fly mode on. _holdY becomes NaN, so the
        /// first Step takes the take-off height as the height to hold.
        /// </summary>
        private static void Start(Player p)
        {
            Flying = true;
            _sinking = false;
            _sinkWhy = 0;
            _notWornSince = -1f;
            _started = Time.time;
            _holdY = float.NaN;
            _flyVel = Vector3.zero;
            _vertical = false;
            _stepAt = -1f;
            SetFly(p, true);
            Trace(string.Format("take-off at height {0:0.0}, stamina {1:0}", p.transform.position.y, p.GetStamina()));
            LogMovementPatches();
        }

        private static void Trace(string what) { BrareViaPlugin.Log.LogInfo("Thor's flight: " + what); }

        // once a second while flying: how often and how hard the flight was pulled down, and by what
        private static void Report(Player p)
        {
            if (Time.time < _reportAt) return;
            _reportAt = Time.time + 1f;
            float y = p.transform.position.y;
            bool below = !float.IsNaN(_holdY) && !_vertical && y < _holdY - 0.5f;
            if (_pulls == 0 && !below) return;
            Trace(string.Format("height {0:0.0} (holding {1}), pulled down {2} time(s) in the last second ", y, float.IsNaN(_holdY) ? "-" : _holdY.ToString("0.0"), _pulls)
                + string.Format("(worst {0:0.0} m/s down, after: {1}), stamina {2:0}, ", _pullWorst, _pullWhere.Length > 0 ? _pullWhere : "-", p.GetStamina())
                + string.Format("{0}, fly mode switched off by others {1} time(s)", _sinking ? "sinking" : "flying", _flyOffByOthers));
            _pulls = 0;
            _pullWorst = 0f;
            _pullWhere = "";
        }

        // once per session: which other mods patch the movement steps
        private static void LogMovementPatches()
        {
            // Runs once per session and lists the Harmony owners, other than "Eternal", of the
            // movement methods named below.
            if (_patchesLogged) return;
            _patchesLogged = true;
            try
            {
                var found = new List<string>();
                foreach (Type t in new[] { typeof(Character), typeof(Player) })
                    foreach (MethodInfo m in AccessTools.GetDeclaredMethods(t))
                    {
                        if (m.Name != "FixedUpdate" && m.Name != "CustomFixedUpdate" && m.Name != "UpdateMotion" && m.Name != "UpdateDebugFly"
                            && m.Name != "ApplyGroundForce" && m.Name != "UpdateGroundContact" && m.Name != "Jump") continue;
                        Patches info = Harmony.GetPatchInfo(m);
                        if (info == null) continue;
                        List<string> owners = info.Owners.Where(o => o != "Eternal").ToList();
                        if (owners.Count > 0) found.Add(t.Name + "." + m.Name + ": " + string.Join(", ", owners));
                    }
                Trace("other mods changing movement: " + (found.Count == 0 ? "none" : string.Join("; ", found)));
            }
            catch { }
        }

        /// <summary>
        /// Does nothing when not flying, so repeated calls are harmless; the fly mode is switched
        /// off only when a player is given.
        /// </summary>
        internal static void Stop(Player p)
        {
            if (!Flying) return;
            Flying = false;
            _sinking = false;
            _holdY = float.NaN;
            if (p != null) SetFly(p, false);
        }

        /// <summary>
        /// Runs once per frame. It refreshes the permission cache, tracks air time, and clears roll
        /// state on the ground. While flying it handles landing, safe-landing, the not-worn grace
        /// time, sinking and stamina; otherwise it handles the second Jump. The flying branch
        /// always returns, so the take-off logic below only runs when not flying.
        /// </summary>
        public static void Tick()
        {
            if (!_ok) return;
            Player p = Player.m_localPlayer;
            // With no local player, only the flag is cleared; there is no body to restore.
            if (p == null) { Flying = false; return; }
            if (p.IsDead()) { Stop(p); return; }
            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + 0.25f;
                _allowedHere = Allowed(p, out _why);
            }
            bool onGround = p.IsOnGround();
            if (!onGround) { if (_airSince < 0f) _airSince = Time.time; }
            else _airSince = -1f;
            // Touching the ground re-arms the air roll and drops any pending tap-or-hold choice.
            if (onGround)
            {
                _rolledInAir = false;
                _pendingAt = -1f;
                _liftAt = -1f;
            }
            if (_liftAt > 0f && !Flying)
            {
                float up = 0f;
                try
                {
                    Rigidbody body = _body.GetValue(p) as Rigidbody;
                    if (body != null) up = body.linearVelocity.y;
                }
                catch { }
                if (up <= 0.3f || Time.time - _liftAt > 0.6f)
                {
                    _liftAt = -1f;
                    DoAirRollNow(p);
                }
            }
            // Called from the frame update, so the roll velocity is rewritten every frame until
            // _rollUntil passes.
            if (_rollUntil > Time.time && !Flying) RollPush(p);

            if (Flying)
            {
                // Swimming, sitting or any attachment ends flight at once, without sinking.
                if (p.IsSwimming() || p.IsAttached())
                {
                    Trace("landed: swimming or sitting");
                    Stop(p);
                    return;
                }
                // Left Ctrl only; a second press within 0.4 s lands, and any other press starts a
                // new window.
                if (Input.GetKeyDown(KeyCode.LeftControl))
                {
                    if (Time.time - _lastCtrlDown <= DoubleTapWindow) { SafeLand(p); return; }
                    _lastCtrlDown = Time.time;
                }
                try
                {
                    // If anything else turned the game's fly flag off, it is turned back on and
                    // counted for the report.
                    if (_debugFly != null && !(bool)_debugFly.GetValue(p))
                    {
                        _flyOffByOthers++;
                        Trace("the game's fly mode was switched off by something else; switched back on");
                        SetFly(p, true);
                    }
                }
                catch { }
                Report(p);
                // Snaps the body up when it has dropped more than 0.75 m below the held height
                // without vertical input. Example: held height 80, now 79.1 → moved to 79.9.
                if (!_sinking && !_vertical && !float.IsNaN(_holdY) && p.transform.position.y < _holdY - 0.75f)
                {
                    Rigidbody body = _body.GetValue(p) as Rigidbody;
                    if (body != null)
                    {
                        Vector3 pos = body.position;
                        pos.y = _holdY - 0.1f;
                        body.position = pos;
                    }
                }
                // After the 0.6 s take-off grace, touching solid ground ends flight, sinking or
                // not.
                if (NearGround(p) && Time.time - _started > 0.6f)
                {
                    Trace(_sinking ? "landed after sinking" : "landed (touched the ground)");
                    Stop(p);
                    return;
                }
                // The missing time starts on the first frame the mark is missing and resets as
                // soon as it is found again.
                bool worn = Enchanted(p);
                if (worn) _notWornSince = -1f;
                else if (_notWornSince < 0f) _notWornSince = Time.time;
                // Only sinking caused by the missing item is undone when the item comes back;
                // sinking from a no-fly place or lack of stamina lasts until landing.
                if (_sinking && _sinkWhy == SinkNotWorn && worn)
                {
                    _sinking = false;
                    _sinkWhy = 0;
                    _holdY = float.NaN;
                    Trace("the Raven Stone item is back: flying again");
                }
                if (!_sinking)
                {
                    // 1.5 s of grace covers short equipment swaps before the player starts to
                    // sink.
                    if (!worn && Time.time - _notWornSince > 1.5f)
                    {
                        _sinking = true;
                        _sinkWhy = SinkNotWorn;
                        Trace("sinking: the Raven Stone item is no longer worn");
                        p.Message(MessageHud.MessageType.Center, "The Raven Stone is not on what you wear: you sink to the ground.", 0, null, false);
                        return;
                    }
                    if (!_allowedHere)
                    {
                        _sinking = true;
                        Trace("sinking: no flying here (" + _why + ")");
                        p.Message(MessageHud.MessageType.Center, _why, 0, null, false);
                        return;
                    }
                    // Example: 5 per second, running, 0.02 s frame → 5 × 2 × 0.02 = 0.2 stamina
                    // this frame.
                    if (StaminaPerSecond.Value > 0f)
                    {
                        bool running = Fast.Field<bool>(p, "m_run");
                        float cost = StaminaPerSecond.Value * (running ? 2f : 1f) * Time.deltaTime;
                        // When stamina is at or below this frame's cost, the player sinks instead
                        // of spending it.
                        if (p.GetStamina() <= cost)
                        {
                            _sinking = true;
                            Trace("sinking: out of stamina");
                            p.Message(MessageHud.MessageType.Center, "Out of stamina: you sink to the ground.", 0, null, false);
                            return;
                        }
                        p.UseStamina(cost);
                    }
                }
                return;
            }

            // the second Jump is being held or tapped: held long enough flies, let go early rolls
            if (_pendingAt >= 0f)
            {
                bool held = ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump");
                if (onGround || p.IsSwimming() || p.IsAttached()) { _pendingAt = -1f; return; }
                // Start is called here without checking Allowed again; the check was made when the
                // press came in.
                if (held && Time.time - _pendingAt >= AirRollHoldSeconds) { _pendingAt = -1f; Start(p); return; }
                if (!held) { _pendingAt = -1f; DoAirRoll(p); }
                return;
            }
            // Only a fresh Jump press after at least 0.15 s in the air counts as the second Jump.
            if (onGround || _airSince < 0f || Time.time - _airSince < 0.15f) return;
            if (!ZInput.GetButtonDown("Jump") && !ZInput.GetButtonDown("JoyJump")) return;
            if (p.IsSwimming() || p.IsAttached() || !TakesInput(p)) return;
            // The roll needs the setting on, the Dodge method found, and no roll yet since the
            // last touch of the ground.
            bool canRoll = AirRoll != null && AirRoll.Value && _dodge != null && !_rolledInAir;
            bool enchanted = Enchanted(p);
            // Only matters when flight costs stamina: below 5 stamina, take-off is refused.
            bool tired = StaminaPerSecond.Value > 0f && p.GetStamina() < 5f;
            // With the enchantment, in an allowed place and rested enough: if a roll is possible,
            // the choice waits for tap or hold; if not, flight starts at once.
            if (enchanted && _allowedHere && !tired)
            {
                if (canRoll) { _pendingAt = Time.time; return; }
                Start(p);
                return;
            }
            // Without flight, a possible roll happens at once. If neither is possible, an
            // enchanted player is told why; anyone else gets no message.
            if (canRoll) { DoAirRoll(p); return; }
            if (enchanted)
                p.Message(MessageHud.MessageType.Center, !_allowedHere ? _why : "Too tired to fly.", 0, null, false);
        }

        // the roll plus its upward vault
        private static void DoAirRoll(Player p)
        {
            // Starts the roll, then, only if it began, sets upward speed to the larger of the
            // current one and lift × AirRollJump. Example: 2.5 × 1.9 = 4.75; falling at -3 m/s →
            // 4.75, rising at 6 m/s → stays 6. On an error, it logs and tries the roll again
            // without the vault.
            try
            {
                float lift = AirRollLift != null ? AirRollLift.Value : 0f;
                _liftV = 0f;
                DoAirRollNow(p);
                if (lift > 0.01f && _rollUntil > Time.time)
                {
                    Rigidbody body = _body.GetValue(p) as Rigidbody;
                    if (body != null)
                    {
                        Vector3 v = body.linearVelocity;
                        _liftV = lift * (AirRollJump != null ? AirRollJump.Value : 1.6f);
                        v.y = Mathf.Max(v.y, _liftV);
                        body.linearVelocity = v;
                    }
                }
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Air roll vault: " + e.Message);
                DoAirRollNow(p);
            }
        }

        private static void DoAirRollNow(Player p)
        {
            // Rolls along the flat move direction, or along the facing when there is almost no
            // input. It returns without marking a roll when Dodge is missing or a dodge is already
            // running.
            try
            {
                if (_dodge == null || p.InDodge()) return;
                Vector3 dir = Fast.Field<Vector3>(p, "m_moveDir");
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.01f)
                {
                    dir = p.transform.forward;
                    dir.y = 0f;
                }
                dir.Normalize();
                float before = p.GetStamina();
                _dodge.Invoke(p, new object[] { dir });
                // When the game's dodge neither started nor cost stamina, the game refused it, and
                // the roll is done here instead.
                if (!p.InDodge() && p.GetStamina() >= before - 0.01f)
                {
                    // the game refused the dodge in the air: roll with our own
                    float cost = Fast.Field<float>(p, "m_dodgeStaminaUsage");
                    // Uses the game's dodge stamina when it lies in (0, 100], otherwise 10.
                    if (cost <= 0f || cost > 100f) cost = 10f;
                    // With too little stamina there is no roll, and _rolledInAir stays false, so
                    // another try is allowed this jump.
                    if (!p.HaveStamina(cost))
                    {
                        p.Message(MessageHud.MessageType.TopLeft, "Not enough stamina to roll", 0, null, false);
                        return;
                    }
                    p.UseStamina(cost);
                    try { Fast.Field<ZSyncAnimation>(p, "m_zanim")?.SetTrigger("dodge"); } catch { }
                    try
                    {
                        Rigidbody body = _body.GetValue(p) as Rigidbody;
                        if (body != null) body.rotation = Quaternion.LookRotation(dir);
                        p.transform.rotation = Quaternion.LookRotation(dir);
                    }
                    catch { }
                    if (!_rollRefusedSaid)
                    {
                        _rollRefusedSaid = true;
                        Trace("air roll: the game's own dodge did not start in the air; rolling with our own (stamina " + cost.ToString("0") + ", dodge animation, push)");
                    }
                }
                // Reached for both the game's dodge and the fallback; the roll runs for 0.45 s.
                _rolledInAir = true;
                _rollDir = dir;
                _rollUntil = Time.time + 0.45f;
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Air roll: " + e.Message);
                _rollUntil = -1f;
            }
        }

        /// <summary>
        /// Writes the roll velocity. The remaining share `left` falls from 1 to 0 over 0.45 s, and
        /// the sideways speed goes from 100% to 35% of AirRollSpeed: 8.5 m/s at half-time gives 8.5
        /// × 0.675 ≈ 5.7. Any error ends the roll.
        /// </summary>
        private static void RollPush(Player p)
        {
            try
            {
                Rigidbody body = _body.GetValue(p) as Rigidbody;
                if (body == null) return;
                float left = Mathf.Clamp01((_rollUntil - Time.time) / 0.45f);
                float speed = AirRollSpeed.Value * (0.35f + 0.65f * left);
                Vector3 v = body.linearVelocity;
                // The vault stays full while left ≥ 1 − AirRollRise, then fades straight down to
                // 0, and never goes below the current vertical speed. Example: Rise 0.4, left 0.3
                // → 0.3 / 0.6 = half of _liftV.
                float up = _liftV > 0f
                    ? Mathf.Max(v.y, _liftV * Mathf.Clamp01(left / Mathf.Max(0.05f, 1f - (AirRollRise != null ? AirRollRise.Value : 0.5f))))
                    : v.y;
                body.linearVelocity = new Vector3(_rollDir.x * speed, up, _rollDir.z * speed);
            }
            catch { _rollUntil = -1f; }
        }

        /// <summary>
        /// Runs after each patched physics method for the local player while flying. If no Step has
        /// run in this physics step, it runs one itself. It counts and names pull-downs, then
        /// writes _flyVel back, with gravity off, so later changes by other code do not stick.
        /// </summary>
        public static void LatePostfix(Character __instance, MethodBase __originalMethod)
        {
            if (!Flying || __instance == null || __instance != Player.m_localPlayer) return;
            try
            {
                Rigidbody body = _body.GetValue(__instance) as Rigidbody;
                if (body == null) return;
                float up = body.linearVelocity.y;
                if (_stepAt != Time.fixedTime)
                {
                    if (!_noGameStepSaid)
                    {
                        _noGameStepSaid = true;
                        Trace("the game's fly step did not run; Eternal steers the flight itself");
                    }
                    Step((Player)__instance);
                }
                Vector3 v = _flyVel;
                // A pull is a body vertical speed more than 1.5 m/s below the chosen one; it is
                // not counted while sinking.
                if (!_sinking && up < v.y - 1.5f)
                {
                    _pulls++;
                    if (v.y - up > _pullWorst) _pullWorst = v.y - up;
                    string where = __originalMethod != null ? __originalMethod.DeclaringType?.Name + "." + __originalMethod.Name : "?";
                    if (_pullWhere.IndexOf(where, StringComparison.Ordinal) < 0)
                        _pullWhere = _pullWhere.Length == 0 ? where : _pullWhere + ", " + where;
                }
                float y = __instance.transform.position.y;
                // Below the held height, upward speed becomes at least the gap × 6, capped at
                // Speed. Example: held 50 m, now 49.5 m → 3 m/s.
                if (!_sinking && !_vertical && !float.IsNaN(_holdY) && y < _holdY - 0.05f)
                    v.y = Mathf.Max(v.y, Mathf.Min((_holdY - y) * 6f, Speed.Value));
                body.useGravity = false;
                body.linearVelocity = v;
                _currentVel?.SetValue(__instance, v);
                // m_maxAirAltitude follows the current height, so the flight never builds up a
                // fall from its highest point.
                _maxAir?.SetValue(__instance, y);
            }
            catch { }
        }

        /// <summary>
        /// Logging only, for the local player while flying, at most once every 2 s.
        /// </summary>
        public static void AttackPostfix(Humanoid __instance, bool __result)
        {
            if (!Flying || __instance != Player.m_localPlayer || Time.time - _attackSaidAt < 2f) return;
            _attackSaidAt = Time.time;
            Trace(__result ? "an attack started in the air" : "an attack was refused in the air (the game would not start it)");
        }

        /// <summary>
        /// Replaces the game's fly step for the local player while flying. If Step throws, Flying
        /// is cleared without SetFly and the game's own step runs for this call.
        /// </summary>
        public static bool FlyPrefix(Character __instance)
        {
            if (!Flying || __instance == null || __instance != Player.m_localPlayer) return true;
            try
            {
                Step((Player)__instance);
                return false;
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Thor's flight stopped: " + e.Message);
                Flying = false;
                return true;
            }
        }

        /// <summary>
        /// Builds the wanted velocity from the move direction and the Jump, Crouch or sink state.
        /// It applies height holding and the ceiling, eases the current velocity toward the target,
        /// and writes it to the body and to m_currentVel. It then turns the body and updates the
        /// eye rotation.
        /// </summary>
        private static void Step(Player p)
        {
            _stepAt = Time.fixedTime;
            float dt = Time.fixedDeltaTime;
            float speed = _run != null && (bool)_run.GetValue(p) ? RunSpeed.Value : Speed.Value;
            Vector3 want = (Vector3)_moveDir.GetValue(p) * speed;
            bool input = TakesInput(p);
            bool vertical = false;
            if (_sinking) want.y = -SinkSpeed.Value;
            else if (input && (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump"))) { want.y = speed; vertical = true; }
            else if (input && (ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch"))) { want.y = -speed; vertical = true; }
            else want.y = 0f;

            Vector3 pos = p.transform.position;
            if (!_sinking)
            {
                // A new height is held after vertical input, on the first step, or when pushed
                // more than 3 m above the old one. Otherwise the body is pulled back at 6 × the
                // gap, capped at the flight speed. Example: held 40, now 39.5 → +3 m/s.
                if (vertical || float.IsNaN(_holdY) || pos.y - _holdY > 3f) _holdY = pos.y;
                else want.y = Mathf.Clamp((_holdY - pos.y) * 6f, -speed, speed);
            }
            float floor = pos.y;
            bool noCeiling = false;
            try
            {
                // Without ZoneSystem, ground is the current height and water is 30, so the floor
                // is the higher of those two.
                float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(pos) : pos.y;
                float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
                floor = Mathf.Max(ground, water);
                // With InDungeons on, no ceiling applies above 1000 m, under the terrain surface,
                // at a portal site or indoors.
                noCeiling = InDungeons != null && InDungeons.Value && (pos.y > 1000f || ground > pos.y + 0.5f || EndlessPortal.IsSite(pos) || p.InInterior());
            }
            catch { }
            if (!noCeiling)
            {
                // Example: ground 10, water 30, MaxHeight 50 → climbing stops at 80 m, and above
                // 82 m the player is pushed down at 2 m/s or more.
                if (want.y > 0f && pos.y >= floor + MaxHeight.Value) want.y = 0f;
                if (pos.y > floor + MaxHeight.Value + 2f) want.y = Mathf.Min(want.y, -2f);
            }
            // Moves a quarter of the way to the target each physics step: from rest toward 8 m/s
            // this gives 2, 3.5, 4.6 and so on.
            Vector3 vel = Vector3.Lerp((Vector3)_currentVel.GetValue(p), want, 0.25f);
            _currentVel.SetValue(p, vel);
            _flyVel = vel;
            _vertical = vertical;
            Rigidbody body = _body.GetValue(p) as Rigidbody;
            if (body != null)
            {
                body.linearVelocity = vel;
                body.useGravity = false;
                if (_lookYaw != null && _turnSpeed != null)
                {
                    Quaternion look = (Quaternion)_lookYaw.GetValue(p);
                    Vector3 flat = new Vector3(vel.x, 0f, vel.z);
                    // While the body is tilted (FlightPose.Tilt) and flat speed is above 1 m/s, it
                    // faces the direction of travel instead of the look yaw.
                    if (FlightPose.Tilt > 0.05f && flat.sqrMagnitude > 1f)
                        look = Quaternion.LookRotation(flat.normalized, Vector3.up);
                    // Turns at least 360 degrees a second, or faster if the character's turn speed
                    // is higher.
                    body.rotation = Quaternion.RotateTowards(p.transform.rotation, look, Mathf.Max(360f, (float)_turnSpeed.GetValue(p)) * dt);
                }
                // Angular velocity is zeroed so physics cannot spin the body, and WakeUp keeps it
                // from sleeping while it hovers still.
                body.angularVelocity = Vector3.zero;
                body.WakeUp();
            }
            // Writes 1 into m_lastGroundTouch on every flight step.
            _lastGround?.SetValue(p, 1f);
            _maxAir?.SetValue(p, pos.y);
            try { _eye?.Invoke(p, null); } catch { }
        }
    }
}
