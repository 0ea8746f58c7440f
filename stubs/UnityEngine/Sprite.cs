// Stand-in for UnityEngine's Sprite: a rectangle of a texture with a pivot and a pixel density.
namespace UnityEngine
{
    public sealed class Sprite : Object
    {
        private Sprite(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            this.texture = texture;
            this.rect = rect;
            this.pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height);
            this.pixelsPerUnit = pixelsPerUnit;
            name = "";
        }

        // pivot is given relative to the rectangle (0..1) and kept in pixels, as Unity does.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture == null)
            {
                Debug.LogError("Sprite.Create needs a texture.");
                return null;
            }
            if (rect.x < 0f || rect.y < 0f || rect.xMax > texture.width || rect.yMax > texture.height)
            {
                Debug.LogError("Could not create a sprite: the rectangle lies outside the " + texture.width + "x" + texture.height + " texture.");
                return null;
            }
            return new Sprite(texture, rect, pivot, pixelsPerUnit);
        }

        public Texture2D texture { get; }

        public Rect rect { get; }

        // Sprites here are never packed into an atlas, so the texture rectangle is the sprite's own.
        public Rect textureRect => rect;

        public Vector2 pivot { get; }

        public float pixelsPerUnit { get; }
    }
}
