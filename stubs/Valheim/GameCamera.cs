// Stand-in for the game's own assemblies: GameCamera, the camera that follows the player. It keeps its distances
// and last pose, and gives the camera its field of view; nothing is rendered.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_distance = 4f;

    public float m_minDistance = 1f;

    public float m_maxDistance = 6f;

    public float m_maxDistanceBoat = 6f;

    public float m_minWaterDistance = 0.3f;

    public float m_zoomSens = 10f;

    public float m_fov = 60f;

    private Vector3 m_tmpPos;

    private Quaternion m_tmpRot;

    private float m_shakeIntensity;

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

    private void LateUpdate()
    {
        UpdateCamera(Time.unscaledDeltaTime);
    }

    // Sets the camera's field of view and follows the local player's eye at the set distance, without collision or smoothing.
    private void UpdateCamera(float dt)
    {
        UpdateMouseCapture();
        Camera camera = GetComponent<Camera>();
        if (camera != null) camera.fieldOfView = m_fov;
        Player player = Player.m_localPlayer;
        if (player == null || player.m_eye == null)
        {
            return;
        }
        m_distance = Mathf.Clamp(m_distance, m_minDistance, m_maxDistance);
        m_tmpRot = player.m_eye.rotation;
        m_tmpPos = player.m_eye.position - m_tmpRot * Vector3.forward * m_distance;
        transform.position = m_tmpPos;
        transform.rotation = m_tmpRot;
    }

    // The cursor is not captured: there is no window.
    private void UpdateMouseCapture()
    {
        m_shakeIntensity = Mathf.Max(0f, m_shakeIntensity - Time.unscaledDeltaTime);
    }

    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        if (Vector3.Distance(point, transform.position) <= range)
        {
            m_shakeIntensity = Mathf.Max(m_shakeIntensity, strength);
        }
    }
}
