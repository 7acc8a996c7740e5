// Stand-in for the Unity engine: JsonUtility (an object's public fields as JSON, through System.Text.Json; properties and
// [NonSerialized] fields are left out, as the engine leaves them out).
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private static JsonSerializerOptions Options(bool prettyPrint)
        {
            var resolver = new DefaultJsonTypeInfoResolver();
            resolver.Modifiers.Add(info =>
            {
                if (info.Kind != JsonTypeInfoKind.Object) return;
                for (int i = info.Properties.Count - 1; i >= 0; i--)
                {
                    // Only public fields get through here, so a private field marked
                    // [SerializeField] is left out, though Unity's JsonUtility writes it.
                    if (!(info.Properties[i].AttributeProvider is FieldInfo f) || f.IsDefined(typeof(NonSerializedAttribute)))
                        info.Properties.RemoveAt(i);
                }
            });
            return new JsonSerializerOptions
            {
                IncludeFields = true,
                WriteIndented = prettyPrint,
                TypeInfoResolver = resolver,
                NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals
            };
        }

        private static readonly JsonSerializerOptions s_compact = Options(false), s_pretty = Options(true);

        public static string ToJson(object obj, bool prettyPrint)
            => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? s_pretty : s_compact);

        public static T FromJson<T>(string json) => string.IsNullOrEmpty(json) ? default : JsonSerializer.Deserialize<T>(json, s_compact);
    }
}
