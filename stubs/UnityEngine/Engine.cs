// Stand-in for Unity's engine services (UnityEngine): Time and Input driven by the host, textures
// and sprites that keep their pixels, Canvas and a ParticleSystem whose emission is capped.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float realtimeSinceStartup { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float deltaTime => unscaledDeltaTime * timeScale;
        public static float timeScale { get; set; } = 1f;

        /// <summary>The host starts a frame that lasted the given real seconds.</summary>
        public static void Step(float seconds)
        {
            unscaledDeltaTime = seconds;
            realtimeSinceStartup += seconds;
        }
    }

    public enum KeyCode
    {
        Alpha1 = 49, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6,
        RightControl = 305, LeftControl = 306
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new(), Pressed = new();

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);

        /// <summary>The host presses keys: held from now, and down for the coming frame.</summary>
        public static void Press(params KeyCode[] keys)
        {
            foreach (var key in keys)
                if (Held.Add(key)) Pressed.Add(key);
        }

        /// <summary>The host releases every key.</summary>
        public static void ReleaseAll() { Held.Clear(); Pressed.Clear(); }

        /// <summary>The host ends a frame: keys pressed during it are no longer new.</summary>
        public static void EndFrame() => Pressed.Clear();
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }

        public void SetPixels(Color[] colors) => _pixels = (Color[])colors.Clone();
        public Color GetPixel(int x, int y) => _pixels[y * width + x];
        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture };
    }

    public sealed class Canvas : Behaviour
    {
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
    }

    /// <summary>
    /// Particles as a count: the game's own emission runs while the system plays, and every emission,
    /// the game's or Emit's, stops at main.maxParticles.
    /// </summary>
    public sealed class ParticleSystem : Component
    {
        private float _carry;

        public struct MainModule
        {
            private readonly ParticleSystem _system;
            internal MainModule(ParticleSystem system) => _system = system;

            public int maxParticles
            {
                get => _system.MaxParticles;
                set => _system.MaxParticles = value;
            }
        }

        internal int MaxParticles = 1000;

        public MainModule main => new(this);
        public int particleCount { get; private set; }

        /// <summary>Particles the game itself emits per second while the system is active.</summary>
        public float emissionRate { get; set; }

        public void Emit(int count) => particleCount = Math.Min(MaxParticles, particleCount + Math.Max(0, count));

        /// <summary>The host advances the game's own emission by one frame of game time.</summary>
        public void Simulate(float seconds)
        {
            _carry += emissionRate * seconds;
            int whole = (int)_carry;
            _carry -= whole;
            Emit(whole);
        }

        public void Clear() => particleCount = 0;
    }
}
