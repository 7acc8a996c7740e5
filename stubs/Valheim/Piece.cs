// Stand-in for the game's own assemblies: Piece, a building piece: what it costs, where it may stand, who built it.
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc,
        Crafting,
        BuildingWorkbench,
        BuildingStonecutter,
        Furniture
    }

    [System.Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        // Quality 1 (or a new build) costs m_amount; each level above it costs m_amountPerLevel.
        public int GetAmount(int qualityLevel)
        {
            if (qualityLevel <= 1)
            {
                return m_amount;
            }
            return (qualityLevel - 1) * m_amountPerLevel;
        }
    }

    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";

    public string m_description = "";

    public Sprite m_icon;

    public PieceCategory m_category;

    public Requirement[] m_resources = new Requirement[0];

    public CraftingStation m_craftingStation;

    public bool m_enabled = true;

    public bool m_canBeRemoved = true;

    public bool m_groundOnly;

    public bool m_cultivatedGroundOnly;

    public bool m_allowedInDungeons;

    public Heightmap.Biome m_onlyInBiome;

    private ZNetView m_nview;

    private void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
    }

    private void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            if (piece != null && Vector3.Distance(p, piece.transform.position) < radius)
            {
                pieces.Add(piece);
            }
        }
    }

    public long GetCreator()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return 0L;
        }
        return m_nview.GetZDO().GetLong("creator", 0L);
    }

    public bool IsPlacedByPlayer()
    {
        return GetCreator() != 0L;
    }

    // What a removed piece gives back is a game rule; nothing is dropped here.
    public void DropResources()
    {
        if (m_resources == null)
        {
            m_resources = new Requirement[0];
        }
    }
}
