/*
 * Drives a creature's per-frame behaviour on a celestial body. Update caps the frame time, runs
 * LOD and combat, then hands the frame to exactly one controller (colony, metamorph, caught,
 * dragon, action, ride, or a priority chain of Think routines). That controller sets targetSpeed
 * and targetHeading, and Move then integrates speed, heading, lat/lon and altitude from them.
 * LateUpdate calls Place to turn lat/lon/heading into a transform position and a smoothed
 * rotation. Dragons with a lair take their own path: ThinkDragon runs a dmode state machine
 * (sleep, waking, walking, takeoff, patrol, approach, landing, hunt) and MoveDragon moves them
 * instead of Move.
 */
using System;
using UnityEngine;

namespace Daltarex
{
    public partial class CreatureController : MonoBehaviour
    {
        /// <summary>
        /// Moves speed toward targetSpeed and heading toward the steering heading, then steps
        /// lat/lon along the heading if the terrain probe allows it. Altitude is settled by habitat
        /// and state; flyers in the air, takeoff, burrowing, flyby and leap states each return
        /// early with their own altitude rule.
        /// </summary>
        void Move(float dt)
        {
            bool fleeing = state == CreatureState.Flee;
            // Water caps any speed
            if (Swimming && !Ridden)
            {
                // Swimmers are capped at swimSpeed, or at walking speed if none is set; fleeing
                // raises the cap 1.6x, e.g. swimSpeed 4 gives a cap of 6.4.
                float sc = def.swimSpeed > 0 ? def.swimSpeed : def.speed;
                targetSpeed = Mathf.Min(targetSpeed, sc * (fleeing ? 1.6f : 1f));
            }
            // energyFlight survives only while airborne in Glide; touching ground also resets
            // stoopPhase.
            if (!airborne || state != CreatureState.Glide) { energyFlight = false; if (!airborne) stoopPhase = 0; }
            float accel = airborne ? 3f : (fleeing ? 6f : 2.5f);
            // Insects have near-zero inertia: they reach top speed almost at once.
            // Only when steering naturally.
            if (NaturalSteering && Insectlike) accel = Mathf.Max(accel, def.speed * 3f);
            // Scripted landing deceleration must not be out-run by the walk acceleration.
            if (state == CreatureState.Landing) accel = Mathf.Max(accel, speed * 1.5f);
            // MoveTowards limits the change per tick to accel*dt, e.g. accel 2.5 and dt 0.1 move
            // speed by at most 0.25. Under energyFlight speed is left as it is.
            if (!energyFlight) speed = Mathf.MoveTowards(speed, targetSpeed * PaceFactor(dt), accel * dt);
            // Default turn rates in degrees per second: 50 airborne, 180 fleeing, the mount's rate
            // when ridden, 70 otherwise.
            float turnRate = airborne ? 50f : (fleeing ? 180f : (Ridden ? def.mount.turnRate : 70f));
            // An explicit per-creature cap is authored so the turn feels right at this scale;
            // it applies in flight and on the ground alike. Fleeing still gets its 2x.
            if (def.turnRate > 0f && !Ridden) turnRate = def.turnRate * (fleeing ? 2f : 1f);
            // Swarms and skimmers change heading fast; it is part of why they look alive.
            if (NaturalSteering && Insectlike && def.turnRate <= 0f) turnRate *= 1.8f;
            // A rider's heading is applied at once, wrapped into range, e.g. -10 becomes 350.
            if (Ridden) heading = (targetHeading + 360.0) % 360.0;
            else TurnToward(SteerHeading(dt), turnRate, dt);
            if (FlapPulse > 0) FlapPulse -= dt;
            if (Mathf.Abs(speed) > 0.01f)
            {
                // The step d is split into cos and sin parts of the heading in degrees, so heading
                // 90 puts all of d into the second offset component.
                double d = speed * dt;
                double nlat = lat, nlon = lon;
                Geo.Offset(body, ref nlat, ref nlon, Math.Cos(heading * (Math.PI / 180.0)) * d, Math.Sin(heading * (Math.PI / 180.0)) * d);
                Vector3 n; bool hitB;
                // Probes the candidate position before committing to it; the flag asks for an
                // air-capable probe for airborne creatures and air habitats.
                double g = ProbeTerrain(nlat, nlon, airborne || def.habitat == Habitat.Air, out n, out hitB);
                // Only full-LOD villagers on foot refuse a step, when the ground rises more than
                // 0.6 in one step or a wall lies ahead; blockedTimer then runs for 1.5 s.
                bool turn = !airborne && !Ridden && IsVillager && Lod == 0 && (g - groundAlt > 0.6 || WallAhead(nlat, nlon, d));
                if (turn) blockedTimer = 1.5f;
                // Position and ground altitude change together only when the step is accepted, so
                // a rejected step leaves the creature where it was.
                if (!turn && HabitatAllows(g))
                {
                    lat = nlat; lon = nlon; groundAlt = g;
                    // The ground normal is refreshed only by an actual hit while on the ground,
                    // keeping the last good tilt otherwise.
                    if (!airborne && hitB) groundNormal = n;
                }
                else
                {
                    // A blocked creature turns roughly around, 120 to 180 degrees from its
                    // heading.
                    if (!Ridden) targetHeading = heading + 150.0 + Rand(-30, 30);
                    // A ridden mount stops dead against an obstacle; others keep 30% of their
                    // speed for the turn.
                    speed *= Ridden ? 0f : 0.3f;
                }
            }
            probeTimer -= dt; airProbeTimer -= dt;
            terrainTimer -= dt;
            if (terrainTimer <= 0)
            {
                // The biome and idle ground check repeat every 0.5 s at LOD 0 and every 1.5 s
                // otherwise.
                terrainTimer = Lod == 0 ? 0.5f : 1.5f;
                biome = Geo.Biome(body, lat, lon);
                // Re-raycast ground when standing still, for spawn-drop-fall
                if (!airborne && Mathf.Abs(speed) <= 0.01f)
                {
                    // A standing creature re-casts to the ground so a spawn placed in the air
                    // drops onto terrain; a zero normal means nothing was hit and the old values
                    // stay.
                    Vector3 nn; double gA = Geo.GroundAltitude(body, lat, lon, groundAlt, out nn, HeadroomM);
                    if (nn != Vector3.zero) { groundAlt = gA; groundNormal = nn; }
                }
            }
            if (attackCooldown > 0) attackCooldown -= dt;
            if (roarCooldown > 0) roarCooldown -= dt;
            if (throwCooldown > 0) throwCooldown -= dt;
            // Cruise altitude wander (air)
            if (def.habitat == Habitat.Air)
            {
                cruiseTimer -= dt;
                bool atm = Geo.HasSurface(body);
                if (cruiseTimer <= 0)
                {
                    // Each cruise period is a random length. With a surface the height is
                    // re-rolled across the whole band; otherwise it moves by up to 40 plus size
                    // each way, e.g. size 10 steps within plus or minus 50, clamped to the band.
                    cruiseTimer = Rand(def.cruiseChangeMin, def.cruiseChangeMax);
                    // No ground under a flyer: step the cruise height gently around its
                    // current value rather than re-rolling the whole band.
                    cruiseHeight = atm
                        ? Rand(def.minAltitude, def.maxAltitude)
                        : Mathf.Clamp(cruiseHeight + Rand(-40f - def.size, 40f + def.size), def.minAltitude, def.maxAltitude);
                }
                // A fleeing flyer over a surface heads for the top of its altitude band.
                if (state == CreatureState.Flee && atm) cruiseHeight = def.maxAltitude;
            }

            if (IsFlyer)
            {
                if (airborne || state == CreatureState.Landing)
                {
                    // On an ocean body the floor is never below 0, so flyers stay above the sea;
                    // elsewhere it is the ground altitude.
                    double sfl = Math.Max(groundAlt, body.ocean ? 0 : groundAlt);
                    // Landing over deep water targets the swim line below the surface instead.
                    if (state == CreatureState.Landing && DeepWater(groundAlt)) sfl = -SwimLine;
                    if (state == CreatureState.Landing)
                    {
                        // Closes a fixed fraction of the gap each tick, dt*4 capped at 1, e.g. dt
                        // 0.05 closes 20% of the remaining height.
                        alt += (sfl - alt) * Math.Min(1.0, dt * 4);
                        // Hold it on the ground for the second half of the landing.
                        if (StateProgress > 0.5f) alt = sfl;
                    }
                    else
                    {
                        // In flight altitude follows vSpeed, which is set elsewhere; this only
                        // integrates and clamps it.
                        alt += vSpeed * dt;
                        // Keep a small clearance above the surface.
                        if (alt < sfl + 0.3)
                        {
                            // Hitting the clearance floor cancels any sink so vSpeed does not
                            // build up against the ground.
                            alt = sfl + 0.3; if (vSpeed < 0) vSpeed = 0f;
                            // Skimmers at the ground have nothing left to trim: settle the nose.
                            if (energyFlight && gamma < 0f) gamma = 0f;
                            // An unridden glider that reaches the floor after its glide timer has
                            // run out goes into Landing for the flight's land time.
                            if (!Ridden && state == CreatureState.Glide && glideTimer <= 0f)
                                Enter(CreatureState.Landing, def.flight.landTime);
                        }
                    }
                    // Flyers in the air or landing skip every ground-altitude rule below.
                    return;
                }
            }

            // During takeoff the creature is held on the ground, or at the swim line in deep
            // water, until it is airborne.
            if (state == CreatureState.Takeoff)
            { alt = DeepWater(groundAlt) ? -SwimLine : groundAlt; return; }
            if (def.burrow != null)
            {
                if (state == CreatureState.Burrow || state == CreatureState.Underground || state == CreatureState.Emerge)
                {
                    // Burrow sinks only after 20% of the state, easing to full depth by the end;
                    // Emerge rises over the first 45%. E.g. Burrow at progress 0.6 gives 0.4/0.8 =
                    // 0.5, smoothstepped to half depth.
                    float p = state == CreatureState.Underground ? 1f
                        : state == CreatureState.Burrow ? Mathf.SmoothStep(0, 1, Mathf.Clamp01((StateProgress - 0.2f) / 0.8f))
                        : 1f - Mathf.SmoothStep(0, 1, Mathf.Clamp01(StateProgress / 0.45f));
                    alt = groundAlt - def.burrow.depth * p;
                    return;
                }
            }
            if (def.flyby != null)
            {
                if (state == CreatureState.Dive || state == CreatureState.Screech)
                {
                    double floor = Math.Max(groundAlt, body.ocean ? 0 : groundAlt);
                    // The pass height is measured above the flyby target's altitude but never less
                    // than 2 above the floor.
                    double wantA = Math.Max(flybyTargetAlt + def.flyby.passHeight, floor + 2);
                    // Maximum altitude change per tick; at dt 0.1 a dive moves up to 1.4 and a
                    // screech up to 0.4.
                    double rate = (state == CreatureState.Dive ? 14.0 : 4.0) * dt;   // dive : screech
                    // Clamps the gap to plus or minus rate so altitude approaches wantA without
                    // overshooting.
                    alt += Math.Max(-rate, Math.Min(rate, wantA - alt));
                    if (alt < floor + 1.5) alt = floor + 1.5;
                    return;
                }
                if (state == CreatureState.Flee)
                {
                    double floor = Math.Max(groundAlt, body.ocean ? 0 : groundAlt);
                    // A fleeing flyby climbs at climbRate up to cruiseHeight above the floor, and
                    // never sits lower than 2 above it.
                    alt = Math.Min(alt + def.flyby.climbRate * dt, floor + cruiseHeight);
                    if (alt < floor + 2) alt = floor + 2;
                    return;
                }
            }

            if (state == CreatureState.Leap) { MoveLeap(dt); return; }

            // Ground and Flyer habitats snap straight to the target altitude; other habitats ease
            // toward it.
            double tgt = TargetAltitude();
            if (def.habitat == Habitat.Ground || def.habitat == Habitat.Flyer)
                alt = tgt;
            else
            {
                // Air creatures bob by up to 0.6, shrinking for big bodies: size 60 gives 3/6 =
                // 0.5 of that, while size 30 or less keeps the full 0.6. The lon term offsets the
                // phase between creatures.
                double bob = def.habitat == Habitat.Air ? Math.Sin(Time.time * 0.8 + lon * 50) * 0.6 * Math.Min(1, 3.0 / Math.Max(1, def.size * 0.1f)) : 0;
                // Eases a fraction of the remaining gap each tick, faster when provoked (2 per
                // second against 0.8).
                double wantA = alt + (tgt + bob - alt) * Math.Min(1, dt * (Provoked ? 2.0 : 0.8));
                // When maxClimbRate is set, the eased step is also clamped to maxClimbRate*dt in
                // either direction.
                if (def.maxClimbRate > 0)
                    wantA = alt + Math.Max((double)(-def.maxClimbRate * dt), Math.Min((double)(def.maxClimbRate * dt), wantA - alt));
                alt = wantA;
                if (def.habitat == Habitat.Air && alt < groundAlt + 1) alt = groundAlt + 1;
            }
        }

