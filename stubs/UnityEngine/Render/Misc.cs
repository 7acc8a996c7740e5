// Stand-in for the Unity engine: Light, Animator, AudioSource, AudioClip, AudioMixerGroup, QualitySettings, RenderSettings.
// They keep the values set on them; nothing is lit, animated or heard.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    /// <summary>
    /// Animator keeps each parameter in two dictionaries keyed by name. The first setter called
    /// fixes the parameter's type, and the value is stored as a float, so bools read back as 0 or 1
    /// and integers pass through a float.
    /// </summary>
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public sealed class Light : Behaviour
    {
        [SerializeField] private LightType m_type = LightType.Point;
        [SerializeField] private Color m_color = new Color(1f, 1f, 1f, 1f);
        [SerializeField] private float m_intensity = 1f;
        [SerializeField] private float m_range = 10f;
        [SerializeField] private LightShadows m_shadows;

        public LightType type { get => m_type; set => m_type = value; }
        public Color color { get => m_color; set => m_color = value; }
        public float intensity { get => m_intensity; set => m_intensity = value; }
        public float range { get => m_range; set => m_range = value; }
        public LightShadows shadows { get => m_shadows; set => m_shadows = value; }
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    public class AnimationClip : Object { }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
    }

    public class Animator : Behaviour
    {
        // Parameter values by name, as they were set.
        private readonly Dictionary<string, AnimatorControllerParameter> _params = new Dictionary<string, AnimatorControllerParameter>();
        private readonly Dictionary<string, float> _values = new Dictionary<string, float>();

        [SerializeField] private float m_speed = 1f;
        [SerializeField] private bool m_applyRootMotion = true;

        public float speed { get => m_speed; set => m_speed = value; }
        public bool applyRootMotion { get => m_applyRootMotion; set => m_applyRootMotion = value; }
        /// <summary>
        /// Always one layer, named Base Layer, whereas Unity counts the controller's layers.
        /// </summary>
        public int layerCount => 1;

        /// <summary>
        /// Lists only the names set so far, not the controller's parameters as Unity does.
        /// </summary>
        public AnimatorControllerParameter[] parameters => new List<AnimatorControllerParameter>(_params.Values).ToArray();

        public string GetLayerName(int layerIndex) => layerIndex == 0 ? "Base Layer" : "";
        /// <summary>
        /// Always empty; no clip ever plays here.
        /// </summary>
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];

        private void Set(string name, AnimatorControllerParameterType type, float value)
        {
            if (!_params.ContainsKey(name)) _params[name] = new AnimatorControllerParameter { name = name, type = type };
            _values[name] = value;
        }

        private float Get(string name) => _values.TryGetValue(name, out float v) ? v : 0f;

        public void SetFloat(string name, float value) => Set(name, AnimatorControllerParameterType.Float, value);
        public void SetInteger(string name, int value) => Set(name, AnimatorControllerParameterType.Int, value);
        public void SetBool(string name, bool value) => Set(name, AnimatorControllerParameterType.Bool, value ? 1f : 0f);
        /// <summary>
        /// The trigger stays set until ResetTrigger, since no transition consumes it as in Unity.
        /// </summary>
        public void SetTrigger(string name) => Set(name, AnimatorControllerParameterType.Trigger, 1f);
        public void ResetTrigger(string name) => Set(name, AnimatorControllerParameterType.Trigger, 0f);
        public float GetFloat(string name) => Get(name);
        public int GetInteger(string name) => (int)Get(name);
        public bool GetBool(string name) => Get(name) != 0f;
    }

    public sealed class AudioClip : Object
    {
        private float[] _data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                _data = new float[Math.Max(0, lengthSamples * channels)]
            };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            int start = offsetSamples * channels;
            Array.Copy(data, 0, _data, start, Math.Max(0, Math.Min(data.Length, _data.Length - start)));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        [SerializeField] private AudioClip m_clip;
        [SerializeField] private float m_volume = 1f;
        [SerializeField] private float m_pitch = 1f;
        [SerializeField] private bool m_loop;
        [SerializeField] private bool m_playOnAwake = true;
        [SerializeField] private float m_spatialBlend;
        [SerializeField] private int m_priority = 128;
        [SerializeField] private AudioMixerGroup m_outputAudioMixerGroup;
        private bool _playing, _paused;

        public AudioClip clip { get => m_clip; set => m_clip = value; }
        public float volume { get => m_volume; set => m_volume = Math.Clamp(value, 0f, 1f); }
        public float pitch { get => m_pitch; set => m_pitch = value; }
        public bool loop { get => m_loop; set => m_loop = value; }
        public bool playOnAwake { get => m_playOnAwake; set => m_playOnAwake = value; }
        public float spatialBlend { get => m_spatialBlend; set => m_spatialBlend = Math.Clamp(value, 0f, 1f); }
        public int priority { get => m_priority; set => m_priority = value; }
        public AudioMixerGroup outputAudioMixerGroup { get => m_outputAudioMixerGroup; set => m_outputAudioMixerGroup = value; }
        public float time { get; set; }
        /// <summary>
        /// Stays true after Play until Stop or Pause, as no playback time passes and the clip never
        /// ends.
        /// </summary>
        public bool isPlaying => _playing && !_paused;

        public void Play() { _playing = m_clip != null; _paused = false; time = 0f; }
        public void Stop() { _playing = false; _paused = false; }
        public void Pause() => _paused = true;
        public void UnPause() => _paused = false;
        public void PlayOneShot(AudioClip clip, float volumeScale) { }

        /// <summary>
        /// Does nothing; Unity creates a temporary object that plays the clip and then destroys
        /// itself.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }
    }

    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
        public static float shadowDistance { get; set; } = 150f;
        public static int vSyncCount { get; set; } = 1;
        public static bool streamingMipmapsActive { get; set; }
        public static float streamingMipmapsMemoryBudget { get; set; } = 512f;
        public static int asyncUploadBufferSize { get; set; } = 4;
        public static bool asyncUploadPersistentBuffer { get; set; }
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static float fogDensity { get; set; } = 0.01f;
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
