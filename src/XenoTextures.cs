using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Daltarex
{
    // GameDatabase.GetTexture(url) only knows what the game's loader compiled at
    // its own startup. PNGs the loader never saw are read from disk instead, so
    // we ask the database first and fall back to the file under PluginData.
    // Cached either way.
    public static class XenoTextures
    {
        static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();

        public static Texture2D Get(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            Texture2D t;
            // Misses are cached too, as null, so a missing file is not looked up again.
            if (cache.TryGetValue(url, out t)) return t;

            t = GameDatabase.Instance != null ? GameDatabase.Instance.GetTexture(url, false) : null;
            if (t == null)
            {
                // "Mod/Textures/Portraits/a" becomes "GameData/Mod/PluginData/Portraits/a.png".
                string rel = url
                    .Replace("/Textures/Silhouettes/", "/PluginData/Silhouettes/")
                    .Replace("/Textures/Portraits/", "/PluginData/Portraits/");
                string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/" + rel + ".png");
                if (File.Exists(path))
                {
                    try
                    {
                        // The 2x2 size is a placeholder that LoadImage replaces with the image's
                        // own size; its true flag drops the CPU-side copy, so the pixels can't be
                        // read back.
                        t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        ImageConversion.LoadImage(t, File.ReadAllBytes(path), true);
                        // Clamp stops edge pixels from wrapping onto the opposite side when the
                        // texture is scaled.
                        t.wrapMode = TextureWrapMode.Clamp;
                        t.name = url;
                    }
                    catch (System.Exception e)
                    {
                        XenoLog.Warn("Could not load " + path + ": " + e.Message);
                        t = null;
                    }
                }
            }
            cache[url] = t;
            return t;
        }
    }
}
