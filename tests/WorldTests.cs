using System.IO;
using System.Linq;
using Daltarex;
using UnityEngine;
using Xunit;

namespace Daltarex.Tests
{
    // Lairs, fossil sites, forests, reefs, roads and caravans, and the Parallax and Scatterer stand-ins (J33-J39), on
    // the data in GameData/Daltarex/World: the Dune Den, the Glass Grove, the Brine Reef, the Sand Wyrm and the Salt Track.
    public class WorldTests
    {
        static CelestialBody Kerbin => FlightGlobals.Bodies.First(b => b.name == "Kerbin");
        static LairInstance Lair(string name) => Object.FindObjectsOfType<LairInstance>().FirstOrDefault(l => l.def.name == name);
        static bool Saw(string text) => GameHost.Shown.Any(s => s.Contains(text));

        // Test-only art: the blank model placeholder gets the child transforms or meshes a modeller would have put in it.
        static GameObject Model(string url) => GameDatabase.Instance.GetModelPrefab("Daltarex/World/Models/" + url);
        static void Child(GameObject parent, string name, Vector3 at, Mesh mesh = null, string material = null)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = at;
            if (mesh == null) return;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("KSP/Diffuse")) { name = material };
        }

        [Fact]
        public void LairIsSitedDiscoveredBuiltWithItsCreaturesSavedAndTakenDown()
        {
            Game.Start();
            Child(Model("duneDen"), "den", new Vector3(0, 0, -20));
            Game.Run("scene FLIGHT", "vessel kerbalEVA Kerbin 3.03 -62.3", "wait 1", "goto 3.03 -63.03", "wait 3");

            LairRecord rec = XenoScenario.Instance.Lairs["duneDen"];
            Assert.True(rec.discovered);
            Assert.True(Saw("Deep hoof trails converge in the dunes"));
            Assert.Contains(FinePrint.WaypointManager.Instance().Waypoints, w => w.name == "Dune Den");
            Assert.Contains(Kerbin.pqsSurfaceObjects, o => o.SurfaceObjectName == "XenoLair_duneDen");

            LairInstance lair = Lair("duneDen");
            Assert.NotNull(lair);
            Assert.Equal("sandOx", lair.resident.def.name);
            var folk = XenoSpawner.Instance.Creatures.Where(c => c != null && c.homeLair == lair).ToList();
            Assert.InRange(folk.Count(c => c.def.name == "duneHopper"), 2, 3);
            Assert.Contains(folk, c => c.def.name == "duneTrader" && c.VariantName == "farmer");
            Assert.True(lair.DistFromEntrance(lair.denLat, lair.denLon) > 15);   // the den child was found

            string save = File.ReadAllText(GameHost.Save("world-lair"));
            Assert.Contains("id = duneDen", save);

            Game.Run("goto 3.0 -62.0", "wait 2");
            Assert.Null(Lair("duneDen"));
            Assert.DoesNotContain(XenoSpawner.Instance.Creatures, c => c != null && c.def.name == "duneHopper");
        }

        [Fact]
        public void FossilSitesStandAroundTheKerbalAtLairMarkersAndAtTheLandmark()
        {
            Game.Start();
            Child(Model("duneDen"), "fossil_denBones_a", new Vector3(5, 0, 5));
            Game.Run("scene FLIGHT", "vessel kerbalEVA Kerbin 4.43 -62.75", "wait 2");

            var sites = XenoSpawner.Instance.Sites;
            FossilSite landmark = sites["landmark:sandWyrm"];
            Assert.Equal("XenoLandmark_sandWyrm", landmark.gameObject.name);
            Assert.True(Saw("A long ridge of bleached bone breaks the dunes"));
            Assert.Contains(FinePrint.WaypointManager.Instance().Waypoints, w => w.name == "Sand Wyrm Skeleton");
            Assert.Contains(sites.Keys, k => k.StartsWith("duneShell@Kerbin:"));

            Game.Run("goto 3.01 -63.01", "wait 3");
            FossilSite bones = sites["lairfossil:duneDen:fossil_denBones_a"];
            Assert.True(bones.lairOwned);
            Assert.True(bones.DistanceTo(FlightGlobals.ActiveVessel.GetWorldPos3D()) < 2000);
        }
    }
}
