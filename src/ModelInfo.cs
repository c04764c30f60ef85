/*
 * Describes one creature model's configuration and reads it from a ConfigNode: the asset path and
 * variant, a weight, scale and rotation/position offsets, animation names for each behaviour,
 * playback speeds, translucency and a collision flag. Parse returns null when the node is missing
 * or has no path. Optional animations fall back to related ones, and each fallback reads a field
 * that was assigned earlier in Parse.
 */
namespace Daltarex
{
    using UnityEngine;

    public class ModelInfo
    {
        public string path;
        /// <summary>
        /// Kept non-null: Parse replaces a missing value with the empty string.
        /// </summary>
        public string variant = "";
        /// <summary>
        /// Field initialisers are the values that remain when Parse finds no matching key.
        /// </summary>
        public float weight = 1f;
        public float scale = 1f;
        public Vector3 rotationOffset;
        public Vector3 positionOffset;

        public string idleAnim;       // idle character animation (resting pose)
        public string moveAnim;       // walk/run
        public string fleeAnim;       // fast-move character animation (defaults to moveAnim)
        public string alertAnim;      // idle but watchful (defaults to idleAnim)
        public string sleepAnim;      // sleeping/resting (defaults to idleAnim)
        public string glideAnim;      // gliding through air (defaults to moveAnim)
        public string takeoffAnim;    // ground→air transition
        public string landAnim;       // air→ground transition
        public string attackAnim;     // lunge/bite
        public string digAnim;        // burrowing
        public string emergeAnim;     // bursting up through the ground
        public string diveAnim;       // fast dive (defaults to glideAnim)
        public string screechAnim;    // screech (defaults to moveAnim)
        public string roarAnim;       // roar
        public string throwAnim;      // launching a projectile
        public string leapAnim;       // leap
        public string burstAnim;      // burst
        public string grabAnim;       // grabbing
        public string holdAnim;       // holding something
        public string dieAnim;        // played when the creature dies
        public float dieTime = 1.2f;   // death animation time, seconds
        public string flapAnim;       // wing flap
        public string swimAnim;       // swimming
        public string floatAnim;      // idle-on-top-of-the-water animation (defaults to swimAnim)
        /// <summary>
        /// All three speeds start at 0 and are changed only when the node supplies them.
        /// </summary>
        public float swimAnimSpeed = 0f, moveAnimSpeed = 0f, fleeAnimSpeed = 0f;
        public float translucent = 0f;
        public bool collide = false;

        public static ModelInfo Parse(ConfigNode n)
        {
            // A null node yields no model at all, not a default-filled one.
            if (n == null) return null;
            ModelInfo m = new ModelInfo();
            m.path = n.GetValue("path");
            // An empty path is rejected the same way as an absent one, so every returned ModelInfo
            // has a non-empty path.
            if (string.IsNullOrEmpty(m.path)) return null;
            m.variant = n.GetValue("variant") ?? "";
            n.TryGetValue("weight", ref m.weight);
            n.TryGetValue("scale", ref m.scale);
            n.TryGetValue("rotationOffset", ref m.rotationOffset);
            n.TryGetValue("positionOffset", ref m.positionOffset);
            m.idleAnim = n.GetValue("idleAnim");
            m.moveAnim = n.GetValue("moveAnim");
            // Fallbacks copy fields that must already be set, so assignment order matters; with
            // only moveAnim = "walk" given, fleeAnim, glideAnim, screechAnim and diveAnim all
            // become "walk".
            m.fleeAnim = n.GetValue("fleeAnim") ?? m.moveAnim;
            m.alertAnim = n.GetValue("alertAnim") ?? m.idleAnim;
            m.sleepAnim = n.GetValue("sleepAnim") ?? m.idleAnim;
            m.glideAnim = n.GetValue("glideAnim") ?? m.moveAnim;
            m.takeoffAnim = n.GetValue("takeoffAnim");
            m.landAnim = n.GetValue("landAnim");
            m.attackAnim = n.GetValue("attackAnim");
            m.digAnim = n.GetValue("digAnim");
            m.emergeAnim = n.GetValue("emergeAnim");
            // Falls back to glideAnim, which may itself have come from moveAnim, so this line must
            // stay after the glideAnim assignment.
            m.diveAnim = n.GetValue("diveAnim") ?? m.glideAnim;
            m.screechAnim = n.GetValue("screechAnim") ?? m.moveAnim;
            m.roarAnim = n.GetValue("roarAnim");
            m.throwAnim = n.GetValue("throwAnim");
            m.leapAnim = n.GetValue("leapAnim");
            m.burstAnim = n.GetValue("burstAnim");
            m.grabAnim = n.GetValue("grabAnim");
            m.holdAnim = n.GetValue("holdAnim");
            m.dieAnim = n.GetValue("dieAnim");
            n.TryGetValue("dieTime", ref m.dieTime);
            m.flapAnim = n.GetValue("flapAnim");
            m.swimAnim = n.GetValue("swimAnim");
            // Must follow the swimAnim assignment; with no floatAnim and no swimAnim, both stay
            // null.
            m.floatAnim = n.GetValue("floatAnim") ?? m.swimAnim;
            n.TryGetValue("swimAnimSpeed", ref m.swimAnimSpeed);
            n.TryGetValue("moveAnimSpeed", ref m.moveAnimSpeed);
            n.TryGetValue("fleeAnimSpeed", ref m.fleeAnimSpeed);
            n.TryGetValue("translucent", ref m.translucent);
            n.TryGetValue("collide", ref m.collide);
            return m;
        }
    }
}
