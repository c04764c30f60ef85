namespace Daltarex
{
    /// <summary>
    /// Melee attack tuning; null means no attack.
    /// </summary>
    public class AttackInfo
    {
        /// <summary>
        /// When true, the attack is used only after being provoked.
        /// </summary>
        public bool onlyWhenProvoked = false;
        public float range = 5f;            // metres between creature and target
        public float knockback = 8f;        // impulse applied to the target
        public float cooldown = 6f;         // seconds between attacks
        public float duration = 1f;         // seconds the attack animation plays
        /// <summary>
        /// Should fall within duration; that is not checked here.
        /// </summary>
        public float hitTime = 0.42f;       // seconds in, when the impulse lands

        public static AttackInfo Parse(ConfigNode n)
        {
            if (n == null) return null;
            var a = new AttackInfo();
            n.TryGetValue("range", ref a.range);
            n.TryGetValue("knockback", ref a.knockback);
            n.TryGetValue("cooldown", ref a.cooldown);
            n.TryGetValue("duration", ref a.duration);
            n.TryGetValue("hitTime", ref a.hitTime);
            n.TryGetValue("onlyWhenProvoked", ref a.onlyWhenProvoked);
            return a;
        }
    }
}
