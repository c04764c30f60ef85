/*
 * Holds a column effect's shape and colours. Parse starts from built-in defaults and overwrites
 * each field only when the config has that key. It then clamps sheets to 1–6, so a config asking
 * for 0 gets 1 and one asking for 10 gets 6.
 */
using UnityEngine;

namespace Daltarex
{
    /// <summary>The column's authored shape, with defaults for keys a config leaves out.</summary>
    public class PlumeInfo
    {
        public Vector3 offset = Vector3.zero;
        public float height = 12f;
        public float radius = 0.25f;
        public float spread = 3f;
        public float rise = 0.6f;
        public float lean = 0.15f;
        public int sheets = 3;
        public Color color = new Color(0.06f, 0.055f, 0.05f, 0.85f);
        public Color colorTop = new Color(0.22f, 0.26f, 0.28f, 0f);
        public static PlumeInfo Parse(ConfigNode n)
        {
            var p = new PlumeInfo();
            n.TryGetValue("offset", ref p.offset);
            n.TryGetValue("height", ref p.height);
            n.TryGetValue("radius", ref p.radius);
            n.TryGetValue("spread", ref p.spread);
            n.TryGetValue("rise", ref p.rise);
            n.TryGetValue("lean", ref p.lean);
            n.TryGetValue("sheets", ref p.sheets);
            n.TryGetValue("color", ref p.color);
            n.TryGetValue("colorTop", ref p.colorTop);
            p.sheets = Mathf.Clamp(p.sheets, 1, 6);
            return p;
        }
    }
}
