// Stand-in for the Unity engine's textures, render textures and sprites: plain, lets the plug-in
// run; not the engine. Pixels are really held in memory (RGBA32, RGB24, or DXT1 blocks), row 0 at
// the bottom as in the engine; nothing goes to a GPU.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        DXT1 = 10
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1
    }

    public enum SpriteMeshType
    {
        FullRect = 0
    }

    public class Texture : Object
    {
        protected int m_Width;
        protected int m_Height;
        private TextureWrapMode m_WrapMode = TextureWrapMode.Repeat;
        private FilterMode m_FilterMode = FilterMode.Bilinear;

        public int width { get { return m_Width; } }
        public int height { get { return m_Height; } }
        public TextureWrapMode wrapMode { get { return m_WrapMode; } set { m_WrapMode = value; } }
        public FilterMode filterMode { get { return m_FilterMode; } set { m_FilterMode = value; } }
    }

    // Holds RGBA bytes, 4 per pixel; what a camera would draw into it (nothing here) stays.
    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> s_Pool = new List<RenderTexture>();
        private int m_DepthBuffer;
        internal byte[] m_Pixels;

        private RenderTexture(int width, int height, int depthBuffer)
        {
            m_Width = width;
            m_Height = height;
            m_DepthBuffer = depthBuffer;
            m_Pixels = new byte[width * height * 4];
        }

        public static RenderTexture active { get; set; }

        // A released texture of the same size is handed out again, with what it still holds.
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("RenderTexture.GetTemporary: size must be positive");
            for (int i = 0; i < s_Pool.Count; i++)
            {
                RenderTexture rt = s_Pool[i];
                if (rt.m_Width == width && rt.m_Height == height && rt.m_DepthBuffer == depthBuffer)
                {
                    s_Pool.RemoveAt(i);
                    return rt;
                }
            }
            return new RenderTexture(width, height, depthBuffer) { name = "TempBuffer" };
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !s_Pool.Contains(temp)) s_Pool.Add(temp);
        }
    }

    public class Texture2D : Texture
    {
        private TextureFormat m_Format;
        private bool m_MipChain;
        private byte[] m_Data;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D: size must be positive");
            m_Width = width;
            m_Height = height;
            m_Format = textureFormat;
            m_MipChain = mipChain;
            // The mipChain flag is kept but no mip levels are made, so the buffer and
            // GetRawTextureData hold only the full-size image; in Unity, with mipChain true, the
            // raw data also holds the smaller levels and LoadRawTextureData expects them.
            m_Data = new byte[ByteCount(textureFormat, width, height)];
        }

        public TextureFormat format { get { return m_Format; } }

        private static int ByteCount(TextureFormat f, int w, int h)
        {
            switch (f)
            {
                case TextureFormat.RGBA32: return w * h * 4;
                case TextureFormat.RGB24: return w * h * 3;
                case TextureFormat.DXT1: return ((w + 3) / 4) * ((h + 3) / 4) * 8;
                default: throw new ArgumentException("Texture2D: unsupported format " + f);
            }
        }

        // Exactly the format's byte count, else it throws as the engine does.
        public void LoadRawTextureData(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            int need = ByteCount(m_Format, m_Width, m_Height);
            if (data.Length != need)
                throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread). Expected "
                    + need + " bytes for " + m_Format + " " + m_Width + "x" + m_Height + ", got " + data.Length);
            m_Data = (byte[])data.Clone();
        }

        public byte[] GetRawTextureData()
        {
            return (byte[])m_Data.Clone();
        }

        // Nothing to upload: the pixels already live here.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false)
        {
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (m_Format == TextureFormat.DXT1) throw new InvalidOperationException("SetPixel: unsupported on a compressed (DXT1) texture");
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            int bpp = m_Format == TextureFormat.RGBA32 ? 4 : 3;
            int i = (y * m_Width + x) * bpp;
            m_Data[i] = ToByte(color.r);
            m_Data[i + 1] = ToByte(color.g);
            m_Data[i + 2] = ToByte(color.b);
            if (bpp == 4) m_Data[i + 3] = ToByte(color.a);
        }

        private static byte ToByte(float v)
        {
            return (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
        }

        private void Read(int x, int y, out byte r, out byte g, out byte b, out byte a)
        {
            if (m_Format == TextureFormat.DXT1)
            {
                int blocksWide = (m_Width + 3) / 4;
                int off = ((y / 4) * blocksWide + x / 4) * 8;
                Dxt1.DecodeTexel(m_Data, off, x % 4, y % 4, out r, out g, out b, out a);
                return;
            }
            int bpp = m_Format == TextureFormat.RGBA32 ? 4 : 3;
            int i = (y * m_Width + x) * bpp;
            r = m_Data[i];
            g = m_Data[i + 1];
            b = m_Data[i + 2];
            a = bpp == 4 ? m_Data[i + 3] : (byte)255;
        }

        // Copies from the active render texture (a black screen when none is active).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            if (m_Format == TextureFormat.DXT1) throw new InvalidOperationException("ReadPixels: unsupported on a compressed (DXT1) texture");
            RenderTexture src = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int dx = destX + x, dy = destY + y, px = sx + x, py = sy + y;
                    if (dx < 0 || dy < 0 || dx >= m_Width || dy >= m_Height) continue;
                    Color c = new Color(0f, 0f, 0f, 1f);
                    if (src != null && px >= 0 && py >= 0 && px < src.width && py < src.height)
                    {
                        int i = (py * src.width + px) * 4;
                        byte[] p = src.m_Pixels;
                        c = new Color(p[i] / 255f, p[i + 1] / 255f, p[i + 2] / 255f, p[i + 3] / 255f);
                    }
                    SetPixel(dx, dy, c);
                }
            }
        }

        // RGB24/RGBA32 pixels become DXT1 blocks: 4x4 texels, two corners of the block's colour box
        // (min and max per channel) as RGB565 endpoints, and a 2-bit index per texel for the
        // nearest of the four palette colours.
        public void Compress(bool highQuality)
        {
            // This stub always ends in DXT1 and drops alpha, and highQuality is ignored; Unity
            // turns a texture that has an alpha channel, such as RGBA32, into DXT5 instead.
            if (m_Format != TextureFormat.RGB24 && m_Format != TextureFormat.RGBA32) return;
            int bw = (m_Width + 3) / 4, bh = (m_Height + 3) / 4;
            byte[] outData = new byte[bw * bh * 8];
            byte[] block = new byte[16 * 3];
            for (int by = 0; by < bh; by++)
            {
                for (int bx = 0; bx < bw; bx++)
                {
                    for (int j = 0; j < 4; j++)
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            // Texels past the edge repeat the last row or column.
                            int x = Math.Min(bx * 4 + i, m_Width - 1), y = Math.Min(by * 4 + j, m_Height - 1);
                            Read(x, y, out byte r, out byte g, out byte b, out byte a);
                            int k = (j * 4 + i) * 3;
                            block[k] = r; block[k + 1] = g; block[k + 2] = b;
                        }
                    }
                    Dxt1.EncodeBlock(block, outData, (by * bw + bx) * 8);
                }
            }
            m_Data = outData;
            m_Format = TextureFormat.DXT1;
        }
    }

    // DXT1 (BC1) block coding.
    internal static class Dxt1
    {
        private static ushort To565(int r, int g, int b)
        {
            return (ushort)(((r * 31 + 127) / 255) << 11 | ((g * 63 + 127) / 255) << 5 | ((b * 31 + 127) / 255));
        }

        private static void From565(ushort c, out int r, out int g, out int b)
        {
            int r5 = (c >> 11) & 31, g6 = (c >> 5) & 63, b5 = c & 31;
            r = (r5 << 3) | (r5 >> 2);
            g = (g6 << 2) | (g6 >> 4);
            b = (b5 << 3) | (b5 >> 2);
        }

        // The four (or three plus transparent) colours of a block.
        private static void Palette(ushort c0, ushort c1, int[] pr, int[] pg, int[] pb, int[] pa)
        {
            From565(c0, out pr[0], out pg[0], out pb[0]);
            From565(c1, out pr[1], out pg[1], out pb[1]);
            pa[0] = pa[1] = pa[2] = pa[3] = 255;
            if (c0 > c1)
            {
                pr[2] = (2 * pr[0] + pr[1]) / 3; pg[2] = (2 * pg[0] + pg[1]) / 3; pb[2] = (2 * pb[0] + pb[1]) / 3;
                pr[3] = (pr[0] + 2 * pr[1]) / 3; pg[3] = (pg[0] + 2 * pg[1]) / 3; pb[3] = (pb[0] + 2 * pb[1]) / 3;
            }
            else
            {
                pr[2] = (pr[0] + pr[1]) / 2; pg[2] = (pg[0] + pg[1]) / 2; pb[2] = (pb[0] + pb[1]) / 2;
                pr[3] = pg[3] = pb[3] = 0; pa[3] = 0;
            }
        }

        // rgb: 16 texels, row by row, 3 bytes each.
        internal static void EncodeBlock(byte[] rgb, byte[] dst, int off)
        {
            int minR = 255, minG = 255, minB = 255, maxR = 0, maxG = 0, maxB = 0;
            for (int k = 0; k < 16; k++)
            {
                int r = rgb[k * 3], g = rgb[k * 3 + 1], b = rgb[k * 3 + 2];
                minR = Math.Min(minR, r); minG = Math.Min(minG, g); minB = Math.Min(minB, b);
                maxR = Math.Max(maxR, r); maxG = Math.Max(maxG, g); maxB = Math.Max(maxB, b);
            }
            // The box's diagonal that follows the colours: a channel that falls while the widest
            // one rises runs from its max to its min.
            int[] lo = { minR, minG, minB }, hi = { maxR, maxG, maxB };
            int axis = 0;
            for (int c = 1; c < 3; c++) if (hi[c] - lo[c] > hi[axis] - lo[axis]) axis = c;
            for (int c = 0; c < 3; c++)
            {
                if (c == axis) continue;
                long sumA = 0, sumC = 0, sumAC = 0;
                for (int k = 0; k < 16; k++)
                {
                    int a = rgb[k * 3 + axis], v = rgb[k * 3 + c];
                    sumA += a; sumC += v; sumAC += (long)a * v;
                }
                // 16 times the covariance.
                if (16 * sumAC - sumA * sumC < 0) { int t = lo[c]; lo[c] = hi[c]; hi[c] = t; }
            }
            ushort c0 = To565(hi[0], hi[1], hi[2]), c1 = To565(lo[0], lo[1], lo[2]);
            // Four colours need c0 above c1.
            if (c0 < c1) { ushort t = c0; c0 = c1; c1 = t; }
            int[] pr = new int[4], pg = new int[4], pb = new int[4], pa = new int[4];
            Palette(c0, c1, pr, pg, pb, pa);
            uint indices = 0;
            if (c0 > c1)
            {
                for (int k = 0; k < 16; k++)
                {
                    int best = 0, bestD = int.MaxValue;
                    for (int p = 0; p < 4; p++)
                    {
                        int dr = rgb[k * 3] - pr[p], dg = rgb[k * 3 + 1] - pg[p], db = rgb[k * 3 + 2] - pb[p];
                        int d = dr * dr + dg * dg + db * db;
                        if (d < bestD) { bestD = d; best = p; }
                    }
                    indices |= (uint)best << (k * 2);
                }
            }
            // c0 == c1: one colour for the whole block, index 0 everywhere.
            dst[off] = (byte)c0; dst[off + 1] = (byte)(c0 >> 8);
            dst[off + 2] = (byte)c1; dst[off + 3] = (byte)(c1 >> 8);
            dst[off + 4] = (byte)indices; dst[off + 5] = (byte)(indices >> 8);
            dst[off + 6] = (byte)(indices >> 16); dst[off + 7] = (byte)(indices >> 24);
        }

        internal static void DecodeTexel(byte[] src, int off, int i, int j, out byte r, out byte g, out byte b, out byte a)
        {
            ushort c0 = (ushort)(src[off] | src[off + 1] << 8), c1 = (ushort)(src[off + 2] | src[off + 3] << 8);
            uint indices = (uint)(src[off + 4] | src[off + 5] << 8 | src[off + 6] << 16 | src[off + 7] << 24);
            int[] pr = new int[4], pg = new int[4], pb = new int[4], pa = new int[4];
            Palette(c0, c1, pr, pg, pb, pa);
            int p = (int)((indices >> ((j * 4 + i) * 2)) & 3);
            r = (byte)pr[p]; g = (byte)pg[p]; b = (byte)pb[p]; a = (byte)pa[p];
        }
    }

    public class Sprite : Object
    {
        private Texture2D m_Texture;
        private Rect m_Rect;
        private Vector2 m_Pivot;
        private float m_PixelsPerUnit;

        private Sprite()
        {
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return Create(texture, rect, pivot, 100f, 0u, SpriteMeshType.FullRect);
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, 0u, SpriteMeshType.FullRect);
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            // Only the rectangle's size is compared with the texture, so a rectangle that is
            // shifted past the texture's edge by its x or y still passes here, unlike Unity, which
            // also takes the position into account.
            if (rect.width <= 0f || rect.height <= 0f || rect.width > texture.width || rect.height > texture.height)
                throw new ArgumentException("Sprite.Create: the rectangle must lie inside the texture");
            return new Sprite { m_Texture = texture, m_Rect = rect, m_Pivot = pivot, m_PixelsPerUnit = pixelsPerUnit, name = texture.name };
        }
    }
}
