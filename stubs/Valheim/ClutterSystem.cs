// Stand-in for the game's own assemblies: ClutterSystem, the grass and small plants drawn near the camera, and how far.
using UnityEngine;

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    public float m_distance = 40f;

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
