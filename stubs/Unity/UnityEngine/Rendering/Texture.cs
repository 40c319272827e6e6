// Stand-in for Unity's textures (Texture, Texture2D, RenderTexture) and ScreenCapture, written from the scripts' calls and Unity's public docs: plain pixel data, nothing is drawn.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { sRGB = 2 }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color32[] pixels;
        private bool readable = true;
        private static Texture2D white;

        /// <summary>
        /// textureFormat and mipChain are ignored, and pixels are always held as Color32, zeroed.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height;
            pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                Array.Fill(white.pixels, new Color32(255, 255, 255, 255));
                return white;
            }
        }

        private Color32[] Readable => readable ? pixels : throw new InvalidOperationException($"Texture '{name}' is not readable.");
        private int Index(int x, int y) => wrapMode == TextureWrapMode.Clamp
            ? Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)
            : (y % height + height) % height * width + (x % width + width) % width;

        public Color GetPixel(int x, int y) => Readable[Index(x, y)];
        public void SetPixel(int x, int y, Color color) =>
            Readable[Index(x, y)] = new Color32(Byte(color.r), Byte(color.g), Byte(color.b), Byte(color.a));
        public Color32[] GetPixels32() => (Color32[])Readable.Clone();
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != width * height) throw new ArgumentException($"SetPixels32 needs {width * height} colors, got {colors.Length}.");
            Array.Copy(colors, Readable, colors.Length);
        }
        /// <summary>
        /// Apply has no upload to do. The overload only records makeNoLongerReadable, after which
        /// pixel reads throw.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) => readable &= !makeNoLongerReadable;
        private static byte Byte(float v) => (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);

        public byte[] EncodeToPNG()
        {
            Color32[] source = Readable;
            var raw = new MemoryStream();
            for (int y = height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width; x++) { Color32 c = source[y * width + x]; raw.Write(new[] { c.r, c.g, c.b, c.a }); }
            }
            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true)) raw.WriteTo(z);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            BigEndian(header, 0, (uint)width); BigEndian(header, 4, (uint)height);
            header[8] = 8; header[9] = 6;
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", packed.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void BigEndian(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            var length = new byte[4];
            var body = new byte[4 + data.Length];
            BigEndian(length, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
            data.CopyTo(body, 4);
            var crc = new byte[4];
            BigEndian(crc, 0, Crc32(body));
            png.Write(length); png.Write(body); png.Write(crc);
        }

        internal static uint Crc32(byte[] bytes)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }

        internal static Texture2D Blank(int width, int height)
        {
            var t = new Texture2D(width, height, TextureFormat.RGBA32, false);
            Array.Fill(t.pixels, new Color32(0, 0, 0, 255));
            return t;
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) { this.width = width; this.height = height; }
        public int antiAliasing { get; set; } = 1;
        public bool autoGenerateMips { get; set; } = true;
        public bool useMipMap { get; set; }
        /// <summary>
        /// Create reports success without allocating anything, and Release does nothing.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
    }

    public static class ScreenCapture
    {
        /// <summary>
        /// This gives an opaque black texture of the screen size instead of the rendered frame that
        /// Unity captures.
        /// </summary>
        public static Texture2D CaptureScreenshotAsTexture() => Texture2D.Blank(Screen.width, Screen.height);
        /// <summary>
        /// The file is written at once as PNG of that black texture, whereas Unity captures at the
        /// end of the frame.
        /// </summary>
        public static void CaptureScreenshot(string filename) => File.WriteAllBytes(filename, CaptureScreenshotAsTexture().EncodeToPNG());
    }
}
