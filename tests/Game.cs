using System.IO;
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
            string root = Player.Root();
            var dirs = new System.Collections.Generic.List<string> { Path.Combine(root, "stubs", "ModuleManager", "GameData") };
            foreach (string e in extra)
                dirs.Add(Directory.Exists(Path.Combine(root, "stubs", e)) ? Path.Combine(root, "stubs", e, "GameData") : Data(e));
            GameHost.Start(Path.Combine(root, "GameData"), dirs.ToArray());
            GameHost.NewGame("test");
        }

        public static void Run(params string[] lines) { foreach (string l in lines) Assert.True(Player.Run(l), l); }
    }
}
