using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Daltarex
{
    // Robotic arm: loads a creature into a containment unit on the vessel. The Kerbal never
    // leaves the capsule.
    //
    // The arm and claw are optional transforms, found by name and left alone when the
    // model has none.
    public class ModuleXenoGrapple : PartModule
    {
        /// <summary>
        /// Find keeps only creatures strictly closer than this, so one at exactly `reach` metres is
        /// out of range.
        /// </summary>
        [KSPField] public float reach = 25f;
        // The largest creature the claw can lift.
        [KSPField] public float maxSize = 6f;
        /// <summary>
        /// Drawn once per load, and only after a creature and an accepting bay are both found, so a
        /// refused load costs no power.
        /// </summary>
        [KSPField] public float ecPerLoad = 10f;

        // Names of the boom and claw transforms in the part's model.
        [KSPField] public string boomTransform = "boom";
        [KSPField] public string clawTransform = "claw";
        // Shown in the part's right-click menu.
        [KSPField(guiActive = true, guiName = "Grapple")] public string status = "idle";
        // How far the boom runs out along its forward axis during a load.
        [KSPField] public float boomTravel = 0.9f;

        Transform boom, claw;
        Vector3 boomRest;
        Quaternion clawRest;
        float anim, scanTimer;
        CreatureController candidate;

        public override string GetInfo()
        {
            return string.Format(
                "Loads animals into containment without EVA.\n" +
                "<b>Reach:</b> {0:F0} m\n" +
                "<b>Largest:</b> {1:F1} m\n" +
                "Needs the animal sedated or netted, unless it is small and harmless.",
                reach, maxSize);
        }

        public override void OnStart(StartState state)
        {
            boom = part.FindModelTransform(boomTransform);
            claw = part.FindModelTransform(clawTransform);
            if (boom != null) boomRest = boom.localPosition;
            if (claw != null) clawRest = claw.localRotation;
        }

        // A creature the grapple can lift: not penned, not in a lair, not ridden or dead,
        // not underground, not too big, and either subdued or small and harmless.
        bool Grabbable(CreatureController c)
        {
            if (c == null) return false;
            if (c.zooPen != null || c.lair != null) return false;
            if (c.Ridden || c.ZooDead) return false;
            if (c.state == CreatureState.Underground) return false;
            // Too large for the claw.
            if (c.def.size > maxSize) return false;
            // A subdued creature loads at any size up to maxSize. An unsubdued one must be
            // harmless and at most 1 m: a harmless 0.8 m animal loads, but a harmless 1.2 m one
            // needs subduing first.
            return c.Subdued || (!c.Dangerous && c.def.size <= 1.0f);
        }

        CreatureController Find()
        {
            var s = XenoSpawner.Instance;
            if (s == null) return null;
            Vector3 here = part.transform.position;
            CreatureController best = null;
            // Starting at `reach` makes the range check and the nearest-wins search one
            // comparison. On a tie, the creature found first is kept.
            float bestDist = reach;
            foreach (var c in s.Creatures)
            {
                if (!Grabbable(c)) continue;
                float d = (c.transform.position - here).magnitude;
                if (d < bestDist) { bestDist = d; best = c; }
            }
            return best;
        }

        [KSPEvent(guiActive = true, guiName = "Load Specimen", active = false)]
        public void LoadSpecimen()
        {
            var c = Find();
            if (c == null)
            {
                ScreenMessages.PostScreenMessage(
                    "Nothing the grapple can lift within " + reach + " m.", 3f,
                    ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            var bays = vessel.FindPartModulesImplementing<ModuleXenoContainment>();
            // The first bay that accepts this creature is used. When none does, the player sees
            // only the first bay's reason, though others may refuse for different reasons.
            var bay = bays.FirstOrDefault(b => b.WhyNot(c.def) == null);
            if (bay == null)
            {
                string why = bays.Count == 0
                    ? "There is no containment unit on this vessel."
                    : bays[0].WhyNot(c.def);
                ScreenMessages.PostScreenMessage(why, 4f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            if (!PartUtil.DrawEC(part, ecPerLoad, 1))
            {
                ScreenMessages.PostScreenMessage("Not enough power for the grapple.", 3f,
                    ScreenMessageStyle.UPPER_CENTER);
                return;
            }

            // Starts the two-second boom animation that Update runs down.
            anim = 1f;
            string prov = ScienceUtil.GetBiomedisplayName(c.body, c.biome);
            if (XenoScenario.Instance != null)
                XenoScenario.Instance.RecordObservation(c.def, vessel.vesselName + " (grapple)", prov, vessel.GetVesselCrew());
            // The observation is recorded before the creature is stored, and the capture after.
            bay.Store(c, vessel.vesselName);
            if (XenoScenario.Instance != null)
                XenoScenario.Instance.RecordCapture(c.def, vessel.vesselName);

            var spawner = XenoSpawner.Instance;
            // Removed from the spawner's list before it is destroyed, so the half-second scan
            // cannot offer it again.
            if (spawner != null) spawner.Creatures.Remove(c);
            // Unity destroys objects at the end of the frame, so reading `c.def` below still
            // works.
            Object.Destroy(c.gameObject);

            ScreenMessages.PostScreenMessage(
                "<color=#7CFC9A>The grapple lifts the " + c.def.displayName + " into the " +
                bay.part.partInfo.title + ".</color>",
                4f, ScreenMessageStyle.UPPER_CENTER);
        }

        [KSPAction("Load Specimen")]
        public void LoadAction(KSPActionParam p) { LoadSpecimen(); }

        public void Update()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null) return;

            // The load animation: the boom runs out to `boomTravel` and draws back over
            // two seconds, the claw closing with it.
            if (anim > 0f)
            {
                // anim runs from 1 to 0 at 0.5 per second. u = sin(anim·π) is 0 at both ends and 1
                // halfway, so the boom starts and ends at rest and is fully out after one second.
                anim = Mathf.Max(0f, anim - Time.deltaTime * 0.5f);
                float u = Mathf.Sin(anim * Mathf.PI);
                if (boom != null) boom.localPosition = boomRest + Vector3.forward * (boomTravel * u);
                if (claw != null) claw.localRotation = clawRest * Quaternion.AngleAxis(-35f * u, Vector3.right);
            }

            // Scanning every 0.5 s keeps Find's pass over all creatures off most frames. scanTimer
            // starts at 0, so the first Update scans at once.
            scanTimer -= Time.deltaTime;
            if (scanTimer > 0f) return;
            scanTimer = 0.5f;

            candidate = Find();
            // The event shows only while something is in reach. Until the species is discovered,
            // the button and status call it a lifeform.
            Events["LoadSpecimen"].active = candidate != null;
            if (candidate != null)
            {
                bool known = XenoScenario.Instance != null && XenoScenario.Instance.IsDiscovered(candidate.def);
                Events["LoadSpecimen"].guiName = "Load " + (known ? candidate.def.displayName : "Lifeform");
                status = string.Format("{0} in reach ({1:F0} m)",
                    known ? candidate.def.displayName : "lifeform",
                    (candidate.transform.position - part.transform.position).magnitude);
            }
            else status = "nothing in reach";
        }
    }
}
