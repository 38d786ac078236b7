/*
 * Stand-in for the engine's effects and rendering data (namespaces UnityEngine and
 * UnityEngine.Rendering): particle systems and their colour modules, gradients, lights, renderers,
 * materials, shaders and textures with real pixels. Nothing is drawn; Graphics.Blit and ReadPixels
 * copy pixels on the CPU.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
    public enum TextureDimension { Unknown, Tex2D, Tex3D, Cube }
}

namespace UnityEngine
{
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha; public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        // Linear blend between the keys on each side of time.
        public Color Evaluate(float time)
        {
            float r = Sample(colorKeys.Select(k => (k.time, k.color.r)), time);
            float g = Sample(colorKeys.Select(k => (k.time, k.color.g)), time);
            float b = Sample(colorKeys.Select(k => (k.time, k.color.b)), time);
            return new Color(r, g, b, Sample(alphaKeys.Select(k => (k.time, k.alpha)), time));
        }

        private static float Sample(IEnumerable<(float time, float value)> keys, float t)
        {
            var k = keys.OrderBy(p => p.time).ToArray();
            if (t <= k[0].time) return k[0].value;
            for (int i = 1; i < k.Length; i++)
                if (t <= k[i].time)
                    return k[i - 1].value + (k[i].value - k[i - 1].value) * (t - k[i - 1].time) / (k[i].time - k[i - 1].time);
            return k[k.Length - 1].value;
        }
    }

    public class ParticleSystem : Component
    {
        private MinMaxGradient m_startColor = new MinMaxGradient(Color.white);
        private MinMaxGradient m_lifetimeColor = new MinMaxGradient(Color.white);
        private bool m_lifetimeEnabled;

        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        // The modules are views that write straight back to their system.
        public struct MainModule
        {
            private readonly ParticleSystem m_ps;
            internal MainModule(ParticleSystem ps) { m_ps = ps; }
            public MinMaxGradient startColor { get => m_ps.m_startColor; set => m_ps.m_startColor = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => m_ps.m_lifetimeEnabled; set => m_ps.m_lifetimeEnabled = value; }
            public MinMaxGradient color { get => m_ps.m_lifetimeColor; set => m_ps.m_lifetimeColor = value; }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }

            // One colour or one gradient is kept in the Max slot, as the engine does.
            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
        }
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
    }

    public class Renderer : Component
    {
        private Material[] m_shared = new Material[0];
        private bool m_instanced;

        public Material[] sharedMaterials
        {
            get => (Material[])m_shared.Clone();
            set => m_shared = (Material[])value.Clone();
        }

        // The first read swaps each shared material for a copy that belongs to this renderer.
        public Material[] materials
        {
            get
            {
                if (!m_instanced)
                {
                    m_shared = m_shared.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
                    m_instanced = true;
                }
                return sharedMaterials;
            }
        }
    }

    public class ParticleSystemRenderer : Renderer { }

    public class Shader : Object
    {
        private static readonly List<Shader> s_all = new List<Shader>();
        private readonly (string name, ShaderPropertyType type, TextureDimension dimension)[] m_props;

        // A shader with its property list; every shader made is found by Shader.Find.
        public Shader(string name, params (string name, ShaderPropertyType type)[] properties)
        {
            this.name = name;
            m_props = properties.Select(p => (p.name, p.type, p.type == ShaderPropertyType.Texture ? TextureDimension.Tex2D : TextureDimension.Unknown)).ToArray();
            s_all.Add(this);
        }

        public static Shader Find(string name) => s_all.FirstOrDefault(s => s != null && s.name == name);
        public int GetPropertyCount() => m_props.Length;
        public string GetPropertyName(int index) => m_props[index].name;
        public ShaderPropertyType GetPropertyType(int index) => m_props[index].type;
        public TextureDimension GetPropertyTextureDimension(int index) => m_props[index].dimension;
        internal bool Has(string property) => m_props.Any(p => p.name == property);
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();

        public Material(Shader shader) { this.shader = shader; name = shader.name; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            mainTextureScale = source.mainTextureScale;
            mainTextureOffset = source.mainTextureOffset;
            foreach (var kv in source.m_colors) m_colors[kv.Key] = kv.Value;
            foreach (var kv in source.m_textures) m_textures[kv.Key] = kv.Value;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public Vector2 mainTextureOffset { get; set; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => shader.Has(name);
        public void SetColor(string name, Color value) => m_colors[name] = value;
        public Color GetColor(string name) => m_colors.TryGetValue(name, out var c) ? c : Color.black;
        public void SetTexture(string name, Texture value) => m_textures[name] = value;
        public Texture GetTexture(string name) => m_textures.TryGetValue(name, out var t) ? t : null;
    }

    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Texture : Object
    {
        internal Color32[] m_pixels;
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        protected Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color32[width * height];
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : base(width, height) { }
        /// <summary>
        /// The format, mip chain and linear flags are ignored here, so every texture is just width
        /// by height Color32 pixels; in Unity they choose the pixel format, the mip levels and the
        /// colour space.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : base(width, height) { }

        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();
        public void SetPixels32(Color32[] colors) => m_pixels = (Color32[])colors.Clone();

        // Copies a block of the active render target into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var src = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels needs an active render target.");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    m_pixels[(destY + y) * width + destX + x] = src.m_pixels[((int)source.y + y) * src.width + (int)source.x + x];
        }

        // Pixels live on the CPU here, so there is nothing to upload.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        private RenderTexture(int width, int height) : base(width, height) { }

        /// <summary>
        /// Each call makes a new texture, and the depth, format and readWrite arguments are
        /// ignored; Unity may hand back a pooled texture released earlier.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture(width, height) { name = "TempBuffer" };

        /// <summary>
        /// Releasing destroys the texture here, so it compares equal to null afterwards; Unity
        /// returns it to its pool for reuse instead.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        // Copies source into dest, sampling the nearest source pixel when the sizes differ.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // This copy ignores the source's filterMode and leaves RenderTexture.active unchanged,
            // whereas Unity's Blit samples with the filter mode and makes dest the active target.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.m_pixels[y * dest.width + x] = source.m_pixels[(y * source.height / dest.height) * source.width + x * source.width / dest.width];
        }
    }
}
