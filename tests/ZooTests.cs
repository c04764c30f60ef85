/*
 * Tests the zoo scenario by scripting input through Game.Run: keypresses and clicks drive the zoo
 * window and the debug window, warps advance the game clock, and EVA events catch and hand over
 * specimens. Results are read from ZooScenario's fields, from the last drawn window text, from
 * shown messages and from the saved GAME node. OpenSandbox and Catch both toggle the debug window
 * on and then off with F8 and Left Alt around their clicks, and most tests that open the zoo
 * window end with Close. Day lengths follow the files' own figures, 21600 seconds to a day.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Daltarex.Tests
{
    // The Xenozoo (issue 9, J47-J50 and J23). The zoo stands about 2.8 km south-west of the space centre, by the sea.
    public class ZooTests
    {
        // A field pod parked on the ground 200 m north-east of the zoo's centre, within its 450 m hand-over range.
        static readonly string[] ByTheZoo = { "scene FLIGHT", "vessel xenoFieldPod,xenoContainmentUnit Kerbin -0.2150 -74.7618", "eva" };

        /// <summary>
        /// Only the text of the latest GUI pass is kept, so a check of the window must follow the
        /// click that redraws it.
        /// </summary>
        static string Window => GUIHost.LastPassText;
        static ZooScenario Zoo => ZooScenario.Instance;
        /// <summary>
        /// FirstOrDefault yields null when no object has the name, which the grounds test uses to
        /// show a building is absent.
        /// </summary>
        static GameObject Find(string name) => EngineHost.AllGameObjects().FirstOrDefault(g => g.name == name);

        // The zoo window's Sandbox tab shows while the debug window's "Verbose logging" is on.
        static void OpenSandbox()
        {
            // The first keypress opens the debug window so its text can be read.
            Game.Run("key F8 LeftAlt");
            // The option is clicked only when the window shows it off, since a click would
            // otherwise turn it off.
            if (Window.Contains("[Verbose logging] (off)")) Game.Run("click Verbose logging");
            // The same keys close the debug window; picking the plateau then opens the zoo window,
            // where the Sandbox tab is clicked.
            Game.Run("key F8 LeftAlt", "pick plateau", "click Sandbox");
        }

        static void Close() => Game.Run("click x");

        static void Catch(string button) =>
            Game.Run("key F8 LeftAlt", "click " + button, "key F8 LeftAlt", "wait 1", "event ModuleXenoFieldKit CaptureSpecimen");

        static ConfigNode SavedZoo()
        {
            // Saving writes the game under the name zootest, which the first test then loads back.
            string path = GameHost.Save("zootest");
            ConfigNode game = ConfigNode.Load(path).GetNode("GAME");
            // First throws when no scenario node has that name.
            return game.GetNodes("SCENARIO").First(n => n.GetValue("name") == "ZooScenario");
        }

        // ---- J47: the zoo runs on the game clock

        [Fact]
        public void DaysAtTheZooPayTicketsAndUpkeepRaiseReputationAndKeepersAndAreSaved()
        {
            Game.Start();
            OpenSandbox();
            // The Tuft Buck is added twice, giving a pair in the meadow before a keeper is
            // appointed.
            Game.Run("type Tuft", "click Add", "click Add", "click Keepers", "click Appoint");
            double funds = Funding.Instance.Funds, tickets = Zoo.ticketsTotal, upkeep = Zoo.upkeepTotal;
            // 21600 seconds is one day, enough for one daily report.
            Game.Run("warp 21600");
            Assert.Contains(GameHost.Shown, l => l.StartsWith("[Screen] Xenozoo: ") && l.Contains("visitors yesterday"));
            Assert.True(Zoo.visitorsPerDay > 0);
            // the day's tickets come in and its upkeep goes out
            Assert.True(Zoo.ticketsTotal > tickets && Zoo.upkeepTotal > upkeep);
            // The change in funds must equal the new tickets minus the new upkeep, to three
            // decimal places.
            Assert.Equal(funds + Zoo.ticketsTotal - tickets - (Zoo.upkeepTotal - upkeep), Funding.Instance.Funds, 3);
            Assert.True(Reputation.CurrentRep > 0);
            // 345600 divided by 21600 gives the 16 days.
            Game.Run("warp 345600");   // 16 days of service: the keeper's first experience tier
            ProtoCrewMember bob = HighLogic.CurrentGame.CrewRoster["Bob Kerman"];
            Assert.True(bob.careerLog.HasEntry("XenoZookeeper1"));
            int herd = Zoo.Residents.Count;   // two, or more if a fawn was born meanwhile
            ConfigNode saved = SavedZoo();
            Assert.Equal(herd, saved.GetNodes("RESIDENT").Count(r => r.GetValue("enclosure") == "meadow"));
            Assert.Equal("Bob Kerman", saved.GetValue("keeper"));
            // In the save the keeper's name is written with an underscore for the space, and the
            // days are parsed with the invariant culture so the decimal point reads the same
            // everywhere.
            Assert.True(double.Parse(saved.GetNode("KEEPER_SERVICE").GetValue("Bob_Kerman"), System.Globalization.CultureInfo.InvariantCulture) >= 16);
            // Loading the save made by SavedZoo checks that the residents and keepers come back
            // from it.
            Game.Run("load zootest");
            Assert.Equal(herd, Zoo.Residents.Count(r => r.enclosure == "meadow"));
            Assert.Contains("Bob Kerman", Zoo.Keepers);
            Close();
        }

        [Fact]
        public void AHerdBreedsAndItsYoungGrowUp()
        {
            Game.Start();
            OpenSandbox();
            Game.Run("type Tuft", "click Add", "click Add");
            // Four ticks of 2592000 seconds make 480 days in all.
            for (int i = 0; i < 4; i++) Game.Run("warp 2592000");   // 120 days a tick: a birth is all but certain
            Assert.True(Zoo.Born["tuftBuck"] > 0);
            Assert.Contains(Zoo.Residents, r => r.origin == "Born at the Xenozoo" && r.species == "tuftBuck");
            Assert.Contains(GameHost.Shown, l => l.Contains("a young Tuft Buck Fawn has grown into a Tuft Buck"));
            Close();
        }

        [Fact]
        public void AStudyPaysScienceRaisesTheResearchTierAndThenWaitsTenDays()
        {
            Game.Start();
            OpenSandbox();
            Game.Run("type Tuft", "click Add", "click Enclosures", "click Study");
            Assert.True(ResearchAndDevelopment.Instance.Science > 0);
            // One study lifts the species to research tier 1.
            Assert.Equal(1, ZooScenario.Tier(XenoDatabase.Lifeforms["tuftBuck"]));
            Assert.Contains("[Studied] (disabled)", Window);
            // 216000 seconds is ten days, after which the Study button shows again.
            Game.Run("warp 216000", "wait 0.1");
            Assert.Contains("[Study]", Window);
            Close();
        }

        // ---- J48: recovered specimens enter the zoo

        [Fact]
        public void RecoveringAPodWithLiveSpecimensDeliversThemToTheZoo()
        {
            Game.Start();
            Game.Run(ByTheZoo);
            Catch("Tuft Buck  [Ground, Quadruped]");
            Game.Run("recover", "recover");
            ZooResident buck = Assert.Single(Zoo.Residents);
            // The catcher recorded is the kerbal who was on EVA.
            Assert.Equal(("tuftBuck", "meadow", "Jebediah Kerman"), (buck.species, buck.enclosure, buck.caughtBy));
            // The whole message is matched, blank segments between the slashes included.
            Assert.Contains("[Message] Live specimens delivered to the Xenozoo: The Tuft Buck moves into the Strider Meadow. /  / (Recovery science is paid as usual.)", GameHost.Shown);
        }

        [Fact]
        public void SpecimensLeftWithoutLifeSupportTooLongDieBeforeTheyReachTheZoo()
        {
            Game.Start();
            Game.Run(ByTheZoo);
            Catch("Tuft Buck  [Ground, Quadruped]");
            // 237600 divided by 21600 is the 11 days.
            Game.Run("recover", "scene SPACECENTER", "warp 237600", "scene FLIGHT", "recover");   // 11 days away, 10 in reserve
            Assert.Contains(GameHost.Shown, l => l.Contains("the life-support reserves ran out 10 days into the trip"));
            Assert.Empty(Zoo.Residents);
        }

        [Fact]
        public void WithoutAFittingEnclosureASpecimenWaitsInQuarantineUntilTheUpgradeOpensOne()
        {
            Game.Start();
            Game.Run(ByTheZoo);
            Catch("Hedge Stoat  [Ground, Quadruped]");
            Game.Run("recover", "recover");
            // A stoat fits no enclosure at level 1, so it waits in quarantine.
            Assert.True(Assert.Single(Zoo.Residents).InQuarantine);
            // The upgrade is bought from the space centre, where picking the plateau opens the zoo
            // window.
            Game.Run("scene SPACECENTER", "pick plateau", "click Upgrade (20,000 funds)");
            Assert.Equal(2, Zoo.level);
            // After the upgrade the quarantined stoat is placed in the hedgerow.
            Assert.Equal("hedgerow", Zoo.Residents[0].enclosure);
            Close();
        }

        // ---- J23: "Transfer to Xenozoo" near the zoo

        [Fact]
        public void TransferToXenozooHandsTheSpecimenOverForScience()
        {
            Game.Start();
            Game.Run(ByTheZoo);
            Catch("Tuft Buck  [Ground, Quadruped]");
            // The transfer is fired straight from the containment unit, without recovering the
            // pod.
            Game.Run("wait 2", "event ModuleXenoContainment Transfer to Xenozoo");
            Assert.Equal("meadow", Assert.Single(Zoo.Residents).enclosure);
            ModuleXenoContainment unit = FlightGlobals.VesselsLoaded.SelectMany(v => v.FindPartModulesImplementing<ModuleXenoContainment>()).First();
            Assert.Empty(unit.specimens);
            Assert.True(ResearchAndDevelopment.Instance.Science >= 24);   // first exhibit 15, the specimen 9
        }

        [Fact]
        public void FarFromTheZooTheTransferIsNotOffered()
        {
            Game.Start();
            // Longitude -74.50 lies well outside the 450 m hand-over range of the zoo.
            Game.Run("scene FLIGHT", "vessel xenoFieldPod,xenoContainmentUnit Kerbin -0.0972 -74.50", "eva");
            Catch("Tuft Buck  [Ground, Quadruped]");
            // The event is fired anyway, to show it has no effect here.
            Game.Run("wait 2", "event ModuleXenoContainment Transfer to Xenozoo");
            ModuleXenoContainment unit = FlightGlobals.VesselsLoaded.SelectMany(v => v.FindPartModulesImplementing<ModuleXenoContainment>()).First();
            // The event is present but inactive, and the specimen stays in the unit.
            Assert.False(unit.Events["TransferToZoo"].active);
            Assert.Single(unit.specimens);
            Assert.Empty(Zoo.Residents);
        }

        // ---- J49: the grounds at the space centre and in flight

        [Fact]
        public void TheGroundsStandAtTheSpaceCentreAndTheResidentsLiveInTheirPensInFlight()
        {
            Game.Start();
            foreach (string n in new[] { "plateau", "enc_meadow", "enc_flight", "lot_hedgerow", "bld_gate", "visitors", "wayfinding" })
                Assert.NotNull(Find(n));
            // The aquarium is only built at level 2, as the upgrade test shows.
            Assert.Null(Find("bld_aquarium"));
            OpenSandbox();
            // Two Dune Traders are added, and the window is closed before flight.
            Game.Run("type Dune Trader", "click Add", "click Add", "click x");
            Assert.NotNull(Find("holo_meadow").GetComponentInChildren<ZooHolo>());   // the meadow's sign shows its animal
            Game.Run(ByTheZoo);
            Game.Run("wait 3");
            var penned = XenoSpawner.Instance.Creatures.Where(c => c != null && c.zooPen != null).ToList();
            Assert.Equal(2, penned.Count);
            // Each penned creature must stand inside its pen, allowing 0.5 of margin.
            Assert.All(penned, c => Assert.True(c.zooPen.ContainsWorld(c.transform.position, 0.5)));
            Close();
        }

        [Fact]
        public void AFeedingShowReleasesPreyForThePredatorToCatch()
        {
            Game.Start();
            // The upgrade is bought first, because the stoat needs the level-2 hedgerow.
            Game.Run("pick plateau", "click Upgrade (20,000 funds)");
            OpenSandbox();
            // Three bucks go to the meadow, then after paging forward twice a stoat is added.
            Game.Run("type Tuft", "click Add", "click Add", "click Add", "click >", "click >", "type Hedge", "click Add", "click Enclosures");
            Game.Run(ByTheZoo);
            Game.Run("wait 3", "click Feeding show");
            Assert.Contains("[Screen] Feeding time: a Tuft Buck is released into the Hedgerow Cage. The Hedge Stoat has noticed.", GameHost.Shown);
            // One of the three bucks was released as prey, so two remain in the meadow.
            Assert.Equal(2, Zoo.In("meadow").Count());
            // The kill is polled for up to 20 waits of 5 seconds, 100 game seconds in all.
            for (int i = 0; i < 20 && Zoo.feedingShows == 0; i++) Game.Run("wait 5");
            Assert.Equal(1, Zoo.feedingShows);
            Assert.Contains("[Screen] The Hedge Stoat makes its kill.", GameHost.Shown);
            Close();
        }

        [Fact]
        public void NightLightsComeOnAfterDark()
        {
            Game.Start();
            // Inactive children are included, since the lights may be switched off by disabling
            // them.
            var lights = Find("nightLights").GetComponentsInChildren<Light>(true);
            Assert.NotEmpty(lights);
            // In daylight all night lights stay off after nine seconds.
            Game.Run("wait 9");
            Assert.All(lights, l => Assert.False(l.enabled));
            Game.Run("warp 10800", "wait 9");   // half a day later the sun is down
            Assert.All(lights, l => Assert.True(l.enabled));
        }

        [Fact]
        public void TheSeaPenTunnelKeepsAKerbalDry()
        {
            Game.Start();
            Game.Run("pick plateau", "click Upgrade (20,000 funds)", "click x");
            ZooFacility zoo = ZooFacility.Instance;
            ZooSite site = zoo.site;
            // The point of the ring tube round the sea pen farthest from the zoo's centre.
            Vector3 p = zoo.tubes[1].path.OrderBy(q => new Vector2(q.x, q.z).magnitude).Last();
            // The local point is turned into latitude and longitude around the site, and its
            // height is added to the site's altitude.
            site.FromLocal(p.x, p.z, out double lat, out double lon);
            double alt = site.alt + p.y;
            Geo.Offset(site.body, ref lat, ref lon, 0, -2);   // the pod 2 m west, the kerbal steps out 2 m east
            Game.Run("scene FLIGHT");
            // The invariant culture keeps the numbers written with a decimal point, as the command
            // parser reads them.
            Game.Run(string.Format(System.Globalization.CultureInfo.InvariantCulture, "vessel xenoFieldPod,xenoContainmentUnit Kerbin {0} {1} {2}", lat, lon, alt));
            Game.Run("eva", "wait 3");
            Vessel kerbal = FlightGlobals.ActiveVessel;
            Assert.True(kerbal.altitude < -2);   // it does not float up out of the tube
            // Being inside the tunnel is what turns buoyancy off for the kerbal.
            Assert.True(ZooFacility.InTunnel(kerbal.rootPart));
            Assert.False(kerbal.rootPart.partBuoyancy.enabled);
        }

        // ---- J50: the zoo window

        [Fact]
        public void ClickingTheZooOpensItsWindowAndItsUpgradeBuildsTheNextLevel()
        {
            Game.Start();
            Game.Run("pick plateau");
            Assert.Contains("== Kerbin Xenobiological Park ==", Window);
            Assert.Contains("Level 1: Field Station", Window);
            Game.Run("click Upgrade (20,000 funds)");
            // The upgrade costs 20,000, so 5,000 left means the game started with 25,000 funds.
            Assert.Equal(5000, Funding.Instance.Funds, 3);
            Assert.Contains("Level 2: Xenobiological Park", Window);
            Assert.NotNull(Find("bld_aquarium"));
            Assert.NotNull(Find("enc_hedgerow"));
            Assert.NotNull(Find("seaPen"));
            // The new level is saved at once.
            Assert.Equal("2", SavedZoo().GetValue("level"));
            Close();
        }

        [Fact]
        public void TheUpgradeWaitsForFunds()
        {
            Game.Start();
            // Taking 10,000 from the starting funds leaves less than the 20,000 the upgrade costs.
            Funding.Instance.AddFunds(-10000, TransactionReasons.None);
            Game.Run("pick plateau", "click Upgrade (20,000 funds)");
            // The button is drawn disabled, so the click changes nothing and the level stays at 1.
            Assert.Contains("[Upgrade (20,000 funds)] (disabled)", Window);
            Assert.Contains("Not enough funds.", Window);
            Assert.Equal(1, Zoo.level);
            Close();
        }
    }
}
