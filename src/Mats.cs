/*
 * Builds materials by copying a named template loaded from Resources/MatTemplates and setting
 * shader properties, then caches each result under a string made from its kind prefix and every
 * parameter, so matching requests share one instance. Templates are loaded once. A missing one
 * logs a warning and is replaced by a plain material on the URP Lit or Glow shader, and that
 * substitute is cached too. Because results are shared, editing a returned material affects every
 * user, except for Glow, which makes a new one per call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Talsaro
{
    /// <summary>Material factory: clones template materials from Resources/MatTemplates and caches them by parameters.</summary>
    public static class Mats
    {
        static readonly Dictionary<string, Material> cache = new Dictionary<string, Material>();
        static readonly Dictionary<string, Material> templates = new Dictionary<string, Material>();

        static Material Template(string name)
        {
            // Unity's null check also fails for a destroyed template, which is then loaded again.
            if (templates.TryGetValue(name, out var t) && t != null) return t;
            t = Resources.Load<Material>("MatTemplates/" + name);
            if (t == null)
            {
                Debug.LogWarning("[Mats] missing template " + name + ", falling back");
                t = new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Talsaro/Glow"));
            }
            templates[name] = t;
            return t;
        }

        public static Texture2D Tex(string name) { return Resources.Load<Texture2D>("Textures/" + name); }

        public static Material Lit(Color c, float metal = 0f, float smooth = 0.4f, string tex = null, string normal = null, float tile = 1f)
        {
            // Every parameter is part of the key, so changing any of them, tile included, yields a
            // separate material.
            string key = $"lit{c}{metal}{smooth}{tex}{normal}{tile}";
            if (cache.TryGetValue(key, out var m)) return m;
            // Passing a normal map picks the LitNormal template instead of Lit.
            m = new Material(Template(normal != null ? "LitNormal" : "Lit"));
            m.SetColor("_BaseColor", c);
            m.SetFloat("_Metallic", metal);
            m.SetFloat("_Smoothness", smooth);
            if (tex != null)
            {
                var t = Tex(tex);
                // A texture that fails to load is skipped and the template's own base map stays.
                // Tile scales both axes equally.
                if (t) { m.SetTexture("_BaseMap", t); m.SetTextureScale("_BaseMap", Vector2.one * tile); }
            }
            if (normal != null)
            {
                var n = Tex(normal);
                if (n) { m.SetTexture("_BumpMap", n); m.SetTextureScale("_BaseMap", Vector2.one * tile); }
            }
            cache[key] = m;
            return m;
        }

        public static Material Emissive(Color c, Color emission, float intensity = 2f, float metal = 0f, float smooth = 0.5f)
        {
            string key = $"em{c}{emission}{intensity}{metal}{smooth}";
            if (cache.TryGetValue(key, out var m)) return m;
            m = new Material(Template("LitEmissive"));
            m.SetColor("_BaseColor", c);
            // Emission is premultiplied, so (1, 0.5, 0) at intensity 2 becomes (2, 1, 0).
            m.SetColor("_EmissionColor", emission * intensity);
            m.SetFloat("_Metallic", metal);
            m.SetFloat("_Smoothness", smooth);
            cache[key] = m;
            return m;
        }

        public static Material Glass(Color c, float smooth = 0.95f, float metal = 0.1f)
        {
            string key = $"gl{c}{smooth}{metal}";
            if (cache.TryGetValue(key, out var m)) return m;
            m = new Material(Template("LitTransparent"));
            m.SetColor("_BaseColor", c);
            m.SetFloat("_Smoothness", smooth);
            m.SetFloat("_Metallic", metal);
            cache[key] = m;
            return m;
        }

        /// <summary>A fresh (uncached) glow material; use GlowShared for a cached one.</summary>
        public static Material Glow(Color c, float intensity = 2f, string tex = "soft", Vector2 scroll = default)
        {
            var m = new Material(Template("Glow"));
            // Color is likewise multiplied by intensity before being stored.
            m.SetColor("_Color", c * intensity);
            var t = Tex(tex);
            if (t) m.SetTexture("_MainTex", t);
            m.SetVector("_Scroll", scroll);
            return m;
        }

        public static Material GlowShared(Color c, float intensity = 2f, string tex = "soft")
        {
            string key = $"glow{c}{intensity}{tex}";
            if (cache.TryGetValue(key, out var m)) return m;
            // Shared glows always get zero scroll, and scroll is not part of the key.
            return cache[key] = Glow(c, intensity, tex, default(Vector2));
        }

        public static Material Fade(Color c, string tex = "soft")
        {
            string key = $"fade{c}{tex}";
            if (cache.TryGetValue(key, out var m)) return m;
            // Unlike the glow variants, the fade color is stored without any intensity factor.
            m = new Material(Template("GlowAlpha"));
            m.SetColor("_Color", c);
            var t = Tex(tex);
            if (t) m.SetTexture("_MainTex", t);
            cache[key] = m;
            return m;
        }

        public static Material Terrain(string texA, string texB, string texC, float tile = 0.15f)
        {
            string key = $"ter{texA}{texB}{texC}{tile}";
            if (cache.TryGetValue(key, out var m)) return m;
            m = new Material(Template("Terrain"));
            m.SetTexture("_TexA", Tex(texA));
            m.SetTexture("_TexB", Tex(texB));
            m.SetTexture("_TexC", Tex(texC));
            // Texture names are looked up under Resources/Textures through Tex, and tile defaults
            // to 0.15.
            m.SetFloat("_Tile", tile);
            cache[key] = m;
            return m;
        }
    }
}