        /// <summary>
        /// Runs in LateUpdate after Move. It puts the transform at WorldPos, builds a forward
        /// vector from the heading in the local surface frame, tilts up toward the ground normal
        /// for ground-bound bodies, adds bank and pitch for flight and leaps, and smooths the
        /// result into the rotation.
        /// </summary>
        void Place()
        {
            transform.position = WorldPos;
            Vector3 pos, nor, er;
            Geo.Frame(body, lat, lon, out pos, out nor, out er);
            Vector3 fwd = nor * (float)Math.Cos(heading * (Math.PI / 180.0)) + er * (float)Math.Sin(heading * (Math.PI / 180.0));
            Vector3 up = pos;
            // Only creatures treated as standing on the ground take the terrain tilt; water
            // walkers over the sea, swimmers and sessile water or air creatures are excluded
            // below.
            bool ground = def.habitat == Habitat.Ground || (def.habitat == Habitat.Flyer && !airborne) || def.seafloor && !Provoked;
            if (def.walkOnWater && body.ocean && groundAlt < 0) ground = false;
            if (Swimming) ground = false;
            if (def.sessile && (def.habitat == Habitat.Water || def.habitat == Habitat.Air)) ground = false;
            // A zero normal, as left by ResetGround, fails the 0.5 test and keeps the radial up;
            // otherwise up is blended 60% toward the terrain normal.
            if (ground && groundNormal.sqrMagnitude > 0.5f) up = Vector3.Slerp(pos, groundNormal, 0.6f);
            // Flattening forward onto the up plane gives LookRotation an orthogonal pair.
            fwd = Vector3.ProjectOnPlane(fwd, up);
            Quaternion look = Quaternion.LookRotation(fwd, up);
            if (def.habitat == Habitat.Air || airborne || state == CreatureState.Leap)
            {
                float maxBank = def.dragon != null ? dragonBank : 30f;
                // Ridden bank is input.turn times 30 scaled by airspeed over cruise speed and
                // clamped to 25..55, so flying at cruise speed gives 30. Unridden bank is the
                // remaining heading error clamped to plus or minus maxBank.
                float bank = Ridden ? input.turn * (def.flight != null && airborne ? Mathf.Clamp(30f * Airspeed / Mathf.Max(1, def.flight.cruiseSpeed), 25f, 55f) : 30f) : Mathf.Clamp(Mathf.DeltaAngle((float)heading, (float)targetHeading), -maxBank, maxBank);
                // Body pitch follows the flight path; the bank is applied around the nose.
                float pitch = def.dragon != null && airborne
                    ? Mathf.Clamp(-Mathf.Atan2(vSpeed, Mathf.Max(8f, speed)) * Mathf.Rad2Deg, -55f, 55f)
                    : airborne && energyFlight ? Mathf.Clamp(-gamma, -70f, 70f) // follows the commanded slope, loops included
                    : airborne ? Mathf.Clamp(-vSpeed * 3f, -25f, 25f)
                    : state == CreatureState.Leap ? Mathf.Clamp(-Mathf.Atan2(vSpeed, Mathf.Max(1f, speed)) * Mathf.Rad2Deg, -60f, 60f)
                    : 0f;
                // Pitch about X and bank about the nose (negative Z) are applied after the look,
                // so they are relative to the body's own axes.
                look *= Quaternion.Euler(pitch, 0, -bank);
            }
            look = CorpseRotation(look);
            // The first placement snaps to the target rotation; after that the rotation moves 25%
            // of the way each frame, or 35% when ridden.
            transform.rotation = placed ? Quaternion.Slerp(transform.rotation, look, Ridden ? 0.35f : 0.25f) : look;
            placed = true;
        }

