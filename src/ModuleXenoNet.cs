/*
 * Aims a turret at a nearby small creature and throws nets that arc toward it and, on a successful
 * roll, hold it for holdTime. FireNet spends a net and power and adds a Shot record to the flying
 * list. Every frame Update moves each Shot under gravity while steering it back toward its target.
 * Every half second Update also picks a target again and refreshes the status line, and each frame
 * it aims the turret. A net whose target is gone or whose lifetime runs out is destroyed with no
 * effect, and OnDestroy removes any still in flight.
 */
using UnityEngine;

namespace Daltarex
{
    /// <summary>Weighted capture net, thrown on an arc at the target.</summary>
    public class ModuleXenoNet : XenoTurretModule
    {
        [KSPField] public float range = 80f;
        [KSPField] public float holdTime = 35f;
        [KSPField] public float reloadTime = 6f;
        [KSPField] public float netSpeed = 32f;
        [KSPField] public float ecPerShot = 3f;
        [KSPField] public int maxNets = 6;
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Nets")]
        public int nets = 6;
        [KSPField(guiActive = true, guiName = "Target")] public string status = "none";
        CreatureController target;
        float cooldown, scanTimer;

        /// <summary>
        /// Each Shot keeps its own target, so changing the turret target later does not redirect
        /// nets already thrown.
        /// </summary>
        class Shot { public GameObject go; public CreatureController target; public Vector3 pos, vel; public float life; }
        readonly System.Collections.Generic.List<Shot> flying = new System.Collections.Generic.List<Shot>();

        public override string GetInfo()
        {
            return string.Format("Throws a weighted capture net.\n<b>Range:</b> {0:F0} m\n<b>Nets:</b> {1}\n<b>Holds:</b> animals up to {2:F1} m for {3:F0} s\nBrings flyers down.",
                range, maxNets, 4.5f, holdTime);
        }

        public override void OnStart(StartState state)
        {
            FindTurret();
            if (state == StartState.Editor) nets = maxNets;
        }

        /// <summary>
        /// Airborne creatures come first, so flyers are netted before anything on the ground. Both
        /// passes skip subdued creatures and those over 4.5 in size, the same limit GetInfo shows.
        /// The fallback also skips creatures under water.
        /// </summary>
        CreatureController Pick()
        {
            return PickTarget(range, c => !c.Subdued && c.airborne && c.def.size <= 4.5f) ??
                   PickTarget(range, c => !c.Subdued && c.def.size <= 4.5f && !PartUtil.Underwater(c));
        }

        [KSPEvent(guiActive = true, guiName = "Fire Net")]
        public void FireNet()
        {
            // The checks run in order: target, nets left, cooldown (silent), then power. Power is
            // drawn only after all other checks pass.
            if (target == null) target = Pick();
            if (target == null) { ScreenMessages.PostScreenMessage("Nothing to net within " + range.ToString("F0") + " m.", 3f, ScreenMessageStyle.UPPER_LEFT); return; }
            if (nets <= 0) { ScreenMessages.PostScreenMessage("Out of nets.", 3f, ScreenMessageStyle.UPPER_LEFT); return; }
            if (cooldown > 0f) return;
            if (!PartUtil.DrawEC(part, ecPerShot, 1d)) { ScreenMessages.PostScreenMessage("Not enough power to fire.", 3f, ScreenMessageStyle.UPPER_LEFT); return; }
            nets--;
            cooldown = reloadTime;
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Object.Destroy(go.GetComponent<Collider>());
            go.name = "xeno_net_shot";
            go.transform.localScale = new Vector3(0.8f, 0.15f, 0.8f);
            go.GetComponent<Renderer>().sharedMaterial = ZooMat.Glass(new Color(0.12f, 0.1f, 0.08f, 0.6f));
            Vector3 eye = Eye;
            go.transform.position = eye;
            Vector3 to = target.transform.position - eye;
            Vector3 up = FlightGlobals.getUpAxis(eye);
            // Lift is 0.12 × distance, capped at 12 m/s; a target 50 m away gets 6 m/s of upward
            // speed on top of netSpeed.
            Vector3 vel = to.normalized * netSpeed + up * Mathf.Min(12f, to.magnitude * 0.12f);
            // Lifetime is twice the flight time to full range plus 1 s; with the defaults, 80 / 32
            // × 2 + 1 = 6 s.
            flying.Add(new Shot { go = go, target = target, pos = eye, vel = vel, life = range / netSpeed * 2f + 1f });
        }

