namespace Daltarex
{
    /// <summary>
    /// Sleep tuning; null when the node is absent.
    /// </summary>
    public class SleepInfo
    {
        public ActivityTime sleepsAt = ActivityTime.Night;
        public float napChance = 0.08f;     // chance to curl up for a while
        /// <summary>
        /// Nap length range in seconds; not checked for order.
        /// </summary>
        public float minNap = 30f;
        public float maxNap = 90f;
        public float wakeDistance = 4f;     // a vessel this close wakes a sleeping creature
        public float wakeChance = 0.2f;     // chance of waking on its own

        public static SleepInfo Parse(ConfigNode n)
        {
            if (n == null) return null;
            var s = new SleepInfo();
            // An absent or unreadable sleepsAt stays at Night.
            s.sleepsAt = XenoDatabase.ParseEnum(n.GetValue("sleepsAt"), ActivityTime.Night);
            n.TryGetValue("napChance", ref s.napChance);
            n.TryGetValue("minNap", ref s.minNap);
            n.TryGetValue("maxNap", ref s.maxNap);
            n.TryGetValue("wakeDistance", ref s.wakeDistance);
            n.TryGetValue("wakeChance", ref s.wakeChance);
            return s;
        }
    }
}
