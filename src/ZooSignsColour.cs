/*
 * Reads colours for ZooSigns: TryRgb accepts three or four comma-separated invariant-culture
 * floats, so "1,0.5,0" gives opaque orange. On any failure it returns false and leaves c white.
 */
using System.Globalization;
using UnityEngine;

namespace Daltarex
{
    public partial class ZooSigns
    {
        // Reads an "r,g,b[,a]" colour with components from 0 to 1; alpha defaults to 1.
        static bool TryRgb(string s, out Color c)
        {
            c = Color.white;
            if (string.IsNullOrEmpty(s)) return false;
            string[] p = s.Split(',');
            if (p.Length < 3 || p.Length > 4) return false;
            float[] v = { 0f, 0f, 0f, 1f };
            for (int i = 0; i < p.Length; i++)
                if (!float.TryParse(p[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
            c = new Color(v[0], v[1], v[2], v[3]);
            return true;
        }
    }
}
