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
        static List<CreatureController> Of(string species) =>
            XenoSpawner.Instance.Creatures.Where(c => c != null && c.def.name == species).ToList();

        static double Dist(CreatureController c) => (c.WorldPos - FlightGlobals.ActiveVessel.GetWorldPos3D()).magnitude;

        static bool Shown(string text) => GameHost.Shown.Any(s => s.Contains(text));

        // The debug window (Alt+F8, opened once a test) spawns a group 25 m east of the active vessel.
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
            Assert.All(eels, c => Assert.InRange(Dist(c), 1400, 2700));

            Game.Run("vessel wildlifeCab Kerbin 0 -58", "wait 3");
            var all = XenoSpawner.Instance.Creatures.Where(c => c != null).ToList();
            Assert.NotEmpty(Of("sandSkitter"));
            Assert.All(all, c => Assert.True(c.def.LivesInBiome("deserts"), c.def.name));
            Assert.DoesNotContain(all, c => c.def.name == "acidSpire" || c.def.name == "ridgeColossus");
            Assert.All(all, c => Assert.True(Dist(c) < XenoSettings.DespawnRadius, c.name));

            Game.Run("goto 58 -80", "wait 6");
            Assert.Empty(Of("sandSkitter"));
            Assert.NotEmpty(Of("acidSpire").Concat(Of("dustHawk")));

        }

        [Fact]
        public void J6_SkittishHerdBurrowsAwayFromAKerbalFlyersTakeOffAndSwimmersSwim()
        {
            Game.Start();
            Game.Run("scene FLIGHT", "vessel wildlifeCab Kerbin 0 -58", "eva", "key F8 LeftAlt");
            DebugSpawn("Sand Skitter  [Ground, Hexapod]");
            Game.Run("wait 0.5");
            var herd = Of("sandSkitter");
            Assert.True(herd.Count >= 3);
            var before = herd.Select(Dist).ToList();
            Game.Run("wait 3");
            Assert.All(herd, c => Assert.Equal(CreatureState.Underground, c.state));
            Assert.True(herd.Select(Dist).Sum() > before.Sum() + 5, "the herd moved away underground");
            Assert.Contains(EngineHost.AllGameObjects(), g => g != null && g.GetComponent<SurfaceProp>() != null);

            // a flyer takes off and glides
            DebugSpawn("Dune Moth  [Flyer, Avian]");
            var moth = Of("duneMoth");
            Assert.NotEmpty(moth);
            double ground = moth[0].alt;
            Game.Run("wait 6");
            Assert.Contains(moth, c => c.airborne && c.alt > ground + 3);

            // at night the herd sleeps
            Game.Run("vessel wildlifeCab Kerbin 0 -58");
            DebugSpawn("Sand Skitter  [Ground, Hexapod]");
            Game.Run("warp 10800", "wait 1");
            Assert.Contains(Of("sandSkitter"), c => c.state == CreatureState.Sleep);
        }

        [Fact]
        public void J7_StalkersKnockAKerbalFlyingAndSpiresFireSporesAtTheCab()
        {
            Game.Start();
            Game.Run("scene FLIGHT", "vessel wildlifeCab Kerbin 0 -58", "eva", "key F8 LeftAlt");
            DebugSpawn("Dune Stalker  [Ground, Quadruped]");
            Game.Run("wait 0.2");
            Assert.Contains(Of("duneStalker"), c => c.state == CreatureState.Roar);
            Game.Run("wait 10");
            Assert.True(Shown("was knocked flying by the Dune Stalker"));

            // the spore warning is shown 3 times a session in all, so the pods in flight are counted instead
            Game.Run("vessel wildlifeCab Kerbin 58 -80 3");
            DebugSpawn("Acid Spire  [Ground, Serpent]");
            bool pod = false;
            for (int i = 0; i < 25 && !pod; i++)
            {
                Game.Run("wait 1");
                pod = EngineHost.AllGameObjects().Any(g => g != null && g.GetComponent<SporePod>() != null);
            }
            Assert.True(pod, "a spore pod flies at the cab");
        }

        [Fact]
        public void J8_ABlastKillsTheDragonLeavingACorpseKillScienceAndExtinction()
        {
            Game.Start();
            Game.Run("scene FLIGHT", "vessel wildlifeCab Kerbin -0.09 -42.99", "wait 3");
            var dragon = Of("roostDragon").Single();
            float science = ResearchAndDevelopment.Instance.Science;
            XenoCombat.ApplyBlast(dragon.transform.position, 5000f, FlightGlobals.ActiveVessel);
            Assert.True(dragon.health.Dead);
            Assert.Equal(1, XenoScenario.Instance.Kills["roostDragon"]);
            Assert.Equal(science + 25, ResearchAndDevelopment.Instance.Science, 3);
            Assert.True(XenoScenario.IsExtinct("roostDragon"));
            Assert.True(Shown("The roost dragon was the last of its kind."));
            Game.Run("wait 1");
            Assert.True(dragon != null, "the corpse stays");
        }

        [Fact]
        public void J9_TheDragonSpotsTheCabTakesOffAndPatrolsItsRoost()
        {
            Game.Start();
            Game.Run("scene FLIGHT", "vessel wildlifeCab Kerbin -0.09 -42.99", "wait 3");
            Assert.True(Shown("A dragon has seen you!"));
            var dragon = Of("roostDragon").Single();
            Assert.NotNull(dragon.lair);
            Game.Run("wait 10");
            Assert.True(dragon.airborne);
            Assert.True(dragon.alt > dragon.GroundGap + 50 || dragon.GroundGap > 50);
        }

        [Fact]
        public void J10_SpireTreesLaunchTheirMitesAndGrubsTurnIntoMoths()
        {
            Game.Start();
            Game.Run("scene FLIGHT", "vessel wildlifeCab Kerbin -0.09 -42.99", "wait 3");
            for (int i = 0; i < 10 && Of("spireTree").Count == 0; i++) Game.Run("wait 1");
            Assert.NotEmpty(Of("spireTree"));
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
            Assert.Contains(Of("sandSkitter"), c => c.homeRadius > 0);
            System.Func<XenoFeature, float> jet = f => f.GetComponentsInChildren<ParticleSystem>(true)
                .Where(p => p.gameObject.name != "steam").Select(p => p.emission.rateOverTime.constant).DefaultIfEmpty(0).Max();
            bool erupted = false;
            for (int i = 0; i < 20 && !erupted; i++) { Game.Run("wait 1"); erupted = geysers.Any(f => jet(f) > 0); }
            Assert.True(erupted);

            Game.Run("goto -0.09 -42.99", "wait 2");
            var fumarole = FeatureField.Active.Values.First(f => f != null && f.def.name == "ashFumarole");
            var steam = fumarole.GetComponentsInChildren<ParticleSystem>(true).First(p => p.gameObject.name == "steam");
            Assert.True(steam.emission.rateOverTime.constant > 0);
        }

        [Fact]
        public void J13_AKerbalInTheSeaDivesWhileTheKeyIsHeldAndRisesAgain()
        {
            Game.Start();
            Game.Run("scene FLIGHT", "vessel wildlifeCab Kerbin 0 -77", "eva", "wait 2");
            Vessel k = FlightGlobals.ActiveVessel;
            Assert.True(k.isEVA && k.altitude < 1);
            Game.Run("hold LeftControl", "wait 4", "hold LeftControl off");
            double deep = k.altitude;
            Assert.True(deep < -3, "dived to " + deep);
            Game.Run("hold LeftShift", "wait 6", "hold LeftShift off");
            Assert.True(k.altitude > deep + 3, "rose to " + k.altitude);
        }
    }
}
