/*
 * Tests the science parts by placing a vessel with the named parts near the space centre, or on
 * the Mun, through Player command lines. Meadow striders are brought in with the debug window,
 * then part events are fired and the test waits. Unity's random generator is reseeded after
 * Game.Start, and Game.Run reseeds each new spawner, so shots that can miss repeat from run to
 * run. Assertions read the active vessel's part modules, the scenario's records, the science
 * total, the shown messages and the editor's part info text. The last group checks the refusals
 * that the jobs depend on.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Daltarex.Tests
{
    // The science parts (jobs J25-J32): lab, tracking camera, hydrophone, bait, dart turret, net, grapple, part info.
    public class PartsTests
    {
        const string Ksc = "Kerbin -0.0972 -74.5577";

        static void Start(int seed = 7)
        {
            Game.Start();
            // Game.Start has already seeded Unity's generator with 7, so the default seed repeats
            // it. Another seed changes Unity's draws but not the spawner's, which Game.Run reseeds
            // with 7.
            UnityEngine.Random.InitState(seed);
        }

        // Through the debug window: clears the wildlife and puts a group of meadow striders 25 m east of the vessel.
        static void StridersNearby() =>
            Game.Run("key F8 LeftAlt", "click Despawn all", "click Meadow Strider  [Ground, Hexapod]", "key F8 LeftAlt");

        static CreatureController[] Striders() =>
            XenoSpawner.Instance.Creatures.Where(c => c != null && c.def.name == "meadowStrider").ToArray();

        /// <summary>
        /// Min throws if no strider exists, so callers must bring striders nearby first.
        /// </summary>
        static float Nearest(Vector3 at) => Striders().Min(c => (c.transform.position - at).magnitude);

        // Fires by button until the shot tells (a dart or net can miss), waiting out the reload after each.
        static void FireUntil(string fire, double reload, System.Func<bool> done)
        {
            // Fires at most four shots, and none if done already holds. The reload is written with
            // the invariant culture, so 4.2 never becomes 4,2 in the command.
            for (int i = 0; i < 4 && !done(); i++) Game.Run(fire, "wait " + reload.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Looks up the active vessel on each call, so after an EVA or a vessel switch it finds the
        /// module on the new active vessel.
        /// </summary>
        static T Module<T>() where T : PartModule => FlightGlobals.ActiveVessel.FindPartModuleImplementing<T>();

        static double ScienceTotal => ResearchAndDevelopment.Instance.Science;

        [Fact]
        public void LabAnalysesAnArtifactWhileTheVesselIsUnloaded()
        {
            Start();
            // The analysis is started, then the vessel is left for the space centre and time is
            // warped by 11000 s while it is unloaded. At the XL-1's 3 h per item that is 10800 s,
            // so one item is done by the return to flight.
            Game.Run("scene FLIGHT", "vessel xenoLab,xenoIdol " + Ksc, "event ModuleXenoAnalysis Start Xeno Analysis", "wait 0.1",
                "scene SPACECENTER", "warp 11000", "scene FLIGHT", "wait 0.1");
            Assert.Contains("artifact:xenoIdol", XenoScenario.Instance.Analysed);
            Assert.True(ScienceTotal > 0);
            Assert.Contains(GameHost.Shown, l => l.Contains("Lab analysis complete: Alien Idol"));
            Assert.False(Module<ModuleXenoAnalysis>().running);
        }

        [Fact]
        public void TrackingCameraPhotographsWildlifeInView()
        {
            Start();
            Game.Run("scene FLIGHT", "vessel xenoTracker " + Ksc);
            StridersNearby();
            Game.Run("wait 4");
            Assert.True(XenoScenario.Instance.IsDiscovered(XenoDatabase.Lifeforms["meadowStrider"]));
            Assert.Contains(GameHost.Shown, l => l.Contains("(tracking camera)"));
            Assert.True(ScienceTotal > 0);

            // on the Mun's low ground, below its datum, the camera is not under water: it photographs a hopper
            Game.Run("vessel xenoFieldPod,xenoTracker Mun -5 15", "key F8 LeftAlt", "click Despawn all", "click Dust Hopper  [Ground, Quadruped]", "key F8 LeftAlt", "wait 5");
            Assert.True(XenoScenario.Instance.IsDiscovered(XenoDatabase.Lifeforms["dustHopper"]));
        }

        [Fact]
        public void HydrophoneHearsSeaLifeUnderWater()
        {
            Start();
            // The trailing -5 places the vessel 5 m below sea level, past the hydrophone's 1.5 m
            // minimum depth.
            Game.Run("scene FLIGHT", "vessel xenoHydrophone Kerbin -0.5 -71.5 -5", "wait 2");
            Assert.True(XenoScenario.Instance.IsDiscovered(XenoDatabase.Lifeforms["reefDrifter"]));
            Assert.StartsWith("1 acoustic contact", Module<ModuleXenoHydrophone>().status);
            Assert.True(ScienceTotal > 0);
        }

        [Fact]
        public void AnimalsWalkToTheBait()
        {
            Start();
            Game.Run("scene FLIGHT", "vessel xenoBaitHopper " + Ksc);
            StridersNearby();
            Vector3 here = FlightGlobals.ActiveVessel.transform.position;
            Assert.True(Nearest(here) > 10);
            // One drop uses one of the hopper's eight measures, and sixteen seconds must bring the
            // striders from more than 10 m to within 8 m.
            Game.Run("event ModuleXenoBait Drop Bait", "wait 16");
            Assert.Equal(7, Module<ModuleXenoBait>().measures);
            Assert.True(Nearest(here) < 8, "nearest strider " + Nearest(here) + " m");
        }

        [Fact]
        public void DartTurretSedatesAndReloadsFromCargo()
        {
            Start();
            Game.Run("scene FLIGHT", "vessel xenoTranqTurret,xenoSupplyCrate " + Ksc);
            StridersNearby();
            Game.Run("wait 1");
            FireUntil("event ModuleXenoTranq Fire Dart", 4.2, () => Striders().Any(c => c.Sedated));
            var tranq = Module<ModuleXenoTranq>();
            Assert.True(tranq.darts < 12);
            Assert.Contains(Striders(), c => c.Sedated);
            // At least one dart has been spent, so the magazine is below its 12 until this reload
            // from the supply crate fills it again.
            Game.Run("event ModuleXenoTranq Reload Darts from Cargo");
            Assert.Equal(12, tranq.darts);
            var crate = FlightGlobals.ActiveVessel.FindPartModuleImplementing<ModuleInventoryPart>();
            // The reload takes one dart pack from the crate, which then holds one.
            Assert.Equal(1, crate.TotalAmountOfPartStored("xenoDartPack"));
        }

        [Fact]
        public void NetLauncherNetsAnAnimal()
        {
            Start();
            Game.Run("scene FLIGHT", "vessel xenoNetLauncher " + Ksc);
            StridersNearby();
            Game.Run("wait 1");
            FireUntil("event ModuleXenoNet Fire Net", 6.2, () => Striders().Any(c => c.Subdued));
            Assert.True(Module<ModuleXenoNet>().nets < 6);
            // A netted strider is subdued but not sedated, which sets the net apart from the dart.
            Assert.Contains(Striders(), c => c.Subdued && !c.Sedated);

            // on the Mun's low ground, below its datum, a loper is on dry land: the net takes aim at it
            Game.Run("vessel xenoNetLauncher Mun 3.1 10.1", "key F8 LeftAlt", "click Despawn all", "click Regolith Loper  [Ground, Quadruped]", "key F8 LeftAlt", "wait 2");
            Assert.StartsWith("lifeform", Module<ModuleXenoNet>().status);
        }

        [Fact]
        public void GrappleLoadsANettedAnimalIntoContainment()
        {
            Start();
            Game.Run("scene FLIGHT", "vessel xenoGrapple,xenoContainmentUnit,xenoNetLauncher,xenoBaitHopper " + Ksc);
            StridersNearby();
            // The bait first draws the striders toward the vessel, within the grapple's 25 m
            // reach, before the net is fired.
            Game.Run("event ModuleXenoBait Drop Bait", "wait 3");
            FireUntil("event ModuleXenoNet Fire Net", 6.2, () => Striders().Any(c => c.Subdued));
            int before = Striders().Length;
            Game.Run("event ModuleXenoGrapple LoadSpecimen");
            var unit = Module<ModuleXenoContainment>();
            Assert.Single(unit.specimens);
            Assert.Equal("meadowStrider", unit.specimens[0].species);
            // Loading takes the specimen out of the world, so the strider count falls by exactly
            // one.
            Assert.Equal(before - 1, Striders().Length);
            Assert.Contains(GameHost.Shown, l => l.Contains("The grapple lifts the Meadow Strider into the CO-Z Containment Unit."));
        }

        [Fact]
        public void EditorPartInfoShowsArtifactAndCommunicator()
        {
            Start();
            Game.Run("scene EDITOR", "click Alien Idol");
            Assert.Contains("Lab analysis: 12 science once", GUIHost.LastPassText);
            Assert.Contains("+5 reputation each", GUIHost.LastPassText);
            Game.Run("click Xeno Communicator");
            Assert.Contains("Language sessions 3x faster", GUIHost.LastPassText);
            // The communicator's info must not carry the idol's lab line, so the text shows only
            // the part clicked last.
            Assert.DoesNotContain("Lab analysis", GUIHost.LastPassText);
            // the hoard's coin is treasure: it pays reputation when recovered
            Game.Run("click Wyrm Gold");
            Assert.Contains("reputation each", GUIHost.LastPassText);
            // each science part describes itself with its own figures from its part's cfg
            var info = new (string part, string text)[] { ("XL-1 Xeno Lab", "Time: 3 h per item"), ("TC-3 Wildlife Tracking Camera", "Range: 1500 m"),
                ("HP-4 Hydrophone", "Minimum depth: 1.5 m"), ("BH-8 Bait Hopper", "Measures: 8"), ("DT-12 Dart Turret", "Darts: 12"),
                ("NL-6 Net Launcher", "animals up to 4.5 m for 35 s"), ("GA-25 Specimen Grapple", "Reach: 25 m") };
            foreach (var (part, text) in info)
            {
                // Each click replaces the info text, so each figure is checked right after its own
                // part's click.
                Game.Run("click " + part);
                Assert.Contains(text, GUIHost.LastPassText);
            }
        }

        // ---- rules and refusals the jobs rest on

        [Fact]
        public void LabWithNothingToAnalyseDoesNotStart()
        {
            Start();
            Game.Run("scene FLIGHT", "vessel xenoLab " + Ksc, "event ModuleXenoAnalysis List Analysable Items",
                "event ModuleXenoAnalysis Start Xeno Analysis");
            // Listing and starting are each refused on a vessel with nothing to analyse, each with
            // its own message, and the lab is left idle.
            Assert.Contains(GameHost.Shown, l => l.Contains("Nothing new to analyse on this vessel."));
            Assert.Contains(GameHost.Shown, l => l.Contains("Nothing new to analyse: bring CO-Z specimens"));
            Assert.False(Module<ModuleXenoAnalysis>().running);
        }

        [Fact]
        public void LabWhoseChargeRanOutSaysSo()
        {
            Start();
            Game.Run("scene FLIGHT", "vessel xenoLab,xenoIdol " + Ksc, "event ModuleXenoAnalysis Start Xeno Analysis", "wait 0.1",
                "warp 1400", "wait 1.5");
            Assert.Equal("no power", Module<ModuleXenoAnalysis>().status);
        }

        [Fact]
        public void GrappleOffersNothingForAFreeAnimal()
        {
            Start();
            Game.Run("scene FLIGHT", "vessel xenoGrapple,xenoContainmentUnit,xenoBaitHopper " + Ksc);
            StridersNearby();
            Game.Run("event ModuleXenoBait Drop Bait", "wait 6");
            // At under 20 m the strider is well inside the 25 m reach, so only its being free
            // keeps the load event hidden.
            Assert.True(Nearest(FlightGlobals.ActiveVessel.transform.position) < 20);
            Assert.False(Module<ModuleXenoGrapple>().Events["LoadSpecimen"].active);
            Assert.Equal("nothing in reach", Module<ModuleXenoGrapple>().status);
        }

        [Fact]
        public void DartSentryFiresOnItsOwnAndIsReloadedOnEva()
        {
            Start();
            Game.Run("scene FLIGHT", "vessel xenoLab,xenoDartSentry " + Ksc);
            StridersNearby();
            // The sentry fires by itself: no fire event is sent, yet within nine seconds a dart
            // must be spent and a strider sedated.
            Game.Run("wait 9");
            var tranq = Module<ModuleXenoTranq>();
            Assert.True(tranq.darts < 12);
            Assert.Contains(Striders(), c => c.Sedated);
            // A pack in Jeb's own inventory reloads the magazine from EVA.
            Game.Run("eva Jebediah Kerman", "stow xenoDartPack", "event ModuleXenoTranq Reload Darts");
            Assert.Equal(12, tranq.darts);
            Assert.Equal(0, FlightGlobals.ActiveVessel.FindPartModuleImplementing<ModuleInventoryPart>().TotalAmountOfPartStored("xenoDartPack"));
            Assert.Contains(GameHost.Shown, l => l.Contains("reloaded from a dart pack (Jebediah Kerman)"));
        }

        [Fact]
        public void BaitIsNotDroppedInTheAir()
        {
            Start();
            // At 500 m up the drop is refused and the hopper keeps all eight measures.
            Game.Run("scene FLIGHT", "vessel xenoBaitHopper Kerbin -0.0972 -74.5577 500", "event ModuleXenoBait Drop Bait");
            Assert.Contains(GameHost.Shown, l => l.Contains("Land first"));
            Assert.Equal(8, Module<ModuleXenoBait>().measures);
        }
    }
}
