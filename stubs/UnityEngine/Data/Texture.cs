// Stand-in for UnityEngine (not Unity): Texture, Texture2D, their enums, ImageConversion (PNG/JPG decoding), Sprite.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Texture : Object
    {
        public virtual int width => 0;
        public virtual int height => 0;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        Color32[] px;
        int w, h;
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// Format, mip chain and linear flag are ignored: pixels are always stored as Color32 with
        /// no mip levels, unlike Unity, which allocates what is asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Resize(width, height);
        }

        public override int width => w;
        public override int height => h;

        internal void Resize(int width, int height, Color32[] pixels = null)
        {
            w = width; h = height;
            px = pixels ?? new Color32[w * h];
        }

        // Row 0 is the bottom row, as in Unity.
        public Color32[] GetPixels32() => (Color32[])px.Clone();
        public void SetPixels32(Color32[] colors) => px = (Color32[])colors.Clone();
        public void SetPixels(Color[] colors) => px = Array.ConvertAll(colors, c => (Color32)c);
        /// <summary>
        /// Always clamps out-of-range coordinates, where Unity clamps or repeats them by wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => px[Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1)];
        /// <summary>
        /// Nothing is uploaded; pixel changes show at once, and after a non-readable Apply reads
        /// still work here, where Unity throws.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }

        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (!white)
                {
                    white = new Texture2D(4, 4) { name = "UnityWhite" };
                    white.SetPixels32(Array.ConvertAll(new Color32[16], _ => new Color32(255, 255, 255, 255)));
                }
                return white;
            }
        }
    }

    public static class ImageConversion
    {
        // Decodes PNG/JPG/BMP/TGA into the texture (RGBA32, resized to the image), false if the bytes are no image.
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null || img.Width <= 0) return false;
            var px = new Color32[img.Width * img.Height];
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int s = ((img.Height - 1 - y) * img.Width + x) * 4;
                    px[y * img.Width + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            tex.Resize(img.Width, img.Height, px);
            if (markNonReadable) tex.Apply(false, true);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new() { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }
}
