namespace Daltarex
{
    // A creature that reacts to being lit.
    public class LightInfo
    {
        /// <summary>
        /// Null when not set.
        /// </summary>
        public string message;      // line shown to the player

        public float range = 250f;                  // metres along the beam
        public float aggroTime = 20f;               // seconds the creature stays roused after the light leaves it
        /// <summary>
        /// Negative value is the unset default.
        /// </summary>
        public float chaseSpeed = -1f;
        public bool darkOnly = true;
        /// <summary>
        /// Used with darkOnly; the unit is not shown.
        /// </summary>
        public float darkDepth = 60f;

        public static LightInfo Parse(ConfigNode n)
        {
            if (n == null) return null;
            var l = new LightInfo();
            l.message = n.GetValue("message");
            n.TryGetValue("range", ref l.range);
            n.TryGetValue("aggroTime", ref l.aggroTime);
            n.TryGetValue("chaseSpeed", ref l.chaseSpeed);
            n.TryGetValue("darkOnly", ref l.darkOnly);
            n.TryGetValue("darkDepth", ref l.darkDepth);
            return l;
        }
    }
}
