// Stand-in for the Unity engine (UnityEngine), which is not here: only the members that the
// plug-in calls. The renderer is a plain CPU one that still computes: a texture holds its pixels,
// rows bottom-up as in Unity, and Graphics/GL draw into the render texture that is the target.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32, Quote = 39,
        Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270,
        KeypadEnter = 271, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304,
        RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308, LeftWindows = 311,
        SysReq = 317, Menu = 319
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }

        public static Color white { get { return new Color(1, 1, 1, 1); } }
        public static Color black { get { return new Color(0, 0, 0, 1); } }
    }

    public class Object
    {
        public string name { get; set; }
    }

    public enum LogType { Error = 0, Warning = 2, Log = 3 }

    // Unity's console: each message with its level. The context only picks an object out in the editor.
    public static class Debug
    {
        public static void Log(object message, Object context = null)
        {
            Write(LogType.Log, message);
        }

        public static void LogWarning(object message, Object context = null)
        {
            Write(LogType.Warning, message);
        }

        public static void LogError(object message, Object context = null)
        {
            Write(LogType.Error, message);
        }

        private static void Write(LogType type, object message)
        {
            Console.WriteLine(type + ": " + message);
        }
    }

    public static class Application
    {
        // As in a Unity player: the StreamingAssets folder beside the running program.
        public static string streamingAssetsPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StreamingAssets"); }
        }
    }

    public enum FilterMode { Trilinear = 2 }

    public enum TextureFormat { ARGB32 = 5 }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }
    }

    public class Texture2D
    {
        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; }
        internal Color[] pixels;

        /// <summary>
        /// format and mipChain are ignored here: every texture holds float colours with no mipmaps,
        /// whatever format is asked for.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            Resize(width, height);
        }

        public void Resize(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        /// <summary>
        /// This stub takes an array of any length without checking it against width times height,
        /// and it leaves width and height unchanged; Unity rejects an array too small for the
        /// texture.
        /// </summary>
        public void SetPixels(Color[] colors)
        {
            pixels = (Color[])colors.Clone();
        }

        public Color[] GetPixels()
        {
            return (Color[])pixels.Clone();
        }

        // Uploads to the GPU in Unity; the pixels here are already where they are drawn from.
        public void Apply(bool updateMipmaps)
        {
        }

        // Copies the source rect of the render target, in its pixels, into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture target = Graphics.target;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * width + destX + x] = target.pixels[((int)source.y + y) * target.width + (int)source.x + x];
        }

        public byte[] EncodeToPNG()
        {
            using (Bitmap bitmap = new Bitmap(width, height))
            using (MemoryStream stream = new MemoryStream())
            {
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                    {
                        Color c = pixels[(height - 1 - y) * width + x];
                        bitmap.SetPixel(x, y, System.Drawing.Color.FromArgb((int)(255 * c.a), (int)(255 * c.r), (int)(255 * c.g), (int)(255 * c.b)));
                    }
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }
    }

    public class RenderTexture
    {
        public int width { get; private set; }
        public int height { get; private set; }
        internal Color[] pixels;

        /// <summary>
        /// depth is dropped: this render texture keeps colours only, with no depth buffer.
        /// </summary>
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }
    }

    public static class Graphics
    {
        internal static RenderTexture target;

        public static void SetRenderTarget(RenderTexture rt)
        {
            target = rt;
        }

        // Draws the texture scaled into the rect, in GL.LoadPixelMatrix's units, nearest texel;
        // the texture's top row lands on the rect's y side.
        public static void DrawTexture(Rect screenRect, Texture2D texture)
        {
            for (int py = 0; py < target.height; py++)
                for (int px = 0; px < target.width; px++)
                {
                    float u = (GL.left + (px + 0.5f) / target.width * (GL.right - GL.left) - screenRect.x) / screenRect.width;
                    float v = (GL.bottom + (py + 0.5f) / target.height * (GL.top - GL.bottom) - screenRect.y) / screenRect.height;
                    if (u < 0 || u >= 1 || v < 0 || v >= 1)
                        continue;
                    int tx = (int)(u * texture.width);
                    int ty = texture.height - 1 - (int)(v * texture.height);
                    target.pixels[py * target.width + px] = texture.pixels[ty * texture.width + tx];
                }
        }
    }

    public static class GL
    {
        internal static float left, right, bottom, top;

        public static void LoadPixelMatrix(float left, float right, float bottom, float top)
        {
            GL.left = left; GL.right = right; GL.bottom = bottom; GL.top = top;
        }

        /// <summary>
        /// clearDepth has no effect in this stub, since no depth is kept; with clearColor false the
        /// call changes nothing.
        /// </summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            if (clearColor)
                for (int i = 0; i < Graphics.target.pixels.Length; i++)
                    Graphics.target.pixels[i] = backgroundColor;
        }
    }
}
