// Stand-in (game): ConfigNode, the game's cfg text format (read and write).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

public class ConfigNode
{
    public class Value
    {
        public string name;
        public string value;
        public string comment;
        public Value(string name, string value) { this.name = name; this.value = value; }
        public override string ToString() { return name + " = " + value; }
    }

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public string name = "";
    public string comment;
    public List<Value> values = new List<Value>();
    public List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode() { }
    public ConfigNode(string name) { this.name = name ?? ""; }

    public int CountValues => values.Count;
    public int CountNodes => nodes.Count;

    // ---- values ----
    public bool HasValue(string name) { return values.Exists(v => v.name == name); }
    public bool HasValues(params string[] names) { foreach (var n in names) if (!HasValue(n)) return false; return true; }

    public string GetValue(string name)
    {
        foreach (var v in values) if (v.name == name) return v.value;
        return null;
    }

    public string[] GetValues(string name)
    {
        var r = new List<string>();
        foreach (var v in values) if (v.name == name) r.Add(v.value);
        return r.ToArray();
    }

    public string[] GetValues()
    {
        var r = new List<string>();
        foreach (var v in values) r.Add(v.value);
        return r.ToArray();
    }

    public void AddValue(string name, object value) { values.Add(new Value(name, WriteObject(value))); }
    public void AddValue(string name, object value, string comment) { values.Add(new Value(name, WriteObject(value)) { comment = comment }); }

    public bool SetValue(string name, object value, bool createIfNotFound = false)
    {
        foreach (var v in values) if (v.name == name) { v.value = WriteObject(value); return true; }
        if (!createIfNotFound) return false;
        AddValue(name, value);
        return true;
    }

    public void RemoveValue(string name) { int i = values.FindIndex(v => v.name == name); if (i >= 0) values.RemoveAt(i); }
    public void RemoveValues(string name) { values.RemoveAll(v => v.name == name); }
    public void ClearValues() { values.Clear(); }

    // ---- nodes ----
    public bool HasNode(string name) { return nodes.Exists(n => n.name == name); }
    public bool HasData => values.Count > 0 || nodes.Count > 0;

    public ConfigNode GetNode(string name)
    {
        foreach (var n in nodes) if (n.name == name) return n;
        return null;
    }

    public ConfigNode GetNode(string name, int index)
    {
        foreach (var n in nodes) if (n.name == name && index-- == 0) return n;
        return null;
    }

    public ConfigNode GetNode(string name, string valueName, string value)
    {
        foreach (var n in nodes) if (n.name == name && n.GetValue(valueName) == value) return n;
        return null;
    }

    public ConfigNode[] GetNodes(string name) { return nodes.FindAll(n => n.name == name).ToArray(); }
    public ConfigNode[] GetNodes() { return nodes.ToArray(); }

    public ConfigNode AddNode(string name) { var n = new ConfigNode(name); nodes.Add(n); return n; }
    public ConfigNode AddNode(ConfigNode node) { nodes.Add(node); return node; }
    public ConfigNode AddNode(string name, ConfigNode node) { node.name = name; nodes.Add(node); return node; }

    public void RemoveNode(ConfigNode node) { nodes.Remove(node); }
    public void RemoveNode(string name) { int i = nodes.FindIndex(n => n.name == name); if (i >= 0) nodes.RemoveAt(i); }
    public void RemoveNodes(string name) { nodes.RemoveAll(n => n.name == name); }
    public void ClearNodes() { nodes.Clear(); }
    public void ClearData() { values.Clear(); nodes.Clear(); }

    public ConfigNode CreateCopy()
    {
        var c = new ConfigNode(name) { comment = comment };
        foreach (var v in values) c.values.Add(new Value(v.name, v.value) { comment = v.comment });
        foreach (var n in nodes) c.nodes.Add(n.CreateCopy());
        return c;
    }

    public void CopyTo(ConfigNode other, bool overwrite = false)
    {
        foreach (var v in values)
        {
            if (overwrite) other.SetValue(v.name, v.value, true);
            else other.values.Add(new Value(v.name, v.value) { comment = v.comment });
        }
        foreach (var n in nodes) other.nodes.Add(n.CreateCopy());
    }

