/*
 * Runs a crewed lab that works through a vessel's unanalysed items one at a time: specimens held
 * in containment modules and fossil sample data in science containers. Pending builds the
 * candidate list, and NextJob copies its first entry into the persistent jobKey, jobTitle and
 * jobProgress fields. FixedUpdate adds progress from elapsed universal time, scaled by scientist
 * rate and delivered power. When progress reaches JobSeconds, Complete rechecks that the item is
 * aboard, records it with the scenario, hands it to Deliver for science and takes the next job.
 * lastUT is stamped every tick and on load, where time spent unloaded is banked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// A lab module that analyses CO-Z specimens and fossil survey samples aboard the vessel:
    /// scientists in the part work through one item at a time, drawing EC,
    /// then science is credited and the tree-of-life evidence count advanced.
    /// Jobs survive via persistent fields and elapsed game time is banked on load.
    /// </summary>
    public class ModuleXenoAnalysis : PartModule
    {
        [KSPField] public float hoursPerItem = 3f;          // one scientist's hours per specimen/sample
        [KSPField] public float ecPerSecond = 1.5f;         // draw while working
        [KSPField] public float specimenMultiplier = 2f;    // analysed specimens pay on a premium over the rough birth-site reading
        [KSPField] public float fossilMultiplier = 2f;      // fossil lab studies likewise beat the drilling estimate
        [KSPField] public string experimentID = "xenoAnalysis";
        [KSPField] public string fossilExperimentID = "xenoFossilStudy";
        [KSPField(guiActive = true, guiName = "Xeno analysis")] public string status = "idle";
        [KSPField(isPersistant = true)] public bool running;
        [KSPField(isPersistant = true)] public double jobProgress;  // seconds scaled by the scientists' rate
        [KSPField(isPersistant = true)] public string jobKey = string.Empty; // "species:name" or "fossil:name"
        [KSPField(isPersistant = true)] public string jobTitle = string.Empty;
        /// <summary>
        /// A value of -1 means never stamped; the first tick then counts no time and load-time
        /// banking is skipped.
        /// </summary>
        [KSPField(isPersistant = true)] public double lastUT = -1;

        /// <summary>
        /// Counts down to the next once-per-second UI refresh in Update.
        /// </summary>
        private float uiTimer;

        public override string GetInfo()
        {
            return string.Format("Analyses daltarex specimens (CO-Z units) and fossil samples carried on the vessel.\n" +
                "<b>Time:</b> {0:F0} h per item, faster with more experienced scientists\n" +
                "<b>Power:</b> {1:F1} EC/s while working\n" +
                "<b>Each analysis:</b> new science and +1 evidence for the tree of life",
                hoursPerItem, ecPerSecond);
        }

        /// <summary>
        /// A default Item has a null key, which Complete uses to tell that a job's item is no
        /// longer found.
        /// </summary>
        private struct Item
        {
            public string key, title;
            public float value;
            public CelestialBody body;
        }

        /// <summary>
        /// Specimens are listed before fossils, so whenever a specimen is pending, NextJob takes it
        /// first. Keys already in the scenario's Analysed set, or already listed in this call, are
        /// skipped, so several specimens of one species give one job.
        /// </summary>
        private List<Item> Pending()
        {
            var list = new List<Item>();
            var scn = XenoScenario.Instance;
            // An empty list here is read by NextJob as nothing to do.
            if (scn == null || vessel == null) return list;
            // specimens: one job per species not yet analysed
            var seenSpecies = new HashSet<string>();
            foreach (var cont in vessel.FindPartModulesImplementing<ModuleXenoContainment>())
                foreach (var spec in cont.specimens)
                {
                    // Specimens whose species is not in the lifeform database are ignored.
                    if (!XenoDatabase.Lifeforms.TryGetValue(spec.species, out var def)) continue;
                    string key = "species:" + def.name;
                    if (scn.Analysed.Contains(key) || !seenSpecies.Add(key)) continue;
                    list.Add(new Item { key = key, title = def.displayName + " specimen", value = def.scienceValue * specimenMultiplier, body = def.celestialBody });
                }
            // fossils: stored on the vessel as their own science data (subjectID xenoFossilStudy@...)
            var fossils = XenoDatabase.Fossils.Values.OrderByDescending(f => f.name.Length).ToList();
            foreach (var sc in vessel.FindPartModulesImplementing<IScienceDataContainer>())
            {
                foreach (var data in sc.GetData())
                {
                    if (data == null || data.subjectID == null || !data.subjectID.StartsWith(fossilExperimentID + "@")) continue;
                    var fd = fossils.FirstOrDefault(f => data.subjectID.EndsWith("_" + f.name, StringComparison.Ordinal));
                    if (fd == null) continue;
                    string key = "fossil:" + fd.name;
                    if (scn.Analysed.Contains(key) || !seenSpecies.Add(key)) continue;
                    list.Add(new Item { key = key, title = fd.displayName + " sample", value = fd.scienceValue * fossilMultiplier, body = fd.celestialBody });
                }
            }
            return list;
        }

        // each scientist in the part adds 1 plus 0.5 per experience level
        private float Rate()
        {
            // Only crew in this part count. A level 0 and a level 3 scientist give 1 + 2.5 = 3.5;
            // with no scientists the rate is 0 and progress stops.
            float r = 0f;
            foreach (var c in part.protoModuleCrew)
                if (c != null && c.experienceTrait != null && c.experienceTrait.TypeName == "Scientist")
                    r += 1f + 0.5f * c.experienceLevel;
            return r;
        }

        /// <summary>
        /// Progress is measured in scientist-seconds. For example, 3 h gives 10800, so a rate of
        /// 3.5 finishes in about 3086 s of game time.
        /// </summary>
        private double JobSeconds { get { return Math.Max(60d, hoursPerItem * 3600d); } } // a minute floor

        [KSPEvent(guiActive = true, guiName = "Start Xeno Analysis")]
        public void StartAnalysis()
        {
            if (Rate() <= 0f) { ScreenMessages.PostScreenMessage("A scientist must be working in the lab.", 4f, ScreenMessageStyle.UPPER_LEFT); return; }
            // An existing job is kept, so starting again resumes a paused item with its progress.
            if (string.IsNullOrEmpty(jobKey) && !NextJob()) { ScreenMessages.PostScreenMessage("Nothing new to analyse: bring CO-Z specimens or fossil survey samples aboard.", 5f, ScreenMessageStyle.UPPER_LEFT); return; }
            running = true;
            // Stamped so that only time from now on counts as work.
            lastUT = Planetarium.GetUniversalTime();
            ScreenMessages.PostScreenMessage("Analysing " + jobTitle + "…", 3f, ScreenMessageStyle.UPPER_LEFT);
            UpdateUI();
        }

        [KSPEvent(guiActive = true, guiName = "Stop Xeno Analysis", active = false)]
        public void StopAnalysis()
        {
            // The job and its progress are kept; UpdateUI then shows it as paused.
            running = false;
            UpdateUI();
        }

        [KSPEvent(guiActive = true, guiName = "List Analysable Items")]
        public void ListPending()
        {
            var pending = Pending();
            string msg = pending.Count == 0 ? "Nothing new to analyse on this vessel."
                : "Awaiting analysis:\n" + string.Join("\n", pending.Select(p => p.title).ToArray());
            ScreenMessages.PostScreenMessage(msg, 6f, ScreenMessageStyle.UPPER_LEFT);
        }

        // true if a job was taken; false (and a cleared job) when nothing is left to analyse
        private bool NextJob()
        {
            var pending = Pending();
            // Clearing the job lets FixedUpdate, StartAnalysis and UpdateUI treat an empty jobKey
            // as no work.
            if (pending.Count == 0) { jobKey = string.Empty; jobTitle = string.Empty; jobProgress = 0; return false; }
            jobKey = pending[0].key;
            jobTitle = pending[0].title;
            jobProgress = 0;
            return true;
        }

        public override void OnStart(StartState state)
        {
            if (!HighLogic.LoadedSceneIsFlight) return;
            double ut = Planetarium.GetUniversalTime();
            if (running && lastUT > 0d && ut > lastUT && !string.IsNullOrEmpty(jobKey)) // bank time elapsed while unloaded
                jobProgress += (ut - lastUT) * Rate();
            lastUT = ut;
            UpdateUI();
        }

        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null) return;
            double ut = Planetarium.GetUniversalTime();
            // lastUT advances on every tick, even while stopped, so a paused interval is never
            // later counted as work; a clock that went backwards gives zero.
            double dt = lastUT > 0d ? Math.Max(0d, ut - lastUT) : 0d; lastUT = ut;
            if (!running) return;
            float rate = Rate();
            if (rate <= 0f) return; // no scientist aboard: wait
            if (string.IsNullOrEmpty(jobKey) && !NextJob()) // take the next item, or stop when none is left
            {
                running = false;
                ScreenMessages.PostScreenMessage("Xeno analysis: all items analysed.", 4f, ScreenMessageStyle.UPPER_LEFT);
                return;
            }
            // Checked after job selection, so a job can be picked up on a tick with no elapsed
            // time.
            if (dt <= 0d) return;
            double efficacy = 1d;
            if (ecPerSecond > 0f)
            {
                double want = ecPerSecond * dt;
                double got = part.RequestResource("ElectricCharge", want);
                // Progress scales with the share of power received. At 1.5 EC/s over a 0.02 s
                // tick, 0.03 EC is wanted, and receiving 0.015 halves progress. Under 5% no
                // progress is made at all.
                efficacy = want > 0d ? Math.Min(1d, got / want) : 1d;
                if (efficacy < 0.05) { if (uiTimer <= 0f) status = "no power"; return; }
            }
            jobProgress += dt * rate * efficacy;
            if (jobProgress >= JobSeconds) Complete();
        }

        private void Complete()
        {
            // The item is looked up again because it may have left the vessel, or entered the
            // Analysed set, since the job began.
            var item = Pending().FirstOrDefault(p => p.key == jobKey);
            string completedKey = jobKey;
            string completedTitle = jobTitle;
            // The job is cleared before either return, so an abandoned item is not kept as the
            // current job.
            jobKey = string.Empty; jobTitle = string.Empty; jobProgress = 0;
            if (item.key == null) // the sample left the vessel mid-work: nothing to credit
            {
                XenoLog.Info("Analysis of " + completedTitle + " abandoned: the sample is no longer aboard");
                return;
            }
            var scn = XenoScenario.Instance;
            // Recorded before Deliver, so the evidence counts even if Deliver returns early or
            // fails.
            if (scn != null) scn.RecordAnalysis(completedKey); // evidence even while science is locked behind containment
            ScreenMessages.PostScreenMessage("<color=#9FE0B0>Lab analysis complete: " + completedTitle + "</color>", 6f, ScreenMessageStyle.UPPER_LEFT);
            Deliver(item);
            // Takes the next item at once, so a running lab chains through all pending items.
            if (!NextJob())
            {
                running = false;
                ScreenMessages.PostScreenMessage("Xeno analysis: all items analysed.", 4f, ScreenMessageStyle.UPPER_LEFT);
            }
            UpdateUI();
        }

        private void Deliver(Item item)
        {
            try
            {
                // Sandbox games get no science here, only the evidence recorded in Complete.
                if (HighLogic.CurrentGame == null || HighLogic.CurrentGame.Mode == Game.Modes.SANDBOX) return;
                var exp = ResearchAndDevelopment.GetExperiment(experimentID);
                if (exp == null) { XenoLog.Warn("Experiment " + experimentID + " not defined"); return; }
                var body = item.body ?? vessel.mainBody;
                // Colons become underscores, so species:foo becomes the subject id species_foo,
                // one landed subject per item.
                string subjectId = item.key.Replace(':', '_');
                // one landed subject per analysed item
                var subject = ResearchAndDevelopment.GetExperimentSubject(exp, ExperimentSituations.SrfLanded, subjectId, item.title, body, string.Empty, string.Empty);
                // Both the cap and the data amount scale with item.value, the database value times
                // the matching multiplier.
                subject.scienceCap = item.value * subject.subjectValue;
                string fullTitle = exp.experimentTitle + ": " + item.title + " (" + body.displayName.LocalizeRemoveGender() + ")";
                var data = new ScienceData(item.value * subject.dataScale, 1f, 0f, subject.id, fullTitle, false, part.flightID);
                // when recovery is required, store the results in the vessel's science container; otherwise submit directly
                var container = XenoSettings.RequireRecoveryForScience ? vessel.FindPartModuleImplementing<ModuleScienceContainer>() : null;
                // Data is stored only when a container exists, does not already hold the same data
                // and accepts it; in every other case it falls through to direct submission.
                if (container != null && !container.HasData(data) && container.AddData(data))
                {
                    ScreenMessages.PostScreenMessage("Analysis results stored: " + item.title, 3f, ScreenMessageStyle.UPPER_CENTER);
                    return;
                }
                if (ResearchAndDevelopment.Instance != null)
                {
                    // Submits the full data amount with a scale of 1; the returned credited value
                    // is what the message shows.
                    float credited = ResearchAndDevelopment.Instance.SubmitScienceData(data.dataAmount, subject, 1f, vessel.protoVessel, false);
                    ScreenMessages.PostScreenMessage("Analysis results transmitted: +" + credited.ToString("F1") + " science", 4f, ScreenMessageStyle.UPPER_CENTER);
                }
            }
            catch (Exception ex) { XenoLog.Error("Analysis science failed: " + ex); }
        }

        public void Update()
        {
            if (!HighLogic.LoadedSceneIsFlight) return;
            uiTimer -= Time.deltaTime;
            // Throttles UpdateUI to once a second; StartAnalysis, StopAnalysis, OnStart and
            // Complete also call it directly.
            if (uiTimer > 0f) return;
            uiTimer = 1f;
            UpdateUI();
        }

        private void UpdateUI()
        {
            // Only one of the Start and Stop events is shown at a time.
            Events["StartAnalysis"].active = !running;
            Events["StopAnalysis"].active = running;
            float rate = Rate();
            if (!running) status = string.IsNullOrEmpty(jobKey) ? "idle" : "paused: " + jobTitle;
            else if (rate <= 0f) status = "waiting for a scientist";
            else if (string.IsNullOrEmpty(jobKey)) status = "nothing to analyse";
            else
            {
                // With JobSeconds 10800, progress 5400 and rate 2, this gives 50% and 2700 s left;
                // the remaining time is floored at zero for display.
                double remainS = (JobSeconds - jobProgress) / rate;
                status = jobTitle + " " + Mathf.Clamp01((float)(jobProgress / JobSeconds)).ToString("P0") + " (" + KSPUtil.PrintTimeCompact(Math.Max(0, remainS), false) + " left)";
            }
        }
    }
}
