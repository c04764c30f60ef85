/*
 * Drives a creature's per-frame behaviour as a state machine over `state`, using the fields
 * `stateTimer`, `actionTimer` and `targetHeading`/`targetSpeed`, which these methods only set and
 * never integrate into motion. `Init` must run first: it seeds the random generator, reads the
 * ground, picks cruise height and depth, and may start the creature asleep. Each tick, `Think` (or
 * `ThinkFlyby` or `Ride`) chooses a state from the nearest threat, temperament, sleep cycle and
 * leader. Timed actions such as takeoff, landing, burrowing and attacks are entered through
 * `Enter` and advanced by `UpdateAction` until they hand control back to a free state.
 * `NearestThreat` also fills `threatVessel`, which later steps in the same tick read.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// The creature's brain and body: ground locomotion, takeoff → glide → landing cycle,
    /// threat response, burrowing, flybys, formation flight and herd following.
    /// </summary>
    public partial class CreatureController : MonoBehaviour
    {
        /// True when a swimming creature sits on the ground over deep water.
        public bool Swimming
        {
            // Takeoff is excluded even though the creature is not yet airborne, so a swimmer
            // lifting off stops counting as swimming from the first frame of the takeoff.
            get { return def.swims && !airborne && state != CreatureState.Takeoff && DeepWater(groundAlt); }
        }

        #region Init

        /// <summary>
        /// The steps are ordered: `rng` is created before any random draw, ground altitude is known
        /// before `TargetAltitude` runs, and `Place` comes last so the first placement uses the
        /// final state and altitude.
        /// </summary>
        public void Init(LifeformDef d, CelestialBody b, double la, double lo, int seed)
        {
            def = d;
            body = b;
            lat = la;
            lon = lo;
            rng = new System.Random(seed);
            rig = GetComponent<ICreatureRig>();
            renderers = GetComponentsInChildren<Renderer>(true);

            if (d.sounds != null)
            {
                // Audio and effects components are added only when the definition has sounds or
                // emitters, so `audio` and `effects` stay null otherwise and later calls check for
                // that.
                audio = gameObject.AddComponent<CreatureAudio>();
                audio.Init(d.sounds, seed);
            }
            if (d.emitters.Count > 0)
            {
                effects = gameObject.AddComponent<CreatureEffects>();
                effects.Init(this);
            }
            foreach (PlumeInfo p in d.plumes)
            {
                // One child object per plume entry, parented without keeping world position so it
                // sits at the creature's local origin.
                var go = new GameObject("xeno_plume");
                go.transform.SetParent(transform, false);
                go.AddComponent<VentPlume>().Init(this, p);
            }

            heading = rng.NextDouble() * 360.0;
            targetHeading = heading;
            // A first ground estimate comes from terrain height passed through `XenoForest.Floor`;
            // it is then replaced by the `GroundAltitude` probe only when that probe returns a
            // non-zero normal.
            groundAlt = XenoForest.Floor(b, lat, lon, Geo.Terrain(b, lat, lon));
            Vector3 gn;
            double sgAlt = Geo.GroundAltitude(b, lat, lon, groundAlt, out gn, 60.0);
            if (gn != Vector3.zero)
            {
                groundAlt = sgAlt;
                groundNormal = gn;
            }
            biome = Geo.Biome(b, lat, lon);

            // Cruise height is a uniform random point between the definition's minimum and maximum
            // altitude, e.g. min 20 and max 80 with a draw of 0.25 gives 35.
            cruiseHeight = Mathf.Lerp(d.minAltitude, d.maxAltitude, (float)rng.NextDouble());

            // On a body without a surface, air life cruises near the active vessel's
            // altitude so there's something to see.
            if (d.habitat == Habitat.Air && !Geo.HasSurface(b) && FlightGlobals.ActiveVessel != null
                && FlightGlobals.ActiveVessel.mainBody == b)
            {
                // The active vessel's altitude is jittered by up to plus or minus (60 + 2 × size)
                // and then clamped into the allowed band, e.g. size 5, vessel at 500, band 100 to
                // 300 gives 300.
                cruiseHeight = Mathf.Clamp((float)FlightGlobals.ActiveVessel.altitude
                    + Rand(-60f - d.size * 2f, 60f + d.size * 2f), d.minAltitude, d.maxAltitude);
            }

            // `depth` is drawn from the same altitude band as `cruiseHeight` but independently;
            // `TargetAltitude` reads it only for free-swimming underwater life.
            depth = Mathf.Lerp(d.minAltitude, d.maxAltitude, (float)rng.NextDouble());
            alt = TargetAltitude();

            // A random initial timer of 0 to 3 seconds staggers the first decision so a spawned
            // group does not act in lockstep.
            stateTimer = (float)this.rng.NextDouble() * 3f;

            if (IsFlyer) stamina = d.flight.flapStamina;

            // Start asleep if the cycle says so
            if (d.sleep != null && IsSleepTime())
            {
                // A 9999-second timer marks a cycle sleep rather than a nap; `Think` treats any
                // timer above 5000 as "wake once it is no longer sleep time".
                state = CreatureState.Sleep;
                stateTimer = 9999f;
            }

            InitLod();
            InitCombat();
            Place();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Returns a uniform float in [a, b): `Rand(2, 7)` with a draw of 0.4 gives 2 + 0.4 × 5 =
        /// 4.
        /// </summary>
        float Rand(float a, float b)
        {
            return a + (float)rng.NextDouble() * (b - a);
        }

        /// <summary>
        /// Compares squared distances, which avoids a square root. With radius 100 and an offset of
        /// 80 by 70, 6400 + 4900 = 11300 is more than 10000, so the result is true. A radius of
        /// zero or less disables the home leash.
        /// </summary>
        bool TooFarFromHome()
        {
            if (homeRadius <= 0f) return false;
            double dLat, dLon;
            Geo.Delta(body, homeLat, homeLon, lat, lon, out dLat, out dLon);
            return dLat * dLat + dLon * dLon > (double)homeRadius * homeRadius;
        }

        /// <summary>
        /// Gives the altitude the creature aims for in its current situation. Values below zero are
        /// underwater on an ocean body.
        /// </summary>
        double TargetAltitude()
        {
            switch (def.habitat)
            {
                case Habitat.Air:
                {
                    // Over an ocean the reference ground is never below sea level, so air life
                    // cruises above the water surface rather than above the sea floor.
                    double ground = Math.Max(groundAlt, body.ocean ? 0.0 : groundAlt);
                    return ground + cruiseHeight;
                }
                case Habitat.Water:
                    // Provoked: follow the chase height between the sea floor and just under the surface.
                    if (Provoked) return Math.Max(groundAlt + def.size * 0.4, Math.Min(-def.size * 0.15, chaseAlt));
                    // A `waterline` below zero means "use the default", which is 15% of size below
                    // the surface; size 10 gives -1.5.
                    return -(def.waterline >= 0f ? def.waterline : def.size * 0.15);
                case Habitat.Underwater:
                    // Chase height is clamped between just above the sea floor and a depth below
                    // the surface. Size 10, floor -50, `chaseAlt` +5 gives min(-3, 5) = -3, then
                    // max(-46, -3) = -3.
                    if (Provoked) return Math.Max(groundAlt + def.size * 0.4, Math.Min(-def.size * 0.3, chaseAlt));
                    // Seafloor dwellers hover `minAltitude` above the bottom, but never shallower
                    // than 30% of their size below the surface.
                    if (def.seafloor) return Math.Min(groundAlt + def.minAltitude, -def.size * 0.3);
                    // Free swimmers sit at their random `depth` unless the bottom is shallower, in
                    // which case they stay one body size above it.
                    return Math.Max(groundAlt + def.size, -depth);
                default:
                    // Deep water: float at the swim line.
                    if (DeepWater(groundAlt)) return -SwimLine;
                    // Walkers on water stand on the surface (altitude 0) over the sea, and on the
                    // ground wherever the ground is above sea level.
                    if (def.walkOnWater && body.ocean) return Math.Max(groundAlt, 0.0);
                    return groundAlt;
            }
        }

        /// <summary>
        /// Reports whether terrain at the given height suits this creature; a `false` result
        /// presumably blocks a move there.
        /// </summary>
        bool HabitatAllows(double terrain)
        {
            // Zoo pens relax every habitat rule below; pen depth is whatever the keeper built.
            if (zooPen != null) return true;
            switch (def.habitat)
            {
                case Habitat.Ground:
                case Habitat.Flyer:
                    // Ground walkers accept water only when airborne, swimming, walking on water
                    // or amphibious within wade depth; with `maxWadeDepth` 3, terrain must be
                    // above -3. A wade depth of zero or less means any depth is allowed.
                    return airborne || !body.ocean || terrain > 0.5 || def.walkOnWater || def.swims
                        || (def.amphibious && (def.maxWadeDepth <= 0f || terrain > -def.maxWadeDepth));
                case Habitat.Water:
                    // Surface swimmers need water at least 0.6 × size deep: size 10 needs terrain
                    // below -6.
                    return body.ocean && terrain < -def.size * 0.6;
                case Habitat.Underwater:
                    // Underwater life needs more room. With size 10, seafloor dwellers need
                    // terrain below -8 and free swimmers below -16.
                    return body.ocean && terrain < (def.seafloor ? -(def.size * 0.6 + 2) : -(def.size * 1.5 + 1));
            }
            return true;
        }

        bool IsSleepTime()
        {
            if (def.sleep == null) return false;
            bool day = Geo.IsDaylight(body, lat, lon);
            // A pen with reversed lighting flips day and night, so nocturnal animals can be kept
            // awake during the player's day.
            if (zooPen != null && zooPen.reversedLight) day = !day;
            return (def.sleep.sleepsAt == ActivityTime.Night && !day) ||
                   (def.sleep.sleepsAt == ActivityTime.Day && day);
        }

        /// Finds the nearest loaded vessel that counts as a threat; false when there is none.
        bool NearestThreat(out double dist, out double bearingToThreat)
        {
            // Starts from an infinite distance and a null `threatVessel`, so a pass that finds
            // nothing leaves the field null for callers to test.
            dist = double.MaxValue;
            bearingToThreat = 0;
            threatVessel = null;
            Vector3d me = WorldPos;

            List<Vessel> vessels = FlightGlobals.VesselsLoaded;
            for (int i = 0; i < vessels.Count; i++)
            {
                Vessel v = vessels[i];
                if (v == null || v.mainBody != body) continue;
                // Asteroids and other space objects, debris and flags are never treated as
                // threats.
                if (v.vesselType == VesselType.SpaceObject || v.vesselType == VesselType.Debris ||
                    v.vesselType == VesselType.Flag) continue;
                if (MountController.IsRiding(v)) continue;   // mounted riders aren't threats
                // A zoo pen: nothing outside it registers as a threat, no matter
                // how close. A pen is a sealed world for its occupants.
                if (zooPen != null && !zooPen.ContainsWorld(v.GetWorldPos3D(), 1.5)) continue;
                Vector3d vp = v.GetWorldPos3D();
                // The distance is a straight-line world distance, while the bearing below comes
                // from latitude and longitude, so it ignores altitude.
                double d = (vp - me).magnitude;
                if (d < dist) { dist = d; threatVessel = v; }
            }
            if (threatVessel == null) return false;
            bearingToThreat = Geo.Bearing(body, lat, lon, threatVessel.latitude, threatVessel.longitude);
            return true;
        }

        /// <summary>
        /// Resets the action clock and the hit flag on every call, even when re-entering the same
        /// state. `stateTimer` is not touched, which is why callers set it right after.
        /// </summary>
        void Enter(CreatureState s, float duration = 0)
        {
            if (state != s && XenoSettings.DebugMode) XenoLog.Dbg(def.name + " " + state + " -> " + s);
            // The audio cue and debug log fire only on a real change of state, so a repeated
            // `Enter` stays silent.
            if (audio != null && state != s) audio.OnState(s);
            state = s;
            actionTimer = 0;
            actionDuration = duration;
            attackHit = false;
        }

        #endregion

        #region State transitions

        /// <summary>
        /// These are the timed, self-finishing states; while one runs, the starters below refuse to
        /// begin a new action.
        /// </summary>
        bool InAction
        {
            get
            {
                return state == CreatureState.Takeoff || state == CreatureState.Landing ||
                       state == CreatureState.Attack || state == CreatureState.Burrow ||
                       state == CreatureState.Emerge || state == CreatureState.Roar ||
                       state == CreatureState.Throw || state == CreatureState.Leap ||
                       state == CreatureState.Burst || state == CreatureState.Grab ||
                       state == CreatureState.Hold;
            }
        }

        void StartTakeoff()
        {
            if (!IsFlyer || airborne || InAction) return;
            // Takeoff lasts `takeoffTime`; `UpdateAction` raises `airborne` part-way through
            // instead of at the start.
            Enter(CreatureState.Takeoff, def.flight.takeoffTime);
        }

        void StartAttack()
        {
            if (def.attack == null || attackCooldown > 0 || InAction || airborne) return;
            Enter(CreatureState.Attack, def.attack.duration);
            // The cooldown is armed when the attack starts, not when it lands, so the wind-up
            // counts toward it.
            attackCooldown = def.attack.cooldown;
        }

        void UpdateAction(float dt)
        {
            actionTimer += dt;
            // `t` is the action's progress, checked below against 1 as the end, with fractional
            // thresholds for mid-action events.
            float t = StateProgress;

            switch (state)
            {
                case CreatureState.Takeoff:
                    if (t > 0.3f)
                    {
                        airborne = true;
                        // ramp upward so leaving the ground reads as a jump, not a lateral scoot
                        vSpeed = Mathf.Max(vSpeed, def.flight.climbRate * 1.4f);
                    }
                    // Speed ramps from zero at t = 0.25 to `minSpeed` at t = 0.75. For example, t
                    // = 0.5 gives 0.5 × `minSpeed`.
                    targetSpeed = def.flight.minSpeed * Mathf.Clamp01((t - 0.25f) * 2f);
                    if (t >= 1f)
                    {
                        Enter(CreatureState.Glide);
                        // Each flight starts with a random flapping period; `ThinkAir` counts it
                        // down and starts gliding down once it reaches zero.
                        glideTimer = Rand(def.flight.minGlideTime, def.flight.maxGlideTime);
                    }
                    break;

                case CreatureState.Landing:
                    targetSpeed = 0;
                    if (t >= 1f)
                    {
                        airborne = false;
                        vSpeed = 0;
                        // Altitude snaps to the swim line over deep water and to the ground
                        // elsewhere, so a landing never leaves the creature hanging.
                        alt = DeepWater(groundAlt) ? -SwimLine : groundAlt;
                        Enter(CreatureState.Idle);
                        stateTimer = Rand(3f, 8f);
                    }
                    break;

                case CreatureState.Burrow:
                    targetSpeed = 0;
                    // The body is hidden just before the dig finishes (85%) and shown almost at
                    // once on emerging (5%), which covers the animations' ends.
                    if (t >= 0.85f) SetHidden(true);
                    if (t >= 1f)
                    {
                        Enter(CreatureState.Underground);
                        stateTimer = Rand(def.burrow.minUnderground, def.burrow.maxUnderground);
                        // Entering `Underground` does not set a speed, so tunnel speed is applied
                        // here and again each tick by `UpdateUnderground`.
                        targetSpeed = def.burrow.tunnelSpeed;
                    }
                    break;

                case CreatureState.Emerge:
                    targetSpeed = 0;
                    if (t >= 0.05f) SetHidden(false);
                    if (t >= 1f)
                    {
                        Enter(CreatureState.Alert);
                        stateTimer = Rand(2f, 5f);
                    }
                    break;

                case CreatureState.Attack:
                    targetSpeed = 0;
                    // `attackHit` makes the hit fire exactly once per attack; `Enter` clears it
                    // for the next one.
                    if (!attackHit && t >= def.attack.hitTime)
                    {
                        attackHit = true;
                        DoAttackHit();
                    }
                    if (t >= 1f)
                    {
                        // Mounted: back to idle. Otherwise stay on guard.
                        Enter(Ridden ? CreatureState.Idle : CreatureState.Alert);
                        stateTimer = Rand(2f, 4f);
                    }
                    break;

                case CreatureState.Roar:
                    targetSpeed = 0;
                    if (t >= 1f)
                    {
                        Enter(CreatureState.Alert);
                        stateTimer = Rand(1f, 2f);
                    }
                    break;

                case CreatureState.Throw:
                    targetSpeed = 0;
                    // A throw whose target is gone (a kerbal killed meanwhile) ends at once.
                    bool targetGone = throwTarget == null && sporeTarget == null;
                    // The throw is advanced only while one of its two targets still exists.
                    if (!targetGone) UpdateThrow(t);
                    if (t >= 1f || targetGone)
                    {
                        EndThrow();
                        Enter(CreatureState.Alert);
                        stateTimer = Rand(1f, 3f);
                    }
                    break;

                case CreatureState.Leap:
                    UpdateLeap(t);
                    break;

                case CreatureState.Burst:
                    UpdateBurst(t);
                    break;

                case CreatureState.Grab:
                    UpdateGrab(t);
                    break;

                case CreatureState.Hold:
                    UpdateHold(t, dt);
                    break;
            }
        }

        void DoAttackHit()
        {
            Vector3d me = WorldPos;
            Vector3 up = Geo.Up(body, me);

            // Iterates a snapshot array, so vessels that change the loaded list during a bite or
            // shove do not disturb the loop. The rider and anyone riding are skipped.
            foreach (Vessel v in FlightGlobals.VesselsLoaded.ToArray())
            {
                if (v == null || v == rider || MountController.IsRiding(v) || v.mainBody != body) continue;
                // Jaws that damage parts bite first; a bitten vessel takes no knockback.
                if (def.attack.partDamage > 0f && BiteVessel(v, me)) continue;
                // Only large creatures shove whole vessels.
                if (!v.isEVA && def.size < 10f) continue;
                Vector3d delta = v.GetWorldPos3D() - me;
                if (delta.magnitude > def.attack.range) continue;

                if (!v.isEVA)
                {
                    // Knockback scales down with mass above 12: a 24-tonne vessel gets half, and
                    // anything 12 or lighter gets the full value. The push is along the ground
                    // plane plus 30% upward.
                    float kb = def.attack.knockback * Mathf.Clamp01(12f / Mathf.Max(1f, (float)v.totalMass));
                    Vector3 dir = Vector3.ProjectOnPlane((Vector3)delta, up).normalized;
                    foreach (Part p in v.parts)
                        if (p.Rigidbody != null)
                            p.Rigidbody.AddForce(dir * kb + up * kb * 0.3f, ForceMode.VelocityChange);
                    ScreenMessages.PostScreenMessage(
                        string.Format("<color=#FFB060>The {0} takes a swing at {1}!</color>", def.displayName, v.vesselName),
                        4f, ScreenMessageStyle.UPPER_LEFT);
                    continue;
                }

                // Kerbals get the full knockback plus a 45% upward part. When a kerbal is almost
                // straight above or below, the flat direction collapses, so the creature's right
                // side is used instead.
                Vector3 d = Vector3.ProjectOnPlane((Vector3)delta, up).normalized;
                if (d.sqrMagnitude < 0.1f) d = transform.right;
                Vector3 push = d * def.attack.knockback + up * def.attack.knockback * 0.45f;
                foreach (Part p in v.parts)
                    if (p.Rigidbody != null)
                        p.Rigidbody.AddForce(push, ForceMode.VelocityChange);
                ScreenMessages.PostScreenMessage(
                    string.Format("<color=#FFB060>{0} was knocked flying by the {1}!</color>", v.vesselName, def.displayName),
                    4f, ScreenMessageStyle.UPPER_LEFT);
            }

            XenoSpawner spawner = XenoSpawner.Instance;
            if (spawner != null)
            {
                foreach (CreatureController c in spawner.Creatures)
                {
                    if (c == null || c == this) continue;
                    // Every other unridden creature within 2.5 × attack range (e.g. range 4 gives
                    // 10) is startled, which spreads the scare through the group.
                    if ((c.WorldPos - me).magnitude < def.attack.range * 2.5 && !c.Ridden)
                        c.Startle(this.heading);
                }
            }
        }

        void SetHidden(bool h)
        {
            // Skips redundant work when visibility already matches, and does nothing before `Init`
            // has collected renderers.
            if (hidden == h || renderers == null) return;
            hidden = h;
            ApplyVisibility();
        }

        #endregion

        #region Burrowing

        void StartBurrow(double awayHeading)
        {
            if (def.burrow == null || InAction) return;
            // The heading is set before the dig so the tunnel, which runs at tunnel speed once
            // underground, leads away from the threat.
            targetHeading = awayHeading;
            Enter(CreatureState.Burrow, def.burrow.digTime);
            // A mound appears both where the creature digs in and where it comes out
            // (`UpdateUnderground`), each with the burrow's colour and lifetime.
            SurfaceProp.SpawnMound(body, lat, lon, groundAlt, def.size * 0.35f, def.burrow.moundColor, def.burrow.moundLife);
        }

        void UpdateUnderground(float dt)
        {
            // `Think` also decrements `stateTimer` before calling this, so the underground timer
            // runs down at twice real time.
            stateTimer -= dt;
            targetSpeed = def.burrow.tunnelSpeed;
            if (stateTimer <= 0)
            {
                Enter(CreatureState.Emerge, def.burrow.emergeTime);
                SurfaceProp.SpawnMound(body, lat, lon, groundAlt, def.size * 0.35f, def.burrow.moundColor, def.burrow.moundLife);
            }
        }

        #endregion

        #region Flyby

        /// <summary>
        /// Flyby behaviour: wander until a grounded or EVA target comes near, then dive at it,
        /// screech past it, flee high, and after a cooldown return to wandering unless the pass was
        /// single-use.
        /// </summary>
        void ThinkFlyby(float dt)
        {
            FlybyInfo fb = def.flyby;
            if (flybyCooldown > 0) flybyCooldown -= dt;

            double dist, bearing;
            bool hasThreat = NearestThreat(out dist, out bearing);

            switch (state)
            {
                case CreatureState.Dive:
                    // `stateTimer` is set to 0 on entering Dive and keeps falling, so the dive is
                    // abandoned about 30 seconds in if it never reaches screech distance.
                    stateTimer -= dt;
                    {
                        double dlat, dlon;
                        Geo.Delta(body, lat, lon, flybyTargetLat, flybyTargetLon, out dlat, out dlon);
                        double d = Math.Sqrt(dlat * dlat + dlon * dlon);
                        // The heading comes from the latitude/longitude offset, with 0 meaning the
                        // latitude direction and 90 the longitude direction, as in
                        // `FlyInFormation` and `FollowLeader`.
                        targetHeading = Math.Atan2(dlon, dlat) * (180.0 / Math.PI);
                        targetSpeed = fb.diveSpeed;
                        if (threatVessel != null)
                        {
                            // Track the target as it moves, it's not a fixed waypoint
                            flybyTargetLat = threatVessel.latitude;
                            flybyTargetLon = threatVessel.longitude;
                            flybyTargetAlt = threatVessel.altitude;
                        }
                        if (d < fb.screechDistance) Enter(CreatureState.Screech, fb.passDuration);
                        if (stateTimer <= -30f) Enter(CreatureState.Wander); // it missed, give up
                        return;
                    }

                case CreatureState.Screech:
                    // The pass is timed on `actionTimer`, which `Enter` reset to zero, and it ends
                    // after `passDuration` seconds.
                    actionTimer += dt;
                    targetSpeed = fb.diveSpeed;
                    if (actionTimer >= fb.passDuration)
                    {
                        flybyDone = fb.singlePass;
                        flybyCooldown = fb.cooldown;
                        Enter(CreatureState.Flee);
                        stateTimer = 9999f;
                        targetHeading = heading + Rand(-20, 20);
                    }
                    return;

                case CreatureState.Flee:
                    targetSpeed = fb.retreatSpeed;
                    // While fleeing, the creature cruises at 1.5 × its maximum altitude, e.g. 120
                    // for a maximum of 80.
                    cruiseHeight = def.maxAltitude * 1.5f;
                    // A single-pass flyer stays in Flee for good; others go back to wandering once
                    // the cooldown set at the end of the screech runs out.
                    if (!flybyDone && flybyCooldown <= 0) Enter(CreatureState.Wander);
                    return;
            }

            // Ground wander until the player comes into earshot
            stateTimer -= dt;
            if (stateTimer <= 0)
            {
                stateTimer = Rand(4f, 10f);
                targetHeading = heading + Rand(-90f, 90f);
            }
            // Adds a steady 10 degrees per second turn on top of the occasional random swing, so
            // the wander drifts in a curve.
            targetHeading += dt * 10.0;
            targetSpeed = def.speed;

            // A dive needs a threat within detect range that is on EVA, landed or splashed;
            // vessels in flight never trigger a flyby.
            if (!flybyDone && flybyCooldown <= 0 && hasThreat && dist < fb.detectRange
                && threatVessel != null
                && (threatVessel.isEVA || threatVessel.situation == Vessel.Situations.LANDED || threatVessel.situation == Vessel.Situations.SPLASHED))
            {
                flybyTargetLat = threatVessel.latitude;
                flybyTargetLon = threatVessel.longitude;
                flybyTargetAlt = threatVessel.altitude;
                Enter(CreatureState.Dive);
                stateTimer = 0;
            }
        }

        #endregion

        #region Public

        /// <summary>
        /// Puts the creature to sleep for exactly the given seconds and stops it dead; `Think`
        /// wakes it once the timer runs out and it is no longer sleep time.
        /// </summary>
        public void ForceSleep(float seconds)
        {
            Enter(CreatureState.Sleep);
            stateTimer = seconds;
            speed = 0;
            targetSpeed = 0;
        }

        public void Startle(double fromHeading)
        {
            // Leaving sleep first means a startled sleeper does not stay in Sleep.
            if (state == CreatureState.Sleep) Enter(CreatureState.Idle);
            // A grounded thing takes off and then keeps fleeing so it doesn't land back into whatever scared it.
            if (IsFlyer && !airborne)
            {
                // The takeoff can be refused (for example during another action); the heading is
                // set either way.
                StartTakeoff();
                targetHeading = fromHeading;   // glides away from the scare while lifting off
            }
            else
            {
                Enter(CreatureState.Flee);
                stateTimer = Rand(3f, 6f);
                targetHeading = fromHeading + Rand(-30, 30);
            }
        }

        #endregion

        #region AI

        /// <summary>
        /// The decision order matters. Tunnelling, sessile life, provocation or light handling,
        /// villagers, roaring and sleep each return early, ahead of flight, attack and the
        /// temperament rules, so an earlier branch always wins.
        /// </summary>
        void Think(float dt)
        {
            double dist, bearing;
            bool threat = NearestThreat(out dist, out bearing);
            // Timers are decremented here once per tick for every branch below, including the ones
            // that return early.
            stateTimer -= dt;

            if (state == CreatureState.Underground)
            {
                UpdateUnderground(dt);
                return;
            }

            // Sessile things have their own logic.
            if (def.sessile)
            {
                ThinkSessile(dt, threat, dist);
                return;
            }

            if (leapCooldown > 0f) leapCooldown -= dt;

            // Lights and provocation get their own handling first
            if (def.light != null || provokedTimer > 0f)
                if (ThinkProvoked(dt)) return;

            // Villagers run their own logic.
            if (IsVillager)
            {
                ThinkVillager(dt, threat, dist, bearing);
                return;
            }

            // A close threat gets a roar that scares nearby wildlife.
            if (roarCooldown <= 0 && def.roar != null && threat
                && dist < def.roar.range && state != CreatureState.Sleep && !airborne)
            {
                roarCooldown = def.roar.cooldown;
                targetHeading = bearing;
                speed = 0; targetSpeed = 0;
                Enter(CreatureState.Roar, def.roar.duration);
                ScareWildlife(def.roar.scareRadius);
                return;
            }

            // Asleep: wakes when its time is up or, by chance, to a close threat
            if (state == CreatureState.Sleep)
            {
                targetSpeed = 0;

                // Time's up or a long sleep, and it's no longer sleep time
                bool wake = (stateTimer <= 0f || stateTimer > 5000f) && !IsSleepTime();

                if (threat && dist < def.sleep.wakeDistance)
                {
                    // Chance-based: a close threat may wake it.
                    if (rng.NextDouble() < def.sleep.wakeChance * dt)
                        wake = true;
                }

                if (wake)
                {
                    Enter(CreatureState.Alert);
                    stateTimer = Rand(2f, 4f);
                    if (threat) targetHeading = bearing;

                    // A creature woken beside a threat that is already in range strikes right
                    // away, unless it attacks only when provoked.
                    if (threat && def.attack != null && !def.attack.onlyWhenProvoked && dist < def.attack.range)
                        StartAttack();
                }
                return;
            }

            if (airborne)
            {
                ThinkAir(dt, threat, dist, bearing);
                return;
            }

            // Ground creature in striking range strikes, even if it could just flee
            if (threat && def.attack != null && !def.attack.onlyWhenProvoked
                && dist < def.attack.range && threatVessel.isEVA)
            {
                targetHeading = bearing + 160;
                StartAttack();
                if (state == CreatureState.Attack) return;
            }

            if (threat)
            {
                switch (def.temperament)
                {
                    case Temperament.Skittish:
                        // Skittish creatures burrow if they can, otherwise fly or run once inside
                        // flee distance. Between flee and alert distance they only watch.
                        if (dist < def.fleeDistance && def.burrow != null)
                        {
                            StartBurrow(bearing + 180);
                            return;
                        }
                        if (dist < def.fleeDistance)
                        {
                            if (IsFlyer)
                            {
                                StartTakeoff();
                                targetHeading = bearing + 180;
                                return;
                            }
                            Enter(CreatureState.Flee);
                            stateTimer = Rand(3f, 6f);
                        }
                        else if (dist < def.alertDistance && state != CreatureState.Flee)
                            state = CreatureState.Alert;
                        break;

                    case Temperament.Passive:
                        // Passive creatures react only at half flee distance and flee for a
                        // shorter time (1.5 to 3 s) than skittish ones.
                        if (dist < def.fleeDistance * 0.5 && def.burrow != null)
                        {
                            StartBurrow(bearing + 180);
                            return;
                        }
                        if (dist < def.fleeDistance * 0.5)
                        {
                            Enter(CreatureState.Flee);
                            stateTimer = Rand(1.5f, 3f);
                        }
                        break;

                    case Temperament.Curious:
                        // Curious creatures approach from alert distance down to 40% of flee
                        // distance, then stop and watch. With flee 10 and alert 40, a threat at 20
                        // is approached and at 3 is watched.
                        if (dist < def.alertDistance && dist > def.fleeDistance * 0.4)
                            state = CreatureState.Approach;
                        else if (dist <= def.fleeDistance * 0.4)
                            state = CreatureState.Alert;
                        break;

                    case Temperament.Territorial:
                        // Territorial creatures without an attack back off at 30% of flee
                        // distance. Otherwise they chase until within max(flee distance, 0.8 ×
                        // attack range) and then hold on guard; flee 10 and range 15 give 12, so a
                        // threat at 20 is chased and at 11 is watched.
                        if (dist < def.fleeDistance * 0.3 && def.attack == null)
                        {
                            Enter(CreatureState.Flee);
                            stateTimer = Rand(2f, 4f);
                        }
                        else if (dist < def.alertDistance)
                            state = dist > Math.Max(def.fleeDistance, def.attack != null ? def.attack.range * 0.8 : 0) ? CreatureState.Chase : CreatureState.Alert;
                        break;
                }
            }

            // Flee state ends when safe
            if (state == CreatureState.Flee && stateTimer <= 0)
            {
                // Fleeing ends only after its timer runs out and the threat has gone or is beyond
                // flee distance.
                if (!threat || dist > def.fleeDistance) state = CreatureState.Wander;
            }
            // Leaving alert, approach or chase requires 1.2 × alert distance, a margin that keeps
            // the state from flickering at the edge.
            if ((state == CreatureState.Alert || state == CreatureState.Approach || state == CreatureState.Chase) && (!threat || dist > def.alertDistance * 1.2))
                state = CreatureState.Wander;

            switch (state)
            {
                case CreatureState.Flee:
                    // The flight path weaves up to 25 degrees either side of straight away. The
                    // phase includes latitude so separate fleers weave differently.
                    targetHeading = bearing + 180 + Math.Sin(Time.time * 0.7 + lat) * 25;
                    targetSpeed = def.fleeSpeed;
                    // A leaping fleer leaps with a chance of about 0.8 per second.
                    if (def.leap != null && def.leap.whenFleeing && rng.NextDouble() < dt * 0.8)
                        StartLeap();
                    break;
                case CreatureState.Alert:
                    targetHeading = bearing;
                    targetSpeed = 0;
                    break;
                case CreatureState.Chase:
                case CreatureState.Approach:
                    // The approach angles off by up to 45 degrees toward `FlankSide`, tapering
                    // near the threat. With flee 10, alert 40 and distance 30, the factor is 20/40
                    // = 0.5, giving 22.5 degrees.
                    targetHeading = bearing + FlankSide * 45 * Mathf.Clamp01((float)((dist - def.fleeDistance) / Math.Max(10, def.alertDistance)));
                    targetSpeed = def.speed * 0.8f;
                    break;
                default: // idle/wander/follow
                    if (def.hunt != null)
                    {
                        if (ThinkHunt(dt)) break;
                    }
                    // A grounded flyer takes off after its leader once the leader is aloft or lifting off.
                    if (IsFlyer && leader != null && leader != this && leader.def == def &&
                        (leader.airborne || leader.state == CreatureState.Takeoff))
                    {
                        // A per-frame chance of about 2.5 per second staggers the followers'
                        // takeoffs rather than lifting them all in the same frame.
                        if (rng.NextDouble() < dt * 2.5f)
                        {
                            targetHeading = leader.heading;
                            StartTakeoff();
                        }
                        else targetSpeed = 0;
                        break;
                    }
                    // Ground following needs a different leader of the same definition that is
                    // grounded and awake; otherwise the creature returns to its own wandering.
                    if (leader != null && leader != this && leader.def == def && !leader.airborne && leader.state != CreatureState.Sleep)
                    {
                        state = CreatureState.Follow; FollowLeader();
                    }
                    else
                    {
                        if (state == CreatureState.Follow) state = CreatureState.Wander;
                        if (stateTimer <= 0)
                        {
                            // At the end of each idle or wander period, the order is: sleep
                            // (always during sleep time, otherwise a nap by chance), then takeoff,
                            // then leap, then a plain walk or pause.
                            if (def.sleep != null && (IsSleepTime() || rng.NextDouble() < def.sleep.napChance))
                            {
                                Enter(CreatureState.Sleep);
                                stateTimer = IsSleepTime() ? 9999f : Rand(def.sleep.minNap, def.sleep.maxNap);
                                return;
                            }
                            if (IsFlyer && rng.NextDouble() < def.flight.takeoffChance)
                            { StartTakeoff(); return; }
                            // Sometimes leaps instead of walking.
                            if (def.leap != null && rng.NextDouble() < def.leap.chance)
                            {
                                targetHeading = heading + Rand(-30, 30);
                                StartLeap();
                                if (state == CreatureState.Leap) return;
                            }
                            // Ground creatures pause 45% of the time; air creatures never idle.
                            bool pause = def.habitat != Habitat.Air && rng.NextDouble() < 0.45;
                            state = pause ? CreatureState.Idle : CreatureState.Wander;
                            stateTimer = pause ? Rand(2f, 7f) : Rand(4f, 12f);
                            targetHeading = heading + Rand(-70f, 70f);
                            // Straying beyond the home radius overrides the random choice with a
                            // heading toward home, give or take 30 degrees.
                            if (TooFarFromHome())
                            {
                                targetHeading = Geo.Bearing(body, lat, lon, homeLat, homeLon) + Rand(-30, 30);
                                state = CreatureState.Wander;
                            }
                            if (!def.circling && def.habitat == Habitat.Air)
                            {
                                // Level cruise: sweep the heading smoothly instead of tight circles
                                state = CreatureState.Wander;
                                // Level cruisers re-plan on half the definition's cruise-change
                                // interval and only nudge the heading by up to 25 degrees.
                                stateTimer = Rand(def.cruiseChangeMin * 0.5f, def.cruiseChangeMax * 0.5f);
                                targetHeading = heading + Rand(-25, 25);
                            }
                        }
                        // Wandering speed is 60% to 100% of base speed, drawn again every tick.
                        targetSpeed = state == CreatureState.Idle ? 0 : def.speed * Rand(0.6f, 1f);
                        // Circling creatures slowly turn; level cruisers hold their course
                        if (def.habitat == Habitat.Air && state == CreatureState.Wander && def.circling)
                            targetHeading += dt * 8.0;
                    }
                    break;
            }
        }

        /// <summary>
        /// Flight control: every airborne tick resets the state to Glide, then layers stoop, ridge
        /// lift, formation, fleeing, terrain avoidance and the vertical speed target on top.
        /// </summary>
        void ThinkAir(float dt, bool threat, double tDist, double tBearing)
        {
            FlightInfo fl = def.flight;

            // Airborne: glide is the base state.
            state = CreatureState.Glide;

            glideTimer -= dt;
            targetSpeed = fl.cruiseSpeed;

            // A formation's climb is one shared decision: the leader stoops or
            // thermals and the rest fall in on it, rather than each deciding alone.
            bool inFormation = leader != null && leader != this && leader.def == def && leader.airborne;

            if (!inFormation)
            {
                if (ThinkStoop(dt, threat && tDist < def.alertDistance, tDist))
                    return;
            }
            if (inFormation) { stoopPhase = 0; energyFlight = false; }

            UpdateRidgeLift(dt);

            // Formation flyers hold a wing position unless a threat comes within flee distance.
            if (leader != null && leader != this && leader.def == def && leader.airborne && leader.state != CreatureState.Landing
                && (!threat || tDist > def.fleeDistance))
            {
                FlyInFormation(dt);
                return;
            }

            // Ground leader sitting still: wingman lands alongside rather than circle forever
            if (leader != null && leader != this && leader.def == def && !leader.airborne && leader.state != CreatureState.Takeoff)
                glideTimer = Mathf.Min(glideTimer, 0f);

            if (threat && tDist < def.alertDistance)
            {
                // Player close: fly away strongly
                targetHeading = tBearing + 180;
                targetSpeed = fl.maxSpeed * 0.8f;
                // Keeps at least 5 seconds of flapping so the escape climbs instead of gliding
                // down toward the threat.
                glideTimer = Mathf.Max(glideTimer, 5f); // commit to the flapping until clear
            }
            else if (stateTimer <= 0)
            {
                stateTimer = Rand(3f, 8f);
                if (TooFarFromHome())
                    targetHeading = Geo.Bearing(body, lat, lon, homeLat, homeLon) + Rand(-25, 25);
                else
                    targetHeading = heading + Rand(-60, 60);
            }

            double aheadHeight = HeightAboveGround;
            double aheadLat = lat, aheadLon = lon;
            // Samples terrain three seconds of travel ahead along the current heading; over the
            // sea the sampled height is floored at sea level.
            Geo.Offset(body, ref aheadLat, ref aheadLon, Math.Cos(heading * (Math.PI / 180.0)) * speed * 3, Math.Sin(heading * (Math.PI / 180.0)) * speed * 3);
            double aheadTerrain = Math.Max(Geo.Terrain(body, aheadLat, aheadLon), body.ocean ? 0.0 : double.MinValue);

            // Gliding settles down; any flapping climbs or levels off
            bool gliding = glideTimer <= 0;
            float target;
            // Terrain ahead that rises above the ground here to within 10 of the flight altitude
            // forces a climb; over level ground a glide goes on down to its landing.
            if (aheadTerrain > alt - 10 && aheadTerrain > alt - aheadHeight)
            {
                target = fl.climbRate;
                targetHeading = heading + 40;   // fly up a ridge instead of flying headfirst into one
            }
            else if (!gliding && aheadHeight < fl.cruiseHeight * 0.6)
                target = fl.climbRate * 0.8f;   // climbing off a launch, not cruising yet
            else
                target = gliding ? -fl.sinkRate * 2.2f : -fl.sinkRate;

            if (!gliding) target += ridgeV;   // ridge lift only while flapping

            // Vertical speed changes by at most 3 per second per second, so transitions between
            // climbing and sinking are gradual.
            vSpeed = Mathf.MoveTowards(vSpeed, target, 3f * dt);

            // A glide ends in a landing only within 2 of the ground.
            if (gliding && aheadHeight < 2)
                Enter(CreatureState.Landing, fl.landTime);

            if (body.ocean && groundAlt < 0 && gliding && aheadHeight < 20 && !def.swims)
            {
                // A non-swimmer descending over water forces 10 more seconds of flapping and turns
                // 90 degrees to look for land.
                glideTimer = 10f;
                targetHeading = heading + 90;     // don't settle on water
            }
        }

        /// <summary>Hold a wing position on the leader, offset in its own frame of reference</summary>
        void FlyInFormation(float dt)
        {
            // With `groupOffset.x` = 2, the spacing behind the leader is 1.5 + 1.6 = 3.1, and
            // `groupOffset.y` gives the sideways offset.
            FlightInfo fl = def.flight;
            double separation = 1.5 + Math.Abs(groupOffset.x) * 0.8;
            double across = groupOffset.y;
            double hRad = leader.heading * (Math.PI / 180.0);
            // These rotate the offset into the leader's heading. At heading 0 the point lies 3.1
            // back along latitude and `across` to the side; at heading 90 the same offsets move
            // onto the longitude axis.
            double behind = -Math.Cos(hRad) * separation - Math.Sin(hRad) * across;
            double right = -Math.Sin(hRad) * separation + Math.Cos(hRad) * across;

            double tLat = leader.lat, tLon = leader.lon;
            Geo.Offset(body, ref tLat, ref tLon, behind, right);

            double dLat, dLon;
            Geo.Delta(body, lat, lon, tLat, tLon, out dLat, out dLon);
            double d = Math.Sqrt(dLat * dLat + dLon * dLon);

            // More than 2 away from the station, the wingman steers straight at it; closer in, it
            // copies the leader's heading.
            targetHeading = d > 2 ? Math.Atan2(dLon, dLat) * (180.0 / Math.PI) : leader.heading;

            // Match speed while on station, less if behind, more if closing up
            double component = dLat * Math.Cos(hRad) + dLon * Math.Sin(hRad);
            targetSpeed = Mathf.Clamp(leader.speed + (float)(component * 0.35), fl.minSpeed, fl.maxSpeed);

            // Fly slightly above the leader
            float target = Mathf.Clamp((float)((leader.alt + Math.Min(3, separation * 0.15) - alt) * 0.8),
                -fl.sinkRate * 2.5f, fl.climbRate);
            vSpeed = Mathf.MoveTowards(vSpeed, target, 4f * dt);

            // Keeps at least one second of flapping so a wingman never switches into gliding or
            // landing while on station.
            glideTimer = Mathf.Max(glideTimer, 1f);

            // Stops a descent near the ground so the wingman does not sink into the terrain while
            // the leader flies low.
            if (HeightAboveGround < 1 && vSpeed < 0)
            {
                vSpeed = 0;
            }
        }

        /// <summary>Walk with the pack: hold a slowly drifting point off the leader in its own
        /// frame and match its pace; run to catch up when too far behind.</summary>
        void FollowLeader()
        {
            double tLat = leader.lat, tLon = leader.lon;

            // A negative `gaitSeed` marks the gait as not yet set up, so `InitGait` runs lazily on
            // first use.
            if (gaitSeed < 0f) InitGait();

            // Slow-drift hold point: the sign of the across-offset decides which side of
            // the leader, distance eases around the nominal.
            double hRad = leader.heading * (Math.PI / 180.0);
            // Slow Perlin noise scales the offset roughly between 0.7 and 1.3 over time, so the
            // herd's spacing breathes instead of staying rigid.
            float distScale = 1f + 0.3f * (Mathf.PerlinNoise(gaitSeed + 5.7f, Time.time * 0.05f) - 0.5f) * 2f;
            double behind = -Math.Abs(groupOffset.x) * distScale;
            double across = groupOffset.y * distScale;
            // The first value is the latitude-direction component and the second the
            // longitude-direction one. At leader heading 0, the hold point lies |x| back and y to
            // the side.
            double right = Math.Cos(hRad) * behind - Math.Sin(hRad) * across;
            double fwd = Math.Sin(hRad) * behind + Math.Cos(hRad) * across;
            Geo.Offset(body, ref tLat, ref tLon, right, fwd);

            double dLat, dLon;
            Geo.Delta(body, lat, lon, tLat, tLon, out dLat, out dLon);
            double d = Math.Sqrt(dLat * dLat + dLon * dLon);

            // Close to the hold point: match the leader's heading and pace. Farther away:
            // head straight for it, up to fleeing pace.
            float bunchDist = Mathf.Max(2f, def.size * 1.2f);
            // The bunching radius is at least 2 and scales with size: size 5 gives 6. Within it,
            // speed runs from 80% of the leader's pace at the hold point up to 100% at the edge; d
            // = 3 gives 90%.
            if (d < bunchDist)
            {
                targetHeading = leader.heading;
                targetSpeed = leader.speed * (0.8f + 0.2f * (float)(d / bunchDist));
            }
            else
            {
                targetHeading = Math.Atan2(dLon, dLat) * (180.0 / Math.PI);
                // Outside the radius, the catch-up speed adds 0.4 per unit of gap to the leader's
                // pace and is capped at flee speed. A gap of 16 with radius 6 adds 4.
                targetSpeed = Mathf.Min(def.fleeSpeed, (float)(leader.speed + (d - bunchDist) * 0.4));
            }

            // Flee together: leader state is survival over formation
            if (leader.state == CreatureState.Flee)
                targetSpeed = Mathf.Max(targetSpeed, def.fleeSpeed);
        }

        #endregion

        #region Ride

        /// <summary>
        /// Rider control: any attack input is tried first, running actions finish untouched, and
        /// otherwise throttle, turn and jump drive ground motion, with airborne mounts handed to
        /// `RideGlide`.
        /// </summary>
        void Ride(float dt)
        {
            MountInfo m = def.mount;

            if (state == CreatureState.Sleep) Enter(CreatureState.Idle);
            if (input.attack) StartAttack();
            if (InAction) return;

            if (!airborne)
            {
                float thr = input.throttle;
                // Forward throttle scales walk or run speed, e.g. 0.5 × a run speed of 6 gives 3.
                // Reverse is capped at 40% of walk speed, so full reverse with walk 2 gives -0.8.
                targetSpeed = thr > 0 ? (input.run ? m.runSpeed : m.walkSpeed) * thr
                    : thr < 0 ? m.walkSpeed * 0.4f * thr : 0;

                // Low-speed pivot makes it far easier to line up on a target while walking
                targetHeading = heading + input.turn * m.turnRate * dt *
                    (Mathf.Abs(speed) > 0.2f || input.turn != 0 ? 1 : 0);

                // Ground phase of the state machine: standing, walking or running.
                state = Mathf.Abs(targetSpeed) > 0.1f ? (input.run ? CreatureState.Run : CreatureState.Wander) : CreatureState.Idle;

                if (IsFlyer)
                {
                    // A grounded flyer regains 0.5 stamina per second, up to its flap stamina.
                    stamina = Mathf.Min((float)def.flight.flapStamina, stamina + dt * 0.5f);
                    if (input.jump) StartTakeoff();
                }
                return;
            }

            RideGlide(dt);
        }

        #endregion
    }
}
