// Stand-in (game mod ModuleManager): applies the cfg patches in GameData (`@PART[a,b*]:NEEDS[..]:FOR[..] { ... }` and
// the like) to the database's nodes at start-up, before the parts are compiled, then drops the patch nodes.
// Supported: root ops @ (edit), + or $ (copy), ! (delete) on any node type, with [name patterns] (',' or '|', * and ?),
// :HAS[@NODE[n],!NODE[n],#key[v],~key[]], :NEEDS[a,b&c,d|e,!f] (also on plain root nodes, e.g. PART:NEEDS[..]), passes :FIRST, (none), :BEFORE/:FOR/:AFTER[mod], :FINAL.
// Inside: `key = v` (add), `@key = v` / `@key,* = v` (edit; += -= *= /= on numbers), `%key = v` (set), `!key = x` (delete),
// `NODE { }` (add), `@NODE[n] { }` (edit), `%NODE[n] { }` (edit or add), `+NODE[n] { }` (copy), `!NODE[n] { }` (delete).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace ModuleManager
{
    /// <summary>
    /// Collects every root patch node, removes it from the database, sorts the patches into FIRST,
    /// legacy, per-mod BEFORE/FOR/AFTER and FINAL passes, and applies each one in turn to every
    /// matching node; unlike the real ModuleManager, a :FOR[mod] patch here does not make that mod
    /// count as present for :NEEDS, since only GameData folders and loaded assemblies are counted.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class ModuleManager : MonoBehaviour
    {
        public static int PatchesApplied { get; private set; }
        public static readonly List<string> Log = new List<string>();

        void Awake() { ApplyAll(); }

        class Patch
        {
            public UrlDir.UrlFile file;
            public UrlDir.UrlConfig config;
            public char op;
            public string type, names, has;
            public int group;        // 0 FIRST, 1 legacy, 2 mod passes, 3 FINAL
            public string mod;
            public int modStep;      // 0 BEFORE, 1 FOR, 2 AFTER
            public int order;
        }

        /// Host: applies every patch in the GameDatabase now (the add-on does this at start-up).
        public static int ApplyAll()
        {
            Log.Clear();
            // the built-in kerbalEVA part must be in the database for patches to reach it
            try
            {
                var m = typeof(GameDatabase).Assembly.GetType("PartLoader")?.GetMethod("AddBuiltinParts", Type.EmptyTypes);
                if (m != null) m.Invoke(null, null);
            }
            catch (Exception e) { Debug.LogWarning("[ModuleManager] built-in parts: " + e.Message); }

            HashSet<string> mods = ModNames();
            var patches = new List<Patch>();
            int order = 0;
            foreach (UrlDir.UrlFile f in AllFiles(GameDatabase.Instance.root))
                foreach (UrlDir.UrlConfig uc in f.configs.ToList())
                {
                    string n = uc.config.name ?? "";
                    if (n.Length > 0 && "@+$!%".IndexOf(n[0]) < 0 && n.Contains(":NEEDS["))
                    {
                        // a plain node with :NEEDS: kept (under its bare type) only when the mods are there
                        int at = n.IndexOf(":NEEDS["), j = at + 6;
                        if (Needs(Bracket(n, ref j), mods)) uc.config.name = n.Substring(0, at);
                        else { f.configs.Remove(uc); Log.Add("skipped (needs not met): " + n); }
                        continue;
                    }
                    if (n.Length == 0 || "@+$!%".IndexOf(n[0]) < 0) continue;
                    f.configs.Remove(uc);
                    Patch p = ParseHeader(n, mods);
                    if (p == null) { Log.Add("skipped (needs not met or bad header): " + n); continue; }
                    p.file = f; p.config = uc; p.order = order++;
                    patches.Add(p);
                }
            patches = patches.OrderBy(p => p.group).ThenBy(p => p.group == 2 ? p.mod : "", StringComparer.OrdinalIgnoreCase)
                .ThenBy(p => p.modStep).ThenBy(p => p.order).ToList();
            int applied = 0;
            foreach (Patch p in patches)
            {
                int hits = 0;
                foreach (UrlDir.UrlFile f in AllFiles(GameDatabase.Instance.root))
                    foreach (UrlDir.UrlConfig target in f.configs.ToList())
                    {
                        ConfigNode c = target.config;
                        if (c.name != p.type || !NameMatches(c.GetValue("name"), p.names) || !Has(c, p.has)) continue;
                        hits++;
                        if (p.op == '!') { f.configs.Remove(target); continue; }
                        if (p.op == '+' || p.op == '$')
                        {
                            ConfigNode copy = c.CreateCopy();
                            ApplyBody(copy, p.config.config);
                            f.AddConfig(copy);
                            continue;
                        }
                        ApplyBody(c, p.config.config);
                    }
                Log.Add(p.config.config.name + " (" + p.file.url + "): " + hits + " node(s)");
                if (hits > 0) applied++;
            }
            PatchesApplied = applied;
            Debug.Log("[ModuleManager] " + patches.Count + " patch(es), " + applied + " applied");
            foreach (string l in Log) Debug.Log("[ModuleManager]   " + l);
            return applied;
        }

        static IEnumerable<UrlDir.UrlFile> AllFiles(UrlDir d)
        {
            foreach (UrlDir.UrlFile f in d.files) yield return f;
            foreach (UrlDir c in d.children) foreach (UrlDir.UrlFile f in AllFiles(c)) yield return f;
        }

        static HashSet<string> ModNames()
        {
            var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (UrlDir c in GameDatabase.Instance.root.children) s.Add(c.name);
            foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies) if (a.name != null) s.Add(a.name);
            return s;
        }

        // ---- headers: OP TYPE [names] :HAS[..] :NEEDS[..] :FOR[..] ...
        static Patch ParseHeader(string h, HashSet<string> mods)
        {
            var p = new Patch { op = h[0], group = 1 };
            if (p.op == '%') p.op = '@';
            int i = 1;
            int start = i;
            while (i < h.Length && h[i] != '[' && h[i] != ':') i++;
            p.type = h.Substring(start, i - start).Trim();
            if (p.type.Length == 0) return null;
            if (i < h.Length && h[i] == '[') { p.names = Bracket(h, ref i); }
            while (i < h.Length)
            {
                if (h[i] != ':') { i++; continue; }
                i++;
                int s = i;
                while (i < h.Length && h[i] != '[' && h[i] != ':') i++;
                string key = h.Substring(s, i - s).Trim().ToUpperInvariant();
                string arg = i < h.Length && h[i] == '[' ? Bracket(h, ref i) : null;
                switch (key)
                {
                    case "HAS": p.has = arg; break;
                    case "NEEDS": if (!Needs(arg, mods)) return null; break;
                    case "FIRST": p.group = 0; break;
                    case "FINAL": p.group = 3; break;
                    case "BEFORE": p.group = 2; p.mod = arg; p.modStep = 0; break;
                    case "FOR": p.group = 2; p.mod = arg; p.modStep = 1; break;
                    case "AFTER": p.group = 2; p.mod = arg; p.modStep = 2; break;
                    // :LAST joins the FINAL pass here and its mod argument is ignored; the real
                    // ModuleManager runs :LAST[mod] passes after every mod's BEFORE/FOR/AFTER
                    // passes but before :FINAL.
                    case "LAST": p.group = 3; break;
                }
            }
            return p;
        }

        // Reads "[...]" at i (nested brackets kept), leaves i after the closing bracket.
        static string Bracket(string s, ref int i)
        {
            int depth = 0, start = i + 1;
            for (; i < s.Length; i++)
            {
                if (s[i] == '[') depth++;
                else if (s[i] == ']' && --depth == 0) { string r = s.Substring(start, i - start); i++; return r; }
            }
            return s.Substring(start);
        }

        static bool Needs(string arg, HashSet<string> mods)
        {
            if (string.IsNullOrEmpty(arg)) return true;
            foreach (string all in arg.Split(',', '&'))
            {
                bool any = false;
                foreach (string alt in all.Split('|'))
                {
                    string m = alt.Trim();
                    bool neg = m.StartsWith("!");
                    if (neg) m = m.Substring(1);
                    if (mods.Contains(m) != neg) { any = true; break; }
                }
                if (!any) return false;
            }
            return true;
        }

        static bool NameMatches(string name, string patterns)
        {
            if (patterns == null) return true;
            foreach (string pt in patterns.Split(',', '|'))
            {
                string t = pt.Trim();
                if (t.Length == 0) continue;
                if (Regex.IsMatch(name ?? "", "^" + Regex.Escape(t).Replace("\\*", ".*").Replace("\\?", ".") + "$")) return true;
            }
            return false;
        }

        // :HAS[@NODE[name], !NODE[name], #key[value], ~key[]] (all must hold)
        static bool Has(ConfigNode c, string has)
        {
            if (string.IsNullOrEmpty(has)) return true;
            foreach (string cond in SplitTop(has))
            {
                string t = cond.Trim();
                if (t.Length < 2) continue;
                char op = t[0];
                int b = t.IndexOf('[');
                string key = b < 0 ? t.Substring(1) : t.Substring(1, b - 1);
                string arg = null;
                if (b >= 0) { int j = b; arg = Bracket(t, ref j); }
                bool ok;
                switch (op)
                {
                    case '@': ok = c.GetNodes(key).Any(n => NameMatches(n.GetValue("name"), arg)); break;
                    case '!': ok = !c.GetNodes(key).Any(n => NameMatches(n.GetValue("name"), arg)); break;
                    case '#': ok = c.GetValues(key).Any(v => string.IsNullOrEmpty(arg) || NameMatches(v, arg)); break;
                    case '~': ok = !c.GetValues(key).Any(v => string.IsNullOrEmpty(arg) || NameMatches(v, arg)); break;
                    default: ok = true; break;
                }
                if (!ok) return false;
            }
            return true;
        }

        static IEnumerable<string> SplitTop(string s)
        {
            int depth = 0, start = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '[') depth++;
                else if (s[i] == ']') depth--;
                else if (s[i] == ',' && depth == 0) { yield return s.Substring(start, i - start); start = i + 1; }
            }
            yield return s.Substring(start);
        }

        // ---- body operations on a target node
        static void ApplyBody(ConfigNode target, ConfigNode body)
        {
            foreach (ConfigNode.Value v in body.values)
            {
                string k = v.name ?? "";
                if (k.Length == 0) continue;
                char op = k[0];
                // Any other leading sign, such as & (add only if absent) in the real
                // ModuleManager, is not handled here: the value is added with the sign kept in its
                // key.
                if ("@%!".IndexOf(op) < 0) { target.AddValue(k, v.value); continue; }
                k = k.Substring(1);
                char arith = '\0';
                if (k.Length > 0 && "+-*/".IndexOf(k[k.Length - 1]) >= 0) { arith = k[k.Length - 1]; k = k.Substring(0, k.Length - 1).Trim(); }
                bool every = k.EndsWith(",*");
                if (every) k = k.Substring(0, k.Length - 2);
                int index = 0;
                int comma = k.IndexOf(',');
                if (comma > 0) { int.TryParse(k.Substring(comma + 1), out index); k = k.Substring(0, comma); }
                var matches = target.values.Where(x => x.name == k).ToList();
                if (op == '!')
                {
                    if (every) target.values.RemoveAll(x => x.name == k);
                    else if (index < matches.Count) target.values.Remove(matches[index]);
                    continue;
                }
                if (matches.Count == 0) { if (op == '%') target.AddValue(k, v.value); continue; }
                foreach (ConfigNode.Value m in every ? matches : matches.Skip(index).Take(1).ToList())
                    m.value = arith == '\0' ? v.value : Arith(m.value, arith, v.value);
            }
            foreach (ConfigNode n in body.nodes)
            {
                string h = n.name ?? "";
                if (h.Length == 0) continue;
                char op = h[0];
                if ("@%!+$".IndexOf(op) < 0) { target.AddNode(Plain(n)); continue; }
                string type = h.Substring(1), names = null;
                int b = type.IndexOf('[');
                string rest = "";
                if (b >= 0) { int j = b; names = Bracket(type, ref j); rest = type.Substring(j); type = type.Substring(0, b); }
                string has = null;
                int hi = rest.IndexOf(":HAS[", StringComparison.OrdinalIgnoreCase);
                if (hi >= 0) { int j = hi + 4; has = Bracket(rest, ref j); }
                // Anything after ':' other than :HAS, including :NEEDS, is dropped here, so a
                // nested operation runs whether or not those mods are present; the real
                // ModuleManager checks :NEEDS on nested nodes and keys too.
                type = type.Split(':')[0].Trim();
                var found = target.nodes.Where(x => x.name == type && NameMatches(x.GetValue("name"), names) && Has(x, has)).ToList();
                switch (op)
                {
                    case '!': foreach (ConfigNode x in found) target.nodes.Remove(x); break;
                    case '@': foreach (ConfigNode x in found) ApplyBody(x, n); break;
                    case '%':
                        if (found.Count > 0) foreach (ConfigNode x in found) ApplyBody(x, n);
                        else
                        {
                            var made = new ConfigNode(type);
                            if (names != null && names.IndexOfAny(new[] { '*', '?', ',', '|' }) < 0) made.AddValue("name", names);
                            ApplyBody(made, n);
                            target.AddNode(made);
                        }
                        break;
                    default:
                        foreach (ConfigNode x in found) { ConfigNode copy = x.CreateCopy(); ApplyBody(copy, n); target.AddNode(copy); }
                        break;
                }
            }
        }

        // A node added as written (nested ops are applied to it, as to an empty node).
        static ConfigNode Plain(ConfigNode n)
        {
            var made = new ConfigNode(n.name);
            ApplyBody(made, n);
            return made;
        }

        static string Arith(string cur, char op, string by)
        {
            double a, b;
            if (!double.TryParse(cur, NumberStyles.Float, CultureInfo.InvariantCulture, out a) ||
                !double.TryParse(by, NumberStyles.Float, CultureInfo.InvariantCulture, out b)) return cur;
            double r = op == '+' ? a + b : op == '-' ? a - b : op == '*' ? a * b : b != 0 ? a / b : a;
            return r.ToString(CultureInfo.InvariantCulture);
        }
    }
}
