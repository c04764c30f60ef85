using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Daltarex.Tests
{
    // The jobs with other mods (BDArmory, Final Frontier, MicrobiologyExpansion), each with its stand-in loaded.
    public class ModsTests
    {
        // An armed vessel on Kerbin's north ice cap and an Ironback brought 25 m off by the debug window.
        static CreatureHealth ArmedVesselAndIronback()
        {
            Game.Run("scene FLIGHT", "vessel bdWeaponManager Kerbin 75 -74.5", "key F8 LeftAlt", "click Ironback  [Ground, Quadruped]",
                "key F8 LeftAlt", "wait 1");
            Vector3d at = FlightGlobals.ActiveVessel.GetWorldPos3D();
            // Picks the Ironback closest to the active vessel; the difference is taken in Vector3d
            // to keep double precision.
            return XenoCombat.Living.Where(h => h.creature.def.name == "ironback").OrderBy(h => ((Vector3d)h.Centre - at).magnitude).First();
        }

        // A stand-in mod's type, reached as the game reaches it (the tests never reference the mods).
        static Type Mod(string assembly, string type) => AssemblyLoader.loadedAssemblies.First(a => a.name == assembly).assembly.GetType(type);

        /// <summary>
        /// GetMethod by name alone needs that name to be unique on the type. Any argument not given
        /// is filled with its parameter's default value, so optional parameters can be left out.
        /// </summary>
        static object Call(Type t, string method, object target, params object[] args)
        {
            var m = t.GetMethod(method);
            return m.Invoke(target, m.GetParameters().Select((p, i) => i < args.Length ? args[i] : p.DefaultValue).ToArray());
        }

        [Fact]
        public void BdaRoundsAndBlastsHurtAndKillCreatures()
        {
            Game.Start("BDArmory");
            Game.Start("BDArmory"); // a second start in the same process: BDArmory is patched again
            CreatureHealth h = ArmedVesselAndIronback();
            Game.Run("bda fire Xeno_ironback");
            Assert.Equal(70f, h.hp, 2); // 0.1 kg at 1000 m/s: 50 kJ, counted once
            // 0.02 kg at 1500 per kg is 30 damage, taking the Ironback from 70 to 40.
            Game.Run("bda blast Xeno_ironback 0.02");
            Assert.Equal(40f, h.hp, 2); // 1500 per kg at the centre
            // 0.1 kg at the same rate gives 150, more than the 40 that is left.
            Game.Run("bda blast Xeno_ironback 0.1");
            Assert.True(h.Dead);
            Assert.Equal(1, XenoScenario.KillCount("ironback"));
        }

        [Fact]
        public void CreatureDamageToPartsGoesThroughBdaHitPoints()
        {
            Game.Start("BDArmory");
            ArmedVesselAndIronback();
            Part cab = FlightGlobals.ActiveVessel.rootPart;
            Type ext = Mod("BDArmory", "BDArmory.Extensions.PartExtensions");
            float full = (float)Call(ext, "Damage", null, cab);
            XenoCombat.DamagePart(cab, 40f, "Ironback");
            Assert.Equal(full - 40f, (float)Call(ext, "Damage", null, cab), 2);
        }
    

        [Fact]
        public void BdaRadarHeatAndGpsSeeCreaturesThroughStandInVessels()
        {
            Game.Start("BDArmory");
            ArmedVesselAndIronback();
            Game.Run("wait 3");
            Vessel proxy = FlightGlobals.VesselsLoaded.First(v => v.vesselName == "Xeno: Ironback");
            Vector3 from = FlightGlobals.ActiveVessel.transform.position;
            Assert.Equal(12f, (float)Call(Mod("BDArmory", "BDArmory.Radar.RadarUtils"), "Scan", null, proxy, from));
            Type tm = Mod("BDArmory", "BDArmory.UI.BDATargetManager");
            Assert.Equal(310f, (float)Call(tm, "GetVesselHeatTarget", null, proxy, from));
            Type ti = Mod("BDArmory", "BDArmory.Targeting.TargetInfo");
            Assert.True((bool)ti.GetProperty("isLandedOrSurfaceSplashed").GetValue(Call(ti, "For", null, proxy)));
            // GPS targets are matched only by the start of their text, so the part after the name
            // is not checked.
            Assert.Contains(((IEnumerable)Call(tm, "GPSTargetList", null, "A")).Cast<object>(), g => g.ToString().StartsWith("Xeno: Ironback ("));
        }

        [Fact]
        public void StandInVesselsAreNeverSavedNorMadeActive()
        {
            Game.Start("BDArmory");
            ArmedVesselAndIronback();
            Game.Run("wait 3");
            Vessel armed = FlightGlobals.ActiveVessel;
            Vessel proxy = FlightGlobals.VesselsLoaded.First(v => v.vesselName == "Xeno: Ironback");
            // The proxy is present in the flight state, so its absence from the written save shows
            // that it is left out at save time.
            Assert.Contains(HighLogic.CurrentGame.flightState.protoVessels, pv => pv.vesselRef == proxy);
            Assert.False(FlightGlobals.SetActiveVessel(proxy));
            Assert.Same(armed, FlightGlobals.ActiveVessel);
            string save = File.ReadAllText(GameHost.Save("modjobs-test"));
            Assert.Contains("bdWeaponManager", save);
            Assert.DoesNotContain("xenoBDATarget", save);
        }
    

        [Fact]
        public void MicrobesCountAsEvidenceInTheTreeOfLife()
        {
            Game.Start("MicrobiologyExpansion");
            CladeDef ice = XenoDatabase.Clades["iceDwellers"];
            // Discovery alone must leave the ice dwellers' clade hinted; processing the sample
            // must reveal it, each after a three-second wait.
            Game.Run("microbe discover frostMat", "wait 3");
            Assert.Equal(RevealState.Hinted, XenoScenario.Instance.CladeState(ice));
            Game.Run("microbe process frostMat", "wait 3");
            Assert.Equal(RevealState.Revealed, XenoScenario.Instance.CladeState(ice));
            Assert.Contains("[Screen] Lineage resolved: Ice Dwellers", GameHost.Shown);
            Game.Run("key G", "click Tree");
            Assert.Contains("frostMat µ psychrophile · lab ✓", GUIHost.LastPassText);
        }
    

        // A kerbal of a field pod on Kerbin's north ice cap observes an Ironback brought near by the debug window.
        static void ObserveIronback()
        {
            // EVA is taken before the debug window spawns the Ironback, so the observation is made
            // by the kerbal through the field kit event.
            Game.Run("scene FLIGHT", "vessel xenoFieldPod Kerbin 75 -74.5", "eva", "key F8 LeftAlt", "click Ironback  [Ground, Quadruped]",
                "key F8 LeftAlt", "wait 1", "event ModuleXenoFieldKit ObserveLifeform");
        }

        [Fact]
        public void FinalFrontierRibbonsAreAwardedForAchievements()
        {
            Game.Start("FinalFrontier");
            ObserveIronback();
            string kerbal = FlightGlobals.ActiveVessel.GetVesselCrew()[0].name;
            // The cast to List<string> fails if RibbonsOf returns another type; Assert.Equal also
            // compares the order of the ribbons.
            var ribbons = (System.Collections.Generic.List<string>)Call(Mod("FinalFrontier", "Nereid.FinalFrontier.ExternalInterface"), "RibbonsOf", null, kerbal);
            Assert.Equal(new[] { "DaltarexFirstContact", "DaltarexLineage" }, ribbons);
        }

        [Fact]
        public void RibbonsEarnedBeforeFinalFrontierWasInstalledAreAwardedOnTheNextScene()
        {
            Game.Start();
            ObserveIronback();
            string kerbal = FlightGlobals.ActiveVessel.GetVesselCrew()[0].name;
            Game.Run("save modjobs-catchup");
            Game.Start("FinalFrontier");
            Game.Run("load modjobs-catchup", "wait 3");
            var ribbons = (System.Collections.Generic.List<string>)Call(Mod("FinalFrontier", "Nereid.FinalFrontier.ExternalInterface"), "RibbonsOf", null, kerbal);
            Assert.Equal(new[] { "DaltarexLineage" }, ribbons); // a world first is earned only at the event
        }

        [Fact]
        public void WithoutTheOtherModsTheGameRunsQuietly()
        {
            Game.Start();
            ObserveIronback();
            Game.Run("wait 3", "microbe discover frostMat", "wait 3");
            Assert.Null(PartLoader.getPartInfoByName("xenoBDATarget"));
            Assert.DoesNotContain(FlightGlobals.Vessels, v => v.vesselName.StartsWith("Xeno: "));
            // Game.Errors holds every error and exception logged since Game.Start cleared it.
            Assert.Empty(Game.Errors);
            Assert.False(MicrobeBridge.Installed);
            Assert.Equal(RevealState.Hinted, XenoScenario.Instance.CladeState(XenoDatabase.Clades["iceDwellers"]));
            Assert.DoesNotContain(GameHost.Shown, l => l.Contains("ribbon"));
        }
    }
}
