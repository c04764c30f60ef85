using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    // Cached flat-colour materials, so the procedural geometry shapes can share materials the
    // way mesh instances do (and so every synthetic object does not allocate its own).
    public static class XenoMaterials
    {
        static readonly Dictionary<string, Material> cache = new Dictionary<string, Material>();
        static Shader diffuse, emissive;

        public static Material Get(Color c, Color glow)
        {
            // Colours that print equal, to Color.ToString's three decimals, share one material.
            string key = c.ToString() + glow.ToString();
            Material m;
            if (cache.TryGetValue(key, out m) && m != null) return m;
            // A glow at or below 0.01 on every channel counts as none and gets the plain diffuse
            // shader.
            bool lit = glow.maxColorComponent > 0.01f;
            if (diffuse == null) diffuse = Shader.Find("KSP/Diffuse") ?? Shader.Find("Diffuse") ?? Shader.Find("Standard");
            // Without the emissive shader the diffuse one is used, and the glow then applies only
            // if that shader has one of the properties below.
            if (emissive == null) emissive = Shader.Find("KSP/Emissive/Diffuse") ?? diffuse;
            m = new Material(lit ? emissive : diffuse);
            m.color = c;
            if (lit)
            {
                // Sets whichever of the two emissive property names the chosen shader exposes.
                if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", glow);
                if (m.HasProperty("_EmissionColor"))
                {
                    // _EmissionColor is only honoured with the keyword enabled.
                    m.SetColor("_EmissionColor", glow);
                    m.EnableKeyword("_EMISSION");
                }
            }
            cache[key] = m;
            return m;
        }
    }
}
