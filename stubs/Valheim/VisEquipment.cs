// Stand-in for the game's own assemblies: VisEquipment (skeleton).
public class VisEquipment : UnityEngine.MonoBehaviour
{
}
