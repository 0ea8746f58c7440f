// Stand-in for Jotunn's RenderManager: icons drawn by a camera framing a prefab's renderers from a given angle
// and read back into a sprite (the engine stand-in draws nothing, so an icon holds the camera's clear colour).
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class RenderManager
    {
        private const int IconSize = 128;

        public static RenderManager Instance { get; } = new RenderManager();

        // Turns a prefab so that three of its sides face the camera.
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(30f, 45f, 0f);

        public Sprite Render(GameObject target, Quaternion rotation)
        {
            if (target == null)
            {
                return null;
            }
            Renderer[] renderers = target.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0)
            {
                return null;
            }
            Bounds bounds = renderers[0].bounds;
            foreach (Renderer renderer in renderers)
            {
                bounds.Encapsulate(renderer.bounds);
            }

            // Looking at the prefab turned by the rotation is looking at the still prefab from the inverse rotation.
            var holder = new GameObject("JotunnRenderCamera");
            Camera camera = holder.AddComponent<Camera>();
            float radius = Mathf.Max(bounds.extents.magnitude, 0.01f);
            Quaternion view = Quaternion.Inverse(rotation);
            holder.transform.rotation = view;
            holder.transform.position = bounds.center - view * Vector3.forward * (radius * 3f);
            camera.orthographic = true;
            camera.orthographicSize = radius;
            camera.nearClipPlane = 0.01f;
            camera.farClipPlane = radius * 6f;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = Color.clear;

            RenderTexture renderTarget = RenderTexture.GetTemporary(IconSize, IconSize, 24);
            RenderTexture previous = RenderTexture.active;
            var texture = new Texture2D(IconSize, IconSize, TextureFormat.RGBA32, false);
            try
            {
                camera.targetTexture = renderTarget;
                camera.Render();
                RenderTexture.active = renderTarget;
                texture.ReadPixels(new Rect(0, 0, IconSize, IconSize), 0, 0);
                texture.Apply();
            }
            finally
            {
                RenderTexture.active = previous;
                camera.targetTexture = null;
                RenderTexture.ReleaseTemporary(renderTarget);
                Object.DestroyImmediate(holder);
            }
            texture.name = target.name + "_icon";
            Sprite icon = Sprite.Create(texture, new Rect(0, 0, IconSize, IconSize), new Vector2(0.5f, 0.5f));
            icon.name = target.name;
            return icon;
        }
    }
}
