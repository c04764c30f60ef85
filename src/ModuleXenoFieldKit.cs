/*
 * Provides a kerbal's fieldwork actions: observing creatures and lair specimens, surveying lairs,
 * taking from hoards, darting, capturing, mounting and studying fossils. Each action reports
 * through screen messages and stores science through XenoScience.Collect. Update runs every frame
 * and does three things: it advances a running fossil study, fires ObserveLifeform on the
 * configured key, and every half second rewrites the status fields and which events are shown and
 * how they are named. The study state (studying, studyProgress, studyDuration) is set only by
 * StudyFossil and cleared by CancelStudy or CompleteStudy. Capture uses NearestCatchable to pick a
 * creature and NearestContainer to find a containment unit on another loaded vessel.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// The kit a specimen collector carries: observe lifeforms, study fossils,
    /// survey lairs, take from hoards, dart, capture and mount creatures.
    /// </summary>
    public class ModuleXenoFieldKit : PartModule
    {
        const float PistolRange = 60f;
        /// <summary>
        /// FirePistol sets this to 2.5, and Update lowers it by 0.5 on each half-second refresh.
        /// That means about five refreshes must pass before the next shot.
        /// </summary>
        float pistolCooldown;

        /// <summary>
        /// Non-null while a study runs. Pressing Study Fossil again during a study cancels it
        /// instead of starting a new one.
        /// </summary>
        private FossilSite studying;
        private float studyProgress, studyDuration;
        private float uiTimer;
        /// <summary>
        /// Created only in the flight scene. Update rewrites its text every frame and reposts it to
        /// show progress.
        /// </summary>
        private ScreenMessage progressMsg;

        const float CaptureRange = 40f;
        const float ContainerRange = 150f;
        /// <summary>
        /// A subdued creature can be caught from 150 m, against 40 m for any other creature.
        /// </summary>
        const float SedatedCaptureRange = 150f;

        [KSPField(guiActive = true, guiName = "Nearest life")]
        public string nearestLifeStatus = "—";

        [KSPField(guiActive = true, guiName = "Nearest fossil")]
        public string nearestFossilStatus = "—";

        [KSPField(guiActive = true, guiName = "Dart pistol")]
        public string pistolStatus = "4 darts";

        /// <summary>
        /// The loaded darts. The count starts at 4, and a reload always fills it to PistolMagazine.
        /// </summary>
        private int pistolDarts = 4;

        private ProtoCrewMember Crew
        {
            // The first crew member in the part, or null when there is none. Callers then fall
            // back to the vessel name for credit.
            get { return part.protoModuleCrew != null && part.protoModuleCrew.Count > 0 ? part.protoModuleCrew[0] : null; }
        }

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            if (!HighLogic.LoadedSceneIsFlight)
                return;
            progressMsg = new ScreenMessage("", 1f, ScreenMessageStyle.UPPER_CENTER);
        }

        [KSPEvent(guiActive = true, guiName = "Observe Lifeform", active = true)]
        public void ObserveLifeform()
        {
            var sp = XenoSpawner.Instance;
            if (sp == null || vessel == null)
                return;
            double d;
            // d receives the distance to the returned creature.
            var c = sp.NearestCreature(vessel.GetWorldPos3D(), XenoSettings.DefaultObserveRange, out d);
            // A lair specimen in range takes the observation when it is nearer
            // than the free creature, or the creature is out of its range.
            LifeformDef ld = null;
            double ld2 = double.MaxValue;
            // Lair specimens are searched within 60 m, returning the specimen's definition in ld
            // and its distance in ld2.
            var lair = LairManager.Instance != null
                ? LairManager.Instance.NearestSpecimen(vessel.GetWorldPos3D(), 60, out ld, out ld2) : null;
            // For example, a specimen at 8 m (range 10) and a creature at 5 m (range 20): the
            // creature is nearer and in range, so it wins. Move that creature to 25 m and the
            // specimen wins instead.
            if (lair != null && ld2 <= ld.ObserveRange && (c == null || d > c.def.ObserveRange || ld2 < d))
            {
                ObserveSpecimen(lair, ld);
                return;
            }
            // A specimen was found but is beyond its own range, and there is no creature, so the
            // message reports the distance still to close.
            if (lair != null && c == null)
            {
                ScreenMessages.PostScreenMessage(string.Format("Swim closer to make out details ({0:F0} m, need {1:F0} m).",
                    ld2, (object)ld.ObserveRange), 3f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            if (c == null)
            {
                ScreenMessages.PostScreenMessage("No lifeforms close enough to observe.", 3f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            if (d > c.def.ObserveRange)
            {
                // Detected, but beyond this lifeform's observation range.
                ScreenMessages.PostScreenMessage(string.Format(
                    "Too far to make out details ({0:F0} m, need {1:F0} m).", (object)d, (object)c.def.ObserveRange),
                    3f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            string who = Crew != null ? Crew.name : vessel.vesselName;
            string biome = ScienceUtil.GetBiomedisplayName(vessel.mainBody, c.biome);
            // RecordObservation reports whether this is the first observation. When it is, this
            // method posts no "Observed" message of its own.
            bool first = XenoScenario.Instance != null &&
                XenoScenario.Instance.RecordObservation(c.def, who, biome, null);
            // The creature is marked observed whether or not this is its first observation.
            c.observed = true;
            if (!first)
                ScreenMessages.PostScreenMessage("Observed: " + c.def.displayName, 3f, ScreenMessageStyle.UPPER_CENTER);
            XenoScience.Collect(this, "xenoObservation", c.def.name, c.def.displayName,
                c.def.scienceValue, c.biome,
                "Field notes on " + c.def.displayName + ". " + c.def.description, "Field notes stored");
        }

        private void ObserveSpecimen(LairInstance l, LifeformDef d)
        {
            var scenario = XenoScenario.Instance;
            string who = Crew != null ? Crew.name : vessel.vesselName;
            string biome = Geo.Biome(vessel.mainBody, vessel.latitude, vessel.longitude);
            // Captured before recording, so the catalogue bonus fires only on the observation that
            // completes the lair's set.
            bool wasComplete = l.AllCatalogued();
            bool first = scenario != null && scenario.RecordObservation(d, who, ScienceUtil.GetBiomedisplayName(vessel.mainBody, biome), null);
            // Counted after recording, so the total includes the specimen just observed.
            int total, caught = l.CataloguedCount(out total);
            if (!first)
                ScreenMessages.PostScreenMessage("Observed: " + d.displayName, 3f, ScreenMessageStyle.UPPER_CENTER);
            else
                ScreenMessages.PostScreenMessage(string.Format(
                    "<color=#9FE0FF>{0} catalogued ({1} of {2} at the {3})</color>",
                    d.displayName, caught, total, l.def.displayName), 5f, ScreenMessageStyle.UPPER_CENTER);
            XenoScience.Collect(this, "xenoObservation", d.name, d.displayName, d.scienceValue,
                biome, "Field notes on " + d.displayName + ". " + d.description, "Field notes stored");
            // The catalogue bonus needs both a completing observation and a positive
            // catalogueScience value.
            if (!wasComplete && l.AllCatalogued() && l.def.catalogueScience > 0f)
            {
                ScreenMessages.PostScreenMessage("<color=#FFD27F>Every species at the " + l.def.displayName +
                    " has been catalogued!</color>", 8f, ScreenMessageStyle.UPPER_CENTER);
                XenoScience.Collect(this, "xenoLairSurvey", l.def.name + "_catalogue",
                    l.def.displayName + " Catalogue", l.def.catalogueScience, biome,
                    "A complete species list for the " + l.def.displayName +
                    ", with sketches of every coral, sponge and anemone and notes on where each one grows.",
                    "Field notes stored");
            }
        }

        [KSPEvent(guiActive = true, guiName = "Survey Lair", active = false)]
        public void SurveyLair()
        {
            var lair = LairManager.Instance != null ? LairManager.Instance.InsideOf(vessel) : null;
            if (lair == null)
            {
                ScreenMessages.PostScreenMessage("You need to be inside a lair to survey it.", 3f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            string who = Crew != null ? Crew.name : vessel.vesselName;
            var scenario = XenoScenario.Instance;
            var site = LairManager.Site(lair.def);
            // Only the first surveyor of a site, whose surveyedBy is still empty, gets the sketch
            // message and the survey record. Collect still runs on every press, including when the
            // site is null.
            bool newSketches = site != null && string.IsNullOrEmpty(site.surveyedBy);
            if (newSketches)
            {
                site.surveyedBy = who;
                if (scenario != null)
                    scenario.RecordLairSurvey(lair.def, who);
                ScreenMessages.PostScreenMessage("<color=#C8B08A>" + who + " sketches the inside of the " +
                    lair.def.displayName + ".</color>", 5f, ScreenMessageStyle.UPPER_CENTER);
                if (KSP.UI.Screens.MessageSystem.Instance != null)
                    KSP.UI.Screens.MessageSystem.Instance.AddMessage(new KSP.UI.Screens.MessageSystem.Message(
                        "Lair surveyed: " + lair.def.displayName, who + " made it inside and back out (so far).\n\n" +
                        (string.IsNullOrEmpty(lair.def.surveyText) ? lair.def.description : lair.def.surveyText),
                        KSP.UI.Screens.MessageSystemButton.MessageButtonColor.GREEN,
                        KSP.UI.Screens.MessageSystemButton.ButtonIcons.ACHIEVE), true);
            }
            XenoScience.Collect(this, "xenoLairSurvey", lair.def.name, lair.def.displayName, lair.def.scienceValue,
                Geo.Biome(vessel.mainBody, vessel.latitude, vessel.longitude),
                "Measurements and sketches from inside the " + lair.def.displayName + ". " + lair.def.description,
                "Field notes stored");
        }

        [KSPEvent(guiActive = true, guiName = "Take from the Hoard", active = false)]
        public void TakeFromHoard()
        {
            // Only a kerbal on EVA can take from a hoard.
            if (!vessel.isEVA)
                return;
            var lair = DragonHoard.Near(vessel);
            if (lair == null)
            {
                ScreenMessages.PostScreenMessage("There is no treasure within reach.", 3f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            DragonHoard.Take(lair, vessel, part);
        }

        private static ModuleXenoContainment NearestContainer(Vessel me, LifeformDef forDef, out double dist)
        {
            // The search prefers containers that would accept the creature and are within 150 m,
            // then the nearest. For example, a refusing unit at 30 m loses to an accepting one at
            // 120 m. When nothing accepts, the nearest unit is returned anyway so the caller can
            // show its WhyNot reason. A null forDef makes nothing fit.
            double bestD = double.MaxValue;
            ModuleXenoContainment best = null;
            bool bestFits = false;
            Vector3d me0 = me.GetWorldPos3D();
            foreach (var v in FlightGlobals.VesselsLoaded)
            {
                // Every loaded vessel's containers count, not just this one's.
                if (v == null || v == me || v.isEVA)
                    continue;
                foreach (var p in v.parts)
                {
                    var m = p.FindModuleImplementing<ModuleXenoContainment>();
                    if (m == null)
                        continue;
                    // Distance is measured from the container part to this vessel's position.
                    double d = (p.transform.position - (Vector3)me0).magnitude;
                    bool fits = forDef != null && d <= ContainerRange && m.WhyNot(forDef) == null;
                    // Prefer the nearest container that would actually take it.
                    if ((fits && !bestFits) || (fits == bestFits && d < bestD))
                    {
                        bestD = d;
                        best = m;
                        bestFits = fits;
                    }
                }
            }
            dist = bestD;
            return best;
        }

        private CreatureController NearestCatchable(out double dist)
        {
            dist = double.MaxValue;
            CreatureController best = null;
            var sp = XenoSpawner.Instance;
            if (sp == null)
                return null;
            Vector3d me = vessel.GetWorldPos3D();
            foreach (var cr in sp.Creatures)
            {
                // Underground, ridden, lair-bound and penned creatures can never be caught.
                if (cr == null || cr.state == CreatureState.Underground || cr.Ridden || cr.lair != null || cr.zooPen != null)
                    continue;
                double d = (cr.WorldPos - me).magnitude;
                double range = cr.Subdued ? SedatedCaptureRange : CaptureRange;
                if (d > range)
                    continue;
                // Subdued creatures first, then the nearest.
                if (best == null || (cr.Subdued && !best.Subdued) || (cr.Subdued == best.Subdued && d < dist))
                {
                    dist = d;
                    best = cr;
                }
            }
            return best;
        }

        const int PistolMagazine = 12;

        [KSPEvent(guiActive = true, guiName = "Fire Dart Pistol", active = false)]
        public void FirePistol()
        {
            if (pistolDarts <= 0 || pistolCooldown > 0)
                return;
            var spf = XenoSpawner.Instance;
            if (spf == null)
                return;
            CreatureController target = null;
            // Starting at PistolRange means only creatures strictly closer than 60 m can be
            // targeted.
            double dist = PistolRange;
            Vector3d me = vessel.GetWorldPos3D();
            foreach (var cr in spf.Creatures)
            {
                if (cr == null || cr.Sedated || cr.zooPen != null || cr.lair != null || cr.Ridden || cr.ZooDead || cr.state == CreatureState.Underground)
                    continue;
                double d = (cr.WorldPos - me).magnitude;
                if (d < dist)
                {
                    dist = d;
                    target = cr;
                }
            }
            if (target == null)
            {
                ScreenMessages.PostScreenMessage("Nothing within " + PistolRange + " m to dart.", 3f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            pistolDarts--;
            pistolCooldown = 2.5f;
            // The hit chance falls linearly from 95% at point blank to 55% at 60 m; at 30 m it is
            // 0.75. A miss still costs a dart and starts the cooldown.
            bool hit = UnityEngine.Random.value < Mathf.Lerp(0.95f, 0.55f, (float)(dist / PistolRange));
            // Dart can return null, in which case no message is posted.
            string msg = hit ? target.Dart(vessel, 1f) : "The dart misses.";
            if (msg != null)
                ScreenMessages.PostScreenMessage("<color=#FFD080>" + msg + "</color>", 4f, ScreenMessageStyle.UPPER_CENTER);
            // Uses the singular "dart" only when exactly one is left.
            pistolStatus = pistolDarts + (pistolDarts == 1 ? " dart" : " darts");
        }

        [KSPEvent(guiActive = true, guiName = "Reload Dart Pistol", active = false)]
        public void ReloadPistol()
        {
            // A reload is refused only when the pistol is full. Otherwise one pack refills it to
            // 12, however many darts were left.
            if (pistolDarts >= PistolMagazine)
                return;
            string took;
            if (!XenoDartPacks.Take(vessel, out took))
            {
                ScreenMessages.PostScreenMessage("No Tranquilizer Dart Pack in this kerbal's inventory.", 3f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            pistolDarts = PistolMagazine;
            pistolStatus = pistolDarts + " darts";
            ScreenMessages.PostScreenMessage("Dart pistol reloaded (" + PistolMagazine + " darts).", 3f, ScreenMessageStyle.UPPER_CENTER);
        }

        [KSPEvent(guiActive = true, guiName = "Capture Specimen", active = false)]
        public void CaptureSpecimen()
        {
            var sp = XenoSpawner.Instance;
            if (sp == null)
                return;
            double cd, dist2;
            var c = NearestCatchable(out dist2);
            if (c == null)
            {
                ScreenMessages.PostScreenMessage("Nothing close enough to catch (within " + CaptureRange + " m).", 3f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            // A dangerous creature must be Sedated; merely being subdued is not enough.
            if (c.Dangerous && !c.Sedated)
            {
                ScreenMessages.PostScreenMessage("The " + c.def.displayName +
                    " is far too dangerous to handle awake. Sedate it first (tranquilizer darts).",
                    5f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            // The unit returned may be one that refuses this creature; WhyNot then supplies the
            // reason shown below.
            var z = NearestContainer(vessel, c.def, out cd);
            if (z == null || cd > 150f)
            {
                ScreenMessages.PostScreenMessage("No CO-Z Containment Unit within " + ((int)ContainerRange) +
                    " m to put it in.", 4f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            string problem = z.WhyNot(c.def);
            if (problem != null)
            {
                ScreenMessages.PostScreenMessage(problem, 5f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            // An awake creature that is fleeing escapes half the time. It is startled off in a
            // random heading and nothing is stored.
            if (!c.Subdued && c.state == CreatureState.Flee && UnityEngine.Random.value < 0.5f)
            {
                c.Startle(UnityEngine.Random.Range(0f, 360f));
                ScreenMessages.PostScreenMessage("The " + c.def.displayName + " slips away. Try again when it calms down.",
                    3f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            string who = Crew != null ? Crew.name : vessel.vesselName;
            // Record the observation before storing, so a captured specimen is
            // always catalogued.
            string cbiome = ScienceUtil.GetBiomedisplayName(c.body, c.biome);
            if (XenoScenario.Instance != null)
                XenoScenario.Instance.RecordObservation(c.def, who, cbiome, null);
            // The creature is stored while its controller still exists. Only then is it dropped
            // from the spawner's list and its object destroyed.
            z.Store(c, who);
            if (XenoScenario.Instance != null)
                XenoScenario.Instance.RecordCapture(c.def, who);
            sp.Creatures.Remove(c);
            UnityEngine.Object.Destroy(c.gameObject);
            ScreenMessages.PostScreenMessage("<color=#7CFC9A>" + who + " coaxes the " + c.def.displayName +
                " into the " + z.part.partInfo.title + ".</color>",
                4f, ScreenMessageStyle.UPPER_CENTER);
        }

        [KSPEvent(guiActive = true, guiName = "Mount Creature", active = false)]
        public void MountCreature()
        {
            var m = MountController.Instance;
            if (m == null)
                return;
            // The same event both mounts and dismounts, depending on whether this vessel is
            // riding.
            if (MountController.IsRiding(vessel))
                m.Dismount(true);
            else
                m.TryMount(vessel);
        }

        [KSPEvent(guiActive = true, guiName = "Study Fossil", active = true)]
        public void StudyFossil()
        {
            var sp = XenoSpawner.Instance;
            if (sp == null)
                return;
            if (studying != null)
            {
                CancelStudy("Study cancelled.");
                return;
            }
            double d;
            var site = sp.NearestSite(vessel.GetWorldPos3D(), XenoSettings.FossilStudyRange * 1f, out d);
            if (site == null)
            {
                // When no outcrop is within study range, a wider 500 m search supplies the
                // distance to report.
                var far = sp.NearestSite(vessel.GetWorldPos3D(), 500, out d);
                ScreenMessages.PostScreenMessage(far == null ? "No fossil-bearing rock nearby." :
                    string.Format("Move closer to the outcrop ({0:F0} m).", (object)d), 3f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            if (site.studied)
            {
                ScreenMessages.PostScreenMessage("This outcrop has already been studied.", 3f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            // Some sites need a particular trait and level; experience shortens the study.
            var crew = Crew;
            if (!string.IsNullOrEmpty(site.def.requiredTrait))
            {
                if (crew == null || !string.Equals(crew.trait, site.def.requiredTrait, StringComparison.OrdinalIgnoreCase))
                {
                    ScreenMessages.PostScreenMessage("Only a " + site.def.requiredTrait + " can interpret these fossils.",
                        4f, ScreenMessageStyle.UPPER_CENTER);
                    return;
                }
            }
            // A part with no crew counts as level 0, so any site with minLevel above 0 refuses it.
            int lvl = crew != null ? crew.experienceLevel : 0;
            if (lvl < site.def.minLevel)
            {
                ScreenMessages.PostScreenMessage(string.Format("Needs a level {0} {1} — the specimen is too fragile.",
                    (object)site.def.minLevel, (object)site.def.requiredTrait), 4f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            studying = site;
            studyProgress = 0f;
            // Experience shortens the study. For example, a studyTime of 60 s at level 2 gives 60
            // / 1.7 ≈ 35.3 s.
            studyDuration = site.def.studyTime / (1f + 0.35f * lvl);
            ScreenMessages.PostScreenMessage("Studying the outcrop… stay close.", 3f, ScreenMessageStyle.UPPER_CENTER);
        }

        private void CancelStudy(string why)
        {
            studying = null;
            ScreenMessages.RemoveMessage(progressMsg);
            if (!string.IsNullOrEmpty(why))
                ScreenMessages.PostScreenMessage(why, 3f, ScreenMessageStyle.UPPER_CENTER);
        }

        private void CompleteStudy()
        {
            var s = studying;
            // Cleared first, so Update stops ticking this study on the next frame.
            studying = null;
            ScreenMessages.RemoveMessage(progressMsg);
            string who = Crew != null ? Crew.name : vessel.vesselName;
            s.MarkStudied();
            bool first = XenoScenario.Instance != null && XenoScenario.Instance.RecordFossil(s.def, s.siteId, who);
            if (!first)
                ScreenMessages.PostScreenMessage("Another " + s.def.displayName + " specimen recorded.", 3f, ScreenMessageStyle.UPPER_CENTER);
            XenoScience.Collect(this, "xenoFossilStudy", s.def.name, s.def.displayName, s.def.scienceValue,
                Geo.Biome(vessel.mainBody, s.lat, s.lon),
                "Stratigraphic notes and sketches of " + s.def.displayName + ". " + s.def.description,
                "Field notes stored");
        }

        /// <summary>
        /// Static, so each lifeform name is hinted at most once across all kits for as long as the
        /// game runs.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> hinted =
            new System.Collections.Generic.HashSet<string>();

        public void Update()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null)
                return;
            var sp = XenoSpawner.Instance;
            if (sp == null)
                return;
            if (studying != null)
            {
                // A study cancels only beyond 1.5 times the range needed to start it, so small
                // drift does not interrupt it.
                if (studying == null || studying.DistanceTo(vessel.GetWorldPos3D()) > XenoSettings.FossilStudyRange * 1.5f)
                    CancelStudy("Moved away from the outcrop; study interrupted.");
                else
                {
                    // Uses warped delta time, so a study finishes faster under time warp.
                    studyProgress += TimeWarp.deltaTime;
                    progressMsg.message = string.Format("Studying {0}: {1:P0}",
                        studying.def.displayName, Mathf.Clamp01(studyProgress / studyDuration));
                    ScreenMessages.PostScreenMessage(progressMsg);
                    if (studyProgress >= studyDuration)
                        CompleteStudy();
                }
            }
            // The observe key works only on the active vessel, when keyboard input is not locked
            // and no GUI control has keyboard focus.
            if (vessel == FlightGlobals.ActiveVessel && XenoSettings.ObserveKey != KeyCode.None &&
                Input.GetKeyDown(XenoSettings.ObserveKey) &&
                !InputLockManager.IsLocked(ControlTypes.KEYBOARDINPUT) && GUIUtility.keyboardControl == 0)
            {
                ObserveLifeform();
            }
            // The status and event refresh below runs about twice a second of frame time;
            // everything above it runs every frame.
            uiTimer -= Time.deltaTime;
            if (uiTimer > 0f)
                return;
            uiTimer = 0.5f;
            Vector3d p = vessel.GetWorldPos3D();
            double dist;
            var c = sp.NearestCreature(p, 2000, out dist);
            LifeformDef ld = null;
            double ld2 = double.MaxValue;
            var lair = LairManager.Instance != null
                ? LairManager.Instance.NearestSpecimen(p, 60, out ld, out ld2) : null;
            // Corals and sponges aren't CreatureControllers; surface the nearest
            // lair specimen when it is the closer thing worth observing.
            if (lair != null && (c == null || ld2 < dist || (ld2 <= ld.ObserveRange && dist > c.def.ObserveRange)))
            {
                bool fknown = XenoScenario.Instance != null && XenoScenario.Instance.IsDiscovered(ld);
                string fname = fknown ? ld.displayName : "Unidentified " +
                    (string.IsNullOrEmpty(ld.guideCategory) ? "lifeform" : ld.guideCategory);
                int total, caught = lair.CataloguedCount(out total);
                nearestLifeStatus = string.Format("{0}, {1:F0} m{2} [{3}/{4}]", fname, ld2,
                    ld2 <= ld.ObserveRange ? " (in range)" : "", caught, total);
                // The event is renamed after the specimen only while it is in observation range.
                base.Events["ObserveLifeform"].guiName = ld2 <= ld.ObserveRange ? "Observe " + fname : "Observe Lifeform";
                // The first time an unidentified specimen is in range, hint at
                // the observe key.
                if (!fknown && ld2 <= ld.ObserveRange + 4f &&
                    vessel == FlightGlobals.ActiveVessel && hinted.Add(ld.name))
                {
                    ScreenMessages.PostScreenMessage(
                        "Something unfamiliar grows here - Observe it (" + XenoSettings.ObserveKey + ")",
                        4f, ScreenMessageStyle.UPPER_CENTER);
                }
            }
            else if (c != null)
            {
                bool discovered = XenoScenario.Instance != null && XenoScenario.Instance.IsDiscovered(c.def);
                string n = discovered ? c.def.displayName : "Unidentified lifeform";
                nearestLifeStatus = string.Format("{0}, {1:F0} m{2}", n, dist, dist <= c.def.ObserveRange ? " (in range)" : "");
                base.Events["ObserveLifeform"].guiName = dist <= c.def.ObserveRange ? "Observe " + n : "Observe Lifeform";
            }
            else
            {
                nearestLifeStatus = "none detected";
                base.Events["ObserveLifeform"].guiName = "Observe Lifeform";
            }
            if (MountController.IsRiding(vessel))
            {
                base.Events["MountCreature"].active = true;
                base.Events["MountCreature"].guiName = "Dismount (" + XenoSettings.MountKey + ")";
            }
            else
            {
                string why;
                var mt = MountController.FindMountable(vessel, out why);
                // "near" = any mountable creature within 3x its mount range; the
                // real check lives in FindMountable when you press it.
                bool near = false;
                foreach (var cm in sp.Creatures)
                    if (cm != null && cm.def.mount != null && (cm.WorldPos - p).magnitude < cm.def.mount.mountRange * 3f)
                    {
                        near = true;
                        break;
                    }
                base.Events["MountCreature"].active = near;
                base.Events["MountCreature"].guiName = mt != null ? "Mount " + mt.def.displayName + " (" + XenoSettings.MountKey + ")"
                    : "Mount (needs a sleeping animal)";
            }
            // This reuses dist, which now holds the distance to the fossil site.
            FossilSite site = sp.NearestSite(p, 2000, out dist);
            if (site != null)
            {
                double brg = Geo.Bearing(vessel.mainBody, vessel.latitude, vessel.longitude, site.lat, site.lon);
                nearestFossilStatus = string.Format("{0:F0} m {1}{2}", dist, Geo.CompassName(brg), site.studied ? " (studied)" : "");
                base.Events["StudyFossil"].guiActive = true;
                // The label follows the toggle in StudyFossil.
                base.Events["StudyFossil"].guiName = studying != null ? "Cancel Fossil Study" : "Study Fossil";
            }
            else
            {
                nearestFossilStatus = "none nearby";
                // Keeps the cancel action reachable while a study runs, even with no site within
                // 2000 m.
                base.Events["StudyFossil"].guiActive = studying != null;
            }

            // Capture and dart pistol availability.
            double cd;
            var catchable = NearestCatchable(out cd);
            base.Events["CaptureSpecimen"].active = catchable != null;
            // Lowers the pistol cooldown once per half-second refresh.
            if (pistolCooldown > 0)
                pistolCooldown -= 0.5f;
            base.Events["ReloadPistol"].active = vessel.isEVA && pistolDarts < PistolMagazine && XenoDartPacks.Count(vessel) > 0;
            // The event appears when any non-sedated, unpenned creature is within 60 m; FirePistol
            // then applies its own target checks.
            base.Events["FirePistol"].active = vessel.isEVA && pistolDarts > 0 &&
                sp.Creatures.Any(x => x != null && !x.Sedated && x.zooPen == null && (x.WorldPos - vessel.GetWorldPos3D()).magnitude < PistolRange);
            if (catchable != null)
                base.Events["CaptureSpecimen"].guiName = "Capture " +
                    ((XenoScenario.Instance != null && XenoScenario.Instance.IsDiscovered(catchable.def)) ? catchable.def.displayName : "Lifeform");
            // The Survey Lair event is shown only while InsideOf finds a lair around this vessel.
            base.Events["SurveyLair"].active = LairManager.Instance != null && LairManager.Instance.InsideOf(vessel) != null;
            // The hoard event is shown only on EVA with a hoard within reach.
            base.Events["TakeFromHoard"].active = vessel.isEVA && DragonHoard.Near(vessel) != null;
        }
    }
}
