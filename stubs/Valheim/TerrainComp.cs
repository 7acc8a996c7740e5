// Stand-in for the game's own assemblies: TerrainComp, the record of ground changes in one zone. Operations are
// counted and the last one kept; the ground itself is not reshaped.
using System.Collections.Generic;
using UnityEngine;

public class TerrainComp : MonoBehaviour
{
    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();

    public float m_size = 64f;

    public int m_operations;

    public TerrainOp.Settings m_lastOperation;

    public Vector3 m_lastOperationPoint;

    private void Awake()
    {
        s_instances.Add(this);
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    public static TerrainComp FindTerrainCompiler(Vector3 pos)
    {
        foreach (TerrainComp comp in s_instances)
        {
            Vector3 p = comp.transform.position;
            if (Mathf.Abs(pos.x - p.x) <= comp.m_size * 0.5f && Mathf.Abs(pos.z - p.z) <= comp.m_size * 0.5f)
            {
                return comp;
            }
        }
        return null;
    }

    public void ApplyOperation(TerrainOp modifier)
    {
        DoOperation(modifier.transform.position, modifier.m_settings);
    }

    public void DoOperation(Vector3 pos, TerrainOp.Settings modifier)
    {
        m_lastOperationPoint = pos;
        m_lastOperation = modifier;
        m_operations++;
    }
}
