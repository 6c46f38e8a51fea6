// Stand-in for UnityEngine's textures: RGBA32 pixels kept in memory, rows from the bottom as
// Unity keeps them; pictures decoded through StbImageSharp. Nothing is drawn on a GPU.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using StbImageSharp;

namespace UnityEngine
{
    public class Texture : Object
    {
        internal Color32[] Pixels = new Color32[0];
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; }

        internal void Resize(int w, int h) { width = w; height = h; Pixels = new Color32[w * h]; }
    }

    public sealed class Texture2D : Texture
    {
        private readonly bool linear;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear = false)
        {
            Resize(width, height);
            this.linear = linear;
        }

        public bool isDataSRGB => !linear;

        public Il2CppStructArray<Color32> GetPixels32() => Pixels;
        public void SetPixels32(Il2CppStructArray<Color32> pixels) => Pixels = pixels.ToArray();
        /// <summary>
        /// Does nothing in this stub, whereas Unity uploads the pixels to the GPU. Here pixels set
        /// are seen at once, with or without Apply.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>Copies from the active render texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active ?? throw new InvalidOperationException("no active render texture");
            for (var y = 0; y < (int)source.height; y++)
                for (var x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < from.width && sy < from.height && dx < width && dy < height)
                        Pixels[dy * width + dx] = from.Pixels[sy * from.width + sx];
                }
        }
    }

    public sealed class RenderTexture : Texture
    {
        private bool created;
        public RenderTexture(int width, int height, int depth) => Resize(width, height);
        public int antiAliasing { get; set; } = 1;

        /// <summary>How many times a camera has rendered into this texture (the host's to read).</summary>
        public int Renders { get; internal set; }

        public static RenderTexture active { get; set; }

        public bool Create() => created = true;
        public bool IsCreated() => created && this != null;

        public static RenderTexture GetTemporary(int width, int height, int depth = 0,
            RenderTextureFormat format = RenderTextureFormat.ARGB32, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            var t = new RenderTexture(width, height, depth);
            t.Create();
            return t;
        }

        public static void ReleaseTemporary(RenderTexture t) => Destroy(t);

        protected override void OnDestroy() => created = false;
    }

    public static class Graphics
    {
        /// <summary>Copies the pixels, the nearest sample where the sizes differ.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // This stub takes the nearest pixel on the CPU. Unity draws on the GPU with the
            // source's filter mode and also leaves dest as the active render texture, which this
            // stub does not change.
            for (var y = 0; y < dest.height; y++)
                for (var x = 0; x < dest.width; x++)
                    dest.Pixels[y * dest.width + x] =
                        source.Pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG or JPEG into the texture, which takes the picture's size.</summary>
        public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable = false)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            texture.Resize(image.Width, image.Height);
            for (var y = 0; y < image.Height; y++)
                for (var x = 0; x < image.Width; x++)
                {
                    var i = ((image.Height - 1 - y) * image.Width + x) * 4;
                    texture.Pixels[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            return true;
        }
    }
}
