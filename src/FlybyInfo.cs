namespace Daltarex
{
    // A diving pass over a target, with a screech while passing over it.
    public class FlybyInfo
    {
        /// <summary>
        /// Null from Parse means the creature never makes flyby passes.
        /// </summary>
        public float detectRange = 300f;    // how far away a target may be spotted
        public float diveSpeed = 22f;       // m/s - a swoop, not a glide
        public float passHeight = 4f;       // how low it aims to pass over the target
        /// <summary>
        /// Measured along the ground, not straight-line.
        /// </summary>
        public float screechDistance = 25f; // ground distance at which the call fires
        public float passDuration = 1.8f;   // how long a single sweep takes at least
        public float retreatSpeed = 18f;    // how fast it pulls away once the pass is done
        public float climbRate = 7f;        // how quickly it regains height afterwards
        public bool singlePass = true;      // false: it may take a second run
        /// <summary>
        /// Counted per creature.
        /// </summary>
        public float cooldown = 90f;        // seconds before the same creature swoops again

        public static FlybyInfo Parse(ConfigNode n)
        {
            if (n == null) return null;
            var f = new FlybyInfo();
            n.TryGetValue("detectRange", ref f.detectRange);
            n.TryGetValue("diveSpeed", ref f.diveSpeed);
            n.TryGetValue("passHeight", ref f.passHeight);
            n.TryGetValue("screechDistance", ref f.screechDistance);
            n.TryGetValue("passDuration", ref f.passDuration);
            n.TryGetValue("retreatSpeed", ref f.retreatSpeed);
            n.TryGetValue("climbRate", ref f.climbRate);
            n.TryGetValue("singlePass", ref f.singlePass);
            n.TryGetValue("cooldown", ref f.cooldown);
            return f;
        }
    }
}
