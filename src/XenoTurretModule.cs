using System;
using UnityEngine;

namespace Daltarex
{
    /// <summary>Base for part modules with a pan/tilt turret that picks out
    /// free creatures in range and in line of sight and turns toward them.</summary>
    public abstract class XenoTurretModule : PartModule
    {
        protected Transform pan;
        protected Transform tilt;
        protected Transform muzzle;
        protected Quaternion panRest;
        protected Quaternion tiltRest;

        [KSPField]
        public float slewRate = 90f;
        [KSPField]
        public float minTilt = -20f;
        [KSPField]
        public float maxTilt = 100f;
        [KSPField]
        public string panTransform = "pan";
        [KSPField]
        public string tiltTransform = "tilt";
        [KSPField]
        public string muzzleTransform = "muzzle";

        protected void FindTurret()
        {
            pan = part.FindModelTransform(panTransform);
            tilt = part.FindModelTransform(tiltTransform);
            muzzle = part.FindModelTransform(muzzleTransform);
            // The rest poses are taken from the model when this is called, so call it before the
            // turret has moved.
            if (pan != null) panRest = pan.localRotation;
            if (tilt != null) tiltRest = tilt.localRotation;
        }

        protected Vector3 Eye { get { return muzzle != null ? muzzle.position : part.transform.position; } }

        /// <summary>Free creatures only: not in a pen or lair, not ridden,
        /// not dead and not underground.</summary>
        protected static bool Targetable(CreatureController c)
        {
            return c != null && c.zooPen == null && c.lair == null && !c.Ridden && !c.ZooDead && c.state != CreatureState.Underground;
        }

        /// <summary>The nearest acceptable creature within range that the
        /// scenery does not hide.</summary>
        protected CreatureController PickTarget(float range, Func<CreatureController, bool> ok)
        {
            var sp = XenoSpawner.Instance;
            if (sp == null) return null;
            Vector3 eye = Eye;
            CreatureController best = null;
            float bd = range;
            foreach (var c in sp.Creatures)
            {
                if (!Targetable(c) || !ok(c)) continue;
                Vector3 to = c.transform.position + c.transform.up * c.def.size * 0.3f - eye;
                float d = to.magnitude;
                // bd shrinks as targets are found, so each later one must be closer. Anything
                // within 0.5 m is ignored.
                if (d > bd || d < 0.5f) continue;
                RaycastHit hit;
                // The ray stops max(1, half the size) short of the target, so only scenery clearly
                // in between hides it.
                if (Geo.RaycastScenery(eye, to / d, out hit, d - Mathf.Max(1f, c.def.size * 0.5f))) continue;
                bd = d;
                best = c;
            }
            return best;
        }

        /// <summary>Slew pan and tilt toward a world point, or back to rest.</summary>
        protected void Aim(Vector3 worldTarget, bool rest = false)
        {
            if (pan == null || tilt == null) return;
            float step = slewRate * Time.deltaTime;
            Quaternion panWant = panRest;
            Quaternion tiltWant = tiltRest;
            if (!rest)
            {
                Vector3 local = pan.parent.InverseTransformDirection(worldTarget - pan.position);
                Vector3 p = Quaternion.Inverse(panRest) * local;
                // Yaw is zero when the target lies along the pan's rest +y axis.
                float yaw = Mathf.Atan2(-p.x, p.y) * Mathf.Rad2Deg;
                panWant = panRest * Quaternion.AngleAxis(yaw, Vector3.forward);
                // Measure the tilt as if the pan were already on target.
                Quaternion panNow = pan.localRotation;
                // The pan is set to its goal only to read the tilt's frame, then put back, because
                // the real pan is slew-limited below.
                pan.localRotation = panWant;
                Vector3 t = Quaternion.Inverse(tiltRest) * tilt.parent.InverseTransformDirection(worldTarget - tilt.position);
                pan.localRotation = panNow;
                float pitch = Mathf.Clamp(Mathf.Atan2(t.z, t.y) * Mathf.Rad2Deg, minTilt, maxTilt);
                tiltWant = tiltRest * Quaternion.AngleAxis(pitch, Vector3.right);
            }
            // Movement is capped at slewRate degrees per second, e.g. 1.8° per frame at 90 and 50
            // fps.
            pan.localRotation = Quaternion.RotateTowards(pan.localRotation, panWant, step);
            tilt.localRotation = Quaternion.RotateTowards(tilt.localRotation, tiltWant, step);
        }
    }
}