        void Update()
        {
            if (body == null || def == null) return;
            // No vessel: nothing to react to, so thinking would be waste.
            if (FlightGlobals.ActiveVessel == null) return;
            // dt is capped at 0.1 s so a long frame cannot teleport a creature or skip past
            // terrain checks.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            if (dt <= 0) return;
            UpdateLod(dt);
            // Fighting ticks every frame.
            if (UpdateCombat(dt)) return;
            // TickThisFrame may skip this frame and supplies the dt to use when it does not.
            if (!TickThisFrame(dt, out dt)) return;
            // Colony members are driven by their host.
            if (colonyHost != null && UpdateColonist(dt))
            { if (rig != null) rig.Animate(dt, speed, state, airborne, actionDuration); return; }
            if (def.colony != null) TickColony(dt);
            if (metamorphing) { UpdateMetamorph(dt); if (rig != null) rig.Animate(dt, speed, state, airborne, actionDuration); return; }
            if (def.metamorph != null) CheckMetamorph(dt);
            // eatenTimer at 0 or above counts as being eaten; the creature is animated standing
            // still and Alert.
            if (caughtBy != null || eatenTimer >= 0)
            { UpdateCaught(dt); if (rig != null) rig.Animate(dt, 0, CreatureState.Alert, false, 0); return; }
            // A lair dragon that is not ridden is driven by its own think and move pair, so Move
            // below is not used for it.
            if (def.dragon != null && lair != null && !Ridden) { ThinkDragon(dt); MoveDragon(dt); if (rig != null) rig.Animate(dt, speed, state, airborne, actionDuration); if (effects != null) effects.Tick(this); return; }
            if (InAction) UpdateAction(dt);
            else if (Ridden) Ride(dt);
            else
            {
                // Higher-priority interruptions first (chat, caravan), then normal AI
                if (ThinkConversation(dt)) { }
                else if (caravan != null) ThinkRoad(dt);
                else if (ThinkCapture(dt)) { }
                else if (zooPen != null) ThinkZoo(dt);
                else if (lair != null && !def.sessile) ThinkResident(dt);
                else if (def.flyby != null) ThinkFlyby(dt);
                else Think(dt);
            }
            // Move runs after the thinking step so this tick's targets take effect at once.
            Move(dt);
            if (zooPen != null) ZooConstrain(dt);
            if (def.grab != null || def.stomp != null) TickColossus(dt);
            // jump and attack are one-frame inputs, cleared after the frame has used them.
            input.jump = false; input.attack = false;
            if (rig != null) rig.Animate(dt, speed, state, airborne, actionDuration);
            if (effects != null) effects.Tick(this);
        }

