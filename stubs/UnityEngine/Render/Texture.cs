// Stand-in for Unity's engine (UnityEngine): textures that hold their pixels, render targets, image decoding and encoding.
using System;
using System.IO;

namespace UnityEngine {
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAHalf = 17, RGBAFloat = 20 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11 }

    public class Texture : Object {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        // Rows run bottom-up as in Unity: index y * width + x, y = 0 is the bottom row.
        internal Color[] pixels;

        internal static void Copy(Color[] source, int sourceWidth, int sourceHeight, int x, int y, int w, int h,
                Color[] target, int targetWidth, int targetHeight, int destX, int destY, Func<Color, Color> store) {
            for (int row = 0; row < h; row++) {
                int sy = y + row, ty = destY + row;
                if (sy < 0 || sy >= sourceHeight || ty < 0 || ty >= targetHeight) continue;
                for (int column = 0; column < w; column++) {
                    int sx = x + column, tx = destX + column;
                    if (sx < 0 || sx >= sourceWidth || tx < 0 || tx >= targetWidth) continue;
                    target[ty * targetWidth + tx] = store(source[sy * sourceWidth + sx]);
                }
            }
        }
    }

    public class Texture2D : Texture {
        static Texture2D white;
        TextureFormat textureFormat;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive.");
            this.textureFormat = textureFormat;
            Allocate(width, height);
        }

        public TextureFormat format => textureFormat;
        public bool isReadable { get; private set; } = true;

        public static Texture2D whiteTexture {
            get {
                if (white == null) {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = Color.white;
                }
                return white;
            }
        }

        void Allocate(int w, int h) {
            base.width = w; base.height = h;
            pixels = new Color[w * h];
            Color blank = Store(new Color(0f, 0f, 0f, 0f));
            for (int i = 0; i < pixels.Length; i++) pixels[i] = blank;
        }

        // What the format keeps of a colour: 8-bit formats keep 1/255 steps, RGB24 has no alpha, Alpha8 only alpha.
        Color Store(Color c) {
            switch (textureFormat) {
                case TextureFormat.RGBAHalf:
                case TextureFormat.RGBAFloat: return c;
                case TextureFormat.RGB24: c.a = 1f; break;
                case TextureFormat.Alpha8: c.r = c.g = c.b = 1f; break;
            }
            return new Color(Quantize(c.r), Quantize(c.g), Quantize(c.b), Quantize(c.a));
        }

        static float Quantize(float v) => (byte)Math.Round(Mathf.Clamp01(v) * 255f) / 255f;

        public void SetPixel(int x, int y, Color color) {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            pixels[y * width + x] = Store(color);
        }

        /// <summary>
        /// This stub returns the pixels even after isReadable turns false, unlike Unity, which
        /// throws for a texture that is not readable.
        /// </summary>
        public Color32[] GetPixels32() {
            var result = new Color32[pixels.Length];
            for (int i = 0; i < pixels.Length; i++) result[i] = pixels[i];
            return result;
        }

        public void SetPixels(Color[] colors) {
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < colors.Length; i++) pixels[i] = Store(colors[i]);
        }

        public void SetPixels32(Color32[] colors) {
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < colors.Length; i++) pixels[i] = Store(colors[i]);
        }

        /// <summary>
        /// Apply here only records makeNoLongerReadable and ignores updateMipmaps, unlike Unity,
        /// whose Apply uploads the pixels to the GPU and rebuilds mipmaps.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }

        public bool Resize(int width, int height) {
            if (width <= 0 || height <= 0) return false;
            Allocate(width, height);
            return true;
        }

        // Reads from the active render target; rows of the source rect start at its bottom, as in Unity.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true) {
            RenderTexture target = RenderTexture.active;
            if (target == null || target.pixels == null) return;
            Copy(target.pixels, target.width, target.height, (int)source.x, (int)source.y, (int)source.width, (int)source.height,
                pixels, width, height, destX, destY, Store);
        }

        internal void Replace(int w, int h, TextureFormat newFormat, Color[] colors) {
            textureFormat = newFormat;
            base.width = w; base.height = h;
            pixels = colors;
        }
    }

    public static class ImageConversion {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        // Decodes PNG and JPG like Unity: stb gives rows top-down, the texture keeps them bottom-up.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length < 4) return false;
            bool png = data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47;
            bool jpg = data[0] == 0xFF && data[1] == 0xD8;
            if (!png && !jpg) return false;
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image == null || image.Data == null || image.Width <= 0 || image.Height <= 0) return false;
            bool alpha = png && (image.SourceComp == StbImageSharp.ColorComponents.RedGreenBlueAlpha || image.SourceComp == StbImageSharp.ColorComponents.GreyAlpha);
            int w = image.Width, h = image.Height;
            var colors = new Color[w * h];
            for (int y = 0; y < h; y++) {
                int sourceRow = (h - 1 - y) * w * 4;
                for (int x = 0; x < w; x++) {
                    int i = sourceRow + x * 4;
                    colors[y * w + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], alpha ? image.Data[i + 3] : (byte)255);
                }
            }
            tex.Replace(w, h, alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24, colors);
            if (markNonReadable) tex.Apply(false, true);
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex) {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            bool alpha = tex.format != TextureFormat.RGB24;
            int channels = alpha ? 4 : 3, w = tex.width, h = tex.height;
            var data = new byte[w * h * channels];
            for (int y = 0; y < h; y++) {
                int targetRow = (h - 1 - y) * w * channels;
                for (int x = 0; x < w; x++) {
                    Color32 c = tex.pixels[y * w + x];
                    int i = targetRow + x * channels;
                    data[i] = c.r; data[i + 1] = c.g; data[i + 2] = c.b;
                    if (alpha) data[i + 3] = c.a;
                }
            }
            using (var stream = new MemoryStream()) {
                new StbImageWriteSharp.ImageWriter().WritePng(data, w, h,
                    alpha ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha : StbImageWriteSharp.ColorComponents.RedGreenBlue, stream);
                return stream.ToArray();
            }
        }
    }

    public class RenderTexture : Texture {
        bool created;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) {
            base.width = width; base.height = height;
            this.depth = depth; this.format = format;
        }

        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;

        public bool Create() {
            if (width <= 0 || height <= 0) return false;
            if (!created || pixels == null || pixels.Length != width * height) pixels = new Color[width * height];
            created = true;
            return true;
        }

        public bool IsCreated() => created;

        public void Release() { created = false; pixels = null; }

        // Rendering with nothing drawn clears the target to the camera's background.
        internal void Clear(Color color) {
            if (pixels == null) Create();
            for (int i = 0; i < pixels.Length; i++) pixels[i] = color;
        }
    }

    public sealed class Sprite : Object {
        public Texture2D texture { get; internal set; }
    }
}

namespace UnityEngine.Sprites {
    public static class DataUtility {
        /// <summary>
        /// This stub always returns the whole 0..1 range and ignores the sprite, unlike Unity,
        /// which returns the sprite's inner rectangle within its texture.
        /// </summary>
        public static Vector4 GetInnerUV(Sprite sprite) => new Vector4(0f, 0f, 1f, 1f);
    }
}
