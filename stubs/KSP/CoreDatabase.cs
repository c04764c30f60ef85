// Stand-in (game): the game database over GameData (UrlDir, GameDatabase), AssemblyLoader, KSPUtil, localization.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

public class UrlDir
{
    public class UrlFile
    {
        public UrlDir parent;
        public string name;       // file name without extension
        public string fileExtension;
        public string fullPath;
        public string url;        // path under GameData without extension, '/'-separated
        public List<UrlConfig> configs = new List<UrlConfig>();

        public UrlConfig AddConfig(ConfigNode node)
        {
            var c = new UrlConfig(this, node);
            configs.Add(c);
            return c;
        }
    }

    public class UrlConfig
    {
        public UrlFile parent;
        public ConfigNode config;
        public UrlConfig(UrlFile parent, ConfigNode config) { this.parent = parent; this.config = config; }
        /// The node's name (its type), e.g. PART or XENO_LIFEFORM.
        public string type => config.name;
        /// The node's "name" value, or its type.
        public string name => config.GetValue("name") ?? config.name;
        public string url => (parent != null ? parent.url + "/" : "") + name;
        public override string ToString() { return url; }
    }

    public string name = "";
    public string url = "";
    public string path;
    public UrlDir parent;
    public List<UrlDir> children = new List<UrlDir>();
    public List<UrlFile> files = new List<UrlFile>();

    public IEnumerable<UrlFile> AllFiles
    {
        get
        {
            foreach (var f in files) yield return f;
            foreach (var d in children) foreach (var f in d.AllFiles) yield return f;
        }
    }

    public IEnumerable<UrlFile> AllConfigFiles => AllFiles.Where(f => f.fileExtension == "cfg");
    public IEnumerable<UrlConfig> AllConfigs => AllFiles.SelectMany(f => f.configs).ToList();
    public IEnumerable<UrlConfig> GetConfigs(string typeName) => AllConfigs.Where(c => c.type == typeName);
}

public class GameDatabase
{
    public static GameDatabase Instance { get; private set; } = new GameDatabase();

    /// The merged GameData folders (host: GameHost.Start fills it).
    public UrlDir root = new UrlDir();
    public List<string> gameDataDirs = new List<string>();
    public bool IsReady() { return true; }

    readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
    readonly Dictionary<string, GameObject> models = new Dictionary<string, GameObject>();

    static readonly string[] TexExt = { ".png", ".jpg", ".jpeg", ".tga", ".dds", ".mbm", ".truecolor" };

    /// Host: an empty database.
    public static void Reset() { Instance = new GameDatabase(); }

    /// Host: reads every *.cfg under the given GameData folders (PluginData is skipped); each top-level node is a UrlConfig.
    public void LoadConfigs(IEnumerable<string> dirs)
    {
        foreach (string d in dirs)
        {
            string full = Path.GetFullPath(d);
            if (!Directory.Exists(full)) continue;
            gameDataDirs.Add(full);
            ReadDir(root, full, "");
        }
    }

    void ReadDir(UrlDir dir, string fullPath, string url)
    {
        dir.path = fullPath;
        foreach (string f in Directory.GetFiles(fullPath, "*.cfg").OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            string n = Path.GetFileNameWithoutExtension(f);
            var file = new UrlDir.UrlFile { parent = dir, name = n, fileExtension = "cfg", fullPath = f, url = url == "" ? n : url + "/" + n };
            ConfigNode parsed;
            try { parsed = ConfigNode.Load(f); }
            catch (Exception e) { Console.WriteLine("[GameDatabase] cannot read " + f + ": " + e.Message); continue; }
            foreach (ConfigNode node in parsed.nodes) file.AddConfig(node);
            dir.files.Add(file);
        }
        foreach (string sub in Directory.GetDirectories(fullPath).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            string n = Path.GetFileName(sub);
            if (n == "PluginData") continue;
            UrlDir child = dir.children.Find(c => c.name == n);
            if (child == null) { child = new UrlDir { name = n, parent = dir, url = url == "" ? n : url + "/" + n }; dir.children.Add(child); }
            ReadDir(child, sub, child.url);
        }
    }

    public UrlDir.UrlConfig[] GetConfigs(string typeName) { return root.GetConfigs(typeName).ToArray(); }
    public ConfigNode[] GetConfigNodes(string typeName) { return root.GetConfigs(typeName).Select(c => c.config).ToArray(); }

    public ConfigNode GetConfigNode(string url)
    {
        foreach (var c in root.AllConfigs) if (c.url == url) return c.config;
        return null;
    }

    /// Full path of an asset file under any GameData folder, given its url (no extension) and the accepted extensions.
    public string FindFile(string url, params string[] extensions)
    {
        if (string.IsNullOrEmpty(url)) return null;
        foreach (string d in gameDataDirs)
            foreach (string e in extensions)
            {
                string p = Path.Combine(d, url.Replace('/', Path.DirectorySeparatorChar) + e);
                if (File.Exists(p)) return p;
            }
        return null;
    }

