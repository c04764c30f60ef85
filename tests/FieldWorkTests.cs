/*
 * Drives the game with text commands passed to Game.Run, then checks the resulting state
 * (XenoScenario records, XenoSpawner creatures, containment units, inventories, lair records) and
 * the messages GameHost kept. Each test calls Game.Start first and then builds its scene in order:
 * switch to flight, place a vessel on a body at the given coordinates, then go on EVA, since later
 * commands act on the active vessel. Spawn and Unit are shared helpers. Because Unit returns only
 * the first containment module found, the test with two units picks them by their cryo flag
 * instead.
 */
using System.Linq;
using Xunit;

namespace Daltarex.Tests
{
    // EVA field work (issue 6, J14-J22, J24), on the Mun, where only the creatures spawned here live.
    public class FieldWorkTests
    {
        /// <summary>
        /// The order matters: the vessel needs the flight scene, and eva starts from the vessel
        /// just placed. Here the pod and the containment unit share one vessel, unlike the layouts
        /// some tests build for themselves.
        /// </summary>
        static readonly string[] OnTheMun = { "scene FLIGHT", "vessel xenoFieldPod,xenoContainmentUnit Mun 0 0", "eva" };

        /// <summary>
        /// Toggles the window with F8 and LeftAlt, clicks the named entry, toggles the window again
        /// and then waits one second, so the creature exists before the next command.
        /// </summary>
        static void Spawn(string button) => Game.Run("key F8 LeftAlt", "click " + button, "key F8 LeftAlt", "wait 1");
        /// <summary>
        /// First throws when no loaded vessel carries a containment module. With more than one unit
        /// loaded, it returns whichever unit is found first.
        /// </summary>
        static ModuleXenoContainment Unit() =>
            FlightGlobals.VesselsLoaded.SelectMany(v => v.FindPartModulesImplementing<ModuleXenoContainment>()).First();

        [Fact]
        public void ObservingALifeformRecordsItAndEarnsScience()
        {
            Game.Start();
            Game.Run(OnTheMun);
            Spawn("Dust Hopper  [Ground, Quadruped]");
            Game.Run("event ModuleXenoFieldKit ObserveLifeform");
            // eva without a name puts out the default kerbal, and the discovery is credited to
            // that kerbal.
            Assert.Equal("Jebediah Kerman", XenoScenario.Instance.Species["dustHopper"].discoveredBy);
            Assert.True(ResearchAndDevelopment.Instance.Science > 0);
            // After a short wait, key O observes the same species a second time, which gives the
            // count of 2.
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
            // Assert.Single fails unless the unit holds exactly one specimen, and it returns that
            // specimen for the species check.
            Assert.Equal("dustHopper", Assert.Single(Unit().specimens).species);
            // The spawner's list may hold null slots, so only non-null entries are tested for the
            // species.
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
            // The first hand capture of this species must fail and leave the unit empty.
            Assert.Empty(Unit().specimens);
            CreatureController stalker = XenoSpawner.Instance.Creatures.Single();
            // Fires at most four darts, three seconds apart, and stops as soon as the creature is
            // sedated. The assert after the loop fails if four darts were not enough.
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
            // The inventory is fetched before the stow, from the active vessel's root part, which
            // is also the part carrying the field kit.
            ModuleInventoryPart inv = XenoTrade.Inventory(FlightGlobals.ActiveVessel.rootPart);
            Game.Run("stow xenoDartPack", "wait 1", "event ModuleXenoFieldKit ReloadPistol");
            Assert.Equal("12 darts", FlightGlobals.ActiveVessel.rootPart.FindModuleImplementing<ModuleXenoFieldKit>().pistolStatus);
            // The reload uses up the pack, so none is left in that inventory.
            Assert.Equal(0, XenoTrade.Count(inv, XenoDartPacks.PartName));
        }

        [Fact]
        public void SpecimensStarveInAUnitWithoutPower()
        {
            Game.Start();
            // The unit is placed on a vessel of its own, just off the pod's spot, instead of
            // sharing the pod's vessel as in OnTheMun.
            Game.Run("scene FLIGHT", "vessel xenoContainmentUnit Mun 0 0.001", "vessel xenoFieldPod Mun 0 0", "eva");
            Spawn("Dust Hopper  [Ground, Quadruped]");
            Game.Run("event ModuleXenoFieldKit CaptureSpecimen", "wait 21");
            // The dead specimen is expected to stay in the unit with alive false rather than be
            // removed.
            Assert.False(Assert.Single(Unit().specimens).alive);
        }

