using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// Paints the assessment panels as flat textures. The whole panel is built from ordinary Unity
    /// objects (quads, filled meshes and one baked text mesh) on a throwaway stage far from the scene,
    /// rendered once by an orthographic camera into a texture, and the stage is destroyed again.
    /// </summary>
    public static class ZooPanelPainter
    {
        /// <summary>
        /// Paint uses this size; Render takes its size from its caller.
        /// </summary>
        private const int W = 1024, H = 640;   // panel texture size in pixels
        // the layer every stage object is put on; the paint cameras render this layer only
        private const int Layer = 3;

        /// <summary>Width of a panel's plane in canvas units (its height is 1) - the 1.6:1 aspect of the
        /// 1024x640 panel texture, so glyphs keep their proportions.</summary>
        private const float PW = 1.6f;

        private static Font font;
        private static Shader flat;
        private const int GlyphPx = 64;                              // glyph scale in the render texture
        /// <summary>
        /// 73.6 pixels per line at GlyphPx 64, which puts the ascent below at 58.88.
        /// </summary>
        private const float LinePx = GlyphPx * 1.15f;
        // Ascent = the baseline's offset below a line's TOP edge.
        private const float AscentPx = LinePx * 0.80f;

        /// <summary>The shared shader hunt: the first flat shader found among the candidates, looked up
        /// once and cached.</summary>
        private static Shader Flat()
        {
            // Only a found shader is cached; while none exists the hunt reruns on every call.
            if (flat != null) return flat;
            // Sprites/Default FIRST: it is the canonical unlit, vertex-coloured, transparent-capable
            // shader (Unity's own 2D sprite shader); the rest of the chain follows in order
            foreach (string n in new[] { "Sprites/Default", "KSP/Alpha/Unlit Transparent", "KSP/Unlit", "Unlit/Transparent", "Unlit/Color" })
            {
                flat = Shader.Find(n);
                if (flat != null) break;
            }
            return flat;
        }

        /// <summary>A flat material on the shared shader, tinted through both the material colour and
        /// _Color (where the shader has it). The texture goes in as mainTexture.</summary>
        private static Material FlatMat(Color c, Texture tex = null)
        {
            var m = new Material(Flat());
            if (tex != null) m.mainTexture = tex;
            m.color = c;
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            return m;
        }

        /// <summary>Per-paint state: the throwaway stage root and everything to destroy afterwards.</summary>
        public class Ctx
        {
            public Transform root;
            public readonly List<UnityEngine.Object> junk = new List<UnityEngine.Object>();
            public readonly List<TextRun> texts = new List<TextRun>();
        }

        /// <summary>One text draw deferred until Flush - single lines, or wrapped paragraphs.</summary>
        public class TextRun
        {
            public List<string> lines;
            /// <summary>
            /// h is the line height in canvas units and k the glyph-pixel-to-canvas scale, already
            /// shrunk to fit.
            /// </summary>
            public float x, y, h, k;
            public Color col;
            public bool right;
            public FontStyle style;
        }

        /// <summary>A solid rectangle in canvas units (origin bottom-left of the plane; x to the right,
        /// y up).</summary>
        public static void Rect(Ctx c, float x, float y, float w, float h, Color col, float z, Texture tex = null)
        {
            var q = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // DestroyImmediate so the quad never carries a collider, even within this frame.
            UnityEngine.Object.DestroyImmediate(q.GetComponent<Collider>());
            q.layer = Layer;
            q.transform.SetParent(c.root, false);
            // The primitive quad is 1x1 and centred on its origin, so it is shifted by half its
            // size to put (x, y) at the bottom-left corner.
            q.transform.localPosition = new Vector3(x + w * 0.5f, y + h * 0.5f, z);
            q.transform.localScale = new Vector3(w, h, 1f);
            var m = FlatMat(col, tex);
            q.GetComponent<Renderer>().sharedMaterial = m;
            c.junk.Add(m);
            c.junk.Add(q);
        }

        /// <summary>Line advance of the shared font at character size 1, measured once with a
        /// TextMesh; falls back to a conservative estimate. -1 = not yet measured.</summary>
        private static float unitHeight = -1f;

        /// <summary>Where the throwaway stages are built, far from the rest of the scene.</summary>
        private static readonly Vector3 Stage = new Vector3(0f, -30000f, 0f);

        private static float UnitHeight()
        {
            if (unitHeight > 0f) return unitHeight;
            unitHeight = 0.736f;   // conservative fallback
            try   // a failed measurement only keeps the fallback - never break the paint
            {
                var m = new GameObject("measure");
                m.transform.position = Stage;
                var tm = m.AddComponent<TextMesh>();
                tm.font = font; m.GetComponent<MeshRenderer>().sharedMaterial = font.material;
                tm.fontSize = GlyphPx; tm.characterSize = 1f; tm.anchor = TextAnchor.LowerLeft;
                tm.text = "Hg\nHg";             // 2-line box vs 1-line
                float box2 = m.GetComponent<UnityEngine.Renderer>().bounds.size.y;
                tm.text = "Hg";                 // same text - the 1-line box is the difference
                float box1 = m.GetComponent<UnityEngine.Renderer>().bounds.size.y;
                // two lines minus one line = one line's advance
                if (box2 > box1 && box1 > 0.01f) unitHeight = box2 - box1;
                UnityEngine.Object.DestroyImmediate(m);
            }
            catch (Exception e) { XenoLog.Dbg("panel font measure: " + e.Message); }
            return unitHeight;
        }

        /// <summary>Strip authored &lt;b&gt;/&lt;i&gt; wrappers and carry the implied style - measured
        /// callers must agree with what Flush bakes.</summary>
        private static FontStyle StripTags(ref string s, FontStyle style)
        {
            bool b = style == FontStyle.Bold || style == FontStyle.BoldAndItalic;
            bool i = style == FontStyle.Italic || style == FontStyle.BoldAndItalic;
            // At most four wrapper layers are peeled; deeper ones fall to the removal below.
            for (int k = 0; k < 4; k++)
            {
                // Removes the 3-character opening and 4-character closing tag; e.g.
                // "<b><i>Name</i></b>" peels in two passes to "Name" as BoldAndItalic.
                if (s.StartsWith("<b>") && s.EndsWith("</b>")) { s = s.Substring(3, s.Length - 7); b = true; }
                else if (s.StartsWith("<i>") && s.EndsWith("</i>")) { s = s.Substring(3, s.Length - 7); i = true; }
                else break;
            }
            // Tags left inside the string are dropped without changing the style.
            s = s.Replace("<b>", "").Replace("</b>", "").Replace("<i>", "").Replace("</i>", "");
            return b && i ? FontStyle.BoldAndItalic : b ? FontStyle.Bold : i ? FontStyle.Italic : FontStyle.Normal;
        }

        /// <summary>
        /// Width in glyph pixels at GlyphPx; a character without glyph info counts as half GlyphPx,
        /// the same fallback Flush uses.
        /// </summary>
        private static float Advance(string s, FontStyle st)
        {
            float a = 0f;
            foreach (char c in s)
                if (font.GetCharacterInfo(c, out CharacterInfo ci, GlyphPx, st)) a += ci.advance;
                else a += GlyphPx * 0.5f;
            return a;
        }

        /// <summary>Queue word-wrapped text in canvas units, to be baked into one mesh by Flush.
        /// Lines are wrapped by measured width at GlyphPx; if a single word is still too wide, the whole
        /// run is scaled down to fit. Returns the height the run occupies.</summary>
        public static float Text(Ctx c, string s, float x, float y, float h, Color col, float maxW,
            bool right = false, FontStyle style = FontStyle.Normal, int maxLines = 99)
        {
            if (string.IsNullOrEmpty(s) || font == null) return 0f;
            style = StripTags(ref s, style);
            // Requesting "." as well gives the ellipsis that truncation may add a glyph at this
            // size and style.
            font.RequestCharactersInTexture(s + ".", GlyphPx, style);
            // k turns glyph pixels into canvas units, and budget is maxW in glyph pixels; e.g. h
            // 0.036 and maxW 0.93 give k ≈ 0.00049 and a budget of about 1901.
            float k = h / LinePx;
            float budget = maxW / k;
            var lines = new List<string>();
            foreach (var para in s.Split('\n'))   // authored line breaks are respected
            {
                string cur = "";
                foreach (var word in para.Split(' '))
                {
                    var t = cur.Length == 0 ? word : cur + " " + word;
                    // The first word of a line is never pushed down, so an overlong word stands
                    // alone and the scale-down below fits it.
                    if (cur.Length > 0 && Advance(t, style) > budget) { lines.Add(cur); cur = word; }
                    else cur = t;
                }
                lines.Add(cur);
            }
            if (lines.Count > maxLines)
            {
                // truncated copy ends with an ellipsis, with "..." counted inside the width budget and
                // trailing punctuation trimmed
                lines = lines.Take(maxLines).ToList();
                var lastLine = lines[maxLines - 1].TrimEnd(' ', ',', '.', ';');
                // This stops at one character, so the last line can still exceed the budget; the
                // shared scale-down then shrinks the whole run.
                while (lastLine.Length > 1 && Advance(lastLine + "...", style) > budget)   // measure the '...' it will carry
                    lastLine = lastLine.Substring(0, lastLine.Length - 1).TrimEnd();
                lines[maxLines - 1] = lastLine + "...";
            }
            // The list is never empty: every paragraph adds at least one line, even an empty one.
            float maxAdv = lines.Max(l => Advance(l, style));
            if (maxAdv > budget && maxAdv > 0f)
                k *= budget / maxAdv;        // one shared scale keeps the lines' relative size honest
            c.texts.Add(new TextRun { lines = lines, x = x, y = y, h = h, k = k, col = col, right = right, style = style });
            // The height ignores any shrink of k, so callers space rows as if the run were
            // unscaled.
            return lines.Count * h;
        }

        /// <summary>Set when the shared font's atlas was rebuilt during one of Flush's request passes.</summary>
        private static bool rebuilt;

        private static void OnRebuilt(Font f)
        {
            if (f == font) rebuilt = true;
        }

        private static void Flush(Ctx c)
        {
            if (c.texts.Count == 0) return;
            // a request can rebuild the atlas and move every glyph's UVs: request everything the runs
            // use again until a pass completes with no rebuild landing (at most four passes)
            Font.textureRebuilt += OnRebuilt;
            try { for (int i = 0; i < 4; i++)   // until a pass completes with NO rebuild landing
                {
                    // rebuilt is static and only OnRebuilt sets it, and only for the shared font,
                    // so atlas rebuilds of other fonts never force another pass.
                    rebuilt = false;
                    foreach (var t in c.texts)
                        font.RequestCharactersInTexture(string.Join("", t.lines.ToArray()) + ".", GlyphPx, t.style);
                    if (!rebuilt) break;
                } }
            finally { Font.textureRebuilt -= OnRebuilt; }
            var verts = new List<Vector3>(); var uvs = new List<Vector2>();
            var cols = new List<Color32>(); var tris = new List<int>();
            foreach (var t in c.texts)
            {
                // With k unscaled the advance equals h; e.g. h 0.036 gives advH 0.036 and a first
                // baseline 0.0288 below y.
                float advH = LinePx * t.k;                       // line advance, scaled
                for (int l = 0; l < t.lines.Count; l++)
                {
                    string line = t.lines[l];
                    // For right-aligned runs x is the right edge, so the pen starts one scaled
                    // line width to its left.
                    float pen = t.right ? t.x - Advance(line, t.style) * t.k : t.x;
                    float bl = t.y - l * advH - AscentPx * t.k;  // row top minus the ascent
                    foreach (char ch in line)
                    {
                        // This fallback matches Advance, so a glyph without info takes the same
                        // width here that the wrapping measured.
                        if (!font.GetCharacterInfo(ch, out CharacterInfo ci, GlyphPx, t.style)) { pen += GlyphPx * 0.5f * t.k; continue; }
                        // Spaces get no quad but still advance the pen.
                        if (ch != ' ')
                        {
                            int b = verts.Count;
                            float x0 = pen + ci.minX * t.k, x1 = pen + ci.maxX * t.k;
                            float y0 = bl + ci.minY * t.k, y1 = bl + ci.maxY * t.k;
                            // z 0.05 is nearer the camera (at z = -5) than the shapes the panels
                            // place (0.55 to 1), so text lies on top of them.
                            verts.Add(new Vector3(x0, y0, 0.05f)); verts.Add(new Vector3(x1, y0, 0.05f));
                            verts.Add(new Vector3(x0, y1, 0.05f)); verts.Add(new Vector3(x1, y1, 0.05f));
                            uvs.Add(ci.uvBottomLeft); uvs.Add(ci.uvBottomRight); uvs.Add(ci.uvTopLeft); uvs.Add(ci.uvTopRight);
                            var cc = (Color32)t.col; cols.Add(cc); cols.Add(cc); cols.Add(cc); cols.Add(cc);
                            // Clockwise as seen from the camera, which Unity treats as the front
                            // face.
                            tris.AddRange(new[] { b, b + 2, b + 1, b + 1, b + 2, b + 3 });
                        }
                        pen += ci.advance * t.k;
                    }
                }
            }
            // Cleared so a second Flush on the same context does not bake these runs again.
            c.texts.Clear();
            if (verts.Count == 0) return;
            var mesh = new Mesh();
            // Each glyph uses four vertices, so this switches past about 16,250 glyphs.
            if (verts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;  // long paragraphs blow the 16-bit limit
            mesh.SetVertices(verts); mesh.SetUVs(0, uvs); mesh.SetColors(cols); mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            var go = new GameObject("text");
            go.layer = Layer;
            go.transform.SetParent(c.root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            // This material carries the atlas the UVs above were read from, so the mesh has to be
            // baked after the request passes and before any further glyph request.
            go.AddComponent<MeshRenderer>().sharedMaterial = font.material;
            c.junk.Add(mesh); c.junk.Add(go);
        }

        /// <summary>Word-wrap by visible character count (at least 6 per line), cutting to
        /// <paramref name="maxLines"/> with an ellipsis.</summary>
        private static List<string> Wrap(string s, float charsPerLine, int maxLines)
        {
            int perLine = Mathf.Max(6, Mathf.FloorToInt(charsPerLine));
            var lines = new List<string>();
            foreach (var para in s.Split('\n'))
            {
                var cur = new System.Text.StringBuilder();
                foreach (var word in para.Split(' '))
                {
                    // markup does not occupy panel width - measure the visible length only
                    if (cur.Length > 0 && VisibleLength(cur.ToString()) + 1 + VisibleLength(word) > perLine)
                    {
                        lines.Add(cur.ToString());
                        cur.Length = 0;
                    }
                    if (cur.Length > 0) cur.Append(' ');
                    cur.Append(word);
                }
                lines.Add(cur.ToString());
            }
            if (lines.Count > maxLines)
            {
                // ellipsis, budget net of the three marker characters
                lines = lines.Take(maxLines).ToList();
                var last = lines[maxLines - 1];
                lines[maxLines - 1] = (last.Length > perLine - 3 ? last.Substring(0, Math.Max(0, perLine - 3)) : last).TrimEnd(' ', ',', '.', ';') + "...";
            }
            return lines;
        }

        /// <summary>What a string occupies on one line - &lt;...&gt; markup is not rendered text.</summary>
        private static int VisibleLength(string s)
        {
            int n = 0; bool tag = false;
            foreach (char ch in s)
            {
                if (ch == '<') tag = true;
                else if (ch == '>') { tag = false; continue; }
                else if (!tag) n++;
            }
            return n;
        }

        private static Color Shade(Color c, float k) => new Color(c.r * k, c.g * k, c.b * k, c.a);

        /// <summary>One filled polygon (in canvas units), fanned from its first point and visible from
        /// both sides.</summary>
        public static void Poly(Ctx c, IList<Vector2> pts, Color col, float z)
        {
            // Fewer than three points draw nothing.
            if (pts.Count < 3) return;
            var v = new List<Vector3>(); var tri = new List<int>();
            foreach (var p in pts) v.Add(new Vector3(p.x, p.y, z));
            // Each triangle is added in both windings, so the polygon shows whatever the point
            // order or culling; fanning from point 0 fills convex outlines correctly.
            for (int i = 1; i + 1 < pts.Count; i++) tri.AddRange(new[] { 0, i, i + 1, 0, i + 1, i });
            Mesh(c, v, tri, col);
        }

        /// <summary>A filled ribbon between two polylines - outlines, circles, connecting traces.</summary>
        public static void Band(Ctx c, IList<Vector2> a, IList<Vector2> b, Color col, float z)
        {
            var v = new List<Vector3>(); var tri = new List<int>();
            // Points pair up by index, so b needs at least as many points as a; each quad between
            // pairs is also added in both windings.
            for (int i = 0; i < a.Count; i++)
            {
                v.Add(new Vector3(a[i].x, a[i].y, z)); v.Add(new Vector3(b[i].x, b[i].y, z));
                if (i > 0)
                {
                    int k = v.Count - 4;
                    tri.AddRange(new[] { k, k + 2, k + 1, k + 1, k + 2, k + 3, k, k + 1, k + 2, k + 1, k + 3, k + 2 });
                }
            }
            Mesh(c, v, tri, col);
        }

        public static void Line(Ctx c, Vector2 a, Vector2 b, float w, Color col, float z)
        {
            Vector2 d = (b - a).normalized;
            // Half-width normal to the segment; if a equals b the direction is zero and the quad
            // collapses to nothing.
            Vector2 n = new Vector2(-d.y, d.x) * (w * 0.5f);
            Poly(c, new[] { a - n, a + n, b + n, b - n }, col, z);
        }

        public static void Disc(Ctx c, Vector2 ctr, float r, Color col, float z, int seg = 24)
        {
            var pts = new List<Vector2>();
            for (int i = 0; i < seg; i++)
            {
                // Starts at the top (sin 0, cos 1) and runs clockwise in seg steps.
                float a = i * Mathf.PI * 2f / seg;
                pts.Add(ctr + new Vector2(Mathf.Sin(a), Mathf.Cos(a)) * r);
            }
            Poly(c, pts, col, z);
        }

        /// <summary>
        /// No UVs or vertex colours, so the colour comes only from the material tint.
        /// </summary>
        private static void Mesh(Ctx c, List<Vector3> v, List<int> tri, Color col)
        {
            var mesh = new Mesh();
            mesh.SetVertices(v); mesh.SetTriangles(tri, 0); mesh.RecalculateBounds();
            var go = new GameObject("poly");
            go.layer = Layer;
            go.transform.SetParent(c.root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var m = FlatMat(col);
            go.AddComponent<MeshRenderer>().sharedMaterial = m;
            c.junk.Add(mesh); c.junk.Add(m); c.junk.Add(go);
        }

        /// <summary>Paint a throwaway scene through <paramref name="draw"/> and render it once into a
        /// w x h texture (RGB24, mips generated, clamped).</summary>
        /// <param name="bg">The background plane's colour, also the camera's clear colour.</param>
        public static Texture2D Render(int w, int h, Color bg, Action<Ctx> draw)
        {
            // The built-in font is cached in the static field and shared by every later paint.
            if (font == null) font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            // Returns before any stage object exists, so nothing needs cleaning up.
            if (font == null || Flat() == null) return null;   // no font or shader - nothing to paint with
            float aspect = (float)w / h;
            var c = new Ctx();
            var stage = new GameObject("xenozooCanvasStage");
            stage.transform.position = Stage;
            c.root = stage.transform;
            RenderTexture rt = null;   // released in finally on every path
            try
            {
                // warm the normal and bold glyphs up front
                font.RequestCharactersInTexture("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789.,:;-?()'/>", GlyphPx, FontStyle.Normal);
                font.RequestCharactersInTexture("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789" , GlyphPx, FontStyle.Bold);
                // The background sits at z 1, the farthest layer, so everything drawn nearer
                // covers it.
                Rect(c, 0, 0, aspect, 1, bg, 1f);
                draw(c);
                // the camera frames the whole canvas: aspect wide, 1 tall
                var camGo = new GameObject("xenozooCanvasCam");
                // With the camera at z -5 and clip planes 0.1 to 20, stage depths from -4.9 to 15
                // are visible.
                camGo.transform.position = Stage + new Vector3(aspect * 0.5f, 0.5f, -5f);
                var cam = camGo.AddComponent<Camera>();
                // Disabled so it renders only on the explicit Render call, never with the scene.
                cam.enabled = false;
                cam.orthographic = true;
                // Half of the 1-unit canvas height; with the aspect below the frame is exactly
                // aspect units wide.
                cam.orthographicSize = 0.5f;
                cam.aspect = aspect;
                cam.nearClipPlane = 0.1f; cam.farClipPlane = 20f;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = bg;
                // Only objects put on Layer, the stage's own, are seen.
                cam.cullingMask = 1 << Layer;
                cam.allowHDR = false; cam.allowMSAA = true;
                c.junk.Add(camGo);
                // 24-bit depth and 4 MSAA samples; the temporary texture goes back to the pool in
                // finally.
                rt = RenderTexture.GetTemporary(w, h, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default, 4);
                cam.targetTexture = rt;
                // Flush runs after draw so every queued text run is baked, and before Render so
                // the text mesh is in the frame; text queued after this call would never show.
                Flush(c);
                cam.Render();
                // ReadPixels reads from the active render texture; the previous one is restored
                // right after.
                var prev = RenderTexture.active; RenderTexture.active = rt;
                var output = new Texture2D(w, h, TextureFormat.RGB24, true)
                  { name = "xenozoo_canvas", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 4 };
                output.ReadPixels(new UnityEngine.Rect(0, 0, w, h), 0, 0);
                // Mipmaps are built from the uncompressed pixels before compression.
                output.Apply(updateMipmaps: true);
                RenderTexture.active = prev;
                cam.targetTexture = null;
                // If compression throws, the texture stays uncompressed and is still returned.
                try { output.Compress(true); } catch { }
                // Marks the texture no longer readable, dropping its CPU copy; its pixels cannot
                // be read or changed afterwards.
                output.Apply(false, true);
                return output;
            }
            catch (Exception e) { XenoLog.Warn("Xenozoo canvas paint failed: " + e.Message); return null; }
            finally
            {
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
                // Unity's null check skips objects already destroyed; the stage goes last and
                // takes any remaining children with it.
                foreach (var o in c.junk) if (o != null) UnityEngine.Object.DestroyImmediate(o);
                UnityEngine.Object.DestroyImmediate(stage);
            }
        }

        /// <summary>Paint the panel's whole surface - background, identity strip, title, optional portrait,
        /// fact column, research pips, badge, notes, footer - render it to a texture once, destroy the stage.</summary>
        public static Texture2D Paint(ZooPanelContent p)
        {
            if (font == null) font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            if (font == null || Flat() == null) return null;   // no font or shader - nothing to paint with
            var c = new Ctx();
            var stage = new GameObject("xenozooPanelStage");
            stage.transform.position = Stage;
            c.root = stage.transform;
            RenderTexture rt = null;   // released in finally on every path
            try
            {
                // pre-request the glyphs this panel uses in each style
                font.RequestCharactersInTexture(p.title + p.kicker + p.subtitle + p.notes + p.badge + p.footer + p.pipLabel + "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789.,:;-?()'/", GlyphPx, FontStyle.Normal);
                font.RequestCharactersInTexture(p.title + p.subtitle + "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz", GlyphPx, FontStyle.Bold);
                font.RequestCharactersInTexture(p.subtitle + p.notes, GlyphPx, FontStyle.Italic);
                Color bg     = p.greyed ? new Color(0.16f, 0.16f, 0.17f) : new Color(0.085f, 0.11f, 0.12f);
                Color strip  = p.greyed ? new Color(0.35f, 0.35f, 0.36f) : p.accent;
                Color title  = p.greyed ? new Color(0.70f, 0.70f, 0.70f) : Color.white;
                Color body   = new Color(0.78f, 0.84f, 0.82f);
                Color dim    = Color.Lerp(strip, Color.white, 0.55f);

                // background plane: PW wide, 1 tall
                Rect(c, 0, 0, PW, 1, bg, 1f);
                Rect(c, 0, 0.835f, PW, 0.165f, strip, 0.9f);             // identity band, top
                Rect(c, 0, 0.828f, PW, 0.008f, Color.Lerp(strip, Color.white, 0.6f), 0.85f);

                // header block: kicker right-aligned along the top, title and subtitle at the left
                Text(c, p.kicker.ToUpperInvariant(), PW - 0.05f, 0.982f, 0.028f, Shade(Color.white, 0.92f), 0.8f, right: true);
                Text(c, "<b>" + p.title + "</b>", 0.05f, 0.975f, 0.078f, title, 1.0f, maxLines: 1);
                Text(c, "<i>" + p.subtitle + "</i>", 0.05f, 0.885f, 0.040f, Shade(Color.white, 0.88f), 1.3f, maxLines: 1);

                // Left column: the portrait box
                Rect(c, 0.04f, 0.30f, 0.52f, 0.50f, Shade(strip, 0.6f), 0.8f);          // accent behind the portrait
                Rect(c, 0.05f, 0.31f, 0.50f, 0.48f, new Color(0.18f, 0.22f, 0.22f), 0.7f);
                if (p.portrait != null)
                {
                    // portrait kept at its native aspect, fitted into 0.48 x 0.46 and centred in the box
                    float aspect = p.portrait.width / Mathf.Max(1f, p.portrait.height);
                    float pw = 0.48f, ph = 0.46f;
                    if (aspect > pw / ph) ph = pw / aspect; else pw = ph * aspect;
                    // The box spans x 0.05 to 0.55 and y 0.31 to 0.79, so (0.30, 0.55) is its
                    // centre.
                    Rect(c, 0.30f - pw * 0.5f, 0.55f - ph * 0.5f, pw, ph, Color.white, 0.6f, p.portrait);
                }
                else if (p.bigQuestion)
                    Text(c, "<b>?</b>", 0.22f, 0.74f, 0.36f, Shade(dim, 0.7f), 0.30f);

                const float FactsColBottom = 0.3f;   // the fact column stops once it runs below this
                // each row's caption is pinned at its own top, the value runs down below it by the
                // value's own wrapped height
                float yy = 0.79f;
                foreach (var kv in p.facts)
                {
                    Text(c, kv.Key.ToUpperInvariant(), 0.62f, yy, 0.026f, dim, 0.9f);
                    float vh = Text(c, kv.Value, 0.62f, yy - 0.03f, 0.036f, title, 0.93f, maxLines: 2);
                    // E.g. a one-line value steps 0.082 and a two-line one 0.118; an empty value
                    // still reserves 0.036.
                    yy -= 0.034f + Mathf.Max(0.036f, vh) + 0.012f;   // caption + measured value + breathing room
                    // The check follows the step, so the row just drawn is kept even if its value
                    // ends below 0.3.
                    if (yy < FactsColBottom) break;   // next row would run off the column - stop
                }

                // A negative pips value hides the whole meter.
                if (p.pips >= 0)   // the research meter
                {
                    Text(c, ("Zoo research  " + p.pipLabel).ToUpperInvariant(), 0.05f, 0.285f, 0.024f, dim, 0.9f);
                    // Sockets sit 0.072 apart; a pips value above pipMax just fills every socket.
                    for (int i = 0; i < p.pipMax; i++)
                    {
                        Rect(c, 0.05f + i * 0.072f, 0.225f, 0.06f, 0.026f, Shade(strip, 0.45f), 0.6f);   // socket
                        if (i < p.pips)
                            Rect(c, 0.055f + i * 0.072f, 0.230f, 0.050f, 0.016f, Color.Lerp(strip, Color.white, 0.35f), 0.55f); // banked
                    }
                }

                // badge: a small marker at the right, level with the research meter
                if (!string.IsNullOrEmpty(p.badge))
                {
                    Rect(c, PW - 0.52f, 0.225f, 0.47f, 0.060f, p.badgeColor, 0.6f);   // backs Text()'s 0.44
                    // The text runs from x 1.095 to at most 1.535, inside the backing from 1.08 to
                    // 1.55.
                    Text(c, "<b>" + p.badge.ToUpperInvariant() + "</b>", 1.095f, 0.275f, 0.030f, Color.white, 0.44f);
                }

                // notes box along the bottom, with an accent edge
                Rect(c, 0.04f, 0.035f, 1.52f, 0.165f, new Color(1, 1, 1, 0.06f), 0.7f);
                Rect(c, 0.04f, 0.035f, 0.008f, 0.165f, strip, 0.65f);
                // an optional label above the notes; without it the notes start higher and get a fourth line
                if (!string.IsNullOrEmpty(p.notesLabel))
                    Text(c, p.notesLabel.ToUpperInvariant(), 0.07f, 0.19f, 0.022f, dim, 1.4f);
                // With a label, three 0.030 lines from 0.16 end at 0.07; without, four from 0.185
                // end at 0.065; both stay inside the box from 0.035 to 0.20.
                Text(c, p.notes, 0.07f, string.IsNullOrEmpty(p.notesLabel) ? 0.185f : 0.16f, 0.030f, body, 1.45f,
                    maxLines: string.IsNullOrEmpty(p.notesLabel) ? 4 : 3);
                if (!string.IsNullOrEmpty(p.footer))
                    Text(c, p.footer, PW - 0.05f, 0.026f, 0.018f, Shade(body, 0.7f), 1.2f, right: true);

                // The panel's own camera, flat-on against the plane; aspect PW frames the full plane
                var camGo = new GameObject("xenozooPanelCam");
                // Centred on the plane, which spans x 0 to PW and y 0 to 1.
                camGo.transform.position = Stage + new Vector3(PW * 0.5f, 0.5f, -5f);
                camGo.transform.rotation = Quaternion.identity;
                var cam = camGo.AddComponent<Camera>();
                cam.enabled = false;
                cam.orthographic = true;
                cam.orthographicSize = 0.5f;
                cam.aspect = PW;
                cam.nearClipPlane = 0.1f; cam.farClipPlane = 20f;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = bg;
                cam.cullingMask = 1 << Layer;
                cam.allowHDR = false; cam.allowMSAA = true;
                c.junk.Add(camGo);
                // 1024x640 matches PW's 1.6:1, so canvas units map evenly onto pixels.
                rt = RenderTexture.GetTemporary(W, H, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default, 4);
                cam.targetTexture = rt;
                Flush(c);
                cam.Render();

                var prev = RenderTexture.active; RenderTexture.active = rt;
                var output = new Texture2D(W, H, TextureFormat.RGB24, true)
                  { name = "xenozoo_panel", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 4 };
                output.ReadPixels(new UnityEngine.Rect(0, 0, W, H), 0, 0);
                output.Apply(updateMipmaps: true);
                RenderTexture.active = prev;
                cam.targetTexture = null;
                try { output.Compress(true); } catch { }
                output.Apply(false, true);
                return output;
            }
            catch (Exception e) { XenoLog.Warn("Xenozoo panel paint failed: " + e.Message); return null; }
            finally
            {
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
                foreach (var o in c.junk) if (o != null) UnityEngine.Object.DestroyImmediate(o);
                UnityEngine.Object.DestroyImmediate(stage);
            }
        }
    }
}