        void LateUpdate()
        {
            if (body == null || def == null) return;
            if (lodHidden) return;   // parked: no transform work at all
            Place();
        }

        /// <summary>
        /// Zeroing the normal makes Place skip the terrain tilt until a later probe supplies a real
        /// normal.
        /// </summary>
        public void ResetGround(double g) { groundAlt = g; alt = g; groundNormal = Vector3.zero; }

        public Transform FindChildRecursive(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Includes inactive children and returns the first match in hierarchy order; duplicate
            // names beyond the first are ignored.
            foreach (Transform t in GetComponentsInChildren<Transform>(true)) if (t.name == name) return t;
            return null;
        }

        DragonInfo D { get { return def.dragon; } }

        /// <summary>A vessel disturbed the dragon or raided its hoard.</summary>
        public void DragonProvoke(Vessel v, bool fromHoard)
        {
            // Any provocation retargets the dragon and keeps it provoked for 600 s; when it is
            // awake nothing else happens here.
            if (v == null || def.dragon == null) return;
            dTarget = v; dLoseTimer = 0f;
            provoker = v; provokedTimer = 600f;
            if (dmode == DMode.Sleep)
            {
                // Only a hoard raid on a sleeping dragon that has not yet had its grace gets a
                // roll: with wakeChance 0.3 it stays asleep 70% of the time, and all provocation
                // is then cleared. A provocation not from the hoard always wakes a sleeper.
                if (fromHoard && !dWokeOnce)
                {
                    float chance = lair != null && lair.def.hoard != null ? lair.def.hoard.wakeChance : 0.5f;
                    if (rng.NextDouble() > chance)
                    {
                        dWokeOnce = true;   // the one gift: the next thief wakes it for certain
                        if (v == FlightGlobals.ActiveVessel)
                            ScreenMessages.PostScreenMessage("<color=#FFB060>The dragon stirs in its sleep... a great eye opens, then closes.</color>", 5f, ScreenMessageStyle.UPPER_LEFT);
                        provoker = null; provokedTimer = 0; dTarget = null;
                        return;
                    }
                }
                Wake(true);
            }
        }
        void DragonHurt(Vessel source) { if (source != null) DragonProvoke(source, false); }

