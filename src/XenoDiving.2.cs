/*
 * Lets an EVA kerbal in an ocean dive and rise by holding the jetpack down and up keys. On each
 * physics step it checks that the active vessel is a kerbal on EVA in water on an ocean body, and
 * ends any dive otherwise. A dive starts on the down key. BeginDive saves the part's buoyancy and
 * swim speed, zeroes the buoyancy and boosts the swim speed, and EndDive restores both, so every
 * way out of a dive goes through EndDive. While diving, gravity is cancelled and a clamped
 * proportional force steers vertical speed toward a target set by the keys.
 */
using System;
using UnityEngine;

namespace Daltarex
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class XenoDiving : MonoBehaviour
    {
        const float VerticalSpeed = 1.6f;
        const float Gain = 3f;
        const float MaxAccel = 25f;
        const float SwimBoost = 1.6f;

        Part diver;
        float savedBuoyancy, savedSwimSpeed;
        KerbalEVA diverEva;
        static bool hintShown;

        bool Diving { get { return diver != null; } }

        void FixedUpdate()
        {
            Vessel v = FlightGlobals.ActiveVessel;
            if (!XenoSettings.KerbalDiving || v == null || !v.isEVA
                || v.mainBody == null || !v.mainBody.ocean
                || v.rootPart == null || v.rootPart.rb == null)
            {
                EndDive();
                return;
            }

            Part p = v.rootPart;
            // If the player switches to another kerbal, the old diver is restored before the new
            // part is handled.
            if (Diving && p != diver)
                EndDive();

            // Submerged means below 0.3 altitude and in water contact, or deeper than -0.6 whether
            // or not contact is reported.
            bool submerged = v.altitude < 0.3 && (p.WaterContact || v.altitude < -0.6);
            if (!submerged)
            {
                EndDive();
                return;
            }

            // The keys are ignored while EVA input is locked, the game is paused or the map is
            // open.
            bool input = !InputLockManager.IsLocked(ControlTypes.EVA_INPUT)
                && !FlightDriver.Pause && !MapView.MapIsEnabled;
            bool downKey = input && GameSettings.EVA_Pack_down.GetKey();
            bool upKey = input && GameSettings.EVA_Pack_up.GetKey();

            if (!Diving)
            {
                // hintShown is static, so the hint appears once per game session, and only near a
                // recorded underwater lair.
                if (!hintShown && NearUnderwaterLair(v))
                {
                    hintShown = true;
                    ScreenMessages.PostScreenMessage(
                        String.Format("<color=#9FE0FF>Hold [{0}] to dive, [{1}] to rise</color>",
                            GameSettings.EVA_Pack_down.primary, GameSettings.EVA_Pack_up.primary),
                        8f, ScreenMessageStyle.UPPER_CENTER);
                }
                if (!downKey)
                    return;
                BeginDive(p);
            }
            else if (v.altitude > -0.4 && !downKey)
            {
                // Near the surface with the down key released, the dive ends and buoyancy returns,
                // so the kerbal floats normally.
                EndDive();
                return;
            }

            Rigidbody rb = p.rb;
            Vector3 up = (v.GetWorldPos3D() - v.mainBody.position).normalized;
            Vector3 gravity = (Vector3)FlightGlobals.getGeeForceAtPosition(rb.worldCenterOfMass);
            // Cancelling gravity, with buoyancy already zeroed, leaves the force below as the only
            // vertical control.
            rb.AddForce(-gravity, ForceMode.Acceleration);

            float target = upKey ? VerticalSpeed
                : downKey ? -VerticalSpeed : 0f;
            // Near the surface, rising is capped at 0.6 * 1.6 = 0.96 instead of 1.6, which eases
            // the kerbal out of the water.
            if (upKey && v.altitude > -1.2)
                target = 0.6f * SwimBoost;

            float current = Vector3.Dot(v.srf_velocity, up);
            // Proportional control: with the down key held and no vertical speed, (-1.6 - 0) * 3 =
            // -4.8, a downward acceleration. Results are clamped to ±25.
            float accel = Mathf.Clamp((target - current) * Gain, -MaxAccel, MaxAccel);
            rb.AddForce(up * accel, ForceMode.Acceleration);
        }

        void BeginDive(Part p)
        {
            diver = p;
            // The old values are saved so EndDive can put them back.
            savedBuoyancy = p.buoyancy;
            p.buoyancy = 0f;
            diverEva = p.FindModuleImplementing<KerbalEVA>();
            if (diverEva != null)
            {
                savedSwimSpeed = diverEva.swimSpeed;
                diverEva.swimSpeed = savedSwimSpeed * SwimBoost;
            }
        }

        void EndDive()
        {
            // Does nothing when no dive is active, so FixedUpdate can call it on every exit path.
            if (diver == null)
                return;
            diver.buoyancy = savedBuoyancy;
            if (diverEva != null)
                diverEva.swimSpeed = savedSwimSpeed;
            diver = null;
            diverEva = null;
        }

        static bool NearUnderwaterLair(Vessel v)
        {
            foreach (LairDef def in XenoDatabase.Lairs.Values)
            {
                if (!def.underwater || def.celestialBody != v.mainBody)
                    continue;
                LairRecord rec;
                if (XenoScenario.Instance == null
                    || !XenoScenario.Instance.Lairs.TryGetValue(def.name, out rec))
                    continue;
                double dx, dz;
                Geo.Delta(v.mainBody, rec.lat, rec.lon, v.latitude, v.longitude, out dx, out dz);
                // Compares squared horizontal offsets, so the lair counts as near within 3000 of
                // the vessel.
                if (dx * dx + dz * dz < 3000.0 * 3000.0)
                    return true;
            }
            return false;
        }

        void OnDestroy()
        {
            // Restores the diver's buoyancy and swim speed if the scene ends mid-dive.
            EndDive();
        }
    }
}
