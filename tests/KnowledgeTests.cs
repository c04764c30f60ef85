/*
 * Checks per-save knowledge, the Field Guide, the debug window and hives by landing a kerbal on
 * the Mun and driving the game with Player command lines through Game.Run. Each test calls
 * Game.Start first, which resets the mod's static state, so nothing carries over between tests.
 * Small helpers land the kerbal, blast a point, count drones and kill the queen. The assertions
 * then read the scenario, the hive field, the spawner and the shown messages.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Daltarex.Tests
{
    // Per-save knowledge (J2), the Field Guide (J3), the debug window (J4) and hives (J12), on the Mun data of
    // GameData/Daltarex/Knowledge: the landing spot (Mun 0, -30) lies 800 m from a hive of the Midlands.
    public class KnowledgeTests
    {
        /// <summary>
        /// Key of the Midlands hive under test, used both in HiveField.Active and in the scenario's
        /// hit point and destroyed-hive records.
        /// </summary>
        const string Hive = "munHive@Mun:0:-35:0";
        const string AtHive = "goto 0.1754 -29.8477";
        const string SpawnQueen = "click Hive Queen  [Ground, Blob]";

        /// <summary>
        /// Puts a kerbal on EVA at Mun 0, -30, enters flight and waits two seconds, so the resident
        /// drones are present before the caller's own lines run.
        /// </summary>
        static void Land(params string[] then)
        {
            Game.Run("vessel kerbalEVA Mun 0 -30", "scene FLIGHT", "wait 2");
            Game.Run(then);
        }

        /// <summary>
        /// A blast of factor 1 at a point, credited to the active vessel; at a hive's centre one
        /// such blast takes 1350 of its 3000 hit points in these tests.
        /// </summary>
        static void Blast(Vector3 at) { XenoCombat.ApplyBlast(at, 1f, FlightGlobals.ActiveVessel); }

        /// <summary>
        /// Null entries are skipped because a destroyed Unity object left in the list compares
        /// equal to null.
        /// </summary>
        static int Drones() { return XenoSpawner.Instance.Creatures.Count(c => c != null && c.def.name == "hiveDrone"); }

        static void KillQueen()
        {
            // First throws if no queen is alive, so a test must spawn one with SpawnQueen
            // beforehand.
            Blast(XenoSpawner.Instance.Creatures.First(c => c.def.name == "hiveQueen").GetComponent<CreatureHealth>().Centre);
        }

        [Fact]
        public void SightingsKillsExtinctionsHiveHpAndKerbalRecordsComeBackFromTheSave()
        {
            Game.Start();
            Land("key F8 LeftAlt", SpawnQueen);
            string kerbal = FlightGlobals.ActiveVessel.GetVesselCrew()[0].name;
            var events = new System.Collections.Generic.List<XenoAchievementEvent>();
            // The listener is kept in a variable so that the same delegate can be removed right
            // after the one observation; only that call's events land in the list.
            System.Action<XenoAchievementEvent> listen = events.Add;
            XenoEvents.OnAchievement += listen;
            XenoScenario.Instance.RecordObservation(XenoDatabase.Lifeforms["hiveDrone"], kerbal, "Midlands");
            XenoEvents.OnAchievement -= listen;
            Assert.Contains(events, e => e.kind == XenoAchievement.Discover && e.firstEver && e.crew[0].name == kerbal);
            KillQueen();
            Blast(HiveField.Active[Hive].Centre);
            Game.Run("save knowledge", "scene TRACKSTATION", "load knowledge");

            XenoScenario s = XenoScenario.Instance;
            Assert.Equal(kerbal, s.Species["hiveDrone"].discoveredBy);
            Assert.Contains("hiveDrone", s.RecordFor(kerbal).species);
            Assert.Equal(1, s.Kills["hiveQueen"]);
            Assert.True(XenoScenario.IsExtinct("hiveQueen"));
            // One centre blast from 3000 leaves 1650, and the loaded hit points must still be
            // 1650.
            Assert.Equal(3000f - 1350f, s.HiveHp(Hive, 3000f));
            Assert.Equal(RevealState.Hinted, s.CladeState(XenoDatabase.Clades["munRoot"]));
        }

        [Fact]
        public void FieldGuideShowsTheTreeASpeciesWithItsLanguageAndZooNotesAndAFossil()
        {
            Game.Start();
            Game.Run("launcher FieldGuideUI", "key F8 LeftAlt", "click Discover everything", "click Close",
                "click Mun Biosphere 2/2 species");
            Assert.Contains("From Kerbin Kerbin Life", Player.Show());
            Game.Run("click Species", "click #1");
            string species = Player.Show();
            Assert.Contains("Language: Drone Clicks  -  0% understood (Alarm calls)", species);
            Assert.Contains("Xenozoo research", species);
            Game.Run("click Fossils", "click #1");
            Assert.Contains("Evidence for: Hive Builders, Seeded by ejecta", Player.Show());
            Game.Run("key G");
            Assert.DoesNotContain("Daltarex Field Guide", Player.Show());
        }

        [Fact]
        public void DebugWindowListsProblemsRevealsLairsAndSpawnsAndClearsCreaturesAndFossils()
        {
            // Loads the extra data named Knowledge, whose faulty hive entry is what the problem
            // list must name.
            Game.Start("Knowledge");
            Land("key F8 LeftAlt");
            Assert.Contains("• HIVE missing name/body in Bad/BadHive", Player.Show());
            Game.Run("click Reveal", "click Hive Drone  [Ground, Hexapod]", "click Fossil: Hive Cast");
            Assert.True(LairManager.Site(XenoDatabase.Lairs["munBurrow"]).discovered);
            // Checked as a lower bound, since the two resident drones near the landing spot are
            // counted too.
            Assert.True(Drones() >= 4);
            Assert.Single(XenoSpawner.Instance.Sites);
            Game.Run("click Despawn all");
            Assert.Empty(XenoSpawner.Instance.Creatures);
            Assert.Empty(XenoSpawner.Instance.Sites);
        }

        [Fact]
        public void HiveSendsResidentsAndWavesKeepsItsHpAndStaysDestroyed()
        {
            Game.Start();
            Land();
            Assert.Equal(2, Drones());
            Game.Run(AtHive, "wait 12");
            Assert.Contains("[Screen] The hive is roused!", GameHost.Shown);
            Assert.True(Drones() >= 6);

            Blast(HiveField.Active[Hive].Centre);
            Game.Run("save hive", "load hive", "scene FLIGHT", "wait 2");
            HiveSite h = HiveField.Active[Hive];
            Assert.Equal(3000f - 1350f, h.hp);
            float science = ResearchAndDevelopment.Instance.Science;
            Blast(h.Centre);
            // These two further blasts take the 1650 that is left to 300 and then below zero,
            // which destroys the hive and removes it from the active field.
            Blast(h.Centre);
            // (drones caught in the blasts may add their first-kill science)
            Assert.True(ResearchAndDevelopment.Instance.Science >= science + 20f);
            Assert.Contains("[Screen] +20 science (hive destroyed)", GameHost.Shown);
            Assert.False(HiveField.Active.ContainsKey(Hive));

            Game.Run("save hive", "load hive", "scene FLIGHT", "wait 2");
            Assert.Contains(Hive, XenoScenario.Instance.DestroyedHives);
            Assert.False(HiveField.Active.ContainsKey(Hive));
        }

        [Fact]
        public void AHiveIsDormantOnceItsQueenIsExtinct()
        {
            Game.Start();
            Land("key F8 LeftAlt", SpawnQueen);
            KillQueen();
            Assert.Contains("[Popup] Extinction: The last hive queen is dead. [Close]", GameHost.Shown);
            // Despawning first clears every creature, so any drone counted afterwards would have
            // been sent by the hive.
            Game.Run("click Despawn all", AtHive, "wait 12");
            Assert.True(HiveField.Active.ContainsKey(Hive));
            Assert.Equal(0, Drones());
            Assert.DoesNotContain("[Screen] The hive is roused!", GameHost.Shown);
        }

        [Fact]
        public void HivesStandOnlyInTheirBiome()
        {
            Game.Start();
            Game.Run("vessel kerbalEVA Mun 0 0", "scene FLIGHT", "wait 2");
            Assert.Equal("Lowlands", Geo.Biome(FlightGlobals.ActiveVessel.mainBody, 0, 0));
            Assert.Empty(HiveField.Active);
        }
    }
}
