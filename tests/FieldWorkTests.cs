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

        [Fact]
        public void TheDartPistolReloadsFromADartPackInTheKerbalsInventory()
        {
            Game.Start();
            Game.Run(OnTheMun);
            ModuleInventoryPart inv = XenoTrade.Inventory(FlightGlobals.ActiveVessel.rootPart);
            XenoTrade.Add(inv, XenoDartPacks.PartName, 1);
            Game.Run("wait 1", "event ModuleXenoFieldKit ReloadPistol");
            Assert.Equal("12 darts", FlightGlobals.ActiveVessel.rootPart.FindModuleImplementing<ModuleXenoFieldKit>().pistolStatus);
            Assert.Equal(0, XenoTrade.Count(inv, XenoDartPacks.PartName));
        }

        [Fact]
        public void SpecimensStarveInAUnitWithoutPower()
        {
            Game.Start();
            Game.Run("scene FLIGHT", "vessel xenoContainmentUnit Mun 0 0.001", "vessel xenoFieldPod Mun 0 0", "eva");
            Spawn("Dust Hopper  [Ground, Quadruped]");
            Game.Run("event ModuleXenoFieldKit CaptureSpecimen", "wait 21");
            Assert.False(Assert.Single(Unit().specimens).alive);
        }

        [Fact]
        public void SpecimensLeftUnattendedTooLongDieExceptFrozenOnes()
        {
            Game.Start();
            Game.Run("scene FLIGHT", "vessel xenoFieldPod,xenoContainmentUnit,xenoCryoPod Mun 0 0", "eva");
            Spawn("Dust Hopper  [Ground, Quadruped]");
            Game.Run("event ModuleXenoFieldKit CaptureSpecimen", "wait 1", "event ModuleXenoContainment Transfer Specimens");
            Spawn("Dust Hopper  [Ground, Quadruped]");
            Game.Run("event ModuleXenoFieldKit CaptureSpecimen", "scene SPACECENTER", "warp 240000", "scene FLIGHT");
            var units = FlightGlobals.VesselsLoaded.SelectMany(v => v.FindPartModulesImplementing<ModuleXenoContainment>()).ToList();
            Assert.False(Assert.Single(units.Single(u => !u.cryo).specimens).alive);
            Assert.True(Assert.Single(units.Single(u => u.cryo).specimens).alive);
        }

        [Fact]
        public void ReleasedSpecimensReturnToTheWorldAndTheAquaTankFillsAtSea()
        {
            Game.Start();
            Game.Run(OnTheMun);
            Spawn("Dust Hopper  [Ground, Quadruped]");
            Game.Run("event ModuleXenoFieldKit CaptureSpecimen");
            Assert.DoesNotContain(XenoSpawner.Instance.Creatures, c => c != null);
            Game.Run("event ModuleXenoContainment Release Specimens");
            Assert.Empty(Unit().specimens);
            Assert.Equal("dustHopper", XenoSpawner.Instance.Creatures.Single(c => c != null).def.name);
            Game.Run("vessel xenoAquaTank Laythe 0 0 0", "wait 2", "event ModuleXenoContainment Fill Tank");
            PartResource water = FlightGlobals.ActiveVessel.rootPart.Resources["HabitatWater"];
            Assert.Equal(water.maxAmount, water.amount);
        }

        [Fact]
        public void RecoveringAVesselWithALiveSpecimenCreditsItsScience()
        {
            Game.Start();
            Game.Run(OnTheMun);
            Spawn("Dust Hopper  [Ground, Quadruped]");
            Game.Run("event ModuleXenoFieldKit CaptureSpecimen", "recover");
            float before = ResearchAndDevelopment.Instance.Science;
            Game.Run("recover");
            Assert.Equal(before + 10 * 3 * 0.6f, ResearchAndDevelopment.Instance.Science, 3);
        }
    }
}
