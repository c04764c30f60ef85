/*
 * Stores captured creatures as Specimen records, checks whether a lifeform fits (WhyNot), and
 * files each one under a science subject when it is stored. Each physics tick, living specimens
 * draw EC, and aquatic units also draw water; a specimen dies once its starve counter passes
 * survivalTime. lastActiveUT is stamped every flight tick and saved, so OnStart and the static
 * SurvivedUnloaded can measure how long the unit sat unloaded against reserveDays. Update switches
 * the zoo, transfer and fill events on or off once a second, while OnLoad and OnSave persist
 * specimens as SPECIMEN nodes. Cryo units pay a one-off freeze charge and are exempt from both
 * power upkeep and unloaded death.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// CO-Z containment unit for live specimens: life-supported pens, a water-filled aqua-tank or a
    /// cryo-stasis pod. Keeps specimens alive on power (and water), and lets them be listed,
    /// transferred between units, released or handed over to the Xenozoo.
    /// </summary>
    public class ModuleXenoContainment : PartModule, IScienceDataContainer
    {
        /// <summary>
        /// Total volume in the units returned by VolumeOf, compared against Used in WhyNot.
        /// </summary>
        [KSPField]
        public float capacity = 4f;

        /// <summary>
        /// Compared against the lifeform's size in WhyNot, after the megafauna check.
        /// </summary>
        [KSPField]
        public float maxSpecimenSize = 3.5f;        // m

        /// <summary>
        /// EC per second for each living specimen, drawn as one request for all of them in
        /// FixedUpdate.
        /// </summary>
        [KSPField]
        public float ecPerSpecimen = 0.03f;

        /// <summary>
        /// Each specimen's starve counter grows by dt while unsupported and drains back toward zero
        /// while supported; it dies when the counter exceeds this value.
        /// </summary>
        [KSPField]
        public float survivalTime = 60f;            // s without life support before a specimen dies

        /// <summary>
        /// Used for the subject's science cap in Store, for living specimens in GetData, and for
        /// the amount submitted in TransferToZoo.
        /// </summary>
        [KSPField]
        public float liveMultiplier = 3f;

        /// <summary>
        /// Applied only in GetData, to specimens that have died.
        /// </summary>
        [KSPField]
        public float deadMultiplier = 1.2f;

        [KSPField]
        public string experimentID = "xenoSpecimen";

        [KSPField]
        public bool aquatic = false;

        [KSPField]
        public string waterResource = "HabitatWater";

        /// <summary>
        /// Water per second for each living specimen, requested only after the power draw has
        /// succeeded.
        /// </summary>
        [KSPField]
        public float waterPerSpecimen = 0.05f;

        /// <summary>
        /// Below this fill fraction the tank refuses new specimens in WhyNot and counts as
        /// unsupported in FixedUpdate.
        /// </summary>
        [KSPField]
        public float minWaterFraction = 0.3f;

        [KSPField]
        public bool cryo = false;

        /// <summary>
        /// Charged once per stored specimen in Store; after that, FixedUpdate draws nothing for
        /// cryo units.
        /// </summary>
        [KSPField]
        public float freezeEC = 40f;

        [KSPField]
        public float reserveDays = 10f;             // days unattended (unloaded) that specimens survive

        /// <summary>
        /// A value of -1 (or any value of zero or less) means the unit was never stamped, and both
        /// the OnStart and SurvivedUnloaded checks treat that as survived.
        /// </summary>
        [KSPField(isPersistant = true)]
        public double lastActiveUT = -1.0;

        [KSPField(guiActive = true, guiActiveEditor = true, guiName = "Specimens")]
        public string status = "empty";

        /// <summary>
        /// Public because TransferSpecimens adds directly to another unit's list.
        /// </summary>
        public readonly List<Specimen> specimens = new List<Specimen>();

        /// <summary>
        /// Countdown in seconds that limits the event-visibility work in Update to once a second.
        /// </summary>
        private float zooCheck;

        /// <summary>
        /// Volume is saved at capture, so capacity checks never depend on a database lookup; starve
        /// counts seconds spent without life support.
        /// </summary>
        public class Specimen
        {
            public string species;
            public string biome;
            public string subjectId;
            public string title;
            public string catcher;
            public double caughtUT;
            public float volume;
            public float starve;
            public bool alive = true;
        }

        public static float VolumeOf(LifeformDef d)
        {
            // Volume grows with the cube of size: a 2 m creature takes 0.08*8 = 0.64 units, and a
            // 3.5 m one takes 3.43, nearly filling the default capacity of 4.
            return 0.08f * d.size * d.size * d.size;
        }

        public float Used
        {
            // Recomputed on every call, and includes dead specimens, so corpses still take up
            // room.
            get { return specimens.Sum(s => s.volume); }
        }

        public float WaterFraction
        {
            get
            {
                // Non-aquatic units, or a part without the water resource, report a full tank so
                // every water check passes.
                if (!aquatic || part.Resources == null || !part.Resources.Contains(waterResource)) return 1f;
                PartResource water = part.Resources[waterResource];
                // A tank with zero capacity reads as empty rather than dividing by zero.
                return water.maxAmount > 0.0 ? (float)(water.amount / water.maxAmount) : 0f;
            }
        }

        public override string GetInfo()
        {
            // Cryo is tested first, so a part with both cryo and aquatic set shows the cryo
            // description.
            if (cryo)
            {
                return string.Format("Cryogenic stasis for live specimens: frozen on capture, revived at the Xenozoo.\n<b>Capacity:</b> {0:F1} units\n<b>Largest specimen:</b> {1:F1} m\n<b>Freezing:</b> {2:F0} EC per specimen, then no power at all\n<b>Survives:</b> any journey (other units manage {3:F0} days unattended)\n<b>Recovery value:</b> {4:F0}x field notes",
                    capacity, maxSpecimenSize, freezeEC, reserveDays, liveMultiplier);
            }
            if (aquatic)
            {
                return string.Format("Water-filled holding tank for live aquatic specimens.\n<b>Capacity:</b> {0:F1} units\n<b>Largest specimen:</b> {1:F1} m\n<b>Power:</b> {2:F2} EC/s per specimen\n<b>Water:</b> fill while splashed down; filters use {3:F2} u/s per specimen\n<b>Recovery value:</b> {4:F0}x field notes alive",
                    capacity, maxSpecimenSize, ecPerSpecimen, waterPerSpecimen, liveMultiplier);
            }
            return string.Format("Life-supported holding pens for live specimens.\n<b>Capacity:</b> {0:F1} units\n<b>Largest specimen:</b> {1:F1} m (megafauna will not fit)\n<b>Power:</b> {2:F2} EC/s per specimen\n<b>Recovery value:</b> {3:F0}x field notes alive, {4:F1}x dead",
                capacity, maxSpecimenSize, ecPerSpecimen, liveMultiplier, deadMultiplier);
        }

        /// <summary>Why this unit cannot take the given lifeform, or null if it can.</summary>
        public string WhyNot(LifeformDef d)
        {
            // Checks run in order and only the first failing reason is returned; null means the
            // lifeform is accepted.
            if (aquatic && !ZooDefs.Aquatic(d))
                return "The " + part.partInfo.title + " is a water tank: the " + d.displayName + " would drown.";
            // Plain pens accept amphibious aquatic species, and cryo pods accept any aquatic
            // species.
            if (!aquatic && !cryo && ZooDefs.Aquatic(d) && !d.amphibious)
                return "The " + d.displayName + " is aquatic: it needs a CO-Z/A Aqua-Tank (or a Cryo-Stasis Pod).";
            if (aquatic && WaterFraction < minWaterFraction)
                return "The Aqua-Tank is nearly dry. Fill it while splashed down first.";
            // Unique lifeforms, or anything over 8 m, are refused whatever maxSpecimenSize allows.
            if (d.unique || d.size > 8f)
                return "The " + d.displayName + " is megafauna - it will not fit in a CO-Z unit (and would not appreciate the attempt).";
            if (d.size > maxSpecimenSize)
                return string.Format("The {0} is too big for the containment hatch ({1:F1} m, max {2:F1} m).", d.displayName, d.size, maxSpecimenSize);
            // The 0.0001 tolerance absorbs float rounding, so a specimen that exactly fills the
            // remaining space is still accepted.
            if (Used + VolumeOf(d) > capacity + 0.0001f)
                return string.Format("Not enough room: {0:F2} units needed, {1:F2} free.", VolumeOf(d), capacity - Used);
            return null;
        }

        /// <summary>
        /// Store adds the specimen without calling WhyNot; size, capacity and habitat rules hold
        /// only if the caller checks WhyNot first.
        /// </summary>
        public void Store(CreatureController c, string catcher)
        {
            LifeformDef def = c.def;
            ScienceExperiment experiment = ResearchAndDevelopment.GetExperiment(experimentID);
            // Without the experiment definition, the subject id falls back to the species name and
            // the title to a generic label.
            string subjectId = def.name;
            string title = "Live specimen: " + def.displayName;
            if (experiment != null)
            {
                ExperimentSituations situation = ScienceUtil.GetExperimentSituation(vessel);
                ScienceSubject subject = ResearchAndDevelopment.GetExperimentSubject(experiment, situation, def.name, def.displayName,
                    c.body, c.biome, ScienceUtil.GetBiomedisplayName(c.body, c.biome));
                // The cap equals the full live value scaled by the situation's subject value,
                // matching what TransferToZoo later submits.
                subject.scienceCap = def.scienceValue * liveMultiplier * subject.subjectValue;
                subjectId = subject.id;
                title = experiment.experimentTitle + ": " + def.displayName + " (" + c.body.displayName.LocalizeRemoveGender() + ")";
            }

            // A new specimen starts alive with a starve counter of zero.
            specimens.Add(new Specimen
            {
                species = def.name,
                biome = c.biome,
                subjectId = subjectId,
                title = title,
                catcher = catcher,
                caughtUT = Planetarium.GetUniversalTime(),
                volume = VolumeOf(def)
            });

            // The specimen stays stored even if the freeze charge cannot be drawn; only a warning
            // is shown.
            if (cryo && !PartUtil.DrawEC(part, freezeEC, 1.0))
                ScreenMessages.PostScreenMessage("Freezing on reserve power: recharge the batteries.", 4f, ScreenMessageStyle.UPPER_LEFT);
            UpdateStatus();
        }

        public void UpdateStatus()
        {
            if (specimens.Count == 0)
            {
                status = string.Format("empty (0/{0:F1})", capacity);
                return;
            }
            int dead = specimens.Count(s => !s.alive);
            // For example, three specimens with one dead and 1.92 units used show as "3, 1 dead
            // (1.9/4.0)".
            status = string.Format("{0}{1} ({2:F1}/{3:F1})", specimens.Count, dead > 0 ? ", " + dead + " dead" : "", Used, capacity);
        }

        public override void OnStart(StartState state)
        {
            // Status is refreshed in the editor too; the survival check below runs only in flight.
            UpdateStatus();
            if (state == StartState.Editor || !HighLogic.LoadedSceneIsFlight) return;

            // specimens left unattended longer than the reserves last die (except in cryo)
            double now = Planetarium.GetUniversalTime();
            // Gaps of 600 seconds or less count as continuous activity, and an unstamped unit is
            // skipped.
            if (lastActiveUT > 0.0 && now - lastActiveUT > 600.0 && !cryo)
            {
                if (specimens.Any(s => s.alive))
                {
                    double days = (now - lastActiveUT) / ZooScenario.DaySeconds;
                    // For example, with reserveDays at 10, a 12-day absence kills every specimen,
                    // while a 9-day absence leaves them untouched.
                    if (days > reserveDays)
                    {
                        foreach (Specimen s in specimens)
                            s.alive = false;
                        ScreenMessages.PostScreenMessage(string.Format("<color=#FF8060>{0}: the life-support reserves ran out {1:F0} days into the trip. The specimens have died. (Long journeys need a Cryo-Stasis Pod.)</color>",
                            part.partInfo.title, reserveDays), 10f, ScreenMessageStyle.UPPER_LEFT);
                        UpdateStatus();
                    }
                }
            }
            // Stamped even when nothing died, so the next gap is measured from this load.
            lastActiveUT = now;
        }

        /// <summary>Whether specimens in an unloaded unit with these saved values are still alive.</summary>
        public static bool SurvivedUnloaded(ConfigNode moduleValues, bool isCryo, float reserve)
        {
            if (isCryo || moduleValues == null) return true;
            double last = -1.0;
            moduleValues.TryGetValue("lastActiveUT", ref last);
            if (last <= 0.0) return true;
            return (Planetarium.GetUniversalTime() - last) / ZooScenario.DaySeconds <= reserve;
        }

        /// <summary>
        /// lastActiveUT is stamped before the early returns, so empty and cryo units also record
        /// that they were active.
        /// </summary>
        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight) return;
            lastActiveUT = Planetarium.GetUniversalTime();
            if (specimens.Count == 0) return;

            int living = specimens.Count(s => s.alive);
            if (living == 0 || cryo) return;

            float dt = TimeWarp.fixedDeltaTime;
            // All living specimens are paid for in one draw; if it fails, every one of them is
            // unsupported this tick.
            bool supported = PartUtil.DrawEC(part, ecPerSpecimen * living, dt);
            if (aquatic && supported)
            {
                // The requested amount is not checked; support depends on the fill fraction left
                // after the request.
                part.RequestResource(waterResource, (double)waterPerSpecimen * living * dt);
                if (WaterFraction < minWaterFraction) supported = false;
            }

            foreach (Specimen s in specimens)
            {
                if (!s.alive) continue;
                // For example, with survivalTime 60, 45 s unpowered then 10 s powered leaves
                // starve at 35, and a further 26 s unpowered reaches 61 and kills it.
                s.starve = supported ? Mathf.Max(0f, s.starve - dt) : s.starve + dt;
                if (s.starve > survivalTime)
                {
                    s.alive = false;
                    LifeformDef def;
                    XenoDatabase.Lifeforms.TryGetValue(s.species, out def);
                    ScreenMessages.PostScreenMessage("<color=#FF8060>CO-Z unit lost power: the " + (def != null ? def.displayName : s.species) + " specimen has died.</color>",
                        6f, ScreenMessageStyle.UPPER_LEFT);
                    UpdateStatus();
                }
            }
        }

        [KSPEvent(guiActive = true, guiActiveUnfocused = true, externalToEVAOnly = false, unfocusedRange = 6f, guiName = "List Specimens")]
        public void ListSpecimens()
        {
            if (specimens.Count == 0)
            {
                ScreenMessages.PostScreenMessage("The CO-Z unit is empty.", 3f, ScreenMessageStyle.UPPER_LEFT);
                return;
            }
            // Species missing from the database are listed by their stored key.
            string list = string.Join("\n", specimens.Select(x =>
            {
                LifeformDef def;
                XenoDatabase.Lifeforms.TryGetValue(x.species, out def);
                return (def != null ? def.displayName : x.species) + (x.alive ? "" : " (dead)") + ", caught by " + x.catcher;
            }).ToArray());
            ScreenMessages.PostScreenMessage(list, 6f, ScreenMessageStyle.UPPER_LEFT);
        }

        [KSPEvent(guiActive = true, guiActiveUnfocused = true, externalToEVAOnly = false, unfocusedRange = 6f, guiName = "Fill Tank", active = false)]
        public void FillTank()
        {
            // Without the water resource the event does nothing at all.
            if (!aquatic || part.Resources == null || !part.Resources.Contains(waterResource)) return;
            // Either the whole vessel is splashed or this part touches water.
            if (!vessel.Splashed && !part.WaterContact)
            {
                ScreenMessages.PostScreenMessage("The tank fills from the water around it: splash down first.", 3f, ScreenMessageStyle.UPPER_LEFT);
                return;
            }
            PartResource water = part.Resources[waterResource];
            // Filling is instant and free, straight to capacity.
            water.amount = water.maxAmount;
            ScreenMessages.PostScreenMessage("Aqua-Tank filled with " + (vessel.mainBody != null ? vessel.mainBody.displayName.LocalizeRemoveGender() : "local") + " water.",
                3f, ScreenMessageStyle.UPPER_LEFT);
        }

        [KSPEvent(guiActive = true, guiActiveUnfocused = true, externalToEVAOnly = false, unfocusedRange = 6f, guiName = "Transfer Specimens", active = false)]
        public void TransferSpecimens()
        {
            // Every other containment module on the vessel is a candidate, in the order the vessel
            // returns them.
            List<ModuleXenoContainment> others = vessel.FindPartModulesImplementing<ModuleXenoContainment>().Where(m => m != this).ToList();
            int moved = 0;
            // The loop runs over a copy because specimens are removed from the live list as they
            // move.
            foreach (Specimen s in specimens.ToList())
            {
                LifeformDef def;
                if (!XenoDatabase.Lifeforms.TryGetValue(s.species, out def)) continue;
                // Each specimen goes to the first unit that accepts it; the target's Used already
                // counts specimens moved earlier in this loop, so capacity holds across the
                // transfer.
                ModuleXenoContainment target = others.FirstOrDefault(m => m.WhyNot(def) == null);
                // Dead specimens also move; those with no fitting unit or an unknown species stay
                // here.
                if (target == null) continue;
                specimens.Remove(s);
                target.specimens.Add(s);
                target.UpdateStatus();
                moved++;
            }
            UpdateStatus();
            ScreenMessages.PostScreenMessage(moved > 0 ? moved + " specimen(s) transferred." : "No other unit on this vessel can take them.",
                3f, ScreenMessageStyle.UPPER_LEFT);
        }

        private void Update()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null) return;
            zooCheck -= Time.deltaTime;
            if (zooCheck > 0f) return;
            // Resetting to one second means the event states below lag behind changes by up to a
            // second.
            zooCheck = 1f;

            BaseEvent toZoo = Events["TransferToZoo"];
            // The vessel counts as at the zoo within 450 m of the facility when landed, splashed,
            // on EVA or moving under 1 m/s.
            bool atZoo = ZooFacility.Instance != null && ZooFacility.Instance.Near(vessel, 450.0)
                && (vessel.Landed || vessel.Splashed || vessel.isEVA || vessel.srfSpeed < 1.0);
            if (toZoo != null)
                toZoo.active = atZoo && specimens.Any(s => s.alive);

            BaseEvent transfer = Events["TransferSpecimens"];
            if (transfer != null)
                transfer.active = specimens.Count > 0 && vessel.parts.Count(p => p.FindModuleImplementing<ModuleXenoContainment>() != null) > 1;

            BaseEvent fill = Events["FillTank"];
            if (fill != null)
                fill.active = aquatic && (vessel.Splashed || part.WaterContact) && WaterFraction < 0.999f;
        }

        [KSPEvent(guiActive = true, guiActiveUnfocused = true, externalToEVAOnly = false, unfocusedRange = 8f, guiName = "Transfer to Xenozoo", active = false)]
        public void TransferToZoo()
        {
            ZooScenario zoo = ZooScenario.Instance;
            if (zoo == null) return;

            int delivered = 0;
            float science = 0f;
            var messages = new List<string>();
            // Only living specimens are offered, and over a copy, since delivered ones are
            // removed.
            foreach (Specimen s in specimens.Where(x => x.alive).ToList())
            {
                LifeformDef def;
                if (!XenoDatabase.Lifeforms.TryGetValue(s.species, out def)) continue;

                string origin = (def.celestialBody != null ? def.celestialBody.displayName.LocalizeRemoveGender() : def.body)
                    + (string.IsNullOrEmpty(s.biome) ? "" : ", " + s.biome);
                string message;
                // The zoo's message is kept even when it refuses; a null resident leaves the
                // specimen in the unit.
                ZooResident resident = zoo.Deposit(def, origin, s.catcher, out message, true);
                messages.Add(message);
                if (resident == null) continue;

                if (ResearchAndDevelopment.Instance != null)
                {
                    // The subject saved at capture is looked up again; if it is not found, the
                    // specimen is still delivered but earns no science.
                    ScienceSubject subject = ResearchAndDevelopment.GetSubjectByID(s.subjectId);
                    if (subject != null)
                        science += ResearchAndDevelopment.Instance.SubmitScienceData(def.scienceValue * liveMultiplier, subject, 1f, null, false);
                }
                specimens.Remove(s);
                delivered++;
            }
            UpdateStatus();
            // Science below 0.05 is left out of the message.
            ScreenMessages.PostScreenMessage("<color=#9FE07F>" + string.Join("\n", messages.ToArray())
                + (science > 0.05f ? string.Format("\n+{0:F1} science", science) : "") + "</color>", 7f, ScreenMessageStyle.UPPER_LEFT);
        }

        [KSPEvent(guiActive = true, guiActiveUnfocused = true, externalToEVAOnly = false, unfocusedRange = 6f, guiName = "Release Specimens")]
        public void ReleaseSpecimens()
        {
            // An empty unit returns silently without a message.
            if (specimens.Count == 0) return;

            XenoSpawner spawner = XenoSpawner.Instance;
            int released = 0;
            foreach (Specimen s in specimens)
            {
                LifeformDef def;
                // Only living specimens whose home body is the one the vessel is on are respawned;
                // dead or foreign ones are discarded by the Clear below.
                if (!s.alive || spawner == null || !XenoDatabase.Lifeforms.TryGetValue(s.species, out def)
                    || def.celestialBody != vessel.mainBody) continue;

                double lat = vessel.latitude;
                double lon = vessel.longitude;
                // Each creature appears at a random offset of -6 to 6 along both axes passed to
                // Geo.Offset.
                Geo.Offset(vessel.mainBody, ref lat, ref lon, UnityEngine.Random.Range(-6f, 6f), UnityEngine.Random.Range(-6f, 6f));
                CreatureController creature = spawner.Spawn(def, vessel.mainBody, lat, lon);
                if (creature != null)
                {
                    creature.Startle(UnityEngine.Random.Range(0f, 360f));
                    released++;
                }
            }
            ScreenMessages.PostScreenMessage(released > 0 ? released + " specimen(s) released. They do not look back." : "Specimens disposed of.",
                4f, ScreenMessageStyle.UPPER_LEFT);
            // The unit is emptied whether or not any spawn succeeded.
            specimens.Clear();
            UpdateStatus();
        }

        public override void OnLoad(ConfigNode node)
        {
            // Clearing first keeps a reload from duplicating specimens.
            specimens.Clear();
            foreach (ConfigNode n in node.GetNodes("SPECIMEN"))
            {
                var s = new Specimen();
                s.species = n.GetValue("species");
                s.biome = n.GetValue("biome") ?? "";
                // Missing subject ids and titles fall back to the species name, and missing biome
                // or catcher to empty strings.
                s.subjectId = n.GetValue("subjectId") ?? s.species;
                s.title = n.GetValue("title") ?? s.species;
                s.catcher = n.GetValue("catcher") ?? "";
                // A missing alive value leaves the field at its default of true.
                n.TryGetValue("alive", ref s.alive);
                n.TryGetValue("caughtUT", ref s.caughtUT);
                n.TryGetValue("volume", ref s.volume);
                n.TryGetValue("starve", ref s.starve);
                // Entries without a species are dropped.
                if (!string.IsNullOrEmpty(s.species))
                    specimens.Add(s);
            }
            UpdateStatus();
        }

        public override void OnSave(ConfigNode node)
        {
            foreach (Specimen s in specimens)
            {
                ConfigNode n = node.AddNode("SPECIMEN");
                n.AddValue("species", s.species);
                n.AddValue("biome", s.biome);
                n.AddValue("subjectId", s.subjectId);
                n.AddValue("title", s.title);
                n.AddValue("catcher", s.catcher);
                n.AddValue("alive", s.alive);
                n.AddValue("caughtUT", s.caughtUT);
                n.AddValue("volume", s.volume);
                n.AddValue("starve", s.starve);
            }
            // ScienceData nodes are written alongside; OnLoad rebuilds specimens from SPECIMEN
            // nodes only.
            foreach (ScienceData data in GetData())
                data.Save(node.AddNode("ScienceData"));
        }

        public ScienceData[] GetData()
        {
            var result = new List<ScienceData>();
            // One data item per specimen, alive or dead.
            foreach (Specimen s in specimens)
            {
                LifeformDef def;
                XenoDatabase.Lifeforms.TryGetValue(s.species, out def);
                // Species missing from the database are valued at a base of 10.
                float baseValue = def != null ? def.scienceValue : 10f;
                // For example, a scienceValue of 20 gives 60 alive or 24 dead with the default
                // multipliers.
                float amount = baseValue * (s.alive ? liveMultiplier : deadMultiplier);
                // Transmit and lab values are zero in every item.
                result.Add(new ScienceData(amount, 0f, 0f, s.subjectId, s.title + (s.alive ? "" : " (preserved)"), false, part.flightID));
            }
            return result.ToArray();
        }

        public int GetScienceCount()
        {
            return specimens.Count;
        }

        public bool IsRerunnable()
        {
            return true;
        }

        public void ReturnData(ScienceData data)
        {
        }

        public void ReviewData()
        {
            ListSpecimens();
        }

        public void ReviewDataItem(ScienceData data)
        {
            ListSpecimens();
        }

        public void DumpData(ScienceData data)
        {
            // Only the first specimen with a matching subject id is removed, so specimens sharing
            // an id leave one per call.
            Specimen s = specimens.FirstOrDefault(x => x.subjectId == data.subjectID);
            if (s != null)
                specimens.Remove(s);
            UpdateStatus();
        }
    }
}
