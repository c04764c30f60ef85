namespace Daltarex
{
    /// <summary>
    /// Each string names a sound clip; a null clip means that sound is not played.
    /// </summary>
    public class SoundInfo
    {
        public string idle;
        public string alert;
        public string attack;
        public string flee;
        public string flyby;        // the diving screech when it swoops over something
        public string dig;
        /// <summary>
        /// The fallback is taken at parse time, so a roar-less species reuses whatever alert held.
        /// </summary>
        public string roar;         // falls back to alert when omitted
        public string throwSound;   // hurling something
        public string impact;       // what that something makes landing nearby
        public string footstep;
        /// <summary>
        /// Zero means no footsteps.
        /// </summary>
        public float stepInterval = 0f;     // seconds between footsteps, 0 = no steps
        public float idleInterval = 25f;    // seconds between idle calls
        public float volume = 1f;
        public float range = 250f;          // falloff distance for the creature's sounds
        public float pitch = 1f;            // base playback speed

        public static SoundInfo Parse(ConfigNode n)
        {
            if (n == null) return null;
            var s = new SoundInfo();
            s.idle = n.GetValue("idle");
            s.alert = n.GetValue("alert");
            s.attack = n.GetValue("attack");
            s.flee = n.GetValue("flee");
            s.flyby = n.GetValue("flyby");
            s.dig = n.GetValue("dig");
            s.roar = n.GetValue("roar") ?? s.alert;
            // The config key is "throw" since that word is reserved in C#.
            s.throwSound = n.GetValue("throw");
            s.impact = n.GetValue("impact");
            s.footstep = n.GetValue("footstep");
            n.TryGetValue("stepInterval", ref s.stepInterval);
            n.TryGetValue("idleInterval", ref s.idleInterval);
            n.TryGetValue("volume", ref s.volume);
            n.TryGetValue("range", ref s.range);
            n.TryGetValue("pitch", ref s.pitch);
            return s;
        }
    }
}
