using UnityEngine;

namespace Daltarex
{
    // For creatures with no 3D model: the body is assembled at runtime from
    // simple shapes and tinted.
    public class ProceduralLook
    {
        public BodyPlan bodyPlan;

        // main body colour, and a contrasting secondary for limbs and head
        public Color color = new Color(0.55f, 0.50f, 0.40f);
        public Color accentColor = new Color(0.30f, 0.25f, 0.20f);
        // glow for luminous species
        public Color glowColor = Color.black;

        // proportions (all relative to the body segment length)
        public float bodyLength = 1.0f;
        public float bodyWidth = 0.45f;
        public float legLength = 0.50f;
        public float headSize = 0.30f;
        public float tailLength = 0.50f;
        public float wingSpan = 2.0f;
        public int segments = 8;     // for Segmented body plans
        public int eyes = 2;

        public static ProceduralLook Parse(ConfigNode n)
        {
            var l = new ProceduralLook();
            // A missing node gives all defaults, never null.
            if (n == null) return l;

            string bp = n.GetValue("bodyPlan");
            // The plan is changed only when a value is given; an unreadable one falls back to
            // Quadruped.
            if (!string.IsNullOrEmpty(bp)) l.bodyPlan = XenoDatabase.ParseEnum(bp, BodyPlan.Quadruped);

            n.TryGetValue("color", ref l.color);
            n.TryGetValue("accentColor", ref l.accentColor);
            n.TryGetValue("glowColor", ref l.glowColor);
            n.TryGetValue("bodyLength", ref l.bodyLength);
            n.TryGetValue("bodyWidth", ref l.bodyWidth);
            n.TryGetValue("legLength", ref l.legLength);
            n.TryGetValue("headSize", ref l.headSize);
            n.TryGetValue("tailLength", ref l.tailLength);
            n.TryGetValue("wingSpan", ref l.wingSpan);
            n.TryGetValue("segments", ref l.segments);
            n.TryGetValue("eyes", ref l.eyes);

            // Segment count is kept between 2 and 24 and eyes between 0 and 8 whatever the config
            // says.
            l.segments = Mathf.Clamp(l.segments, 2, 24);
            l.eyes = Mathf.Clamp(l.eyes, 0, 8);
            return l;
        }
    }
}
