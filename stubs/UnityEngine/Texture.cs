// Stand-in for Unity's engine: textures with real pixels. A Texture2D keeps a CPU copy (SetPixels/GetPixels) and a
// "GPU" copy that Apply uploads; RenderTexture, Graphics.Blit and ReadPixels move pixels between them, and
// EncodeToPNG writes a real PNG. Rows are stored bottom row first, as in Unity.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12, BGRA32 = 14, RGBAHalf = 17, RGBAFloat = 20 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0, ARGBHalf = 2, Default = 7, DefaultHDR = 9, ARGBFloat = 11 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    public class Texture : Object
    {
        internal int m_w, m_h;
        internal Color[] m_gpu;
        public int width => m_w;
        public int height => m_h;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public virtual bool isReadable => false;
        internal virtual void Free() => m_gpu = null;

        // Reads the uploaded pixels at uv (0..1), nearest or bilinear by filterMode; never-uploaded pixels are clear.
        internal Color Sample(float u, float v)
        {
            if (m_gpu == null || m_w == 0 || m_h == 0) return Color.clear;
            float fx = u * m_w - 0.5f, fy = v * m_h - 0.5f;
            if (filterMode == FilterMode.Point) return At(Mathf.RoundToInt(fx), Mathf.RoundToInt(fy));
            int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
            float tx = fx - x0, ty = fy - y0;
            return Color.LerpUnclamped(Color.LerpUnclamped(At(x0, y0), At(x0 + 1, y0), tx), Color.LerpUnclamped(At(x0, y0 + 1), At(x0 + 1, y0 + 1), tx), ty);
        }
        Color At(int x, int y) => m_gpu[Mathf.Clamp(y, 0, m_h - 1) * m_w + Mathf.Clamp(x, 0, m_w - 1)];
    }

    public class Texture2D : Texture
    {
        internal Color[] m_pixels;
        public TextureFormat format { get; }
        public int mipmapCount { get; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D needs a positive size.");
            m_w = width; m_h = height; format = textureFormat;
            mipmapCount = mipChain ? (int)Math.Log(Math.Max(width, height), 2) + 1 : 1;
            m_pixels = new Color[width * height];
            m_gpu = new Color[width * height];
        }
        /// <summary>
        /// linear is ignored here; in Unity it picks linear rather than sRGB sampling.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }

        public override bool isReadable => m_pixels != null;
        internal override void Free() { base.Free(); m_pixels = null; }

        Color[] Cpu => m_pixels ?? throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");

        // What the format keeps of a colour: 8-bit formats round to 1/255, RGB24 and DXT1 drop alpha.
        Color Keep(Color c)
        {
            if (format == TextureFormat.RGBAFloat || format == TextureFormat.RGBAHalf) return c;
            Color k = (Color32)c;
            if (format == TextureFormat.RGB24 || format == TextureFormat.DXT1) k.a = 1f;
            return k;
        }

        // Outside the texture, GetPixel wraps or clamps by wrapMode.
        public Color GetPixel(int x, int y) => wrapMode == TextureWrapMode.Repeat
            ? Cpu[((y % m_h) + m_h) % m_h * m_w + ((x % m_w) + m_w) % m_w] : Cpu[Mathf.Clamp(y, 0, m_h - 1) * m_w + Mathf.Clamp(x, 0, m_w - 1)];
        public Color[] GetPixels() => (Color[])Cpu.Clone();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > m_w || y + blockHeight > m_h)
                throw new ArgumentException("Texture rectangle is out of bounds (" + x + "," + y + "," + blockWidth + "," + blockHeight + ") on " + m_w + "x" + m_h);
            var src = Cpu;
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) Array.Copy(src, (y + j) * m_w + x, r, j * blockWidth, blockWidth);
            return r;
        }
        public void SetPixels(Color[] colors) => SetPixels(0, 0, m_w, m_h, colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            var dst = Cpu;
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    if (x + i >= 0 && x + i < m_w && y + j >= 0 && y + j < m_h) dst[(y + j) * m_w + x + i] = Keep(colors[j * blockWidth + i]);
        }
        public Color32[] GetPixels32() => Array.ConvertAll(Cpu, c => (Color32)c);

        // Uploads the CPU pixels; makeNoLongerReadable drops the CPU copy, as Unity does.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // updateMipmaps is ignored, since only one pixel level is kept whatever mipmapCount
            // says; Unity rebuilds the smaller levels from it.
            m_gpu = (Color[])Cpu.Clone();
            if (makeNoLongerReadable) m_pixels = null;
        }

        // Copies a rectangle of the active render texture into the CPU pixels at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var rt = RenderTexture.active;
            if (rt == null || rt.m_gpu == null) { Debug.LogError("ReadPixels was called to read pixels from system frame buffer, while not inside drawing frame."); return; }
            var dst = Cpu;
            int sx = (int)source.x, sy = (int)source.y;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    int rx = sx + i, ry = sy + j, dx = destX + i, dy = destY + j;
                    if (rx < 0 || ry < 0 || rx >= rt.m_w || ry >= rt.m_h || dx < 0 || dy < 0 || dx >= m_w || dy >= m_h) continue;
                    dst[dy * m_w + dx] = Keep(rt.m_gpu[ry * rt.m_w + rx]);
                }
        }

    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> s_pool = new List<RenderTexture>();
        public static RenderTexture active { get; set; }
        public RenderTextureFormat format { get; }
        public int depth { get; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            m_w = width; m_h = height; this.depth = depth; this.format = format;
            m_gpu = new Color[width * height];
        }

        public bool Create() { if (m_gpu == null) m_gpu = new Color[m_w * m_h]; return true; }
        public void Release() => m_gpu = null;

        // A released temporary of the same size and format is reused, as Unity's pool does.
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            // readWrite plays no part in the pool or the texture here, unlike Unity, where it
            // chooses linear or sRGB.
            var rt = s_pool.Find(r => r && r.m_w == width && r.m_h == height && r.format == format && r.depth == depthBuffer);
            if (rt != null) { s_pool.Remove(rt); rt.Create(); return rt; }
            return new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer " + width + "x" + height };
        }
        public static void ReleaseTemporary(RenderTexture temp)
        {
            // Pooled textures stay here until they are reused; Unity frees temporaries that go
            // unused for a few frames.
            if (temp != null && !s_pool.Contains(temp)) s_pool.Add(temp);
        }
    }

    public static class Graphics
    {
        // Draws the source over the whole destination, scaled by sampling (the source's filterMode applies).
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null dest does nothing here; Unity then draws to the screen.
            if (dest == null || source == null) return;
            dest.Create();
            for (int y = 0; y < dest.m_h; y++)
                for (int x = 0; x < dest.m_w; x++)
                    dest.m_gpu[y * dest.m_w + x] = source.Sample((x + 0.5f) / dest.m_w, (y + 0.5f) / dest.m_h);
        }
    }

    public static class ImageConversion
    {
        static uint[] s_crc;

        // RGBA 8-bit PNG, zlib-wrapped deflate, rows written top row first.
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            // The output always has an alpha channel here; Unity writes none for an RGB24 texture.
            var px = tex.GetPixels32();
            int w = tex.width, h = tex.height;
            var raw = new byte[h * (w * 4 + 1)];
            int k = 0;
            for (int y = h - 1; y >= 0; y--)
            {
                raw[k++] = 0;
                for (int x = 0; x < w; x++)
                {
                    var c = px[y * w + x];
                    raw[k++] = c.r; raw[k++] = c.g; raw[k++] = c.b; raw[k++] = c.a;
                }
            }
            var z = new MemoryStream();
            z.WriteByte(0x78); z.WriteByte(0x9C);
            using (var d = new DeflateStream(z, CompressionLevel.Optimal, true)) d.Write(raw, 0, raw.Length);
            uint a = 1, b = 0;
            foreach (var x in raw) { a = (a + x) % 65521; b = (b + a) % 65521; }
            Big(z, (b << 16) | a);

            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new MemoryStream();
            Big(ihdr, (uint)w); Big(ihdr, (uint)h);
            ihdr.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", ihdr.ToArray());
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void Big(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }

        static void Chunk(Stream s, string type, byte[] data)
        {
            Big(s, (uint)data.Length);
            var body = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
            Array.Copy(data, 0, body, 4, data.Length);
            s.Write(body, 0, body.Length);
            Big(s, Crc(body));
        }

        static uint Crc(byte[] data)
        {
            if (s_crc == null)
            {
                s_crc = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    s_crc[n] = c;
                }
            }
            uint crc = 0xFFFFFFFFu;
            foreach (var x in data) crc = s_crc[(crc ^ x) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 textureRectOffset => Vector2.zero;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        // In units around the pivot; Unity gives sprites a depth of 0.2.
        public Bounds bounds => new Bounds(new Vector3((rect.width / 2 - pivot.x) / pixelsPerUnit, (rect.height / 2 - pivot.y) / pixelsPerUnit, 0f),
            new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f));

        // pivot is relative to the rect (0..1), as in Unity; the property gives it in pixels.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture == null) { Debug.LogError("Sprite.Create needs a texture."); return null; }
            if (rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
            {
                Debug.LogError("Could not create sprite (" + rect.x + ", " + rect.y + ", " + rect.width + ", " + rect.height + ") from a " + texture.width + "x" + texture.height + " texture.");
                return null;
            }
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
        }
    }
}
