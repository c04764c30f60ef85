/*
 * Drives the running game through Game.Run commands (scene changes, vessel spawns, walks, waits
 * and time warp) and then checks world objects found by type or by name: lair records, waypoints,
 * surface objects, spawned creatures, fossil sites, forest caches, reef particles, road pieces and
 * caravans. Each test begins with Game.Start before issuing its commands. Shown messages are
 * checked through Saw, which searches every line the game host has shown so far. Two tests start
 * the game with an extra mod and read its types by reflection, and a last one checks that nothing
 * is masked or hidden when those mods are absent.
 */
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
        /// <summary>
        /// First throws if no body is named Kerbin, so every test that uses this needs that body
        /// loaded.
        /// </summary>
        static CelestialBody Kerbin => FlightGlobals.Bodies.First(b => b.name == "Kerbin");
        /// <summary>
        /// Returns null when no loaded LairInstance has that definition name, which is how the
        /// tests tell that a lair has been taken down.
        /// </summary>
        static LairInstance Lair(string name) => Object.FindObjectsOfType<LairInstance>().FirstOrDefault(l => l.def.name == name);
        // Lets game frames pass until the lair's forest is ready (its layout is made on a worker thread, in real time).
        static XenoForest ReadyForest(string lair)
        {
            // Wall-clock time, not game time, bounds the wait: at most 30 real seconds, each pass
            // letting 0.2 game seconds run and sleeping 20 ms.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            XenoForest forest = null;
            // The forest is looked up again on every pass because the lair may not exist yet; on
            // timeout the last value is returned, null or not ready.
            while (clock.Elapsed.TotalSeconds < 30 && (forest == null || !forest.Ready))
            { Game.Run("wait 0.2"); System.Threading.Thread.Sleep(20); forest = Lair(lair)?.forest; }
            return forest;
        }

        /// <summary>
        /// Matches a substring of any shown line, so the earlier lines of the same test also count.
        /// </summary>
        static bool Saw(string text) => GameHost.Shown.Any(s => s.Contains(text));

        [Fact]
        public void LairIsSitedDiscoveredBuiltWithItsCreaturesSavedAndTakenDown()
        {
            Game.Start();
            // The kerbal spawns at longitude -62.3 and walks to -63.03, close to the den, so the
            // lair is discovered and built on arrival.
            Game.Run("scene FLIGHT", "vessel kerbalEVA Kerbin 3.03 -62.3", "wait 1", "goto 3.03 -63.03", "wait 3");

            // Lair records are keyed by the lair's id, the same id that appears in the surface
            // object name and in the save.
            LairRecord rec = XenoScenario.Instance.Lairs["duneDen"];
            Assert.True(rec.discovered);
            Assert.True(Saw("Deep hoof trails converge in the dunes"));
            Assert.Contains(FinePrint.WaypointManager.Instance().Waypoints, w => w.name == "Dune Den");
            // The surface object is named XenoLair_ followed by the lair id.
            Assert.Contains(Kerbin.pqsSurfaceObjects, o => o.SurfaceObjectName == "XenoLair_duneDen");

            LairInstance lair = Lair("duneDen");
            Assert.NotNull(lair);
            Assert.Equal("sandOx", lair.resident.def.name);
            var folk = XenoSpawner.Instance.Creatures.Where(c => c != null && c.homeLair == lair).ToList();
            // Either two or three hoppers are accepted, so the test does not depend on a fixed
            // head count.
            Assert.InRange(folk.Count(c => c.def.name == "duneHopper"), 2, 3);
            Assert.Contains(folk, c => c.def.name == "duneTrader" && c.VariantName == "farmer");
            // A distance above 15 from the entrance shows that the den position came from the den
            // child rather than from the entrance itself.
            Assert.True(lair.DistFromEntrance(lair.denLat, lair.denLon) > 15);   // the den child was found
            // Fitted to the sloping ground: the snapped post, 25 m downhill, is sunk as deep in the ground as the lair's centre.
            Vector3 post = lair.FindChild("snap_post").position;
            // Depth below ground is the altitude of the post minus the terrain height at its own
            // latitude and longitude.
            double sunk = Kerbin.GetAltitude(post) - Geo.Terrain(Kerbin, Kerbin.GetLatitude(post), Kerbin.GetLongitude(post));
            // The last argument asks for equality to one decimal place, so the post and the centre
            // must be sunk alike within about 0.05 m.
            Assert.Equal(lair.alt - Geo.Terrain(Kerbin, lair.lat, lair.lon), sunk, 1);

            // Saving mid-flight writes the lair record, found by its id line.
            string save = File.ReadAllText(GameHost.Save("world-lair"));
            Assert.Contains("id = duneDen", save);

            // Walking back out to -62.0 takes the kerbal out of range, so the lair object and the
            // hoppers it brought are removed.
            Game.Run("goto 3.0 -62.0", "wait 2");
            Assert.Null(Lair("duneDen"));
            Assert.DoesNotContain(XenoSpawner.Instance.Creatures, c => c != null && c.def.name == "duneHopper");

            // Hilltown by day: the indoor lamp is lit, the street lamp waits for the dark, the gate stands open.
            Game.Run("goto 8 36", "wait 3");
            LairInstance town = Lair("hillTown");
            // Both lamps are children of the town object, found by name.
            Light indoor = town.FindChild("indoorLamp").GetComponent<Light>(), street = town.FindChild("streetLamp").GetComponent<Light>();
            Animation gate = town.GetComponent<Animation>();
            Assert.True(indoor.enabled);
            Assert.False(street.enabled);
            Assert.True(gate.IsPlaying("gateOpen"));
            // At night the street lamp comes on, the gate shuts and the townsfolk leave along the road.
            Assert.Contains(XenoSpawner.Instance.Creatures, c => c != null && c.homeLair == town && c.IsVillager);
            // 10800 seconds is half of a 21600-second day, which brings night; the wait of 240
            // lets the town react before the checks.
            Game.Run("warp 10800", "wait 240");
            Assert.True(street.enabled);
            Assert.True(gate.IsPlaying("gateShut"));
            Assert.DoesNotContain(XenoSpawner.Instance.Creatures, c => c != null && c.homeLair == town && c.IsVillager);
        }

        [Fact]
        public void FossilSitesStandAroundTheKerbalAtLairMarkersAndAtTheLandmark()
        {
            Game.Start();
            // The kerbal leaves the field pod by EVA, so the field-kit event below has a kerbal to
            // act on.
            Game.Run("scene FLIGHT", "vessel xenoFieldPod Kerbin 4.43 -62.75", "eva Bob Kerman", "wait 2");

            var sites = XenoSpawner.Instance.Sites;
            // Sites are keyed by kind and name; the landmark key is landmark: followed by its id,
            // and its object is named XenoLandmark_ plus the same id.
            FossilSite landmark = sites["landmark:sandWyrm"];
            Assert.Equal("XenoLandmark_sandWyrm", landmark.gameObject.name);
            Assert.True(Saw("A long ridge of bleached bone breaks the dunes"));
            Assert.Contains(FinePrint.WaypointManager.Instance().Waypoints, w => w.name == "Sand Wyrm Skeleton");
            // Scattered sites are keyed by species, then @ and the body name, then a further
            // suffix.
            Assert.Contains(sites.Keys, k => k.StartsWith("duneShell@Kerbin:"));

            // Bob walks to the bones at the Dune Den's marker and studies them.
            Game.Run("goto 3.00067 -63.00067", "wait 2", "event ModuleXenoFieldKit Study Fossil", "wait 20");
            // Fossils at a lair are keyed as lairfossil, the lair id and the marker child's name,
            // joined by colons.
            FossilSite bones = sites["lairfossil:duneDen:fossil_denBones_a"];
            Assert.True(bones.lairOwned);
            Assert.True(bones.studied);
            // The study is credited in the scenario under the fossil's own id, not under the site
            // key.
            Assert.Equal("Bob Kerman", XenoScenario.Instance.Fossils["denBones"].studiedBy);
        }
        [Fact]
        public void ForestIsLaidOutOnAWorkerCachedBuiltFromItsKitAndBuiltAgain()
        {
            Game.Start();
            // The cache folder sits under the player's GameData for the mod, in PluginData.
            string dir = Path.Combine(Player.Root(), "GameData", "Daltarex", "PluginData", "ForestCache");
            // Every cached file for this forest is removed first, so the layout must be worked out
            // anew and exactly one .bin is expected afterwards.
            foreach (string f in Directory.Exists(dir) ? Directory.GetFiles(dir, "glassGrove_*") : new string[0]) File.Delete(f);
            Game.Run("scene FLIGHT", "vessel kerbalEVA Kerbin 6.0 -62.3", "wait 1", "goto 6.0 -62.995");

            XenoForest forest = ReadyForest("glassGrove");
            Assert.True(forest.Ready);
            Assert.Single(Directory.GetFiles(dir, "glassGrove_*.bin"));
            Assert.NotNull(forest.GetComponent<ForestAmbience>());
            // A mesh with more than 100 vertices shows that real geometry was built, not just an
            // empty filter.
            Assert.Contains(forest.GetComponentsInChildren<MeshFilter>(), mf => mf.sharedMesh != null && mf.sharedMesh.vertexCount > 100);
            // This site key ends in _00, the name of a fossil marker inside the forest's layout.
            Assert.True(XenoSpawner.Instance.Sites.ContainsKey("lairfossil:glassGrove:fossil_denBones_00"));
            Game.Run("wait 2");
            Assert.True(Saw("Exposed fossil-bearing rock"), "the elder's bones are pointed out to the kerbal on foot");
            // The forest object also carries the LairInstance that its creatures call home.
            Assert.Contains(XenoSpawner.Instance.Creatures, c => c != null && c.def.name == "duneHopper" && c.homeLair == forest.GetComponent<LairInstance>());
            // The ground collider is found by its object name, ground_col, among the forest's
            // children.
            Assert.Contains(forest.GetComponentsInChildren<MeshCollider>(), c => c.sharedMesh != null && c.gameObject.name == "ground_col");

            // Out of range and back: the forest is built again, from the cache and the same kit.
            Game.Run("goto 6.0 -62.3", "wait 2", "goto 6.0 -62.995");
            // ReadyForest looks the forest up afresh, so this checks the rebuilt object, not the
            // one from before.
            Assert.True(ReadyForest("glassGrove").Ready);
        }

        [Fact]
        public void ReefSnowFallsAroundASwimmerAtTheUnderwaterLair()
        {
            Game.Start();
            // The kerbal swims from -66.9 out to the reef at -67.0187 before the camera is turned.
            Game.Run("scene FLIGHT", "vessel kerbalEVA Kerbin 3.0149 -66.9", "wait 1", "goto 3.0149 -67.0187", "wait 1");
            FlightCamera.fetch.camPitch = -30;   // the player turns the camera to look up from under the swimmer
            Game.Run("wait 1");
            Assert.NotNull(Lair("brineReef").GetComponent<ReefAmbience>());
            // First throws if no particle system has this name, so the lookup itself checks that
            // the marine snow was made.
            ParticleSystem snow = Object.FindObjectsOfType<ParticleSystem>().First(p => p.gameObject.name == "xeno_marinesnow");
            // The rate is read as a constant from the emission module.
            Assert.Equal(70f, snow.emission.rateOverTime.constant);
        }

        [Fact]
        public void RoadIsFoundBuiltNearAndTheCaravanWalksIt()
        {
            Game.Start();
            Game.Run("scene FLIGHT", "vessel kerbalEVA Kerbin 3.03 -62.97", "wait 4");

            Assert.True(Saw("The Salt Track: a trodden road between Dune Den and Glass Grove"));
            // The trade state is read with a default of 0, so 1 means the road has been recorded
            // as found.
            Assert.Equal(1, XenoTradeState.Instance.Get("road:saltTrack", 0));
            // The value 1 of kind is taken as given; the check only needs some road piece with a
            // span of that kind.
            Assert.Contains(Object.FindObjectsOfType<RoadPiece>(), p => p.span != null && p.span.kind == 1);
            Assert.Contains(Object.FindObjectsOfType<RoadPiece>(), p => p.portal);
            // The road cache is one file for all roads, unlike the per-forest cache files.
            Assert.True(File.Exists(Path.Combine(Player.Root(), "GameData", "Daltarex", "PluginData", "XenoRoads.cache")));

            Assert.True(Saw("The salt caravan is on The Salt Track, heading for Glass Grove."));
            var party = XenoSpawner.Instance.Creatures.Where(c => c != null && c.caravan != null).ToList();
            // A null leader marks the one who leads the caravan, here the merchant trader.
            Assert.Contains(party, c => c.def.name == "duneTrader" && c.VariantName == "merchant" && c.caravanLeader == null);
            // Exactly two oxen follow a leader.
            Assert.Equal(2, party.Count(c => c.def.name == "sandOx" && c.caravanLeader != null));

            // Leaving the flight and coming back builds the road once, not a second time over the first.
            int pieces = Object.FindObjectsOfType<RoadPiece>().Length;
            Game.Run("scene SPACECENTER", "scene FLIGHT", "vessel kerbalEVA Kerbin 3.03 -62.97", "wait 4");
            Assert.Equal(pieces, Object.FindObjectsOfType<RoadPiece>().Length);
        }

        [Fact]
        public void ParallaxScattersAreMaskedOffAroundTheLair()
        {
            // The string names an extra mod for Game.Start to load alongside the game.
            Game.Start("Parallax");
            Game.Run("scene FLIGHT", "vessel kerbalEVA Kerbin 3.03 -62.3", "wait 1", "goto 3.0 -63.0", "wait 3");

            // The stand-in mod is loaded from its GameData folder, not referenced by the tests: read it by reflection.
            var asm = AssemblyLoader.loadedAssemblies.First(a => a.name == "Parallax").assembly;
            // Single throws unless exactly one mask object exists for the Dune Den.
            GameObject go = EngineHost.AllGameObjects().Single(g => g != null && g.name == "XenoScatterMask_duneDen");
            // dynamic is used because the type comes from an assembly loaded at run time, and its
            // members are then bound when the test runs.
            dynamic mask = go.GetComponent(asm.GetType("Parallax.PQS_Mods.PQSMod_MapDecalVertexRemoveScatter"));
            Assert.Contains("Kerbin-Rocks", (System.Collections.Generic.List<string>)mask.blockedScatters);
            // The quad data is a static field read through reflection and handled as a plain
            // dictionary.
            var quads = (System.Collections.IDictionary)asm.GetType("Parallax.ScatterComponent").GetField("scatterQuadData").GetValue(null);
            // Only quads whose block map is this lair's mask are kept, and at least one must be
            // found.
            var here = quads.Values.Cast<dynamic>().Where(q => q.blockMapPQSMod == (object)mask).ToList();
            Assert.NotEmpty(here);
            foreach (dynamic q in here) foreach (dynamic sc in q.quadScatters) Assert.True((bool)sc.readBlockMap);
        }

        [Fact]
        public void ScattererOceanHidesTheStockOceanQuads()
        {
            Game.Start("Scatterer");
            Game.Run("scene FLIGHT", "vessel kerbalEVA Kerbin -0.0972 -74.5577", "wait 1");
            // The first child sphere of Kerbin's surface controller is taken to be the ocean.
            PQS ocean = Kerbin.pqsController.ChildSpheres[0];
            // Every ocean quad must have its renderer turned off; the stock game would draw them.
            Assert.All(ocean.quads, q => Assert.False(q.meshRenderer.enabled));
        }

        [Fact]
        public void WithoutParallaxAndScattererNothingIsMaskedOrHidden()
        {
            Game.Start();
            Game.Run("scene FLIGHT", "vessel kerbalEVA Kerbin 3.03 -62.3", "wait 1", "goto 3.0 -63.0", "wait 2");
            Assert.NotNull(Lair("duneDen"));
            // No object may carry the mask prefix for any lair.
            Assert.DoesNotContain(EngineHost.AllGameObjects(), g => g != null && g.name.StartsWith("XenoScatterMask_"));
            // The same ocean quads as in the test above must all stay rendered.
            Assert.All(Kerbin.pqsController.ChildSpheres[0].quads, q => Assert.True(q.meshRenderer.enabled));
        }
    }
}
