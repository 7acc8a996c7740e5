// Stand-in for the Unity engine: Shader, Material, ShaderVariantCollection, MaterialPropertyBlock and UnityEngine.Rendering enums. A material keeps the properties and keywords set on it;
// nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Properties live per material, not per shader; each integer-ID overload turns its ID back
    /// into a name through the list PropertyToID fills, so an ID and its name reach the same entry.
    /// </summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_byName = new Dictionary<string, Shader>();
        private static readonly List<string> s_ids = new List<string>();

        // The shader stand-in has no property table of its own; materials keep what is set on them.
        private readonly List<string> _propNames = new List<string>();
        private readonly List<ShaderPropertyType> _propTypes = new List<ShaderPropertyType>();

        /// <summary>
        /// Always true here; Unity reports whether the current graphics device can run the shader.
        /// </summary>
        public bool isSupported => true;

        public int GetPropertyCount() => _propNames.Count;
        public string GetPropertyName(int propertyIndex) => _propNames[propertyIndex];
        public ShaderPropertyType GetPropertyType(int propertyIndex) => _propTypes[propertyIndex];

        // Every name asked for gives one shared shader object of that name.
        public static Shader Find(string name)
        {
            // Unity returns null for a name no shader has; here only a null or empty name does.
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_byName.TryGetValue(name, out Shader s) || s == null) s_byName[name] = s = new Shader { name = name };
            return s;
        }

        public static int PropertyToID(string name)
        {
            int i = s_ids.IndexOf(name);
            if (i < 0) { s_ids.Add(name); i = s_ids.Count - 1; }
            return i;
        }

        internal static string NameOf(int id) => id >= 0 && id < s_ids.Count ? s_ids[id] : "";
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            if (source == null) return;
            shader = source.shader;
            renderQueue = source.renderQueue;
            name = source.name;
            foreach (KeyValuePair<string, object> p in source._props) _props[p.Key] = p.Value;
            _keywords.UnionWith(source._keywords);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset
        {
            get => _props.TryGetValue("_MainTex_ST_Offset", out object v) ? (Vector2)v : Vector2.zero;
            set => _props["_MainTex_ST_Offset"] = value;
        }

        /// <summary>
        /// Asks what was set on this material, whereas Unity asks the shader.
        /// </summary>
        public bool HasProperty(string name) => _props.ContainsKey(name);
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));

        public void SetColor(string name, Color value) => _props[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public Color GetColor(string name) => _props.TryGetValue(name, out object v) && v is Color c ? c : new Color(0f, 0f, 0f, 0f);
        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));
        public Vector4 GetVector(string name)
        {
            if (!_props.TryGetValue(name, out object v)) return Vector4.zero;
            if (v is Color c) return new Vector4(c.r, c.g, c.b, c.a);
            return v is Vector4 x ? x : Vector4.zero;
        }
        public void SetFloat(string name, float value) => _props[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);
        public float GetFloat(string name) => _props.TryGetValue(name, out object v) ? v is float f ? f : v is int i ? i : 0f : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.NameOf(nameID));
        public void SetInt(string name, int value) => _props[name] = (float)value;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetTexture(string name, Texture value) => _props[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.NameOf(nameID), value);
        public Texture GetTexture(string name) => _props.TryGetValue(name, out object v) ? v as Texture : null;
        public Texture GetTexture(int nameID) => GetTexture(Shader.NameOf(nameID));
        public string[] GetTexturePropertyNames() => _props.Where(p => p.Value is Texture || p.Value == null).Select(p => p.Key).ToArray();
        public void SetOverrideTag(string tag, string val) => _props["tag:" + tag] = val;

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
    }

    public sealed class ShaderVariantCollection : Object
    {
        public struct ShaderVariant
        {
            public Shader shader;
            public PassType passType;

            /// <summary>
            /// The keywords are dropped here, unlike Unity, so variants that differ only in
            /// keywords count as one in Add.
            /// </summary>
            public ShaderVariant(Shader shader, PassType passType, params string[] keywords) { this.shader = shader; this.passType = passType; }
        }

        private readonly List<ShaderVariant> _variants = new List<ShaderVariant>();

        public int shaderCount
        {
            get { var shaders = new HashSet<Shader>(); foreach (ShaderVariant v in _variants) shaders.Add(v.shader); return shaders.Count; }
        }

        public bool Add(ShaderVariant variant)
        {
            if (variant.shader == null || _variants.Contains(variant)) return false;
            _variants.Add(variant);
            return true;
        }

        /// <summary>
        /// Does nothing; Unity compiles the collected variants here.
        /// </summary>
        public void WarmUp() { }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void SetColor(string name, Color value) => values[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Vulkan = 21 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum PassType { Normal = 0, Vertex = 1, VertexLM = 2, ForwardBase = 4, ForwardAdd = 5, ShadowCaster = 8, Meta = 11, MotionVectors = 12, ScriptableRenderPipeline = 13, ScriptableRenderPipelineDefaultUnlit = 14 }
    public enum CopyTextureSupport { None = 0, Basic = 1, Copy3D = 2, DifferentTypes = 4, TextureToRT = 8, RTToTexture = 16 }
}
