namespace Daltarex
{
    // A chance for one creature to turn into a different lifeform, with the timing of
    // the swell that carries the change.
    public class MetamorphInfo
    {
        /// <summary>
        /// Required: without it Parse returns null.
        /// </summary>
        public string into;                 // name of the lifeform it turns into
        /// <summary>
        /// Not set by Parse; stays null here.
        /// </summary>
        public LifeformDef intoDef;
        public float chance = 0.02f;
        public float watchRange = 1500f;    // metres
        public float swellTime = 15f;       // seconds
        /// <summary>
        /// Over-scale factor at the peak of the swell.
        /// </summary>
        public float swellScale = 2.5f;     // peak over-scale
        public float riseSpeed = 3f;        // m/s
        public string message = string.Empty;

        public static MetamorphInfo Parse(ConfigNode n)
        {
            if (n == null || string.IsNullOrEmpty(n.GetValue("into"))) return null;
            var m = new MetamorphInfo { into = n.GetValue("into") };
            n.TryGetValue("chance", ref m.chance);
            n.TryGetValue("watchRange", ref m.watchRange);
            n.TryGetValue("swellTime", ref m.swellTime);
            n.TryGetValue("swellScale", ref m.swellScale);
            n.TryGetValue("riseSpeed", ref m.riseSpeed);
            // Empty rather than null when omitted.
            m.message = n.GetValue("message") ?? string.Empty;
            return m;
        }
    }
}
