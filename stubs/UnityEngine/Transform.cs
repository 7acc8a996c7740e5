// Stand-in for the Unity engine: Transform and RectTransform (skeleton).
namespace UnityEngine
{
    public class Transform : Component { }
    public sealed class RectTransform : Transform { }
}
