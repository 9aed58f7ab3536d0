/*
 * Stand-in for the parts of the engine's API (UnityEngine) that the mod calls. Textures hold real
 * pixels in a SkiaSharp bitmap (top row first; the engine's y axis runs bottom-up, which SetPixels
 * and ReadPixels turn around), and images are decoded, encoded and scaled for real. The GUI part
 * records what is drawn and hands out the stand-in game's scripted input (see StandInGui.cs).
 */
using System;
using SkiaSharp;
using StandIn;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>
        /// Destruction here is immediate and frees only a texture's bitmap, and any other object is
        /// left alone; Unity defers Destroy until after the current frame's update.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is Texture texture && texture.bitmap != null)
            {
                Gui.LiveTextures--;
                texture.bitmap.Dispose();
                texture.bitmap = null;
            }
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color gray => new Color(0.5f, 0.5f, 0.5f, 1f);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);

        public static float Distance(Vector2 a, Vector2 b)
        {
            return (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float yMax => y + height;

        public bool Contains(Vector2 point)
        {
            return point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
        }

        public override string ToString()
        {
            return $"({x:0},{y:0}) {width:0}x{height:0}";
        }
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
    }

    public enum TextureFormat
    {
        RGB24,
        RGBA32,
    }

    public enum RenderTextureFormat
    {
        ARGB32,
    }

    public enum ScaleMode
    {
        ScaleToFit,
    }

    public class Texture : Object
    {
        internal SKBitmap bitmap;

        internal Texture(int width, int height)
        {
            bitmap = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
            Gui.LiveTextures++;
        }

        public int width => bitmap.Width;
        public int height => bitmap.Height;
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// The texture format and mipChain arguments are ignored, so every texture gets an alpha
        /// channel; in Unity an RGB24 texture has none.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height)
        {
        }

        /// <summary>Row by row from the bottom row up, as the engine orders them.</summary>
        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < colors.Length; i++)
            {
                Color c = colors[i];
                bitmap.SetPixel(i % width, height - 1 - i / width, new SKColor(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a)));
            }
        }

        /// <summary>
        /// Empty here, since SetPixels already writes into the bitmap; in Unity, pixels set on a
        /// texture only reach the GPU copy when Apply is called.
        /// </summary>
        public void Apply()
        {
        }

        /// <summary>Copies a rectangle of the active render texture (bottom-left origin) into this one at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            SKBitmap from = RenderTexture.active.bitmap;
            using SKCanvas canvas = new SKCanvas(bitmap);
            SKRect src = SKRect.Create(source.x, from.Height - source.y - source.height, source.width, source.height);
            SKRect dest = SKRect.Create(destX, height - destY - source.height, source.width, source.height);
            canvas.DrawBitmap(from, src, dest);
        }

        internal void Replace(SKBitmap decoded)
        {
            bitmap?.Dispose();
            bitmap = decoded;
        }

        private static byte ToByte(float v) => (byte)Math.Round(Mathf.Clamp(v, 0f, 1f) * 255f);
    }

    public sealed class RenderTexture : Texture
    {
        private RenderTexture(int width, int height) : base(width, height)
        {
        }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Each call makes a new texture, and depthBuffer and format are ignored; Unity hands out
        /// temporaries from a pool and reuses released ones.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            return new RenderTexture(width, height);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            Destroy(temp);
        }
    }

    public static class Graphics
    {
        /// <summary>Scales the whole source into the render texture.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            source.bitmap.ScalePixels(dest.bitmap, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None));
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG or JPEG bytes into the texture, which takes the image's size; false for bytes that are no image.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return false;
            }
            using SKData encoded = SKData.CreateCopy(data);
            using SKCodec codec = SKCodec.Create(encoded);
            using SKBitmap decoded = codec == null ? null : SKBitmap.Decode(codec);
            // Bytes that do not decode leave the texture as it was; Unity in that case turns the
            // texture into a small question-mark image.
            if (decoded == null)
            {
                return false;
            }
            tex.Replace(decoded.Copy(SKColorType.Rgba8888));
            return true;
        }

        public static byte[] EncodeToJPG(Texture2D tex, int quality)
        {
            return Encode(tex, SKEncodedImageFormat.Jpeg, quality);
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            return Encode(tex, SKEncodedImageFormat.Png, 100);
        }

        private static byte[] Encode(Texture2D tex, SKEncodedImageFormat format, int quality)
        {
            using SKImage image = SKImage.FromBitmap(tex.bitmap);
            using SKData data = image.Encode(format, quality);
            return data.ToArray();
        }
    }

    public enum EventType
    {
        MouseDown,
        MouseUp,
        MouseDrag,
        ScrollWheel,
        Repaint,
        Used,
    }

    public sealed class Event
    {
        public EventType type = EventType.Repaint;
        public Vector2 mousePosition;
        public Vector2 delta;
        public int button;

        public static Event current { get; set; } = new Event();

        public void Use()
        {
            type = EventType.Used;
        }
    }

    public static class GUI
    {
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
        {
            Gui.Draw("texture", $"{image.name} {image.width}x{image.height}", position).Texture = image;
        }
    }
}
