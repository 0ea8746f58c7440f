// Stand-in for UnityEngine's Camera: view settings and projection maths; Render draws nothing but clears its target to the background colour.
namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        Color = 2,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4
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

        // Screen x and y in pixels from the bottom left; z is the distance in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 p = transform.InverseTransformPoint(position);
            Vector2 half = HalfSize(p.z);
            return new Vector3((p.x / half.x + 1f) * 0.5f * pixelWidth, (p.y / half.y + 1f) * 0.5f * pixelHeight, p.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Vector2 half = HalfSize(position.z);
            var local = new Vector3((position.x / pixelWidth * 2f - 1f) * half.x, (position.y / pixelHeight * 2f - 1f) * half.y, position.z);
            return transform.TransformPoint(local);
        }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            Vector3 origin = ScreenToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            Vector3 direction = orthographic ? transform.forward : (origin - transform.position).normalized;
            return new Ray(origin, direction);
        }

        // Half the view's width and height at a distance in front of the camera.
        private Vector2 HalfSize(float distance)
        {
            float h = orthographic ? orthographicSize : distance * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector2(h * aspect, h);
        }
    }
}
