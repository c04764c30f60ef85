/*
 * Flies a test vessel or kerbal among spawned creatures and checks their behaviour by polling the
 * game in short waits until a state, a message or a scene object appears, or a cap on steps runs
 * out. Each test calls Game.Start and moves with vessel, goto, move and eva commands, and the F8
 * key opens the debug window whose buttons DebugSpawn uses. Creatures are read from XenoSpawner's
 * list by species, distances are taken from the active vessel, and lairs, features, boulders,
 * spore pods and fires are found among the live game objects. Several tests also check that
 * nothing was logged to Game.Errors once a kerbal or the cab is destroyed.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Daltarex.Tests
{
    // Wildlife in flight (J5-J11, J13) on the lifeforms of GameData/Daltarex/Wildlife: desert life at lat 0 lon -58,
    // tundra life at 58 -80, the colossus in the mountains at 55 -26, the dragon roost and spire trees in the highlands
    // at 0 -43, eels in Laythe's sea.
    public class WildlifeTests
    {
        /// <summary>
        /// Skips null entries so that removed creatures are not counted.
        /// </summary>
        static List<CreatureController> Of(string species) =>
            XenoSpawner.Instance.Creatures.Where(c => c != null && c.def.name == species).ToList();

        /// <summary>
        /// World-space distance in metres from the active vessel, which is the kerbal once "eva"
        /// has run.
        /// </summary>
        static double Dist(CreatureController c) => (c.WorldPos - FlightGlobals.ActiveVessel.GetWorldPos3D()).magnitude;

        /// <summary>
        /// Coordinates are formatted with the invariant culture so a decimal point, not a comma,
        /// reaches the command parser.
        /// </summary>
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Substring match over every shown line.
        /// </summary>
        static bool Shown(string text) => GameHost.Shown.Any(s => s.Contains(text));

        // The debug window (Alt+F8, opened once a test) spawns a group 25 m north of the active vessel.
        static void DebugSpawn(string label) => Game.Run("click Despawn all", "click " + label);

        [Fact]
        public void J5_CreaturesOfTheBiomeSpawnAroundTheVesselAndDespawnFarAway()
        {
            Game.Start();
            // far sightings: eels seen 1.5-2.5 km off in Laythe's sea, announced with distance and direction
            Game.Run("scene FLIGHT", "vessel wildlifeCab Laythe 0 0 0", "wait 2");
            Assert.Contains(GameHost.Shown, s => s.Contains("A school of eels breaks the surface (") && s.Contains(" km "));
            var eels = Of("laytheEel");
            Assert.NotEmpty(eels);
            // The 1400-2700 m bounds leave some margin around the 1.5-2.5 km sighting band.
            Assert.All(eels, c => Assert.InRange(Dist(c), 1400, 2700));

            // Moving the vessel to the desert; every creature now present must belong to a desert
            // biome and lie within the despawn radius.
            Game.Run("vessel wildlifeCab Kerbin 0 -58", "wait 3");
            var all = XenoSpawner.Instance.Creatures.Where(c => c != null).ToList();
            Assert.NotEmpty(Of("sandSkitter"));
            Assert.All(all, c => Assert.True(c.def.LivesInBiome("deserts"), c.def.name));
            Assert.DoesNotContain(all, c => c.def.name == "acidSpire" || c.def.name == "ridgeColossus");
            Assert.All(all, c => Assert.True(Dist(c) < XenoSettings.DespawnRadius, c.name));

            // Far enough away that the desert skitters are removed and tundra life takes their
            // place.
            Game.Run("goto 58 -80", "wait 6");
            Assert.Empty(Of("sandSkitter"));
            Assert.NotEmpty(Of("acidSpire").Concat(Of("dustHawk")));

        }

        [Fact]
        public void J6_SkittishHerdBurrowsAwayFromAKerbalFlyersTakeOffAndSwimmersSwim()
        {
            Game.Start();
            // "eva" makes the kerbal the active vessel and "key F8 LeftAlt" opens the debug
            // window.
            Game.Run("scene FLIGHT", "vessel wildlifeCab Kerbin 0 -58", "eva", "key F8 LeftAlt");
            DebugSpawn("Sand Skitter  [Ground, Hexapod]");
            Game.Run("wait 0.5");
            var herd = Of("sandSkitter");
            Assert.True(herd.Count >= 3);
            var before = herd.Select(Dist).ToList();
            // Start points, later compared with the mounds left where each skitter went
            // underground.
            var holes = herd.Select(c => c.transform.position).ToList();
            Game.Run("wait 3");
            Assert.All(herd, c => Assert.Equal(CreatureState.Underground, c.state));
            // The summed distance must grow by more than 5 m while all of them are underground.
            Assert.True(herd.Select(Dist).Sum() > before.Sum() + 5, "the herd moved away underground");
            // each left a mound where it went down
            var mounds = EngineHost.AllGameObjects().Where(g => g != null && g.GetComponent<SurfaceProp>() != null).Select(g => g.transform.position).ToList();
            Assert.All(holes, h => Assert.Contains(mounds, m => (m - h).magnitude < 5));

            // a flyer takes off and glides
            DebugSpawn("Dune Moth  [Flyer, Avian]");
            var moth = Of("duneMoth");
            Assert.NotEmpty(moth);
            // The moth's altitude at spawn is taken as ground level for the take-off check.
            double ground = moth[0].alt;
            Game.Run("wait 6");
            // First throws if no moth has risen more than 3 m above that level.
            var flyer = moth.First(c => c.airborne && c.alt > ground + 3);
            // and comes down again over the level desert
            for (int i = 0; i < 60 && flyer.airborne; i++) Game.Run("wait 1");
            Assert.False(flyer.airborne, "the moth lands");

            // at night the herd sleeps
            Game.Run("vessel wildlifeCab Kerbin 0 -58");
            DebugSpawn("Sand Skitter  [Ground, Hexapod]");
            // Warping 10800 s ahead is taken as reaching night here, when at least one skitter
            // should be asleep.
            Game.Run("warp 10800", "wait 1");
            Assert.Contains(Of("sandSkitter"), c => c.state == CreatureState.Sleep);
        }

        [Fact]
        public void J7_StalkersKnockAKerbalFlyingAndSpiresFireSporesAtTheCabAndKillAKerbal()
        {
            Game.Start();
            Game.Run("scene FLIGHT", "vessel wildlifeCab Kerbin 0 -58", "eva", "key F8 LeftAlt");
            DebugSpawn("Dune Stalker  [Ground, Quadruped]");
            Game.Run("wait 0.2");
            // the first to sense the kerbal or its cab calls the whole pack on it
            Assert.All(Of("duneStalker"), c => Assert.True(c.Provoked, c.name));
            Assert.Contains(Of("duneStalker"), c => c.state == CreatureState.Roar);
            Game.Run("wait 10");
            Assert.True(Shown("was knocked flying by the Dune Stalker"));

            // the spore warning is shown 3 times a session in all, so the pods in flight are counted instead
            Game.Run("vessel wildlifeCab Kerbin 58 -80 3");
            DebugSpawn("Acid Spire  [Ground, Serpent]");
            bool pod = false;
            // Polls for up to 25 s until any spore pod object exists.
            for (int i = 0; i < 25 && !pod; i++)
            {
                Game.Run("wait 1");
                pod = EngineHost.AllGameObjects().Any(g => g != null && g.GetComponent<SporePod>() != null);
            }
            Assert.True(pod, "a spore pod flies at the cab");

            // a kerbal who steps out dies of the spores, and nothing breaks when he goes
            Game.Run("eva");
            Vessel kerbal = FlightGlobals.ActiveVessel;
            // Polls for up to 60 s until the kerbal's vessel reference reads as null.
            for (int i = 0; i < 60 && kerbal != null; i++) Game.Run("wait 1");
            Assert.True(kerbal == null, "the spores kill the kerbal");
            Assert.Empty(Game.Errors);
        }

        [Fact]
        public void J7_StalkersHuntSkittersByDayAndComeToTheCabsLightsAtNight()
        {
            Game.Start();
            var kerbin = FlightGlobals.Bodies.First(b => b.name == "Kerbin");
            // the cab hovers 120 m up: too high to rouse the pack, near enough to watch
            Game.Run("scene FLIGHT", string.Format(Inv, "vessel wildlifeCab Kerbin 0 -58 {0}", kerbin.TerrainAltitude(0, -58, true) + 120), "key F8 LeftAlt");
            DebugSpawn("Sand Skitter  [Ground, Hexapod]");
            // Each click adds stalkers next to the skitters already spawned; only DebugSpawn
            // clears the field first.
            Game.Run("click Dune Stalker  [Ground, Quadruped]", "click Dune Stalker  [Ground, Quadruped]");
            // Polls for up to 60 s until a hunt is reported.
            for (int i = 0; i < 60 && !Shown("A dune stalker runs down a sand skitter."); i++) Game.Run("wait 1");
            Assert.True(Shown("A dune stalker runs down a sand skitter."));

            Game.Run("warp 10800", "wait 1");
            // Stalkers within 250 m at night must start unprovoked, so turning the lights on is
            // what provokes them.
            var near = Of("duneStalker").Where(c => Dist(c) < 250).ToList();
            Assert.NotEmpty(near);
            Assert.DoesNotContain(near, c => c.Provoked);
            Game.Run("event ModuleLight LightsOn", "wait 1");
            Assert.True(Shown("Something is drawn to your lights..."));
            Assert.All(near, c => Assert.True(c.Provoked, c.name));
        }

        [Fact]
        public void J7_TheColossusSeizesAndHurlsAKerbalAndItsFootfallsShakeTheCamera()
        {
            Game.Start();
            float shake = 0;
            // how far the flight camera stands off its place behind the kerbal while it renders
            Camera.CameraCallback watch = c =>
            {
                Vessel v = FlightGlobals.ActiveVessel;
                if (FlightCamera.fetch != null && c == FlightCamera.fetch.mainCamera && v != null)
                    shake = Mathf.Max(shake, (c.transform.position - (v.transform.position - c.transform.forward * FlightCamera.fetch.Distance)).magnitude);
            };
            // The callback runs on every camera render and is removed in finally, so a failed
            // assert does not leave it attached for later tests.
            Camera.onPreRender += watch;
            try
            {
                // the kerbal walks 100 m from the cab, so it is the one in reach
                Game.Run("scene FLIGHT", "vessel wildlifeCab Kerbin 55 -26", "eva", "move 0 -100", "key F8 LeftAlt");
                DebugSpawn("Ridge Colossus  [Ground, Quadruped]");
                // Polls for up to 30 s until the hurl is reported; the joined log is shown if the
                // seize message is missing.
                for (int i = 0; i < 30 && !Shown("hurls Jebediah Kerman away!"); i++) Game.Run("wait 1");
                Assert.True(Shown("The colossus snatches your craft!"), string.Join("\n", GameHost.Shown));
                Assert.True(Shown("The Ridge Colossus hurls Jebediah Kerman away!"));
                // A gap above 0.05 counts as a footfall shake.
                Assert.True(shake > 0.05f, "camera shake " + shake);
            }
            finally { Camera.onPreRender -= watch; }
        }

        [Fact]
        public void J7_TheCragHurlerThrowsBouldersAndDustHawksDiveAtAKerbal()
        {
            Game.Start();
            // the crag's resident comes out and lobs boulders at a kerbal 120 m off
            Game.Run("scene FLIGHT", "vessel wildlifeCab Kerbin -40 -100", "wait 2");
            // First throws if the crag lair has not been placed around this spot.
            LairInstance crag = Object.FindObjectsOfType<LairInstance>().First(l => l.def.name == "hurlerCrag");
            // Stands the kerbal 120 m north of the pen before he steps out.
            Game.Run(string.Format(Inv, "goto {0} {1}", crag.penLat, crag.penLon), "move 0 120", "eva");
            Vessel k = FlightGlobals.ActiveVessel;
            float closest = float.MaxValue;
            // Polls in 0.1 s steps, up to 60 s, keeping the nearest distance any boulder came to
            // the kerbal and stopping once one passes within 40 m.
            for (int i = 0; i < 600 && closest > 40; i++)
            {
                Game.Run("wait 0.1");
                foreach (GameObject g in EngineHost.AllGameObjects().Where(g => g != null && g.name == "XenoBoulder"))
                    closest = Mathf.Min(closest, (g.transform.position - k.transform.position).magnitude);
            }
            Assert.Equal("cragHurler", crag.resident.def.name);
            Assert.True(closest <= 40, "the nearest boulder passed " + closest + " m from the kerbal");

            // a dust hawk dives from the ground, screeches over the kerbal's head and climbs away
            Game.Run("vessel wildlifeCab Kerbin 58 -80", "eva", "key F8 LeftAlt");
            DebugSpawn("Dust Hawk  [Flyer, Avian]");
            // Single throws unless exactly one hawk was spawned.
            CreatureController hawk = Of("dustHawk").Single();
            bool screeched = false;
            // Polls in 0.25 s steps, up to 5 s, for the hawk screeching within 30 m.
            for (int i = 0; i < 20 && !screeched; i++) { Game.Run("wait 0.25"); screeched = hawk.state == CreatureState.Screech && Dist(hawk) < 30; }
            Assert.True(screeched);
            Game.Run("wait 6");
            Assert.Equal(CreatureState.Flee, hawk.state);
            // GroundGap is the height above ground, so the hawk must have climbed above 15 m while
            // fleeing.
            Assert.True(hawk.GroundGap > 15, "climbed to " + hawk.GroundGap);
        }

        [Fact]
        public void J8_ACabDrivenIntoACreatureHurtsIt()
        {
            Game.Start();
            Game.Run("scene FLIGHT", "vessel wildlifeCab Kerbin 0 -58", "key F8 LeftAlt");
            DebugSpawn("Crag Hurler  [Ground, Quadruped]");
            CreatureController hurler = Of("cragHurler").Single();
            // 24 m in a second: 0.5 x 1.2 t x (24 m/s)^2 = 345.6 kJ
            Game.Run("move 0 24");
            // Assumes the hurler starts at 400 hp and loses one hp per kJ; checked to one decimal
            // place, 54.4.
            Assert.Equal(400 - 345.6, hurler.health.hp, 1);
            // Within 8 m afterwards means the cab stopped against the creature instead of passing
            // through it.
            Assert.True(Dist(hurler) < 8, "the cab stopped against it");
        }

        [Fact]
        public void J8_ABlastKillsTheDragonLeavingACorpseKillScienceAndExtinction()
        {
            Game.Start();
            Game.Run("scene FLIGHT", "vessel wildlifeCab Kerbin -0.09 -42.99", "wait 3");
            var dragon = Of("roostDragon").Single();
            float science = ResearchAndDevelopment.Instance.Science;
            // A 5000 blast at the dragon's own position, attributed to the active vessel.
            XenoCombat.ApplyBlast(dragon.transform.position, 5000f, FlightGlobals.ActiveVessel);
            Assert.True(dragon.health.Dead);
            Assert.Equal(1, XenoScenario.Instance.Kills["roostDragon"]);
            // Killing it adds 25 science, compared to 3 decimal places.
            Assert.Equal(science + 25, ResearchAndDevelopment.Instance.Science, 3);
            Assert.True(XenoScenario.IsExtinct("roostDragon"));
            Assert.True(Shown("The roost dragon was the last of its kind."));
            Game.Run("wait 1");
            // The dragon reference still holds an object a second later, so the corpse is not
            // removed.
            Assert.True(dragon != null, "the corpse stays");
        }

        [Fact]
        public void J9_TheDragonSpotsTheCabTakesOffAndPatrolsItsRoost()
        {
            Game.Start();
            Game.Run("scene FLIGHT", "vessel wildlifeCab Kerbin -0.09 -42.99", "wait 3");
            Assert.True(Shown("A dragon has seen you!"));
            var dragon = Of("roostDragon").Single();
            // The dragon is bound to a lair, its roost.
            Assert.NotNull(dragon.lair);
            Game.Run("wait 10");
            Assert.True(dragon.airborne);
            Assert.True(dragon.GroundGap > 50, "high over its roost");
        }

        [Fact]
        public void J9_TheDragonBurnsACabAtItsMouthThroughASpireTreeAndSetsTheGroundAlightTillTheCabIsGone()
        {
            Game.Start();
            Game.Run("scene FLIGHT", "vessel wildlifeCab Kerbin -0.09 -42.99", "wait 1", "key F8 LeftAlt");
            // First throws if the roost lair is not placed near this spot.
            LairInstance roost = Object.FindObjectsOfType<LairInstance>().First(l => l.def.name == "dragonRoost");
            // a spire tree 25 m out from the mouth, the cab 70 m out behind it
            Game.Run(string.Format(Inv, "goto {0} {1}", roost.entranceLat, roost.entranceLon), "click Spire Tree  [Ground, Floater]",
                "move 6 0", "move 0 70", "move -6 0");
            Part cab = FlightGlobals.ActiveVessel.rootPart;
            double skin = cab.skinTemperature;
            // A tree counts as burnt once its hp is below its own full hp.
            System.Func<bool> treeBurnt = () => Of("spireTree").Any(t => t.health.hp < t.health.info.hp);
            // Polls for up to 90 s until the cab's skin is 100 K hotter than at the start and a
            // tree is burnt.
            for (int i = 0; i < 90 && (cab.skinTemperature < skin + 100 || !treeBurnt()); i++) Game.Run("wait 1");
            Assert.True(cab.skinTemperature > skin + 100, "the cab is scorched");
            Assert.True(treeBurnt(), "a spire tree in the flame is burnt");
            Assert.Contains(EngineHost.AllGameObjects(), g => g != null && g.GetComponent<DragonGroundFire>() != null);
            // the cab set down 60 m south of the mouth burns till it is destroyed, and nothing breaks when it goes
            Game.Run(string.Format(Inv, "goto {0} {1}", roost.entranceLat - 0.0055, roost.entranceLon));
            // Polls for up to 90 s until the cab's part reference reads as null.
            for (int i = 0; i < 90 && cab != null; i++) Game.Run("wait 1");
            Assert.True(cab == null, "the cab burns");
            Assert.Empty(Game.Errors);
        }

        [Fact]
        public void J9_TheDragonPatrolsByDaySleepsInItsDenAtNightAndFliesOutInTheMorning()
        {
            Game.Start();
            // the cab watches from 2.4 km, outside the dragon's territory
            Game.Run("scene FLIGHT", "vessel wildlifeCab Kerbin -0.09 -42.99", "move 0 2400", "wait 3");
            LairInstance roost = Object.FindObjectsOfType<LairInstance>().First(l => l.def.name == "dragonRoost");
            CreatureController dragon = Of("roostDragon").Single();
            // Patrolling means airborne, more than 80 m above ground and more than 300 m from the
            // roost entrance.
            System.Func<bool> patrolling = () => dragon.airborne && dragon.GroundGap > 80 && roost.DistFromEntrance(dragon.lat, dragon.lon) > 300;
            // Perched means on the ground within 10 m of the entrance.
            System.Func<bool> perched = () => !dragon.airborne && roost.DistFromEntrance(dragon.lat, dragon.lon) < 10;
            for (int i = 0; i < 60 && !patrolling(); i++) Game.Run("wait 1");
            Assert.True(patrolling(), "it patrols by day");

            // The first warp reaches night; the loop then waits up to 180 s for the dragon to fall
            // asleep.
            Game.Run("warp 10800");
            for (int i = 0; i < 180 && dragon.state != CreatureState.Sleep; i++) Game.Run("wait 1");
            Assert.Equal(CreatureState.Sleep, dragon.state);
            Assert.True(perched(), "asleep in the den");

            // The second warp reaches morning, and the dragon must take to the air again within 90
            // s.
            Game.Run("warp 10800");
            for (int i = 0; i < 90 && !patrolling(); i++) Game.Run("wait 1");
            Assert.True(patrolling());
            // The cab stayed outside the territory, so the dragon never announced that it saw the
            // cab.
            Assert.False(Shown("A dragon has seen you!"));
        }

        [Fact]
        public void J10_SpireTreesLaunchTheirMitesAndGrubsTurnIntoMoths()
        {
            Game.Start();
            Game.Run("scene FLIGHT", "vessel wildlifeCab Kerbin -0.09 -42.99", "wait 3");
            // Polls for up to 10 s until spire trees are placed.
            for (int i = 0; i < 10 && Of("spireTree").Count == 0; i++) Game.Run("wait 1");
            Assert.NotEmpty(Of("spireTree"));
            // At least three mites come with the trees, and one must be airborne after 15 s.
            Assert.True(Of("spireMite").Count >= 3);
            Game.Run("wait 15");
            Assert.Contains(Of("spireMite"), c => c.airborne);

            Game.Run("vessel wildlifeCab Kerbin 0 -58", "eva", "key F8 LeftAlt");
            DebugSpawn("Cocoon Grub  [Ground, Serpent]");
            Game.Run("wait 10");
            Assert.True(Shown("The grub splits open and a moth unfolds!"));
            Assert.NotEmpty(Of("duneMoth"));

            DebugSpawn("Glass Cap  [Ground, Blob]");
            var cap = Of("glassCap")[0];
            // Going to the cap's own coordinates sets the kerbal on top of it, which makes it
            // burst.
            Game.Run(string.Format(System.Globalization.CultureInfo.InvariantCulture, "goto {0} {1}", cap.lat, cap.lon), "wait 1");
            Assert.Equal(CreatureState.Burst, cap.state);
            Assert.True(Shown("The glass cap bursts in a cloud of dust!"));
        }

        [Fact]
        public void J11_GeysersEruptFumarolesSteamAndResidentsGather()
        {
            Game.Start();
            Game.Run("scene FLIGHT", "vessel wildlifeCab Kerbin 0 -58", "wait 2");
            var geysers = FeatureField.Active.Values.Where(f => f != null && f.def.name == "sandGeyser").ToList();
            Assert.NotEmpty(geysers);
            // A skitter with a positive home radius is a resident gathered around a feature.
            Assert.Contains(Of("sandSkitter"), c => c.homeRadius > 0);
            // The strongest emission rate among a feature's particle systems, leaving out "steam";
            // DefaultIfEmpty makes a feature with no such system read 0.
            System.Func<XenoFeature, float> jet = f => f.GetComponentsInChildren<ParticleSystem>(true)
                .Where(p => p.gameObject.name != "steam").Select(p => p.emission.rateOverTime.constant).DefaultIfEmpty(0).Max();
            bool erupted = false;
            // Polls for up to 20 s until any geyser's jet is emitting.
            for (int i = 0; i < 20 && !erupted; i++) { Game.Run("wait 1"); erupted = geysers.Any(f => jet(f) > 0); }
            Assert.True(erupted);

            // The fumarole lies at the dragon roost spot in the highlands.
            Game.Run("goto -0.09 -42.99", "wait 2");
            var fumarole = FeatureField.Active.Values.First(f => f != null && f.def.name == "ashFumarole");
            var steam = fumarole.GetComponentsInChildren<ParticleSystem>(true).First(p => p.gameObject.name == "steam");
            Assert.True(steam.emission.rateOverTime.constant > 0);
        }

        [Fact]
        public void J13_AKerbalInTheSeaDivesWhileTheKeyIsHeldAndRisesAgain()
        {
            Game.Start();
            // The spot at lat 0 lon -77 is sea, so the kerbal steps out into water.
            Game.Run("scene FLIGHT", "vessel wildlifeCab Kerbin 0 -77", "eva", "wait 2");
            Vessel k = FlightGlobals.ActiveVessel;
            // Near zero altitude means he is floating at the surface.
            Assert.True(k.isEVA && k.altitude < 1);
            // Holding LeftControl for 4 s must take him more than 3 m below the surface.
            Game.Run("hold LeftControl", "wait 4", "hold LeftControl off");
            double deep = k.altitude;
            Assert.True(deep < -3, "dived to " + deep);
            // Holding LeftShift for 6 s must bring him back more than 3 m above the deepest point.
            Game.Run("hold LeftShift", "wait 6", "hold LeftShift off");
            Assert.True(k.altitude > deep + 3, "rose to " + k.altitude);
        }
    }
}
