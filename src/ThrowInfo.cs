using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// Projectile throw tuning; null means the creature does not throw.
    /// </summary>
    public class ThrowInfo
    {
        /// <summary>
        /// Targets closer than minRange or farther than maxRange are not thrown at.
        /// </summary>
        public float minRange = 35f;        // a target closer than this is not thrown at
        public float maxRange = 260f;
        public float launchSpeed = 55f;
        public float cooldown = 10f;        // seconds between throws
        public float duration = 4f;         // how long a throw lasts overall
        /// <summary>
        /// Seconds into the throw; expected below duration, not checked.
        /// </summary>
        public float releaseTime = 0.62f;   // into the throw the thing leaves the hand
        public string hand = "handL";       // which bone it is released from
        public Vector3 releaseOffset = new Vector3(0f, 0f, 0f);
        public float radius = 1.6f;         // size of the projectile
        public float mass = 6f;
        public float lead = 1f;             // how far ahead of a moving target the throw is aimed
        public float spread = 4f;           // metres of random error in the aim
        public Color color = new Color(0.42f, 0.40f, 0.36f);

        public static ThrowInfo Parse(ConfigNode n)
        {
            if (n == null) return null;
            var t = new ThrowInfo();
            n.TryGetValue("minRange", ref t.minRange);
            n.TryGetValue("maxRange", ref t.maxRange);
            n.TryGetValue("launchSpeed", ref t.launchSpeed);
            n.TryGetValue("cooldown", ref t.cooldown);
            n.TryGetValue("duration", ref t.duration);
            n.TryGetValue("releaseTime", ref t.releaseTime);
            // The bone name keeps the default unless the key is present.
            if (n.HasValue("hand")) t.hand = n.GetValue("hand");
            n.TryGetValue("releaseOffset", ref t.releaseOffset);
            n.TryGetValue("radius", ref t.radius);
            n.TryGetValue("mass", ref t.mass);
            n.TryGetValue("lead", ref t.lead);
            n.TryGetValue("spread", ref t.spread);
            n.TryGetValue("color", ref t.color);
            return t;
        }
    }
}
