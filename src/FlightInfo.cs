namespace Daltarex
{
    /// <summary>
    /// Flight tuning; a missing node returns null, meaning the creature does not fly.
    /// </summary>
    public class FlightInfo
    {
        public float cruiseSpeed = 12f;
        public float minSpeed = 6f;
        public float maxSpeed = 24f;
        public float sinkRate = 1.4f;       // metres per second lost while gliding
        public float climbRate = 4f;        // metres per second gained flapping
        public float takeoffTime = 1.2f;
        public float landTime = 1.2f;
        /// <summary>
        /// A fraction from 0 to 1; not clamped here.
        /// </summary>
        public float takeoffChance = 0.15f; // chance to lift off
        /// <summary>
        /// Glide length range in seconds; maxGlideTime below minGlideTime is not corrected.
        /// </summary>
        public float minGlideTime = 15f;
        public float maxGlideTime = 45f;
        public float cruiseHeight = 40f;    // metres above the ground while cruising
        public float flapImpulse = 6f;      // metres per second of extra lift on each flap
        public int flapStamina = 4;         // flaps per glide

        public static FlightInfo Parse(ConfigNode n)
        {
            if (n == null) return null;
            var f = new FlightInfo();
            n.TryGetValue("cruiseSpeed", ref f.cruiseSpeed);
            n.TryGetValue("minSpeed", ref f.minSpeed);
            n.TryGetValue("maxSpeed", ref f.maxSpeed);
            n.TryGetValue("sinkRate", ref f.sinkRate);
            n.TryGetValue("climbRate", ref f.climbRate);
            n.TryGetValue("takeoffTime", ref f.takeoffTime);
            n.TryGetValue("landTime", ref f.landTime);
            n.TryGetValue("takeoffChance", ref f.takeoffChance);
            n.TryGetValue("minGlideTime", ref f.minGlideTime);
            n.TryGetValue("maxGlideTime", ref f.maxGlideTime);
            n.TryGetValue("cruiseHeight", ref f.cruiseHeight);
            n.TryGetValue("flapImpulse", ref f.flapImpulse);
            n.TryGetValue("flapStamina", ref f.flapStamina);
            return f;
        }
    }
}
