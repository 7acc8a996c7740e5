// Stand-in for the Unity engine: GameObject (skeleton).
namespace UnityEngine
{
    public sealed class GameObject : Object { }
}