    // ---- typed reads ----
    public bool TryGetValue(string name, ref string value) { string s = GetValue(name); if (s == null) return false; value = s; return true; }
    public bool TryGetValue(string name, ref string[] value) { if (!HasValue(name)) return false; value = GetValues(name); return true; }
    public bool TryGetValue(string name, ref int value) { int r; if (!int.TryParse(GetValue(name), NumberStyles.Integer, Inv, out r)) return false; value = r; return true; }
    public bool TryGetValue(string name, ref uint value) { uint r; if (!uint.TryParse(GetValue(name), NumberStyles.Integer, Inv, out r)) return false; value = r; return true; }
    public bool TryGetValue(string name, ref long value) { long r; if (!long.TryParse(GetValue(name), NumberStyles.Integer, Inv, out r)) return false; value = r; return true; }
    public bool TryGetValue(string name, ref float value) { float r; if (!float.TryParse(GetValue(name), NumberStyles.Float, Inv, out r)) return false; value = r; return true; }
    public bool TryGetValue(string name, ref double value) { double r; if (!double.TryParse(GetValue(name), NumberStyles.Float, Inv, out r)) return false; value = r; return true; }
    public bool TryGetValue(string name, ref bool value) { bool r; if (!TryParseBool(GetValue(name), out r)) return false; value = r; return true; }
    public bool TryGetValue(string name, ref Guid value) { Guid r; if (!Guid.TryParse(GetValue(name), out r)) return false; value = r; return true; }
    public bool TryGetValue(string name, ref Vector2 value) { float[] f = Floats(GetValue(name), 2); if (f == null) return false; value = new Vector2(f[0], f[1]); return true; }
    public bool TryGetValue(string name, ref Vector3 value) { float[] f = Floats(GetValue(name), 3); if (f == null) return false; value = new Vector3(f[0], f[1], f[2]); return true; }
    public bool TryGetValue(string name, ref Vector3d value) { float[] f = Floats(GetValue(name), 3); if (f == null) return false; double[] d = Doubles(GetValue(name)); value = new Vector3d(d[0], d[1], d[2]); return true; }
    public bool TryGetValue(string name, ref Vector4 value) { float[] f = Floats(GetValue(name), 4); if (f == null) return false; value = new Vector4(f[0], f[1], f[2], f[3]); return true; }
    public bool TryGetValue(string name, ref Quaternion value) { float[] f = Floats(GetValue(name), 4); if (f == null) return false; value = new Quaternion(f[0], f[1], f[2], f[3]); return true; }
    public bool TryGetValue(string name, ref Color value) { string s = GetValue(name); if (s == null || Floats(s, 3) == null) return false; value = ParseColor(s); return true; }

    public bool TryGetValue<T>(string name, ref T value) where T : struct, Enum
    {
        string s = GetValue(name);
        T r;
        if (s == null || !Enum.TryParse(s.Trim(), true, out r)) return false;
        value = r;
        return true;
    }

    public bool TryGetEnum<T>(string name, ref T value, T defaultValue) where T : struct, Enum
    {
        if (TryGetValue(name, ref value)) return true;
        value = defaultValue;
        return false;
    }

    static bool TryParseBool(string s, out bool r)
    {
        r = false;
        if (s == null) return false;
        s = s.Trim();
        if (bool.TryParse(s, out r)) return true;
        if (s == "1") { r = true; return true; }
        if (s == "0") { r = false; return true; }
        return false;
    }

