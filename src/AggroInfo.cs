using UnityEngine;

namespace Daltarex
{
    // AGGRO: a nest on the ground watches the air around it.
    //   radius       watch area around the nest, metres
    //   maxHeight    height limit for a target to count
    //   maxSpeed     speed limit for a target to count
    //   callRadius   how far the alarm carries to other nests
    //   aggroTime    how long it stays roused, seconds
    public class AggroInfo
    {
        /// <summary>
        /// Metres and metres per second, as in the table above.
        /// </summary>
        public float radius = 250f, maxHeight = 15f, maxSpeed = 12f;
        public float callRadius = 150f;
        public float aggroTime = 40f;
        public string message = "";

        public static AggroInfo Parse(ConfigNode n)
        {
            // Missing keys keep these defaults, and nothing is range-checked. Unlike a stomp, an
            // empty block still yields settings.
            if (n == null) return null;
            var a = new AggroInfo();
            n.TryGetValue("radius", ref a.radius);
            n.TryGetValue("maxHeight", ref a.maxHeight);
            n.TryGetValue("maxSpeed", ref a.maxSpeed);
            n.TryGetValue("callRadius", ref a.callRadius);
            n.TryGetValue("aggroTime", ref a.aggroTime);
            n.TryGetValue("message", ref a.message);
            return a;
        }
    }
}
