// Stand-in for the Unity engine: textures (Texture, Texture2D, Texture2DArray, RenderTexture, Sprite, ImageConversion, Graphics)
// and their enums. A texture keeps its size and its pixels as set (an array keeps each element's mips); nothing is uploaded or drawn.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Keeps texture sizes and pixels in memory, so copies, blits and readbacks move real data
    /// between textures, but nothing is uploaded to a GPU or decoded from image bytes, and several
    /// calls that change data in Unity leave it untouched here.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public virtual int mipmapCount => 1;
        public virtual bool isReadable => true;

        // The pixels, row by row from the bottom, as a copy or a blit leaves them.
        internal Color32[] pixels;

        internal Color32[] Pixels()
        {
            int n = Math.Max(0, width * height);
            if (pixels == null || pixels.Length != n) pixels = new Color32[n];
            return pixels;
        }

        // One element's mip, as a copy reads or writes it: a plain texture keeps its top mip only.
        internal virtual Color32[] Slice(int element, int mip) => element == 0 && mip == 0 ? Pixels() : null;

        internal static Color ToColor(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);

        internal static Color32 ToColor32(Color c) => new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));

        private static byte Byte(float v) => (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
    }

    public class Texture2D : Texture
    {
        private static Texture2D _white, _black;
        private readonly int _mips = 1;
        private bool _readable = true;

        public TextureFormat format { get; private set; }

        public override int mipmapCount => _mips;
        public override bool isReadable => _readable;

        public static Texture2D whiteTexture => _white ?? (_white = Filled(new Color32(255, 255, 255, 255), "UnityWhite"));
        public static Texture2D blackTexture => _black ?? (_black = Filled(new Color32(0, 0, 0, 255), "UnityBlack"));

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            if (mipChain)
                for (int s = Math.Max(width, height); s > 1; s >>= 1) _mips++;
        }

        private static Texture2D Filled(Color32 c, string name)
        {
            Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            Color32[] px = t.Pixels();
            for (int i = 0; i < px.Length; i++) px[i] = c;
            return t;
        }

        public Color32[] GetPixels32() => GetPixels32(0);

        /// <summary>
        /// The mip level is ignored in this stub: any level gives a copy of the top mip, unlike
        /// Unity, which returns that mip's smaller set of pixels.
        /// </summary>
        public Color32[] GetPixels32(int miplevel) => (Color32[])Pixels().Clone();

        public void SetPixels32(Color32[] colors)
        {
            Color32[] px = Pixels();
            Array.Copy(colors, px, Math.Min(colors.Length, px.Length));
        }

        public Color[] GetPixels() => GetPixels(0, 0, width, height);

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            Color32[] px = Pixels();
            Color[] result = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                {
                    int sx = x + i, sy = y + j;
                    if (sx >= 0 && sy >= 0 && sx < width && sy < height) result[j * blockWidth + i] = ToColor(px[sy * width + sx]);
                }
            return result;
        }

        public void SetPixels(Color[] colors)
        {
            Color32[] px = Pixels();
            for (int i = 0; i < px.Length && i < colors.Length; i++) px[i] = ToColor32(colors[i]);
        }

        public Color GetPixel(int x, int y)
        {
            // An outside coordinate gives transparent black in this stub, unlike Unity, which
            // clamps or repeats it according to the wrap mode.
            if (x < 0 || y < 0 || x >= width || y >= height) return new Color(0f, 0f, 0f, 0f);
            return ToColor(Pixels()[y * width + x]);
        }

        // Bilinear sample at normalised coordinates, clamped at the edges.
        public Color GetPixelBilinear(float u, float v)
        {
            if (width <= 0 || height <= 0) return new Color(0f, 0f, 0f, 0f);
            float fx = Math.Clamp(u * width - 0.5f, 0f, width - 1), fy = Math.Clamp(v * height - 0.5f, 0f, height - 1);
            int x0 = (int)fx, y0 = (int)fy, x1 = Math.Min(x0 + 1, width - 1), y1 = Math.Min(y0 + 1, height - 1);
            float tx = fx - x0, ty = fy - y0;
            Color a = GetPixel(x0, y0), b = GetPixel(x1, y0), c = GetPixel(x0, y1), d = GetPixel(x1, y1);
            Color Mix(Color p, Color q, float t) => new Color(p.r + (q.r - p.r) * t, p.g + (q.g - p.g) * t, p.b + (q.b - p.b) * t, p.a + (q.a - p.a) * t);
            return Mix(Mix(a, b, tx), Mix(c, d, tx), ty);
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            Pixels()[y * width + x] = ToColor32(color);
        }

        public void Apply() => Apply(true, false);

        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);

        /// <summary>
        /// Only the readable flag changes in this stub, while Unity also uploads the pixels and can
        /// rebuild the mips; reads here keep working after readability is dropped, whereas Unity
        /// throws.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) _readable = false;
        }

        /// <summary>
        /// Does nothing in this stub, whereas Unity converts the texture to a compressed format.
        /// </summary>
        public void Compress(bool highQuality) { }

        /// <summary>
        /// The bytes are ignored and the pixels left as they are, unlike Unity, which fills the
        /// texture from them.
        /// </summary>
        public void LoadRawTextureData(byte[] data) => Pixels();

        // Copies from the active render texture, as the files read back a blit.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            Color32[] dst = Pixels();
            // With no active render texture nothing is copied, whereas Unity reads from the
            // screen.
            if (rt == null) return;
            Color32[] src = rt.Pixels();
            int sx0 = (int)source.x, sy0 = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    int sx = sx0 + i, sy = sy0 + j, dx = destX + i, dy = destY + j;
                    if (sx < 0 || sy < 0 || sx >= rt.width || sy >= rt.height || dx < 0 || dy < 0 || dx >= width || dy >= height) continue;
                    dst[dy * width + dx] = src[sy * rt.width + sx];
                }
        }

        // Sets the size an image's header names (PNG or JPEG), or 1x1; the pixels stay blank.
        internal bool LoadBlank(byte[] data)
        {
            if (data == null || data.Length == 0) return false;
            int w = 1, h = 1;
            if (data.Length >= 24 && data[0] == 0x89 && data[1] == 0x50)
            {
                w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
                h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            }
            else if (data.Length > 4 && data[0] == 0xFF && data[1] == 0xD8)
            {
                for (int i = 2; i + 9 < data.Length;)
                {
                    if (data[i] != 0xFF) { i++; continue; }
                    byte m = data[i + 1];
                    if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                    {
                        h = (data[i + 5] << 8) | data[i + 6];
                        w = (data[i + 7] << 8) | data[i + 8];
                        break;
                    }
                    i += 2 + ((data[i + 2] << 8) | data[i + 3]);
                }
            }
            width = Math.Max(1, w);
            height = Math.Max(1, h);
            pixels = null;
            Pixels();
            return true;
        }
    }

    public sealed class Texture2DArray : Texture
    {
        public int depth { get; private set; }
        public TextureFormat format { get; private set; }
        public bool isDataSRGB { get; private set; }
        private readonly int _mips = 1;
        private Color32[][] _slices;

        public override int mipmapCount => _mips;

        internal override Color32[] Slice(int element, int mip)
        {
            if (element < 0 || element >= depth || mip < 0 || mip >= _mips) return null;
            _slices ??= new Color32[depth * _mips][];
            return _slices[element * _mips + mip] ??= new Color32[Math.Max(1, width >> mip) * Math.Max(1, height >> mip)];
        }

        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            format = textureFormat;
            isDataSRGB = !linear;
            if (mipChain)
                for (int s = Math.Max(width, height); s > 1; s >>= 1) _mips++;
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public int depth { get; set; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
        }

        /// <summary>
        /// Each call makes a new render texture and ReleaseTemporary does nothing, unlike Unity,
        /// which pools and reuses temporary render textures.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            new RenderTexture(width, height, depthBuffer, format);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture(width, height, depthBuffer, format);

        public static void ReleaseTemporary(RenderTexture temp) { }

        public bool Create() { Pixels(); return true; }

        public void Release() => pixels = null;
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Only the size is taken from the image and the pixels stay blank, unlike Unity, which
        /// decodes them.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || !tex.LoadBlank(data)) return false;
            tex.Apply(false, markNonReadable);
            return true;
        }
    }

    public static class Graphics
    {
        // Scales the source's pixels onto the target (nearest pixel).
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null) return;
            Color32[] src = source.Pixels(), dst = dest.Pixels();
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = source.width == 0 ? 0 : x * source.width / dest.width, sy = source.height == 0 ? 0 : y * source.height / dest.height;
                    if (sx < source.width && sy < source.height) dst[y * dest.width + x] = src[sy * source.width + sx];
                }
        }

        // Copies one element's mip onto another of the same size.
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            if (src == null || dst == null || Math.Max(1, src.width >> srcMip) != Math.Max(1, dst.width >> dstMip) || Math.Max(1, src.height >> srcMip) != Math.Max(1, dst.height >> dstMip)) return;
            Color32[] from = src.Slice(srcElement, srcMip), to = dst.Slice(dstElement, dstMip);
            if (from != null && to != null) Array.Copy(from, to, to.Length);
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) =>
            Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            // The pivot is given as a fraction of the rect and kept in pixels.
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                border = border
            };
        }
    }
}
