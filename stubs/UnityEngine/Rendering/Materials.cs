// Stand-in for Unity's materials, shaders, textures, sprites and fonts: they hold what is set on them; nothing is compiled or uploaded.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        Shader() { }

        /// <summary>Every name is found: there are no shader files to miss, and nothing is compiled.</summary>
        public static Shader Find(string name)
        {
            lock (found)
            {
                if (!found.TryGetValue(name, out var s) || !s) found[name] = s = new Shader { name = name };
                return s;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        readonly Dictionary<int, Vector2> scales = new Dictionary<int, Vector2>();
        readonly HashSet<string> keywords = new HashSet<string>();

        readonly Shader shader;

        public Material(Shader shader)
        {
            if (!shader) throw new ArgumentNullException(nameof(shader), "Creating a material from a null shader");
            this.shader = shader;
        }

        public Material(Material source)
        {
            if (!source) throw new ArgumentNullException(nameof(source), "Creating a material from a null material");
            shader = source.shader;
            name = source.name;
            foreach (var kv in source.values) values[kv.Key] = kv.Value;
            foreach (var kv in source.scales) scales[kv.Key] = kv.Value;
            keywords.UnionWith(source.keywords);
        }

        /// <summary>True for the properties that have been set on this material (there is no shader to declare others).</summary>
        public bool HasProperty(string name) => values.ContainsKey(Shader.PropertyToID(name)) || scales.ContainsKey(Shader.PropertyToID(name));

        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public void SetVector(string name, Vector4 value) => values[Shader.PropertyToID(name)] = value;
        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;
        public void SetTextureScale(string name, Vector2 value) => scales[Shader.PropertyToID(name)] = value;

        public Color GetColor(string name) => values.TryGetValue(Shader.PropertyToID(name), out var v) && v is Color c ? c : default;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void SetColor(int nameID, Color value) => values[nameID] = value;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            values.Clear();
            if (other != null) foreach (var kv in other.values) values[kv.Key] = kv.Value;
        }
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D white;
        readonly Color[] pixels;

        /// <summary>
        /// textureFormat and mipChain are ignored here. Every texture holds one level of Color
        /// pixels, whereas in Unity they choose the pixel layout and whether mip levels are made.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive");
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        /// <summary>A 4x4 white texture, as Unity's.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = Color.white;
                return white;
            }
        }

        /// <summary>Coordinates outside the texture are clamped or repeated by wrapMode.</summary>
        public void SetPixel(int x, int y, Color color) => pixels[Index(x, y)] = color;

        /// <summary>Uploads to the GPU in Unity; there is none here.</summary>
        public void Apply() { }

        int Index(int x, int y) => Wrap(y, height) * width + Wrap(x, width);
        int Wrap(int v, int size)
        {
            if (wrapMode == TextureWrapMode.Clamp) return Math.Clamp(v, 0, size - 1);
            int m = ((v % size) + size) % size;
            return m;
        }
    }

    public sealed class RenderTexture : Texture
    {
        /// <summary>The depth buffer's bits only matter to a GPU.</summary>
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }
    }

    public sealed class Sprite : Object
    {
        internal Texture2D texture;
        internal Rect rect;
        /// <summary>In pixels from the rect's bottom-left corner, as in Unity.</summary>
        internal Vector2 pivot;

        Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            if (!texture) { Debug.LogError("Sprite.Create: texture is null"); return null; }
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height) };
        }
    }

    public sealed class Font : Object
    {
        internal string[] fontNames = new string[0];
        internal int fontSize;

        internal Font() { }

        /// <summary>Nothing is rasterised, so the font is the request itself: the first name and the size.</summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            var names = fontnames ?? new string[0];
            return new Font { name = names.Length > 0 ? names[0] : "", fontNames = names, fontSize = size };
        }
    }
}
