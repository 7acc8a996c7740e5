// Stand-in for the Unity engine: UnityEngine.Object (names, ids, the registry of live objects, Destroy, Instantiate, Find*)
// and the engine's null rule: a destroyed object compares equal to null and converts to false.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates UnityEngine.Object in a single process: each object gets an increasing id and joins
    /// a shared live list, destruction only flags it, finding filters that list, and instantiation
    /// copies fields by reflection.
    /// </summary>
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        private static int s_nextId;
        internal static readonly List<Object> s_live = new List<Object>();
        private static int s_deadInList;

        private string m_name = "";
        private int m_instanceId;
        internal bool m_destroyed;

        public HideFlags hideFlags { get; set; }

        public Object()
        {
            Register();
        }

        private void Register()
        {
            lock (s_live)
            {
                m_instanceId = ++s_nextId;
                m_destroyed = false;
                s_live.Add(this);
            }
        }

        public virtual string name { get => m_name; set => m_name = value ?? ""; }

        public int GetInstanceID() => m_instanceId;

        public override int GetHashCode() => m_instanceId;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);

        public override string ToString() => IsAlive(this) ? name + " (" + GetType().FullName + ")" : "null";

        internal static bool IsAlive(Object o) => (object)o != null && !o.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aa = IsAlive(a), ba = IsAlive(b);
            if (!aa || !ba) return aa == ba;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => IsAlive(o);

        // ---- destruction ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            // A zero delay destroys the object at once here, so it already reads as null on the
            // next line, whereas Unity defers Destroy until the end of the current frame.
            if (t > 0f) { EngineLoop.ScheduleDestroy(obj, Time.time + t); return; }
            DestroyNow(obj);
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj, 0f);

        internal static void DestroyNow(Object obj)
        {
            if (!IsAlive(obj)) return;
            if (obj is GameObject go) go.DestroyGameObject();
            else if (obj is Component c) c.DestroyComponent();
            else obj.MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            if (m_destroyed) return;
            m_destroyed = true;
            lock (s_live)
            {
                s_deadInList++;
                if (s_deadInList > 256 && s_deadInList > s_live.Count / 2)
                {
                    s_live.RemoveAll(o => o.m_destroyed);
                    s_deadInList = 0;
                }
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // Unity honours only a root GameObject and logs a warning otherwise; here a child or
            // its component marks the root of its hierarchy instead.
            if (go != null) go.transform.root.gameObject.m_dontDestroyOnLoad = true;
        }

        // ---- finding ----

        internal static List<T> LiveOf<T>(Type type, bool includeInactive) where T : class
        {
            var result = new List<T>();
            Object[] all;
            lock (s_live) all = s_live.ToArray();
            foreach (Object o in all)
            {
                if (o.m_destroyed || !type.IsInstanceOfType(o)) continue;
                if (!includeInactive)
                {
                    if (o is Component c && (c.gameObject == null || !c.gameObject.activeInHierarchy)) continue;
                    if (o is GameObject g && !g.activeInHierarchy) continue;
                }
                result.Add(o as T);
            }
            return result;
        }

        /// <summary>
        /// The sort mode is ignored: objects come back in creation order, which is also ascending
        /// id order here, whereas Unity sorts by id only when asked for InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => LiveOf<T>(typeof(T), false).ToArray();

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => LiveOf<T>(typeof(T), findObjectsInactive == FindObjectsInactive.Include).ToArray();

        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => LiveOf<Object>(type, false).ToArray();

        public static Object FindFirstObjectByType(Type type)
        {
            List<Object> all = LiveOf<Object>(type, false);
            return all.Count > 0 ? all[0] : null;
        }

        // ---- instantiation ----

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, false, null, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)CloneObject(original, parent, worldPositionStays, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)CloneObject(original, null, true, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)CloneObject(original, parent, true, position, rotation);

        private static Object CloneObject(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                // A plain object's copy is a shallow copy of every field and keeps the same name,
                // whereas Unity copies only serialized data and appends (Clone) to the name.
                Object copy = (Object)original.MemberwiseClone();
                copy.Register();
                copy.OnCloned(original);
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            GameObject clone = GameObject.CloneHierarchy(sourceGo, map);
            clone.name = sourceGo.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Value is Component target && !(target is Transform)) CopyFields(pair.Key, target, map);

            Transform t = clone.transform;
            if (parent != null) t.SetParent(parent, worldPositionStays);
            if (position.HasValue) t.position = position.Value;
            if (rotation.HasValue) t.rotation = rotation.Value;
            GameObject.RefreshActivation(clone);
            return original is GameObject ? clone : map[original];
        }

        // Called on a plain (non-GameObject) copy made by Instantiate, so a type with inner lists can give the copy its own.
        internal virtual void OnCloned(Object original) { }

        private static readonly Dictionary<Type, List<FieldInfo>> s_copyFields = new Dictionary<Type, List<FieldInfo>>();

        // Copies the fields the engine would save with an object (public or [SerializeField], not [NonSerialized]; every field of the
        // engine's own components); references to objects inside the copied hierarchy point at their copies, an event gets a
        // fresh instance with no runtime listeners, and a [Serializable] class the engine saves inline is copied, not shared.
        private static void CopyFields(object source, object target, Dictionary<Object, Object> map, int depth = 0)
        {
            foreach (FieldInfo f in CopyableFields(source.GetType()))
                f.SetValue(target, CopyValue(f.GetValue(source), map, depth));
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            Type type = value.GetType();
            if (value is Array arr)
            {
                var copy = (Array)arr.Clone();
                if (!type.GetElementType().IsValueType)
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(arr.GetValue(i), map, depth), i);
                return copy;
            }
            // An event comes back empty, so listeners set in the editor are lost too, whereas
            // Unity's copy keeps its persistent listeners.
            if (IsEvent(type)) return Activator.CreateInstance(type, true);
            if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (object item in list) copy.Add(CopyValue(item, map, depth));
                return copy;
            }
            // the engine saves such classes inline down to a depth of 10
            if (depth < 10 && type.IsClass && type != typeof(string) && type.IsDefined(typeof(SerializableAttribute), false))
            {
                object copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(type, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
                CopyFields(value, copy, map, depth + 1);
                return copy;
            }
            return value;
        }

        private static bool IsEvent(Type type)
        {
            for (Type t = type; t != null; t = t.BaseType)
                if (t.Namespace == "UnityEngine.Events") return true;
            return false;
        }

        private static List<FieldInfo> CopyableFields(Type type)
        {
            lock (s_copyFields)
            {
                if (s_copyFields.TryGetValue(type, out List<FieldInfo> fields)) return fields;
                fields = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                {
                    // the engine's own components keep all their state
                    bool engineType = t.Assembly == typeof(Object).Assembly && t.Namespace != null
                        && (t.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal) || t.Namespace == "TMPro");
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute))) continue;
                        if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null && !engineType) continue;
                        Type ft = f.FieldType;
                        if (ft.IsGenericType && (ft.GetGenericTypeDefinition() == typeof(Dictionary<,>) || ft.GetGenericTypeDefinition() == typeof(HashSet<>))) continue;
                        if (typeof(Delegate).IsAssignableFrom(ft)) continue;
                        fields.Add(f);
                    }
                }
                s_copyFields[type] = fields;
                return fields;
            }
        }
    }

    public class ScriptableObject : Object
    {
        // Made as the engine makes one: Awake, then OnEnable.
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)Activator.CreateInstance(typeof(T), true);
            foreach (string message in new[] { "Awake", "OnEnable" })
            {
                MethodInfo m = EngineLoop.FindMethod(typeof(T), message);
                if (m != null && m.GetParameters().Length == 0) EngineLoop.Call(so, m);
            }
            return so;
        }
    }
}
