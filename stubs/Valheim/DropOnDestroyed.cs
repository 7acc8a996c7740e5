// Stand-in for the game's own assemblies: DropOnDestroyed, what an object drops when it is destroyed.
using UnityEngine;

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}
