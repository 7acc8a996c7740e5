// Stand-in for the Unity engine: UnityEngine.SceneManagement (one loaded scene, plus the scene of objects kept by DontDestroyOnLoad).
using System;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// One fixed scene is always the active one; unlike Unity, no scene is loaded, unloaded or
    /// switched.
    /// </summary>
    public struct Scene : IEquatable<Scene>
    {
        private readonly int m_handle;
        private readonly string m_name;

        internal Scene(int handle, string name)
        {
            m_handle = handle;
            m_name = name;
        }

        public string name => m_name;

        public bool IsValid() => m_handle != 0;

        public static bool operator ==(Scene a, Scene b) => a.m_handle == b.m_handle;
        public static bool operator !=(Scene a, Scene b) => a.m_handle != b.m_handle;

        public bool Equals(Scene other) => m_handle == other.m_handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => m_handle;
    }

    public static class SceneManager
    {
        private static readonly Scene s_main = new Scene(1, "main");
        internal static readonly Scene s_dontDestroyScene = new Scene(2, "DontDestroyOnLoad");

        internal static Scene GetActiveScene() => s_main;
    }
}
