/*
 * Aims a pan/tilt camera at wildlife and turns sightings into observations and telephoto science.
 * Every half second Update checks height above ground and power, keeps the current target while it
 * stays in view or else picks a new one by score, and sets the status text. Every frame it counts
 * lock time, takes the automatic photo once lockTime is reached, and slews the mount through Aim.
 * Photos are keyed by species and biome in a set that the automatic path and the manual event
 * share; the automatic path shoots each pair once, while the event can repeat it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Daltarex
{
    // A camera on a pan/tilt mount that turns to follow wildlife in line of sight and photographs each species once per
    // biome after holding it in view for a while. Powered by the vessel, works only near the ground, and returns to its
    // rest attitude when nothing is in view.
    public class ModuleXenoTracker : PartModule
    {
        /// <summary>
        /// Sight distance in metres from the lens to the creature's aim point.
        /// </summary>
        [KSPField] public float range = 1500;
        /// <summary>
        /// Height above ground, or above the sea surface over water, beyond which the camera drops
        /// its target.
        /// </summary>
        [KSPField] public float maxHeight = 6000;
        /// <summary>
        /// Drawn in half-second chunks on every scan below maxHeight, whether or not there is a
        /// target.
        /// </summary>
        [KSPField] public float ecPerSecond = 0.06f;
        /// <summary>
        /// Seconds a target must stay selected before the automatic photo is taken.
        /// </summary>
        [KSPField] public float lockTime = 3;
        /// <summary>
        /// Fraction of the species' scienceValue that each photo yields.
        /// </summary>
        [KSPField] public float scienceMultiplier = 0.6f;
        /// <summary>
        /// Degrees per second, for both pan and tilt.
        /// </summary>
        [KSPField] public float slewRate = 60;
        /// <summary>
        /// Pitch limits in degrees, applied to the tilt angle that Aim computes.
        /// </summary>
        [KSPField] public float minTilt = -20;
        [KSPField] public float maxTilt = 100;
        /// <summary>
        /// Model transform names. A missing pan or tilt leaves the mount still, and a missing lens
        /// falls back to the tilt or the part.
        /// </summary>
        [KSPField] public string panTransform = "pan";
        [KSPField] public string tiltTransform = "tilt";
        [KSPField] public string lensTransform = "lens";
        [KSPField] public string experimentID = "xenoTelephoto";
        [UI_Toggle(disabledText = "Off", enabledText = "On")]
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Auto-track")] public bool autoTrack = true;
        [KSPField(guiActive = true, guiName = "Camera")] public string status = "idle";

        Transform pan, tilt, lens;
        Quaternion panRest, tiltRest;
        CreatureController target;
        float lockTimer;
        float scanTimer;
        /// <summary>
        /// Species-and-biome keys this module has already photographed.
        /// </summary>
        readonly HashSet<string> shot = new HashSet<string>();

        public override void OnStart(StartState state)
        {
            pan = part.FindModelTransform(panTransform);
            tilt = part.FindModelTransform(tiltTransform);
            lens = part.FindModelTransform(lensTransform) ?? tilt ?? part.transform;
            if (pan != null) panRest = pan.localRotation;
            if (tilt != null) tiltRest = tilt.localRotation;
        }

        public override string GetInfo()
            => "Photographs wildlife in line of sight.\n<b>Range:</b> " + range.ToString("F0") + " m\n<b>Works up to:</b> "
                + maxHeight.ToString("F0") + " m above ground\n<b>Power:</b> " + ecPerSecond.ToString("F2")
                + " EC/s while tracking\n<b>Science:</b> " + scienceMultiplier.ToString("P0") + " of field notes";

        bool InView(CreatureController c, Vector3 eye, out float dist)
        {
            // The aim point is raised a quarter of the creature's size along its up axis, the same
            // point Aim turns toward.
            var tp = c.transform.position + c.transform.up * (c.def.size * 0.25f);
            var delta = tp - eye;
            dist = delta.magnitude;
            if (dist > range || c.state == CreatureState.Underground)
                return false;
            // no fish seen from above the water and no creature through a wall
            bool underwater = vessel.mainBody.ocean && vessel.mainBody.GetAltitude(eye) < -0.3;
            if (PartUtil.Underwater(c) != underwater)
                return false;
            RaycastHit hit;
            // The ray stops short by half the creature's size, at least 1 m, so scenery right at
            // the target does not block the view.
            if (Geo.RaycastScenery(eye, delta.normalized, out hit, dist - Mathf.Max(1f, c.def.size * 0.5f)))
                return false;
            return true;
        }

        // prefer what hasn't been photographed in its biome yet, then what has never been seen, then the nearest
        CreatureController PickTarget(Vector3 eye)
        {
            var spawner = XenoSpawner.Instance;
            if (spawner == null)
                return null;
            var scen = XenoScenario.Instance;
            CreatureController best = null;
            float bestScore = float.MaxValue;
            foreach (var c in spawner.Creatures)
            {
                if (c == null || c.Ridden)
                    continue;
                float dist;
                if (!InView(c, eye, out dist))
                    continue;
                bool seen = scen != null && scen.IsDiscovered(c.def);
                bool done = shot.Contains(c.def.name + "|" + c.biome);
                // Example: an undiscovered species at 1400 m scores 1400 and beats a discovered
                // one at 100 m, which scores 2100; a species already shot in its biome adds
                // another 4000.
                float score = dist + (seen ? 2000 : 0) + (done ? 4000 : 0);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = c;
                }
            }
            return best;
        }

        [KSPEvent(guiActive = true, guiName = "Photograph Target", active = true)]
        public void Photograph()
        {
            if (target == null)
            {
                ScreenMessages.PostScreenMessage("The camera has nothing in its sights.", 3f, ScreenMessageStyle.UPPER_LEFT);
                return;
            }
            TakePhoto(target, true);
        }

        void TakePhoto(CreatureController c, bool manual)
        {
            string key = c.def.name + "|" + c.biome;
            // Manual shots skip the already-photographed check, so the event can photograph the
            // same pair again.
            if (!manual && shot.Contains(key))
                return;
            shot.Add(key);
            string biome = ScienceUtil.GetBiomedisplayName(vessel.mainBody, c.biome);
            bool noted = XenoScenario.Instance != null && XenoScenario.Instance.RecordObservation(c.def, vessel.vesselName + " (tracking camera)", biome, vessel.GetVesselCrew());
            // A screen message is posted here only when RecordObservation returns false or there
            // is no scenario.
            if (!noted)
                ScreenMessages.PostScreenMessage("Camera: photographed " + c.def.displayName, 3f, ScreenMessageStyle.UPPER_CENTER);
            XenoScience.Collect(this, experimentID, c.def.name, c.def.displayName, c.def.scienceValue * scienceMultiplier, c.biome,
                "Telephoto images of " + c.def.displayName + ". " + c.def.description, "Photos stored");
        }

        public void Update()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null || !vessel.loaded)
                return;
            scanTimer -= Time.deltaTime;
            var eye = lens != null ? lens.position : part.transform.position;
            if (scanTimer <= 0)
            {
                scanTimer = 0.5f;
                // On a body with an ocean the ground height is floored at zero, so over water the
                // height is measured from the sea surface.
                double agl = vessel.altitude - (vessel.mainBody.ocean ? System.Math.Max(vessel.terrainAltitude, 0) : vessel.terrainAltitude);
                if (agl > maxHeight)
                {
                    target = null;
                    status = "too high";
                }
                else if (!PartUtil.DrawEC(part, ecPerSecond, 0.5f))
                {
                    // DrawEC needs at least 95% of half a second's charge; if it falls short, the
                    // target is dropped.
                    target = null;
                    status = "no power";
                }
                else
                {
                    float dist;
                    // The current target is kept while it stays in view; only losing it triggers a
                    // new pick and restarts the lock timer.
                    if (target == null || !InView(target, eye, out dist))
                    {
                        target = PickTarget(eye);
                        lockTimer = 0;
                    }
                    if (target == null)
                        status = "scanning";
                    else
                    {
                        dist = (target.transform.position - eye).magnitude;
                        var scen = XenoScenario.Instance;
                        bool known = scen != null && scen.IsDiscovered(target.def);
                        status = (known ? target.def.displayName : "unidentified lifeform") + ", " + dist.ToString("F0") + " m";
                    }
                }
            }
            if (target != null)
            {
                // lockTimer keeps running after the photo, and later automatic calls return early
                // because the pair is already in the set.
                lockTimer += Time.deltaTime;
                if (autoTrack && lockTimer >= lockTime)
                    TakePhoto(target, false);
                Aim(target.transform.position + target.transform.up * (target.def.size * 0.25f));
            }
            else
                Aim(Vector3.zero, true);
        }

        // slew toward the target; with nothing in view, ease back to the rest attitude
        void Aim(Vector3 worldTarget, bool rest = false)
        {
            if (pan == null || tilt == null)
                return;
            // The largest turn, in degrees, that each joint may make this frame.
            float step = slewRate * Time.deltaTime;
            Quaternion wantPan = panRest, wantTilt = tiltRest;
            if (!rest)
            {
                // the target's direction in the pan's parent frame, relative to the rest attitude, gives the yaw
                var dir = pan.parent.InverseTransformDirection(worldTarget - pan.position);
                var local = Quaternion.Inverse(panRest) * dir;
                // Yaw about the pan's local forward axis, with rest y as zero: a target along rest
                // y gives 0°, and one along rest −x gives 90°.
                float yaw = Mathf.Atan2(-local.x, local.y) * Mathf.Rad2Deg;
                wantPan = panRest * Quaternion.AngleAxis(yaw, Vector3.forward);
                // the target's direction as the tilt's parent sees it with the pan already at its new angle
                var pp = pan.localRotation;
                // The pan is briefly set to its goal angle so the tilt's parent frame reflects it,
                // then restored before slewing.
                pan.localRotation = wantPan;
                var dir2 = Quaternion.Inverse(tiltRest) * tilt.parent.InverseTransformDirection(worldTarget - tilt.position);
                pan.localRotation = pp;
                // the pitch that points the boom along that direction
                float p = Mathf.Clamp(Mathf.Atan2(dir2.z, dir2.y) * Mathf.Rad2Deg, minTilt, maxTilt);
                wantTilt = tiltRest * Quaternion.AngleAxis(p, Vector3.right);
            }
            // Each joint turns at most step degrees toward its goal per frame, so large changes
            // take several frames.
            pan.localRotation = Quaternion.RotateTowards(pan.localRotation, wantPan, step);
            tilt.localRotation = Quaternion.RotateTowards(tilt.localRotation, wantTilt, step);
        }
    }
}
