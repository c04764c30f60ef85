/*
 * Drives the creature while it flies or hunts, in three parts. The first is the dragon's approach,
 * landing, hunt and ground-fight logic, which sets targetHeading, targetSpeed and dWantAlt for
 * MoveDragon to turn into motion each frame. The second is an energy-based glide model, with ridge
 * lift, overspeed streaks, riding, touchdown and a stoop display, in which EnergyGlide writes
 * speed and vSpeed directly. The third lets predators pick, chase and eat other creatures, with
 * the prey marked through Caught and removed by UpdateCaught. The dmode, dTarget, gamma, fold,
 * stoopPhase and huntTarget fields carry state between frames and between these paths.
 */
using System;
using UnityEngine;

namespace Daltarex
{
    public partial class CreatureController : MonoBehaviour
    {
        /// <summary>Terminal speed of a full dive: the dive speed if set (at least just above
        /// cruise), otherwise the maximum speed.</summary>
        float DiveTerminal
        {
            get
            {
                FlightInfo f = def.flight;
                // If diveSpeed is 60 and cruiseSpeed is 70, this gives max(60, 71) = 71. If
                // diveSpeed is 0 or negative, it falls back to maxSpeed.
                return f.diveSpeed > 0f ? Mathf.Max(f.diveSpeed, f.cruiseSpeed + 1f) : f.maxSpeed;
            }
        }

        // ==================================================================
        // Dragon: approach and landing, hunting the player, ground fights
        // and flight.
        // ==================================================================
        void ThinkApproach(float dt, double la, double lo, double landAlt, DMode landMode)
        {
            // The approach has two stages. Stage 0 flies to a point 650 m out from the landing
            // spot, and stage 1 descends along a glide slope to it. Each call sets only the
            // steering targets, except when it finally hands control to the Landing state.
            state = CreatureState.Glide;
            // Approach point 650 m out along the lair's heading.
            double back = lair.heading * (Math.PI / 180.0);
            // The offset is applied to copies, so la and lo stay the landing spot. The heading in
            // degrees is split into the two offset components with cos and sin.
            double bofsLat = la, bofsLon = lo;
            Geo.Offset(body, ref bofsLat, ref bofsLon, Math.Cos(back) * 650, Math.Sin(back) * 650);

            if (dApproachStage == 0)
            {
                // Stage 0: fly to the approach point, well above the landing height.
                targetHeading = BearingTo(bofsLat, bofsLon);
                targetSpeed = D.cruiseSpeed;
                // This keeps at least 90 m above the landing height and 80 m above the terrain
                // under the creature. With landAlt 500 and terrain 560, the result is max(590,
                // 640) = 640.
                dWantAlt = Math.Max(landAlt + 90, Geo.Terrain(body, lat, lon) + 80);
                // Once within 140 m of the approach point, the next call runs stage 1.
                if (DistTo(bofsLat, bofsLon) < 140)
                {
                    dApproachStage = 1;
                }
                return;
            }
            double d = DistTo(la, lo);
            targetHeading = BearingTo(la, lo);
            // Speed ramps down with distance, from 0.8 × cruise at 650 m or more to 16 at
            // touchdown. With a cruise speed of 40, this gives 32 at 650 m, 24 at 325 m and 16 at
            // 0 m.
            targetSpeed = Mathf.Lerp(16f, D.cruiseSpeed * 0.8f, Mathf.Clamp01((float)(d / 650.0)));
            // The glide slope is 0.14 m of height per metre of distance, capped at 90 m. At 100 m
            // out, the target is landAlt + 6 + 14 = landAlt + 20.
            dWantAlt = landAlt + 6.0 + Math.Min(90.0, d * 0.14);
            // Overshot: swing back around to the approach point.
            if (Mathf.Abs(Mathf.DeltaAngle((float)heading, (float)targetHeading)) > 70 && d < 250)
            {
                // The heading is more than 70° off while within 250 m. Returning to stage 0
                // retargets the point 650 m out, so the creature circles round for another run.
                dApproachStage = 0;
                return;
            }
            // The capture radius grows with speed: at 20 m/s it is 45 + 12 = 57 m. The height must
            // also be within 45 m of the landing height.
            if (d < 45 + speed * 0.6 && Math.Abs(alt - landAlt) < 45)
            {
                dmode = landMode;
                // The start and end poses are stored so UpdateLanding can interpolate between
                // them. The state lasts D.landTime, and UpdateLanding finishes when StateProgress
                // reaches 1.
                dLandFromLat = lat; dLandFromLon = lon; dLandFromAlt = alt;
                dLandLat = la; dLandLon = lo; dLandAlt = landAlt;
                Enter(CreatureState.Landing, D.landTime);
            }
        }