        [Fact]
        public void SpecimensLeftUnattendedTooLongDieExceptFrozenOnes()
        {
            Game.Start();
            Game.Run("scene FLIGHT", "vessel xenoFieldPod,xenoContainmentUnit,xenoCryoPod Mun 0 0", "eva");
            Spawn("Dust Hopper  [Ground, Quadruped]");
            // The first specimen is moved with Transfer Specimens before the second capture. At
            // the end, the cryo unit must hold one live specimen and the other unit one dead
            // specimen.
            Game.Run("event ModuleXenoFieldKit CaptureSpecimen", "wait 1", "event ModuleXenoContainment Transfer Specimens");
            Spawn("Dust Hopper  [Ground, Quadruped]");
            // Switching to the space centre, warping by 240000 and returning to flight lets that
            // time pass while the vessels are out of the flight scene.
            Game.Run("event ModuleXenoFieldKit CaptureSpecimen", "scene SPACECENTER", "warp 240000", "scene FLIGHT");
            // Two units are loaded here, so Unit() could not tell them apart. They are picked by
            // their cryo flag, and each Single fails unless that flag matches exactly one unit.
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
            // The spawner may keep null slots, so only a non-null entry counts as a creature still
            // in the world.
            Assert.DoesNotContain(XenoSpawner.Instance.Creatures, c => c != null);
            Game.Run("event ModuleXenoContainment Release Specimens");
            Assert.Empty(Unit().specimens);
            Assert.Equal("dustHopper", XenoSpawner.Instance.Creatures.Single(c => c != null).def.name);
            // The tank is then placed as a new vessel on Laythe, and HabitatWater is read from the
            // active vessel's root part. That vessel must therefore be the tank just placed, and
            // Fill Tank must leave it full.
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
            // Science is read between the two recover commands, so only the second one is
            // measured. It must add 10 * 3 * 0.6 = 18, compared to three decimal places.
            float before = ResearchAndDevelopment.Instance.Science;
            Game.Run("recover");
            Assert.Equal(before + 10 * 3 * 0.6f, ResearchAndDevelopment.Instance.Science, 3);
        }

        [Fact]
        public void AScientistStudiesAFossilOutcropOverTime()
        {
            Game.Start();
            // A named kerbal goes out here instead of the default one, since the next test shows
            // that the study needs the Scientist trait. The clicked entry brings up the outcrop,
            // and the kerbal is moved before the study starts.
            Game.Run("scene FLIGHT", "vessel xenoFieldPod Mun 0 0", "eva Bob Kerman", "key F8 LeftAlt", "click Fossil: Regolith Shell Bed",
                "key F8 LeftAlt", "move 0 5", "wait 1", "event ModuleXenoFieldKit Study Fossil", "wait 5");
            // Five seconds in, the study is not yet recorded. Six more seconds (eleven in all)
            // finish it, so the study takes more than five seconds and at most eleven.
            Assert.False(XenoScenario.Instance.Fossils.ContainsKey("munShellBed"));
            Game.Run("wait 6");
            Assert.Equal("Bob Kerman", XenoScenario.Instance.Fossils["munShellBed"].studiedBy);
            Assert.True(ResearchAndDevelopment.Instance.Science > 0);
        }

        [Fact]
        public void OnlyTheRequiredTraitMayStudyAFossil()
        {
            Game.Start();
            Game.Run(OnTheMun);
            Game.Run("key F8 LeftAlt", "click Fossil: Regolith Shell Bed", "key F8 LeftAlt", "move 0 5", "wait 1",
                "event ModuleXenoFieldKit Study Fossil", "wait 11");
            Assert.Contains("[Screen] Only a Scientist can interpret these fossils.", GameHost.Shown);
            Assert.Empty(XenoScenario.Instance.Fossils);
        }