    static float[] Floats(string s, int min)
    {
        if (s == null) return null;
        string[] p = s.Split(new[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (p.Length < min) return null;
        var f = new float[p.Length];
        for (int i = 0; i < p.Length; i++) if (!float.TryParse(p[i], NumberStyles.Float, Inv, out f[i])) return null;
        return f;
    }

    static double[] Doubles(string s)
    {
        string[] p = s.Split(new[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        var d = new double[p.Length];
        for (int i = 0; i < p.Length; i++) double.TryParse(p[i], NumberStyles.Float, Inv, out d[i]);
        return d;
    }

    // ---- static parse helpers ----
    /// Colours are "r,g,b[,a]" (0..1, or 0..255 when any component exceeds 1) or "#rrggbb[aa]".
    public static Color ParseColor(string s)
    {
        if (string.IsNullOrEmpty(s)) return new Color(1f, 1f, 1f, 1f);
        s = s.Trim();
        if (s.StartsWith("#") && (s.Length == 7 || s.Length == 9))
        {
            Func<int, float> h = i => int.Parse(s.Substring(i, 2), NumberStyles.HexNumber) / 255f;
            return new Color(h(1), h(3), h(5), s.Length == 9 ? h(7) : 1f);
        }
        float[] f = Floats(s, 3);
        if (f == null) return new Color(1f, 1f, 1f, 1f);
        bool bytes = false;
        foreach (float x in f) if (x > 1f) bytes = true;
        float k = bytes ? 1f / 255f : 1f;
        return new Color(f[0] * k, f[1] * k, f[2] * k, f.Length > 3 ? f[3] * k : 1f);
    }

    public static Color32 ParseColor32(string s) { Color c = ParseColor(s); return new Color32((byte)Math.Round(c.r * 255), (byte)Math.Round(c.g * 255), (byte)Math.Round(c.b * 255), (byte)Math.Round(c.a * 255)); }
    public static Vector2 ParseVector2(string s) { float[] f = Floats(s, 2); return f == null ? new Vector2(0f, 0f) : new Vector2(f[0], f[1]); }
    public static Vector3 ParseVector3(string s) { float[] f = Floats(s, 3); return f == null ? new Vector3(0f, 0f, 0f) : new Vector3(f[0], f[1], f[2]); }
    public static Vector3d ParseVector3D(string s) { if (Floats(s, 3) == null) return new Vector3d(0, 0, 0); double[] d = Doubles(s); return new Vector3d(d[0], d[1], d[2]); }
    public static Vector4 ParseVector4(string s) { float[] f = Floats(s, 4); return f == null ? new Vector4(0f, 0f, 0f, 0f) : new Vector4(f[0], f[1], f[2], f[3]); }
    public static Quaternion ParseQuaternion(string s) { float[] f = Floats(s, 4); return f == null ? new Quaternion(0f, 0f, 0f, 1f) : new Quaternion(f[0], f[1], f[2], f[3]); }

    public static string WriteVector(Vector2 v) { return F(v.x) + "," + F(v.y); }
    public static string WriteVector(Vector3 v) { return F(v.x) + "," + F(v.y) + "," + F(v.z); }
    public static string WriteVector(Vector3d v) { return D(v.x) + "," + D(v.y) + "," + D(v.z); }
    public static string WriteVector(Vector4 v) { return F(v.x) + "," + F(v.y) + "," + F(v.z) + "," + F(v.w); }
    public static string WriteQuaternion(Quaternion q) { return F(q.x) + "," + F(q.y) + "," + F(q.z) + "," + F(q.w); }
    public static string WriteColor(Color c) { return F(c.r) + "," + F(c.g) + "," + F(c.b) + "," + F(c.a); }

    static string F(float f) { return f.ToString(Inv); }
    static string D(double d) { return d.ToString("R", Inv); }

    static string WriteObject(object o)
    {
        switch (o)
        {
            case null: return "";
            case string s: return s;
            case float f: return F(f);
            case double d: return D(d);
            case Vector2 v2: return WriteVector(v2);
            case Vector3 v3: return WriteVector(v3);
            case Vector3d v3d: return WriteVector(v3d);
            case Vector4 v4: return WriteVector(v4);
            case Quaternion q: return WriteQuaternion(q);
            case Color c: return WriteColor(c);
            case IFormattable fm: return fm.ToString(null, Inv);
            default: return o.ToString();
        }
    }

    // ---- text ----
    /// Parses cfg text into a root node (named "root") holding the top-level values and nodes.
    public static ConfigNode Parse(string text)
    {
        var root = new ConfigNode("root");
        var stack = new Stack<ConfigNode>();
        stack.Push(root);
        string pending = null;
        foreach (string raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            string line = raw;
            int c = line.IndexOf("//", StringComparison.Ordinal);
            if (c >= 0) line = line.Substring(0, c);
            int i = 0;
            while (i <= line.Length)
            {
                int b = line.IndexOfAny(new[] { '{', '}' }, i);
                string seg = (b < 0 ? line.Substring(i) : line.Substring(i, b - i)).Trim();
                if (seg.Length > 0)
                {
                    int eq = seg.IndexOf('=');
                    if (eq == 0) pending = null;
                    else if (eq > 0)
                    {
                        stack.Peek().values.Add(new Value(seg.Substring(0, eq).Trim(), seg.Substring(eq + 1).Trim().Replace("\\n", "\n")));
                        pending = null;
                    }
                    else pending = seg;
                }
                if (b < 0) break;
                if (line[b] == '{')
                {
                    var n = new ConfigNode(pending ?? "");
                    stack.Peek().nodes.Add(n);
                    stack.Push(n);
                }
                else if (stack.Count > 1) stack.Pop();
                pending = null;
                i = b + 1;
            }
        }
        return root;
    }

    /// Reads a cfg file; the result is a root node holding the file's top-level values and nodes. Null if missing.
    public static ConfigNode Load(string fileFullName)
    {
        if (!File.Exists(fileFullName)) return null;
        return Parse(File.ReadAllText(fileFullName));
    }

    /// Writes this node's values and nodes (not its own name) at the top level of the file.
    public bool Save(string fileFullName)
    {
        string dir = Path.GetDirectoryName(fileFullName);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var sb = new StringBuilder();
        WriteBody(sb, 0);
        File.WriteAllText(fileFullName, sb.ToString());
        return true;
    }

    /// <summary>
    /// The header is ignored in this stub, so the file gets the same text as Save(fileFullName).
    /// The game's ConfigNode writes the header as a comment line at the top of the file.
    /// </summary>
    public bool Save(string fileFullName, string header) { return Save(fileFullName); }

    void WriteBody(StringBuilder sb, int depth)
    {
        string ind = new string('\t', depth);
        foreach (var v in values)
            sb.Append(ind).Append(v.name).Append(" = ").Append((v.value ?? "").Replace("\r", "").Replace("\n", "\\n"))
              .Append(string.IsNullOrEmpty(v.comment) ? "" : " // " + v.comment).Append('\n');
        foreach (var n in nodes) n.Write(sb, depth);
    }

    void Write(StringBuilder sb, int depth)
    {
        string ind = new string('\t', depth);
        sb.Append(ind).Append(name).Append('\n').Append(ind).Append("{\n");
        WriteBody(sb, depth + 1);
        sb.Append(ind).Append("}\n");
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        Write(sb, 0);
        return sb.ToString();
    }
}
