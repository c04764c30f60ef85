/*
 * Builds Unity materials from colors or textures and caches each one under a string key, so
 * repeated requests for the same look share one Material instance. Each factory tries a list of
 * shader names in order and uses the first one Shader.Find resolves, letting the same call work
 * whether the KSP shaders or only Unity's built-in ones are present. A one-letter prefix per kind
 * keeps solid, glass and glow materials of the same color apart. The static colors are a palette
 * for callers.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    // ----------------------------- materiales auxiliares -----------------------------
    public static class ZooMat
    {
        /// <summary>
        /// Destroyed materials compare equal to null in Unity, so the lookups below treat such
        /// entries as missing, rebuild them and overwrite the key.
        /// </summary>
        static readonly Dictionary<string, Material> cache = new Dictionary<string, Material>();

        static Shader Find(params string[] names)
        {
            // Names are in order of preference and the first shader found wins; if none resolves
            // the result is null.
            foreach (string n in names) { Shader s = Shader.Find(n); if (s != null) return s; }
            return null;
        }
        public static Material Solid(Color c)
        {
            // The key is the prefix plus the color's string form, so equal colors map to the same
            // cached material.
            string k = "s" + c;
            Material m;
            if (cache.TryGetValue(k, out m) && m != null) return m;
            m = new Material(Find("KSP/Diffuse", "Legacy Shaders/Diffuse", "Standard"));
            m.color = c;
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            return cache[k] = m;
        }
        public static Material Glass(Color c)
        {
            string k = "g" + c;
            Material m;
            if (cache.TryGetValue(k, out m) && m != null) return m;
            m = new Material(Find("KSP/Alpha/Translucent", "Legacy Shaders/Transparent/Diffuse", "Sprites/Default"));
            m.color = c;
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            // 3000 is Unity's Transparent queue, so this glass draws after opaque geometry.
            m.renderQueue = 3000;
            return cache[k] = m;
        }
        public static Material Glow(Color c)
        {
            string k = "e" + c;
            Material m;
            if (cache.TryGetValue(k, out m) && m != null) return m;
            Shader sh = Find("KSP/Emissive/Diffuse");
            // With the emissive shader the emissive color is set to the base color so the surface
            // looks self-lit; otherwise an unlit shader gives a similar flat glow.
            if (sh != null) { m = new Material(sh); m.SetColor("_Color", c); if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", c); }
            else { m = new Material(Find("KSP/Unlit", "Unlit/Color", "Legacy Shaders/Diffuse")); m.color = c; }
            return cache[k] = m;
        }
        // Material con una textura propia como imagen principal
        public static Material Picture(Texture2D tex)
        {
            // A null texture falls back to a dark grey solid material instead of being cached
            // under a texture key.
            if (tex == null) return Solid(new Color(0.20f, 0.22f, 0.25f));
            // Keyed by instance ID, so two distinct textures with identical pixels still get
            // separate materials.
            string k = "p" + tex.GetInstanceID();
            Material m;
            if (cache.TryGetValue(k, out m) && m != null) return m;
            m = new Material(Find("KSP/Unlit", "Unlit/Texture", "KSP/Diffuse"));
            m.mainTexture = tex;
            // White leaves the texture's own colors untinted.
            m.color = Color.white;
            return cache[k] = m;
        }

        public static readonly Color Concrete = new Color(0.62f, 0.61f, 0.58f);
        public static readonly Color Path    = new Color(0.48f, 0.46f, 0.43f);
        public static readonly Color Grass   = new Color(0.33f, 0.46f, 0.24f);
        public static readonly Color Sand    = new Color(0.72f, 0.66f, 0.50f);
        public static readonly Color Steel   = new Color(0.36f, 0.38f, 0.41f);
        public static readonly Color Wood    = new Color(0.45f, 0.32f, 0.20f);
        public static readonly Color Roof    = new Color(0.25f, 0.42f, 0.35f);
        public static readonly Color Dark    = new Color(0.18f, 0.19f, 0.20f);
        public static readonly Color Lamp    = new Color(1.0f, 0.86f, 0.55f);
        public static readonly Color LampOff = new Color(0.25f, 0.25f, 0.24f);
        /// <summary>
        /// These tints carry alpha below 1 and are meant for translucent materials such as Glass.
        /// </summary>
        public static readonly Color WaterTint = new Color(0.25f, 0.55f, 0.70f, 0.35f);
        public static readonly Color GlassTint  = new Color(0.75f, 0.90f, 1.0f, 0.16f);
        public static readonly Color NetTint    = new Color(0.15f, 0.20f, 0.20f, 0.35f);
        public static readonly Color DomeTint   = new Color(0.70f, 0.95f, 0.85f, 0.14f);
        public static readonly Color Buoy       = new Color(0.95f, 0.55f, 0.15f);
    }
}