    public bool ExistsTexture(string url) { return textures.ContainsKey(url) || FindFile(url, TexExt) != null; }

    /// A texture file that exists gives a texture (png/jpg decoded where the engine stand-in can); a missing one gives null.
    public Texture2D GetTexture(string url, bool asNormalMap)
    {
        if (string.IsNullOrEmpty(url)) return null;
        Texture2D t;
        if (textures.TryGetValue(url, out t)) return t;
        string p = FindFile(url, TexExt);
        if (p == null) return null;
        t = new Texture2D(2, 2);
        t.name = url;
        string ext = Path.GetExtension(p).ToLowerInvariant();
        if (ext == ".png" || ext == ".jpg" || ext == ".jpeg")
            try { ImageConversion.LoadImage(t, File.ReadAllBytes(p)); } catch { }
        textures[url] = t;
        return t;
    }

    /// Models (.mu) cannot be read here: a model file that exists gives an inactive placeholder; a missing one null.
    /// The placeholder holds what the file lists as text, one a line (local metres: x right, y up, z forward):
    ///   `name x y z`             a named child transform (a point)
    ///   `mesh name x y z`        a named child with a blank mesh: a MeshFilter with a readable 1 m cube and a
    ///                            MeshRenderer with one plain material
    ///   `light name x y z`       a named child holding a Light
    ///   `animation clip [...]`   an Animation on the placeholder's root holding these clips (empty: no keys)
    /// An empty file gives an empty placeholder.
    public GameObject GetModelPrefab(string url)
    {
        if (string.IsNullOrEmpty(url)) return null;
        GameObject g;
        if (models.TryGetValue(url, out g) && g != null) return g;
        string file = FindFile(url, ".mu");
        if (file == null) return null;
        g = new GameObject(url);
        foreach (string line in File.ReadAllLines(file))
        {
            string[] f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length > 1 && f[0] == "animation")
            {
                var a = g.GetComponent<Animation>() ?? g.AddComponent<Animation>();
                for (int i = 1; i < f.Length; i++) a.AddClip(new AnimationClip { name = f[i] }, f[i]);
                continue;
            }
            int k = f.Length == 5 && (f[0] == "mesh" || f[0] == "light") ? 1 : 0;
            if (f.Length != 4 + k || !float.TryParse(f[k + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(f[k + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                || !float.TryParse(f[k + 3], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)) continue;
            var c = new GameObject(f[k]);
            c.transform.SetParent(g.transform, false);
            c.transform.localPosition = new Vector3(x, y, z);
            if (k == 0) continue;
            if (f[0] == "light") { c.AddComponent<Light>(); continue; }
            c.AddComponent<MeshFilter>().sharedMesh = BlankMesh();
            c.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("KSP/Diffuse")) { name = "placeholder" };
        }
        g.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(g);
        models[url] = g;
        return g;
    }

    /// A 1 m cube about the child's origin: 8 corners, 12 triangles.
    static Mesh BlankMesh()
    {
        var v = new Vector3[8];
        for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) - 0.5f, (i >> 1 & 1) - 0.5f, (i >> 2 & 1) - 0.5f);
        var m = new Mesh { name = "placeholder", vertices = v,
            triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 } };
        m.RecalculateNormals();
        return m;
    }

    public bool ExistsModel(string url) { return FindFile(url, ".mu") != null; }

    /// Sounds are not played by the stand-in: always absent.
    public AudioClip GetAudioClip(string url) { return null; }
    public bool ExistsAudioClip(string url) { return false; }
}

public static class AssemblyLoader
{
    public class LoadedAssembly
    {
        public Assembly assembly;
        public string name;
        public string path;
        public string url;
        public string dllName;
        public LoadedAssembly(Assembly assembly, string path, string url)
        {
            this.assembly = assembly;
            this.path = path;
            this.url = url;
            dllName = Path.GetFileName(path);
            name = Path.GetFileNameWithoutExtension(path);
        }
    }

    public static List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();

    /// Host: loads GameData/*/Plugins/*.dll of each folder (an assembly already in the process is reused by name).
    public static void LoadPlugins(IEnumerable<string> gameDataDirs)
    {
        foreach (string gd in gameDataDirs)
        {
            if (!Directory.Exists(gd)) continue;
            foreach (string mod in Directory.GetDirectories(gd).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                string plugins = Path.Combine(mod, "Plugins");
                if (!Directory.Exists(plugins)) continue;
                foreach (string dll in Directory.GetFiles(plugins, "*.dll").OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    Assembly a = Load(dll);
                    if (a == null) continue;
                    string url = Path.GetFileName(mod) + "/Plugins";
                    if (!loadedAssemblies.Exists(l => l.assembly == a)) loadedAssemblies.Add(new LoadedAssembly(a, dll, url));
                }
            }
        }
    }

