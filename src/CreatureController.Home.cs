using System;
using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    public partial class CreatureController
    {
        static readonly Dictionary<Guid, KeyValuePair<float, bool>> lightCache = new Dictionary<Guid, KeyValuePair<float, bool>>();
        static readonly HashSet<Guid> aggroAnnounced = new HashSet<Guid>();

        /// <summary>The village attitude: react to people near the animal.
        /// A greeter goes to meet someone, others may stop and watch or just
        /// glance. Returns true when this overrides the normal movement.</summary>
        bool VillagerReact(float dt, bool threat, double tDist, double tBearing)
        {
            greetCooldown -= dt;
            glanceCooldown -= dt;
            if (blockedTimer > 0f) blockedTimer -= dt;
            // Without a threat v is null, so nothing below treats anyone as present.
            Vessel v = threat ? threatVessel : null;
            // Anyone on foot or on the ground counts, not just inside the radius.
            bool near = v != null && (v.isEVA || v.Landed || v.Splashed) && tDist < Math.Max(def.alertDistance, 30f) * 1.5;
            // Someone stepping right up to it, other than the one it greets,
            // makes it step back briefly.
            if (near && tDist < 1.8 && v != greetTarget && !Stationed) personalTimer = 0.8f;
            // The timer only runs down while someone is present. It is renewed every tick the
            // visitor stays within 1.8 m.
            if (personalTimer > 0f && v != null)
            {
                personalTimer -= dt;
                state = CreatureState.Wander;
                targetHeading = tBearing + 180;
                targetSpeed = def.speed * 0.7f;
                return true;
            }
            // Already greeting someone for a while.
            if (greetTarget != null)
            {
                // Ends when the threat is now someone else, has moved out of range, or is on
                // another body.
                bool gone = greetTarget != v || !near || greetTarget.mainBody != body;
                if (gone || greetTimer <= 0f)
                {
                    EndGreeting();
                    return false;
                }
                // Walk up to a small distance, then stop and face them.
                double minD = EagerGreeter ? 3.2 : 4.5 + (XenoHash.Hash(name) % 3) * 0.7;
                // Past homeRadius + 30 m it stops where it is, and the greeting then times out
                // instead of drawing it further from home.
                bool leash = homeRadius > 0f && DistTo(homeLat, homeLon) > homeRadius + 30f;
                targetHeading = tBearing;
                if (tDist > minD && !leash && blockedTimer <= 0)
                {
                    state = CreatureState.Approach;
                    targetSpeed = tDist > 15 ? def.speed : def.speed * 0.6f;
                    SteerApart(0.9f);
                }
                else
                {
                    state = CreatureState.Alert;
                    targetSpeed = 0f;
                    // The greeting time only runs down while standing, so the walk up does not use
                    // it up.
                    greetTimer -= dt;
                }
                return true;
            }
            if (near)
            {
                bool stop = !Stationed && greetCooldown <= 0f && tDist < def.alertDistance
                    && (EagerGreeter || (Greeters(v, this) < 2 && rng.NextDouble() < dt * 0.12));
                if (stop)
                {
                    greetTarget = v;
                    greetTimer = EagerGreeter ? Rand(25f, 45f) : Rand(10f, 22f);
                    // No state is set here. The greetTarget branch takes over from the next tick.
                    return true;
                }
                // A merchant glances from closer, a warden from further away.
                float glanceRange = Is("merchant") ? 12f : (Is("warden") ? 18f : 14f);
                if (tDist < glanceRange && glanceCooldown <= 0 && glanceTimer <= 0)
                {
                    glanceTimer = Stationed ? Rand(4f, 8f) : Rand(1.5f, 3.5f);
                    glanceCooldown = Stationed ? Rand(6f, 12f) : Rand(25f, 50f);
                }
            }
            // The glance timer runs down even with nobody present, but it only holds the animal
            // while someone is.
            if (glanceTimer > 0)
            {
                glanceTimer -= dt;
                if (v != null)
                {
                    state = CreatureState.Alert;
                    targetHeading = tBearing;
                    targetSpeed = 0f;
                    return true;
                }
            }
            return false;
        }

        void EndGreeting()
        {
            greetTarget = null;
            greetCooldown = EagerGreeter ? Rand(60f, 120f) : Rand(120f, 300f);
            Enter(CreatureState.Wander, 0);
            stateTimer = Rand(4f, 8f);
            if (homeRadius > 0f) targetHeading = Geo.Bearing(body, lat, lon, homeLat, homeLon) + Rand(-20f, 20f);
        }

        void VillagerDay(float dt)
        {
            // Reaction states left over from other modes are cleared, so the day routine does not
            // keep chasing or fleeing.
            if (state == CreatureState.Alert || state == CreatureState.Approach || state == CreatureState.Flee || state == CreatureState.Follow)
            {
                state = CreatureState.Idle;
                stateTimer = Rand(1f, 3f);
            }
            if (stateTimer <= 0f)
            {
                if (def.sleep != null && IsSleepTime())
                {
                    Enter(CreatureState.Sleep, 0);
                    // The large timer keeps it asleep until something else changes the state.
                    stateTimer = 9999f;
                    return;
                }
                bool rest = rng.NextDouble() < (Stationed ? 0.8 : 0.5);
                state = rest ? CreatureState.Idle : CreatureState.Wander;
                stateTimer = rest ? Rand(6f, 18f) : Rand(3f, 8f);
                if (homeRadius > 0f)
                {
                    // Choose a spot near home (biased towards it) and walk to it.
                    double la = homeLat, lo = homeLon;
                    // The square root spreads picks evenly over the disc's area instead of
                    // bunching them at its centre. They stay within 0.8 of the radius, e.g. within
                    // 16 m for homeRadius 20.
                    float r = homeRadius * 0.8f * Mathf.Sqrt((float)rng.NextDouble());
                    float a = Rand(0f, (float)(2 * Math.PI));
                    Geo.Offset(body, ref la, ref lo, Math.Cos(a) * r, Math.Sin(a) * r);
                    targetHeading = Geo.Bearing(body, lat, lon, la, lo);
                }
                else targetHeading = heading + Rand(-70f, 70f);
            }
            // This overrides the random pick and heads straight home.
            if (TooFarFromHome())
            {
                state = CreatureState.Wander;
                targetHeading = Geo.Bearing(body, lat, lon, homeLat, homeLon);
            }
            // A stationed one that has drifted from its spot walks back to it.
            if (Stationed && homeRadius > 0f && state == CreatureState.Idle && DistTo(homeLat, homeLon) > 1.2)
            {
                state = CreatureState.Wander;
                targetHeading = Geo.Bearing(body, lat, lon, homeLat, homeLon);
                // The short timer makes it reconsider soon after setting off.
                stateTimer = 1.5f;
            }
            targetSpeed = state == CreatureState.Idle ? 0f : def.speed * 0.6f;
            // This runs after the speed is set because, for an idle animal, SteerApart replaces
            // state, heading and speed.
            if (!SteerApart(state == CreatureState.Idle ? 0.75f : 0.9f) && state == CreatureState.Idle) targetSpeed = 0f;
        }

        /// <summary>Pushes an animal away from other nearby animals on the same
        /// body, each weighted by the inverse square of its distance, so they
        /// settle a little apart instead of on top of one another. A resting
        /// one gets up and moves off; a moving one bends its heading away.
        /// False when nothing is close enough to matter.</summary>
        bool SteerApart(float minGap)
        {
            var sp = XenoSpawner.Instance;
            if (sp == null) return false;
            double rx = 0, rz = 0;
            foreach (var o in sp.Creatures)
            {
                if (o == null || o == this || o.body != body || o.def.sessile) continue;
                double dx, dz;
                Geo.Delta(body, o.lat, o.lon, lat, lon, out dx, out dz);
                double d2 = dx * dx + dz * dz;
                // Only neighbours within twice the gap count.
                if (d2 > minGap * minGap * 4f || d2 < 1e-6) continue;
                // Weighting by 1/d² leaves each neighbour a push of length 1/d, e.g. 2 at 0.5 m
                // and about 0.56 at 1.8 m.
                double w = 1.0 / d2;
                rx += dx * w;
                rz += dz * w;
            }
            // Every neighbour counted pushes by at least 1/(2·minGap), so this only triggers when
            // the pushes cancel out.
            if (rx * rx + rz * rz < 1e-4) return false;
            double away = Math.Atan2(rz, rx) * (180.0 / Math.PI);
            if (state == CreatureState.Idle)
            {
                // Resting on top of another: get up and pick a quieter spot.
                state = CreatureState.Wander;
                targetHeading = away;
                targetSpeed = def.speed * 0.5f;
                // Capping the timer makes it decide again soon after stepping clear.
                stateTimer = Mathf.Min(stateTimer, 1.2f);
                return true;
            }
            // For a single neighbour at distance d the strength is minGap/(2d), so at d = minGap
            // the heading turns a quarter of the way toward "away", and at minGap/2 or closer it
            // turns half.
            float f = Mathf.Clamp01((float)Math.Sqrt(rx * rx + rz * rz) * minGap * 0.5f);
            targetHeading += Mathf.DeltaAngle((float)targetHeading, (float)away) * 0.5f * f;
            return true;
        }

        /// <summary>Raised when this animal has caught and started eating its prey.</summary>
        public event Action<CreatureController> ZooAteFeeder;

        public bool ZooDead { get { return health != null && health.Dead; } }

        /// <summary>Chasing, eating, or caught itself.</summary>
        public bool ZooBusy { get { return zooChase != null || zooEatTimer > 0 || caughtBy != null; } }

        /// <summary>Chase a penmate down and eat it once caught.</summary>
        public void ZooChase(CreatureController prey, float timeout)
        {
            if (prey == null) return;
            zooChase = prey;
            zooChaseTimer = timeout;
            zooStalkTimer = 0;
            prey.zooFleeFrom = this;
            if (state == CreatureState.Sleep) Enter(CreatureState.Alert, 0); // woken by the commotion
        }

        /// <summary>Go to the fence toward a position and pace there facing it
        /// for a while. Busy ones ignore it.</summary>
        public void ZooStalk(double la, double lo, float seconds)
        {
            if (ZooBusy || zooPen == null) return;
            zooPen.FencePointToward(this, la, lo, out zooStalkLat, out zooStalkLon);
            zooStalkTimer = seconds;
            zooAlarmBearing = Geo.Bearing(body, lat, lon, la, lo);
            if (state == CreatureState.Sleep) Enter(CreatureState.Alert, 0);
        }

        /// <summary>Scared by something: it stops and watches, or bolts away
        /// from it.</summary>
        public void ZooAlarm(double bearingToThreat, float seconds, bool bolt)
        {
            // A sleeping animal ignores seven alarms in ten.
            if (ZooBusy || (state == CreatureState.Sleep && rng.NextDouble() < 0.7)) return;
            zooAlarmBearing = bearingToThreat;
            zooAlarmTimer = seconds;
            if (bolt)
            {
                Enter(CreatureState.Flee, 0);
                stateTimer = Rand(2f, 4f);
                targetHeading = bearingToThreat + 180 + Rand(-30f, 30f);
            }
            else { state = CreatureState.Alert; targetSpeed = 0; }
        }

        /// <summary>The pen's own behaviours, ahead of the normal thinking.</summary>
        void ThinkZoo(float dt)
        {
            if (zooEatTimer > 0)
            {
                zooEatTimer -= dt;
                targetSpeed = 0f;
                state = CreatureState.Alert;
                if (zooEatTimer <= 0)
                {
                    stateTimer = Rand(6f, 12f);
                    state = CreatureState.Idle;
                }
                return;
            }
            if (zooChase != null || zooChaseTimer > 0)
            {
                // When this returns false the prey is gone, and the later behaviours get this
                // tick.
                if (ThinkZooChase(dt)) return;
            }
            if (zooFleeFrom != null)
            {
                if (zooFleeFrom == null || zooFleeFrom.ZooDead) zooFleeFrom = null;
                else
                {
                    double d = (zooFleeFrom.WorldPos - WorldPos).magnitude;
                    double away = Geo.Bearing(body, zooFleeFrom.lat, zooFleeFrom.lon, lat, lon);
                    // Out of range it stops and faces its chaser instead.
                    if (d < Math.Max(25, def.fleeDistance))
                    {
                        state = CreatureState.Flee;
                        targetSpeed = def.fleeSpeed;
                        // Adding the instance ID puts each animal's weave out of step with the
                        // others'.
                        targetHeading = away + Math.Sin(Time.time * 0.7 + GetInstanceID()) * 35; // weaving, not a straight line
                    }
                    else
                    {
                        state = CreatureState.Alert;
                        targetSpeed = 0;
                        targetHeading = away + 180;
                    }
                    return;
                }
            }
            if (zooStalkTimer > 0)
            {
                zooStalkTimer -= dt;
                // Walk to the fence point, then pace there swinging to and fro
                // around the bearing, standing still for the last seconds.
                if (WalkTo(zooStalkLat, zooStalkLon, def.speed * 0.55f, 1.5 + def.size * 0.3))
                {
                    targetHeading = zooAlarmBearing + Math.Sin(Time.time * 0.5) * 70;
                    targetSpeed = def.speed * 0.3f;
                    state = CreatureState.Wander;
                    if (zooStalkTimer < 2) { targetSpeed = 0; state = CreatureState.Alert; targetHeading = zooAlarmBearing; }
                }
                return;
            }
            if (zooAlarmTimer > 0)
            {
                zooAlarmTimer -= dt;
                // A bolt started by ZooAlarm runs on its own stateTimer here.
                if (state == CreatureState.Flee && stateTimer > 0)
                {
                    stateTimer -= dt;
                    targetSpeed = def.fleeSpeed;
                    return;
                }
                state = CreatureState.Alert;
                targetSpeed = 0f;
                targetHeading = zooAlarmBearing;
                return;
            }
            // Otherwise a curious animal now and then walks up to the fence
            // toward a nearby visitor and watches them for a while.
            zooThinkTimer -= dt;
            if (zooThinkTimer <= 0)
            {
                zooThinkTimer = Rand(3f, 7f);
                // Not while airborne, and not for sessile ones.
                if (def.temperament == Temperament.Curious && !airborne && !def.sessile)
                {
                    Vessel who = NearestVisitor(35.0);
                    // Checked every 3 to 7 s, with a 0.6 chance each time.
                    if (who != null && rng.NextDouble() < 0.6)
                    {
                        zooPen.FencePointToward(this, who.latitude, who.longitude, out zooStalkLat, out zooStalkLon);
                        zooGlassTimer = Rand(8f, 16f);
                        zooAlarmBearing = Geo.Bearing(body, lat, lon, who.latitude, who.longitude);
                    }
                }
            }
            if (zooGlassTimer > 0)
            {
                zooGlassTimer -= dt;
                if (WalkTo(zooStalkLat, zooStalkLon, def.speed * 0.7f, 1.0 + def.size * 0.3))
                {
                    targetSpeed = 0f;
                    state = CreatureState.Idle;
                    targetHeading = zooAlarmBearing;
                }
                return; // standing there watching
            }
            Think(dt);
        }

        /// <summary>One tick of a staged hunt: close in, then catch and eat;
        /// false once there is nothing left to chase.</summary>
        bool ThinkZooChase(float dt)
        {
            var prey = zooChase;
            zooChaseTimer -= dt;
            if (prey == null || prey.ZooDead) { zooChase = null; zooChaseTimer = 0; return false; }
            // Another predator has it. The chase timer is left to run out on its own.
            if (prey.caughtBy != null && prey.caughtBy != this) { zooChase = null; return false; }
            double d = (prey.WorldPos - WorldPos).magnitude;
            // The configured reach, else one from the sizes of the two of them.
            float reach = def.hunt != null && def.hunt.reach > 0 ? def.hunt.reach : Mathf.Max(1.4f, def.size * 0.4f + prey.def.size * 0.3f);
            targetHeading = Geo.Bearing(body, lat, lon, prey.lat, prey.lon);
            // Once zooChaseTimer runs out the catch happens at any distance, so a staged hunt ends
            // in a meal unless the prey dies or another predator holds it.
            if (d > reach && zooChaseTimer > 0)
            {
                // It runs when within max(18, 6 × size) m or in the last 40 s, and otherwise
                // creeps at half walking speed.
                bool run = d < Math.Max(18, def.size * 6) || zooChaseTimer < 40;
                state = run ? CreatureState.Run : CreatureState.Wander;
                targetSpeed = run ? def.fleeSpeed * 1.05f : def.speed * 0.5f;
                // An attack starts from within 2.2 × reach, before contact.
                if (run && def.attack != null && attackCooldown <= 0 && d < reach * 2.2) StartAttack();
                return true;
            }
            float eat = def.hunt != null ? def.hunt.eatTime : 6f;
            // The prey is released from fleeing before being caught, so it does not keep running
            // while being eaten.
            prey.zooFleeFrom = null;
            prey.Caught(this, eat);
            zooEatTimer = eat;
            zooChase = null;
            zooChaseTimer = 0;
            targetSpeed = 0f;
            state = CreatureState.Alert;
            if (def.attack != null && attackCooldown <= 0) StartAttack();
            if (ZooAteFeeder != null) ZooAteFeeder(this);
            return true;
        }

        Vessel NearestVisitor(double range)
        {
            Vessel best = null;
            double bd = range;
            Vector3d my = WorldPos;
            foreach (Vessel v in FlightGlobals.VesselsLoaded)
            {
                if (v == null || !v.isEVA || v.mainBody != body) continue;
                double d = (v.GetWorldPos3D() - my).magnitude;
                if (d < bd) { bd = d; best = v; }
            }
            return best;
        }

        /// <summary>Keep the animal inside its pen, under the pen's ceiling,
        /// and within the water band if it is aquatic.</summary>
        void ZooConstrain(float dt)
        {
            ZooPen pen = zooPen;
            if (pen == null || pen.site == null) return;
            double lx, ly, lz;
            pen.site.ToLocal(lat, lon, alt, out lx, out ly, out lz);
            float margin = pen.Margin(def);
            double tx = lx, tz = lz;
            if (pen.ClampLocal(ref tx, ref tz, margin))
            {
                double nla, nlo;
                pen.site.FromLocal(tx, tz, out nla, out nlo);
                lat = nla; lon = nlo;
                // When clamped to the fence, a calm animal turns back toward the centre. A fleeing
                // one swings 110° off its heading and runs along the fence.
                if (zooFleeFrom == null) targetHeading = Geo.Bearing(body, lat, lon, pen.centerLat, pen.centerLon) + Rand(-40f, 40f);
                else targetHeading = heading + 110 + Rand(-30f, 30f);
                if (!airborne) speed *= 0.6f;
            }
            // This uses the clamped point, so the ceiling is read inside the pen.
            double fx2 = tx - pen.cx, fz2 = tz - pen.cz;   // fence relative, for the shapes
            double ya = alt - pen.site.alt;
            double ceil;
            bool any = pen.hasCeiling;
            if (any)
            {
                ceil = pen.CeilingAt(fx2, fz2);
                // The body is kept max(0.3, 0.45 × size) below the ceiling, e.g. 0.9 m for size 2.
                double apex = ceil - Math.Max(0.3, def.size * 0.45);
                if (ya > apex)
                {
                    alt = pen.site.alt + apex;
                    // Only upward motion is cancelled, so it can still sink.
                    if (vSpeed > 0) vSpeed = 0;
                    if (airborne && glideTimer > 4) glideTimer = 4;
                }
            }
            if (pen.water && ZooDefs.Aquatic(def))
            {
                // Water-habitat ones float with their waterline (or 0.15 × size) under the top.
                // Others stay max(0.25, 0.4 × size) below it.
                double ySurf = pen.waterTop - (def.habitat == Habitat.Water
                    ? (def.waterline > 0 ? def.waterline : def.size * 0.15)
                    : Math.Max(0.25, def.size * 0.4));
                double yMin = pen.waterBottom + Math.Max(0.2, def.size * 0.4);
                if (def.habitat == Habitat.Water)
                {
                    alt = pen.site.alt + ySurf;
                    return;
                }
                // In water too shallow for the band, it collapses onto the lower limit.
                if (ySurf < yMin) ySurf = yMin;
                if (pen.tank)
                {
                    zooSwimTimer -= dt;
                    // NaN means no depth has been picked yet.
                    if (double.IsNaN(zooSwimY) || zooSwimTimer <= 0)
                    {
                        zooSwimTimer = Rand(4f, 11f);
                        zooSwimY = def.seafloor ? yMin : yMin + (ySurf - yMin) * rng.NextDouble();
                    }
                    // Start from where it is, unless that is well outside the
                    // water band, then from the middle of it.
                    double cur = ya;
                    if (cur < yMin - 2.0 || cur > ySurf + 2.0) cur = (ySurf + yMin) * 0.5;
                    // Depth changes by at most 0.5 m/s, e.g. 0.01 m per tick at dt 0.02.
                    double want = MoveTowardsD(cur, zooSwimY, 0.5 * dt);
                    alt = pen.site.alt + want;
                }
                else if (ya > ySurf) alt = pen.site.alt + ySurf;
                else if (ya < yMin) alt = pen.site.alt + yMin;
            }
        }

        static double MoveTowardsD(double from, double to, double maxDelta)
        {
            // This never overshoots the target. maxDelta is expected to be non-negative.
            return Math.Abs(to - from) <= maxDelta ? to : from + Math.Sign(to - from) * maxDelta;
        }

        /// <summary>Stand still facing a bearing for a while, for a conversation.</summary>
        public void HoldForConversation(double bearing, float seconds)
        {
            convoHold = seconds;
            convoBearing = bearing;
        }

        /// <summary>Holds it facing the conversation; false if it is not
        /// holding for one.</summary>
        bool ThinkConversation(float dt)
        {
            if (convoHold <= 0 || airborne || def.sessile) return false;
            convoHold -= dt;
            // Passive states become Alert. A fleeing or running one keeps its state and is not
            // held, though the hold still counts down.
            if (state == CreatureState.Sleep || state == CreatureState.Wander
                || state == CreatureState.Follow || state == CreatureState.Approach
                || state == CreatureState.Idle) state = CreatureState.Alert;
            if (state != CreatureState.Alert) return false;
            targetHeading = convoBearing;
            targetSpeed = 0f;
            return true;
        }

        /// <summary>Follows a caravan's road: the leader keeps to the caravan's
        /// schedule, the others keep their gap behind the one ahead.</summary>
        void ThinkRoad(float dt)
        {
            RoadDef road = caravan.road;
            if (state == CreatureState.Sleep) Enter(CreatureState.Idle, 0);
            roadTimer -= dt;
            if (roadTimer <= 0f)
            {
                roadTimer = 0.4f;
                // Find the nearest point of the road within 12 m either way.
                double bestS = roadS, bestD2 = double.MaxValue;
                // 17 samples 1.5 m apart, from 12 m behind to 12 m ahead of the last position.
                for (double s = roadS - 12; s <= roadS + 12; s += 1.5)
                {
                    double pla, plo;
                    road.PointAt(s, out pla, out plo);
                    double dx, dz;
                    Geo.Delta(body, lat, lon, pla, plo, out dx, out dz);
                    double d2 = dx * dx + dz * dz;
                    if (d2 < bestD2) { bestD2 = d2; bestS = s; }
                }
                // The result is kept within the road's ends.
                roadS = Math.Max(0, Math.Min(road.length, bestS));
            }
            float want;
            if (caravanLeader == null)
            {
                want = caravan.def.speed;
                double schedS;
                int leg;
                if (caravan.Where(Planetarium.GetUniversalTime(), out schedS, out leg))
                {
                    // Hurry when behind the schedule, wait when ahead of it.
                    double behind = (schedS - roadS) * roadDir;
                    if (behind > 10) want *= 1.35f;
                    else if (behind < -10) want = 0f;
                }
            }
            else
            {
                if (caravanLeader.caravan == null)
                {
                    // The leader has left its caravan, so this one leaves too.
                    caravan = null;
                    return;
                }
                // This is the distance still short of its slot caravanGap behind the leader. Over
                // 2 m it catches up, and within 0.4 m it stops.
                double gap = (caravanLeader.roadS - roadDir * caravanGap - roadS) * roadDir;
                float pace = Mathf.Max(caravan.def.speed, caravanLeader.speed);
                want = gap > 2 ? pace * 1.25f : (gap < 0.4 ? 0f : pace);
            }
            double la, lo;
            // Steering at a point 5 m ahead on the road keeps it on the line through bends.
            road.PointAt(roadS + roadDir * 5.0, out la, out lo);
            double bearing = Geo.Bearing(body, lat, lon, la, lo);
            if (want < 0.05f)
            {
                if (state != CreatureState.Idle) Enter(CreatureState.Idle, 0);
                targetSpeed = 0f;
                targetHeading = bearing;
                return;
            }
            if (state != CreatureState.Wander) state = CreatureState.Wander;
            targetHeading = bearing;
            targetSpeed = want;
        }

        enum ColonyMode { Perch, Sortie, Return, Prey, Caught }

        enum DMode { Start, Sleep, Waking, WalkOut, Takeoff, Patrol, ReturnPerch, LandPerch, Perched, FlyHome, LandMouth, WalkIn, Hunt, GroundFight }
    }
}
