/*
 * Draws the low-air and underwater effects from BreathSystem's state: a tint and a pulsing
 * vignette under the HUD, looping heartbeat and breath sounds with a timed exhale, a bubble
 * particle system on the player's head, and underwater fog. Each Update first recomputes the
 * static camera depth, then eases the warning level, then runs the overlay, audio and bubble
 * steps. Those steps read that shared depth and warning. The overlay, audio sources and bubble
 * system are created lazily on first need and rebuilt when the Hud or player object changes.
 * ApplyUnderwaterFog is static and reads the same camera state. StopAll silences everything
 * without destroying it, and OnDestroy removes what was built.
 */
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

namespace Eternal
{
    // Presentation only. Reads BreathSystem's state each frame and never writes to it.
    // Everything is built in code; the art comes from AssetLoader and is optional.
    internal sealed class EffectsManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this component;
        /// ApplyUnderwaterFog does nothing while it is null.
        /// </summary>
        internal static EffectsManager Instance { get; private set; }

        /// <summary>
        /// Length of the fallback cycle used when the breath clip is not playing; ExhaleSeconds is
        /// the point in each cycle where the exhale fires.
        /// </summary>
        private const float BreathCycleSeconds = 6f;
        private const float ExhaleSeconds = 2.9f;
        /// <summary>
        /// Divides the depth above the eyes to get the bubble lifetime, and also scales the exhale
        /// one-shot volume.
        /// </summary>
        private const float BubbleRiseSpeed = 0.8f;
        /// <summary>
        /// Depth at which fog and tint reach their deep values, e.g. a camera 15 below the surface
        /// gives t = 0.5.
        /// </summary>
        private const float ColourDepth = 30f;
        /// <summary>
        /// Alpha or volume at or below this counts as off: the image is disabled, or the looping
        /// source may be stopped.
        /// </summary>
        private const float Silent = 0.002f;

        // ------------------------------------------------------------------
        // Screen overlay
        // ------------------------------------------------------------------

        private static readonly Color VignetteColour = new Color(0.08f, 0.38f, 0.58f);
        /// <summary>
        /// Tint colour is blended from shallow to deep by the same depth fraction the fog uses.
        /// </summary>
        private static readonly Color TintShallow = new Color(0.10f, 0.34f, 0.40f);
        private static readonly Color TintDeep = new Color(0.02f, 0.07f, 0.14f);

        /// <summary>
        /// The Hud the overlay was built under; when Hud.instance differs, EnsureOverlay builds a
        /// new overlay.
        /// </summary>
        private Hud _hud;
        private GameObject _overlay;
        private RawImage _tint;
        private RawImage _vignette;
        /// <summary>
        /// Smoothed copy of BreathSystem.WarningIntensity that drives the vignette, heartbeat
        /// volume and pitch, and bubble rate.
        /// </summary>
        private float _warning;
        /// <summary>
        /// Eased toward its target at 2 per second, so the tint fades in and out rather than
        /// popping.
        /// </summary>
        private float _tintAlpha;

        /// <summary>
        /// Recomputed from scratch every Update; kept static so ApplyUnderwaterFog can read it
        /// without an instance reference.
        /// </summary>
        internal static bool CameraUnderwater { get; private set; }
        internal static float CameraDepth { get; private set; }

        private void Awake()
        {
            Instance = this;
        }

        private void Update()
        {
            // With no local player the warning eases to zero, the loops fade out and bubble
            // emission stops.
            Player player = Player.m_localPlayer;
            float dt = Time.deltaTime;

            // Runs first so the overlay step in the same frame uses the current depth.
            UpdateCamera();

            // Moves at 1.5 per second: at 60 fps each frame changes it by 0.025, so going from 0
            // to 1 takes about 0.67 s.
            _warning = Mathf.MoveTowards(_warning, player != null ? BreathSystem.WarningIntensity : 0f, dt * 1.5f);
            UpdateOverlay(dt);
            UpdateAudio(player, dt);
            UpdateBubbles(player);
        }

