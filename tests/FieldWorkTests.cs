using System.Linq;
using Xunit;

namespace Daltarex.Tests
{
    // EVA field work (issue 6, J14-J22, J24), on the Mun, where only the creatures spawned here live.
    public class FieldWorkTests
    {
        static readonly string[] OnTheMun = { "scene FLIGHT", "vessel xenoFieldPod,xenoContainmentUnit Mun 0 0", "eva" };

        static void Spawn(string button) => Game.Run("key F8 LeftAlt", "click " + button, "key F8 LeftAlt", "wait 1");
        static ModuleXenoContainment Unit() =>
            FlightGlobals.VesselsLoaded.SelectMany(v => v.FindPartModulesImplementing<ModuleXenoContainment>()).First();

        [Fact]
        public void ObservingALifeformRecordsItAndEarnsScience()
        {
            Game.Start();
            Game.Run(OnTheMun);
            Spawn("Dust Hopper  [Ground, Quadruped]");
            Game.Run("event ModuleXenoFieldKit ObserveLifeform");
            Assert.Equal("Jebediah Kerman", XenoScenario.Instance.Species["dustHopper"].discoveredBy);
            Assert.True(ResearchAndDevelopment.Instance.Science > 0);
            Game.Run("wait 1", "key O");
            Assert.Equal(2, XenoScenario.Instance.Species["dustHopper"].observations);
            Assert.Contains("[Screen] Observed: Dust Hopper", GameHost.Shown);
        }

        [Fact]
        public void CapturingByHandPutsTheCreatureInTheUnitNearby()
        {
            Game.Start();
            Game.Run(OnTheMun);
            Spawn("Dust Hopper  [Ground, Quadruped]");
            Game.Run("event ModuleXenoFieldKit CaptureSpecimen");
            Assert.Equal("dustHopper", Assert.Single(Unit().specimens).species);
            Assert.DoesNotContain(XenoSpawner.Instance.Creatures, c => c != null && c.def.name == "dustHopper");
            Assert.Contains("dustHopper", XenoScenario.Instance.RecordFor("Jebediah Kerman").captured);
        }

        [Fact]
        public void TheDartPistolSedatesAndADangerousCreatureIsOnlyCaughtSedated()
        {
            Game.Start();
            Game.Run(OnTheMun);
            Spawn("Crater Stalker  [Ground, Quadruped]");
            Game.Run("event ModuleXenoFieldKit CaptureSpecimen");
            Assert.Empty(Unit().specimens);
            CreatureController stalker = XenoSpawner.Instance.Creatures.Single();
            for (int i = 0; i < 4 && !stalker.Sedated; i++) Game.Run("event ModuleXenoFieldKit FirePistol", "wait 3");
            Assert.True(stalker.Sedated);
            Game.Run("event ModuleXenoFieldKit CaptureSpecimen");
            Assert.Equal("craterStalker", Assert.Single(Unit().specimens).species);
        }
    }
}
