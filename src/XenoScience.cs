using KSP.Localization;
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// Turns an observed creature or a captured specimen into stock science
    /// data for a ScienceExperiment. The data is either submitted straight
    /// into the science bank or stored in a science container on the vessel,
    /// depending on whether the player requires recovery for science.
    /// </summary>
    public static class XenoScience
    {
        /// <summary>
        /// Any exception is logged and swallowed, so a failed collection never breaks the action
        /// that called it.
        /// </summary>
        public static void Collect(PartModule pm, string experimentId, string sourceId, string sourceTitle,
            float value, string biome, string resultText, string storedVerb = "Field notes stored")
        {
            try
            {
                // CurrentGame is null before a save is loaded, and sandbox games have no science,
                // so nothing is recorded in either case.
                if (HighLogic.CurrentGame == null || HighLogic.CurrentGame.Mode == Game.Modes.SANDBOX)
                    return;

                ScienceExperiment exp = ResearchAndDevelopment.GetExperiment(experimentId);
                if (exp == null)
                {
                    XenoLog.Warn("Experiment " + experimentId + " not defined");
                    return;
                }

                Vessel v = pm.vessel;
                CelestialBody body = v.mainBody;
                ExperimentSituations sit = ScienceUtil.GetExperimentSituation(v);

                // A null biome becomes "", so the subject lookup and the biome display name always
                // get a string.
                string biomeSafe = string.IsNullOrEmpty(biome) ? "" : biome;
                ScienceSubject subject = ResearchAndDevelopment.GetExperimentSubject(
                    exp, sit, sourceId, sourceTitle, body, biomeSafe,
                    ScienceUtil.GetBiomedisplayName(body, biomeSafe));

                // scienceCap is how much science this exact situation can be
                // worth at all; once the subject reaches it, storing more is
                // declined with a message below.
                subject.scienceCap = value * subject.subjectValue;
                // Example: value 10 with subjectValue 2 gives a cap of 20, and with dataScale 1
                // gives 10 data.
                float amount = value * subject.dataScale;
                string dataTitle = exp.experimentTitle + ": " + sourceTitle + " (" +
                    LingoonaGrammarExtensions.LocalizeRemoveGender(body.displayName) + ")";

                // The data is tied to this part's flightID; the 1.0 transmit value matches the
                // full-value submission below.
                ScienceData data = new ScienceData(amount, 1.0f, 0.0f,
                    subject.id, dataTitle, false, pm.part.flightID);

                // Without the recovery requirement the science is submitted
                // straight into the science bank, as if transmitted.
                if (!XenoSettings.RequireRecoveryForScience && ResearchAndDevelopment.Instance != null)
                {
                    // returned is what the bank actually credits for this subject, and it can be
                    // less than amount.
                    float returned = ResearchAndDevelopment.Instance.SubmitScienceData(
                        amount, subject, 1.0f, v.protoVessel, false);
                    ScreenMessages.PostScreenMessage($"+{returned:F1} science", 3.0f, ScreenMessageStyle.UPPER_CENTER);
                    return;
                }

                // The part's own container comes first, then any container elsewhere on the
                // vessel.
                ModuleScienceContainer cont = pm.part.FindModuleImplementing<ModuleScienceContainer>();
                if (cont == null && v != null) cont = v.FindPartModuleImplementing<ModuleScienceContainer>();
                if (cont == null)
                {
                    XenoLog.Warn("No science container on " + pm.part.partInfo.name);
                    return;
                }

                // A container holding data for the same subject refuses a second copy.
                if (cont.HasData(data)) { ScreenMessages.PostScreenMessage("Already carrying notes on " + sourceTitle + " from here.", 3.0f, ScreenMessageStyle.UPPER_CENTER); return; }
                // The 0.01 margin keeps float rounding from leaving a subject just under its cap
                // forever.
                if (subject.science >= subject.scienceCap - 0.01f) { ScreenMessages.PostScreenMessage("Nothing new to learn about " + sourceTitle + " here (science cap reached).", 3.0f, ScreenMessageStyle.UPPER_CENTER); return; }
                if (cont.AddData(data))
                    ScreenMessages.PostScreenMessage(storedVerb + ": " + sourceTitle, 3.0f, ScreenMessageStyle.UPPER_CENTER);
            }
            catch (System.Exception ex)
            {
                XenoLog.Error("Science collection failed: " + ex);
            }
        }
    }
}
