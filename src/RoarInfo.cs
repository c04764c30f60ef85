namespace Daltarex
{
    // A territorial display aimed at a Kerbal within range, with its own cooldown.
    public class RoarInfo
    {
        /// <summary>
        /// Null from Parse means the creature has no roar.
        /// </summary>
        public float duration = 3.5f;       // seconds the roar lasts
        public float cooldown = 30f;        // seconds before the same creature may roar again
        public float range = 400f;          // only Kerbals within this distance are confronted
        /// <summary>
        /// Separate from range: range picks the confronted Kerbal, scareRadius the ones around it.
        /// </summary>
        public float scareRadius = 150f;    // other Kerbals inside this are affected too

        public static RoarInfo Parse(ConfigNode n)
        {
            if (n == null) return null;
            var r = new RoarInfo();
            n.TryGetValue("duration", ref r.duration);
            n.TryGetValue("cooldown", ref r.cooldown);
            n.TryGetValue("range", ref r.range);
            n.TryGetValue("scareRadius", ref r.scareRadius);
            return r;
        }
    }
}