        // ------------------------------------------------------------------
        // Underwater view
        // ------------------------------------------------------------------

        private static readonly Color FogShallow = new Color(0.10f, 0.30f, 0.36f);
        private static readonly Color FogDeep = new Color(0.01f, 0.04f, 0.08f);

        // Thickens and darkens the fog with the camera's depth below the surface.
        internal static void ApplyUnderwaterFog()
        {
            // When any condition fails, RenderSettings are left exactly as they were.
            if (Instance == null || !CameraUnderwater || !ConfigManager.UnderwaterFog.Value)
            {
                return;
            }
            // Example: camera depth 6 gives t = 0.2 and fog density 0.03 + 0.05 × 0.2 = 0.04.
            float t = Mathf.Clamp01(CameraDepth / ColourDepth);
            RenderSettings.fogColor = Color.Lerp(FogShallow, FogDeep, t);
            RenderSettings.fogDensity = Mathf.Lerp(0.03f, 0.08f, t);
        }

        /// <summary>
        /// Resets the smoothed values and the exhale timing, hides both images and stops all three
        /// sources. It also zeroes bubble emission and clears live particles. The created objects
        /// are kept, so the next Update resumes without rebuilding.
        /// </summary>
        internal void StopAll()
        {
            _warning = 0f;
            _tintAlpha = 0f;
            _cycleTimer = 0f;
            _lastCycleTime = 0f;
            CameraUnderwater = false;
            CameraDepth = 0f;
            SetImage(_vignette, VignetteColour, 0f);
            SetImage(_tint, TintShallow, 0f);
            StopSource(_heartbeat);
            StopSource(_breath);
            StopSource(_oneShot);
            if (_bubbles != null)
            {
                ParticleSystem.EmissionModule emission = _bubbles.emission;
                emission.rateOverTime = 0f;
                _bubbles.Clear();
            }
        }

        /// <summary>
        /// The player can be submerged while the camera is above the water, so the camera gets its
        /// own check against the surface.
        /// </summary>
        private static void UpdateCamera()
        {
            CameraUnderwater = false;
            CameraDepth = 0f;
            if (!BreathSystem.Submerged || GameCamera.instance == null)
            {
                return;
            }
            // Decide from the water surface at the camera itself.
            Vector3 position = GameCamera.instance.transform.position;
            float surface = Floating.GetLiquidLevel(position, 1f, LiquidType.Water);
            // Example: surface at 30 and camera at 28.5 gives CameraDepth 1.5; at or above the
            // surface both values stay reset.
            if (surface > position.y)
            {
                CameraUnderwater = true;
                CameraDepth = surface - position.y;
            }
        }