        void UpdateLanding(float dt)
        {
            // Position is set directly from eased progress, not simulated.
            float t = StateProgress;
            float e = Mathf.SmoothStep(0f, 1f, t);
            lat = dLandFromLat + (dLandLat - dLandFromLat) * e;
            lon = dLandFromLon + (dLandLon - dLandFromLon) * e;
            // Altitude uses t × 1.3, so the vertical part finishes at about t = 0.77, before the
            // horizontal part. At t = 0.5, the vertical ease input is already 0.65.
            alt = dLandFromAlt + (dLandAlt - dLandFromAlt) * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t * 1.3f));
            // Bleed off airspeed during the descent.
            speed = Mathf.Lerp(speed, 0f, dt * 2.0f);
            // vSpeed is zeroed because altitude here is driven by interpolation.
            vSpeed = 0f;
            // On arrival the next mode is chosen: a perch landing becomes Perched, a valid target
            // starts a ground fight, and any other case walks in.
            if (t >= 1f)
            {
                airborne = false;
                speed = 0f;
                groundAlt = dLandAlt;
                alt = dLandAlt;
                if (dmode == DMode.LandPerch)
                {
                    dmode = DMode.Perched;
                    heading = lair.heading;
                    Enter(CreatureState.Idle, 0f);
                    // dTimer holds the random perch duration for whatever code counts it down.
                    dTimer = Rand(D.perchMin, D.perchMax);   // perches a while before moving on
                }
                else if (dTarget != null && TargetValid(dTarget))
                {
                    dmode = DMode.GroundFight;
                    Enter(CreatureState.Alert, 0f);
                }
                else
                {
                    dmode = DMode.WalkIn;
                    Enter(CreatureState.Wander, 0f);
                }
            }
        }

        void BeginHunt(Vessel v)
        {
            // A null vessel leaves every field unchanged.
            if (v == null)
            {
                return;
            }
            dTarget = v;
            // The lose timer is reset, so LoseCheck starts counting from zero for this target.
            dLoseTimer = 0f;
            {
                // The spotted message appears once, because dSpotted is only ever set here, and
                // only when the target is the active vessel. An empty spotMessage falls back to
                // the built-in text, wrapped in a Unity rich-text colour tag.
                if (!dSpotted && v == FlightGlobals.ActiveVessel)
                {
                    dSpotted = true;
                    ScreenMessages.PostScreenMessage("<color=#FF7040>" + (string.IsNullOrEmpty(D.spotMessage) ? "A vast shadow wheels overhead. The dragon has seen you." : D.spotMessage) + "</color>", 6f, ScreenMessageStyle.UPPER_CENTER);
                }
            }

            // Modes with no case here, such as Hunt or GroundFight, keep their current dmode.
            switch (dmode)
            {
                case DMode.Perched:
                    // With the roar ready, the creature roars for 3.2 s and starts a 30 s
                    // cooldown, and dmode stays Perched. A later BeginHunt call while dRoarCd is
                    // still positive takes off straight into Hunt.
                    if (dRoarCd <= 0f)
                    {
                        Enter(CreatureState.Roar, 3.2f);
                        dRoarCd = 30f;
                        ScareWildlife(800f);
                        RoarMessage();
                    }
                    else
                    {
                        Takeoff(DMode.Hunt);
                    }
                    break;
                case DMode.Patrol:
                case DMode.ReturnPerch:
                case DMode.FlyHome:
                    dmode = DMode.Hunt;
                    break;
                case DMode.WalkOut:
                case DMode.WalkIn:
                    // On foot, the creature fights at once if the target is inside the lair or
                    // within 150 m. Otherwise it walks out.
                    dmode = lair.Inside(v.latitude, v.longitude) || DistTo(v.latitude, v.longitude) < 150
                        ? DMode.GroundFight : DMode.WalkOut;
                    break;
            }
        }

        void EndHunt(bool night)
        {
            // Clears the target and the provocation together, so neither starts the hunt again
            // right away.
            dTarget = null;
            // Forget whoever provoked us.
            provoker = null;
            provokedTimer = 0f;
            if (airborne)
            {
                // At night the creature heads home; by day it returns to its perch or walks out.
                dmode = night ? DMode.FlyHome : DMode.ReturnPerch;
                // The approach stage is reset, so the flight home starts at the 650 m approach
                // point.
                dApproachStage = 0;
                Enter(CreatureState.Glide, 0f);
            }
            else
            {
                dmode = night ? DMode.WalkIn : DMode.WalkOut;
            }
        }

        bool LoseCheck(float dt, bool night)
        {
            // An invalid target is lost at once, without the timer.
            bool lost = !TargetValid(dTarget);
            if (!lost)
            {
                // "Far" means beyond D.leash from the lair entrance, or higher above terrain than
                // 1.3 × D.maxTargetHeight.
                bool far = lair.DistFromEntrance(dTarget.latitude, dTarget.longitude) > D.leash || dTarget.heightFromTerrain > D.maxTargetHeight * 1.3;
                // The timer rises while the target is far and drains at the same rate while it is
                // near. Brief excursions therefore cancel out, and only a net dt over
                // D.disengageTime drops the hunt.
                dLoseTimer = far ? dLoseTimer + dt : Mathf.Max(0f, dLoseTimer - dt);
                lost = dLoseTimer > D.disengageTime;
            }
            if (lost)
            {
                // EndHunt runs here, so callers only need to return when this reports true.
                EndHunt(night);
            }
            return lost;
        }

        void ThinkHunt(float dt, bool night)
        {
            if (LoseCheck(dt, night))
            {
                return;
            }
            Vessel t = dTarget;
            // A grounded dragon fights on foot within 150 m or when the target is inside the lair.
            // Otherwise it takes off.
            if (!airborne)
            {
                // Grounded and the target is close or inside the lair.
                if (DistTo(t.latitude, t.longitude) < 150 || lair.Inside(t.latitude, t.longitude))
                {
                    dmode = DMode.GroundFight;
                    return;
                }
                Takeoff(DMode.Hunt);
                return;
            }
            state = CreatureState.Glide;
            // Target on foot or landed at the lair: head home to meet it there.
            if (lair.Inside(t.latitude, t.longitude) || lair.DistFromEntrance(t.latitude, t.longitude) < 110)
            {
                // Only targets on foot or landed near the lair send the dragon home. Airborne
                // targets near the lair are still intercepted.
                if (t.isEVA || t.LandedOrSplashed)
                {
                    dmode = DMode.FlyHome;
                    // Within 900 m of the entrance, the approach skips stage 0 and starts the
                    // final descent at once.
                    dApproachStage = DistTo(lair.entranceLat, lair.entranceLon) < 900 ? 1 : 0;
                    return;
                }
            }
            // Fly-through intercept: aim where the target will be, at most four seconds ahead.
            Vector3d dd = WorldPos, ppos = t.CoM, dvec = ppos - dd;
            double dD = dvec.magnitude;
            // A target counts as close quarters if it is on foot, landed or splashed, or low
            // (under 60 m) and slow (under 40 m/s).
            bool closeQuarters = t.isEVA || t.LandedOrSplashed
                || (t.heightFromTerrain < 60 && t.srfSpeed < 40);
            double aimLat = t.latitude, aimLon = t.longitude;
            if (!closeQuarters)
            {
                // Lead time is distance divided by max(30, maxSpeed), capped at 4 s. With maxSpeed
                // 60, a 120 m gap gives 2 s and a 600 m gap gives 10 s, which is capped to 4 s.
                double lead = Math.Min(4.0, dD / Math.Max(30.0, D.maxSpeed));
                // The target's position is extrapolated along its surface velocity, and the dragon
                // steers and climbs toward that point.
                Vector3d fut = ppos + t.srf_velocity * lead;
                aimLat = body.GetLatitude(fut, false);
                aimLon = body.GetLongitude(fut, false);
                targetHeading = BearingTo(aimLat, aimLon);
                targetSpeed = D.maxSpeed;
                dWantAlt = body.GetAltitude(fut);
            }
            else
            {
                double d = DistTo(aimLat, aimLon);
                targetHeading = BearingTo(aimLat, aimLon);
                float err = Mathf.Abs(Mathf.DeltaAngle((float)heading, (float)targetHeading));
                bool onRun = err < 50;
                // The dragon is on a run while it faces within 50° of the target. It then uses
                // attack speed; otherwise it flies at 1.1 × cruise to reposition.
                targetSpeed = onRun ? D.attackSpeed : D.cruiseSpeed * 1.1f;
                // The run height is 28 m above the target at 120 m or closer, and 110 m at 720 m
                // or more. At 420 m it is halfway, about 69 m.
                double ta = t.altitude;
                // Low strafing run across his path, then climb back out to height.
                dWantAlt = onRun
                    ? ta + Mathf.Lerp(28f, 110f, Mathf.Clamp01((float)((d - 120) / 600.0)))
                    : ta + 130.0;
                if (!onRun && d < 350)
                {
                    // The target heading is reset each call to 25° past the current heading, so
                    // the dragon keeps circling in the dPatrolDir sense until the target falls
                    // within 50° and a run begins.
                    targetHeading = heading + 25f * dPatrolDir;   // turn tight
                }
            }
            TryBreath(t, dD);
        }

        void TryBreath(Vessel v, double dist)
        {
            // Breath is blocked while one is active or cooling down, or when there is no breath
            // object.
            if (dBreathT > 0 || dBreathCd > 0 || breath == null)
            {
                return;
            }
            // The range check allows 1.25 × breathRange plus the vessel's radius. With breathRange
            // 40 and radius 5, that is 55.
            if (dist > D.breathRange * 1.25 + XenoCombat.VesselRadius(v))
            {
                return;
            }
            Vector3 toTarget = (v.CoM - breath.MuzzlePos).normalized;
            // The target must lie within a 45° cone around the head's forward direction.
            if (Vector3.Angle(breath.HeadForward, toTarget) > 45f)
            {
                return;
            }
            // dBreathT is set positive here, which blocks further calls through the first check
            // until it runs down.
            dBreathT = D.breathTime;
            breath.Begin(v);
            // dRoarCd is shared with BeginHunt's roar. Here a breath roar sets only an 8 s
            // cooldown and plays only the sound.
            if (dRoarCd <= 0 && audio != null)
            {
                // Roar timed to the breath, not the approach.
                audio.OnState(CreatureState.Roar);
                dRoarCd = 8f;
            }
        }

        void ThinkGroundFight(float dt, bool night)
        {
            if (LoseCheck(dt, night))
            {
                return;
            }
            Vessel t = dTarget;
            double d = DistTo(t.latitude, t.longitude);
            // Prey that ducked into the cave mouth keeps the fight on the ground.
            bool preyInside = lair.Inside(t.latitude, t.longitude);
            // The dragon goes airborne when the prey is outside the lair and more than 220 m away,
            // and the dragon itself is not inside the lair.
            if (!preyInside && d > 220 && !lair.Inside(lat, lon))
            {
                targetHeading = BearingTo(t.latitude, t.longitude);
                Takeoff(DMode.Hunt);
                return;
            }
            // If the dragon is inside the lair and the prey is out and beyond 60 m, it walks to
            // the entrance at 2.5 × walk speed. It takes off once within 14 m, and can breathe on
            // the way.
            if (!preyInside && lair.Inside(lat, lon) && d > 60)
            {
                // Walk out through the entrance before taking off to hunt again.
                WalkToward(lair.entranceLat, lair.entranceLon, D.walkSpeed * 2.5f, 10);
                if (DistTo(lair.entranceLat, lair.entranceLon) < 14)
                {
                    Takeoff(DMode.Hunt);
                }
                TryBreath(t, (t.CoM - WorldPos).magnitude);
                return;
            }
            targetHeading = BearingTo(t.latitude, t.longitude);
            float err = Mathf.Abs(Mathf.DeltaAngle((float)heading, (float)targetHeading));
            // Beyond 0.7 × breathRange, the dragon closes in using the Flee state. MoveDragon
            // gives Flee a 60°/s ground turn instead of 40°/s.
            if (d > D.breathRange * 0.7)
            {
                targetSpeed = D.walkSpeed * 2.5f;
                if (state != CreatureState.Flee)
                {
                    Enter(CreatureState.Flee, 0f);
                }
            }
            else
            {
                // Within range, the dragon stands still. It stays Alert unless a breath is running
                // or a roar is playing, and a roar is held until its progress completes.
                targetSpeed = 0;
                if (dBreathT <= 0 && state != CreatureState.Alert && state != CreatureState.Roar)
                {
                    Enter(CreatureState.Alert, 0f);
                }
                if (state == CreatureState.Roar && StateProgress >= 1f)
                {
                    Enter(CreatureState.Alert, 0f);
                }
                // Breath is only tried when facing within 25° of the target.
                if (err < 25)
                {
                    TryBreath(t, (t.CoM - WorldPos).magnitude);
                }
            }
        }

        // ------------------------------------------------------------------
        // Per-frame motion: 3D flight when airborne, ground snap otherwise.
        // ------------------------------------------------------------------
        void MoveDragon(float dt)
        {
            if (attackCooldown > 0f)
            {
                attackCooldown -= dt;
            }
            // During a landing, UpdateLanding sets the position, so motion is skipped entirely.
            if (dmode == DMode.LandPerch || dmode == DMode.LandMouth)
            {
                return;   // Landing state drives position directly
            }
            // In stationary modes only the heading turns, at up to 25°/s. A perched dragon is
            // pinned to its perch coordinates each frame.
            if (dmode == DMode.Perched || dmode == DMode.Sleep || dmode == DMode.Waking)
            {
                if (dmode == DMode.Perched)
                {
                    lat = dPerchLat;
                    lon = dPerchLon;
                    alt = dPerchAlt;
                }
                // DeltaAngle gives the shortest signed turn: from heading 350 to a target of 10 it
                // is +20. Adding 360 and taking the remainder of 360 keeps the heading in [0,
                // 360).
                heading = (heading + Mathf.Clamp(Mathf.DeltaAngle((float)heading, (float)targetHeading), -25f * dt, 25f * dt) + 360.0) % 360.0;
                return;
            }
            if (!airborne)
            {
                // On the ground, speed rises at 3 m/s² and falls at 6 m/s².
                speed = Mathf.MoveTowards(speed, targetSpeed, (targetSpeed > speed ? 3f : 6f) * dt);
                // Chase turns sharper than grazing turns.
                float turnRate = state == CreatureState.Flee ? 60f : 40f;
                heading = (heading + Mathf.Clamp(Mathf.DeltaAngle((float)heading, (float)targetHeading), -turnRate * dt, turnRate * dt) + 360.0) % 360.0;

                // Near-zero speeds skip the terrain probe and move.
                if (Mathf.Abs(speed) > 0.01f)
                {
                    double distStep = speed * dt;
                    double newLat = lat;
                    double newLon = lon;
                    Geo.Offset(body, ref newLat, ref newLon, Math.Cos(heading * (Math.PI / 180.0)) * distStep, Math.Sin(heading * (Math.PI / 180.0)) * distStep);

                    Vector3 n;
                    bool slopeOk;
                    // The new ground height is always taken. The ground normal is only replaced
                    // when the slope is OK and the normal is non-zero; otherwise the previous
                    // normal is kept.
                    double newGroundAlt = ProbeTerrain(newLat, newLon, false, out n, out slopeOk);

                    lat = newLat;
                    lon = newLon;
                    groundAlt = newGroundAlt;
                    if (slopeOk && n != Vector3.zero)
                    {
                        groundNormal = n;
                    }
                }
                probeTimer -= dt;
                if (dmode == DMode.Takeoff && StateProgress < 0.32f)
                {
                    alt = groundAlt;
                }
                else
                {
                    alt = groundAlt;
                }
            }
            else
            {
                // In the air, the dragon slows at 1.5 × D.accel and speeds up at D.accel.
                float acc = targetSpeed > speed ? D.accel : D.accel * 1.5f;
                // Diving doubles as a braking manoeuvre: dive the speed off then level out.
                if (vSpeed < -10f)
                {
                    // Sinking faster than 10 m/s adds 0.3 × the sink rate to the acceleration: at
                    // vSpeed -30, that is +9 m/s².
                    acc += -vSpeed * 0.3f;
                }
                // The target speed is clamped to [12, maxSpeed], so the dragon never aims to fly
                // slower than 12 m/s in the air.
                speed = Mathf.MoveTowards(speed, Mathf.Clamp(targetSpeed, 12f, D.maxSpeed), acc * dt);

                // Slower turn at high speed, tighter at low speed.
                float yaw = D.turnRate * Mathf.Clamp(50f / Mathf.Max(20f, speed), 0.45f, 1.6f);
                // Yaw scales by 50 / max(20, speed), clamped to 0.45–1.6. This gives 1.6 ×
                // turnRate at 20 m/s, 1 × at 50 m/s, and 0.45 × at 120 m/s.
                float err = Mathf.DeltaAngle((float)heading, (float)targetHeading);
                heading = (heading + Mathf.Clamp(err, -yaw * dt, yaw * dt) + 360.0) % 360.0;
                dragonBank = 50f;
                // Keep clear of the terrain ahead: never aim below it, and climb at full
                // rate when close to it.
                double floorAhead = FloorAhead(dt);
                // The desired altitude never drops below 35 m above FloorAhead.
                double effWant = Math.Max(dWantAlt, floorAhead + 35);
                if (dmode == DMode.Takeoff)
                {
                    // During takeoff the dragon always wants 40 m above its current height, so it
                    // keeps climbing until the mode changes.
                    effWant = Math.Max(effWant, alt + 40);
                }
                // The vertical speed target is 0.45 m/s per metre of height error: 20 m low gives
                // 9 m/s. It is bounded by diveRate and climbRate.
                float tvs = Mathf.Clamp((float)(effWant - alt) * 0.45f, -D.diveRate, D.climbRate);
                // Within 25 m of the floor ahead, the dragon climbs at the full rate whatever the
                // desired altitude.
                if (alt < floorAhead + 25)
                {
                    tvs = Mathf.Max(tvs, D.climbRate);
                }
                // vSpeed changes by at most 14 m/s² toward its target.
                vSpeed = Mathf.MoveTowards(vSpeed, tvs, 14f * dt);
                if (vSpeed > 3f)
                {
                    // Climbing faster than 3 m/s trades away horizontal speed: at vSpeed 10 this
                    // costs 0.8 m/s², with a floor of 12.
                    speed = Mathf.Max(12f, speed - vSpeed * 0.08f * dt);
                }

                double dist = speed * dt;
                double nLat = lat;
                double nLon = lon;
                Geo.Offset(body, ref nLat, ref nLon, Math.Cos(heading * (Math.PI / 180.0)) * dist, Math.Sin(heading * (Math.PI / 180.0)) * dist);
                lat = nLat;
                lon = nLon;
                alt += vSpeed * dt;
                // Can't plough into the dirt (scripted takeoff keeps its climb).
                double gnd = Geo.Terrain(body, lat, lon) + 6;
                if (dmode != DMode.Takeoff && alt < gnd)
                {
                    alt = gnd;
                    if (vSpeed < 0)
                    {
                        vSpeed = 0;
                    }
                }
                // While airborne, groundAlt can only stay the same or move down to the current
                // altitude.
                groundAlt = Math.Min(groundAlt, alt);
            }
        }
        // Energy-state glide: airspeed changes with gravity along the path angle minus
        // drag, and the path angle eases toward a target set by the pitch command, between
        // the equilibrium glide angle, the dive angle and the pull-up angle.
        public float Airspeed { get { return Mathf.Sqrt(speed * speed + vSpeed * vSpeed); } }

        /// <summary>
        /// gamma is the flight path angle in degrees, negative when descending.
        /// </summary>
        public float PathAngle { get { return gamma; } }
        public bool EnergyFlight { get { return energyFlight; } }

        /// <summary>
        /// There is a 3% margin: with maxSpeed 60, overspeed starts above 61.8.
        /// </summary>
        public bool Overspeed { get { return airborne && def.flight != null && Airspeed > def.flight.maxSpeed * 1.03f; } }
        /// <summary>
        /// Stalling is only reported while the energy model is active.
        /// </summary>
        public bool Stalling { get { return airborne && energyFlight && def.flight != null && Airspeed < def.flight.minSpeed; } }
        public bool Diving
        {
            get
            {
                if (!airborne || state != CreatureState.Glide || def.flight == null)
                {
                    return false;
                }
                // The stoop's dive phase always counts as diving, whatever the path angle.
                if (stoopPhase == 2)
                {
                    return true;
                }
                // Otherwise the path must be steeper than 25°, or 0.55 × diveAngle if that is
                // larger. With diveAngle 70, the threshold is 38.5°.
                return energyFlight && gamma < -Mathf.Max(25f, def.flight.diveAngle * 0.55f);
            }
        }

        // Local gravity at the current altitude.
        float LocalG
        {
            get
            {
                // Inverse-square gravity, GM / r², with r measured from the body's centre.
                double r0 = body.Radius + alt;
                return (float)(body.gravParameter / (r0 * r0));
            }
        }

        void EnergyGlide(float dt, float pitchCmd, float turnCmd, bool flap)
        {
            FlightInfo fl = def.flight;
            float g = LocalG;
            float v = Airspeed;

            // If this method has not run within the last 3 frames, gamma is rebuilt from the
            // current velocity, with ridge lift removed, and fold is cleared. Energy flight then
            // starts from the actual motion instead of a stale angle.
            if (Time.frameCount - lastEnergyFrame > 3)
            {
                // The 0.5 floor on horizontal speed keeps the angle below 90° when the creature is
                // nearly stationary.
                gamma = Mathf.Atan2(vSpeed - ridgeV, Mathf.Max(0.5f, speed)) * Mathf.Rad2Deg;
                fold = 0f;
            }
            lastEnergyFrame = Time.frameCount;
            energyFlight = true;

            float cruise = Mathf.Max(1f, fl.cruiseSpeed);
            // gEq is the equilibrium glide angle. With sinkRate 2 and cruise 40, sr = 0.05 and gEq
            // ≈ -2.9°.
            float sr = Mathf.Clamp(fl.sinkRate / cruise, 0.005f, 0.9f);
            float gEq = -Mathf.Asin(sr) * Mathf.Rad2Deg;
            float pc = pitchCmd;
            // A pitch command of 0 holds gEq, 1 aims at -diveAngle and -1 aims at pullUpAngle.
            // Lerp clamps, so commands beyond ±1 act like ±1.
            float tgt = pc >= 0f ? Mathf.Lerp(gEq, -fl.diveAngle, pc)
                                 : Mathf.Lerp(gEq, fl.pullUpAngle, -pc);
            if (v < fl.minSpeed)
            {
                // Below minSpeed the target is forced nose-down. With minSpeed 20 and v 15, stl =
                // 0.5, so the target is at most halfway from gEq to -0.8 × diveAngle.
                float stl = Mathf.Clamp01((fl.minSpeed - v) / (fl.minSpeed * 0.5f));
                tgt = Mathf.Min(tgt, Mathf.Lerp(gEq, -fl.diveAngle * 0.8f, stl));
            }
            // Pitch authority scales with v / cruise, clamped to 0.5–1.6 × pitchRate degrees per
            // second.
            float budget = fl.pitchRate * Mathf.Clamp(v / cruise, 0.5f, 1.6f);
            gamma = Mathf.MoveTowards(gamma, tgt, budget * dt);

            // Drag factors: the sink rate is the equilibrium at cruise speed, and the dive
            // terminal speed is the equilibrium at the dive angle.
            float Vc = DiveTerminal;
            // The drag coefficients are chosen so the forces balance. At cruise speed on the gEq
            // path, g·sin(-gEq) equals dVs·cruise², so there is no acceleration. At diveAngle,
            // speed settles at Vc.
            float dVs = g * Mathf.Sin(-gEq * Mathf.Deg2Rad) / (cruise * cruise);
            float dVc = g * Mathf.Sin(fl.diveAngle * Mathf.Deg2Rad) / (Vc * Vc);
            // Fold: follows the dive depth and relaxes slowly; below cruise it never exceeds it.
            float foldTgt = Mathf.Clamp01((-gamma + gEq) / Mathf.Max(1f, fl.diveAngle + gEq));
            // Fold follows a deeper dive at once but relaxes at only 0.45 per second, so drag
            // stays low briefly after pulling out.
            fold = Mathf.Max(foldTgt, fold - 0.45f * dt);
            if (v < fl.cruiseSpeed)
            {
                fold = Mathf.Min(fold, foldTgt);
            }

            // Turning adds drag; above max speed drag climbs steeply unless a faster dive is allowed.
            float dragF = Mathf.Lerp(dVs, dVc, fold) * (1f + 0.5f * Mathf.Abs(turnCmd) * Mathf.Clamp01(v / cruise));
            if (v > fl.maxSpeed && fl.diveSpeed <= fl.maxSpeed)
            {
                // Each m/s above maxSpeed adds 30% drag: 5 m/s over multiplies drag by 2.5.
                dragF *= 1f + (v - fl.maxSpeed) * 0.3f;
            }
            // Gravity along the path minus quadratic drag gives the speed change. A negative gamma
            // makes the gravity term positive.
            float dV = -g * Mathf.Sin(gamma * Mathf.Deg2Rad) - dragF * v * v;
            v += dV * dt;

            // Flap: thrust pulse, trading stamina for level-off oomph.
            if (flap && stamina >= 1f)
            {
                // Each flap spends one stamina unit and adds half of flapImpulse. It raises gamma
                // by up to 14°, but never past pullUpAngle unless gamma is already above it, in
                // which case gamma stays unchanged.
                stamina--;
                FlapPulse = 0.6f;
                v += fl.flapImpulse * 0.5f;
                gamma = Mathf.Min(gamma + 14f, Mathf.Max(gamma, fl.pullUpAngle));
            }
            v = Mathf.Max(0.5f, v);

            // Ridge lift is updated before the split below, so this frame's ridgeV is added to
            // vSpeed.
            UpdateRidgeLift(dt);

            // Project onto level/vertical for the horizontal map step.
            speed = v * Mathf.Cos(gamma * Mathf.Deg2Rad);
            vSpeed = v * Mathf.Sin(gamma * Mathf.Deg2Rad) + ridgeV;
            targetSpeed = speed;

            OverspeedStreaks(dt, v);
        }

        // ------------------------------------------------------------------
        // Ridge-lift slope soaring. While within 90 m of terrain rising ahead
        // of the nose (slope over 35 m above 0.1), the target is
        //   ridgeLift·clamp01((slope - 0.1)·2.5)·clamp01((1 - h/90)·1.5)
        // and ridgeV eases toward it; it is folded into vSpeed (not gamma).
        // ------------------------------------------------------------------
        void UpdateRidgeLift(float dt)
        {
            FlightInfo fl = def.flight;
            if (fl == null || fl.ridgeLift <= 0f)
            {
                // Without ridge lift configured, any leftover lift is cleared at once.
                ridgeV = 0f;
                return;
            }
            ridgeTimer -= dt;
            if (ridgeTimer <= 0f)
            {
                // Terrain is sampled every 0.5 s at Lod 0 and every 1.2 s otherwise, while ridgeV
                // still eases every frame.
                ridgeTimer = Lod == 0 ? 0.5f : 1.2f;
                double h = HeightAboveGround;
                float r = 0f;
                if (h < 90)
                {
                    double run = 35;
                    double lt = lat, ln = lon;
                    Geo.Offset(body, ref lt, ref ln, Math.Cos(heading * (Math.PI / 180.0)) * run, Math.Sin(heading * (Math.PI / 180.0)) * run);
                    // The slope is measured from groundAlt to the terrain 35 m ahead along the
                    // heading.
                    double slope = (Geo.Terrain(body, lt, ln) - groundAlt) / run;
                    if (slope > 0.1)
                    {
                        // With slope 0.3 at 30 m height, the first factor is 0.5 and the second is
                        // min(1, 0.67 × 1.5) = 1, giving half of ridgeLift.
                        r = fl.ridgeLift * Mathf.Clamp01((float)(slope - 0.1) * 2.5f) * Mathf.Clamp01((float)(1 - h / 90) * 1.5f);
                    }
                }
                ridgeTarget = r;
            }
            // Lift eases toward its target at 1.5 m/s², avoiding jumps when a probe changes the
            // target.
            ridgeV = Mathf.MoveTowards(ridgeV, ridgeTarget, 1.5f * dt);
        }

        public float RidgeLift { get { return ridgeV; } }

        /// <summary>Wing-tip streaks while over-speed: more frequent and more opaque the
        /// closer the airspeed gets to the dive terminal speed.</summary>
        void OverspeedStreaks(float dt, float V)
        {
            // Streaks are shown only at Lod 0 while overspeed.
            if (Lod != 0 || !Overspeed)
            {
                return;
            }
            streakTimer -= dt;
            if (streakTimer > 0f)
            {
                return;
            }
            // Severity runs from 0 at maxSpeed to 1 at DiveTerminal. With maxSpeed 60, a terminal
            // speed of 100 and V 80, severity is 0.5 and the next streak comes after about 0.19 s.
            float sev = Mathf.Clamp01((V - def.flight.maxSpeed) / Mathf.Max(1f, DiveTerminal - def.flight.maxSpeed));
            streakTimer = Mathf.Lerp(0.3f, 0.08f, sev);
            // Wing-tip shock streaks shunted sideways off the silhouette.
            Vector3 tipOff = -transform.forward * def.size * 0.4f;
            Vector3 side = transform.right * def.size * 0.45f;
            Color c = new Color(0.92f, 0.95f, 1f, 0.35f + 0.25f * sev);
            XenoFx.Burst(transform.position + tipOff + side, c, 2, 0.2f, 1f, 0.12f, 0.35f + 0.3f * sev, 0f);
            XenoFx.Burst(transform.position + tipOff - side, c, 2, 0.2f, 1f, 0.12f, 0.35f + 0.3f * sev, 0f);
        }

        void RideGlide(float dt)
        {
            FlightInfo f = def.flight;
            MountInfo m = def.mount;
            state = CreatureState.Glide;
            // The rider's throttle acts as the pitch command and jump as a flap.
            EnergyGlide(dt, input.throttle, input.turn, input.jump);

            float cruise = Mathf.Max(1f, f.cruiseSpeed);
            // The turn rate scales with √(cruise / airspeed), clamped to 0.55–1.25. At four times
            // cruise speed the factor is 0.5, which is clamped to 0.55.
            float turn = m.turnRate * 0.8f * Mathf.Clamp(Mathf.Sqrt(cruise / Mathf.Max(1f, Airspeed)), 0.55f, 1.25f);
            targetHeading = heading + input.turn * turn * dt;

            // The creature touches down below 1.6 m above ground, unless it is climbing faster
            // than 0.5 m/s.
            if (HeightAboveGround < 1.6 && vSpeed <= 0.5f)
            {
                TouchDown();
            }
        }

        void TouchDown()
        {
            FlightInfo f = def.flight;
            float v = Airspeed;
            // The hard-landing penalty applies only while ridden.
            if (Ridden)
            {
                // A fast or steep arrival is a hard landing: it costs speed and all stamina.
                if (v > f.maxSpeed * 1.1f || vSpeed < -9f)
                {
                    ScreenMessages.PostScreenMessage("<color=#FFB060>" + def.displayName + " slams into the ground!</color>", 3f, ScreenMessageStyle.UPPER_CENTER);
                    XenoFx.Burst(transform.position, new Color(0.55f, 0.48f, 0.38f, 0.8f), 14, 2f, 6f, 0.4f, 1.4f, 2f);
                    speed = Mathf.Min(speed, f.cruiseSpeed * 0.5f);
                    stamina = 0f;
                }
            }
            // Touchdown leaves energy flight, cancels any stoop and runs the Landing state for the
            // flight landTime.
            energyFlight = false;
            stoopPhase = 0;
            Enter(CreatureState.Landing, f.landTime);
        }

        // ------------------------------------------------------------------
        // Stoop display: climb for up to 25 s, dive nose-down for up to 20 s,
        // then pull out for up to 15 s. Only starts after a long quiet glide
        // with no threat about.
        // ------------------------------------------------------------------
        float StoopChance
        {
            get
            {
                FlightInfo f = def.flight;
                // A negative stoopChance means the value is derived: 0.25 when the dive speed
                // exceeds maxSpeed, otherwise 0.
                if (f.stoopChance >= 0f)
                {
                    return f.stoopChance;
                }
                return f.diveSpeed > f.maxSpeed ? 0.25f : 0f;
            }
        }

        bool ThinkStoop(float dt, bool threat, double tDist)
        {
            FlightInfo f = def.flight;
            double surf = HeightAboveGround;
            // The method returns true while the stoop controls this frame. Phase 0 only decides
            // whether to start one.
            if (stoopPhase == 0)
            {
                energyFlight = false;
                if (stoopCooldown > 0f)
                {
                    stoopCooldown -= dt;
                    return false;
                }
                // A stoop needs no state timer running, a positive chance, at least 12 s of
                // gliding and no threat.
                if (stateTimer > 0f || StoopChance <= 0f || glideTimer < 12f || threat)
                {
                    return false;
                }
                // The cooldown is re-rolled before the chance roll, so a failed roll also waits
                // 10–25 s.
                stoopCooldown = Rand(10f, 25f);
                if (rng.NextDouble() >= StoopChance)
                {
                    return false;
                }

                float g = LocalG;
                float Vc = DiveTerminal;
                // The climb target is 80% of the free-fall drop needed to reach Vc, plus 30 m, and
                // at least 2.5 × cruiseHeight. With Vc 80 and g 9.81, that is 0.8 × 326 + 30 ≈ 291
                // m.
                stoopTop = Math.Max(f.cruiseHeight * 2.5, Vc * Vc / (2f * g) * 0.8 + 30);
                stoopPhase = 1;
                stoopTimer = 25f;
                glideTimer = Mathf.Max(glideTimer, 20f);
            }

            stoopTimer -= dt;
            // glideTimer is held at 3 s or more for the whole stoop, so it still reads as a long
            // glide afterwards.
            glideTimer = Mathf.Max(glideTimer, 3f);
            state = CreatureState.Glide;
            switch (stoopPhase)
            {
                case 1: // climb while circling
                    energyFlight = false;
                    targetSpeed = f.cruiseSpeed;
                    targetHeading = heading + 20f * dt;
                    // The creature climbs while circling at 20°/s, easing vSpeed toward 1.5 ×
                    // climbRate at 3 m/s².
                    vSpeed = Mathf.MoveTowards(vSpeed, f.climbRate * 1.5f, 3f * dt);
                    // A threat inside alertDistance aborts the climb and returns control to the
                    // caller.
                    if (threat && tDist < def.alertDistance)
                    {
                        stoopPhase = 0;
                        return false;
                    }
                    if (surf >= stoopTop || stoopTimer <= 0f)
                    {
                        stoopPhase = 2;
                        stoopTimer = 20f;
                        targetHeading = heading;
                    }
                    return true;

                case 2: // the stoop: full nose-down, pulling out with room to spare above the ground
                    targetHeading = heading;
                    EnergyGlide(dt, 1f, 0f, false);
                    float v = Airspeed;
                    float budget = f.pitchRate * Mathf.Clamp(v / Mathf.Max(1f, f.cruiseSpeed), 0.5f, 1.6f);
                    // The pull-out estimate is the sink rate times the time to rotate gamma back
                    // to level (-gamma / budget), times 0.65, plus 12 m and the size. With v 80,
                    // gamma -60 and budget 30, that is about 90 + 12 + size.
                    double eased = v * Mathf.Sin(-gamma * Mathf.Deg2Rad) * (-gamma / Mathf.Max(5f, budget)) * 0.65 + 12 + def.size;
                    double clr = lat, lco = lon;
                    // The terrain is probed 1.5 s ahead along the heading.
                    Geo.Offset(body, ref clr, ref lco, Math.Cos(heading * (Math.PI / 180.0)) * speed * 1.5, Math.Sin(heading * (Math.PI / 180.0)) * speed * 1.5);
                    // Clearance is measured above the highest of groundAlt, the terrain ahead and,
                    // on bodies with an ocean, sea level 0. MinValue removes sea level from the
                    // maximum on bodies without an ocean.
                    double lead = alt - Math.Max(Math.Max(groundAlt, Geo.Terrain(body, clr, lco)), body.ocean ? 0 : double.MinValue);
                    // The dive ends at 92% of terminal speed, when clearance falls below the
                    // pull-out estimate, or after 20 s.
                    if (v >= DiveTerminal * 0.92f || Math.Min(surf, lead) < eased || stoopTimer <= 0f)
                    {
                        stoopPhase = 3;
                        stoopTimer = 15f;
                    }
                    return true;

                case 3: // pull up and out, level flight
                    // Full pull-up while descending, then a gentler -0.45 command once level or
                    // climbing.
                    EnergyGlide(dt, gamma < 0 ? -1f : -0.45f, 0f, false);
                    if ((gamma >= 0f && Airspeed <= f.cruiseSpeed * 1.1f) || stoopTimer <= 0f)
                    {
                        stoopPhase = 0;
                        energyFlight = false;
                        // After the stoop, stateTimer is set to 3–8 s, which also blocks the next
                        // stoop through the check in phase 0.
                        stateTimer = Rand(3f, 8f);
                    }
                    return true;
            }
            // An unrecognised phase resets to 0.
            stoopPhase = 0;
            return false;
        }

        // ------------------------------------------------------------------
        // Hunting: predators pick the nearest free creature of their prey
        // species within range, chase it and eat it.
        // ------------------------------------------------------------------
        bool ThinkHunt(float dt)
        {
            HuntInfo h = def.hunt;
            // While eating, the predator stands facing its prey. When the timer runs out it drops
            // the prey and idles for 4–10 s.
            if (eatTimer > 0f)
            {
                eatTimer -= dt;
                targetSpeed = 0;
                state = CreatureState.Alert;
                if (huntTarget != null)
                {
                    targetHeading = Geo.Bearing(body, lat, lon, huntTarget.lat, huntTarget.lon);
                }
                if (eatTimer <= 0)
                {
                    huntTarget = null;
                    stateTimer = Rand(4f, 10f);
                    state = CreatureState.Idle;
                }
                return true;
            }

            if (huntTarget == null)
            {
                // Stagger first polls so instantiated herds do not all probe on the same frame.
                if (huntCooldown < 0)
                {
                    // A negative cooldown marks the first poll, which comes after 0.3–1 ×
                    // interval.
                    huntCooldown = Rand(0.3f, 1f) * h.interval;
                }
                huntCooldown -= dt;
                if (huntCooldown > 0)
                {
                    return false;
                }
                // Later polls come every 0.6–1.4 × interval, and each one searches only if the
                // chance roll passes.
                huntCooldown = h.interval * Rand(0.6f, 1.4f);
                if (rng.NextDouble() > h.chance)
                {
                    return false;
                }
                huntTarget = FindPrey(h);
                if (huntTarget == null)
                {
                    return false;
                }
            }

            // Lost prey: despawned, or another hunter got there first.
            if (huntTarget == null || (huntTarget.caughtBy != null && huntTarget.caughtBy != this))
            {
                // The prey has been caught by another predator.
                huntTarget = null;
                return false;
            }
            double dist = (huntTarget.WorldPos - WorldPos).magnitude;
            // The chase is abandoned beyond 1.6 × range, leaving room to close from the edge of
            // the search range.
            if (dist > h.range * 1.6)
            {
                huntTarget = null;
                return false;
            }

            // Steer at the prey, offset toward this animal's flank side while still far off.
            float reach = h.reach > 0 ? h.reach : Mathf.Max(1.5f, def.size * 0.33f);
            targetHeading = Geo.Bearing(body, lat, lon, huntTarget.lat, huntTarget.lon);
            Geo.Delta(body, lat, lon, huntTarget.lat, huntTarget.lon, out double dLat, out double dLon);
            double cross = Math.Sqrt(dLat * dLat + dLon * dLon);
            // With size 2, the flank offset is 0 at 6 m and reaches the full ±40° beyond 50 m. At
            // 28 m it is (28 - 6) / 44 = 0.5 of the offset, scaled by FlankSide.
            targetHeading += FlankSide * 40f * Mathf.Clamp01((float)((cross - def.size * 3) / (def.size * 12 + 20)));

            // Out of reach, the predator keeps chasing in the Wander state at its normal speed.
            if (dist > reach)
            {
                state = CreatureState.Wander;
                targetSpeed = def.speed;
                return true;
            }

            eatTimer = h.eatTime;
            targetSpeed = 0;
            state = CreatureState.Alert;
            // Caught marks the prey with this predator, so other hunters skip it or drop it.
            huntTarget.Caught(this, h.eatTime);

            Vessel av = FlightGlobals.ActiveVessel;
            // The message needs the active vessel within 400 m and is limited to once every 60 s.
            if (!string.IsNullOrEmpty(h.message) && av != null
                && (av.GetWorldPos3D() - WorldPos).magnitude < 400
                && Time.time > huntMsgCooldownUntil)
            {
                huntMsgCooldownUntil = Time.time + 60f;
                ScreenMessages.PostScreenMessage("<color=#C8E08A>" + h.message + "</color>", 5f, ScreenMessageStyle.UPPER_CENTER);
            }
            return true;
        }

        CreatureController FindPrey(HuntInfo h)
        {
            XenoSpawner sp = XenoSpawner.Instance;
            if (sp == null)
            {
                return null;
            }
            CreatureController best = null;
            // Starting at h.range means only prey inside range can be picked. A strict comparison
            // keeps the first creature found when distances tie.
            double bestD = h.range;
            Vector3d from = WorldPos;

            foreach (CreatureController c in sp.Creatures)
            {
                // Candidates must share the exact def instance named in the hunt entry, and must
                // be neither caught nor ridden.
                if (c == null || c == this
                    || !ReferenceEquals(c.def, h.def)
                    || c.caughtBy != null
                    || c.Ridden)
                {
                    continue;
                }
                double d = (c.WorldPos - from).magnitude;
                if (d < bestD)
                {
                    bestD = d;
                    best = c;
                }
            }
            return best;
        }

        void Caught(CreatureController by, float duration)
        {
            caughtBy = by;
            // The duration floor of 0.5 keeps UpdateCaught's division away from zero.
            eatenDuration = Mathf.Max(0.5f, duration);
            eatenTimer = 0;
            speed = 0;
            targetSpeed = 0;
            state = CreatureState.Alert;
        }

        void UpdateCaught(float dt)
        {
            if (eatenTimer < 0)
            {
                eatenTimer = 0;
            }
            eatenTimer += dt;
            speed = 0;
            targetSpeed = 0;
            // During the second half of eating, the prey shrinks from full size to 5%: at f = 0.75
            // the scale is 0.525.
            float f = eatenTimer / eatenDuration;
            if (f > 0.5f)
            {
                transform.localScale = Vector3.one * Mathf.Lerp(1f, 0.05f, (f - 0.5f) / 0.5f);
            }
            // The prey is destroyed when eating finishes or when the predator object is gone.
            if (f >= 1f || caughtBy == null)
            {
                Destroy(gameObject);
            }
        }

        /// <summary>This animal's preferred side, -1 to 1, rolled once with its gait.</summary>
        public float FlankSide
        {
            get
            {
                // A negative gaitSeed means the gait has not been rolled yet, so the first read
                // rolls it.
                if (gaitSeed < 0f)
                {
                    InitGait();
                }
                return flank;
            }
        }

        void InitGait()
        {
            // The seed falls in [0, 1000), so it is never negative again and the gait is rolled
            // only once.
            gaitSeed = (float)(rng.NextDouble() * 1000.0);
            speedBias = Rand(0.86f, 1.14f);
            flank = Rand(-1f, 1f);
            pauseCooldown = Rand(1f, 4f);
        }

        // ------------------------------------------------------------------
        // Whether the ordinary ground steering applies to this creature.
        // ------------------------------------------------------------------
        bool NaturalSteering
        {
            get
            {
                // Ridden, airborne, sessile, villager and lair-owning creatures are steered
                // elsewhere.
                if (Ridden || airborne || def.sessile || IsVillager || lair != null)
                {
                    return false;
                }
                // Air creatures are steered by their flight logic.
                if (def.habitat == Habitat.Air)
                {
                    return false;
                }
                // Sleeping, underground and action states also skip the ordinary ground steering.
                if (state == CreatureState.Sleep || state == CreatureState.Underground
                    || InAction)
                {
                    return false;
                }
                return true;
            }
        }

        // Swarming or small creatures move with an insect-like gait.
        bool Insectlike { get { return def.swarm || def.size < 1.2f; } }
    }
}
