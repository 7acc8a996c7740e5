using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// Zooming the camera out past the game's normal limit. The third-person
    /// boom stretches to whatever distance the game wants, so the camera is
    /// simply allowed to go further out. Past a threshold the camera also tilts
    /// down more and more toward a top-down view; zoom back in and the normal
    /// camera is back. While zoomed out the aim follows the screen centre or,
    /// optionally, a free mouse cursor.
    /// </summary>
    internal static class ZoomCamera
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> AimWithCursor;
        internal static ConfigEntry<bool> AimAtCenter;
        internal static ConfigEntry<bool> TurnCancelsBlock;
        internal static ConfigEntry<bool> RightDragTurns;
        internal static ConfigEntry<bool> EdgeTurn;
        internal static ConfigEntry<float> EdgeSpeed;
        internal static ConfigEntry<string> TurnKeyName;
        private static bool _out;
        private static bool _camYawSet;
        private static float _camYaw;
        private static FieldInfo _lookYawF;
        internal static ConfigEntry<float> TiltMin;
        internal static ConfigEntry<float> TiltMax;
        internal static ConfigEntry<float> TiltSmooth;
        internal static ConfigEntry<float> TiltSpeed;
        internal static ConfigEntry<float> FogZoomedOut;
        internal static ConfigEntry<float> MaxDistance;
        internal static ConfigEntry<float> TiltStart;
        internal static ConfigEntry<float> TopDownPitch;
        internal static ConfigEntry<float> ZoomBoost;
        internal static ConfigEntry<float> FirstPersonSnap;
        private static int _dbg;
        private static FieldInfo _minD;
        private static FieldInfo _lookPitch;
        private static bool _pitchLooked;
        private static float _keptPitch;
        private static FieldInfo _distance;
        private static FieldInfo _zoomSens;
        private static float _pitchShown;
        private static bool _pitchShownSet;
        private static float _pitchOff;
        private static bool _dragged;
        private static float _dragSum;
        private static int _turnFrames;
        private static bool _fogSet;
        private static float _fogBase;
        private static float _fogWritten;
        private static float _lastD = -1f;
        private static float _baseSens = -1f, _baseMax = -1f, _baseMaxBoat = -1f;
        // Frame in which Player.SetMouseLook last reached MouseLookPre; the raw-mouse
        // fallback in Post only runs when it did not.
        private static int _mlFrame = -1;
        // How far past the wall we are keeping the camera, sliding back out once the wall
        // is gone. Without this the camera snaps to the wall and covers up the instant the
        // character walks in the other direction.
        private static float _allowed = -1f;
        private static int _rockMask = -1;

        internal static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("ZoomCamera", "Enabled", true,
                EternalLocalization.ConfigText("Scroll out past the normal camera limit: the camera rises and tilts until it looks straight down (a top-down view). Scroll in for first person as usual."));
            MaxDistance = cfg.Bind("ZoomCamera", "MaxDistance", 24f,
                new ConfigDescription(
                    EternalLocalization.ConfigText("How far out (metres) the camera may zoom. Keep it under about 60 so the area around you stays loaded."),
                    new AcceptableValueRange<float>(8f, 120f)));
            TiltStart = cfg.Bind("ZoomCamera", "TiltStart", 6f,
                new ConfigDescription(
                    EternalLocalization.ConfigText("From this distance on, the camera starts tilting downward."),
                    new AcceptableValueRange<float>(3f, 40f)));
            TopDownPitch = cfg.Bind("ZoomCamera", "TopDownPitch", 55f,
                new ConfigDescription(
                    EternalLocalization.ConfigText("Camera angle at full zoom-out, like an action-RPG view (55 = Diablo 4 style, 90 = straight down). You can still tilt the camera from there with the mouse."),
                    new AcceptableValueRange<float>(30f, 90f)));
            FirstPersonSnap = cfg.Bind("ZoomCamera", "FirstPersonSnap", 3f,
                new ConfigDescription(
                    EternalLocalization.ConfigText("Scrolling in below this distance (metres) goes the rest of the way into first person."),
                    new AcceptableValueRange<float>(0f, 8f)));
            ZoomBoost = cfg.Bind("ZoomCamera", "ZoomSpeedBoost", 1f,
                new ConfigDescription(
                    EternalLocalization.ConfigText("How much faster the wheel zooms the further out you are (0 = same speed everywhere)."),
                    new AcceptableValueRange<float>(0f, 4f)));
            AimWithCursor = cfg.Bind("ZoomCamera", "AimWithMouseCursor", false,
                EternalLocalization.ConfigText("While zoomed out (tilted) the mouse cursor is shown and your character aims at the spot under it; the mouse no longer turns the camera. Scroll back in for normal mouse look."));
            TurnKeyName = cfg.Bind("ZoomCamera", "CameraKey", "LeftAlt",
                EternalLocalization.ConfigText("Zoomed out with the free cursor: hold this key and the mouse turns and tilts the camera (the cursor hides while you hold it). Any Unity key name: LeftAlt, LeftControl, Q, Mouse2 ... Empty = none."));
            AimAtCenter = cfg.Bind("ZoomCamera", "AimAtScreenCenter", true,
                EternalLocalization.ConfigText("Zoomed out with the normal mouse: your character aims at the ground under the middle of the screen, so tilting the camera toward the horizon moves your aim further out (top-down it is at your feet). Turns with the camera. Off = the game's own aim."));
            EdgeTurn = cfg.Bind("ZoomCamera", "EdgeTurn", true,
                EternalLocalization.ConfigText("Zoomed out with the free cursor: put the cursor against the left or right edge of the screen and the camera turns that way; against the top or bottom edge it tilts. The cursor still aims everywhere else."));
            EdgeSpeed = cfg.Bind("ZoomCamera", "EdgeTurnSpeed", 110f,
                new ConfigDescription(EternalLocalization.ConfigText("How fast the camera turns at the very edge (degrees per second)."), new AcceptableValueRange<float>(20f, 400f)));
            RightDragTurns = cfg.Bind("ZoomCamera", "RightDragTurnsCamera", false,
                EternalLocalization.ConfigText("Also let a right-button drag turn the camera (it is the shield button, so it is off by default)."));
            TurnCancelsBlock = cfg.Bind("ZoomCamera", "RightDragTurnsWithoutBlock", true,
                EternalLocalization.ConfigText("Zoomed out: tap or hold the right mouse button still to block/parry as usual; drag the mouse while holding it and the shield drops and the mouse only turns the view."));
            TiltSpeed = cfg.Bind("ZoomCamera", "MouseTiltSpeed", 1f,
                new ConfigDescription(
                    EternalLocalization.ConfigText("Zoomed out: how fast moving the mouse up and down tilts the camera (the zoom distance does not change). 0 = the tilt stays fixed."),
                    new AcceptableValueRange<float>(0f, 3f)));
            TiltMin = cfg.Bind("ZoomCamera", "TiltLowest", 1f,
                new ConfigDescription(
                    EternalLocalization.ConfigText("(not compiled, untested) Zoomed out: the flattest the camera may tilt, in degrees (0 = looking level at the horizon). The old fixed limit was 8."),
                    new AcceptableValueRange<float>(0f, 30f)));
            TiltMax = cfg.Bind("ZoomCamera", "TiltHighest", 88f,
                new ConfigDescription(
                    EternalLocalization.ConfigText("(not compiled, untested) Zoomed out: the steepest the camera may tilt (90 = straight down). Kept just under 90, where a camera pointing exactly down has no clear heading and can stick or spin."),
                    new AcceptableValueRange<float>(60f, 89.9f)));
            TiltSmooth = cfg.Bind("ZoomCamera", "TiltSmoothing", 16f,
                new ConfigDescription(EternalLocalization.ConfigText("(not compiled, untested) Zoomed out: how quickly the camera follows your tilt (higher = snappier, lower = smoother; 0 = no smoothing)."), new AcceptableValueRange<float>(0f, 60f)));
            FogZoomedOut = cfg.Bind("ZoomCamera", "FogWhenZoomedOut", 0.25f,
                new ConfigDescription(
                    EternalLocalization.ConfigText("How much of the air fog stays when you are zoomed out to the top-down view (1 = normal fog, 0 = none). It fades in with the tilt, so near the ground nothing changes. The mist on the ground is not touched."),
                    new AcceptableValueRange<float>(0f, 1f)));
            // The defaults above only apply when a file is first written. Settings made
            // with the sliders live in the config file, so a newer build with a better
            // default would otherwise never reach players who already played. This
            // setting records the last defaults version that was applied.
            var defaultsVersion = cfg.Bind("ZoomCamera", "DefaultsVersion", 1,
                EternalLocalization.ConfigText("Internal: lets a newer version change the zoom defaults once."));
            // Each step runs once, in order. A new config file starts at 1 and passes through
            // every step, ending at MaxDistance 24, TiltStart 6, TopDownPitch 55 and the free
            // cursor off. A later default change needs a new step with the next number that also
            // stores that number.
            if (defaultsVersion.Value < 2)
            {
                MaxDistance.Value = 30f;
                TiltStart.Value = 6f;
                TopDownPitch.Value = 90f;
                defaultsVersion.Value = 2;
            }
            if (defaultsVersion.Value < 3)
            {
                MaxDistance.Value = 40f;
                defaultsVersion.Value = 3;
            }
            if (defaultsVersion.Value < 4)
            {
                AimWithCursor.Value = false;
                defaultsVersion.Value = 4;
            }
            if (defaultsVersion.Value < 5)
            {
                AimWithCursor.Value = true;
                defaultsVersion.Value = 5;
            }
            if (defaultsVersion.Value < 6)
            {
                AimWithCursor.Value = false;
                defaultsVersion.Value = 6;
            }
            if (defaultsVersion.Value < 7)
            {
                MaxDistance.Value = 24f;
                TopDownPitch.Value = 55f;
                defaultsVersion.Value = 7;
            }
        }

        internal static void Apply(Harmony h)
        {
            try
            {
                _distance = AccessTools.Field(typeof(GameCamera), "m_distance");
                _zoomSens = AccessTools.Field(typeof(GameCamera), "m_zoomSens");
                var m = AccessTools.Method(typeof(GameCamera), "UpdateCamera");
                // Without UpdateCamera or m_distance nothing is patched. The other hooks are each
                // optional.
                if (m == null || _distance == null)
                {
                    BrareViaPlugin.Log.LogWarning("ZoomCamera: GameCamera.UpdateCamera / m_distance not found; zoom-out is off.");
                    return;
                }
                h.Patch(m, prefix: new HarmonyMethod(typeof(ZoomCamera), nameof(Pre)),
                           postfix: new HarmonyMethod(typeof(ZoomCamera), nameof(Post)));
                var cap = AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture");
                if (cap != null)
                    h.Patch(cap, prefix: new HarmonyMethod(typeof(ZoomCamera), nameof(CapturePre)));
                var ml = AccessTools.Method(typeof(Player), "SetMouseLook");
                if (ml != null)
                    h.Patch(ml, prefix: new HarmonyMethod(typeof(ZoomCamera), nameof(MouseLookPre)));
                // Swallow the "Block" button while a right-button drag is turning the camera.
                foreach (var g in new[] { "GetButton", "GetButtonDown", "GetButtonUp" })
                {
                    var bm = AccessTools.Method(typeof(ZInput), g, new[] { typeof(string) });
                    if (bm != null)
                        h.Patch(bm, prefix: new HarmonyMethod(typeof(ZoomCamera), nameof(ButtonPre)));
                }
                // With the free cursor the controller keeps taking input (see TakeInputPost).
                var tk = AccessTools.Method(typeof(PlayerController), "TakeInput");
                if (tk != null)
                    h.Patch(tk, postfix: new HarmonyMethod(typeof(ZoomCamera), nameof(TakeInputPost)));
                // If this field is missing, the cursor-mode yaw hold in Pre is skipped.
                _lookYawF = AccessTools.Field(typeof(Character), "m_lookYaw");
                ListMembers();
                BrareViaPlugin.Log.LogInfo("ZoomCamera: mouse capture patch " + (cap != null) + ", mouse look patch " + (ml != null));
            }
            catch (System.Exception e)
            {
                BrareViaPlugin.Log.LogWarning("ZoomCamera patch failed: " + e.Message);
            }
        }

        // Makes sure no UI (inventory, store, menu, map, chat) is open, so the
        // zoomed-out controls only work while you are actually playing.
        private static bool UiBlocking()
        {
            try
            {
                if (InventoryGui.instance != null && InventoryGui.IsVisible()) return true;
                if (StoreGui.instance != null && StoreGui.IsVisible()) return true;
                if (Menu.instance != null && Menu.IsVisible()) return true;
                if (Chat.instance != null && Chat.instance.HasFocus()) return true;
                if (Console.IsVisible() || TextInput.IsVisible() || ModalInput.Typing
                    || BibleReaderUI.IsOpen || PokerUI.IsOpen) return true;
                if (Minimap.instance != null && Minimap.IsOpen()) return true;
            }
            catch { }
            return false;
        }

        // True only while zoomed out with the cursor deliberately chosen - the edge
        // turn must never fire while you are just running around.
        private static bool CursorMode
        { get { return _out && AimWithCursor != null && AimWithCursor.Value && !UiBlocking(); } }

        // With the free cursor, the controller keeps taking input unless the pointer
        // is over a UI element.
        private static void TakeInputPost(ref bool __result)
        {
            try
            {
                // Only turns a refused input into an accepted one; an already accepted result is
                // left as it is.
                if (__result || !Active || !CursorMode) return;
                // Let ordinary mouse use over the UI pass through untouched.
                if (UnityEngine.EventSystems.EventSystem.current != null
                    && UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject()) return;
                __result = true;
            }
            catch { }
        }

        private static bool ButtonPre(string name, ref bool __result)
        {
            // Skipping the original with a false result makes "Block" read as not pressed, held or
            // released for the rest of a turning drag.
            if (_dragged && name == "Block" && TurnCancelsBlock != null && TurnCancelsBlock.Value && Active && CursorMode)
            {
                __result = false;
                return false;
            }
            return true;
        }

        // True once the distance has reached the point of full tilt.
        private static bool FullyTilted(float d)
        {
            // Same threshold as the tilt ramp in Post; keep the two formulas identical.
            return d >= TiltStart.Value + Mathf.Max(1f, (MaxDistance.Value - TiltStart.Value) * 0.6f);
        }

        // The key name is parsed again only when the setting changes.
        private static KeyCode? _turnKey;
        private static string _turnKeyText;
        private static bool KeyHeld
        {
            get
            {
                string t = TurnKeyName != null ? TurnKeyName.Value : null;
                if (t != _turnKeyText)
                {
                    _turnKeyText = t;
                    KeyCode k;
                    // Case-insensitive and trimmed. An empty or unknown name means no key, and it
                    // is parsed again only when the text changes.
                    _turnKey = (!string.IsNullOrEmpty(t) && System.Enum.TryParse(t.Trim(), true, out k)) ? (KeyCode?)k : null;
                }
                return _turnKey.HasValue && Input.GetKey(_turnKey.Value);
            }
        }

        private static int _mlLogged;
        private static int _fallbackLogged;
        private static bool RmbTurning
        { get { return RightDragTurns != null && RightDragTurns.Value && Input.GetMouseButton(1); } }

        private static void ListMembers()
        {
            // NonPublic | Public: this game mixes both, and a missing flag is exactly
            // how a diagnostic goes from useful to "none" while telling us nothing.
            void Dump(System.Type t, string what, System.Func<MemberInfo, bool> pick)
            {
                var ns = new System.Collections.Generic.List<string>();
                // Stops below MonoBehaviour and object. DeclaredOnly lists each member once, under
                // the type that declares it.
                for (var b = t; b != null && b != typeof(object) && b != typeof(MonoBehaviour); b = b.BaseType)
                    foreach (var m in b.GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                        if ((m is FieldInfo || m is MethodInfo) && pick(m))
                            ns.Add(b.Name + "." + m.Name + ((m as FieldInfo)?.FieldType.Name is string s ? " : " + s : "()"));
                BrareViaPlugin.Log.LogInfo("MemberList " + what + ": " + (ns.Count == 0 ? "(none)" : string.Join(", ", ns.ToArray())));
            }
            try
            {
                Dump(typeof(GameCamera), "GameCamera fields", m => m is FieldInfo);
                Dump(typeof(Player), "Player eitr/regen", m => NameHas(m, "eitr", "regen"));
                Dump(typeof(Character), "Character noise", m => NameHas(m, "noise", "stealth", "sneak"));
                Dump(typeof(Minimap), "Minimap click", m => NameHas(m, "click", "pin"));
            }
            catch (System.Exception e) { BrareViaPlugin.Log.LogWarning("MemberList failed: " + e.Message); }
        }

        internal static bool NameHas(MemberInfo m, params string[] bits)
        { string n = m.Name.ToLowerInvariant(); foreach (var b in bits) if (n.Contains(b)) return true; return false; }

        private static void MouseLookPre(ref Vector2 mouseLook)
        {
            _mlFrame = Time.frameCount;
            if (Active && _out && _mlLogged < 6)
            {
                if (Mathf.Abs(mouseLook.x) > 0.001f || Mathf.Abs(mouseLook.y) > 0.001f)
                {
                    _mlLogged++;
                    BrareViaPlugin.Log.LogInfo("ZoomCamera: mouse look reached the camera code: "
                        + mouseLook.x.ToString("0.00") + ", " + mouseLook.y.ToString("0.00") + " (cursor mode " + CursorMode + ")");
                }
            }
            // Outside cursor mode the game still gets the mouse movement. Its pitch effect is
            // undone in Pre by the kept look pitch.
            if (Active && _out && !CursorMode && !UiBlocking())
                // Same as the normal camera: moving the mouse up tilts the camera down.
                _pitchOff = Mathf.Clamp(_pitchOff - mouseLook.y * TiltSpeed.Value, -90f, 90f);
            if (!Active || !CursorMode) return;

            // Drag detection. The first 4 frames of a right-button hold are ignored, so a tap
            // still blocks. After that, mouse movement adds up, and more than 9 turns it into a
            // drag. Holding the camera key or releasing the button resets everything, so _dragged
            // lasts only for that one hold.
            if (!RmbTurning || KeyHeld) { _dragged = false; _dragSum = 0f; _turnFrames = 0; }
            else
            {
                _turnFrames++;
                if (_turnFrames > 4 && !_dragged)
                {
                    _dragSum += Mathf.Abs(mouseLook.x) + Mathf.Abs(mouseLook.y);
                    if (_dragSum > 9f) _dragged = true;
                }
            }
            if (Turning && _camYawSet)
            {
                _camYaw += mouseLook.x;
                _pitchOff = Mathf.Clamp(_pitchOff - mouseLook.y * TiltSpeed.Value, -90f, 90f);
            }
            // In cursor mode the game never receives mouse look, so the character does not turn.
            // Only _camYaw and _pitchOff move.
            mouseLook = Vector2.zero;   // the player model and its shield stay put
        }

        // Free look while the modifier key is held, or a right-button drag when that
        // option is on.
        private static bool Turning { get { return KeyHeld || RmbTurning; } }

        // The cursor against the left or right screen edge turns the camera; against
        // the top or bottom edge it tilts it.
        private static void EdgeLook()
        {
            if (EdgeTurn == null || !EdgeTurn.Value || !CursorMode || Turning || !_camYawSet || !Application.isFocused) return;
            var es = UnityEngine.EventSystems.EventSystem.current;
            if (es != null && es.IsPointerOverGameObject()) return;
            var mp = Input.mousePosition;
            float w = Mathf.Max(1, Screen.width), h = Mathf.Max(1, Screen.height);
            float x = mp.x / w, y = mp.y / h;
            // A cursor outside the window does not turn the view.
            if (x < 0f || x > 1f || y < 0f || y > 1f) return;
            float side = 0.05f;
            // The last 5% of the screen is a ramp from 0 to 1. At x = 0.025 the left factor is
            // 0.5, and at x = 0 it is 1. At the default 110 this turns 110 deg/s and tilts 66
            // deg/s at the very edge.
            float left = Mathf.Clamp01((side - x) / side);
            float right = Mathf.Clamp01((x - (1f - side)) / side);
            float bottom = Mathf.Clamp01((side - y) / side);
            float top = Mathf.Clamp01((y - (1f - side)) / side);
            float dt = Time.unscaledDeltaTime;
            float speed = EdgeSpeed.Value;
            _camYaw += (right - left) * speed * dt;
            // Not clamped here; Post clamps _pitchOff before it is used. Unscaled time keeps the
            // speed independent of game time scale.
            _pitchOff += (bottom - top) * (speed * 0.6f) * dt;
        }

        private static bool CapturePre()
        {
            if (!Active || !CursorMode) return true;
            // Returning false skips the game's own capture. While turning, the cursor is locked
            // and hidden so mouse deltas keep arriving; otherwise it is free and visible for
            // aiming.
            if (Turning) { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; return false; }
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true; return false;
        }

        private static bool Active
        {
            get
            {
                // Off while the build camera is flying.
                return Enabled != null && Enabled.Value && !BuildCamera.Flying && Player.m_localPlayer != null;
            }
        }

        private static void Pre(GameCamera __instance)
        {
            if (!Active) return;
            try
            {
                if (_baseMax < 0f)
                {
                    _baseMax = __instance.m_maxDistance; _baseMaxBoat = __instance.m_maxDistanceBoat;
                    if (_zoomSens != null) _baseSens = System.Convert.ToSingle(_zoomSens.GetValue(__instance));
                }
                float d = (float)_distance.GetValue(__instance);
                if (_minD == null) _minD = AccessTools.Field(typeof(GameCamera), "m_minDistance");
                // Logs the first frame and then each visible change below 6 m, up to
                // 80 lines in all.
                if (_dbg < 80 && (_dbg == 0 || (Mathf.Abs(d - _lastD) > 0.01f && d < 6f)))
                {
                    _dbg++;
                    BrareViaPlugin.Log.LogInfo("ZoomCamera: distance " + d.ToString("0.00")
                        + " (game's min " + (_minD != null ? System.Convert.ToSingle(_minD.GetValue(__instance)).ToString("0.00") : "?")
                        + ", max " + __instance.m_maxDistance.ToString("0.0") + ", snap " + FirstPersonSnap.Value.ToString("0.0") + ")");
                }
                // The game's minimum distance is also the zoom-in limit; set it to 0
                // so the wheel can reach first person on its own.
                if (_minD != null && _minD.FieldType == typeof(float) && System.Convert.ToSingle(_minD.GetValue(__instance)) > 0f)
                    _minD.SetValue(__instance, 0f);
                // Counts an inward wheel turn even when the distance did not change this frame, so
                // a held-in zoom inside the snap band still reaches first person.
                bool pinned = Input.mouseScrollDelta.y > 0.01f && Player.m_localPlayer != null && !UiBlocking();
                // Snaps to first person only while the distance is shrinking compared with last
                // frame, or while the wheel is turning inward. Scrolling out from 0 never snaps
                // back. With a snap of 3 and a last distance of 3.4, a frame at 2.9 becomes 0. The
                // _lastD >= 0 test skips the very first frame, where _lastD is still -1.
                if (d > 0f && d < FirstPersonSnap.Value && ((_lastD >= 0f && d < _lastD - 0.001f) || pinned))
                { _distance.SetValue(__instance, 0f); d = 0f; }
                _lastD = d;
                // Above TiltStart counts as zoomed out. Dropping back clears the mouse tilt
                // offset, so the next zoom-out starts from the plain blend.
                _out = d > TiltStart.Value;
                if (!_out) _pitchOff = 0f;
                // Give back the extra fog from a previous frame (re-checking it, in
                // case something else rewrote it in between) before the game's own
                // UpdateFog runs, which is after ours.
                if (_fogSet && Mathf.Approximately(RenderSettings.fogDensity, _fogWritten))
                    RenderSettings.fogDensity = _fogBase;
                // Cleared every frame; Post sets it again only when it scales the fog.
                _fogSet = false;
                // Hold the look pitch while zoomed out, so it is unchanged when
                // zooming back in.
                if (!_pitchLooked)
                {
                    _pitchLooked = true;
                    _lookPitch = AccessTools.Field(typeof(Player), "m_lookPitch") ?? AccessTools.Field(typeof(Character), "m_lookPitch");
                }
                if (_lookPitch != null && _lookPitch.FieldType == typeof(float))
                {
                    var pl = Player.m_localPlayer;
                    // At or below TiltStart the character's look pitch is recorded. Further out it
                    // is written back every frame, so mouse-up/down tilts only the camera and the
                    // character's pitch is unchanged on return.
                    if (d <= TiltStart.Value) _keptPitch = (float)_lookPitch.GetValue(pl);
                    else _lookPitch.SetValue(pl, _keptPitch);
                }
                // Free cursor: pull out the mouse-look yaw so the camera stops
                // following your character's facing when zoomed out.
                if (CursorMode && _lookYawF != null && _lookYawF.FieldType == typeof(Quaternion))
                {
                    var pl = Player.m_localPlayer;
                    // The camera yaw is taken from the character's facing once, on entering cursor
                    // mode. From then on the character's look yaw is forced to it each frame.
                    // Leaving cursor mode clears the flag, so the next entry starts from the
                    // current facing.
                    if (!_camYawSet) { _camYaw = ((Quaternion)_lookYawF.GetValue(pl)).eulerAngles.y; _camYawSet = true; }
                    _lookYawF.SetValue(pl, Quaternion.Euler(0f, _camYaw, 0f));
                }
                else if (!CursorMode) _camYawSet = false;
                // Rewritten every frame and never lower than the game's own limit, so MaxDistance
                // can only extend the zoom.
                __instance.m_maxDistance = Mathf.Max(_baseMax, MaxDistance.Value);
                __instance.m_maxDistanceBoat = Mathf.Max(_baseMaxBoat, MaxDistance.Value);
                // The wheel zooms faster the further out the camera is past the game's
                // own maximum (ZoomSpeedBoost).
                if (_zoomSens != null && _baseSens > 0f)
                {
                    float cur = (float)_distance.GetValue(__instance);
                    // Sensitivity grows with distance past the game's maximum. With a game maximum
                    // of 8, a distance of 24 and a boost of 1, the wheel runs 1 + 16/8 = 3 times
                    // faster. Max(1, _baseMax) keeps the divisor at least 1.
                    _zoomSens.SetValue(__instance, _baseSens * (1f + ZoomBoost.Value * Mathf.Max(0f, cur - _baseMax) / Mathf.Max(1f, _baseMax)));
                }
            }
            catch { }
        }

        private static void AimAtCursor(GameCamera gc, Vector3 eye)
        {
            Camera cam = gc.GetComponent<Camera>() ?? Camera.main;
            if (cam == null) return;
            Ray ray = cam.ScreenPointToRay(Input.mousePosition);
            // Aim plane 1.2 m above the feet. A near-horizontal ray, a hit behind the camera, or a
            // point within 0.5 m of the eye leaves the previous look direction.
            float groundY = Player.m_localPlayer.transform.position.y + 1.2f; // a metre or so above the ground
            if (Mathf.Abs(ray.direction.y) < 0.01f) return;
            float t = (groundY - ray.origin.y) / ray.direction.y;
            if (t <= 0f) return;
            Vector3 aimPoint = ray.origin + ray.direction * t;
            Vector3 dir = aimPoint - eye;
            if (dir.sqrMagnitude < 0.25f) return;
            dir.Normalize();
            Player.m_localPlayer.SetLookDir(dir);
        }

        // Aim at the spot under the middle of the screen, at chest height above the
        // feet: tilting toward the horizon moves the aim further out. With nothing
        // ahead on that level the character simply faces the camera's heading.
        private static void AimAtCentre(GameCamera gc, Vector3 eye)
        {
            Camera cam = gc.GetComponent<Camera>() ?? Camera.main;
            if (cam == null) return;
            Player p = Player.m_localPlayer;
            Vector3 forward = cam.transform.forward;
            forward.y = 0f;
            // Straight down, the projected forward vector is zero, and the camera's up vector
            // points along its heading instead.
            if (forward.sqrMagnitude < 0.0001f) forward = cam.transform.up; // looking straight down
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.0001f) return;
            forward.Normalize();

            Ray centre = cam.ScreenPointToRay(new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f));
            float aimY = p.transform.position.y + 1.2f;
            float ahead = 0f, rise = 0f;
            if (centre.direction.y < -0.01f)
            {
                float t = (aimY - centre.origin.y) / centre.direction.y;
                if (t > 0f)
                {
                    Vector3 point = centre.origin + centre.direction * t;
                    // Distance to the aim point along the heading. Rise is negative when the eye
                    // is above the aim plane, so the look tilts slightly down.
                    ahead = Mathf.Max(0f, Vector3.Dot(point - eye, forward));
                    rise = aimY - eye.y;
                }
            }
            // With the aim point 0.3 m or less ahead, the character looks level along the heading.
            Vector3 dir = ahead > 0.3f ? (forward * ahead + Vector3.up * rise).normalized : forward;
            p.SetLookDir(dir);
        }

        // Caves with ceilings: the camera is pulled back toward the one that is in
        // front of you while you are indoors, and put back once it is not.
        private static Vector3 KeepInsideCave(Vector3 focus, Vector3 pos)
        {
            try
            {
                Player pl = Player.m_localPlayer;
                bool indoors = false;
                if (pl != null)
                {
                    try { indoors = pl.InInterior(); }
                    catch { }
                    if (!indoors) indoors = EndlessPortal.IsSite(pl.transform.position);
                }
                // Outside, the sentinel is reset, so the next time indoors starts from the wanted
                // distance instead of an old one.
                if (pl == null || !indoors) { _allowed = -1f; return pos; }
                if (_rockMask < 0) _rockMask = LayerMask.GetMask("static_solid", "terrain");
                Vector3 to = pos - focus;
                float full = to.magnitude;
                // A boom under 0.5 m, or a layer mask that matched no layer, leaves the camera
                // where it is.
                if (full < 0.5f || _rockMask == 0) return pos;
                Vector3 dir = to / full;
                float wanted = full;
                // SphereCast rather than Raycast: a ray is a needle, and the rock
                // around a cave entrance is thin enough that a 30 cm ball of air
                // still squeezes past one.
                // Back faces are hit too, so a ceiling collider facing away from the
                // camera still stops it.
                bool backFaces = Physics.queriesHitBackfaces;
                bool hit;
                RaycastHit rh;
                try
                {
                    // The global back-face flag is restored in finally, so other physics queries
                    // keep their setting even if the cast throws.
                    Physics.queriesHitBackfaces = true;
                    hit = Physics.SphereCast(focus, 0.35f, dir, out rh, full, _rockMask, QueryTriggerInteraction.Ignore);
                }
                finally
                {
                    Physics.queriesHitBackfaces = backFaces;
                }
                // Stops 5 cm short of the rock, but never closer than 0.6 m to the focus.
                if (hit) wanted = Mathf.Max(0.6f, rh.distance - 0.05f);
                // Pulls in at once (you cannot see through rock) and slides back out
                // slowly, so the wall behind the character no longer kills the view
                // the moment the character turns away from it.
                if (_allowed < 0f || wanted < _allowed) _allowed = wanted;
                else _allowed = Mathf.MoveTowards(_allowed, wanted, 30f * Time.unscaledDeltaTime);
                return focus + dir * Mathf.Min(full, _allowed);
            }
            catch { return pos; }
        }

        private static void Post(GameCamera __instance)
        {
            if (!Active) return;
            try
            {
                float d = (float)_distance.GetValue(__instance);
                // In TPS below the threshold the game positions the camera itself; leave it
                // alone until we zoom out.
                if (d <= TiltStart.Value) return;

                // Edge turn first, so this frame's camera already uses it.
                EdgeLook();
                // Fallback for when the game's mouse-look call did not reach
                // MouseLookPre this frame: tilt from the raw mouse instead.
                if (_mlFrame < Time.frameCount - 1 && !UiBlocking() && !CursorMode && TiltSpeed.Value > 0f)
                {
                    float my = Input.GetAxisRaw("Mouse Y");
                    if (Mathf.Abs(my) > 0.0001f)
                    {
                        _pitchOff = Mathf.Clamp(_pitchOff - my * 2.5f * TiltSpeed.Value, -90f, 90f);
                        if (_fallbackLogged++ < 3)
                            BrareViaPlugin.Log.LogInfo("ZoomCamera: tilting from the raw mouse (the game's mouse-look call is not reaching us)");
                    }
                }

                // Tilt ramps over max(1, 0.6 * (MaxDistance - TiltStart)) metres past TiltStart.
                // With 6 and 24 that span is 10.8, so full tilt is at 16.8 m, and d = 11.4 gives t
                // = 0.5. FullyTilted uses the same formula, so change both together.
                float t = Mathf.InverseLerp(TiltStart.Value, TiltStart.Value + Mathf.Max(1f, (MaxDistance.Value - TiltStart.Value) * 0.6f), d);
                t = t * t * (3f - 2f * t); // smoothstep
                // Blend from the current pitch - the game's own side-on angle - toward
                // the chosen zoomed-out pitch. The game's eulerAngles.x is in [0,360),
                // so it is brought into (-180,180] first.
                Transform ct = __instance.transform;
                // eulerAngles.x of 350 becomes -10, so the lerp blends through level rather than
                // the long way round.
                float sideways = ct.eulerAngles.x;
                if (sideways > 180f) sideways -= 360f;
                float pitch = Mathf.Lerp(sideways, TopDownPitch.Value, t);
                // Mouse tilt on top of that, kept within the limits in min/max terms
                // so the same sliders mean "most up" and "most down" whether the view
                // is tilted or not (and the angle can never get past straight down).
                float targetPitch = pitch;
                // Keeps the lowest tilt at least 1 degree under the highest, so the clamp range
                // can never be empty or inverted.
                float minTilt = Mathf.Min(TiltMin.Value, TiltMax.Value - 1f);
                float maxTilt = TiltMax.Value;
                pitch = Mathf.Clamp(targetPitch + _pitchOff, minTilt, maxTilt);
                // Stores the offset after clamping, so pushing past a limit does not build up
                // hidden tilt that must be undone before the view moves back.
                _pitchOff = pitch - targetPitch;
                if (!_out) _pitchOff = 0f; // back to first person starts fresh
                float yaw = ct.eulerAngles.y;
                if (CursorMode)
                {
                    if (!_camYawSet) { _camYaw = yaw; _camYawSet = true; }
                    yaw = _camYaw; // free: follows your mouse, not your character
                }

                // Smooth the tilt. A jump of more than 60 degrees snaps at once rather
                // than swinging there.
                if (TiltSmooth.Value > 0.01f && _out)
                {
                    // The first frame, or a jump of more than 60 degrees, starts directly at the
                    // target.
                    if (!_pitchShownSet || Mathf.Abs(_pitchShown - pitch) > 60f) { _pitchShown = pitch; _pitchShownSet = true; }
                    // Frame-rate independent exponential smoothing. With 16 and a 60 fps frame, 1
                    // - e^(-16/60) ≈ 0.23 of the gap closes each frame.
                    _pitchShown = Mathf.Lerp(_pitchShown, pitch, 1f - Mathf.Exp(-TiltSmooth.Value * Time.unscaledDeltaTime));
                    // Settles exactly on the target once within 0.02 degrees, so the value stops
                    // creeping.
                    if (Mathf.Abs(_pitchShown - pitch) < 0.02f) _pitchShown = pitch;
                }
                else { _pitchShown = pitch; _pitchShownSet = true; }

                // TiltMax stays below 90, so the view always has a clear heading.
                Quaternion target = Quaternion.Euler(_pitchShown, yaw, 0f);

                // The focus is 1.6 m above the feet. The camera sits d metres behind it along the
                // view direction.
                Vector3 focus = Player.m_localPlayer.transform.position + Vector3.up * 1.6f;
                Vector3 pos = focus - target * Vector3.forward * d;

                // Keep the camera clear of the ground so you look down from above instead
                // of into (or through) the terrain; the zoom distance is left alone, only
                // the camera is lifted.
                if (ZoneSystem.instance != null)
                {
                    float groundY = ZoneSystem.instance.GetGroundHeight(pos);
                    const float GroundClearance = 1.5f;
                    // Only the height changes and the rotation is kept, so near the ground the
                    // camera ends up slightly closer than d.
                    if (pos.y < groundY + GroundClearance) pos.y = groundY + GroundClearance;
                }
                // Runs after the ground lift, so the cave check starts from the lifted position.
                pos = KeepInsideCave(focus, pos);

                ct.SetPositionAndRotation(pos, target);
                if (FogZoomedOut != null && t > 0.001f && RenderSettings.fog)
                {
                    // Pre has already restored the game's density, so this is the unscaled value
                    // for this frame. Example: density 0.01, FogWhenZoomedOut 0.25, t 0.5 gives
                    // 0.01 * 0.625 = 0.00625.
                    _fogBase = RenderSettings.fogDensity;
                    _fogWritten = _fogBase * Mathf.Lerp(1f, FogZoomedOut.Value, t);
                    RenderSettings.fogDensity = _fogWritten;
                    _fogSet = true;
                }

                // While turning with the free cursor, aiming is paused so the character keeps its
                // last direction.
                if (CursorMode && !Turning) AimAtCursor(__instance, focus);
                else if (!CursorMode && AimAtCenter != null && AimAtCenter.Value && !UiBlocking())
                    AimAtCentre(__instance, focus);
            }
            catch { }
        }
    }
}