        // ---- geometry ----

        void FindPerch()
        {
            // Runs once per dragon; later calls return at once because the perch is cached.
            if (dPerchKnown || lair == null) return;
            Transform p = lair.FindChild("perch");
            dLairAlt = lair.alt;
            if (p != null)
            {
                dPerchLat = body.GetLatitude((Vector3d)p.position);
                dPerchLon = body.GetLongitude((Vector3d)p.position);
                dPerchAlt = body.GetAltitude((Vector3d)p.position);
            }
            else { dPerchLat = lair.penLat; dPerchLon = lair.penLon; dPerchAlt = Geo.Terrain(body, dPerchLat, dPerchLon); }
            dPerchKnown = true;
        }


        /// <summary>
        /// Returns the highest floor the dragon will meet ahead, cached between refreshes.
        /// </summary>
        double FloorAhead(float dt)
        {
            // Two look-ahead samples, refreshed a few times a second.
            dTerrTimer -= dt;
            if (dTerrTimer <= 0)
            {
                // Refreshes every 0.25 s at LOD 0 or 1 and every 0.6 s otherwise.
                dTerrTimer = Lod <= 1 ? 0.25f : 0.6f;
                double max = double.MinValue;
                // Flight straight at the perch means flying up the massif to land on it.
                bool ridgeFlight = (dmode == DMode.ReturnPerch || dmode == DMode.FlyHome) && dApproachStage == 1;
                foreach (float lookAhead in new[] { 2.5f, 6f })
                {
                    // Samples are 2.5 and 6 seconds of travel ahead but at least 40 away, e.g.
                    // speed 30 samples at 75 and 180.
                    double la = lat, lo = lon, step = Math.Max(40.0, speed * lookAhead);
                    Geo.Offset(body, ref la, ref lo, Math.Cos(heading * (Math.PI / 180.0)) * step, Math.Sin(heading * (Math.PI / 180.0)) * step);
                    double f = Geo.Terrain(body, la, lo); if (body.ocean) f = Math.Max(f, 0);
                    if (!ridgeFlight) f = Math.Max(f, MassifTop(la, lo));
                    max = Math.Max(max, f);
                }
                // On the ridge stage of an approach the massif is left out of the floor, so it
                // does not block the dragon from descending onto it.
                dFloorAhead = Math.Max(max, ridgeFlight ? double.MinValue : MassifTop(lat, lon));
            }
            return dFloorAhead;
        }

        /// <summary>Height of the lair's massif at a given point, valley floor if not on it.</summary>
        double MassifTop(double la, double lo)
        {
            // double.MinValue means no massif here, which drops out of any Math.Max it is combined
            // with.
            if (lair == null || D.massifHeight <= 0) return double.MinValue;
            double du, dp; lair.Local(la, lo, out du, out dp);
            if (Math.Abs(du) > D.massifRadius || dp < -D.massifRadius || dp > D.massifFront + 10) return double.MinValue;
            // The front 45 units of the massif count as half height, e.g. with massifFront 100 the
            // band from dp 55 to 110 is half height.
            return dLairAlt + (dp > D.massifFront - 45 ? D.massifHeight * 0.5 : D.massifHeight);
        }

