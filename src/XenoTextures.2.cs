using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// Load textures straight from disk when GameDatabase doesn't have them.
    /// Silhouette and portrait textures are read from PluginData as plain PNG files.
    /// Everything is cached — null results included.
    /// </summary>
    public static class XenoTextures
    {   private static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Null or empty urls return null without caching.
        /// </summary>
        public static Texture2D Get(string url)
        {   if (string.IsNullOrEmpty(url)) return null;
            Texture2D t;
            if (cache.TryGetValue(url, out t)) return t;
            // GameDatabase is asked first; disk is the fallback only when it has no texture.
            t = GameDatabase.Instance != null ? GameDatabase.Instance.GetTexture(url, false) : null;
            if (t == null)
            {   // Map the texture folders to PluginData and read the PNG from the filesystem.
                // Only these two folders are remapped; other urls are looked up unchanged under
                // GameData.
                string rel = url.Replace("/Textures/Silhouettes/", "/PluginData/Silhouettes/")
                                .Replace("/Textures/Portraits/", "/PluginData/Portraits/");
                string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/" + rel + ".png");
                if (File.Exists(path))
                    try { t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                          ImageConversion.LoadImage(t, File.ReadAllBytes(path), true);
                          t.wrapMode = TextureWrapMode.Clamp; t.name = url; }
                    catch (Exception e) { XenoLog.Warn("Could not load " + path + ": " + e.Message); t = null; }
            }
            // Misses are cached as null too, so a missing file is checked only once per session.
            cache[url] = t;
            return t;
        }
    }
}
