// Stand-in (Unity): Object.Instantiate - copies a GameObject hierarchy (or any Object) and remaps its inner references.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    static class Cloner
    {
        const BindingFlags F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Object Clone(Object original, Transform parent, bool worldStays, Tuple<Vector3, Quaternion> pr)
        {
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = original.CloneShallow();
                CopyFields(original, copy, false, null);
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject so) EngineHost.RegisterScriptable(so);
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root;
            EngineHost.cloning++;
            try
            {
                root = MakeGo(srcGo, null, map, pairs);
                root.name = srcGo.name + "(Clone)";
                foreach (var p in pairs)
                {
                    bool mono = p.Key is MonoBehaviour;
                    CopyFields(p.Key, p.Value, mono, map);
                    if (p.Key is Behaviour sb) ((Behaviour)p.Value).enabledFlag = sb.enabledFlag;
                }
                var rt = root.transform;
                var st = srcGo.transform;
                if (parent != null && !parent.destroyed)
                {
                    if (pr == null && !worldStays) { rt.SetParent(parent, false); }
                    else
                    {
                        rt.SetParent(parent, false);
                        rt.rotation = st.rotation; rt.position = st.position;
                    }
                }
                else
                {
                    rt.localRotation = st.rotation; rt.localPosition = st.position; rt.localScale = st.lossyScale;
                }
                if (pr != null) { rt.rotation = pr.Item2; rt.position = pr.Item1; }
            }
            finally { EngineHost.cloning--; }
            foreach (var p in pairs) if (p.Value is MonoBehaviour mb) EngineHost.AddCloned(mb);
            if (original is Component oc && map.TryGetValue(oc, out var res)) return res;
            return root;
        }

        static GameObject MakeGo(GameObject src, Transform parent, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var g = new GameObject(src.name);
            map[src] = g;
            g.layer = src.layer; g.tag = src.tag; g.isStatic = src.isStatic; g.activeSelfFlag = src.activeSelfFlag;
            g.hideFlags = src.hideFlags;
            var t = g.transform; var st = src.transform;
            map[st] = t;
            if (parent != null) { t.parentT = parent; parent.children.Add(t); }
            t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                // constructed afresh (constructors may register the component, e.g. colliders), then the fields are copied
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.go = g;
                if (n is MonoBehaviour nm) { nm.awoken = nm.started = nm.onEnableCalled = false; }
                g.components.Add(n);
                map[c] = n;
                pairs.Add(new KeyValuePair<Component, Component>(c, n));
            }
            foreach (var ch in st.children.ToArray()) if (!ch.go.destroyed) MakeGo(ch.go, t, map, pairs);
            return g;
        }

        static bool Serialized(FieldInfo f)
        {
            if (f.IsNotSerialized || f.IsInitOnly) return false;
            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) return false;
            var t = f.FieldType;
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.IsArray) t = t.GetElementType();
            else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) t = t.GetGenericArguments()[0];
            if (t.IsGenericType && !t.IsValueType) return false;
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t.IsValueType
                || t.IsSerializable;
        }

        static void CopyFields(object src, object dst, bool serializedOnly, Dictionary<Object, Object> map)
        {
            for (var t = dst.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component)
                && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(F))
                {
                    if (f.IsLiteral || (serializedOnly && !Serialized(f))) continue;
                    f.SetValue(dst, Convert(f.GetValue(src), map));
                }
        }

        static bool IsList(Type t) { return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>); }

        static object Convert(object v, Dictionary<Object, Object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map != null && map.TryGetValue(o, out var m) ? m : o;
            if (v is Array a)
            {
                var n = (Array)a.Clone();
                if (!a.GetType().GetElementType().IsValueType)
                    for (int i = 0; i < n.Length; i++) n.SetValue(Convert(a.GetValue(i), map), i);
                return n;
            }
            if (IsList(v.GetType()))
            {
                var l = (IList)Activator.CreateInstance(v.GetType());
                foreach (var e in (IList)v) l.Add(Convert(e, map));
                return l;
            }
            if (v is IDictionary d && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var nd = (IDictionary)Activator.CreateInstance(v.GetType());
                foreach (DictionaryEntry e in d) nd[e.Key] = Convert(e.Value, map);
                return nd;
            }
            // Any other value, such as an instance of a plain serializable class, is returned as
            // is, so the clone shares that object with the original. Unity's Instantiate
            // serializes such fields by value, which gives the clone its own copy.
            return v;
        }
    }
}
