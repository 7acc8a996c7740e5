// Stand-in for the game's own assemblies: PieceTable, the pieces a building tool (hammer, hoe, cultivator) can place.
using System.Collections.Generic;
using UnityEngine;

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();

    // the index of the piece the player has chosen from the build menu
    public int m_selectedPiece;
}
