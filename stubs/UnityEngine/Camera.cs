// Stand-in for UnityEngine's Camera: view settings; Render draws nothing but clears its target to the background colour.
namespace UnityEngine
{
    /// <summary>
    /// Unity's CameraClearFlags also has Depth and Nothing, which this stub leaves out, so only
    /// these two clear modes can be set.
    /// </summary>
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2
    }

    public class Camera : Behaviour
    {
        // There is no display here; a camera without a target texture draws to a screen of this size.
        private const int ScreenWidth = 1920;
        private const int ScreenHeight = 1080;

        private float _aspect;
        private bool _aspectSet;

        public static Camera main
        {
            get
            {
                foreach (Camera cam in Object.FindObjectsOfType<Camera>())
                {
                    if (cam.enabled && cam.gameObject.activeInHierarchy && cam.CompareTag("MainCamera"))
                    {
                        return cam;
                    }
                }
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;

        public float nearClipPlane { get; set; } = 0.3f;

        public float farClipPlane { get; set; } = 1000f;

        public bool orthographic { get; set; }

        public float orthographicSize { get; set; } = 5f;

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);

        public RenderTexture targetTexture { get; set; }

        public int cullingMask { get; set; } = -1;

        public float depth { get; set; }

        public int pixelWidth => targetTexture != null ? targetTexture.width : ScreenWidth;

        public int pixelHeight => targetTexture != null ? targetTexture.height : ScreenHeight;

        // Width over height: the target's unless set.
        public float aspect
        {
            get => _aspectSet ? _aspect : (float)pixelWidth / pixelHeight;
            set
            {
                _aspect = value;
                _aspectSet = true;
            }
        }

        public void ResetAspect() => _aspectSet = false;

        // Nothing is drawn; clearing fills the target with the background colour (there is no sky to draw either).
        public void Render()
        {
            // With no target texture Render returns at once, whereas Unity would render to the
            // screen.
            if (targetTexture == null)
            {
                return;
            }
            if (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox)
            {
                System.Array.Fill(targetTexture.Data(), (Color32)backgroundColor);
            }
        }

        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            orthographic = other.orthographic;
            orthographicSize = other.orthographicSize;
            clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor;
            targetTexture = other.targetTexture;
            cullingMask = other.cullingMask;
            depth = other.depth;
            _aspect = other._aspect;
            _aspectSet = other._aspectSet;
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
            gameObject.layer = other.gameObject.layer;
        }
    }
}
