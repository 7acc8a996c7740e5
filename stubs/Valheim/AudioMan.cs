// Stand-in for the game's own assemblies: AudioMan, the game's audio manager and its mixer groups. Nothing is heard.
using UnityEngine;
using UnityEngine.Audio;

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;

    public AudioMixerGroup m_ambientMixer;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}
