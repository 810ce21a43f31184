// Stand-in for the engine's value types and helpers (UnityEngine): vectors, colours, rects, maths,
// random numbers, input fed by the host, textures, sprites, materials and the like. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float k) => new Vector2(a.x * k, a.y * k);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override string ToString() => $"({x}, {y})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float k) => new Vector3(a.x * k, a.y * k, a.z * k);
        public static Vector3 operator *(float k, Vector3 a) => a * k;
        public static Vector3 operator /(Vector3 a, float k) => new Vector3(a.x / k, a.y / k, a.z / k);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Quaternion
    {
        /// <summary>
        /// Holds only the z angle given to Euler, with x and y dropped and no rotation maths,
        /// unlike Unity's four-component quaternion.
        /// </summary>
        public float z;
        public static Quaternion identity => default;
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { z = z };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
        /// <summary>
        /// Exact comparison of each channel; Unity's Color == allows a tiny difference, as Vector4
        /// does.
        /// </summary>
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object o) => o is Color c && c == this;
        public override int GetHashCode() => (r, g, b, a).GetHashCode();
        public override string ToString() => ColorUtility.ToHtmlStringRGBA(this);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class ColorUtility
    {
        private static int Byte(float v) => (int)MathF.Round(Mathf.Clamp01(v) * 255f);
        public static string ToHtmlStringRGB(Color c) => $"{Byte(c.r):X2}{Byte(c.g):X2}{Byte(c.b):X2}";
        public static string ToHtmlStringRGBA(Color c) => ToHtmlStringRGB(c) + $"{Byte(c.a):X2}";

        public static bool TryParseHtmlString(string s, out Color c)
        {
            c = default;
            s = s.Trim().TrimStart('#');
            // Only six or eight hex digits pass; Unity also takes the three and four digit short
            // forms and colour names.
            if ((s.Length != 6 && s.Length != 8) || !uint.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out _)) return false;
            float Part(int i) => Convert.ToInt32(s.Substring(i, 2), 16) / 255f;
            c = new Color(Part(0), Part(2), Part(4), s.Length == 8 ? Part(6) : 1f);
            return true;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 size => new Vector2(width, height);
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
    }

    public struct Bounds
    {
        public Vector3 center, extents;
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Abs(float v) => Math.Abs(v);
        public static float Sin(float v) => MathF.Sin(v);
        public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
    }

    public static class Random
    {
        /// <summary>
        /// Fixed seed, so every run draws the same sequence; Unity seeds from an arbitrary value
        /// such as the clock at start.
        /// </summary>
        private static readonly System.Random Source = new System.Random(7);
        public static float value => (float)Source.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : Source.Next(min, max);
    }

    public enum KeyCode
    {
        None, A, D, S, W,
        Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt
    }

    // Keys and mouse buttons as the host sets them.
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly bool[] Buttons = new bool[3];

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetMouseButton(int button) => button >= 0 && button < 3 && Buttons[button];

        public static void SetKey(KeyCode key, bool held)
        {
            if (held && Held.Add(key)) Down.Add(key);
            if (!held) Held.Remove(key);
        }

        public static void SetMouseButton(int button, bool held) => Buttons[button] = held;

        public static void Reset()
        {
            Held.Clear();
            Down.Clear();
            Array.Clear(Buttons);
        }

        internal static void EndFrame() => Down.Clear();
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Texture2D : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        /// <summary>
        /// Pixels are not kept and Apply does nothing; Unity stores and uploads them.
        /// </summary>
        public void SetPixels32(Color32[] pixels) { }
        public void Apply() { }
    }

    public static class ImageConversion
    {
        // Reads the size from a PNG's header; anything else is refused.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // Only a PNG's size is read and no pixels are kept; Unity also decodes JPG data and
            // replaces the texture's contents.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(sig)) return false;
            tex.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            tex.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;
        public float pixelsPerUnit;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }

    public class Material : Object
    {
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        public Material() { }
        public Material(Material source) { _colors = new Dictionary<int, Color>(source._colors); name = source.name; }
        /// <summary>
        /// True only for ids given to SetColor on this material or its source, while Unity answers
        /// from the shader's properties.
        /// </summary>
        public bool HasProperty(int id) => _colors.ContainsKey(id);
        public Color GetColor(int id) => _colors.TryGetValue(id, out Color c) ? c : default;
        public void SetColor(int id, Color c) => _colors[id] = c;
    }

    public static class Shader
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        public static int PropertyToID(string name) => Ids.TryGetValue(name, out int id) ? id : Ids[name] = Ids.Count + 1;
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
    }

    public class Light : Behaviour
    {
        public Color color = Color.white;
    }

    public class Collider : Component
    {
        public Vector3 size = Vector3.one;
        public Bounds bounds => new Bounds { center = transform.position + Vector3.up * (size.y / 2f), extents = size / 2f };
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Any Camera component, enabled or not, is returned; Unity picks an enabled camera tagged
        /// MainCamera.
        /// </summary>
        public static Camera main => Engine.All<Camera>().FirstOrDefault();
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        /// <summary>
        /// Returns the nearest Canvas, this one included, not the topmost one that Unity's
        /// rootCanvas gives.
        /// </summary>
        public Canvas rootCanvas => GetComponentInParent<Canvas>();
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera is ignored and world x and y pass through unprojected;
        /// RectangleContainsScreenPoint likewise ignores it and assumes an unrotated rect.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 world) => new Vector2(world.x, world.y);

        public static bool RectangleContainsScreenPoint(RectTransform r, Vector2 screen, Camera cam)
        {
            Vector3[] c = new Vector3[4];
            r.GetWorldCorners(c);
            return screen.x >= c[0].x && screen.x <= c[2].x && screen.y >= c[0].y && screen.y <= c[2].y;
        }
    }

    public class AudioClip : Object { }

    // Plays nothing; records what it was asked to play.
    public class AudioSource : Behaviour
    {
        public static readonly List<string> Played = new List<string>();
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public bool playOnAwake = true, bypassReverbZones;
        public float spatialBlend, reverbZoneMix, pitch = 1f;
        public AudioClip clip;

        public void PlayOneShot(AudioClip clip, float volume) => Played.Add(clip.name);
        public void Play() { if (clip != null) Played.Add(clip.name); }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
