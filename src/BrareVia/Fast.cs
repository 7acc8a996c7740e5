using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace BrareVia
{
    // Repeated reflection lookups, cached once. AccessTools.Field walks the type and filters every field
    // on every call; here each type and name is looked up only the first time.
    internal static class Fast
    {
        /// <summary>
        /// Type plus ordinal name. Equals and GetHashCode must agree for both the dictionary and
        /// the missing set.
        /// </summary>
        private struct Key : IEquatable<Key>
        {
            public readonly Type Type;
            public readonly string Name;
            public Key(Type t, string n) { Type = t; Name = n; }
            public bool Equals(Key o) { return Type == o.Type && string.Equals(Name, o.Name, StringComparison.Ordinal); }
            public override bool Equals(object o) { return o is Key k && Equals(k); }
            public override int GetHashCode() { return (Type != null ? Type.GetHashCode() : 0) * 397 ^ (Name != null ? Name.GetHashCode() : 0); }
        }

        private static readonly Dictionary<Key, FieldInfo> _fields = new Dictionary<Key, FieldInfo>();
        /// <summary>
        /// Failed lookups are cached too, so a field that does not exist is never searched for
        /// again. Neither cache is ever cleared.
        /// </summary>
        private static readonly HashSet<Key> _missing = new HashSet<Key>();

        private static FieldInfo Find(Type type, string name)
        {
            var key = new Key(type, name);
            if (_fields.TryGetValue(key, out var f)) return f;
            if (_missing.Contains(key)) return null;
            f = AccessTools.Field(type, name);
            if (f != null) _fields[key] = f; else _missing.Add(key);
            return f;
        }

        // patch-time filter: does the first parameter exist and is it an ItemDrop.ItemData?
        public static bool FirstParamIsItem(MethodBase m)
        {
            try
            {
                var p = m.GetParameters();
                // Exact type match only. A parameter of a derived or base type returns false.
                return p.Length > 0 && p[0].ParameterType == typeof(ItemDrop.ItemData);
            }
            catch { return false; }
        }

        // instance field by runtime type (private game fields included), default when the field is missing
        // or its value is not T. Same results as AccessTools.Field(...).GetValue, without the rescan.
        public static T Field<T>(object obj, string name)
        {
            if (obj == null) return default(T);
            try
            {
                // Keyed by runtime type, so each subclass gets its own entry even for the same
                // field name.
                var f = Find(obj.GetType(), name);
                if (f == null) return default(T);
                object v = f.GetValue(obj);
                // A null value or a value of another type comes back as default(T), just like a
                // missing field.
                return v is T ? (T)v : default(T);
            }
            catch { return default(T); }
        }
    }
}
