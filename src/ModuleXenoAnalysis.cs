/*
 * Runs a timed lab analysis on the specimens, fossil samples and artifacts aboard the vessel, then
 * turns each finished analysis into science. Pending builds the list of items not yet analysed,
 * and NextJob takes the first one as the current job. FixedUpdate advances that job by elapsed
 * universal time, scaled by the scientists' rate and the share of power received, and calls
 * Complete once the job reaches JobSeconds. Complete records the analysis, delivers the science
 * and pulls in the next job. The job fields persist, and OnStart credits the time the vessel spent
 * unloaded.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Daltarex
{
    /// <summary>Analyses carried specimens, fossil samples and artifacts in the onboard lab. It works
    /// through the pending items over time, needs a scientist aboard, and records each finished analysis
    /// and turns it into science.</summary>
    public class ModuleXenoAnalysis : PartModule
    {
        /// <summary>
        /// Base lab time for one item at a crew rate of 1; JobSeconds converts it to seconds with a
        /// floor of 60.
        /// </summary>
        [KSPField] public float hoursPerItem = 3f;
        [KSPField] public float ecPerSecond = 1.5f;
        /// <summary>Science multiplier for specimen analyses.</summary>
        [KSPField] public float specimenMultiplier = 2f;
        [KSPField] public float fossilMultiplier = 2f;
        /// <summary>
        /// Experiment under which Deliver creates the science subject for a finished analysis.
        /// </summary>
        [KSPField] public string experimentID = "xenoAnalysis";
        /// <summary>
        /// Subject-ID prefix, followed by "@", that marks a stored science result as a fossil
        /// sample in Pending.
        /// </summary>
        [KSPField] public string fossilExperimentID = "xenoFossilStudy";

        [KSPField(guiActive = true, guiName = "Xeno analysis")] public string status = "idle";

        /// <summary>Work in progress, persisted so an hours-long analysis survives scene changes.</summary>
        [KSPField(isPersistant = true)] public bool running;
        /// <summary>
        /// Key of the current job, such as "species:" plus the lifeform name; an empty key means no
        /// job is selected.
        /// </summary>
        [KSPField(isPersistant = true)] public string jobKey = "";
        [KSPField(isPersistant = true)] public string jobTitle = "";
        /// <summary>
        /// Work done on the current job, in seconds at rate 1; the job completes when this reaches
        /// JobSeconds.
        /// </summary>
        [KSPField(isPersistant = true)] public double jobProgress;
        /// <summary>
        /// Universal time of the last progress reading; a value of zero or less means there is no
        /// reading yet, so no time is credited.
        /// </summary>
        [KSPField(isPersistant = true)] public double lastUT = -1;

        /// <summary>
        /// Real-time countdown that limits Update to refreshing the status about once a second.
        /// </summary>
        private float uiTimer;

        /// <summary>Set by FixedUpdate when the last working step had too little power to progress.</summary>
        private bool noPower;

        public override string GetInfo()
        {
            return $"Analyses daltarex specimens (CO-Z units), fossil samples and alien artifacts carried " +
                $"on the vessel.\n<b>Time:</b> {hoursPerItem:F0} h per item, faster with more experienced " +
                $"scientists\n<b>Power:</b> {ecPerSecond:F1} EC/s while working\n<b>Each analysis:</b> new " +
                "science and +1 evidence for the tree of life";
        }

        /// <summary>Everything aboard that an analysis could still be run over.</summary>
        private struct Item { public string key, title; public float value; public CelestialBody body; }

        /// <summary>
        /// Results come in a fixed order: specimens, then fossils, then artifacts, and NextJob
        /// takes the first. Any key already in the scenario's Analysed set, or already seen on this
        /// pass, is skipped, so each species, fossil or artifact gives at most one item however
        /// many copies are aboard.
        /// </summary>
        private System.Collections.Generic.List<Item> Pending()
        {
            var list = new System.Collections.Generic.List<Item>();
            var scen = XenoScenario.Instance;
            if (scen == null || vessel == null) return list;

            // Specimens in the vessel's containment, one job per species.
            var seen = new System.Collections.Generic.HashSet<string>();
            foreach (var c in vessel.FindPartModulesImplementing<ModuleXenoContainment>())
                foreach (var s in c.specimens)
                {
                    // Specimens whose species is not in the database are ignored.
                    if (!XenoDatabase.Lifeforms.TryGetValue(s.species, out var lf)) continue;
                    string key = "species:" + lf.name;
                    if (scen.Analysed.Contains(key) || !seen.Add(key)) continue;
                    list.Add(new Item { key = key, title = lf.displayName + " specimen",
                        value = lf.scienceValue * specimenMultiplier, body = lf.celestialBody });
                }
            // Fossil samples.
            var fossils = XenoDatabase.Fossils.Values.OrderByDescending(f => f.name.Length).ToList();
            foreach (var c in vessel.FindPartModulesImplementing<IScienceDataContainer>())
                foreach (var d in c.GetData())
                {
                    // Only science data whose subject ID starts with the fossil experiment ID
                    // followed by "@" counts as a fossil sample.
                    if (d == null || d.subjectID == null || !d.subjectID.StartsWith(fossilExperimentID + "@")) continue;
                    // Fossils are tried longest name first, so the more specific suffix wins. For
                    // example, a subject ending "_north_ridge" also ends with "_ridge", but it
                    // matches a fossil named "north_ridge" before one named "ridge".
                    var f = fossils.FirstOrDefault(x => d.subjectID.EndsWith("_" + x.name, StringComparison.Ordinal));
                    if (f == null) continue;
                    string area = "fossil:" + f.name;
                    if (scen.Analysed.Contains(area) || !seen.Add(area)) continue;
                    list.Add(new Item { key = area, title = f.displayName + " sample",
                        value = f.scienceValue * fossilMultiplier, body = f.celestialBody });
                }
            // Alien artifacts.
            foreach (var g in ArtifactsAboard())
            {
                // Artifacts with no lab science value are not worth analysing and are skipped.
                if (g.labScience <= 0) continue;
                string key = g.Key;
                if (scen.Analysed.Contains(key) || !seen.Add(key)) continue;
                list.Add(new Item { key = key, title = g.displayName, value = g.labScience, body = g.celestialBody });
            }
            return list;
        }

        /// <summary>
        /// Gathers trade goods from three places: parts of the vessel whose part name is a good,
        /// goods stored in part inventories, and goods in the inventories of crew seated in each
        /// part. Duplicates are kept here and Pending removes them. Any exception stops the scan,
        /// is logged, and leaves the list with whatever was collected before it.
        /// </summary>
        private System.Collections.Generic.List<GoodDef> ArtifactsAboard()
        {
            var list = new System.Collections.Generic.List<GoodDef>();
            if (XenoTrade.Goods.Count == 0) return list;
            try
            {
                foreach (var p in vessel.parts)
                {
                    var g = XenoTrade.Good(p.partInfo != null ? p.partInfo.name : null);
                    if (g != null) list.Add(g);
                    foreach (var m in p.FindModulesImplementing<ModuleInventoryPart>())
                        foreach (string part in m.InventoryPartsList)
                        { var gg = XenoTrade.Good(part); if (gg != null) list.Add(gg); }
                    foreach (var c in p.protoModuleCrew)
                    {
                        var m = c.KerbalInventoryModule;
                        if (m == null) continue;
                        foreach (string part in m.InventoryPartsList)
                        { var gg = XenoTrade.Good(part); if (gg != null) list.Add(gg); }
                    }
                }
            }
            catch (Exception ex) { XenoLog.Dbg("Artifact scan: " + ex.Message); }
            return list;
        }

        /// <summary>
        /// The lab's speed is the sum over Scientists in this part only, each adding 1 + 0.5 ×
        /// experience level. For example, scientists at levels 0 and 2 give 1 + 2 = 3, so the
        /// default 10800-second job takes 3600 seconds. With no scientist the rate is 0 and no work
        /// is done.
        /// </summary>
        private float Rate()
        {
            float r = 0;
            foreach (var c in part.protoModuleCrew)
                if (c != null && c.experienceTrait != null && c.experienceTrait.TypeName == "Scientist")
                    r += 1 + 0.5f * c.experienceLevel;
            return r;
        }

        private double JobSeconds => Math.Max(60, hoursPerItem * 3600.0);

        /// <summary>
        /// If a paused job still exists, it resumes with its progress kept. Resetting lastUT stops
        /// the time spent paused from being credited.
        /// </summary>
        [KSPEvent(guiActive = true, guiName = "Start Xeno Analysis")]
        public void StartAnalysis()
        {
            if (Rate() <= 0)
            {
                ScreenMessages.PostScreenMessage("A scientist must be working in the lab.", 4, ScreenMessageStyle.UPPER_LEFT);
                return;
            }
            if (string.IsNullOrEmpty(jobKey) && !NextJob())
            {
                ScreenMessages.PostScreenMessage("Nothing new to analyse: bring CO-Z specimens, fossil " +
                    "survey samples or alien artifacts aboard.", 5, ScreenMessageStyle.UPPER_LEFT);
                return;
            }
            running = true;
            lastUT = Planetarium.GetUniversalTime();
            ScreenMessages.PostScreenMessage("Analysing " + jobTitle + "…", 3, ScreenMessageStyle.UPPER_LEFT);
            UpdateUI();
        }

        [KSPEvent(guiActive = true, guiName = "Stop Xeno Analysis", active = false)]
        public void StopAnalysis()
        {
            running = false;
            UpdateUI();
        }

        [KSPEvent(guiActive = true, guiName = "List Analysable Items")]
        public void ListPending()
        {
            var pending = Pending();
            string msg = pending.Count == 0 ? "Nothing new to analyse on this vessel."
                : "Awaiting analysis:\n" + string.Join("\n", pending.Select(x => x.title).ToArray());
            ScreenMessages.PostScreenMessage(msg, 6f, ScreenMessageStyle.UPPER_LEFT);
        }

        /// <summary>
        /// Always restarts progress at zero. When nothing is pending, it clears the job so that an
        /// empty jobKey consistently means "no job".
        /// </summary>
        private bool NextJob()
        {
            var p = Pending();
            if (p.Count == 0) { jobKey = ""; jobTitle = ""; jobProgress = 0; return false; }
            jobKey = p[0].key; jobTitle = p[0].title; jobProgress = 0;
            return true;
        }

        /// <summary>
        /// While the vessel was unloaded, the elapsed time is credited at the current crew rate
        /// without drawing electric charge. A job that passes JobSeconds here is completed by the
        /// next FixedUpdate that has a positive time step and enough power.
        /// </summary>
        public override void OnStart(StartState state)
        {
            if (!HighLogic.LoadedSceneIsFlight) return;
            // Work while the lab was unloaded counts too.
            double ut = Planetarium.GetUniversalTime();
            if (running && lastUT > 0 && ut > lastUT && !string.IsNullOrEmpty(jobKey))
                jobProgress += (ut - lastUT) * Rate();
            lastUT = ut;
            UpdateUI();
        }

        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null) return;
            double now = Planetarium.GetUniversalTime();
            double dt = lastUT > 0 ? Math.Max(0, now - lastUT) : 0;
            // lastUT advances on every tick, even when the lab is not running, so turning the lab
            // on later does not credit the idle time.
            lastUT = now;
            if (!running) return;

            float rate = Rate();
            if (rate <= 0) return;

            // Finish the current job before pulling in the next one.
            if (string.IsNullOrEmpty(jobKey) && !NextJob())
            {
                running = false;
                ScreenMessages.PostScreenMessage("Xeno analysis: all items analysed.", 4, ScreenMessageStyle.UPPER_LEFT);
                return;
            }
            // The first tick after a reset has dt = 0 and only sets the time base.
            if (dt <= 0) return;
            double powered = 1;
            if (ecPerSecond > 0)
            {
                double need = ecPerSecond * dt;
                double got = part.RequestResource("ElectricCharge", need);
                // Progress is scaled by the share of the requested charge that was received. For
                // example, at 1.5 EC/s over 0.02 s the need is 0.03; receiving 0.015 halves
                // progress. Below 5% nothing advances and the status shows "no power".
                powered = need > 0 ? Math.Min(1, got / need) : 1;
                noPower = powered < 0.05;
                if (noPower) { status = "no power"; return; }
            }
            jobProgress += dt * rate * powered;
            if (jobProgress >= JobSeconds) Complete();
        }

        /// <summary>
        /// The item is looked up before the job fields are cleared, and it must still be pending.
        /// If it has left the vessel, the job is dropped and no science is given. Because running
        /// stays true, the next FixedUpdate selects a new job.
        /// </summary>
        private void Complete()
        {
            var item = Pending().FirstOrDefault(x => x.key == jobKey);
            string key = jobKey, title = jobTitle;
            jobKey = ""; jobTitle = ""; jobProgress = 0;
            if (item.key == null)
            {
                XenoLog.Info("Analysis of " + title + " abandoned: the sample is no longer aboard");
                return;
            }
            var scen = XenoScenario.Instance;
            if (scen != null)
                scen.RecordAnalysis(key, part.protoModuleCrew.Where(c => c != null && c.experienceTrait != null
                    && c.experienceTrait.TypeName == "Scientist"));
            ScreenMessages.PostScreenMessage("<color=#9FE0B0>Lab analysis complete: " + title + "</color>", 6,
                ScreenMessageStyle.UPPER_LEFT);
            Deliver(item);
            if (!NextJob())
            {
                running = false;
                ScreenMessages.PostScreenMessage("Xeno analysis: all items analysed.", 4, ScreenMessageStyle.UPPER_LEFT);
            }
            UpdateUI();
        }

        /// <summary>Stores the analysis result in a science container for recovery, or submits it
        /// straight away.</summary>
        private void Deliver(Item item)
        {
            try
            {
                // Sandbox games have no science, so nothing is delivered there.
                if (HighLogic.CurrentGame == null || HighLogic.CurrentGame.Mode == Game.Modes.SANDBOX) return;
                var exp = ResearchAndDevelopment.GetExperiment(experimentID);
                if (exp == null) { XenoLog.Warn("Experiment " + experimentID + " not defined"); return; }
                var body = item.body ?? vessel.mainBody;
                // Colons are replaced with underscores to build the subject ID, for example
                // "species:x" becomes "species_x".
                string subjectID = item.key.Replace(':', '_');
                var subj = ResearchAndDevelopment.GetExperimentSubject(exp, ExperimentSituations.SrfLanded, subjectID,
                    item.title, body, "", "");
                // The subject's cap and the data amount both scale with the item's value. The cap
                // uses the subject value and the data amount uses the data scale, so higher-value
                // items give proportionally more science.
                subj.scienceCap = item.value * subj.subjectValue;
                string title = exp.experimentTitle + ": " + item.title + " (" + body.displayName.LocalizeRemoveGender() + ")";
                var data = new ScienceData(item.value * subj.dataScale, 1f, 0f, subj.id, title, false, part.flightID);
                // When recovery is required and a container takes the result, it waits there;
                // otherwise the result is submitted at once.
                var cont = XenoSettings.RequireRecoveryForScience ? vessel.FindPartModuleImplementing<ModuleScienceContainer>() : null;
                // HasData keeps the same result from being stored twice. If no container accepts
                // the result, it is submitted at once.
                if (cont != null && !cont.HasData(data) && cont.AddData(data))
                    ScreenMessages.PostScreenMessage("Analysis results stored: " + item.title, 3, ScreenMessageStyle.UPPER_CENTER);
                else if (ResearchAndDevelopment.Instance != null)
                {
                    float got = ResearchAndDevelopment.Instance.SubmitScienceData(data.dataAmount, subj, 1f, vessel.protoVessel, false);
                    ScreenMessages.PostScreenMessage($"Analysis results transmitted: +{got:F1} science", 4,
                        ScreenMessageStyle.UPPER_CENTER);
                }
            }
            catch (Exception ex) { XenoLog.Error("Analysis science failed: " + ex); }
        }

        public void Update()
        {
            if (!HighLogic.LoadedSceneIsFlight) return;
            uiTimer -= Time.deltaTime;
            if (uiTimer > 0) return;
            uiTimer = 1f;
            UpdateUI();
        }

        /// <summary>
        /// Status text is chosen by precedence: paused or idle, then missing scientist, then no
        /// job, then no power, then progress. The time left is the remaining work divided by the
        /// rate. For example, with 5400 of 10800 seconds done at rate 2, the status shows 50% and
        /// 2700 seconds left.
        /// </summary>
        private void UpdateUI()
        {
            Events["StartAnalysis"].active = !running;
            Events["StopAnalysis"].active = running;
            float rate = Rate();
            if (!running) status = string.IsNullOrEmpty(jobKey) ? "idle" : "paused: " + jobTitle;
            else if (rate <= 0) status = "waiting for a scientist";
            else if (string.IsNullOrEmpty(jobKey)) status = "nothing to analyse";
            else if (noPower) status = "no power";
            else
            {
                double left = (JobSeconds - jobProgress) / rate;
                status = $"{jobTitle} {Mathf.Clamp01((float) (jobProgress / JobSeconds)):P0} ({KSPUtil.PrintTimeCompact(Math.Max(0, left), false)} left)";
            }
        }
    }
}
