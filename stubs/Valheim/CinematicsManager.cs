// Stand-in for the game's own assemblies: CinematicsManager, the player of the game's cinematics (the intro on the
// first start). A cinematic plays for its length; nothing is drawn.
using UnityEngine;

public class CinematicsManager : MonoBehaviour
{
    public enum CinematicType
    {
        None,
        Outro,
        Intro
    }

    public static CinematicsManager s_instance;

    public bool m_introOnStartup = true;

    public float m_length = 30f;

    private CinematicType m_playing;

    private float m_endTime;

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public bool IsPlaying()
    {
        return m_playing != CinematicType.None && Time.time < m_endTime;
    }

    public bool Play(CinematicType type, GameObject target)
    {
        m_playing = type;
        m_endTime = Time.time + m_length;
        return true;
    }
}
