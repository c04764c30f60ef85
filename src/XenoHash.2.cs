using UnityEngine;

namespace Daltarex
{
    /// <summary>Deterministic, well-mixed integer hashes: the source of randomness for
    ///    territories and fossil sites. No Unity Random state involved, so a seed
    ///    reproduces the same world anywhere.</summary>
    public static class XenoHash
    {
        public static uint Hash(string s)
        {
            // FNV-1a over UTF-16 chars, with the standard 32-bit offset basis and prime.
            uint h = 2166136261u;
            for (int i = 0; i < s.Length; i++)
            {
                h ^= s[i];
                h *= 16777619u;
            }
            return h;
        }

        public static uint Mix(uint a, int b)
        {
            // Multiplying by the golden-ratio constant spreads small consecutive cell indices. The
            // following shifts and multiplies are the MurmurHash3 finalizer.
            uint h = a ^ (uint)(b * 0x9E3779B9);
            h ^= h >> 16;
            h *= 0x85EBCA6B;
            h ^= h >> 13;
            h *= 0xC2B2AE35;
            h ^= h >> 16;
            return h;
        }

        public static float Unit(uint h)
        {
            // Uses the low 24 bits, the precision of a float mantissa, so the result is exact and
            // in [0, 1), never 1.
            return (h & 0xFFFFFF) / 16777216f;
        }

        /// <summary>A value in [0,1] for a grid cell and a quantity (site presence, size, biome...).</summary>
        public static float Cell(string body, int cx, int cy, string what, int salt = 0)
        {
            // The separator keeps pairs such as ("ab","c") and ("a","bc") apart.
            uint h = Hash(body + "|" + what);
            h = Mix(h, cx);
            h = Mix(h, cy);
            h = Mix(h, salt);
            return Unit(h);
        }

        /// <summary>Terrain cell size in degrees, derived from the configured km size.</summary>
        public static double CellSizeDeg(CelestialBody b)
        {
            // The arc angle of the configured length. On a 600 km radius with 10 km cells this is
            // about 0.955 degrees.
            return XenoSettings.TerritoryCellKm * 1000.0 / b.Radius * Geo.Rad2Deg;
        }
    }
}
