// Stand-in for the Unity engine: Camera (holds its settings; projects points with a plain perspective onto the fixed Screen;
// renders nothing). Camera.main is the first enabled camera on an active object tagged "MainCamera".
namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public sealed class Camera : Behaviour
    {
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public RenderTexture targetTexture { get; set; }

        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (c.enabled && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        private float Focal => Screen.height * 0.5f / (float)System.Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        // Screen pixels (origin lower left) and, in z, the distance in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            if (local.z == 0f) return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            float f = Focal;
            return new Vector3(Screen.width * 0.5f + local.x / local.z * f, Screen.height * 0.5f + local.y / local.z * f, local.z);
        }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            var dir = new Vector3(pos.x - Screen.width * 0.5f, pos.y - Screen.height * 0.5f, Focal);
            return new Ray(transform.position, transform.rotation * dir);
        }
    }
}
