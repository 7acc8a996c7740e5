// Stand-in for the game's own assemblies: TerrainOp, one change to the ground (level, raise, smooth, paint) and its settings.
using System;
using UnityEngine;

public class TerrainOp : MonoBehaviour
{
    public enum PaintType
    {
        Dirt,
        Cultivate,
        Paved,
        Reset
    }

    [Serializable]
    public class Settings
    {
        public bool m_level;
        public float m_levelRadius = 2f;
        public float m_levelOffset;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public float m_smoothPower = 3f;
        public bool m_paintCleared = true;
        public bool m_paintHeightCheck;
        public PaintType m_paintType;
        public float m_paintRadius = 2f;
        public bool m_square = true;
    }

    public Settings m_settings = new Settings();
}
