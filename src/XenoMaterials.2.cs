/*
 * Gives out shared materials for solid colours, one per combination of base colour and glow
 * colour. Materials with glow use an emissive shader when one is found and the diffuse shader
 * otherwise. The chosen shaders are looked up once and kept in static fields.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    // Material cache: reuse materials per (colour, glow) pair and
    // prefer the stock KSP shaders.
    public static class XenoMaterials
    {
        private static readonly Dictionary<string, Material> cache = new Dictionary<string, Material>();
        private static Shader diffuse;
        private static Shader emissive;

        public static Material Get(Color c, Color glow)
        {
            // The key joins the two colours' string forms, so equal pairs reuse one material.
            string key = c.ToString() + glow.ToString();
            Material m;
            if (cache.TryGetValue(key, out m) && m != null) { return m; }

            // Alpha is ignored: glow counts only when a red, green or blue component is above
            // 0.01.
            bool isGlow = glow.maxColorComponent > 0.01f;
            if (diffuse == null) { diffuse = Shader.Find("KSP/Diffuse") ?? Shader.Find("Diffuse") ?? Shader.Find("Standard"); }
            if (emissive == null) { emissive = Shader.Find("KSP/Emissive/Diffuse") ?? diffuse; }
            m = new Material(isGlow ? emissive : diffuse);
            m.color = c;
            if (isGlow)
            {
                // KSP Emissive shader exposes _EmissiveColor.
                if (m.HasProperty("_EmissiveColor")) { m.SetColor("_EmissiveColor", glow); }
                // Both property names are checked so the glow applies to whichever the resolved
                // shader has.
                if (m.HasProperty("_EmissionColor")) { m.SetColor("_EmissionColor", glow); m.EnableKeyword("_EMISSION"); }
            }
            cache[key] = m;
            return m;
        }
    }
}
