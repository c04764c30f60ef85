using UnityEngine;

namespace Daltarex
{
    /// <summary>Hash helpers and per-cell random fields. Pure computation.</summary>
    public static class XenoHash
    {
        public static uint Hash(string s)
        {
            uint h = 2166136261;
            // FNV-1a over UTF-16 chars, each XORed in whole. The uint multiply wraps modulo 2^32,
            // and the result does not depend on string.GetHashCode.
            for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 16777619; }
            return h;
        }

        /// <summary>Integer mix for cell coordinates.</summary>
        public static uint Mix(uint a, int b)
        {
            uint x = a ^ (uint)(b * unchecked((int)0x9E3779B1));
            x ^= x >> 16; x *= 0x85EBCA6B; x ^= x >> 13; x *= 0xC2B2AE35; x ^= x >> 16;
            return x;
        }

        /// <summary>
        /// Low 24 bits over 2^24 gives 0 ≤ value &lt; 1, held exactly in a float's mantissa.
        /// </summary>
        public static float Unit(uint h) => (h & 0xFFFFFF) / 16777216f;

        /// <summary>Stable per-cell random 0..1 for a (body, cell, term) triple.</summary>
        public static float Cell(string body, int cx, int cy, string what, int salt = 0)
        {
            // The "|" keeps "ab"+"c" apart from "a"+"bc".
            uint h = Hash(body + "|" + what);
            h = Mix(h, cx);
            h = Mix(h, cy);
            h = Mix(h, salt);
            return Unit(h);
        }

        /// <summary>Degrees of latitude per territory cell.</summary>
        public static double CellSizeDeg(CelestialBody b)
            => (XenoSettings.TerritoryCellKm * 1000.0) / b.Radius * Geo.Rad2Deg;
    }
}