        bool TargetValid(Vessel v)
        {
            return v != null && v.loaded && v.mainBody == body && v.state != Vessel.State.DEAD && v.parts != null && v.parts.Count > 0;
        }

        Vessel ScanTerritory()
        {
            if (lair == null) return null;
            // Picks the loaded vessel nearest to the lair entrance within territory range; the
            // strict comparison keeps the first of equal distances.
            Vessel best = null; double bestDist = D.territory;
            foreach (Vessel v in FlightGlobals.VesselsLoaded)
            {
                if (v == null || v.mainBody != body || v.vesselType == VesselType.Debris || v.vesselType == VesselType.SpaceObject || v.vesselType == VesselType.Flag) continue;
                if (MountController.IsRiding(v)) continue;
                // Vessels flying higher above terrain than maxTargetHeight are ignored.
                if (v.heightFromTerrain > D.maxTargetHeight) continue;
                double d = lair.DistFromEntrance(v.latitude, v.longitude);
                if (d < bestDist) { bestDist = d; best = v; }
            }
            return best;
        }

        // ================================================================================
        //  STATE MACHINE
        // ================================================================================

        void ThinkDragon(float dt)
        {
            FindPerch();
            // The breath component is added lazily on the first think and reused afterwards.
            if (breath == null) { breath = gameObject.AddComponent<DragonBreath>(); breath.Init(this, D); }
            if (dBreathCd > 0) dBreathCd -= dt;
            if (dRoarCd > 0) dRoarCd -= dt;
            actionTimer += dt;
            dTimer -= dt;
            // A sleep schedule, when defined, decides night; otherwise daylight at the dragon's
            // position does.
            bool night = def.sleep != null ? IsSleepTime() : !Geo.IsDaylight(body, lat, lon);

            // Every StartRoutine branch sets a new dmode, so this runs only once.
            if (dmode == DMode.Start) StartRoutine(night);
            if (dBreathT > 0)
            {
                dBreathT -= dt;
                // When the breath runs out its cooldown starts; until then it keeps aiming at the
                // target.
                if (dBreathT <= 0) { breath.End(); dBreathCd = D.breathCooldown; }
                else breath.Aim(dTarget);
            }

            // ---- lair alarm: there is a trove to guard, not only a den ----
            dTick -= dt;
            // Territory is scanned every 0.5 s, only while awake with no target and not already
            // taking off, landing or fighting.
            if (dTick <= 0 && dmode != DMode.Sleep && dTarget == null)
            {
                dTick = 0.5f;
                if (dmode != DMode.Hunt && dmode != DMode.GroundFight && dmode != DMode.Takeoff
                    && dmode != DMode.LandPerch && dmode != DMode.LandMouth)
                {
                    Vessel intruder = ScanTerritory();
                    if (intruder != null) BeginHunt(intruder);
                }
            }
            switch (dmode)
            {
                case DMode.Sleep: ThinkSleep(dt, night); break;
                case DMode.Waking:
                    targetSpeed = 0; speed = 0;
                    // Waking ends when its roar finishes: a target inside the lair means a fight
                    // on the ground, otherwise the dragon walks out.
                    if (StateProgress >= 1)
                    { Enter(CreatureState.Alert, 0); dmode = (dTarget != null && lair.Inside(dTarget.latitude, dTarget.longitude)) ? DMode.GroundFight : DMode.WalkOut; }
                    break;
                case DMode.WalkOut:
                    // With a meal in view the walk out is a run
                    if (WalkToward(lair.entranceLat, lair.entranceLon, D.walkSpeed * (dTarget != null ? 2.2f : 1f), 8))
                    { targetHeading = BearingTo(lair.entranceLat, lair.entranceLon) + 180; Takeoff(DMode.Patrol); }
                    if (dTarget != null && TargetValid(dTarget) && lair.Inside(dTarget.latitude, dTarget.longitude)) dmode = DMode.GroundFight;
                    break;
                case DMode.Takeoff: UpdateTakeoff(dt); break;
                case DMode.Patrol: ThinkPatrol(dt, night); break;
                case DMode.ReturnPerch: ThinkApproach(dt, dPerchLat, dPerchLon, dPerchAlt, DMode.LandPerch); break;
                case DMode.FlyHome: ThinkApproach(dt, lair.entranceLat, lair.entranceLon, Geo.Terrain(body, lair.entranceLat, lair.entranceLon), DMode.LandMouth); break;
                case DMode.LandPerch:
                case DMode.LandMouth: UpdateLanding(dt); break;
                case DMode.Perched:
                    targetSpeed = 0; speed = 0;
                    // A target makes a perched dragon finish any roar and then take off to hunt.
                    if (dTarget != null) { if (state != CreatureState.Roar || StateProgress >= 1) Takeoff(DMode.Hunt); break; }
                    // Roar chance is 2% per tick, not per second, once fewer than 6 s of perch
                    // time remain.
                    if (state != CreatureState.Roar) state = dTimer < 6 && rng.NextDouble() < 0.02 ? CreatureState.Roar : CreatureState.Idle;
                    if (state == CreatureState.Roar && StateProgress >= 1) Enter(CreatureState.Idle, 0);
                    if (rng.NextDouble() < dt * 0.05) targetHeading = heading + Rand(-60, 60);
                    // Night sends it home, and an expired perch timer sends it back to patrol.
                    if (night || dTimer <= 0) { targetHeading = heading; Takeoff(night ? DMode.FlyHome : DMode.Patrol); }
                    break;
                case DMode.WalkIn:
                    if (WalkToward(lair.denLat, lair.denLon, D.walkSpeed, 6))
                    { targetHeading = BearingTo(lair.entranceLat, lair.entranceLon); if (Mathf.Abs(Mathf.DeltaAngle((float)heading, (float)targetHeading)) < 20) { dmode = DMode.Sleep; Enter(CreatureState.Sleep, 0); dWokeOnce = false; } else state = CreatureState.Idle; }
                    if (!night && dTarget == null) dmode = DMode.WalkOut;
                    break;
                case DMode.Hunt: ThinkHunt(dt, night); break;
                case DMode.GroundFight: ThinkGroundFight(dt, night); break;
            }

            // Flap animation override while airborne
            AnimOverride = null;
            // Breath overrides flight animation. Gliding uses dive when sinking faster than 18
            // above 1.3x cruise speed, flap when climbing, under 30, or more than 4 below target
            // speed, and glide otherwise.
            if (dBreathT > 0) AnimOverride = airborne ? D.airBreathAnim : D.breathAnim;
            else if (airborne && state == CreatureState.Glide)
            {
                if (vSpeed < -18f && speed > D.cruiseSpeed * 1.3f) AnimOverride = D.diveAnim;
                else if (vSpeed > 2.5f || speed < targetSpeed - 4f || speed < 30f) AnimOverride = D.flapAnim;
                else AnimOverride = D.glideAnim;
            }
        }

