/*
 * Turns a crew member's proximity to spawned creatures, lair specimens, fossil outcrops and lairs
 * into observations, captures, rides and science. Each player event (observe, survey, capture,
 * mount, study) finds the nearest relevant object through the singleton managers, checks range and
 * crew requirements, records the result in the scenario and passes science to XenoScience.Collect.
 * Fossil study is the one timed action: StudyFossil only sets the studying, studyProgress and
 * studyDuration state, and Update advances it each frame, cancels it when the vessel strays and
 * calls CompleteStudy at the end. Update also rewrites the two status fields and the event
 * buttons' visibility and labels about twice a second.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// Field science instrument carried by crew. Observes nearby lifeforms and lair specimens,
    /// studies fossil outcrops over time, surveys lairs, captures animals into a nearby
    /// containment unit and mounts or dismounts rideable creatures via <see cref="MountController"/>.
    /// </summary>
    public class ModuleXenoFieldKit : PartModule
    {
        // Species already hinted at with the "Something unfamiliar grows here" line (shared by all kits).
        private static readonly HashSet<string> hinted = new HashSet<string>();

        /// <summary>
        /// Radius in metres within which NearestCatchable will consider a creature; the same value
        /// is quoted in the capture failure message.
        /// </summary>
        private const float CaptureRange = 40f;
        /// <summary>
        /// Largest distance allowed between this vessel and a containment part on another loaded
        /// vessel before a capture is refused.
        /// </summary>
        private const float ContainerRange = 150f;

        /// <summary>
        /// Right-click status text, rewritten by Update's throttled refresh; it keeps the dash
        /// until the first refresh in flight.
        /// </summary>
        [KSPField(guiActive = true, guiName = "Nearest life")]
        public string nearestLifeStatus = "—";

        [KSPField(guiActive = true, guiName = "Nearest fossil")]
        public string nearestFossilStatus = "—";

        /// <summary>
        /// Outcrop under study; non-null means a study is running, which Update advances and a
        /// second StudyFossil press cancels.
        /// </summary>
        private FossilSite studying;
        /// <summary>
        /// Seconds of warp-scaled time accumulated so far, compared against studyDuration each
        /// frame.
        /// </summary>
        private float studyProgress;
        /// <summary>
        /// Target time for the current study, fixed when the study starts from the site's studyTime
        /// and the crew level.
        /// </summary>
        private float studyDuration;
        /// <summary>
        /// Countdown that limits the status and button refresh in Update to once every 0.5 seconds.
        /// </summary>
        private float uiTimer;
        /// <summary>
        /// One reusable message reposted every frame while studying, so the percentage updates in
        /// place instead of stacking new messages.
        /// </summary>
        private ScreenMessage progressMsg;

        /// <summary>
        /// First crew member in this part, or null when the part is empty; callers fall back to the
        /// vessel name when crediting work.
        /// </summary>
        private ProtoCrewMember Crew
        {
            get { return part.protoModuleCrew != null && part.protoModuleCrew.Count > 0 ? part.protoModuleCrew[0] : null; }
        }

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            // Outside flight there is nothing to show, so progressMsg stays null.
            if (!HighLogic.LoadedSceneIsFlight)
            {
                return;
            }
            // One-second lifetime, so the progress line disappears soon after Update stops
            // reposting it.
            progressMsg = new ScreenMessage(string.Empty, 1f, ScreenMessageStyle.UPPER_CENTER);
        }

        [KSPEvent(guiActive = true, guiName = "Observe Lifeform", active = true)]
        public void ObserveLifeform()
        {
            XenoSpawner spawner = XenoSpawner.Instance;
            if (spawner == null || vessel == null)
            {
                return;
            }
            double range;
            // Nearest roaming creature within the default observe range; range is its distance,
            // compared below against the species' own ObserveRange.
            CreatureController c = spawner.NearestCreature(vessel.GetWorldPos3D(), XenoSettings.DefaultObserveRange, out range);

            // Specimen living in a lair?
            LifeformDef specimenDef = null;
            double specimenRange = double.MaxValue;
            // Lair specimens are searched within a fixed 60 m, independent of any species' observe
            // range.
            LairInstance lair = LairManager.Instance != null
                ? LairManager.Instance.NearestSpecimen(vessel.GetWorldPos3D(), 60.0, out specimenDef, out specimenRange)
                : null;
            // The specimen wins when it is inside its own observe range and there is no creature,
            // the creature is beyond its range, or the specimen is closer. Example: specimen at 8
            // m with range 10, creature at 5 m with range 3, so the creature is out of range and
            // the specimen is observed.
            if (lair != null && specimenRange <= specimenDef.ObserveRange
                && (c == null || range > c.def.ObserveRange || specimenRange < range))
            {
                ObserveSpecimen(lair, specimenDef);
                return;
            }
            // A lair specimen is visibly near but out of observe range.
            if (lair != null && c == null)
            {
                ScreenMessages.PostScreenMessage(string.Format(
                    "Swim closer to make out details ({0:F0} m, need {1:F0} m).",
                    specimenRange, specimenDef.ObserveRange), 3f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            if (c == null)
            {
                ScreenMessages.PostScreenMessage("No lifeforms close enough to observe.", 3f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            if (range > c.def.ObserveRange)
            {
                ScreenMessages.PostScreenMessage(string.Format(
                    "Too far to make out details ({0:F0} m, need {1:F0} m).", range, c.def.ObserveRange), 3f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }

            // Name credited with the observation: the first crew member, or the vessel name for an
            // uncrewed part.
            string crew = Crew != null ? Crew.name : vessel.vesselName;
            string b = ScienceUtil.GetBiomedisplayName(vessel.mainBody, c.biome);
            // The short "Observed" message is posted only when RecordObservation returns false or
            // no scenario exists.
            bool first = XenoScenario.Instance != null && XenoScenario.Instance.RecordObservation(c.def, crew, b);
            c.observed = true;
            if (!first)
            {
                ScreenMessages.PostScreenMessage("Observed: " + c.def.displayName, 3f, ScreenMessageStyle.UPPER_CENTER);
            }

            // Science is collected on every observation, repeated or not; XenoScience.Collect
            // decides whether it yields anything.
            XenoScience.Collect(this, "xenoObservation", c.def.name, c.def.displayName, c.def.scienceValue, c.biome,
                "Field notes on " + c.def.displayName + ". " + c.def.description);
        }

        // A lair specimen is observed where it lives; cataloguing every species at the lair
        // earns extra science.
        private void ObserveSpecimen(LairInstance l, LifeformDef d)
        {
            XenoScenario sc = XenoScenario.Instance;
            string crew = Crew != null ? Crew.name : vessel.vesselName;
            string biomeNow = Geo.Biome(vessel.mainBody, vessel.latitude, vessel.longitude);
            // Read before recording, so the catalogue bonus below fires only on the observation
            // that completes the lair's list.
            bool wasComplete = l.AllCatalogued();
            // Uses the vessel's current biome, since a lair specimen carries no biome of its own
            // as the creature path does.
            bool recorded = sc != null && sc.RecordObservation(d, crew, ScienceUtil.GetBiomedisplayName(vessel.mainBody, biomeNow));
            int inCohort;
            // Counted after recording, so the numbers shown include the species just catalogued.
            int catalogued = l.CataloguedCount(out inCohort);
            if (!recorded)
            {
                ScreenMessages.PostScreenMessage("Observed: " + d.displayName, 3f, ScreenMessageStyle.UPPER_CENTER);
            }
            else
            {
                ScreenMessages.PostScreenMessage(string.Format(
                    "<color=#9FE0FF>{0} catalogued ({1} of {2} at the {3})</color>",
                    d.displayName, catalogued, inCohort, l.def.displayName), 5f, ScreenMessageStyle.UPPER_CENTER);
            }
            XenoScience.Collect(this, "xenoObservation", d.name, d.displayName, d.scienceValue, biomeNow,
                "Field notes on " + d.displayName + ". " + d.description);
            // Bonus only on the change from incomplete to complete, and only when the lair grants
            // catalogue science. Example: wasComplete false, AllCatalogued now true,
            // catalogueScience 20, so one bonus; later observations see wasComplete true.
            if (!wasComplete && l.AllCatalogued() && l.def.catalogueScience > 0f)
            {
                ScreenMessages.PostScreenMessage(
                    "<color=#FFD27F>Every species at the " + l.def.displayName + " has been catalogued!</color>",
                    8f, ScreenMessageStyle.UPPER_CENTER);
                // The "_catalogue" suffix keeps the bonus a separate science subject from the lair
                // survey, which uses the bare lair name.
                XenoScience.Collect(this, "xenoLairSurvey", l.def.name + "_catalogue", l.def.displayName + " Catalogue",
                    l.def.catalogueScience, biomeNow,
                    "A complete species list for the " + l.def.displayName + ", with sketches of every coral, sponge and anemone and notes on where each one grows.");
            }
        }

        /// <summary>
        /// Hidden at load; Update shows it only while the vessel is inside a lair.
        /// </summary>
        [KSPEvent(guiActive = true, guiName = "Survey Lair", active = false)]
        public void SurveyLair()
        {
            LairManager mgr = LairManager.Instance;
            LairInstance l = mgr != null ? mgr.InsideOf(vessel) : null;
            if (l == null)
            {
                ScreenMessages.PostScreenMessage("You need to be inside a lair to survey it.", 3f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            string crew = Crew != null ? Crew.name : vessel.vesselName;
            XenoScenario sc = XenoScenario.Instance;
            // The per-lair record keeps the first surveyor's name, so the sketch message and inbox
            // entry appear only on the first survey.
            LairRecord rec = LairManager.Site(l.def);
            if (rec != null && string.IsNullOrEmpty(rec.surveyedBy))
            {
                rec.surveyedBy = crew;
                ScreenMessages.PostScreenMessage(
                    "<color=#C8B08A>" + crew + " sketches the inside of the " + l.def.displayName + ".</color>",
                    5f, ScreenMessageStyle.UPPER_CENTER);
                // The message system may not exist, in which case only the screen message is
                // shown.
                if (KSP.UI.Screens.MessageSystem.Instance != null)
                {
                    KSP.UI.Screens.MessageSystem.Instance.AddMessage(new KSP.UI.Screens.MessageSystem.Message(
                        "Lair surveyed: " + l.def.displayName,
                        crew + " made it inside and back out (so far).\n\n" + (string.IsNullOrEmpty(l.def.surveyText) ? l.def.description : l.def.surveyText),
                        KSP.UI.Screens.MessageSystemButton.MessageButtonColor.ORANGE,
                        KSP.UI.Screens.MessageSystemButton.ButtonIcons.ACHIEVE), true);
                }
            }
            // Survey science is collected on every survey, first or not; Collect handles repeats.
            XenoScience.Collect(this, "xenoLairSurvey", l.def.name, l.def.displayName, l.def.scienceValue,
                Geo.Biome(vessel.mainBody, vessel.latitude, vessel.longitude),
                "Measurements and sketches from inside the " + l.def.displayName + ". " + l.def.description);
        }

        /// <summary>
        /// Scans every part of every loaded vessel except this one and EVA kerbals, measuring from
        /// each part's transform. Returns the closest containment module with its distance, or null
        /// with dist left at double.MaxValue; the caller applies ContainerRange.
        /// </summary>
        private static ModuleXenoContainment NearestContainer(Vessel me, out double dist)
        {
            dist = double.MaxValue;
            ModuleXenoContainment best = null;
            Vector3d p = me.GetWorldPos3D();
            foreach (Vessel v in FlightGlobals.VesselsLoaded)
            {
                if (v == null || v == me || v.isEVA)
                {
                    continue;
                }
                foreach (Part part in v.parts)
                {
                    ModuleXenoContainment c = part.FindModuleImplementing<ModuleXenoContainment>();
                    if (c == null)
                    {
                        continue;
                    }
                    double d = (part.transform.position - (Vector3)p).magnitude;
                    if (d < dist)
                    {
                        dist = d;
                        best = c;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Returns the closest creature within CaptureRange that is above ground, not being ridden
        /// and not bound to a lair, or null with dist left at double.MaxValue.
        /// </summary>
        private CreatureController NearestCatchable(out double dist)
        {
            dist = double.MaxValue;
            CreatureController best = null;
            XenoSpawner spawner = XenoSpawner.Instance;
            if (spawner == null)
            {
                return null;
            }
            Vector3d p = vessel.GetWorldPos3D();
            foreach (CreatureController c in spawner.Creatures)
            {
                if (c == null || c.state == CreatureState.Underground || c.Ridden || c.lair != null)
                {
                    continue; // lair specimens can't be captured
                }
                double d = (c.WorldPos - p).magnitude;
                if (d <= CaptureRange && d < dist)
                {
                    dist = d;
                    best = c;
                }
            }
            return best;
        }

        // Capture Specimen
        [KSPEvent(guiActive = true, guiName = "Capture Specimen", active = false)]
        public void CaptureSpecimen()
        {
            XenoSpawner spawner = XenoSpawner.Instance;
            if (spawner == null)
            {
                return;
            }
            double dist;
            CreatureController c = NearestCatchable(out dist);
            if (c == null)
            {
                ScreenMessages.PostScreenMessage("Nothing close enough to catch (within " + CaptureRange + " m).", 3f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            double cd;
            ModuleXenoContainment cage = NearestContainer(vessel, out cd);
            // With no container found, cd is double.MaxValue and the range test also fails.
            if (cage == null || cd > ContainerRange)
            {
                ScreenMessages.PostScreenMessage("No CO-Z Containment Unit within " + ContainerRange + " m to put it in.", 4f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            // WhyNot returns a refusal message for this species, or null when it can be stored.
            string why = cage.WhyNot(c.def);
            if (why != null)
            {
                ScreenMessages.PostScreenMessage(why, 5f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            // A fleeing animal may slip away — try again once it has calmed.
            if (c.state == CreatureState.Flee && UnityEngine.Random.value < 0.5f)
            {
                c.Startle(UnityEngine.Random.Range(0f, 360f));
                ScreenMessages.PostScreenMessage("The " + c.def.displayName + " slips away. Try again when it calms down.",
                    3f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            string crew = Crew != null ? Crew.name : vessel.vesselName;
            string biomeName = ScienceUtil.GetBiomedisplayName(c.body, c.biome);
            if (XenoScenario.Instance != null)
            {
                // A capture also counts as an observation of the species.
                XenoScenario.Instance.RecordObservation(c.def, crew, biomeName);
            }
            // The creature is stored, dropped from the spawner's list so later scans skip it, then
            // destroyed.
            cage.Store(c, crew);
            spawner.Creatures.Remove(c);
            Destroy(c.gameObject);
            // Unity defers Destroy to the end of the frame, so c.def is still readable for this
            // message.
            ScreenMessages.PostScreenMessage(
                "<color=#7CFC9A>" + crew + " coaxes the " + c.def.displayName + " into the " + cage.part.partInfo.title + ".</color>",
                4f, ScreenMessageStyle.UPPER_CENTER);
        }

        // Mount/dismount
        [KSPEvent(guiActive = true, guiName = "Mount Creature", active = false)]
        public void MountCreature()
        {
            MountController mc = MountController.Instance;
            if (mc == null)
            {
                return;
            }
            // One event both mounts and dismounts, depending on whether this vessel is already
            // riding.
            if (MountController.IsRiding(vessel))
            {
                mc.Dismount(true);
            }
            else
            {
                mc.TryMount(vessel);
            }
        }

        // Study Fossil
        [KSPEvent(guiActive = true, guiName = "Study Fossil", active = true)]
        public void StudyFossil()
        {
            XenoSpawner spawner = XenoSpawner.Instance;
            if (spawner == null)
            {
                return;
            }
            // Pressing again while a study runs cancels it.
            if (studying != null)
            {
                CancelStudy("Study cancelled.");
                return;
            }
            double dist;
            FossilSite site = spawner.NearestSite(vessel.GetWorldPos3D(), XenoSettings.FossilStudyRange * Mathf.Max(1f, 1f), out dist);
            if (site == null)
            {
                // The wider 500 m search only tells the player how far the nearest outcrop is.
                FossilSite any = spawner.NearestSite(vessel.GetWorldPos3D(), 500f, out dist);
                ScreenMessages.PostScreenMessage(any == null ? "No fossil-bearing rock nearby." : string.Format("Move closer to the outcrop ({0:F0} m).", dist),
                    3f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            if (site.studied)
            {
                ScreenMessages.PostScreenMessage("This outcrop has already been studied.", 3f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            ProtoCrewMember pcm = Crew;
            // The trait match ignores case; an empty part fails any trait requirement.
            if (!string.IsNullOrEmpty(site.def.requiredTrait) && (pcm == null || !string.Equals(pcm.trait, site.def.requiredTrait, StringComparison.OrdinalIgnoreCase)))
            {
                ScreenMessages.PostScreenMessage("Only a " + site.def.requiredTrait + " can interpret these fossils.", 4f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            // An uncrewed part counts as level 0 for the level check and the duration formula.
            int level = pcm != null ? pcm.experienceLevel : 0;
            if (level < site.def.minLevel)
            {
                ScreenMessages.PostScreenMessage(string.Format("Needs a level {0} {1} — the specimen is too fragile.", site.def.minLevel, site.def.requiredTrait), 4f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            studying = site;
            studyProgress = 0f;
            // Higher levels study faster. Example: studyTime 60 at level 2 gives 60 / 1.7, about
            // 35.3 s; level 0 takes the full 60 s.
            studyDuration = site.def.studyTime / (1f + 0.35f * level);
            ScreenMessages.PostScreenMessage("Studying the outcrop… stay close.", 3f, ScreenMessageStyle.UPPER_CENTER);
        }

        /// <summary>
        /// Clears the study state and removes the progress line; an empty reason cancels silently.
        /// </summary>
        private void CancelStudy(string why)
        {
            studying = null;
            ScreenMessages.RemoveMessage(progressMsg);
            if (!string.IsNullOrEmpty(why))
            {
                ScreenMessages.PostScreenMessage(why, 3f, ScreenMessageStyle.UPPER_CENTER);
            }
        }

        private void CompleteStudy()
        {
            // Study state is cleared before awarding, so Update stops advancing this site.
            FossilSite site = studying;
            studying = null;
            ScreenMessages.RemoveMessage(progressMsg);

            string crew = Crew != null ? Crew.name : vessel.vesselName;
            site.MarkStudied();
            bool first = XenoScenario.Instance != null && XenoScenario.Instance.RecordFossil(site.def, site.siteId, crew);
            if (!first)
            {
                ScreenMessages.PostScreenMessage("Another " + site.def.displayName + " specimen recorded.", 3f, ScreenMessageStyle.UPPER_CENTER);
            }
            // Biome comes from the outcrop's coordinates rather than the vessel's position.
            XenoScience.Collect(this, "xenoFossilStudy", site.def.name, site.def.displayName, site.def.scienceValue,
                Geo.Biome(vessel.mainBody, site.lat, site.lon), "Stratigraphic notes and sketches of " + site.def.displayName + ". " + site.def.description);
        }

        public void Update()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null)
            {
                return;
            }
            XenoSpawner spawner = XenoSpawner.Instance;
            if (spawner == null)
            {
                return;
            }

            // Study progress
            if (studying != null)
            {
                // Cancelling uses 1.5 times the study range, so small drift does not interrupt.
                // Example: range 20 m allows starting within 20 m and cancels beyond 30 m.
                if (studying == null || studying.DistanceTo(vessel.GetWorldPos3D()) > XenoSettings.FossilStudyRange * 1.5f)
                {
                    CancelStudy("Moved away from the outcrop; study interrupted.");
                }
                else
                {
                    // TimeWarp.deltaTime makes time warp speed up the study.
                    studyProgress += TimeWarp.deltaTime;
                    // Clamp01 keeps the shown percentage at or below 100%, and P0 formats it as a
                    // whole percent.
                    progressMsg.message = string.Format("Studying {0}: {1:P0}", studying.def.displayName, Mathf.Clamp01(studyProgress / studyDuration));
                    ScreenMessages.PostScreenMessage(progressMsg);
                    if (studyProgress >= studyDuration)
                    {
                        CompleteStudy();
                    }
                }
            }

            // Optional hot key
            if (vessel == FlightGlobals.ActiveVessel && XenoSettings.ObserveKey != KeyCode.None && Input.GetKeyDown(XenoSettings.ObserveKey)
                && !InputLockManager.IsLocked(ControlTypes.ALL_SHIP_CONTROLS) && GUIUtility.keyboardControl == 0)
            {
                // Only the active vessel responds, and only while ship controls aren't locked and
                // no GUI text field has keyboard focus.
                ObserveLifeform();
            }

            // Status fields (~2 Hz)
            uiTimer -= Time.deltaTime;
            // Everything below runs only when the timer expires, so labels and button states can
            // lag by up to half a second.
            if (uiTimer > 0f)
            {
                return;
            }
            uiTimer = 0.5f;

            Vector3d here = vessel.GetWorldPos3D();
            double d;
            // The status display searches out to 2000 m, far beyond any observe range.
            CreatureController c = spawner.NearestCreature(here, 2000f, out d);
            LifeformDef specimenDef = null;
            double specimenDist = double.MaxValue;
            LairInstance specimenLair = LairManager.Instance != null
                ? LairManager.Instance.NearestSpecimen(here, 60.0, out specimenDef, out specimenDist)
                : null;
            // The specimen is shown when there is no creature, when it is closer, or when it is in
            // its range while the creature is out of its own.
            if (specimenLair != null && (c == null || specimenDist < d || (specimenDist <= specimenDef.ObserveRange && d > c.def.ObserveRange)))
            {
                bool specimenKnown = XenoScenario.Instance != null && XenoScenario.Instance.IsDiscovered(specimenDef);
                string specimenName = specimenKnown ? specimenDef.displayName : "Unidentified " + (string.IsNullOrEmpty(specimenDef.guideCategory) ? "lifeform" : specimenDef.guideCategory);
                int cohort;
                int got = specimenLair.CataloguedCount(out cohort);
                // Example: "Unidentified sponge, 12 m (in range) [3/5]", the brackets being
                // species catalogued out of those at the lair.
                nearestLifeStatus = string.Format("{0}, {1:F0} m{2} [{3}/{4}]", specimenName, specimenDist,
                    specimenDist <= specimenDef.ObserveRange ? " (in range)" : string.Empty, got, cohort);
                // The button names its target only while that target is within observe range.
                Events["ObserveLifeform"].guiName = specimenDist <= specimenDef.ObserveRange ? "Observe " + specimenName : "Observe Lifeform";
                // Once per session, a nearby specimen of an unknown species prompts the active
                // vessel to observe it (one global line, so several kits nearby don't repeat it).
                if (!specimenKnown && specimenDist <= specimenDef.ObserveRange + 4f
                    && vessel == FlightGlobals.ActiveVessel && hinted.Add(specimenDef.name))
                {
                    // The 4 m margin lets the hint appear just before the specimen comes into
                    // observe range; hinted.Add returns false for species already hinted.
                    ScreenMessages.PostScreenMessage("Something unfamiliar grows here - Observe it (" + XenoSettings.ObserveKey + ")",
                        4f, ScreenMessageStyle.UPPER_CENTER);
                }
            }
            else if (c != null)
            {
                bool known = XenoScenario.Instance != null && XenoScenario.Instance.IsDiscovered(c.def);
                string shownName = known ? c.def.displayName : "Unidentified lifeform";
                nearestLifeStatus = string.Format("{0}, {1:F0} m{2}", shownName, d, d <= c.def.ObserveRange ? " (in range)" : string.Empty);
                Events["ObserveLifeform"].guiName = d <= c.def.ObserveRange ? "Observe " + shownName : "Observe Lifeform";
            }
            else
            {
                nearestLifeStatus = "none detected";
                Events["ObserveLifeform"].guiName = "Observe Lifeform";
            }

            // Mount button: toggles an active ride, else offers to mount a sleeping animal nearby.
            if (MountController.IsRiding(vessel))
            {
                // While riding, the button stays visible as a dismount control.
                Events["MountCreature"].active = true;
                Events["MountCreature"].guiName = "Dismount (" + XenoSettings.MountKey + ")";
            }
            else
            {
                string unused;
                CreatureController rideable = MountController.FindMountable(vessel, out unused);
                bool near = false;
                // The button appears when any mount-capable creature is within three times its
                // mountRange, even if none can be mounted yet.
                foreach (CreatureController cc in spawner.Creatures)
                {
                    if (cc != null && cc.def.mount != null && ((cc.WorldPos - here).magnitude < cc.def.mount.mountRange * 3f))
                    {
                        near = true;
                        break;
                    }
                }
                Events["MountCreature"].active = near;
                // The label shows what FindMountable found, or explains that only a sleeping
                // animal can be mounted.
                Events["MountCreature"].guiName = rideable != null ? "Mount " + rideable.def.displayName + " (" + XenoSettings.MountKey + ")" : "Mount (needs a sleeping animal)";
            }

            FossilSite site = spawner.NearestSite(here, 2000f, out d);
            if (site != null)
            {
                // Bearing from the vessel to the outcrop, shown as a compass name after the
                // distance.
                double brg = Geo.Bearing(vessel.mainBody, vessel.latitude, vessel.longitude, site.lat, site.lon);
                nearestFossilStatus = string.Format("{0:F0} m {1}{2}", d, Geo.CompassName(brg), site.studied ? " (studied)" : string.Empty);
                Events["StudyFossil"].guiActive = true;
                Events["StudyFossil"].guiName = studying != null ? "Cancel Fossil Study" : "Study Fossil";
            }
            else
            {
                nearestFossilStatus = "none nearby";
                // With no outcrop within 2000 m, the button stays visible only while a study is
                // running, so it can still be cancelled.
                Events["StudyFossil"].guiActive = studying != null;
            }

            // Capture / survey buttons
            double capDist;
            // The capture button depends only on a catchable creature in range; the container
            // check waits until the button is pressed.
            CreatureController catchable = NearestCatchable(out capDist);
            Events["CaptureSpecimen"].active = catchable != null;
            if (catchable != null)
            {
                Events["CaptureSpecimen"].guiName = "Capture " + (XenoScenario.Instance != null && XenoScenario.Instance.IsDiscovered(catchable.def) ? catchable.def.displayName : "Lifeform");
            }
            // Surveying is offered only while the vessel is inside a lair.
            Events["SurveyLair"].active = LairManager.Instance != null && LairManager.Instance.InsideOf(vessel) != null;
        }
    }
}
