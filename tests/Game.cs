using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Daltarex.Tests
{
    // Starts the stand-in game the way the example does, for each test.
    public static class Game
    {
        public static string Data(string name) => Path.Combine(Player.Root(), "tests", "Data", name);

        // The repository's GameData, the ModuleManager stand-in, the named stand-in mods and extra test data.
        public static void Start(params string[] extra)
        {
            FreshProcess();
            Errors.Clear();
            string root = Player.Root();
            var dirs = new System.Collections.Generic.List<string> { Path.Combine(root, "stubs", "ModuleManager", "GameData") };
            foreach (string e in extra)
                dirs.Add(Directory.Exists(Path.Combine(root, "stubs", e)) ? Path.Combine(root, "stubs", e, "GameData") : Data(e));
            GameHost.Start(Path.Combine(root, "GameData"), dirs.ToArray());
            GameHost.NewGame("test");
            UnityEngine.Random.InitState(7);
        }

        // The errors and exceptions the game logged since the test's start.
        public static readonly List<string> Errors = new List<string>();
        static Game()
        {
            UnityEngine.Application.logMessageReceived += (msg, stack, type) =>
            { if (type == UnityEngine.LogType.Exception || type == UnityEngine.LogType.Error) Errors.Add(msg + "\n" + stack); };
        }

        // The game runs once per process; each test starts it anew, so the mod's static state is put back to what it
        // was before the first test: field values, and the contents of the collections they hold.
        static List<(FieldInfo field, object value, object[] items)> initial;

        static void FreshProcess()
        {
            if (initial == null)
            {
                initial = new List<(FieldInfo, object, object[])>();
                foreach (Type t in typeof(XenoLoader).Assembly.GetTypes())
                    if (!t.ContainsGenericParameters)
                        foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (!f.IsLiteral)
                            {
                                object v = f.GetValue(null);
                                initial.Add((f, v, v is IEnumerable e && !(v is string) && !(v is Array) ? e.Cast<object>().ToArray() : null));
                            }
                return;
            }
            foreach (var (f, v, items) in initial)
            {
                if (!f.IsInitOnly) f.SetValue(null, v);
                if (items == null) continue;
                v.GetType().GetMethod("Clear", Type.EmptyTypes)?.Invoke(v, null);
                MethodInfo add = v.GetType().GetMethods().FirstOrDefault(m => m.Name == "Add" && m.GetParameters().Length == (v is IDictionary ? 2 : 1));
                foreach (object item in items)
                    if (v is IDictionary d) d.Add(item.GetType().GetProperty("Key").GetValue(item), item.GetType().GetProperty("Value").GetValue(item));
                    else add?.Invoke(v, new[] { item });
            }
        }

        public static void Run(params string[] lines)
        {
            foreach (string l in lines) { Assert.True(Player.Run(l), l); SeedSpawner(); }
        }

        // Chance is made repeatable: each flight scene's spawner draws from a seeded generator (a new process would
        // draw from an unseeded one), so a test sees the same creatures do the same things on every run.
        static XenoSpawner seeded;
        static void SeedSpawner()
        {
            XenoSpawner s = XenoSpawner.Instance;
            if (s == null || s == seeded) return;
            typeof(XenoSpawner).GetField("rng", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(s, new System.Random(7));
            seeded = s;
        }
    }
}
