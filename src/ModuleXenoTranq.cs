/*
 * Runs a sedative-dart turret that keeps a target among creatures not yet sedated and fires darts
 * at it, either on demand or automatically. FireDart spends a dart and power and adds a Dart
 * record to the flying list. Update picks a target every half second, fires automatically when
 * enabled, and aims. It also flies each dart straight at its target's current position and applies
 * the sedative when a dart arrives and passes a range-based hit roll. Darts are refilled twelve at
 * a time from dart packs, either by a kerbal on EVA next to the part or from cargo aboard.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    /// <summary>Tranquilizer turret: loads sedative darts from a magazine and puts animals down from a distance.</summary>
    public class ModuleXenoTranq : XenoTurretModule
    {
        [KSPField] public float range = 150f;
        [KSPField] public float potency = 1f;
        [KSPField] public float reloadTime = 4f;
        [KSPField] public float dartSpeed = 70f;
        [KSPField] public float ecPerShot = 2f;
        [KSPField] public int maxDarts = 12;
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Darts")]
        public int darts = 12;
        [KSPField(isPersistant = true, guiActive = true, guiName = "Auto-fire")]
        [UI_Toggle(disabledText = "Off", enabledText = "On")]
        public bool autoFire = false;
        [KSPField(guiActive = true, guiName = "Target")] public string status = "none";
        CreatureController target;
        float cooldown, scanTimer;

        /// <summary>
        /// Each Dart keeps its own target, so a later change of turret target does not redirect
        /// darts already fired.
        /// </summary>
        class Dart { public GameObject go; public CreatureController target; public Vector3 pos; public float life; }
        readonly List<Dart> flying = new List<Dart>();

        public override string GetInfo()
        {
            return string.Format("Fires sedative darts at wildlife.\n<b>Range:</b> {0:F0} m\n<b>Darts:</b> {1}\n<b>Reload:</b> {2:F0} s\nLarger animals need one dart per 3 m of body length.",
                range, maxDarts, reloadTime);
        }

        public override void OnStart(StartState state)
        {
            FindTurret();
            if (state == StartState.Editor) darts = maxDarts;
        }

        /// <summary>
        /// The target only has to be within range and not already sedated; the eye argument is not
        /// used.
        /// </summary>
        CreatureController Pick(Vector3 eye)
        {
            return PickTarget(range, c => !c.Sedated);
        }

        [KSPEvent(guiActive = true, guiName = "Fire Dart")]
        public void FireDart()
        {
            // The muzzle transform is used when present, otherwise the part origin.
            Vector3 eye = muzzle != null ? muzzle.position : part.transform.position;
            if (target == null) target = Pick(eye);
            if (target == null) { ScreenMessages.PostScreenMessage("Nothing to dart within " + range.ToString("F0") + " m.", 3f, ScreenMessageStyle.UPPER_LEFT); return; }
            if (darts <= 0) { ScreenMessages.PostScreenMessage("Out of darts.", 3f, ScreenMessageStyle.UPPER_LEFT); return; }
            // Cooldown is checked after the target and magazine checks and fails silently. Power
            // is drawn only after all checks pass, so a refused shot costs nothing.
            if (cooldown > 0f) return;
            if (!PartUtil.DrawEC(part, ecPerShot, 1d)) { ScreenMessages.PostScreenMessage("Not enough power to fire.", 3f, ScreenMessageStyle.UPPER_LEFT); return; }
            darts--;
            cooldown = reloadTime;
            var go = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            Object.Destroy(go.GetComponent<Collider>());
            go.transform.localScale = new Vector3(0.04f, 0.09f, 0.04f);
            go.GetComponent<Renderer>().sharedMaterial = ZooMat.Glow(new Color(1f, 0.55f, 0.15f));
            go.transform.position = eye;
            // Lifetime is the flight time to full range plus 1 s; with the defaults, 150 / 70 + 1
            // ≈ 3.1 s.
            flying.Add(new Dart { go = go, target = target, pos = eye, life = range / dartSpeed + 1f });
        }

        [KSPAction("Fire Dart")]
        public void FireAction(KSPActionParam p) { FireDart(); }

        [KSPEvent(guiActive = false, guiActiveUnfocused = true, externalToEVAOnly = true, unfocusedRange = 4f, guiName = "Reload Darts")]
        public void ReloadDarts()
        {
            if (darts >= maxDarts) { ScreenMessages.PostScreenMessage("The magazine is already full.", 3f, ScreenMessageStyle.UPPER_LEFT); return; }
            Vessel eva = FlightGlobals.ActiveVessel;
            string from;
            // When the player controls a kerbal on EVA, the pack is taken from that kerbal;
            // otherwise it comes from this vessel.
            if (!XenoDartPacks.Take(eva != null && eva.isEVA ? eva : vessel, out from))
            { ScreenMessages.PostScreenMessage("No Tranquilizer Dart Pack to reload from. Carry one in an EVA inventory or a cargo container.", 4f, ScreenMessageStyle.UPPER_LEFT); return; }
            // A pack adds 12 darts, capped at maxDarts; with 5 left and a maximum of 12, the rest
            // of the pack is lost and the magazine ends at 12.
            darts = Mathf.Min(maxDarts, darts + 12);
            ScreenMessages.PostScreenMessage("Dart magazine reloaded from a dart pack (" + from + ").", 3f, ScreenMessageStyle.UPPER_LEFT);
        }

        [KSPEvent(guiActive = true, guiName = "Reload Darts from Cargo")]
        public void ReloadFromCargo()
        {
            if (darts >= maxDarts) { ScreenMessages.PostScreenMessage("The magazine is already full.", 3f, ScreenMessageStyle.UPPER_LEFT); return; }
            string from;
            if (!XenoDartPacks.Take(vessel, out from))
            { ScreenMessages.PostScreenMessage("No Tranquilizer Dart Pack aboard.", 3f, ScreenMessageStyle.UPPER_LEFT); return; }
            darts = Mathf.Min(maxDarts, darts + 12);
            ScreenMessages.PostScreenMessage("Dart magazine reloaded from a dart pack (" + from + ").", 3f, ScreenMessageStyle.UPPER_LEFT);
        }

        public void Update()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null || !vessel.loaded) return;
            float dt = Time.deltaTime;
            if (cooldown > 0f) cooldown -= dt;
            Vector3 eye = muzzle != null ? muzzle.position : part.transform.position;

            scanTimer -= dt;
            if (scanTimer <= 0f)
            {
                scanTimer = 0.5f;
                // A target is kept until it is sedated, dead or more than 10% beyond range, so one
                // at the edge of range is not dropped and picked again.
                if (target == null || target.Sedated || target.ZooDead || (target.transform.position - eye).magnitude > range * 1.1f)
                    target = Pick(eye);
                bool known = target != null && XenoScenario.Instance != null && XenoScenario.Instance.IsDiscovered(target.def);
                // The dose count comes from the creature, and the word is made plural when more
                // than one dose is needed.
                status = target == null ? "none" : string.Format("{0}, {1:F0} m, {2} dose{3}",
                    known ? target.def.displayName : "lifeform", (target.transform.position - eye).magnitude, target.DosesNeeded,
                    target.DosesNeeded > 1 ? "s" : "");
                // Auto-fire sits inside the half-second scan, so it tries at most twice a second
                // and also waits for cooldown and darts left.
                if (autoFire && target != null && cooldown <= 0f && darts > 0) FireDart();
            }
            if (target != null) Aim(target.transform.position + target.transform.up * target.def.size * 0.3f, false);
            else Aim(Vector3.zero, true);

            // Fly the darts.
            for (int i = flying.Count - 1; i >= 0; i--)
            {
                var d = flying[i];
                d.life -= dt;
                if (d.go == null || d.target == null || d.life <= 0f)
                { if (d.go != null) Object.Destroy(d.go); flying.RemoveAt(i); continue; }
                Vector3 tp = d.target.transform.position + d.target.transform.up * d.target.def.size * 0.3f;
                Vector3 to = tp - d.pos;
                float dist = to.magnitude;
                float step = dartSpeed * dt;
                // A dart hits when the distance left is within this frame's step plus 0.3 × body
                // size.
                if (dist <= step + d.target.def.size * 0.3f)
                {
                    // Hit chance falls with range.
                    float realRange = (tp - eye).magnitude;
                    // Hit chance falls linearly from 98% at the turret to 70% at full range; at 75
                    // m of 150 it is 84%.
                    bool hit = Random.value < Mathf.Lerp(0.98f, 0.7f, realRange / Mathf.Max(1f, range));
                    string msg = hit ? d.target.Dart(vessel, potency) : "The dart misses.";
                    if (msg != null) ScreenMessages.PostScreenMessage("<color=#FFD080>" + msg + "</color>", 4f, ScreenMessageStyle.UPPER_LEFT);
                    Object.Destroy(d.go);
                    flying.RemoveAt(i);
                }
                else
                {
                    // The dart moves dartSpeed × dt along the current line to the target, so it
                    // follows a moving target without any arc.
                    d.pos += to / dist * step;
                    d.go.transform.position = d.pos;
                    // The capsule primitive's long axis is its local up, so this points the dart
                    // along its flight path.
                    d.go.transform.up = to / dist;
                }
            }
        }

        public void OnDestroy()
        {
            // Any darts still in flight are removed along with the part.
            foreach (var d in flying) if (d.go != null) Object.Destroy(d.go);
            flying.Clear();
        }
    }
}
