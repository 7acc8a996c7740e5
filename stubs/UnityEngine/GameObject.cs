// Stand-in for the Unity engine: GameObject (components, active state, tag and layer, Find, CreatePrimitive).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private Transform m_transform;
        private bool m_activeSelf = true;
        private string m_tag = "Untagged";
        internal bool m_dontDestroyOnLoad;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_transform = new Transform();
            Attach(m_transform);
            foreach (Type t in components) AddComponent(t);
        }

        private GameObject(string name, Transform transform)
        {
            this.name = name;
            m_transform = transform;
            Attach(transform);
        }

        private void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
        }

        public Transform transform => m_transform;

        public GameObject gameObject => this;

        /// <summary>
        /// Any int is stored here, while Unity rejects a layer outside 0 to 31 with a logged error.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// Any string is accepted, and null becomes Untagged; Unity throws when the tag is not
        /// defined in the project's tag list.
        /// </summary>
        public string tag { get => m_tag; set => m_tag = value ?? "Untagged"; }

        public Scene scene => m_destroyed ? default : (m_transform.root.gameObject.m_dontDestroyOnLoad ? SceneManager.s_dontDestroyScene : SceneManager.GetActiveScene());

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_transform; t != null; t = t.parent)
                    if (!t.gameObject.m_activeSelf) return false;
                return !m_destroyed;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            RefreshActivation(this);
        }

        // Runs Awake/OnEnable/OnDisable for every behaviour below root whose active-and-enabled state changed.
        internal static void RefreshActivation(GameObject root)
        {
            if (!IsAlive(root)) return;
            foreach (Component c in root.m_components.ToArray())
                if (c is MonoBehaviour mb) mb.RefreshLive();
            foreach (Transform child in root.m_transform.ChildrenSnapshot())
                RefreshActivation(child.gameObject);
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent asking for invalid type " + componentType);
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_transform is RectTransform)) ReplaceTransform(new RectTransform());
                return m_transform;
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes<RequireComponent>(true))
                foreach (Type t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (t != null && GetComponent(t) == null) AddComponent(t);

            // A second component of the same type is always added, because
            // DisallowMultipleComponent is not checked; Unity refuses a second component of a type
            // marked with that attribute.
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (c is MonoBehaviour mb) mb.RefreshLive();
            (c as Canvas)?.Drive();
            return c;
        }

        private void ReplaceTransform(Transform replacement)
        {
            Transform old = m_transform;
            replacement.TakeOver(old);
            m_components[m_components.IndexOf(old)] = replacement;
            replacement.m_gameObject = this;
            m_transform = replacement;
            old.MarkDestroyed();
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
                if (c is T t && !c.m_destroyed) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
                if (type.IsInstanceOfType(c) && !c.m_destroyed) return c;
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in m_components)
                if (!c.m_destroyed && (c.GetType().Name == type || c.GetType().FullName == type)) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_components)
                if (c is T t && !c.m_destroyed) results.Add(t);
        }

        private void CollectInChildren<T>(bool includeInactive, List<T> results, Type type, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_components)
            {
                if (c.m_destroyed || !(c is T t) || (type != null && !type.IsInstanceOfType(c))) continue;
                results.Add(t);
                if (firstOnly) return;
            }
            foreach (Transform child in m_transform.ChildrenSnapshot())
            {
                child.gameObject.CollectInChildren(includeInactive, results, type, firstOnly);
                if (firstOnly && results.Count > 0) return;
            }
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(includeInactive, list, null, true);
            return list.Count > 0 ? list[0] : default;
        }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            var list = new List<Component>();
            CollectInChildren(includeInactive, list, type, true);
            return list.Count > 0 ? list[0] : null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(includeInactive, list, null, false);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectInChildren(includeInactive, results, null, false);
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var list = new List<Component>();
            CollectInChildren(includeInactive, list, type, false);
            return list.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public Component GetComponentInParent(Type type)
        {
            for (Transform t = m_transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                Component found = t.gameObject.GetComponent(type);
                if (found != null) return found;
            }
            return null;
        }

        // ---- messages ----

        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            foreach (Component c in m_components.ToArray())
                if (c is MonoBehaviour mb && !mb.m_destroyed)
                    received |= EngineLoop.TrySendMessage(mb, methodName, value);
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        // ---- finding and making ----

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string path = name.TrimStart('/');
            foreach (GameObject go in LiveOf<GameObject>(typeof(GameObject), false))
            {
                if (name.StartsWith("/") && go.m_transform.parent != null) continue;
                if (path.IndexOf('/') < 0)
                {
                    if (go.name == path) return go;
                }
                else if (go.m_transform.parent == null)
                {
                    int slash = path.IndexOf('/');
                    if (go.name != path.Substring(0, slash)) continue;
                    Transform t = go.m_transform.Find(path.Substring(slash + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // MeshFilter and MeshRenderer are added only when types of those names exist in this
            // assembly, and no mesh or material is set. Unity's primitive comes with its built-in
            // mesh and default material.
            foreach (string typeName in new[] { "UnityEngine.MeshFilter", "UnityEngine.MeshRenderer" })
            {
                Type t = typeof(GameObject).Assembly.GetType(typeName);
                if (t != null) go.AddComponent(t);
            }
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Plane:
                case PrimitiveType.Quad: go.AddComponent<MeshCollider>(); break;
                // Cylinder falls to this default case and gets a BoxCollider; Unity gives its
                // cylinder primitive a CapsuleCollider.
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        // ---- destroy and clone (used by Object) ----

        internal void DestroyGameObject()
        {
            if (m_destroyed) return;
            foreach (Transform child in m_transform.ChildrenSnapshot())
                child.gameObject.DestroyGameObject();
            foreach (Component c in m_components.ToArray())
                if (c is MonoBehaviour mb) mb.RunDestroyMessages();
            m_transform.DetachFromParent();
            foreach (Component c in m_components) c.MarkDestroyed();
            MarkDestroyed();
        }

        // Copies the hierarchy below source without running any message; map gets original -> copy for every object.
        internal static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            Transform t = source.m_transform is RectTransform ? new RectTransform() : new Transform();
            var copy = new GameObject(source.name, t);
            t.CopyLocalFrom(source.m_transform);
            copy.m_activeSelf = source.m_activeSelf;
            copy.m_tag = source.m_tag;
            copy.layer = source.layer;
            map[source] = copy;
            map[source.m_transform] = t;
            foreach (Component c in source.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(cc);
                if (c is Behaviour b) ((Behaviour)cc).m_enabled = b.m_enabled;
                map[c] = cc;
            }
            foreach (Transform child in source.m_transform.ChildrenSnapshot())
            {
                GameObject childCopy = CloneHierarchy(child.gameObject, map);
                childCopy.m_transform.AttachTo(t);
            }
            return copy;
        }
    }
}