        void StartRoutine(bool night)
        {
            if (night)
            {
                lat = lair.denLat; lon = lair.denLon;
                // At night the dragon starts asleep in the den, on ground found by a cast from 15
                // above the terrain.
                ResetGround(Geo.GroundAltitude(body, lat, lon, Geo.Terrain(body, lat, lon) + 15, out groundNormal, 30));
                heading = BearingTo(lair.entranceLat, lair.entranceLon);
                airborne = false; dmode = DMode.Sleep; Enter(CreatureState.Sleep, 0);
            }
            else if (rng.NextDouble() < 0.5) DragonSnapToPerch();
            else
            {
                // By day it starts perched or patrolling with even odds; patrol places it on the
                // circle at a random angle, flying along the tangent in its current orbit
                // direction.
                dPatrolAng = rng.NextDouble() * 360; double pla = lair.entranceLat, plo = lair.entranceLon;
                Geo.Offset(body, ref pla, ref plo, Math.Cos(dPatrolAng * (Math.PI / 180.0)) * D.patrolRadius, Math.Sin(dPatrolAng * (Math.PI / 180.0)) * D.patrolRadius);
                lat = pla; lon = plo; airborne = true; speed = D.cruiseSpeed; vSpeed = 0;
                alt = Math.Max(Geo.Terrain(body, pla, plo), dLairAlt) + D.patrolHeight;
                heading = (dPatrolAng + 90 * dPatrolDir + 360) % 360; dmode = DMode.Patrol;
                Enter(CreatureState.Glide, 0); dTimer = Rand(D.patrolMin, D.patrolMax);
            }
        }

        void DragonSnapToPerch()
        {
            lat = dPerchLat; lon = dPerchLon; alt = dPerchAlt; groundAlt = dPerchAlt; airborne = false;
            speed = 0; vSpeed = 0; heading = lair.heading;
            dmode = DMode.Perched; Enter(CreatureState.Idle, 0);
            dTimer = Rand(D.perchMin, D.perchMax);
        }

        void RoarMessage()
        {
            if (FlightGlobals.ActiveVessel != null && IsNear(6000))
                ScreenMessages.PostScreenMessage("<color=#FF9050>" + (string.IsNullOrEmpty(D.roarMessage) ? "A roar rolls down from the mountain." : D.roarMessage) + "</color>", 4f, ScreenMessageStyle.UPPER_LEFT);
        }

