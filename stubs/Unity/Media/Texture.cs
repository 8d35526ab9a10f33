// Stand-in for Unity's Texture, Texture2D, RenderTexture, Sprite and ImageConversion: real pixel arrays in memory, PNG decoded from bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14,
        RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, YUY2 = 21, RGB9e5Float = 22, BC6H = 24, BC7 = 25,
        BC4 = 26, BC5 = 27, DXT1Crunched = 28, DXT5Crunched = 29, ETC_RGB4 = 34, ETC2_RGBA8 = 47, ASTC_4x4 = 48, RG16 = 62, R8 = 63,
    }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8, DefaultHDR = 9, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        protected int m_Width, m_Height;
        private TextureWrapMode wrapU, wrapV, wrapW;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;
        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public virtual int mipmapCount => 1;
        public virtual bool isReadable => true;
        public TextureWrapMode wrapMode { get => wrapU; set { wrapU = value; wrapV = value; wrapW = value; } }
        public uint updateCount { get; protected set; }
        public void IncrementUpdateCount() { updateCount++; }
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] pixels;
        private TextureFormat m_Format;
        private int m_MipCount;
        private bool m_Readable = true;

        private Texture2D() { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Init(width, height, textureFormat, mipChain ? MipCountFor(width, height) : 1);
            this.linear = linear;
        }
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
        {
            Init(width, height, textureFormat, mipCount < 0 ? MipCountFor(width, height) : Math.Max(1, mipCount));
            this.linear = linear;
        }

        public bool linear { get; private set; }

        private void Init(int w, int h, TextureFormat f, int mips)
        {
            if (w < 0 || h < 0) throw new ArgumentException("Texture2D: negative size");
            m_Width = w; m_Height = h; m_Format = f; m_MipCount = mips;
            pixels = null;
        }

        private static int MipCountFor(int w, int h)
        {
            int n = 1, size = Math.Max(w, h);
            while (size > 1) { size >>= 1; n++; }
            return n;
        }

        private Color32[] Pixels
        {
            get
            {
                if (pixels == null || pixels.Length != m_Width * m_Height)
                {
                    // Unity fills a fresh texture with opaque grey-ish white; use opaque white.
                    pixels = new Color32[m_Width * m_Height];
                    for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(255, 255, 255, 255);
                }
                return pixels;
            }
        }

        public TextureFormat format => m_Format;
        public override int mipmapCount => m_MipCount;
        public override bool isReadable => m_Readable;

        private static Texture2D white, black, gray, red, normal;
        private static Texture2D Solid(ref Texture2D cache, string n, Color32 c)
        {
            if (cache) return cache;
            cache = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = n };
            for (int i = 0; i < 16; i++) cache.Pixels[i] = c;
            return cache;
        }
        public static Texture2D whiteTexture => Solid(ref white, "UnityWhite", new Color32(255, 255, 255, 255));

        private void CheckReadable()
        {
            if (!m_Readable) throw new InvalidOperationException($"Texture '{name}' is not readable");
        }

        private int Wrap(int v, int size, TextureWrapMode mode)
        {
            if (size <= 0) return 0;
            if (mode == TextureWrapMode.Repeat) { v %= size; return v < 0 ? v + size : v; }
            return v < 0 ? 0 : (v >= size ? size - 1 : v);
        }

        public Color32[] GetPixels32() { CheckReadable(); return (Color32[])Pixels.Clone(); }
        /// <summary>
        /// The mip level is ignored in this stub and the full-size pixels come back, whereas Unity
        /// returns the pixels of the requested mip level.
        /// </summary>
        public Color32[] GetPixels32(int miplevel) => GetPixels32();

        private void CheckBlock(int x, int y, int w, int h)
        {
            if (x < 0 || y < 0 || w < 0 || h < 0 || x + w > m_Width || y + h > m_Height)
                throw new ArgumentException($"Texture2D: block {x},{y} {w}x{h} outside {m_Width}x{m_Height} texture '{name}'");
        }

        public void SetPixels(Color[] colors) => SetPixels(0, 0, m_Width, m_Height, colors);
        public void SetPixels(Color[] colors, int miplevel) { if (miplevel == 0) SetPixels(colors); }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors) => SetPixels(x, y, blockWidth, blockHeight, colors, 0);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int miplevel)
        {
            // Any mip level other than 0 is silently skipped in this stub, while Unity writes the
            // pixels into that level.
            if (miplevel != 0) return;
            CheckReadable();
            CheckBlock(x, y, blockWidth, blockHeight);
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Texture2D.SetPixels: array size is too small");
            var p = Pixels;
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    p[(y + j) * m_Width + x + i] = colors[j * blockWidth + i];
        }
        public void SetPixels32(Color32[] colors) => SetPixels32(0, 0, m_Width, m_Height, colors);
        public void SetPixels32(Color32[] colors, int miplevel) { if (miplevel == 0) SetPixels32(colors); }
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors) => SetPixels32(x, y, blockWidth, blockHeight, colors, 0);
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors, int miplevel)
        {
            // As with SetPixels, a nonzero mip level does nothing here, unlike Unity, which writes
            // that level.
            if (miplevel != 0) return;
            CheckReadable();
            CheckBlock(x, y, blockWidth, blockHeight);
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Texture2D.SetPixels32: array size is too small");
            var p = Pixels;
            for (int j = 0; j < blockHeight; j++)
                Array.Copy(colors, j * blockWidth, p, (y + j) * m_Width + x, blockWidth);
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Only bumps updateCount and optionally drops readability; unlike Unity, nothing is
        /// uploaded and no mip levels are regenerated, so updateMipmaps is ignored and mipmapCount
        /// stays as set by Init.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            IncrementUpdateCount();
            if (makeNoLongerReadable) m_Readable = false;
        }

        /// <summary>
        /// Only the reported format changes here, while the pixels stay uncompressed and
        /// highQuality is ignored; Unity really compresses the texture data.
        /// </summary>
        public void Compress(bool highQuality)
        {
            bool alpha = false;
            foreach (var c in Pixels) if (c.a < 255) { alpha = true; break; }
            m_Format = alpha ? TextureFormat.DXT5 : TextureFormat.DXT1;
        }

        public bool Reinitialize(int width, int height) => Reinitialize(width, height, m_Format, m_MipCount > 1);
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            Init(width, height, format, hasMipMap ? MipCountFor(width, height) : 1);
            return true;
        }
        public bool Resize(int width, int height) => Reinitialize(width, height);
        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap) => Reinitialize(width, height, format, hasMipMap);

        public bool LoadImage(byte[] data) => LoadImage(data, false);
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            if (!ImageDecoder.TryDecode(data, out int w, out int h, out Color32[] decoded)) return false;
            Init(w, h, ImageDecoder.HasAlpha(data) ? TextureFormat.RGBA32 : TextureFormat.RGB24, m_MipCount > 1 ? MipCountFor(w, h) : 1);
            pixels = decoded;
            m_Readable = !markNonReadable;
            return true;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.LoadImage(data, false);
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable) => tex.LoadImage(data, markNonReadable);
    }

    // Reads PNG files (8-bit gray/RGB/palette/gray-alpha/RGBA and 16-bit, non-interlaced); other PNGs and JPEGs keep their size with grey pixels.
    internal static class ImageDecoder
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        private static bool IsPng(byte[] d)
        {
            if (d == null || d.Length < 33) return false;
            for (int i = 0; i < 8; i++) if (d[i] != PngSignature[i]) return false;
            return true;
        }
        private static int BigEndian(byte[] d, int o) => (d[o] << 24) | (d[o + 1] << 16) | (d[o + 2] << 8) | d[o + 3];

        internal static bool HasAlpha(byte[] d)
        {
            if (!IsPng(d)) return false;
            int colorType = d[25];
            if (colorType == 4 || colorType == 6) return true;
            int offset = 8;
            while (offset + 8 <= d.Length)
            {
                int length = BigEndian(d, offset);
                string type = System.Text.Encoding.ASCII.GetString(d, offset + 4, 4);
                if (type == "tRNS") return true;
                if (type == "IDAT" || length < 0) break;
                offset += 12 + length;
            }
            return false;
        }

        internal static bool TryDecode(byte[] d, out int width, out int height, out Color32[] pixels)
        {
            width = height = 0; pixels = null;
            if (IsPng(d))
            {
                width = BigEndian(d, 16); height = BigEndian(d, 20);
                if (width <= 0 || height <= 0) return false;
                try { pixels = DecodePng(d, width, height); }
                catch (Exception) { pixels = null; }
                if (pixels == null) pixels = Grey(width, height);
                return true;
            }
            if (TryJpegSize(d, out width, out height)) { pixels = Grey(width, height); return true; }
            return false;
        }

        private static Color32[] Grey(int w, int h)
        {
            var p = new Color32[w * h];
            for (int i = 0; i < p.Length; i++) p[i] = new Color32(128, 128, 128, 255);
            return p;
        }

        private static bool TryJpegSize(byte[] d, out int width, out int height)
        {
            width = height = 0;
            if (d == null || d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return false;
            int o = 2;
            while (o + 9 < d.Length)
            {
                if (d[o] != 0xFF) { o++; continue; }
                byte marker = d[o + 1];
                int length = (d[o + 2] << 8) | d[o + 3];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    height = (d[o + 5] << 8) | d[o + 6];
                    width = (d[o + 7] << 8) | d[o + 8];
                    return width > 0 && height > 0;
                }
                o += 2 + length;
            }
            return false;
        }

        private static Color32[] DecodePng(byte[] d, int width, int height)
        {
            int bitDepth = d[24], colorType = d[25], interlace = d[28];
            if (interlace != 0 || (bitDepth != 8 && bitDepth != 16 && !(colorType == 3 || colorType == 0))) return null;
            var idat = new MemoryStream();
            byte[] palette = null, trns = null;
            int offset = 8;
            while (offset + 12 <= d.Length)
            {
                int length = BigEndian(d, offset);
                string type = System.Text.Encoding.ASCII.GetString(d, offset + 4, 4);
                if (length < 0 || offset + 12 + length > d.Length) break;
                if (type == "IDAT") idat.Write(d, offset + 8, length);
                else if (type == "PLTE") { palette = new byte[length]; Array.Copy(d, offset + 8, palette, 0, length); }
                else if (type == "tRNS") { trns = new byte[length]; Array.Copy(d, offset + 8, trns, 0, length); }
                else if (type == "IEND") break;
                offset += 12 + length;
            }
            int channels = colorType == 0 ? 1 : colorType == 2 ? 3 : colorType == 3 ? 1 : colorType == 4 ? 2 : 4;
            int bitsPerPixel = channels * bitDepth;
            int stride = (width * bitsPerPixel + 7) / 8;
            int bpp = Math.Max(1, bitsPerPixel / 8);
            var raw = new byte[(stride + 1) * height];
            idat.Position = 2; // zlib header
            using (var inflate = new DeflateStream(idat, CompressionMode.Decompress))
            {
                int read = 0;
                while (read < raw.Length)
                {
                    int n = inflate.Read(raw, read, raw.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
            }
            var prev = new byte[stride];
            var line = new byte[stride];
            var result = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                int filter = raw[y * (stride + 1)];
                Array.Copy(raw, y * (stride + 1) + 1, line, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? line[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    int add = filter == 1 ? a : filter == 2 ? b : filter == 3 ? (a + b) / 2 : filter == 4 ? Paeth(a, b, c) : 0;
                    line[i] = (byte)(line[i] + add);
                }
                // PNG rows go top to bottom; Unity's row 0 is the bottom.
                int row = height - 1 - y;
                for (int x = 0; x < width; x++) result[row * width + x] = PixelAt(line, x, colorType, bitDepth, palette, trns);
                var swap = prev; prev = line; line = swap;
            }
            return result;
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        private static byte Sample(byte[] line, int index, int bitDepth)
        {
            if (bitDepth == 8) return line[index];
            if (bitDepth == 16) return line[index * 2];
            int perByte = 8 / bitDepth;
            int value = (line[index / perByte] >> (8 - bitDepth * (index % perByte + 1))) & ((1 << bitDepth) - 1);
            return (byte)value;
        }

        private static Color32 PixelAt(byte[] line, int x, int colorType, int bitDepth, byte[] palette, byte[] trns)
        {
            switch (colorType)
            {
                case 0:
                {
                    int v = Sample(line, x, bitDepth);
                    if (bitDepth < 8) v = v * 255 / ((1 << bitDepth) - 1);
                    return new Color32((byte)v, (byte)v, (byte)v, 255);
                }
                case 2: return new Color32(Sample(line, x * 3, bitDepth), Sample(line, x * 3 + 1, bitDepth), Sample(line, x * 3 + 2, bitDepth), 255);
                case 3:
                {
                    int i = Sample(line, x, bitDepth);
                    if (palette == null || i * 3 + 2 >= palette.Length) return new Color32(0, 0, 0, 255);
                    byte alpha = trns != null && i < trns.Length ? trns[i] : (byte)255;
                    return new Color32(palette[i * 3], palette[i * 3 + 1], palette[i * 3 + 2], alpha);
                }
                case 4: { byte v = Sample(line, x * 2, bitDepth); return new Color32(v, v, v, Sample(line, x * 2 + 1, bitDepth)); }
                default: return new Color32(Sample(line, x * 4, bitDepth), Sample(line, x * 4 + 1, bitDepth), Sample(line, x * 4 + 2, bitDepth), Sample(line, x * 4 + 3, bitDepth));
            }
        }
    }

    public class RenderTexture : Texture
    {
        private Color[] contents;
        private bool created;
        public RenderTextureFormat format;
        public int depth;
        public bool sRGB = true;
        /// <summary>
        /// A plain static property in this stub; in Unity, setting it also makes that texture the
        /// current render target.
        /// </summary>
        public static RenderTexture active { get; set; }

        protected RenderTexture() { }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            m_Width = width; m_Height = height; this.depth = depth; this.format = format; name = "";
            sRGB = readWrite != RenderTextureReadWrite.Linear;
        }
        public RenderTexture(RenderTexture other) : this(other.width, other.height, other.depth, other.format) { }

        public bool Create() { created = true; contents = new Color[Math.Max(0, m_Width * m_Height)]; return true; }
        public bool IsCreated() => created;
        public void Release() { created = false; contents = null; }
        internal Color Sample(int x, int y)
        {
            if (contents == null || x < 0 || y < 0 || x >= m_Width || y >= m_Height) return new Color(0f, 0f, 0f, 0f);
            return contents[y * m_Width + x];
        }
        internal void Fill(Color c) { if (contents == null) Create(); for (int i = 0; i < contents.Length; i++) contents[i] = c; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        /// <summary>
        /// Always false in this stub; Unity reports true for a sprite packed into an atlas.
        /// </summary>
        public bool packed => false;
        public SpriteMeshType meshType { get; private set; }
        public uint extrude { get; private set; }
        public Bounds bounds
        {
            get
            {
                var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f);
                var centre = new Vector3((rect.width * 0.5f - pivot.x) / pixelsPerUnit, (rect.height * 0.5f - pivot.y) / pixelsPerUnit, 0f);
                return new Bounds(centre, size);
            }
        }
        /// <summary>
        /// Always the four corners of rect, clockwise from top-left, even for Tight sprites; Unity
        /// returns one UV per vertex of the sprite's generated mesh, which can be more than four.
        /// </summary>
        public Vector2[] uv
        {
            get
            {
                float w = texture ? texture.width : 1f, h = texture ? texture.height : 1f;
                return new[] { new Vector2(rect.xMin / w, rect.yMax / h), new Vector2(rect.xMax / w, rect.yMax / h), new Vector2(rect.xMax / w, rect.yMin / h), new Vector2(rect.xMin / w, rect.yMin / h) };
            }
        }

        private Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, new Vector4(0f, 0f, 0f, 0f), false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, new Vector4(0f, 0f, 0f, 0f), false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, new Vector4(0f, 0f, 0f, 0f), false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, new Vector4(0f, 0f, 0f, 0f), false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, border, false);
        /// <summary>
        /// generateFallbackPhysicsShape is ignored in this stub, while Unity builds a physics shape
        /// when it is true; extrude and meshType are only stored.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border, bool generateFallbackPhysicsShape)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.xMax > texture.width + 0.001f || rect.yMax > texture.height + 0.001f)
                throw new ArgumentException($"Could not create sprite ({rect.x}, {rect.y}, {rect.width}, {rect.height}) from a {texture.width}x{texture.height} texture.");
            if (pixelsPerUnit <= 0f) pixelsPerUnit = 100f;
            return new Sprite
            {
                texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit, extrude = extrude, meshType = meshType, border = border, name = texture.name,
            };
        }
    }
}
