/*
 * Holds the settings for riding a creature: the seat and its offset, the distance and conditions
 * for mounting, and the ridden walk, run and turn speeds. Parse overrides only the keys a node
 * supplies.
 */
using UnityEngine;

namespace Daltarex
{
    public class MountInfo
    {
        public string seat = "saddle";              // where the rider sits
        public Vector3 seatOffset = Vector3.zero;
        public float mountRange = 5f;
        public bool requireAsleep = true;
        public string requiredTrait = string.Empty;
        public float walkSpeed = 2.5f;
        public float runSpeed = 6f;
        public float turnRate = 90f;

        public static MountInfo Parse(ConfigNode n)
        {
            if (n == null) return null;
            var m = new MountInfo();
            // The string entries are guarded with HasValue, so a missing key keeps its default
            // instead of becoming null.
            if (n.HasValue("seat")) m.seat = n.GetValue("seat");
            n.TryGetValue("seatOffset", ref m.seatOffset);
            n.TryGetValue("mountRange", ref m.mountRange);
            n.TryGetValue("requireAsleep", ref m.requireAsleep);
            if (n.HasValue("requiredTrait")) m.requiredTrait = n.GetValue("requiredTrait");
            n.TryGetValue("walkSpeed", ref m.walkSpeed);
            n.TryGetValue("runSpeed", ref m.runSpeed);
            n.TryGetValue("turnRate", ref m.turnRate);
            return m;
        }
    }
}
