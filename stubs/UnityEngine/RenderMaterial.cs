// Stand-in (Unity): Shader, Material (keeps its properties by name), Texture, Texture2D (keeps real
// pixels), RenderTexture, ImageConversion (decodes plain PNG files), Font, CharacterInfo and TextMesh.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        readonly HashSet<string> props;
        Shader(string name)
        {
            this.name = name;
            // A stand-in shader declares the usual properties of shaders of its kind, read from its name.
            props = new HashSet<string> { "_Color", "_MainTex" };
            string n = name.ToLowerInvariant();
            if (n.Contains("particle")) { props.Add("_TintColor"); props.Add("_InvFade"); }
            if (n.Contains("emissive")) { props.Add("_EmissiveColor"); props.Add("_Emissive"); }
            if (n.Contains("bumped") || n.Contains("standard")) props.Add("_BumpMap");
            if (n.Contains("specular") || n.Contains("standard")) { props.Add("_SpecColor"); props.Add("_Shininess"); }
            if (n.Contains("cutoff") || n.Contains("cutout") || n.Contains("standard")) props.Add("_Cutoff");
            if (n.Contains("standard")) { props.Add("_EmissionColor"); props.Add("_EmissionMap"); props.Add("_Glossiness"); props.Add("_Metallic"); }
            if (n.Contains("translucent") || n.Contains("transparent")) props.Add("_Opacity");
            // The queue is read from the name here; Unity takes it from the shader's Queue tag.
            renderQueue = n.Contains("particle") || n.Contains("transparent") || n.Contains("translucent") ? 3000
                : n.Contains("cutoff") || n.Contains("cutout") ? 2450 : 2000;
        }
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        /// <summary>Any name gives a shader (the same object for the same name); null or empty gives null.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            Shader s;
            // Any name that is not yet in the cache gets a new shader, whereas Unity's Shader.Find
            // returns null for a name with no such shader.
            if (!known.TryGetValue(name, out s) || s == null) known[name] = s = new Shader(name);
            return s;
        }
        public int renderQueue { get; private set; }
        /// <summary>
        /// Always true in this stub; in Unity it depends on the graphics device.
        /// </summary>
        public bool isSupported { get { return true; } }
        internal bool Declares(string property) { return props.Contains(property); }
        /// <summary>
        /// Uses the string's hash code, so two names can share an ID, which Unity's property IDs do
        /// not.
        /// </summary>
        public static int PropertyToID(string name) { return name == null ? 0 : name.GetHashCode(); }
    }

    public class Material : Object
    {
        // Each write replaces the dictionary, so a shallow copy of a material is a true copy.
        Dictionary<string, object> values = new Dictionary<string, object>();
        HashSet<string> keywords = new HashSet<string>();
        int queue = -1;

        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader; name = source.name; queue = source.queue; enableInstancing = source.enableInstancing;
            values = new Dictionary<string, object>(source.values); keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get { return queue >= 0 ? queue : shader != null ? shader.renderQueue : 2000; } set { queue = value; } }
        public bool enableInstancing { get; set; }
        public string[] shaderKeywords { get { var a = new string[keywords.Count]; keywords.CopyTo(a); return a; } set { keywords = new HashSet<string>(value ?? new string[0]); } }

        void Put(string key, object v) { var d = new Dictionary<string, object>(values); d[key] = v; values = d; }
        T Get<T>(string key, T dflt) { object o; return values.TryGetValue(key, out o) && o is T ? (T)o : dflt; }

        public bool HasProperty(string name) { return values.ContainsKey(name) || (shader != null && shader.Declares(name)); }
        public void SetColor(string name, Color value) { Put(name, value); }
        public Color GetColor(string name) { return Get(name, name == "_Color" ? Color.white : new Color(0f, 0f, 0f, 0f)); }
        public void SetFloat(string name, float value) { Put(name, value); }
        public float GetFloat(string name) { return Get(name, 0f); }
        public void SetInt(string name, int value) { Put(name, (float)value); }
        public int GetInt(string name) { return (int)Get(name, 0f); }
        public void SetVector(string name, Vector4 value) { Put(name, value); }
        public Vector4 GetVector(string name) { return Get(name, new Vector4(0f, 0f, 0f, 0f)); }
        public void SetTexture(string name, Texture value) { Put(name, value); }
        public Texture GetTexture(string name) { var t = Get<Texture>(name, null); return t == null ? null : t; }
        public void SetTextureOffset(string name, Vector2 value) { Vector4 st = ST(name); Put(name + "_ST", new Vector4(st.x, st.y, value.x, value.y)); }
        public Vector2 GetTextureOffset(string name) { Vector4 st = ST(name); return new Vector2(st.z, st.w); }
        public void SetTextureScale(string name, Vector2 value) { Vector4 st = ST(name); Put(name + "_ST", new Vector4(value.x, value.y, st.z, st.w)); }
        public Vector2 GetTextureScale(string name) { Vector4 st = ST(name); return new Vector2(st.x, st.y); }
        Vector4 ST(string tex) { return Get(tex + "_ST", new Vector4(1f, 1f, 0f, 0f)); }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Vector2 mainTextureOffset { get { return GetTextureOffset("_MainTex"); } set { SetTextureOffset("_MainTex", value); } }
        public Vector2 mainTextureScale { get { return GetTextureScale("_MainTex"); } set { SetTextureScale("_MainTex", value); } }

        public void EnableKeyword(string keyword) { var k = new HashSet<string>(keywords); k.Add(keyword); keywords = k; }
        public void DisableKeyword(string keyword) { var k = new HashSet<string>(keywords); k.Remove(keyword); keywords = k; }
        public bool IsKeywordEnabled(string keyword) { return keywords.Contains(keyword); }
        public void CopyPropertiesFromMaterial(Material mat) { if (mat != null) { values = new Dictionary<string, object>(mat.values); keywords = new HashSet<string>(mat.keywords); } }
    }

    public class Texture : Object
    {
        internal int w, h;
        public virtual int width { get { return w; } set { w = value; } }
        public virtual int height { get { return h; } set { h = value; } }
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public virtual int mipmapCount { get { return 1; } }
    }

    public sealed class Texture2D : Texture
    {
        Color[] px;
        bool mips;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D: width and height must be positive");
            name = ""; format = textureFormat; mips = mipChain;
            Alloc(width, height);
        }
        void Alloc(int width, int height)
        {
            w = width; h = height; px = new Color[width * height];
            var blank = Store(new Color(1f, 1f, 1f, 1f));
            for (int i = 0; i < px.Length; i++) px[i] = blank;
        }

        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;
        public override int width { get { return w; } set { throw new InvalidOperationException("Texture2D.width can't be set; use Reinitialize"); } }
        public override int height { get { return h; } set { throw new InvalidOperationException("Texture2D.height can't be set; use Reinitialize"); } }
        public override int mipmapCount { get { if (!mips) return 1; int n = 1, s = Math.Max(w, h); while (s > 1) { s >>= 1; n++; } return n; } }

        bool NoAlpha { get { return format == TextureFormat.RGB24 || format == TextureFormat.RGB565 || format == TextureFormat.DXT1 || format == TextureFormat.DXT1Crunched || format == TextureFormat.R8 || format == TextureFormat.R16 || format == TextureFormat.RHalf || format == TextureFormat.RFloat; } }
        bool Bytes { get { return format != TextureFormat.RHalf && format != TextureFormat.RGHalf && format != TextureFormat.RGBAHalf && format != TextureFormat.RFloat && format != TextureFormat.RGFloat && format != TextureFormat.RGBAFloat; } }
        static float Q(float v) { return (float)Math.Round(Math.Min(1f, Math.Max(0f, v)) * 255f) / 255f; }
        // What the format keeps of a colour: 8 bits a channel, and no alpha in formats without one.
        Color Store(Color c)
        {
            if (Bytes) c = new Color(Q(c.r), Q(c.g), Q(c.b), Q(c.a));
            if (NoAlpha) c.a = 1f;
            if (format == TextureFormat.Alpha8) { c.r = c.g = c.b = 1f; }
            return c;
        }
        void Readable() { if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable"); }

        public void SetPixel(int x, int y, Color color)
        {
            Readable();
            // An out-of-range pixel is ignored here, whereas Unity clamps or repeats the
            // coordinate by the wrap mode.
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            px[y * w + x] = Store(color);
        }
        public Color GetPixel(int x, int y)
        {
            Readable();
            return px[Wrap(y, h) * w + Wrap(x, w)];
        }
        int Wrap(int i, int n)
        {
            switch (wrapMode)
            {
                case TextureWrapMode.Clamp: return i < 0 ? 0 : i >= n ? n - 1 : i;
                case TextureWrapMode.Mirror: { int p = ((i % (2 * n)) + 2 * n) % (2 * n); return p < n ? p : 2 * n - 1 - p; }
                case TextureWrapMode.MirrorOnce: { int a = i < 0 ? -i - 1 : i; return a >= n ? n - 1 : a; }
                default: return ((i % n) + n) % n;
            }
        }
        /// <summary>The colour at normalised (u, v), blended from the four nearest texels.</summary>
        public Color GetPixelBilinear(float u, float v)
        {
            Readable();
            float fx = u * w - 0.5f, fy = v * h - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color a = GetPixel(x0, y0), b = GetPixel(x0 + 1, y0), c = GetPixel(x0, y0 + 1), d = GetPixel(x0 + 1, y0 + 1);
            return Color.Lerp(Color.Lerp(a, b, tx), Color.Lerp(c, d, tx), ty);
        }
        public Color[] GetPixels() { Readable(); return (Color[])px.Clone(); }
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            Readable();
            if (x < 0 || y < 0 || x + blockWidth > w || y + blockHeight > h) throw new ArgumentException("Texture2D.GetPixels: block out of range");
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) Array.Copy(px, (y + j) * w + x, r, j * blockWidth, blockWidth);
            return r;
        }
        public Color32[] GetPixels32() { Readable(); var r = new Color32[px.Length]; for (int i = 0; i < r.Length; i++) r[i] = px[i]; return r; }
        public void SetPixels(Color[] colors) { SetPixels(0, 0, w, h, colors); }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            Readable();
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Texture2D.SetPixels: too few colours");
            if (x < 0 || y < 0 || x + blockWidth > w || y + blockHeight > h) throw new ArgumentException("Texture2D.SetPixels: block out of range");
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) px[(y + j) * w + x + i] = Store(colors[j * blockWidth + i]);
        }
        public void SetPixels32(Color32[] colors)
        {
            Readable();
            if (colors == null || colors.Length < px.Length) throw new ArgumentException("Texture2D.SetPixels32: too few colours");
            for (int i = 0; i < px.Length; i++) px[i] = Store(colors[i]);
        }
        public void Apply() { Apply(true, false); }
        public void Apply(bool updateMipmaps) { Apply(updateMipmaps, false); }
        /// <summary>
        /// Nothing is uploaded and no mip levels are built; only the readable flag can change,
        /// whereas Unity's Apply sends the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { Readable(); if (makeNoLongerReadable) isReadable = false; }
        /// <summary>DXT1 for formats without alpha, DXT5 for the others; the kept pixels stay as they were.</summary>
        public void Compress(bool highQuality) { Readable(); format = NoAlpha ? TextureFormat.DXT1 : TextureFormat.DXT5; }
        public bool Reinitialize(int width, int height) { return Reinitialize(width, height, format, mips); }
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            Readable();
            this.format = format; mips = hasMipMap; Alloc(width, height);
            return true;
        }
        public bool Resize(int width, int height) { return Reinitialize(width, height); }
        /// <summary>Copies the block at (source.x, source.y) of the active RenderTexture to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY) { ReadPixels(source, destX, destY, true); }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            Readable();
            RenderTexture rt = RenderTexture.active;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    int dx = destX + i, dy = destY + j;
                    if (dx < 0 || dy < 0 || dx >= w || dy >= h) continue;
                    // Every source pixel is the render texture's single clear colour. With no
                    // active render texture the stub writes opaque black, whereas Unity reads from
                    // the screen.
                    px[dy * w + dx] = Store(rt != null ? rt.Pixel((int)source.x + i, (int)source.y + j) : new Color(0f, 0f, 0f, 1f));
                }
        }
        internal void Load(int width, int height, Color[] colors, bool readable)
        {
            Alloc(width, height);
            for (int i = 0; i < px.Length; i++) px[i] = Store(colors[i]);
            isReadable = readable;
        }
    }

    public sealed class RenderTexture : Texture
    {
        Color fill = new Color(0f, 0f, 0f, 0f);
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            name = ""; w = width; h = height; this.depth = depth; this.format = format;
        }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool IsCreated() { return created; }
        bool created;
        /// <summary>
        /// Only sets a flag; no GPU memory is allocated.
        /// </summary>
        public bool Create() { created = true; return true; }
        public void Release() { created = false; }
        /// <summary>
        /// Empty in this stub.
        /// </summary>
        public void DiscardContents() { }

        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height) { return GetTemporary(width, height, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Default, 1); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) { return GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default, RenderTextureReadWrite.Default, 1); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) { return GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default, 1); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) { return GetTemporary(width, height, depthBuffer, format, readWrite, 1); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing)
        {
            // Each call makes a new texture, whereas Unity hands out textures from a pool that
            // ReleaseTemporary returns them to.
            var rt = new RenderTexture(width, height, depthBuffer, format) { antiAliasing = antiAliasing };
            rt.Create();
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) temp.Release(); }

        // Nothing is drawn: a render only clears the texture to the camera's background colour.
        internal void Clear(Color c) { fill = c; }
        internal Color Pixel(int x, int y) { return fill; }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG (8-bit grey, grey+alpha, RGB, RGBA or palette; not interlaced) into the
        /// texture, which takes the image's size. Anything else decodes nothing and returns false.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data) { return LoadImage(tex, data, false); }
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Unlike Unity, JPEG data is refused here as well.
            if (tex == null || data == null) return false;
            Color[] cols; int w, h;
            try { if (!Png(data, out w, out h, out cols)) return false; }
            catch (Exception) { return false; }
            // The texture keeps its old format, so an RGB or Alpha8 texture drops channels of the
            // image, whereas Unity switches a PNG-loaded texture to a 32-bit RGBA format.
            tex.Load(w, h, cols, !markNonReadable);
            return true;
        }

        static int BE(byte[] d, int i) { return (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3]; }
        static bool Png(byte[] d, out int w, out int h, out Color[] cols)
        {
            w = h = 0; cols = null;
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (d.Length < 8) return false;
            for (int i = 0; i < 8; i++) if (d[i] != sig[i]) return false;
            int depth = 0, type = 0, interlace = 0; byte[] pal = null, trns = null;
            var idat = new MemoryStream();
            for (int p = 8; p + 8 <= d.Length;)
            {
                int len = BE(d, p); string kind = System.Text.Encoding.ASCII.GetString(d, p + 4, 4); int s = p + 8;
                if (kind == "IHDR") { w = BE(d, s); h = BE(d, s + 4); depth = d[s + 8]; type = d[s + 9]; interlace = d[s + 12]; }
                else if (kind == "PLTE") { pal = new byte[len]; Array.Copy(d, s, pal, 0, len); }
                else if (kind == "tRNS") { trns = new byte[len]; Array.Copy(d, s, trns, 0, len); }
                else if (kind == "IDAT") idat.Write(d, s, len);
                else if (kind == "IEND") break;
                p = s + len + 4;
            }
            int ch = type == 0 ? 1 : type == 2 ? 3 : type == 3 ? 1 : type == 4 ? 2 : type == 6 ? 4 : 0;
            if (w <= 0 || h <= 0 || depth != 8 || ch == 0 || interlace != 0 || (type == 3 && pal == null)) return false;
            idat.Position = 0;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
            byte[] r = raw.ToArray();
            int stride = w * ch;
            if (r.Length < (stride + 1) * h) return false;
            var img = new byte[stride * h];
            for (int y = 0; y < h; y++)
            {
                int f = r[y * (stride + 1)], src = y * (stride + 1) + 1, dst = y * stride;
                for (int x = 0; x < stride; x++)
                {
                    int a = x >= ch ? img[dst + x - ch] : 0, b = y > 0 ? img[dst - stride + x] : 0, c = x >= ch && y > 0 ? img[dst - stride + x - ch] : 0;
                    int v = r[src + x];
                    switch (f)
                    {
                        case 1: v += a; break;
                        case 2: v += b; break;
                        case 3: v += (a + b) >> 1; break;
                        case 4: { int pp = a + b - c, pa = Math.Abs(pp - a), pb = Math.Abs(pp - b), pc = Math.Abs(pp - c); v += pa <= pb && pa <= pc ? a : pb <= pc ? b : c; break; }
                    }
                    img[dst + x] = (byte)v;
                }
            }
            cols = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = (y * w + x) * ch; byte R, G, B, A = 255;
                    switch (type)
                    {
                        case 0: R = G = B = img[i]; break;
                        case 4: R = G = B = img[i]; A = img[i + 1]; break;
                        case 2: R = img[i]; G = img[i + 1]; B = img[i + 2]; break;
                        case 3: { int k = img[i]; R = pal[k * 3]; G = pal[k * 3 + 1]; B = pal[k * 3 + 2]; if (trns != null && k < trns.Length) A = trns[k]; break; }
                        default: R = img[i]; G = img[i + 1]; B = img[i + 2]; A = img[i + 3]; break;
                    }
                    // PNG rows run top to bottom; texture rows run bottom to top.
                    cols[(h - 1 - y) * w + x] = new Color(R / 255f, G / 255f, B / 255f, A / 255f);
                }
            return true;
        }
    }

    public struct CharacterInfo
    {
        public int index, size;
        public FontStyle style;
        public int advance, glyphWidth, glyphHeight, bearing, minX, maxX, minY, maxY;
        public Vector2 uvBottomLeft, uvBottomRight, uvTopLeft, uvTopRight;
    }

    /// <summary>A stand-in font: plain synthetic glyph metrics proportional to the size (no real outlines).</summary>
    public sealed class Font : Object
    {
        readonly HashSet<long> requested = new HashSet<long>();
        Material mat;
        public Font() { name = ""; }
        public Font(string name) { this.name = name ?? ""; }

#pragma warning disable 0067
        public static event Action<Font> textureRebuilt;
#pragma warning restore 0067
        public int fontSize { get; set; } = 16;
        public int lineHeight { get { return (int)Math.Round(fontSize * 1.15f); } }
        /// <summary>
        /// Always true here, even for a font that would be static in Unity.
        /// </summary>
        public bool dynamic { get { return true; } }
        public Material material
        {
            get { if (mat == null) mat = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material", mainTexture = new Texture2D(256, 256, TextureFormat.Alpha8, false) { name = "Font Texture" } }; return mat; }
            set { mat = value; }
        }
        /// <summary>
        /// Any non-control character counts as present, whereas Unity asks the font's glyph data.
        /// </summary>
        public bool HasCharacter(char c) { return !char.IsControl(c); }

        static long Key(char c, int size, FontStyle style) { return ((long)c << 32) | ((long)(size & 0xFFFFFF) << 8) | (long)style; }
        /// <summary>Puts the characters into the font texture; as in Unity, GetCharacterInfo finds only those.</summary>
        public void RequestCharactersInTexture(string characters) { RequestCharactersInTexture(characters, 0, FontStyle.Normal); }
        public void RequestCharactersInTexture(string characters, int size) { RequestCharactersInTexture(characters, size, FontStyle.Normal); }
        public void RequestCharactersInTexture(string characters, int size, FontStyle style)
        {
            if (characters == null) return;
            // The stand-in texture never runs out of room, so it is never rebuilt (textureRebuilt never fires).
            foreach (char c in characters) if (!char.IsControl(c)) requested.Add(Key(c, size <= 0 ? fontSize : size, style));
        }
        public bool GetCharacterInfo(char ch, out CharacterInfo info) { return GetCharacterInfo(ch, out info, 0, FontStyle.Normal); }
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size) { return GetCharacterInfo(ch, out info, size, FontStyle.Normal); }
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style)
        {
            int s = size <= 0 ? fontSize : size;
            info = default(CharacterInfo);
            if (!requested.Contains(Key(ch, s, style))) return false;
            bool bold = style == FontStyle.Bold || style == FontStyle.BoldAndItalic;
            float wide = ch == ' ' ? 0.28f : char.IsUpper(ch) || ch == 'm' || ch == 'w' ? 0.68f : ch == 'i' || ch == 'l' || ch == '.' || ch == ',' || ch == '\'' ? 0.26f : 0.52f;
            if (bold) wide *= 1.08f;
            bool descends = "gjpqy,".IndexOf(ch) >= 0;
            info.index = ch; info.size = s; info.style = style;
            info.advance = Math.Max(1, (int)Math.Round(s * wide));
            info.bearing = info.minX = ch == ' ' ? 0 : Math.Max(0, (int)Math.Round(s * 0.04f));
            info.maxX = ch == ' ' ? 0 : Math.Max(info.minX + 1, info.advance - info.minX);
            info.minY = descends ? -(int)Math.Round(s * 0.21f) : 0;
            info.maxY = ch == ' ' ? 0 : char.IsUpper(ch) || char.IsDigit(ch) || "bdfhklt".IndexOf(ch) >= 0 ? (int)Math.Round(s * 0.72f) : (int)Math.Round(s * 0.52f);
            info.glyphWidth = info.maxX - info.minX; info.glyphHeight = info.maxY - info.minY;
            // Glyph cells of a 16 x 16 grid over the font texture, by character code.
            float u0 = (ch % 16) / 16f, v0 = ((ch / 16) % 16) / 16f, du = 1f / 16f;
            info.uvBottomLeft = new Vector2(u0, v0); info.uvBottomRight = new Vector2(u0 + du, v0);
            info.uvTopLeft = new Vector2(u0, v0 + du); info.uvTopRight = new Vector2(u0 + du, v0 + du);
            return true;
        }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        // The mesh renderer comes with the text ([RequireComponent]); until AddComponent honours that,
        // setting the text or font adds it.
        void Ensure() { var g = gameObject; if (!ReferenceEquals(g, null) && g.GetComponent<MeshRenderer>() == null) g.AddComponent<MeshRenderer>(); }
        string txt = "Hello World";
        Font fnt;
        public string text { get { return txt; } set { Ensure(); txt = value; } }
        public Font font { get { return fnt; } set { Ensure(); fnt = value; } }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public float characterSize { get; set; } = 1f;
        public float lineSpacing { get; set; } = 1f;
        public float offsetZ { get; set; }
        public float tabSize { get; set; } = 4f;
        public bool richText { get; set; } = true;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public TextAlignment alignment { get; set; } = TextAlignment.Left;
        public Color color { get; set; } = Color.white;
    }
}
