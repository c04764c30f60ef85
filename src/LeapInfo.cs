namespace Daltarex
{
    // A leap along a parabola rather than a straight sprint: how high, how far, how
    // often, and whether it is used while fleeing.
    public class LeapInfo
    {
        /// <summary>
        /// Null from Parse means the creature never leaps.
        /// </summary>
        public float height = 3f;           // peak above the straight line between the two
        public float length = 12f;          // how far the arc carries the creature
        public float duration = 1.6f;
        /// <summary>
        /// Not clamped to 0-1.
        /// </summary>
        public float chance = 0.15f;
        public bool whenFleeing = true;
        /// <summary>
        /// Seconds between leaps.
        /// </summary>
        public float cooldown = 8f;

        public static LeapInfo Parse(ConfigNode n)
        {
            if (n == null) return null;
            var l = new LeapInfo();
            n.TryGetValue("height", ref l.height);
            n.TryGetValue("length", ref l.length);
            n.TryGetValue("duration", ref l.duration);
            n.TryGetValue("chance", ref l.chance);
            n.TryGetValue("whenFleeing", ref l.whenFleeing);
            n.TryGetValue("cooldown", ref l.cooldown);
            return l;
        }
    }
}