        [Fact]
        public void SurveyingALairFromInsideRecordsItAndEarnsScience()
        {
            Game.Start();
            // At these coordinates on Laythe the pod, and so the kerbal, stands inside the wyrmDen
            // lair. The two-second wait comes before the survey event.
            Game.Run("scene FLIGHT", "vessel xenoFieldPod Laythe -9.9999 30", "eva", "wait 2", "event ModuleXenoFieldKit Survey Lair");
            Assert.Equal("Jebediah Kerman", LairManager.Site(XenoDatabase.Lairs["wyrmDen"]).surveyedBy);
            // OnScreen returns a single string, and splitting it on newlines makes the assert
            // match a whole message line.
            Assert.Contains("[Message] Lair surveyed: Wyrm Den", GameHost.OnScreen().Split('\n'));
            Assert.True(ResearchAndDevelopment.Instance.Science > 0);
        }

        [Fact]
        public void TakingFromTheHoardFillsThePocketsSavesTheLootAndWakesTheWyrm()
        {
            Game.Start();
            Game.Run("scene FLIGHT", "vessel xenoFieldPod Laythe -9.9999 30", "eva", "wait 2", "event ModuleXenoFieldKit TakeFromHoard");
            // The den is looked up as the nearest loaded lair within 900 of the kerbal's vessel.
            LairInstance den = LairManager.Instance.NearestLoaded(FlightGlobals.ActiveVessel, 900);
            ModuleInventoryPart inv = XenoTrade.Inventory(FlightGlobals.ActiveVessel.rootPart);
            LairRecord rec = LairManager.Site(den.def);
            // The amount of gold taken may be anywhere from 3 to 5. Whatever the amount, the
            // record must match what the inventory holds, for silver as well.
            Assert.InRange(XenoTrade.Count(inv, "xenoWyrmGold"), 3, 5);
            Assert.Equal(XenoTrade.Count(inv, "xenoWyrmGold"), rec.goldTaken);
            Assert.Equal(XenoTrade.Count(inv, "xenoWyrmSilver"), rec.silverTaken);
            Assert.True(den.resident.Provoked);
            Game.Run("save fieldwork-hoard");
            // The save is read back as text: the first trimmed line starting with goldTaken is
            // split on '=', and its value must equal the record, so the count survives saving.
            Assert.Equal(rec.goldTaken.ToString(), System.IO.File.ReadAllText(System.IO.Path.Combine(Player.Root(), "saves", "fieldwork-hoard.sfs"))
                .Split('\n').Select(l => l.Trim()).First(l => l.StartsWith("goldTaken")).Split('=')[1].Trim());
        }

        [Fact]
        public void AKerbalRidesASleepingMountAndStowsGoodsInItsSaddlebags()
        {
            Game.Start();
            Game.Run(OnTheMun);
            // Spawns the mount creature and puts it to sleep from the same window, then moves the
            // kerbal by 0 21 and presses Y to mount.
            Game.Run("key F8 LeftAlt", "click Regolith Loper  [Ground, Quadruped]", "click Put all to sleep", "key F8 LeftAlt", "move 0 21", "wait 1", "key Y");
            CreatureController loper = MountController.Instance.Mount;
            Assert.Equal("regolithLoper", loper.def.name);
            Vector3d from = loper.WorldPos;
            Game.Run("hold W", "wait 3", "hold W off");
            // Holding W for three seconds must carry the mount more than 4 from where it stood.
            Assert.True((loper.WorldPos - from).magnitude > 4, "rode on");
            // After T, a one-second wait and Y, the kerbal must no longer be on a mount.
            Game.Run("key T", "wait 1", "key Y");
            Assert.Null(MountController.Instance.Mount);
            ModuleInventoryPart inv = XenoTrade.Inventory(FlightGlobals.ActiveVessel.rootPart);
            // Stows 4 gold in the kerbal's inventory. Stow all in the Bags window must then move
            // all of it into the saddlebags, and Take all must bring all four back.
            Game.Run("stow xenoWyrmGold 4", "wait 1", "event ModuleXenoSettlement Bags", "click Stow all");
            Assert.Equal(0, XenoTrade.Count(inv, "xenoWyrmGold"));
            Assert.Equal(4, Saddlebags.Contents(FlightGlobals.ActiveVessel)["xenoWyrmGold"]);
            Game.Run("click Take all");
            Assert.Equal(4, XenoTrade.Count(inv, "xenoWyrmGold"));
        }
    }
}
