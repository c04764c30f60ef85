using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// Lets a kerbal on EVA dive in an ocean. While the pack-down key is held underwater, the root part's buoyancy
    /// is set to zero, gravity is cancelled and the kerbal is driven up or down at a steady speed. Swimming is faster
    /// while diving. Releasing the key near the surface, or leaving the water, ends the dive and restores the suit.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class XenoDiving : MonoBehaviour
    {
        private const float VerticalSpeed = 1.6f;   // m/s up or down off the jets
        private const float Gain = 3f;
        private const float MaxAccel = 25f;
        private const float SwimBoost = 1.6f;
        private Part diver;
        private float savedBuoyancy;
        private float savedSwimSpeed;
        private KerbalEVA diverEva;
        /// <summary>
        /// Static, so the hint shows once per game run, across flight scenes.
        /// </summary>
        private static bool hintShown;

        private bool Diving { get { return diver != null; } }

        private void FixedUpdate()
        {
            Vessel vessel = FlightGlobals.ActiveVessel;
            if (!XenoSettings.KerbalDiving || vessel == null || !vessel.isEVA || vessel.mainBody == null
                || !vessel.mainBody.ocean || vessel.rootPart == null || vessel.rootPart.rb == null)
            {
                EndDive();
                return;
            }
            Part p = vessel.rootPart;
            // A change of active kerbal restores the previous one before anything else runs.
            if (Diving && p != diver)
                EndDive();
            if (ZooFacility.InTunnel(p))
            {
                EndDive();
                return;
            }
            // Counts as submerged below 0.3 m only with water contact, or anywhere deeper than
            // -0.6 m.
            bool submerged = vessel.altitude < 0.3 && (p.WaterContact || vessel.altitude < -0.6);
            if (!submerged)
            {
                EndDive();
                return;
            }
            bool can = !InputLockManager.IsLocked(ControlTypes.EVA_INPUT) && !FlightDriver.Pause && !MapView.MapIsEnabled;
            bool down = can && GameSettings.EVA_Pack_down.GetKey();
            bool up = can && GameSettings.EVA_Pack_up.GetKey();
            // Diving is a choice, not a water-surface reflex: idling at the surface must not lift the kerbal out, and the
            // dive starts only once the down key is held.
            if (!Diving)
            {
                if (!hintShown && NearUnderwaterLair(vessel))
                {
                    hintShown = true;
                    ScreenMessages.PostScreenMessage(string.Format("<color=#9FE0FF>Hold [{0}] to dive, [{1}] to rise</color>", GameSettings.EVA_Pack_down.primary, GameSettings.EVA_Pack_up.primary), 8, ScreenMessageStyle.UPPER_LEFT);
                }
                if (!down)
                    return;
                BeginDive(p);
            }
            else if (vessel.altitude > -0.4 && !down)
            {
                // Below -0.4 m, releasing the key keeps the dive and holds depth with a zero
                // target.
                EndDive();
                return;
            }
            Rigidbody rb = p.rb;
            Vector3 up_ = (Vector3)(vessel.GetWorldPos3D() - vessel.mainBody.position).normalized;
            Vector3 g = (Vector3)FlightGlobals.getGeeForceAtPosition((Vector3d)rb.worldCenterOfMass);
            // Gravity is cancelled as an acceleration, so mass does not matter; with buoyancy
            // zeroed, only the controller moves the kerbal vertically.
            rb.AddForce(-g, ForceMode.Acceleration);
            float target = up ? VerticalSpeed : down ? -VerticalSpeed : 0f;
            // Rising slows to 0.96 m/s above -1.2 m.
            if (up && vessel.altitude > -1.2)
                target = 0.6f * VerticalSpeed;
            float vy = Vector3.Dot((Vector3)vessel.srf_velocity, up_);
            // Proportional control on vertical speed: diving from rest gives (-1.6 - 0) * 3 = -4.8
            // m/s²; a 10 m/s error would give 30, clamped to 25.
            float accel = Mathf.Clamp((target - vy) * Gain, -MaxAccel, MaxAccel);
            rb.AddForce(up_ * accel, ForceMode.Acceleration);
        }

        private void BeginDive(Part p)
        {
            diver = p;
            savedBuoyancy = p.buoyancy;
            p.buoyancy = 0f;
            diverEva = p.FindModuleImplementing<KerbalEVA>();
            if (diverEva != null)
            {
                savedSwimSpeed = diverEva.swimSpeed;
                diverEva.swimSpeed = savedSwimSpeed * SwimBoost;
            }
        }

        private void EndDive()
        {
            if (diver == null)
                return;
            // Saved values are only ever written back after a dive began; swim speed only if the
            // module was found.
            diver.buoyancy = savedBuoyancy;
            if (diverEva != null)
                diverEva.swimSpeed = savedSwimSpeed;
            diver = null;
            diverEva = null;
        }

        private static bool NearUnderwaterLair(Vessel v)
        {
            foreach (LairDef def in XenoDatabase.Lairs.Values)
            {
                if (!def.underwater || def.celestialBody != v.mainBody)
                    continue;
                LairRecord rec;
                if (XenoScenario.Instance == null || !XenoScenario.Instance.Lairs.TryGetValue(def.name, out rec))
                    continue;
                double dlat, dlon;
                Geo.Delta(v.mainBody, rec.lat, rec.lon, v.latitude, v.longitude, out dlat, out dlon);
                // Compares squared distance to avoid a square root.
                if (dlat * dlat + dlon * dlon < 3000.0 * 3000.0)
                    return true;
            }
            return false;
        }

        private void OnDestroy()
        {
            // Restores the suit when the flight scene closes mid-dive.
            EndDive();
        }
    }
}
