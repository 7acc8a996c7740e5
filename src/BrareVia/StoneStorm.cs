/*
 * Forces a stormy weather on the game's environment manager while the local player is near
 * Corrupted Stones, and plays lightning effects while the storm weather is in force. Tick is a
 * throttled poll: it measures horizontal distance to stone spots and to loaded awakened stones,
 * picks the approach or storm weather name, forces it through a reflected SetForceEnvironment call
 * and sets the shared Active flag. One persistent StormFx object reads Active each frame to
 * schedule strikes. Each strike draws fading bolts, moves one reused light, flashes an overlay,
 * shakes the camera, queues a delayed thunder and damages nearby creatures. Init must run before
 * Tick, since both read the entries it binds.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia
{
    /// <summary>
    /// The storm kept by the Corrupted Stones of Sveigdir. Near stones that still stand, the
    /// rough approach weather comes on; once a stone near you is awakened, the storm weather
    /// breaks and lightning may strike. We only claim the forced weather while it is free or
    /// already ours, and on leaving we clear it only if it is still the weather we forced.
    /// While the storm rages, lightning may strike the ground around you: a bolt from the
    /// clouds, a flash, a camera shake and a thunder, and enemy creatures close to the strike
    /// take lightning damage. Players and tamed creatures are never hurt.
    /// A missing shader, sound or game method turns that one feature off, and the rest
    /// carries on.
    /// </summary>
    internal static class StoneStorm
    {
        /// <summary>
        /// Bound by Init; until then every entry is null, and Tick's read of Enabled.Value would
        /// throw into its catch and log the one-time warning.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Radius;
        internal static ConfigEntry<string> Weather;
        internal static ConfigEntry<string> ApproachWeather;

        internal static ConfigEntry<bool> Lightning;
        internal static ConfigEntry<bool> ScreenFlash;
        internal static ConfigEntry<float> StrikeMin;
        internal static ConfigEntry<float> StrikeMax;
        internal static ConfigEntry<float> StrikeNear;
        internal static ConfigEntry<float> StrikeFar;
        internal static ConfigEntry<float> StrikeDamage;
        internal static ConfigEntry<float> StrikeRadius;

        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Thor", "Storm", true, EternalLocalization.ConfigText("A storm breaks when you come near Corrupted Stones of Sveigðir that still stand, and clears when you leave or defeat them."));
            Radius = cfg.Bind("Thor", "StormRadius", 150f, new ConfigDescription(EternalLocalization.ConfigText("How near (metres) the storm starts."), new AcceptableValueRange<float>(20f, 1000f)));
            Weather = cfg.Bind("Thor", "StormWeather", "ThunderStorm", EternalLocalization.ConfigText("The weather once the stones are awakened, with lightning striking around you (the game's ThunderStorm, Rain, Misty, Ashrain, SnowStorm, ...)."));
            ApproachWeather = cfg.Bind("Thor", "ApproachWeather", "Rain", EternalLocalization.ConfigText("The rough storm as you come near stones that still stand, before they are awakened: no lightning yet (the game's Rain, LightRain, Misty, SnowStorm, ThunderStorm, ...). Empty = clear skies until they are awakened."));
            Lightning = cfg.Bind("Thor", "Lightning", true, EternalLocalization.ConfigText("While the storm rages, lightning strikes the ground around you: a bolt from the clouds, a flash, a camera shake and thunder. Strikes never land on you."));
            ScreenFlash = cfg.Bind("Thor", "LightningScreenFlash", true, EternalLocalization.ConfigText("The screen flashes white when lightning strikes (turn off if the flashes bother you). The bolts, light and thunder stay."));
            // The acceptable ranges let StrikeMin exceed StrikeMax; Frame orders the two before
            // picking a gap, so swapped values still work.
            StrikeMin = cfg.Bind("Thor", "StrikeMinSeconds", 2f, new ConfigDescription(EternalLocalization.ConfigText("Shortest time between lightning strikes."), new AcceptableValueRange<float>(0.5f, 60f)));
            StrikeMax = cfg.Bind("Thor", "StrikeMaxSeconds", 7f, new ConfigDescription(EternalLocalization.ConfigText("Longest time between lightning strikes."), new AcceptableValueRange<float>(0.5f, 120f)));
            StrikeNear = cfg.Bind("Thor", "StrikeMinDistance", 12f, new ConfigDescription(EternalLocalization.ConfigText("Closest a strike lands to you (metres)."), new AcceptableValueRange<float>(3f, 100f)));
            StrikeFar = cfg.Bind("Thor", "StrikeMaxDistance", 80f, new ConfigDescription(EternalLocalization.ConfigText("Farthest a strike lands from you (metres)."), new AcceptableValueRange<float>(10f, 300f)));
            StrikeDamage = cfg.Bind("Thor", "StrikeDamage", 120f, new ConfigDescription(EternalLocalization.ConfigText("Lightning damage to each enemy creature within StrikeRadius of a strike. Players and tamed creatures are never hurt. 0 = harmless."), new AcceptableValueRange<float>(0f, 2000f)));
            StrikeRadius = cfg.Bind("Thor", "StrikeRadius", 6f, new ConfigDescription(EternalLocalization.ConfigText("How close to a strike a creature must be to be hit (metres)."), new AcceptableValueRange<float>(1f, 30f)));
        }

        /// <summary>
        /// Active is true only when an awakened stone is near and the forced weather read at the
        /// start of the tick matches the chosen name or the one we forced. StormFx strikes only
        /// while it is set. Awake is true when an awakened stone is near and a non-empty storm
        /// weather name is set.
        /// </summary>
        internal static bool Active;
        internal static bool Awake;
        /// <summary>
        /// _ours marks that the current forced weather was set here; only then is it switched or
        /// cleared. _next is the Time.time before which Tick does nothing.
        /// </summary>
        static bool _ours;
        static float _next;
        static StormFx _fx;
        static MethodInfo _force;
        /// <summary>
        /// Shared by Tick and StormFx.Update, so at most one warning is logged across both.
        /// </summary>
        static bool _told;

        static void Force(EnvMan env, string name)
        {
            // Looked up lazily by name and cached once found; while the method is missing, Force
            // does nothing and the weather is never changed.
            if (_force == null) _force = AccessTools.Method(typeof(EnvMan), "SetForceEnvironment", new Type[] { typeof(string) });
            if (_force != null) _force.Invoke(env, new object[] { name });
        }

        /// <summary>
        /// The storm follows the stones. Near one, the approach weather is forced; near an
        /// awakened one, the storm weather. When none is near any more, the weather we forced
        /// is cleared, and while we forced none the weather is left alone.
        /// </summary>
        public static void Tick()
        {
            if (Time.time < _next) return;
            // Tick may be called every frame; the work below runs only when this deadline has
            // passed.
            _next = Time.time + Jit.Of(0.5f);
            try
            {
                EnvMan env = EnvMan.instance;
                Player me = Player.m_localPlayer;
                // Without a local player the stone checks are skipped, so near stays false and any
                // weather we forced is cleared below.
                if (env == null) return;
                // the weather forced right now, by us or anyone else
                string current = Fast.Field<string>(env, "m_forceEnv") ?? "";
                bool near = false, awake = false;
                // The storm is off at EndlessPortal sites and at or above a height of 1000,
                // whatever stones stand near.
                if (Enabled.Value && CorruptedStones.Enabled.Value && me != null &&
                    !EndlessPortal.IsSite(me.transform.position) && me.transform.position.y < 1000f)
                {
                    Vector3 p = me.transform.position;
                    float r = Radius.Value;
                    foreach ((string op, Vector3 at) in CorruptedStones.Spots())
                        if ((new Vector2(at.x - p.x, at.z - p.z)).sqrMagnitude <= r * r) { near = true; break; }
                    foreach (CorruptedStone stone in CorruptedStone.Loaded)
                    {
                        // Awakened stones count only while loaded. Finding one sets awake, which
                        // picks the storm weather over the approach weather.
                        if (stone == null || !stone.IsAwake) continue;
                        Vector3 at = stone.transform.position;
                        if ((new Vector2(at.x - p.x, at.z - p.z)).sqrMagnitude <= r * r) { near = true; awake = true; break; }
                    }
                }
                // once an awakened stone stands near, the storm weather is used instead of
                // the softer approach weather
                string name = (awake ? Weather.Value : ApproachWeather.Value) ?? "";
                name = name.Trim();
                // An empty name turns the storm off entirely. With an empty ApproachWeather the
                // sky stays clear until a stone is awakened; with an empty storm weather an
                // awakened stone clears it.
                if (name.Length == 0) near = false;
                // Logs only on a change of the awakened state while near, comparing against the
                // value left from the previous tick.
                if (awake != Awake && near) BrareViaPlugin.Log.LogInfo(awake ? "Corrupted Stones: awakened - the lightning storm breaks." : "Corrupted Stones: the lightning dies down.");
                Awake = awake && near;
                // current was read before this tick's Force, so Active follows the weather as it
                // stood when the tick began.
                Active = Awake && (current == name || (_ours && current == _forcedName));
                // Created at most once and kept across scene loads; it is not destroyed here, and
                // it idles whenever Active is false.
                if (near && Lightning.Value && _fx == null)
                {
                    GameObject go = new GameObject("EternalStoneStorm");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    _fx = go.AddComponent<StormFx>();
                }
                if (near)
                {
                    // claim it only while it is free or already ours: a weather forced by
                    // anything else is left untouched
                    if (current.Length == 0 || (_ours && current == _forcedName && current != name))
                    {
                        Force(env, name);
                        _forcedName = name;
                        // Logged only on the first claim, not when our weather is switched.
                        if (!_ours) BrareViaPlugin.Log.LogInfo("Corrupted Stones: a storm ('" + name + "') breaks.");
                        _ours = true;
                    }
                }
                else if (_ours)
                {
                    // clear it only while it is still ours; if something forced another
                    // weather in the meantime, that weather stays
                    if (current == _forcedName) Force(env, "");
                    // Cleared even when the weather was not reset, so a weather forced by
                    // something else is never touched later.
                    _ours = false;
                    Active = false;
                    BrareViaPlugin.Log.LogInfo("Corrupted Stones: the storm clears.");
                }
            }
            catch (Exception e)
            {
                if (!_told)
                {
                    _told = true;
                    BrareViaPlugin.Log.LogWarning("Corrupted Stones storm: " + e.Message);
                }
            }
        }

        /// <summary>
        /// The name last passed to Force here, compared with the manager's forced weather to tell
        /// whether it is still ours.
        /// </summary>
        static string _forcedName = "";
        static Type _clipType;
        static MethodInfo _playAt;
        static UnityEngine.Object[] _thunder;
        static bool _thunderLooked;

        /// <summary>
        /// Returns false when the play method was not found, the clip is null or the call throws.
        /// Usable only after PreloadThunder has resolved _playAt.
        /// </summary>
        internal static bool PlayClip(UnityEngine.Object clip, Vector3 at, float volume)
        {
            try
            {
                if (_playAt == null || clip == null) return false;
                _playAt.Invoke(null, new object[] { clip, at, volume });
                return true;
            }
            catch
            {
                return false;
            }
        }

        // the thunder sounds are looked up once; the same pass over the game's sounds
        // also feeds the cave sounds
        internal static void PreloadThunder()
        {
            if (_thunderLooked) return;
            // Set before the search, so a failed search is not retried. _thunder then stays empty
            // and strikes are silent.
            _thunderLooked = true;
            try
            {
                List<UnityEngine.Object> found = new List<UnityEngine.Object>();
                // AudioClip and AudioSource are found by assembly-qualified name at run time. If
                // either is missing, no thunder is found and CaveSounds.Done is not called.
                _clipType = Type.GetType("UnityEngine.AudioClip, UnityEngine.AudioModule");
                Type src = Type.GetType("UnityEngine.AudioSource, UnityEngine.AudioModule");
                if (_clipType != null && src != null)
                {
                    // Resolves Unity's static AudioSource.PlayClipAtPoint(clip, position, volume),
                    // used by PlayClip and by the delayed thunders.
                    _playAt = src.GetMethod("PlayClipAtPoint", new Type[] { _clipType, typeof(Vector3), typeof(float) });
                    foreach (var c in SlowLog.Time("thunder sound search", () => Resources.FindObjectsOfTypeAll(_clipType)))
                    {
                        if (c == null) continue;
                        // A clip whose name contains "thunder", in any case, is kept as thunder
                        // and is not offered to CaveSounds.
                        if (c.name.IndexOf("thunder", StringComparison.OrdinalIgnoreCase) >= 0) found.Add(c);
                        else CaveSounds.Consider(c);
                    }
                    CaveSounds.Done();
                }
                _thunder = found.ToArray();
                BrareViaPlugin.Log.LogInfo(_thunder.Length > 0
                    ? string.Format("Corrupted Stones lightning: {0} thunder sound(s) found.", _thunder.Length)
                    : "Corrupted Stones lightning: no thunder sound found in the game; strikes are silent.");
            }
            catch (Exception e)
            {
                _thunder = new UnityEngine.Object[0];
                BrareViaPlugin.Log.LogWarning("Corrupted Stones thunder: " + e.Message);
            }
        }

        // draws the strikes while the storm rages
        internal sealed class StormFx : MonoBehaviour
        {
            float _nextStrike;
            /// <summary>
            /// Thunders waiting to be played, each with the Time.time at which it is due, its clip,
            /// its position and its volume.
            /// </summary>
            readonly List<(float when, UnityEngine.Object clip, Vector3 at, float volume)> _thunders = new List<(float, UnityEngine.Object, Vector3, float)>();
            Image _flash;
            float _flashA;
            Material _boltMat;
            bool _matLooked;
            Light _light;
            LightFade _lightFade;
            MethodInfo _shake;
            bool _shakeLooked;

            void Update()
            {
                try { Frame(); }
                catch (Exception e)
                {
                    if (!_told)
                    {
                        _told = true;
                        BrareViaPlugin.Log.LogWarning("Corrupted Stones lightning: " + e.Message);
                    }
                }
            }

            void Frame()
            {
                if (_flash != null)
                {
                    // Unscaled time keeps the flash fading while the game clock is slowed or
                    // paused. At 4.5 per second, an alpha of 0.62 is gone in about 0.14 s.
                    _flashA = Mathf.MoveTowards(_flashA, 0f, Time.unscaledDeltaTime * 4.5f);
                    Color c = _flash.color;
                    c.a = _flashA;
                    _flash.color = c;
                }

                // Walking backwards lets RemoveAt drop the due entries without skipping the one
                // after each.
                for (int i = _thunders.Count - 1; i >= 0; i--)
                {
                    if (Time.time < _thunders[i].when) continue;
                    var (when, clip, at, volume) = _thunders[i];
                    _thunders.RemoveAt(i);
                    if (clip != null && _playAt != null)
                    {
                        try { _playAt.Invoke(null, new object[] { clip, at, volume }); }
                        catch { }
                    }
                }

                // Resetting to zero makes the first strike after the storm returns come 0.5 to 2
                // seconds later, rather than at a stale time.
                if (!Active || Lightning == null || !Lightning.Value) { _nextStrike = 0f; return; }
                Player me = Player.m_localPlayer;
                if (me == null) return;
                if (_nextStrike <= 0f) _nextStrike = Time.time + UnityEngine.Random.Range(0.5f, 2f);
                if (Time.time < _nextStrike) return;
                // Min and max order the two settings, so StrikeMin 10 and StrikeMax 3 give a gap
                // between 3 and 10 seconds.
                float gap = Mathf.Min(StrikeMin.Value, StrikeMax.Value);
                float gapMax = Mathf.Max(StrikeMin.Value, StrikeMax.Value);
                _nextStrike = Time.time + UnityEngine.Random.Range(gap, gapMax);
                Strike(me.transform.position);
                // Three strikes in ten get a second one in the same frame, at its own random
                // point.
                if (UnityEngine.Random.value < 0.3f) Strike(me.transform.position);
            }

            /// <summary>A shared material for the bolts, the first shader found; null when
            /// none of the candidates exists and the bolts are simply not drawn.</summary>
            Material BoltMaterial()
            {
                if (_matLooked) return _boltMat;
                _matLooked = true;
                // Tried in order; the first shader that Shader.Find returns is used. The result,
                // even null, is cached by _matLooked.
                string[] names = { "Sprites/Default", "Legacy Shaders/Particles/Additive", "Particles/Standard Unlit", "Unlit/Color", "Hidden/Internal-Colored" };
                foreach (string n in names)
                {
                    Shader s = Shader.Find(n);
                    if (s != null) { _boltMat = new Material(s); break; }
                }
                if (_boltMat == null) BrareViaPlugin.Log.LogWarning("Corrupted Stones lightning: no shader for the bolt was found; strikes show only light, flash and thunder.");
                return _boltMat;
            }

            void Strike(Vector3 me)
            {
                // These keep at least one metre between the two distances. StrikeNear 50 with
                // StrikeFar 30 gives near 29 and far 30.
                float near = Mathf.Min(StrikeNear.Value, StrikeFar.Value - 1f);
                float far = Mathf.Max(StrikeFar.Value, near + 1f);
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                // The distance, not the area, is uniform, so strikes fall more densely close to
                // the player.
                float d = UnityEngine.Random.Range(near, far);
                Vector3 face = me + new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
                // the bolt comes from the clouds: it lands on the first surface below them
                Vector3 from = new Vector3(face.x, me.y + 300f, face.z);
                float ground = me.y;
                // The ray starts 300 above the player's height and reaches 400 below it. It hits
                // any collider, roofs and trees included. On a miss the bolt lands at the player's
                // height.
                if (Physics.Raycast(from, Vector3.down, out RaycastHit hit, 700f)) ground = hit.point.y;
                face.y = ground;

                // the bolt: one jagged column overhead, two shorter branches
                Bolt(face);
                StrikeLight(face);

                // flash, shake and thunder all fall off with the distance, and the thunder
                // comes a moment after the light
                float falloff = 1f / (1f + d / 25f);
                if (ScreenFlash.Value)
                {
                    EnsureFlash();
                    _flashA = Mathf.Max(_flashA, 0.25f + 0.55f * falloff);
                }
                Shake(face, d);
                Thunder(face, d);
                Hurt(face);
            }

            void Bolt(Vector3 ground)
            {
                Material mat = BoltMaterial();
                if (mat == null) return;
                // The cloud end lies 150 above the ground point, up to 25 aside on each axis, so
                // the column leans.
                Vector3 cloud = ground + new Vector3(UnityEngine.Random.Range(-25f, 25f), 150f, UnityEngine.Random.Range(-25f, 25f));
                MakeLine(ground, cloud, mat, 0.9f, 0.18f, 0.35f);
                int branches = 2;
                for (int i = 0; i < branches; i++)
                {
                    // Each branch leaves the main column 35 to 80 percent of the way up and runs
                    // 20 to 50 down and up to 30 aside.
                    float f = UnityEngine.Random.Range(0.35f, 0.8f);
                    Vector3 start = Vector3.Lerp(ground, cloud, f);
                    Vector3 end = start + new Vector3(UnityEngine.Random.Range(-30f, 30f), -UnityEngine.Random.Range(20f, 50f), UnityEngine.Random.Range(-30f, 30f));
                    MakeLine(end, start, mat, 0.35f, 0.06f, 0.3f);
                }
            }

            void MakeLine(Vector3 a, Vector3 b, Material mat, float w0, float w1, float life)
            {
                // Bolts are loose scene objects, not parented; their BoltFade destroys them after
                // their life.
                GameObject go = new GameObject("EternalBolt");
                LineRenderer line = go.AddComponent<LineRenderer>();
                line.sharedMaterial = mat;
                line.useWorldSpace = true;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                int n = 16;
                line.positionCount = n;
                Vector3 d = b - a;
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)(n - 1);
                    Vector3 p = a + d * t;
                    // a touch of wander between the ends, none at either, so the bolt
                    // still connects the sky and the ground
                    if (i > 0 && i < n - 1)
                        p += new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(-1f, 1f)) * (4f + 8f * t);
                    line.SetPosition(i, p);
                }
                line.startWidth = w0;
                line.endWidth = w1;
                Color c = new Color(0.85f, 0.92f, 1f, 1f);
                line.startColor = line.endColor = c;
                var fade = go.AddComponent<BoltFade>();
                fade.Life = life;
                fade.Line = line;
            }

            void StrikeLight(Vector3 at)
            {
                // One light is created and reused. Keep makes LightFade disable it rather than
                // destroy it, and a strike within 0.4 s of the last one just moves it and restarts
                // the fade.
                if (_light == null)
                {
                    GameObject go = new GameObject("EternalStrikeLight");
                    go.transform.SetParent(transform, false);
                    _light = go.AddComponent<Light>();
                    _light.type = LightType.Point;
                    _light.color = new Color(0.7f, 0.82f, 1f);
                    _light.range = 70f;
                    _light.shadows = LightShadows.None;
                    _lightFade = go.AddComponent<LightFade>();
                    _lightFade.L = _light;
                    _lightFade.Life = .4f;
                    _lightFade.Start = 9f;
                    _lightFade.Keep = true;
                }
                _light.transform.position = at + Vector3.up * 8f;
                _light.intensity = 9f;
                _light.enabled = true;
                _lightFade.Restart();
            }

            void EnsureFlash()
            {
                if (_flash != null) return;
                GameObject go = new GameObject("EternalStormFlash", typeof(RectTransform));
                go.transform.SetParent(transform, false);
                Canvas canvas = go.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // A high sorting order draws the flash above overlay canvases of lower order.
                // raycastTarget off stops it from catching clicks.
                canvas.sortingOrder = 29000;
                GameObject fl = new GameObject("Flash", typeof(RectTransform));
                fl.transform.SetParent(go.transform, false);
                RectTransform r = (RectTransform)fl.transform;
                r.anchorMin = Vector2.zero;
                r.anchorMax = Vector2.one;
                r.offsetMin = r.offsetMax = Vector2.zero;
                _flash = fl.AddComponent<Image>();
                _flash.color = new Color(.9f, .95f, 1f, 0f);
                _flash.raycastTarget = false;
            }

            /// <summary>
            /// The game's own camera shake, when the game has the call with the expected
            /// four parameters: the nearer the strike, the stronger the shake.
            /// </summary>
            void Shake(Vector3 at, float d)
            {
                if (!_shakeLooked)
                {
                    _shakeLooked = true;
                    _shake = AccessTools.Method(typeof(GameCamera), "AddShake");
                }
                if (_shake == null || GameCamera.instance == null) return;
                // The strength is 7.2 / max(d, 15), held between 0.02 and 0.2. Any strike within
                // 36 m gives 0.2; at 80 m it is 0.09.
                float strength = Mathf.Clamp(0.12f * (60f / Mathf.Max(d, 15f)), 0.02f, 0.2f);
                try
                {
                    ParameterInfo[] p = _shake.GetParameters();
                    // Called only when the method found takes exactly four parameters; otherwise
                    // there is no shake. Errors from the call are swallowed.
                    if (p.Length == 4) _shake.Invoke(GameCamera.instance, new object[] { at, 90f, strength, false });
                }
                catch { }
            }

            void Thunder(Vector3 at, float d)
            {
                // The first strike may trigger the full sound search here, if nothing has run it
                // before.
                PreloadThunder();
                if (_thunder == null || _thunder.Length == 0) return;
                UnityEngine.Object clip = _thunder[UnityEngine.Random.Range(0, _thunder.Length)];
                Camera cam = Camera.main;
                Vector3 heard = cam != null ? cam.transform.position : at;
                // The thunder plays at the camera, a moment after the light: d / 120 seconds, so
                // 0.5 s at 60 m. Its volume is 1.2 − d/150 between 0.35 and 1, so 1 at 12 m and
                // about 0.67 at 80 m.
                _thunders.Add((Time.time + d / 120f, clip, heard, Mathf.Clamp(1.2f - d / 150f, 0.35f, 1f)));
            }

            void Hurt(Vector3 at)
            {
                float dmg = StrikeDamage.Value;
                float r = StrikeRadius.Value;
                if (dmg <= 0f) return;
                // Distance here is full 3D, unlike the ground-plane stone check. Every living
                // creature within StrikeRadius that is neither a player nor tamed takes the same
                // lightning damage, with no push.
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c.IsPlayer() || c.IsTamed() || c.IsDead()) continue;
                    if ((c.transform.position - at).sqrMagnitude > r * r) continue;
                    HitData h = new HitData();
                    h.m_damage.m_lightning = dmg;
                    h.m_point = c.transform.position;
                    h.m_dir = Vector3.up;
                    h.m_pushForce = 0f;
                    c.Damage(h);
                }
            }
        }

        /// <summary>The bolt fades and goes out.</summary>
        sealed class BoltFade : MonoBehaviour
        {
            public float Life;
            public LineRenderer Line;
            float _t;

            void Update()
            {
                _t += Time.deltaTime;
                // A Life of zero or less removes the bolt on its first frame. The bolt also goes
                // once its line has been destroyed.
                if (_t >= Life || Line == null) { UnityEngine.Object.Destroy(gameObject); return; }
                // Alpha falls in a straight line from 1 to 0 over Life, in scaled game time.
                float k = 1f - _t / Life;
                Color c = new Color(0.85f, 0.92f, 1f, k);
                Line.startColor = Line.endColor = c;
            }
        }

        /// <summary>The strike's own light dies down rather than switching off.</summary>
        sealed class LightFade : MonoBehaviour
        {
            public float Life;
            public float Start;
            public Light L;
            public bool Keep;
            float _t;

            /// <summary>
            /// Restarts the fade from the top; StrikeLight sets the light's intensity and enables
            /// it itself.
            /// </summary>
            public void Restart() { _t = 0f; enabled = true; }

            void Update()
            {
                _t += Time.deltaTime;
                if (L == null) { UnityEngine.Object.Destroy(gameObject); return; }
                if (_t >= Life)
                {
                    // With Keep, the light and this fade switch off and wait for Restart instead
                    // of being destroyed.
                    if (Keep) { L.enabled = false; enabled = false; return; }
                    UnityEngine.Object.Destroy(gameObject);
                    return;
                }
                // a flicker on the way down
                L.intensity = Start * (1f - _t / Life) * (0.7f + 0.3f * Mathf.Sin(_t * 90f));
            }
        }
    }
}
