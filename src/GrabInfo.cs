using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    // COMBAT - grab & throw: a forearm reaches out and hauls a kerbal off the vessel.
    // Grasp transform names are read off the rig, comma-separated.
    //
    //   range        reach of the claw, metres
    //   catchRadius  radius of the grab
    //   maxMass      heaviest thing it can lift
    //   duration     whole windup + hold + release
    //   hitTime      seconds from windup start to the grab
    //   holdMin/Max  how long it keeps them
    //   holdDps      ongoing damage while held
    //   throwSpeed   away from the creature, at release
    //   breakFree    chance to drop early
    //   cooldown     seconds between grabs
    //   grabKerbals  whether kerbals can be grabbed
    public class GrabInfo
    {
        public readonly List<string> grasp = new List<string>();
        public float range = 30f;
        public float catchRadius = 14f;
        public float maxMass = 80f;
        public float duration = 2.2f;
        public float hitTime = 0.55f;
        public float holdMin = 5f, holdMax = 9f;
        public float holdDps = 120f;
        public float throwSpeed = 35f;
        public float breakFree = 0.05f;
        public float cooldown = 20f;
        public bool grabKerbals = true;
        public string message = "";

        public static GrabInfo Parse(ConfigNode n)
        {
            if (n == null) return null;
            var g = new GrabInfo();
            // Two default grasp names are used only when the key is absent. A present but blank
            // value yields no names.
            string seg = n.GetValue("grasp") ?? "graspL, graspR";
            foreach (string x in seg.Split(','))
            {
                string t = x.Trim();
                if (t.Length > 0) g.grasp.Add(t);
            }
            n.TryGetValue("range", ref g.range);
            n.TryGetValue("catchRadius", ref g.catchRadius);
            n.TryGetValue("maxMass", ref g.maxMass);
            n.TryGetValue("duration", ref g.duration);
            n.TryGetValue("hitTime", ref g.hitTime);
            n.TryGetValue("holdMin", ref g.holdMin);
            n.TryGetValue("holdMax", ref g.holdMax);
            n.TryGetValue("holdDps", ref g.holdDps);
            n.TryGetValue("throwSpeed", ref g.throwSpeed);
            n.TryGetValue("breakFree", ref g.breakFree);
            n.TryGetValue("cooldown", ref g.cooldown);
            n.TryGetValue("grabKerbals", ref g.grabKerbals);
            n.TryGetValue("message", ref g.message);
            // holdMax is raised to at least holdMin so the hold range is never inverted: holdMin
            // 8, holdMax 6 gives 8..8.
            g.holdMax = Mathf.Max(g.holdMin, g.holdMax);
            // Unlike a stomp, the block is kept even with no grasp names.
            return g;
        }
    }
}
