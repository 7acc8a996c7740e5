// Stand-in for the Unity engine: Component, Behaviour and MonoBehaviour (messages, coroutines, InvokeRepeating).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject?.transform;

        public override string name
        {
            get => m_gameObject != null ? m_gameObject.name : base.name;
            set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; }
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public Component GetComponent(string type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive) => gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type) => gameObject.GetComponentInParent(type);

        internal void DestroyComponent()
        {
            if (this is Transform)
            {
                Debug.LogError("Can't destroy Transform component of '" + name + "'.");
                return;
            }
            if (this is MonoBehaviour mb) mb.RunDestroyMessages();
            m_gameObject?.m_components.Remove(this);
            MarkDestroyed();
        }
    }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour mb && IsAlive(this)) mb.RefreshLive();
            }
        }

        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        internal bool m_live;       // OnEnable has run and OnDisable has not since
        internal bool m_started;
        internal bool m_destroyMessagesRun;

        // Awake once the object is active, then OnEnable/OnDisable as the enabled-and-active state changes.
        internal void RefreshLive()
        {
            if (m_destroyed || m_gameObject == null) return;
            bool active = m_gameObject.activeInHierarchy;
            if (active && !m_awoken)
            {
                m_awoken = true;
                EngineLoop.SendMessage(this, "Awake");
                if (m_destroyed) return;
            }
            bool shouldLive = m_awoken && active && enabled;
            if (shouldLive == m_live) return;
            m_live = shouldLive;
            if (shouldLive) EngineLoop.RegisterBehaviour(this);
            EngineLoop.SendMessage(this, shouldLive ? "OnEnable" : "OnDisable");
            if (!active) EngineLoop.StopCoroutinesOf(this, null);
        }

        internal void RunDestroyMessages()
        {
            if (m_destroyMessagesRun) return;
            m_destroyMessagesRun = true;
            if (m_live)
            {
                m_live = false;
                EngineLoop.SendMessage(this, "OnDisable");
            }
            EngineLoop.StopCoroutinesOf(this, null);
            EngineLoop.CancelInvokes(this, null);
            if (m_awoken) EngineLoop.SendMessage(this, "OnDestroy");
        }

        // ---- coroutines ----

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_gameObject == null || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return EngineLoop.StartCoroutine(this, routine);
        }

        // ---- Invoke ----

        public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineLoop.AddInvoke(this, methodName, time, repeatRate);
    }
}