        /// <summary>
        /// The overlay hangs under the Hud and the bubbles under the player, not under this object.
        /// They are destroyed explicitly here.
        /// </summary>
        private void OnDestroy()
        {
            if (_overlay != null)
            {
                Destroy(_overlay);
            }
            if (_audioRoot != null)
            {
                Destroy(_audioRoot);
            }
            if (_bubbles != null)
            {
                Destroy(_bubbles.gameObject);
            }
            // Only clears Instance when it is still this, so an instance set by a later Awake is
            // kept.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        // ------------------------------------------------------------------
        // Screen overlay
        // ------------------------------------------------------------------

        private void UpdateOverlay(float dt)
        {
            // Leaves _overlay null when there is no Hud, and then nothing is drawn this frame.
            EnsureOverlay();
            if (_overlay == null)
            {
                return;
            }
            // Pulse frequency in cycles per second: 1 at no warning, 1.4 at warning 1. Rhythm
            // swings between 0.7 and 1.0.
            float rate = 1f + 0.4f * _warning;
            float rhythm = 0.85f + 0.15f * Mathf.Sin(Time.time * Mathf.PI * 2f * rate);
            // Vignette alpha is warning × configured max × rhythm, e.g. 1 × 0.6 × 0.85 = 0.51.
            float vignette = ConfigManager.Vignette.Value ? _warning * ConfigManager.VignetteMaxAlpha.Value * rhythm : 0f;
            SetImage(_vignette, VignetteColour, vignette);

            // CameraDepth, so the tint follows where the eyes are.
            float t = Mathf.Clamp01(CameraDepth / ColourDepth);
            // Example: at t = 0.5 the target alpha is 0.22 + 0.28 × 0.5 = 0.36. It is 0 above
            // water or with the option off.
            float target = ConfigManager.UnderwaterTint.Value && CameraUnderwater
                ? Mathf.Lerp(0.22f, 0.50f, t)
                : 0f;
            // At 2 per second a full fade from 0.5 takes 0.25 s.
            _tintAlpha = Mathf.MoveTowards(_tintAlpha, target, dt * 2f);
            SetImage(_tint, Color.Lerp(TintShallow, TintDeep, t), _tintAlpha);
        }

        private void EnsureOverlay()
        {
            Hud hud = Hud.instance;
            if (hud == null)
            {
                // Clearing _hud makes the next Hud that appears count as new and get an overlay.
                _hud = null;
                return;
            }
            if (hud == _hud && _overlay != null)
            {
                return;
            }

            _hud = hud;
            _overlay = new GameObject("EternalOverlay", typeof(RectTransform));
            RectTransform root = (RectTransform)_overlay.transform;
            root.SetParent(hud.transform, false);
            Stretch(root);
            // Placed first among the Hud's children so it renders beneath the other HUD elements.
            root.SetAsFirstSibling();
            // The tint uses a plain white texture, so its colour and alpha alone decide the look.
            _tint = CreateImage("UnderwaterTint", root, Texture2D.whiteTexture);
            Sprite vignette = AssetLoader.Sprite("Effects/vignette.png");
            // If the vignette sprite is missing the texture is null, and SetImage then never shows
            // that image.
            _vignette = CreateImage("LowAirVignette", root, vignette != null ? vignette.texture : null);
        }

        /// <summary>
        /// The image starts hidden, clear and not a raycast target, so it never blocks clicks and
        /// shows nothing until SetImage gives it an alpha.
        /// </summary>
        private static RawImage CreateImage(string name, RectTransform parent, Texture texture)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(RawImage));
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            Stretch(rect);
            RawImage image = go.GetComponent<RawImage>();
            image.texture = texture;
            image.raycastTarget = false;
            image.color = Color.clear;
            image.enabled = false;
            return image;
        }

        /// <summary>
        /// Anchors to the parent's corners with zero offsets, so the rect fills its parent at any
        /// resolution.
        /// </summary>
        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        // Compare before writing, so the colour is not set every frame.
        private static void SetImage(RawImage image, Color colour, float alpha)
        {
            // Images without a texture are skipped entirely, which covers art that failed to load.
            if (image == null || image.texture == null)
            {
                return;
            }
            // The enabled flag is written only when it changes.
            bool shown = alpha > Silent;
            if (image.enabled != shown)
            {
                image.enabled = shown;
            }
            if (!shown)
            {
                return;
            }
            Color old = image.color;
            // Red, blue and alpha are checked against a 0.003 tolerance before the colour is
            // rewritten.
            if (Mathf.Abs(old.a - alpha) > 0.003f || Mathf.Abs(old.r - colour.r) > 0.003f || Mathf.Abs(old.b - colour.b) > 0.003f)
            {
                image.color = new Color(colour.r, colour.g, colour.b, alpha);
            }
        }

        // ------------------------------------------------------------------
        // Audio
        // ------------------------------------------------------------------

        private GameObject _audioRoot;
        /// <summary>
        /// Two looping sources for heartbeat and breath. A third non-looping source plays the
        /// exhale clip.
        /// </summary>
        private AudioSource _heartbeat;
        private AudioSource _breath;
        private AudioSource _oneShot;
        private AudioClip _exhaleClip;
        /// <summary>
        /// Player whose mixer group the sources are routed to; a different player object triggers
        /// re-routing.
        /// </summary>
        private Player _audioPlayer;
        private bool _audioPaused;

        private void UpdateAudio(Player player, float dt)
        {
            // Without a ZNet instance the game never counts as paused here.
            bool paused = ZNet.instance != null && Game.IsPaused();
            // Pause and resume are sent only on a change of state; the one-shot source is not
            // paused.
            if (paused != _audioPaused)
            {
                _audioPaused = paused;
                SetPaused(_heartbeat, paused);
                SetPaused(_breath, paused);
            }
            if (paused)
            {
                // The fades must not advance while the game is paused.
                return;
            }
            if (player == null)
            {
                Fade(_heartbeat, 0f, dt, 2f);
                Fade(_breath, 0f, dt, 2f);
                return;
            }
            EnsureAudio(player);

            // The regulated breath and the exhale only run while submerged with the helmet worn.
            bool regulating = BreathSystem.Submerged && BreathSystem.HelmetWorn;
            Fade(_heartbeat, ConfigManager.Heartbeat.Value ? _warning * ConfigManager.HeartbeatVolume.Value : 0f, dt, 2f);
            if (_heartbeat != null)
            {
                // Pitch rises with the warning, e.g. warning 0.5 gives pitch 1.2.
                _heartbeat.pitch = 1f + 0.4f * _warning;
            }
            // Breath fades at 1 per second, half the heartbeat's speed.
            Fade(_breath, ConfigManager.RegulatedBreath.Value && regulating ? ConfigManager.BreathVolume.Value : 0f, dt, 1f);
            if (regulating)
            {
                TrackExhale(dt);
            }
            else
            {
                // Resetting here makes the exhale timing start from the top of a cycle when
                // regulating resumes.
                _cycleTimer = 0f;
                _lastCycleTime = 0f;
            }
        }

        private void EnsureAudio(Player player)
        {
            // Sources and the exhale clip are created once per component and kept across players.
            if (_audioRoot == null)
            {
                _audioRoot = new GameObject("EternalAudio");
                _audioRoot.transform.SetParent(transform, false);
                _heartbeat = CreateSource(AssetLoader.Clip("Audio/heartbeat_muffled.wav"), true);
                _breath = CreateSource(AssetLoader.Clip("Audio/breath_regulated.wav"), true);
                // The exhale goes through PlayOneShot on this source.
                _oneShot = CreateSource(null, false);
                _oneShot.volume = 1f;
                _exhaleClip = AssetLoader.Clip("Audio/exhale_bubbles.wav");
            }
            if (player != _audioPlayer)
            {
                _audioPlayer = player;
                AudioMixerGroup group = FindSfxGroup(player);
                _heartbeat.outputAudioMixerGroup = group;
                _breath.outputAudioMixerGroup = group;
                _oneShot.outputAudioMixerGroup = group;
            }
        }

        // Spatial blend stays 0: these are always 2D on the player.
        private AudioSource CreateSource(AudioClip clip, bool loop)
        {
            // All sources sit on one audio root, so destroying that root removes all of them.
            AudioSource source = _audioRoot.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = loop;
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            source.volume = 0f;
            source.priority = 64;
            return source;
        }

        // Reads the mixer group off the player's water and drown effect prefabs, falling
        // back to the ambient mixer.
        private static AudioMixerGroup FindSfxGroup(Player player)
        {
            // Checks water effects before drown effects. The first prefab with an AudioSource that
            // has a mixer group wins.
            EffectList[] lists = { player.m_waterEffects, player.m_drownEffects };
            foreach (EffectList list in lists)
            {
                if (list?.m_effectPrefabs == null)
                {
                    continue;
                }
                foreach (EffectList.EffectData data in list.m_effectPrefabs)
                {
                    // The true argument includes inactive children in the search.
                    AudioSource source = data.m_prefab != null ? data.m_prefab.GetComponentInChildren<AudioSource>(true) : null;
                    if (source != null && source.outputAudioMixerGroup != null)
                    {
                        Log.Info("Effects", "sounds routed to mixer group " + source.outputAudioMixerGroup.name);
                        return source.outputAudioMixerGroup;
                    }
                }
            }
            Log.Warning("Effects", "no effects mixer group found on the player, using the ambient group");
            // Returns null when AudioMan is missing, leaving the sources on the default output.
            return AudioMan.instance != null ? AudioMan.instance.m_ambientMixer : null;
        }

        // Once the target and the volume are both silent the loop is stopped rather than
        // left rolling silently.
        private static void Fade(AudioSource source, float target, float dt, float speed)
        {
            // A source with no clip is a no-op, so missing audio files simply produce silence.
            if (source == null || source.clip == null)
            {
                return;
            }
            source.volume = Mathf.MoveTowards(source.volume, target, dt * speed);
            // Example: volume 0, target 0.5, speed 2 at 60 fps rises about 0.033 per frame and
            // reaches 0.5 in 0.25 s. Playback restarts from the clip's start.
            if (target > Silent && !source.isPlaying)
            {
                source.time = 0f;
                source.Play();
            }
            else if (target <= Silent && source.volume <= Silent && source.isPlaying)
            {
                source.Stop();
            }
        }

        private static void SetPaused(AudioSource source, bool paused)
        {
            if (source == null)
            {
                return;
            }
            if (paused)
            {
                source.Pause();
            }
            else
            {
                source.UnPause();
            }
        }

        private static void StopSource(AudioSource source)
        {
            if (source == null)
            {
                return;
            }
            source.Stop();
            // Looping sources drop to zero volume so the next Fade ramps up from silence. The
            // one-shot source keeps volume 1.
            if (source.loop)
            {
                source.volume = 0f;
            }
        }

        /// <summary>
        /// Cycle position seen on the previous frame, used to detect the moment the exhale mark is
        /// crossed.
        /// </summary>
        private float _lastCycleTime = 0f;
        private float _cycleTimer;

        private void TrackExhale(float dt)
        {
            float time;
            // Following the breath clip's playback time keeps the exhale in step with the audible
            // breathing. Otherwise a 6 s internal timer stands in.
            if (_breath != null && _breath.isPlaying)
            {
                time = _breath.time;
            }
            else
            {
                // Example: 5.99 + 0.02 wraps to 0.01.
                _cycleTimer = (_cycleTimer + dt) % BreathCycleSeconds;
                time = _cycleTimer;
            }
            if (time < _lastCycleTime)
            {
                _lastCycleTime = -1f; // the clip looped back to 0
            }
            // True on just the frame the position moves from below 2.9 to at or above it, e.g.
            // 2.88 then 2.91. It fires once per cycle.
            bool crossed = _lastCycleTime < ExhaleSeconds && time >= ExhaleSeconds;
            _lastCycleTime = time;

            // _lastCycleTime is already updated, so turning the option on mid-cycle causes no
            // catch-up burst.
            if (!crossed || !ConfigManager.ExhaleBubbles.Value)
            {
                return;
            }
            if (_bubbles != null)
            {
                // A burst of 12 independent of the emission rate, which may be zero.
                _bubbles.Emit(12);
            }
            if (_oneShot != null && _exhaleClip != null)
            {
                // One-shot volume is 0.8 × the configured breath volume, e.g. 0.5 gives 0.4.
                _oneShot.PlayOneShot(_exhaleClip, BubbleRiseSpeed * ConfigManager.BreathVolume.Value);
            }
        }

        // ------------------------------------------------------------------
        // Bubbles
        // ------------------------------------------------------------------

        private Player _bubblePlayer;
        private ParticleSystem _bubbles;

        private void UpdateBubbles(Player player)
        {
            // Emission stops but live particles finish their lifetime.
            if (player == null || !BreathSystem.Submerged)
            {
                SetBubbleRate(0f);
                return;
            }
            EnsureBubbles(player);
            if (_bubbles == null)
            {
                return;
            }
            ParticleSystem.MainModule main = _bubbles.main;
            // Lifetime is the depth above the eyes divided by 0.8, clamped to 0.25–2.5 s. Example:
            // depth 1.2 gives 1.5 s, about the time a bubble rising 0.6–1 per second takes to
            // reach the surface.
            main.startLifetime = Mathf.Clamp(BreathSystem.DepthAboveEyes / BubbleRiseSpeed, 0.25f, 2.5f);
            // Up to 14 bubbles per second at warning 1.
            SetBubbleRate(ConfigManager.WarningBubbles.Value ? 14f * _warning : 0f);
        }

        private void SetBubbleRate(float rate)
        {
            if (_bubbles == null)
            {
                return;
            }
            ParticleSystem.EmissionModule emission = _bubbles.emission;
            emission.rateOverTime = rate;
        }

        // The bubble system is parented to the head. Its material is built once and shared.
        private static Material s_bubbleMaterial;

        private void EnsureBubbles(Player player)
        {
            // Rebuilds only for a different player object or when no system exists yet.
            if (_bubbles != null && player == _bubblePlayer)
            {
                return;
            }
            _bubblePlayer = player;

            GameObject go = new GameObject("EternalBubbles");
            // Falls back to the player's root when the rig has no head transform.
            go.transform.SetParent(player.m_head != null ? player.m_head : player.transform, false);
            go.SetActive(false); // configure before the first simulated frame
            _bubbles = go.AddComponent<ParticleSystem>();

            ParticleSystem.MainModule main = _bubbles.main;
            main.loop = true;
            main.playOnAwake = false;
            main.startLifetime = 1.5f;
            main.startSpeed = 0.05f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.02f, 0.06f);
            main.startColor = new Color(0.85f, 0.95f, 1f, 0.8f);
            // World simulation space leaves bubbles behind as the head moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 96;

            ParticleSystem.EmissionModule emission = _bubbles.emission;
            emission.rateOverTime = 0f;

            ParticleSystem.ShapeModule shape = _bubbles.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.04f;

            ParticleSystem.VelocityOverLifetimeModule velocity = _bubbles.velocityOverLifetime;
            velocity.enabled = true;
            // World-space velocity makes bubbles rise along world up whatever way the head faces.
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(-0.06f, 0.06f);
            velocity.y = new ParticleSystem.MinMaxCurve(0.6f, 1f);
            velocity.z = new ParticleSystem.MinMaxCurve(-0.06f, 0.06f);

            ParticleSystem.NoiseModule noise = _bubbles.noise;
            noise.enabled = true;
            noise.strength = 0.12f;
            noise.frequency = 1.2f;

            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.sharedMaterial = BubbleMaterial(player);
            go.SetActive(true);
            // Play is needed because playOnAwake is off.
            _bubbles.Play();
        }

        // A clone of the player's breath particle material if there is one, otherwise the
        // first shader found of a short fallback list. Built once and shared.
        private static Material BubbleMaterial(Player player)
        {
            // The cached material is shared by every instance and player for the rest of the
            // session.
            if (s_bubbleMaterial != null)
            {
                return s_bubbleMaterial;
            }
            ParticleSystemRenderer server = player.m_breathParticles != null ? player.m_breathParticles.GetComponent<ParticleSystemRenderer>() : null;
            Material original = server != null ? server.sharedMaterial : null;
            if (original != null)
            {
                s_bubbleMaterial = new Material(original);
            }
            else
            {
                // Uses the first shader in the list that Shader.Find returns.
                s_bubbleMaterial = new Material(Shader.Find("Particles/Standard Unlit")
                    ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended")
                    ?? Shader.Find("Sprites/Default"));
            }
            s_bubbleMaterial.name = "eternal_bubble_mat";
            Sprite bubble = AssetLoader.Sprite("Effects/bubble.png");
            if (bubble != null)
            {
                // Without the bubble sprite the material keeps its existing main texture.
                s_bubbleMaterial.mainTexture = bubble.texture;
            }
            Log.Info("Effects", "bubble material uses shader " + s_bubbleMaterial.shader.name);
            return s_bubbleMaterial;
        }
    }
}
