/*
 * Converts a field result into stock science for one of the three field experiments. Collect
 * resolves the experiment and a subject for the vessel's situation, body and biome, caps that
 * subject from the given value, then either submits the credit straight to R&D or stores a
 * ScienceData in a science container when settings require recovery. Any exception is caught and
 * logged, so a failure here never escapes into the calling field action.
 */
using System;
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// Turns field work into science for the xenoFossilStudy / xenoObservation /
    /// xenoLairSurvey experiments.
    /// </summary>
    public static class XenoScience
    {
        /// <summary>
        /// Submits the result straight to R&amp;D, or stores it in a science container on the
        /// vessel when recovery is required. Does nothing in sandbox games.
        /// </summary>
        public static void Collect(PartModule pm, string experimentId, string sourceId, string sourceTitle, float value, string biome, string resultText, string storedVerb = "Field notes stored")
        {
            try
            {
                // Sandbox games have no science to award, so nothing is recorded.
                if (HighLogic.CurrentGame == null || HighLogic.CurrentGame.Mode == Game.Modes.SANDBOX)
                {
                    return;
                }
                ScienceExperiment experiment = ResearchAndDevelopment.GetExperiment(experimentId);
                if (experiment == null)
                {
                    XenoLog.Warn("Experiment " + experimentId + " not defined");
                    return;
                }
                Vessel v = pm.vessel;
                CelestialBody body = v.mainBody;
                ExperimentSituations sit = ScienceUtil.GetExperimentSituation(v);
                // A null biome becomes an empty string for the subject lookup.
                string bio = string.IsNullOrEmpty(biome) ? string.Empty : biome;
                ScienceSubject subject = ResearchAndDevelopment.GetExperimentSubject(experiment, sit, sourceId, sourceTitle, body, bio, ScienceUtil.GetBiomedisplayName(body, bio));
                // The cap is set from value on every call. Example: value 10 with subjectValue 2
                // gives a cap of 20; with dataScale 1 the credit is 10.
                subject.scienceCap = value * subject.subjectValue;
                float credit = value * subject.dataScale;
                string title = experiment.experimentTitle + ": " + sourceTitle + " (" + body.displayName.LocalizeRemoveGender() + ")";
                // Built before the branch because the container path needs it for its duplicate
                // check.
                ScienceData data = new ScienceData(credit, 1f, 0f, subject.id, title, false, pm.part.flightID);

                if (!XenoSettings.RequireRecoveryForScience && ResearchAndDevelopment.Instance != null)
                {
                    // Straight into R&D.
                    float got = ResearchAndDevelopment.Instance.SubmitScienceData(credit, subject, 1f, v.protoVessel, false);
                    // Reports what R&D actually awarded, which can be less than credit once the
                    // subject has been partly studied.
                    ScreenMessages.PostScreenMessage(string.Format("+{0:F1} science", got), 3f, ScreenMessageStyle.UPPER_LEFT);
                    return;
                }

                // Prefers a container on the kit's own part, then any container on the vessel.
                ModuleScienceContainer container = pm.part.FindModuleImplementing<ModuleScienceContainer>();
                if (container == null && v != null)
                {
                    container = v.FindPartModuleImplementing<ModuleScienceContainer>();
                }
                if (container == null)
                {
                    XenoLog.Warn("No science container on " + pm.part.partInfo.name);
                    return;
                }
                // The same data already held in the container is refused, so repeat observations
                // don't pile up copies.
                if (container.HasData(data))
                {
                    ScreenMessages.PostScreenMessage("Already carrying notes on " + sourceTitle + " from here.", 3f, ScreenMessageStyle.UPPER_LEFT);
                    return;
                }
                // The 0.01 margin treats a subject within rounding of its cap as exhausted.
                if (subject.science >= subject.scienceCap - 0.01f)
                {
                    ScreenMessages.PostScreenMessage("Nothing new to learn about " + sourceTitle + " here (science cap reached).", 3f, ScreenMessageStyle.UPPER_LEFT);
                    return;
                }
                // The stored message appears only if the container accepts the data.
                if (container.AddData(data))
                {
                    ScreenMessages.PostScreenMessage(storedVerb + ": " + sourceTitle, 3f, ScreenMessageStyle.UPPER_LEFT);
                }
            }
            catch (Exception e)
            {
                XenoLog.Error("Science collection failed: " + e);
            }
        }
    }
}