        [KSPAction("Fire Net")]
        public void FireAction(KSPActionParam p) { FireNet(); }

        [KSPEvent(guiActive = false, guiActiveUnfocused = true, externalToEVAOnly = true, unfocusedRange = 4f, guiName = "Repack Nets")]
        public void Repack()
        {
            nets = maxNets;
            ScreenMessages.PostScreenMessage("Nets repacked.", 3f, ScreenMessageStyle.UPPER_LEFT);
        }

        public void Update()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null || !vessel.loaded) return;
            float dt = Time.deltaTime;
            if (cooldown > 0f) cooldown -= dt;

            scanTimer -= dt;
            if (scanTimer <= 0f)
            {
                scanTimer = 0.5f;
                // A target is kept until it is more than 10% beyond range, is subdued or is dead;
                // only then is a new one picked.
                if (target == null || target.Subdued || target.ZooDead || (target.transform.position - Eye).magnitude > range * 1.1f)
                    target = Pick();
                bool known = target != null && XenoScenario.Instance != null && XenoScenario.Instance.IsDiscovered(target.def);
                status = target == null ? "none" : string.Format("{0}, {1:F0} m{2}",
                    known ? target.def.displayName : "lifeform",
                    (target.transform.position - Eye).magnitude, target.airborne ? ", flying" : "");
            }
            if (target != null) Aim(target.transform.position, false);
            else Aim(Vector3.zero, true);

            // The loop runs backwards so RemoveAt does not skip the next Shot.
            for (int i = flying.Count - 1; i >= 0; i--)
            {
                var s = flying[i];
                s.life -= dt;
                if (s.go == null || s.target == null || s.life <= 0f)
                { if (s.go != null) Object.Destroy(s.go); flying.RemoveAt(i); continue; }
                // The aim point is raised by 0.3 × body size above the target's origin.
                Vector3 tp = s.target.transform.position + s.target.transform.up * s.target.def.size * 0.3f;
                Vector3 grav = FlightGlobals.getGeeForceAtPosition(s.pos);
                Vector3 seek = (tp - s.pos).normalized * netSpeed;
                // Gravity is added first, then the velocity turns toward a netSpeed vector at the
                // target by at most 18 m/s per second, which gives the arc and a gradual homing.
                s.vel = Vector3.MoveTowards(s.vel + grav * dt, seek, 18f * dt);
                Vector3 step = s.vel * dt;
                // The net looks wider as it travels, growing 3% per metre from the turret up to
                // 2.5 times its size at 50 m.
                s.go.transform.localScale = new Vector3(0.8f, 0.15f, 0.8f) * (1f + Mathf.Min(1.5f, (s.pos - Eye).magnitude * 0.03f));
                // A net hits when the distance left is within this frame's step plus the larger of
                // 1.2 m and 0.6 × body size, so fast frames do not overshoot.
                if ((tp - s.pos).magnitude <= step.magnitude + Mathf.Max(1.2f, s.target.def.size * 0.6f))
                {
                    float realRange = (tp - Eye).magnitude;
                    // Hit chance falls linearly from 95% at the turret to 55% at full range, and
                    // stays at 55% beyond it; at 40 m of 80 it is 75%.
                    bool hit = Random.value < Mathf.Lerp(0.95f, 0.55f, realRange / Mathf.Max(1f, range));
                    // A null message from Net means nothing is posted.
                    string msg = hit ? s.target.Net(vessel, holdTime) : "The net falls short.";
                    if (msg != null) ScreenMessages.PostScreenMessage("<color=#FFD080>" + msg + "</color>", 4f, ScreenMessageStyle.UPPER_LEFT);
                    Object.Destroy(s.go);
                    flying.RemoveAt(i);
                }
                else
                {
                    s.pos += step;
                    s.go.transform.position = s.pos;
                    s.go.transform.Rotate(0f, 400f * dt, 0f, Space.Self);
                }
            }
        }

        public void OnDestroy()
        {
            foreach (var s in flying) if (s.go != null) Object.Destroy(s.go);
            flying.Clear();
        }
    }
}
