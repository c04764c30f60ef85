/*
 * Builds tileable 256x256 procedural textures and the materials that use them, caching both by
 * key. Get maps a surface key to a generator, and each generator hands a per-pixel function to
 * Make, which fills, mipmaps, compresses and caches the texture. The generators build on one noise
 * chain: Hash gives lattice values, VNoise interpolates them with indices wrapped to a period, and
 * Fbm sums octaves. Mat and Falls wrap those textures in materials using the first shader found,
 * cached in a second dictionary, and ZooScrollUV scrolls a renderer's texture offset each frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    // ══════════════════════════════════════════════════════════════════════
    //  ZooTex — procedural textures shared by the Zoo builder and player base
    //
    //  Every tiling surface (paving = 4 unique tiles via the quadrant mirror
    //  trick, grass, flagstone, gravel, boards, stone, water) is authored over
    //  the same 256px UV span.  No bundled assets needed.
    // ══════════════════════════════════════════════════════════════════════
    public static class ZooTex
    {
        /// <summary>
        /// Texture side in pixels; the generators divide by the literal 256f, so they assume N
        /// stays 256.
        /// </summary>
        const int N = 256;
        /// <summary>
        /// Textures by key; lookups also test for null, so a texture that Unity has destroyed gets
        /// rebuilt.
        /// </summary>
        static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Materials keyed by the surface key plus the tint's text, or "falls" for the waterfall
        /// material.
        /// </summary>
        static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();

        // Tiling count for a key — used by the builder to convert world size to
        // UV scale.
        public static float Tile(string key)
        {
            // Any key not listed here, including paving, gravel and boards, repeats twice.
            switch (key)
            {
                case "flagstone": return 3f;
                case "grass": return 3f;
                case "water": return 6f;
                case "stone": return 2.5f;
                default: return 2f;
            }
        }

        // ---- value noise (tileable) ---------------------------------------
        static float Hash(int x, int y, int seed)
        {
            unchecked
            {
                // Multiplying by large odd constants and then xor-shifting mixes the inputs; the
                // low 24 bits divided by 2^24-1 give a value in 0..1.
                uint h = (uint)(x * 374761393 + y * 668265263 + seed * 982451653);
                h = (h ^ (h >> 13)) * 1274126177u;
                h ^= h >> 16;
                return (h & 0xFFFFFF) / 16777215f;
            }
        }

        /// <summary>
        /// C# % keeps the sign of the dividend, so a negative result is shifted up: Wrap(-1, 8) is
        /// -1 + 8 = 7.
        /// </summary>
        static int Wrap(int a, int p) { a %= p; return a < 0 ? a + p : a; }

        /// <summary>
        /// Scales u,v into a p-cell lattice and blends the four corner hashes bilinearly. Indices
        /// wrap mod p, so for u=0.99 and p=4, x0 is 3 and its right neighbour 4 wraps to 0, making
        /// the edges at u=1 match u=0.
        /// </summary>
        static float VNoise(float u, float v, int p, int seed)
        {
            float x = u * p, y = v * p;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float tx = x - x0, ty = y - y0;
            // Smoothstep 3t²-2t³ has zero slope at cell borders, which hides the lattice grid.
            tx = tx * tx * (3f - 2f * tx); ty = ty * ty * (3f - 2f * ty);
            float h00 = Hash(Wrap(x0, p), Wrap(y0, p), seed), h10 = Hash(Wrap(x0 + 1, p), Wrap(y0, p), seed);
            float h01 = Hash(Wrap(x0, p), Wrap(y0 + 1, p), seed), h11 = Hash(Wrap(x0 + 1, p), Wrap(y0 + 1, p), seed);
            return Mathf.Lerp(Mathf.Lerp(h00, h10, tx), Mathf.Lerp(h01, h11, tx), ty);
        }

        /// <summary>
        /// Each octave halves the amplitude, doubles the period and shifts the seed by 17. Dividing
        /// by the summed amplitudes (0.875 for 3 octaves) keeps the result in 0..1. oct must be at
        /// least 1, or this returns 0/0.
        /// </summary>
        static float Fbm(float u, float v, int p0, int oct, int seed)
        {
            float sum = 0, amp = 0.5f, norm = 0; int p = p0;
            for (int o = 0; o < oct; o++) { sum += VNoise(u, v, p, seed + o * 17) * amp; norm += amp; amp *= 0.5f; p *= 2; }
            return sum / norm;
        }

        /// <summary>
        /// Clamping lets callers pass stretched factors, such as Grass's tone*1.2-0.1, which then
        /// saturate at a or b.
        /// </summary>
        static Color Jit(Color a, Color b, float t) { return Color.Lerp(a, b, Mathf.Clamp01(t)); }

        static Texture2D Make(string key, Func<int, int, Color> px)
        {
            // A cached texture short-circuits the build, so px runs only on first use of a key.
            Texture2D ex; if (cache.TryGetValue(key, out ex) && ex != null) return ex;
            var t = new Texture2D(N, N, TextureFormat.RGB24, true);
            t.name = "xenozoo_" + key; t.wrapMode = TextureWrapMode.Repeat; t.filterMode = FilterMode.Trilinear; t.anisoLevel = 4;
            var col = new Color[N * N];
            for (int y = 0; y < N; y++) for (int x = 0; x < N; x++) col[y * N + x] = px(x, y);
            // Mipmaps are built here so Compress works on the full chain. The later Apply(false,
            // true) keeps those mips and drops the CPU-side copy, leaving the texture unreadable
            // afterwards.
            t.SetPixels(col); t.Apply(true);
            // If compression fails, the message is logged and the uncompressed texture is still
            // cached and returned.
            try { t.Compress(true); }
            catch (Exception e) { XenoLog.Dbg("zoo texture compress: " + e.Message); }
            t.Apply(false, true);
            ex = t;
            cache[key] = ex; return t;
        }

        public static UnityEngine.Texture2D Get(string key)
        {
            // "boardwalk" shares the boards texture, and any other unknown key falls back to
            // paving.
            switch (key)
            {
                case "flagstone": return Flagstone();
                case "gravel": return Gravel();
                case "boards": case "boardwalk": return Boards();
                case "grass": return Grass();
                case "stone": return Stone();
                case "water": return Water();
                default: return Paving();
            }
        }

        // ---- paving: 4 unique tiles on one quadrant sheet (mirror for free)
        static Texture2D Paving()
        {
            Color joint = new Color(0.33f, 0.31f, 0.28f);
            Color[] pal = { new Color(0.58f, 0.47f, 0.39f), new Color(0.66f, 0.56f, 0.46f),
                            new Color(0.52f, 0.43f, 0.37f), new Color(0.7f, 0.62f, 0.52f), new Color(0.47f, 0.4f, 0.36f) };
            return Make("paving", (x, y) =>
            {
                // The sheet is an 8x8 grid of 32px cells. Cells where qx+qy is even split into two
                // 32x16 stones, and odd cells split into two 16x32 stones, giving a basketweave.
                int qx = x / 32, qy = y / 32, mx = x % 32, my = y % 32;
                bool mirror = ((qx + qy) & 1) == 0;
                int shape = mirror ? (my < 16 ? 0 : 1) : (mx < 16 ? 0 : 1);
                // dL and dC are pixel distances to the stone's edges. For x=40, y=5: the cell
                // (1,0) is odd, mx=8 gives dL=min(8,7)=7, my=5 gives dC=min(5,26)=5, so dEdge is
                // 5, well inside the stone.
                int dL = mirror ? Math.Min(mx, 31 - mx) : Math.Min(mx % 16, 15 - mx % 16);
                int dC = mirror ? Math.Min(my % 16, 15 - my % 16) : Math.Min(my, 31 - my);
                int dEdge = Math.Min(dL, dC);
                float u = x / 256f, v = y / 256f;
                float warp = Fbm(u, v, 4, 4, 3);                 // stone wear-unevenness
                if (dEdge < 1)
                    return joint * (0.85f + warp * 0.3f);  // sand in the joints

                // qx*2+shape gives the two stones in a cell different hash inputs, so each half
                // gets its own colour.
                float jitter = Hash(qx * 2 + shape, qy, 11);
                Color c = pal[(int)(jitter * pal.Length) % pal.Length];
                c = Jit(c, c * 0.82f, Fbm(u, v, 16, 3, 5));                    // dressing-face color wander
                if (dEdge < 3)
                    c *= 0.86f + dEdge * 0.04f;                                // darker bevel toward the joint
                return c * (0.78f + warp * 0.4f);                              // per-stone wear noise
            });
        }

        // ---- flagstone: Voronoi slabs, joint = exposed soil ----------------
        static Texture2D Flagstone()
        {
            Vector2[,] pts = new Vector2[8, 8];
            for (int a = 0; a < 8; a++) for (int b = 0; b < 8; b++)
                    pts[a, b] = new Vector2(a + 0.15f + Hash(a, b, 41) * 0.7f, b + 0.15f + Hash(a, b, 43) * 0.7f);
            Color[] pal = { new Color(0.66f, 0.62f, 0.54f), new Color(0.58f, 0.56f, 0.52f),
                            new Color(0.72f, 0.66f, 0.55f), new Color(0.54f, 0.52f, 0.5f), new Color(0.63f, 0.57f, 0.47f) };
            return Make("flagstone", (x, y) =>
            {
                float u = x / 256f * 8f, v = y / 256f * 8f;
                int cu = Mathf.FloorToInt(u), cv = Mathf.FloorToInt(v);
                float d1 = 1e9f, d2 = 1e9f; int id1x = 0, id1y = 0;
                for (int j = -1; j <= 1; j++) for (int i = -1; i <= 1; i++)
                    {
                        int ai = cu + i, bj = cv + j;
                        // Neighbour cells past the seam reuse the wrapped point, shifted by whole
                        // cells. For ai=-1, the point of column 7 moves back by 8 to lie left of
                        // 0, so the Voronoi cells tile.
                        Vector2 p = pts[Wrap(ai, 8), Wrap(bj, 8)] + new Vector2(ai - Wrap(ai, 8), bj - Wrap(bj, 8));
                        float d = (p - new Vector2(u, v)).sqrMagnitude;
                        if (d < d1) { d2 = d1; d1 = d; id1x = Wrap(ai, 8); id1y = Wrap(bj, 8); }
                        else if (d < d2) d2 = d;
                    }
                // The gap between the nearest and second-nearest point distances is near zero on a
                // slab border. 0.06 units is about 2px at 32px per unit.
                float gap = Mathf.Sqrt(d2) - Mathf.Sqrt(d1);
                float wx = x / 256f, wy = y / 256f;
                float warp = Fbm(wx, wy, 8, 4, 9);
                if (gap < 0.06f) return new Color(0.3f, 0.3f, 0.27f) * (0.8f + warp * 0.4f);
                // The slab's colour is keyed by its wrapped point index, so a slab cut by the seam
                // matches on both sides.
                Color c = pal[(int)(Hash(id1x, id1y, 47) * pal.Length) % pal.Length];
                c *= 0.82f + warp * 0.3f;
                if (gap < 0.12f) c *= 0.88f;                          // darker rim toward the joint
                return c;
            });
        }

        // ---- gravel: light chips and shaded pockets over a mottled base ----
        static Texture2D Gravel()
        {
            return Make("gravel", (x, y) =>
            {
                float u = x / 256f, v = y / 256f;
                float tone = Fbm(u, v, 8, 3, 21);
                float grain = Hash(x, y, 23);
                float chips = VNoise(u, v, 64, 25);
                Color c = Jit(new Color(0.55f, 0.51f, 0.44f), new Color(0.7f, 0.66f, 0.58f), tone);
                // Light chips reach full blend at chips=0.97, since (0.97-0.72)*4 is 1.
                if (chips > 0.72f) c = Jit(c, new Color(0.78f, 0.75f, 0.68f), (chips - 0.72f) * 4f);   // light chips
                if (chips < 0.22f) c *= 0.75f;                                                          // shaded pockets
                return c * (0.85f + grain * 0.25f);
            });
        }

        // ---- boards: staggered planks with gaps and nail marks -------------
        static Texture2D Boards()
        {
            return Make("boards", (x, y) =>
            {
                int plank = x / 20, px = x % 20;
                // Twelve 20px planks cover x 0..239, and a 16px plank fills 240..255. There px
                // never exceeds 15, so only its left edge is darkened as worn.
                if (x >= 240) { plank = 12; px = x - 240; }          // last, narrower plank closes the tile
                float offset = Hash(plank, 0, 61) * 256f;
                // Each plank has its own offset, so end joints, where py wraps through 0 every 192
                // rows, are staggered between planks.
                int py = (int)((y + offset) % 192f);
                float u = x / 256f, v = y / 256f;
                float grain = VNoise(u, v, 64, 63) * 0.6f + VNoise(u, v * 0.125f + plank * 0.37f, 32, 65) * 0.4f;
                Color c = Jit(new Color(0.4f, 0.29f, 0.19f), new Color(0.58f, 0.44f, 0.3f), Hash(plank, 3, 67) * 0.6f + grain * 0.5f);
                if (px < 2 || py < 2) return c * 0.35f;              // gap between planks
                if (px < 3 || px > 17) c *= 0.85f;                   // worn edges
                if (py > 2 && py < 6)
                {
                    // Two nail marks sit just after each end joint, in rows 3–5 of the plank
                    // segment.
                    if (px == 5 || px == 14) c *= 0.5f;              // nail marks
                }
                return c * (0.85f + Fbm(u, v, 4, 3, 69) * 0.3f);
            });
        }

        // ---- grass: mottled green with dry patches --------------------------
        static Texture2D Grass()
        {
            return Make("grass", (x, y) =>
            {
                float u = x / 256f, v = y / 256f;
                float tone = Fbm(u, v, 4, 5, 71);
                float dry = VNoise(u, v, 64, 73);
                float grain = Hash(x, y, 75);
                Color c = Jit(new Color(0.2f, 0.33f, 0.12f), new Color(0.36f, 0.5f, 0.2f), tone * 1.2f - 0.1f);
                // Only where dry exceeds 0.65 is the colour pushed toward the yellow dry tone,
                // fully at about 0.98.
                c = Jit(c, new Color(0.44f, 0.52f, 0.24f), (dry - 0.65f) * 3f);
                return c * (0.85f + grain * 0.25f);
            });
        }

        // ---- stone: coursed blocks, rows of 32px with random cuts ----------
        static Texture2D Stone()
        {
            var cuts = new List<int>[8];
            for (int r = 0; r < cuts.Length; r++)
            {
                var row = new List<int>();
                // The first cut lands at 4..44, so every course has at least one cut. Later cuts
                // step 44..90px apart and stop before 226.
                int cx = 4 + (int)(Hash(r, 0, 81) * 40f);
                while (cx < 226)
                {
                    row.Add(cx);
                    cx += 44 + (int)(Hash(r, row.Count, 83) * 46f);
                }
                cuts[r] = row;
            }
            return Make("stone", (x, y) =>
            {
                int course = y / 32, ry = y % 32;
                List<int> rc = cuts[course];
                int block = 0, dCut = 99;
                for (int i = 0; i < rc.Count; i++)
                {
                    int d = Math.Abs(x - rc[i]);
                    // Taking the shorter way around, N-d, makes a cut near one edge also darken
                    // pixels near the opposite edge.
                    d = Math.Min(d, N - d);
                    if (d < dCut) dCut = d;
                    // Block is the count of cuts at or left of x.
                    if (rc[i] <= x) block = i + 1;
                }
                // Past the last cut, pixels belong to the stone that crosses the seam, so they get
                // the same index as pixels before the first cut.
                if (block == rc.Count) block = 0;                    // last block wraps into the first
                float u = x / 256f, v = y / 256f;
                float warp = Fbm(u, v, 8, 4, 85);
                // Mortar is measured both to the nearest cut and to the course's top and bottom
                // rows.
                int dEdge = Math.Min(dCut, Math.Min(ry, 31 - ry));
                if (dEdge < 2) return new Color(0.34f, 0.33f, 0.3f) * (0.8f + warp * 0.3f);
                Color c = Jit(new Color(0.6f, 0.57f, 0.51f), new Color(0.72f, 0.68f, 0.6f), Hash(block, course, 87));
                c *= 0.8f + warp * 0.35f;
                if (dEdge < 4) c *= 0.9f;
                return c;
            });
        }

        // ---- water: deep tint with bright ripple lines ----------------------
        static Texture2D Water()
        {
            return Make("water", (x, y) =>
            {
                float u = x / 256f, v = y / 256f;
                float tone = Fbm(u, v, 4, 4, 91);
                float ripple = VNoise(u, v, 16, 93);
                // |sin| is near 0 where 3*tone+ripple crosses a half-integer or integer. 1-|sin|
                // raised to the 6th power turns those crossings into thin bright contour lines.
                float line = Mathf.Pow(1f - Mathf.Abs(Mathf.Sin((tone * 3f + ripple) * Mathf.PI * 2f)), 6f);
                Color c = Jit(new Color(0.07f, 0.19f, 0.22f), new Color(0.12f, 0.3f, 0.33f), tone);
                return c + new Color(0.12f, 0.18f, 0.17f) * line;
            });
        }

        /// <summary>
        /// Returns the first shader name that resolves, or null if none does.
        /// </summary>
        static Shader Find(params string[] names)
        {
            foreach (string n in names)
            {
                Shader s = Shader.Find(n);
                if (s != null) return s;
            }
            return null;
        }

        public static Material Mat(string key, Color tint)
        {
            // A tint with different text gets its own material.
            string id = key + tint;
            Material m;
            if (mats.TryGetValue(id, out m) && m != null) return m;
            bool water = key == "water";
            // Water uses a specular shader so that _SpecColor and _Shininess can give it
            // highlights; other surfaces use diffuse shaders.
            m = new Material(water ? Find("KSP/Specular", "KSP/Diffuse", "Legacy Shaders/Specular")
                                   : Find("KSP/Diffuse", "Legacy Shaders/Diffuse", "Standard"));
            m.mainTexture = Get(key);
            m.color = tint;
            if (m.HasProperty("_Color")) m.SetColor("_Color", tint);
            if (water)
            {
                if (m.HasProperty("_SpecColor")) m.SetColor("_SpecColor", new Color(0.8f, 0.85f, 0.9f));
                if (m.HasProperty("_Shininess")) m.SetFloat("_Shininess", 0.25f);
            }
            return mats[id] = m;
        }

        public static Material Mat(string key) { return Mat(key, Color.white); }

        /// <summary>
        /// Translucent waterfall material: the water texture with a pale tint at 0.55 alpha.
        /// </summary>
        public static Material Falls()
        {
            Material m;
            if (mats.TryGetValue("falls", out m) && m != null) return m;
            m = new Material(Find("KSP/Alpha/Translucent", "Legacy Shaders/Transparent/Diffuse", "Sprites/Default"));
            m.mainTexture = Get("water");
            Color tint = new Color(0.75f, 0.9f, 0.95f, 0.55f);
            m.color = tint;
            if (m.HasProperty("_Color")) m.SetColor("_Color", tint);
            // 3000 is Unity's Transparent queue, so falls draw after opaque geometry.
            m.renderQueue = 3000;
            return mats["falls"] = m;
        }
    }

    // Scrolls the renderer's main texture, e.g. for falling water.
    public class ZooScrollUV : MonoBehaviour
    {
        Renderer r;
        Material m;
        public Vector2 speed = new Vector2(0f, -0.6f);

        /// <summary>
        /// Renderer.material returns this renderer's own instance, so scrolling never touches the
        /// shared cached material.
        /// </summary>
        void Start()
        {
            r = GetComponent<Renderer>();
            if (r != null) m = r.material;
        }

        void Update()
        {
            // The offset grows without limit. The texture repeats, so the default speed shows a
            // steady downward flow of 0.6 UV per second.
            if (m != null) m.mainTextureOffset += speed * Time.deltaTime;
        }
    }
}
