// Stand-in for the Unity engine: UnityEngine.Object, Component, Behaviour, MonoBehaviour (skeleton; filled in by the engine stand-in).
namespace UnityEngine
{
    public class Object { public string name { get; set; } }
    public class Component : Object { }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public class ScriptableObject : Object { }
}
