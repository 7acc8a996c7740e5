// Stand-in for the game's own assemblies: StationExtension, an upgrade placed next to a crafting station.
using UnityEngine;

public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
}
