/*
 * Describes a creature's 3D model: where it is found, how it is offset and scaled, and which named
 * animation clip goes with each behaviour. Parse reads these from a config node. Several clips
 * fall back to another clip when not given, so a model that names only idle and move clips still
 * has names for flee, alert, sleep, glide, dive and screech.
 */
using UnityEngine;

namespace Daltarex
{
    public class ModelInfo
    {
        public string path;                 // path of the model in GameData
        public Vector3 rotationOffset = Vector3.zero;
        public Vector3 positionOffset = Vector3.zero;
        public float scale = 1f;

        // Animations are looked up by name.
        public string idleAnim;
        public string moveAnim;
        public string fleeAnim;
        public string alertAnim;
        public string sleepAnim;
        public string glideAnim;
        public string takeoffAnim;
        public string landAnim;
        public string attackAnim;
        public string digAnim;
        public string emergeAnim;
        public string diveAnim;
        public string screechAnim;
        public string roarAnim;
        public string throwAnim;
        public string leapAnim;
        public string burstAnim;
        public string flapAnim;
        public string swimAnim;
        public string floatAnim;

        // Playback-speed multipliers for the gait animations.
        public float swimAnimSpeed;
        public float moveAnimSpeed;
        public float fleeAnimSpeed;

        public static ModelInfo Parse(ConfigNode n)
        {
            if (n == null) return null;
            var m = new ModelInfo();
            m.path = n.GetValue("path");
            // Without a model path the whole block counts as absent and null is returned.
            if (string.IsNullOrEmpty(m.path)) return null;

            n.TryGetValue("scale", ref m.scale);
            n.TryGetValue("rotationOffset", ref m.rotationOffset);
            n.TryGetValue("positionOffset", ref m.positionOffset);

            m.idleAnim = n.GetValue("idleAnim");
            m.moveAnim = n.GetValue("moveAnim");
            // Order matters here: moveAnim and idleAnim are read before the entries that fall back
            // on them, and glideAnim before diveAnim. If neither dive nor glide is set, diveAnim
            // ends up as moveAnim by way of glideAnim.
            m.fleeAnim = n.GetValue("fleeAnim") ?? m.moveAnim;
            m.alertAnim = n.GetValue("alertAnim") ?? m.idleAnim;
            m.sleepAnim = n.GetValue("sleepAnim") ?? m.idleAnim;
            m.glideAnim = n.GetValue("glideAnim") ?? m.moveAnim;
            // Clips with no fallback stay null when their key is absent.
            m.takeoffAnim = n.GetValue("takeoffAnim");
            m.landAnim = n.GetValue("landAnim");
            m.attackAnim = n.GetValue("attackAnim");
            m.digAnim = n.GetValue("digAnim");
            m.emergeAnim = n.GetValue("emergeAnim");
            m.diveAnim = n.GetValue("diveAnim") ?? m.glideAnim;
            m.screechAnim = n.GetValue("screechAnim") ?? m.moveAnim;
            m.roarAnim = n.GetValue("roarAnim");
            m.throwAnim = n.GetValue("throwAnim");
            m.leapAnim = n.GetValue("leapAnim");
            m.burstAnim = n.GetValue("burstAnim");
            m.flapAnim = n.GetValue("flapAnim");
            m.swimAnim = n.GetValue("swimAnim");
            m.floatAnim = n.GetValue("floatAnim") ?? m.swimAnim;

            // These multipliers are left at 0, not 1, when their key is missing.
            n.TryGetValue("swimAnimSpeed", ref m.swimAnimSpeed);
            n.TryGetValue("moveAnimSpeed", ref m.moveAnimSpeed);
            n.TryGetValue("fleeAnimSpeed", ref m.fleeAnimSpeed);
            return m;
        }
    }
}