        void Wake(bool angry)
        {
            // The waking roar lasts 3.5 s and blocks another roar for 25 s.
            dmode = DMode.Waking; Enter(CreatureState.Roar, 3.5f); dRoarCd = 25;
            ScareWildlife(800);
            if (angry && FlightGlobals.ActiveVessel != null && IsNear(3000))
                ScreenMessages.PostScreenMessage("<color=#FF6040>" + (string.IsNullOrEmpty(D.wakeMessage) ? "The dragon wakes - and it knows what you have taken." : D.wakeMessage) + "</color>", 6f, ScreenMessageStyle.UPPER_LEFT);
        }

        void ThinkSleep(float dt, bool night)
        {
            targetSpeed = 0; speed = 0; state = CreatureState.Sleep;
            // Within wakeDistance the wake chance is a rate, wakeChance*dt per tick, so it does
            // not depend on frame rate.
            double td; if (NearestThreat(out td, out _) && td < D.wakeDistance && rng.NextDouble() < D.wakeChance * dt)
            { dTarget = threatVessel; Wake(true); return; }
            // Daylight sends a sleeper out without any threat.
            if (!night) { dmode = DMode.WalkOut; Enter(CreatureState.Wander, 0); }
        }

        /// <summary>
        /// Returns true once within arrive distance. Speed drops to 60% inside three times that
        /// distance, e.g. arrive 8 slows down from 24.
        /// </summary>
        bool WalkToward(double la, double lo, float spd, double arrive)
        {
            airborne = false;
            double d = DistTo(la, lo);
            if (d <= arrive) { targetSpeed = 0; return true; }
            targetHeading = BearingTo(la, lo);
            targetSpeed = d < arrive * 3 ? spd * 0.6f : spd;
            // Run is used when the requested speed is over 1.5x walk speed, as in the 2.2x walk
            // out toward a target.
            if (state != CreatureState.Wander && state != CreatureState.Flee) Enter(spd > D.walkSpeed * 1.5f ? CreatureState.Run : CreatureState.Walk, 0);
            return false;
        }

        void Takeoff(DMode then)
        {
            dmode = DMode.Takeoff; dNext = then;
            Enter(CreatureState.Takeoff, D.takeoffTime);
        }
        void UpdateTakeoff(float dt)
        {
            float p = StateProgress;
            // Lift-off happens at 32% of the takeoff with a 0.6x climb rate and at least speed 10.
            if (p > 0.32f && !airborne) { airborne = true; vSpeed = D.climbRate * 0.6f; speed = Mathf.Max(speed, 10); }
            targetSpeed = airborne ? D.cruiseSpeed * 0.6f : 0;
            // The wanted height is moved to 60 above the current altitude every tick, so it keeps
            // climbing through the takeoff.
            dWantAlt = alt + 60;
            // A target seen during takeoff overrides the planned mode; a patrol gets a fresh timer
            // and starts from its current angle around the entrance.
            if (p >= 1) { Enter(CreatureState.Glide, 0); dmode = dTarget != null ? DMode.Hunt : dNext; if (dmode == DMode.Patrol) { dTimer = Rand(D.patrolMin, D.patrolMax); dPatrolAng = BearingFrom(lair.entranceLat, lair.entranceLon); } }
        }

        double BearingFrom(double la, double lo)
        {
            // Bearing from the given point to the dragon, the reverse of BearingTo.
            return Geo.Bearing(body, la, lo, lat, lon);
        }

        void ThinkPatrol(float dt, bool night)
        {
            state = CreatureState.Glide;
            double dEnt = DistTo(lair.entranceLat, lair.entranceLon);
            double br = BearingFrom(lair.entranceLat, lair.entranceLon);
            // Orbit at lair radius: steer to hold distance AND drift tangentially
            double orb = D.patrolRadius * (1 + 0.25 * Math.Sin(Time.time * 0.013 + lat));
            double tang = br + 90 * dPatrolDir;
            // The radial correction is the distance error over the radius times 120, clamped to 70
            // degrees. With orb 1000 and distance 1200 it adds 24 degrees toward the inside;
            // multiplying by dPatrolDir keeps it inward in either orbit direction.
            double radial = Mathf.Clamp((float)((dEnt - orb) / orb) * 120f, -70f, 70f) * dPatrolDir;
            targetHeading = tang + radial;
            targetSpeed = D.cruiseSpeed * (0.9f + 0.2f * Mathf.PerlinNoise(Time.time * 0.02f, 1.3f));
            dWantAlt = Math.Max(dLairAlt, Geo.Terrain(body, lat, lon)) + D.patrolHeight * (0.85 + 0.3 * Mathf.PerlinNoise(Time.time * 0.01f, 7.7f));
            // At 0.004 per second the orbit direction flips rarely.
            if (rng.NextDouble() < dt * 0.004) dPatrolDir = -dPatrolDir;   // occasionally reverse orbit
            if (night || dTimer <= 0)
            {
                // Approach stage 0 restarts the approach that ThinkApproach runs.
                dmode = night ? DMode.FlyHome : DMode.ReturnPerch; dApproachStage = 0;
            }
        }
    }
}
