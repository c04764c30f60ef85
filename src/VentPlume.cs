using System;
using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    // Venting column made of flat sheets that turn to face the camera about the
    // local up, each yawed a little apart from the next, with a procedural cloud
    // texture scrolling upward and wobbling slightly sideways.
    //
    // Given its owner it is shown while the owner is enabled and close enough in
    // level of detail. Without one it asks Visible; with neither it is left as is.
    public class VentPlume : MonoBehaviour
    {
        /// <summary>
        /// Null until one of the Init overloads runs; LateUpdate and BuildMesh both read from it.
        /// </summary>
        private PlumeInfo info;
        private CreatureController owner;
        private readonly List<Transform> sheets = new List<Transform>();
        private readonly List<Material>  mats   = new List<Material>();
        private readonly List<Renderer>  rends  = new List<Renderer>();
        /// <summary>
        /// Per-sheet upward scroll rate in texture repeats per second, indexed like sheets.
        /// </summary>
        private float[] speeds;
        private float[] phases;
        /// <summary>
        /// Shared by every plume and never freed: slot 0 and 1 are the two cached noise atlases.
        /// </summary>
        private static readonly Texture2D[] texs = new Texture2D[2];
        /// <summary>
        /// Starts true because new renderers are enabled, so the first hidden frame switches them
        /// off.
        /// </summary>
        private bool shown = true;

        // "Should this be drawn" test for the owner-less case.
        public Func<bool> Visible;

        public void Init(CreatureController c, PlumeInfo p)
        {
            owner = c;
            // The instance id seeds the phases, so one creature's plume looks the same each time
            // it is built.
            Init(c.GetInstanceID(), p);
        }

        /// <summary>
        /// Builds one child object per sheet; calling it twice adds a second set of sheets beside
        /// the first.
        /// </summary>
        public void Init(int seed, PlumeInfo p)
        {
            info = p;
            transform.localPosition = p.offset;

            // Tries the game's particle shader first, then two built-in fallbacks; if none is
            // found the material gets a null shader.
            Shader sh = Shader.Find("KSP/Particles/Alpha Blended")
                     ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended")
                     ?? Shader.Find("Particles/Alpha Blended");

            int start = sheets.Count;
            Array.Resize(ref speeds, start + p.sheets);
            Array.Resize(ref phases, start + p.sheets);
            // Seeded so the phase offsets repeat for the same seed.
            var rand = new System.Random(seed);

            for (int i = 0; i < p.sheets; i++)
            {
                var go = new GameObject("xeno_plume_" + i);
                go.transform.SetParent(transform, false);

                var mf = go.AddComponent<MeshFilter>();
                mf.sharedMesh = BuildMesh(p, i);

                var mr = go.AddComponent<MeshRenderer>();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                var m = new Material(sh);
                // The two atlases alternate from sheet to sheet.
                m.mainTexture = Tex(i % 2);
                // Each sheet stretches the texture vertically a little more than
                // the last so the layers do not line up.
                m.mainTextureScale = new Vector2(1f, 1.6f + 0.4f * i);
                if (m.HasProperty("_TintColor"))
                    m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
                mr.sharedMaterial = m;

                sheets.Add(go.transform);
                mats.Add(m);
                rends.Add(mr);
                // Speed in texture repeats per second: rise over height, scaled up per layer.
                // Example: rise 2, height 10, sheet 1 gives 0.2 * 1.15 = 0.23.
                speeds[start + i] = p.rise / p.height * (0.8f + 0.35f * i);
                phases[start + i] = (float)rand.NextDouble();
            }
        }

        private static Mesh BuildMesh(PlumeInfo p, int layer)
        {
            const int rings = 14;
            var verts = new List<Vector3>();
            var uvs   = new List<Vector2>();
            var cols  = new List<Color>();
            var tris  = new List<int>();

            float lean = p.lean;
            // Later layers are narrower: layer 0 full width, layer 2 at 70 percent; from layer 7
            // on the factor is zero or negative.
            float shrink = 1f - 0.15f * layer;
            for (int k = 0; k <= rings; k++)
            {
                float t = k / (float)rings;
                float y = p.height * t;
                // The column fans out as it rises and bends over with the lean.
                float r = (p.radius + (p.spread - p.radius) * Mathf.Pow(t, 0.75f)) * shrink;
                // Sideways offset grows with the square of height, reaching lean * height at the
                // top.
                float bend = lean * p.height * t * t;
                Color c = Color.Lerp(p.color, p.colorTop, Mathf.SmoothStep(0f, 1f, t));
                // Opaque at the vent lip, fading out over the upper half.
                float fade = Mathf.SmoothStep(0f, 1f, t / 0.04f)
                           * (1f - Mathf.SmoothStep(0.45f, 1f, t));
                // Layers after the first are drawn at three quarters of the alpha so the stack
                // does not saturate.
                c.a = Mathf.Lerp(p.color.a, p.colorTop.a, t) * fade * (layer == 0 ? 1f : 0.75f);

                verts.Add(new Vector3(-r + bend, y, 0f));
                verts.Add(new Vector3(r + bend, y, 0f));
                uvs.Add(new Vector2(0f, t));
                uvs.Add(new Vector2(1f, t));
                cols.Add(c);
                cols.Add(c);
                if (k > 0)
                {
                    // Two vertices per ring; each ring pair gives a quad of two triangles.
                    int i = (k - 1) * 2;
                    tris.AddRange(new[] { i, i + 2, i + 1, i + 1, i + 2, i + 3 });
                }
            }

            var mesh = new Mesh();
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetColors(cols);
            mesh.SetTriangles(tris, 0);
            // Explicit bounds cover the widest spread plus the lean on either side so the sheet is
            // not culled as it turns.
            mesh.bounds = new Bounds(new Vector3(0f, p.height * 0.5f, 0f),
                                     new Vector3(p.spread * 2f + lean * p.height * 2f,
                                                 p.height,
                                                 p.spread * 2f + lean * p.height * 2f));
            return mesh;
        }

        // One cloudy noise atlas per seed: alpha follows the noise, and an edge
        // falloff stops the sheets showing their sides.
        private static Texture2D Tex(int seed)
        {
            if (texs[seed] != null) return texs[seed];

            const int W = 64, H = 256;
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, true);
            // Fixed seed per atlas so both textures come out identical every run.
            var rand = new System.Random(311 + seed * 17);
            int[] cs = { 4, 8, 16, 32 };
            int[] rs = { 8, 16, 32, 64 };
            float[] amps = { 0.50f, 0.27f, 0.15f, 0.08f };
            var noise = new float[4][,];
            for (int o = 0; o < 4; o++)
            {
                noise[o] = new float[cs[o], rs[o]];
                for (int i = 0; i < cs[o]; i++)
                    for (int j = 0; j < rs[o]; j++)
                        noise[o][i, j] = (float)rand.NextDouble();
            }

            for (int py = 0; py < H; py++)
            for (int px = 0; px < W; px++)
            {
                float u = px / (float)W;
                float v = py / (float)H;
                float f = 0f;
                for (int o = 0; o < 4; o++)
                {
                    float fu = u * cs[o];
                    float fr = v * rs[o];
                    int i0 = (int)fu, j0 = (int)fr;
                    float fi = fu - i0, fj = fr - j0;
                    // Smoothstep the fraction so the value noise has no creases at cell borders.
                    fi = fi * fi * (3f - 2f * fi);
                    fj = fj * fj * (3f - 2f * fj);
                    // Wrapping the upper index makes the texture tile seamlessly with Repeat.
                    int i1 = (i0 + 1) % cs[o], j1 = (j0 + 1) % rs[o];
                    i0 %= cs[o]; j0 %= rs[o];
                    float a = Mathf.Lerp(noise[o][i0, j0], noise[o][i1, j0], fi);
                    float b = Mathf.Lerp(noise[o][i0, j1], noise[o][i1, j1], fi);
                    f += Mathf.Lerp(a, b, fj) * amps[o];
                }

                float edge = Mathf.Abs(u - 0.5f) * 2f;
                float cut = 0.55f + 0.45f * f;
                // Fades alpha toward the left and right edges, with the noise moving the cutoff so
                // the outline is ragged.
                float body = Mathf.Clamp01(1f - Mathf.SmoothStep(cut * 0.35f, cut, edge));
                float wispy = Mathf.Clamp01((f - 0.28f) * 1.9f);
                float alpha = body * (0.3f + 0.7f * wispy);
                float lum = 0.75f + 0.25f * f;
                tex.SetPixel(px, py, new Color(lum, lum, lum, alpha));
            }

            tex.wrapMode = TextureWrapMode.Repeat;
            tex.Apply(true);
            texs[seed] = tex;
            return tex;
        }

        private void LateUpdate()
        {
            bool show;
            // Lod below 3 counts as near enough to draw.
            if (owner != null)
                show = owner.Lod < 3 && owner.isActiveAndEnabled;
            else if (Visible != null)
                show = Visible();
            else
                return;

            // Renderers are toggled only on change, not every frame.
            if (show != shown)
            {
                shown = show;
                foreach (var r in rends)
                    if (r != null) r.enabled = show;
            }
            if (!show) return;

            // In flight the flight camera is used; elsewhere the main camera.
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
            if (cam == null) return;

            // Face the camera about the local up, with the sheets fanned out
            // 14 degrees apart around the middle one.
            Vector3 up = transform.up;
            Vector3 face = cam.transform.position - transform.position;
            // Drop the component along up so the sheets only yaw about the column axis.
            face = face - up * Vector3.Dot(face, up);
            // Looking straight down the column leaves no direction; fall back to forward rather
            // than normalise a zero vector.
            if (face.sqrMagnitude < 1e-4f) face = transform.forward;

            float t = Time.time;
            for (int i = 0; i < sheets.Count; i++)
            {
                Quaternion q = Quaternion.LookRotation(face.normalized, up);
                // Sheets spread symmetrically: with 3 sheets the yaws are -14, 0 and 14 degrees.
                sheets[i].rotation = q * Quaternion.Euler(0f, (i - (sheets.Count - 1) * 0.5f) * 14f, 0f);
                mats[i].mainTextureOffset =
                    new Vector2(phases[i] + Mathf.Sin(t * 0.07f + i) * 0.03f, -(t * speeds[i] + phases[i]));
            }
        }
    }
}
