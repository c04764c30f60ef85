namespace Daltarex
{
    // A burst triggered near the creature: range, length, and how long before the
    // site regrows.
    public class BurstInfo
    {
        /// <summary>
        /// Null from Parse means the creature never bursts.
        /// </summary>
        public float triggerRange = 2.5f;   // metres
        public float duration = 1.2f;       // seconds of the burst itself
        public float regrowTime = 300f;     // seconds
        public string message = string.Empty;

        public static BurstInfo Parse(ConfigNode n)
        {
            if (n == null) return null;
            var b = new BurstInfo();
            n.TryGetValue("triggerRange", ref b.triggerRange);
            n.TryGetValue("duration", ref b.duration);
            n.TryGetValue("regrowTime", ref b.regrowTime);
            // Always a string, empty when omitted.
            b.message = n.GetValue("message") ?? string.Empty;
            return b;
        }
    }
}
