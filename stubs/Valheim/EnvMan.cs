// Stand-in for the game's own assemblies: EnvMan, day length and the forced environment (weather). No sky or weather is drawn.
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1200L;

    private string m_forceEnv = "";

    public virtual void Awake()
    {
        instance = this;
    }

    public virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public virtual void Update()
    {
    }

    public int GetDay(double time)
    {
        return (int)(time / m_dayLengthSec);
    }

    public void SetForceEnvironment(string env)
    {
        m_forceEnv = env;
    }
}