    static Assembly Load(string dll)
    {
        string name;
        try { name = AssemblyName.GetAssemblyName(dll).Name; }
        catch (Exception e) { Console.WriteLine("[AssemblyLoader] not an assembly: " + dll + " (" + e.Message + ")"); return null; }
        foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            if (a.GetName().Name == name) return a;
        try { return Assembly.Load(new AssemblyName(name)); } catch { }
        try { return Assembly.LoadFrom(dll); }
        catch (Exception e) { Console.WriteLine("[AssemblyLoader] cannot load " + dll + ": " + e.Message); return null; }
    }

    /// Every type of the loaded plugin assemblies and of the game itself (types that fail to load are skipped).
    public static IEnumerable<Type> AllTypes()
    {
        var seen = new HashSet<Assembly>();
        var list = new List<Assembly> { typeof(AssemblyLoader).Assembly };
        list.AddRange(loadedAssemblies.Select(l => l.assembly));
        foreach (Assembly a in list)
        {
            if (!seen.Add(a)) continue;
            Type[] types;
            try { types = a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (Type t in types) yield return t;
        }
    }
}

public static class KSPUtil
{
    /// The folder that holds GameData, ending with a separator.
    public static string ApplicationRootPath = AppDomain.CurrentDomain.BaseDirectory;

    public class DateTimeFormatter
    {
        public int Minute => 60;
        public int Hour => 3600;
        public int Day => 6 * 3600;
        public int Year => 426 * 6 * 3600;
    }

    public static DateTimeFormatter dateTimeFormatter = new DateTimeFormatter();

    /// "1d, 2h, 3m, 4s"-style short duration.
    public static string PrintTimeCompact(double seconds, bool explicitPositive)
    {
        string sign = seconds < 0 ? "-" : explicitPositive ? "+" : "";
        double s = Math.Abs(seconds);
        long total = (long)Math.Floor(s);
        long y = total / dateTimeFormatter.Year; total -= y * dateTimeFormatter.Year;
        long d = total / dateTimeFormatter.Day; total -= d * dateTimeFormatter.Day;
        long h = total / 3600; total -= h * 3600;
        long m = total / 60; long sec = total - m * 60;
        string r = (y > 0 ? y + "y, " : "") + (y > 0 || d > 0 ? d + "d, " : "") + h.ToString("00") + ":" + m.ToString("00") + ":" + sec.ToString("00");
        return sign + r;
    }

    public static string PrintTimeCompact(int seconds, bool explicitPositive) { return PrintTimeCompact((double)seconds, explicitPositive); }

    /// "Y1, D01" (+ " 00:00[:00]") from a universal time.
    public static string PrintDateCompact(double ut, bool includeTime, bool includeSeconds = false)
    {
        long total = (long)Math.Floor(Math.Max(0, ut));
        long y = total / dateTimeFormatter.Year; total -= y * dateTimeFormatter.Year;
        long d = total / dateTimeFormatter.Day; total -= d * dateTimeFormatter.Day;
        long h = total / 3600; total -= h * 3600;
        long m = total / 60; long s = total - m * 60;
        string r = "Y" + (y + 1) + ", D" + (d + 1).ToString("00");
        if (includeTime) r += ", " + h + ":" + m.ToString("00") + (includeSeconds ? ":" + s.ToString("00") : "");
        return r;
    }

    public static string PrintDate(double ut, bool includeTime, bool includeSeconds = false) { return PrintDateCompact(ut, includeTime, includeSeconds); }
}

/// The game's grammar helpers; in the global namespace so that the string extension needs no using.
public static class LingoonaGrammarExtensions
{
    /// Drops the grammar tag of a localized name ("Kerbin^N" gives "Kerbin").
    public static string LocalizeRemoveGender(this string s)
    {
        if (s == null) return null;
        int i = s.IndexOf('^');
        return i >= 0 ? s.Substring(0, i) : s;
    }
}

namespace KSP.Localization
{
    public static class Localizer
    {
        /// No string tables: a tag or text comes back as given, with {0}-style or <<1>>-style arguments filled in.
        public static string Format(string template, params object[] args)
        {
            if (template == null) return "";
            string r = template;
            for (int i = 0; args != null && i < args.Length; i++) r = r.Replace("<<" + (i + 1) + ">>", Convert.ToString(args[i], CultureInfo.InvariantCulture));
            if (args != null && args.Length > 0 && r.Contains("{0")) try { r = string.Format(CultureInfo.InvariantCulture, r, args); } catch { }
            return r;
        }
    }
}
