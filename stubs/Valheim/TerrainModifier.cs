// Stand-in for the game's own assemblies: TerrainModifier, a piece of a location that flattens or paints the ground
// under it when it appears. The ground is not reshaped here.
using UnityEngine;

public class TerrainModifier : MonoBehaviour
{
    public bool m_level;

    public float m_levelRadius = 2f;

    public bool m_smooth;

    public float m_smoothRadius = 2f;

    private bool m_applied;

    private void Awake()
    {
        m_applied = m_level || m_smooth;
    }
}
