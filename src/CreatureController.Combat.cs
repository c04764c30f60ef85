using System;
using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    // A creature's runtime brain: owns its position, drives the rig, keeps it on the ground.
    public partial class CreatureController : MonoBehaviour
    {
        // Whether the active vessel is within m metres of the creature.
        public bool IsNear(float m)
        {
            Vessel a = FlightGlobals.ActiveVessel;
            return a != null && (a.GetWorldPos3D() - WorldPos).magnitude < m;
        }

        // ---- combat ----

        // Adds the health component when the creature can be hurt, and starts the spore cooldown.
        void InitCombat()
        {
            if (def.health != null) { health = gameObject.AddComponent<CreatureHealth>(); health.Init(this); }
            // Between 1 s and one full cooldown. With no spores the cooldown stays 0 and is never
            // read.
            sporeCooldown = def.spores != null ? Rand(1f, def.spores.cooldown) : 0f;        // so it doesn't spit the moment it appears
        }

        // Called when something has damaged it.
        public void OnHurt(Vessel source)
        {
            // A lair dragon is handled by its own routine, unless it is ridden.
            if (def.dragon != null && lair != null && !Ridden) { DragonHurt(source); return; }
            if (Ridden || lair != null) return;     // a mounted one is the rider's problem; a lairer fights to its chamber's rules
            if (def.attack != null)
            {
                if (source != null) { Provoke(source, def.aggro != null ? def.aggro.aggroTime : 30f); CallPack(source); }
            }
            else
            {
                // an animal without an attack bolts away from where the hit came from
                if (source != null) Startle(Geo.Bearing(body, source.latitude, source.longitude, lat, lon));
            }
        }

        // Pack-mates of the same kind within the call radius turn on the target.
        void CallPack(Vessel target)
        {
            float r = def.aggro != null ? def.aggro.callRadius : 60f;
            XenoSpawner sp = XenoSpawner.Instance;
            if (sp == null) return;
            Vector3d p = WorldPos;
            foreach (CreatureController o in sp.Creatures)
            {
                // Only the same def counts as kin, and creatures already provoked or ridden are
                // left alone.
                if (o == null || o == this || o.def != def || o.Provoked || o.Ridden) continue;
                if ((o.WorldPos - p).magnitude >= r) continue;
                if (o.health != null && o.health.Dead) continue;    // the living only
                o.Provoke(target, def.aggro != null ? def.aggro.aggroTime : 30f);
            }
        }

        // Per-tick combat: a dead one only ticks its corpse, an extinct kind dies out after a while, and the rest look for
        // targets. Returns true when nothing else should run this tick.
        bool UpdateCombat(float dt)
        {
            if (health != null && health.Dead) { speed = 0f; health.TickCorpse(); return true; }
            if (XenoScenario.IsExtinct(def.name) && zooPen == null)
            {
                // Negative means no death scheduled yet. A random 5 to 90 s delay spreads the
                // deaths of a kind over time.
                if (extinctionDeath < 0f) extinctionDeath = Time.time + Rand(5f, 90f);
                else if (Time.time > extinctionDeath)
                {
                    // With health it dies through the normal path and becomes a corpse next tick;
                    // without, it is removed at once.
                    if (health != null) health.Die(null);
                    else { Destroy(gameObject); return true; }
                }
            }
            // Aggression needs a way to hurt: a bite or spores.
            if (def.aggro != null && (def.attack != null || def.spores != null) && !Ridden && lair == null && zooPen == null) TickAggro(dt);
            if (def.spores != null && !Ridden && zooPen == null) TickSpores(dt);
            return false;
        }

        // Aggression: about every half second, looks for the nearest vessel within its radius that is landed or low and slow,
        // and goes after it.
        void TickAggro(float dt)
        {
            aggroTick -= dt;
            if (aggroTick > 0) return;
            // A random 0.5 to 0.8 s between scans staggers creatures so they don't all scan on the
            // same frame.
            aggroTick = 0.5f + Rand(0, 0.3f);
            AggroInfo a = def.aggro;
            Vector3d me = WorldPos;
            Vessel best = null;
            // Starting at the radius means only vessels inside it can win.
            double bestD = a.radius;
            foreach (Vessel v in FlightGlobals.VesselsLoaded)
            {
                if (v == null || v.mainBody != body || v.vesselType == VesselType.SpaceObject || v.vesselType == VesselType.Flag || v.vesselType == VesselType.Debris) continue;   // a pennant or a spent stage isn't an intruder
                if (MountController.IsRiding(v)) continue;                       // a rider gets through
                // low enough to be on the ground, or skimming it at low speed - not one climbing past the ceiling.
                bool low = v.LandedOrSplashed || (v.heightFromTerrain >= 0 && v.heightFromTerrain < a.maxHeight && v.srfSpeed < a.maxSpeed);
                if (!low) continue;
                // measured edge to edge: a large hull would otherwise read far off
                double d = (v.GetWorldPos3D() - me).magnitude - XenoCombat.VesselRadius(v);
                if (d < bestD) { bestD = d; best = v; }
            }
            if (best == null) return;
            if (Provoked && provoker == best)   // still the one chasing it
            {
                provokedTimer = Mathf.Max(provokedTimer, a.aggroTime * 0.5f);   // keeps after it rather than giving up at the end
                return;
            }
            if (Provoked) return;           // already after another one
            Provoke(best, a.aggroTime);
            CallPack(best);
            // HashSet.Add is false for an id already present, so the message shows at most once
            // per vessel.
            if (!string.IsNullOrEmpty(a.message) && best == FlightGlobals.ActiveVessel && aggroAnnounced.Add(best.id))
                ScreenMessages.PostScreenMessage("<color=#FF7060>" + a.message + "</color>", 6f, ScreenMessageStyle.UPPER_CENTER);
        }

        // A bite at a vessel within reach: the nearest part takes the damage. Returns false on a miss or when the target is
        // a kerbal on EVA.
        bool BiteVessel(Vessel v, Vector3d me)
        {
            // Probes from 0.3 of its size above its origin.
            Part part = XenoCombat.NearestPart(v, (Vector3)me + transform.up * def.size * 0.3f, out float pd);
            if (part == null || pd > def.attack.range) return false;
            XenoCombat.DamagePart(part, def.attack.partDamage, def.displayName);
            if (IsNear(400f)) XenoFx.Burst(part.transform.position, new Color(0.8f, 0.75f, 0.6f, 0.8f), 12, 1f, 4f, 0.05f, 0.15f, 1f);
            // A hit on a kerbal on EVA still returns false.
            return !v.isEVA;
        }

        // ---- spitting ----

        // How far the airborne spit wind-up has run, 0 to 1, or -1 when none is under way.
        public float AirSpitProgress { get { return airSpit >= 0 && def.spores != null && def.spores.airWindup > 0 ? Mathf.Clamp01(airSpit / def.spores.airWindup) : -1f; } }

        // Looks for a vessel to spit spores at: in range, slow and low enough, and fires at it - after a wind-up on the
        // ground, after the air wind-up in flight, or at once.
        void TickSpores(float dt)
        {
            if (sporeCooldown > 0) sporeCooldown -= dt;

            // One already winding up in the air: let it fly once.
            if (airSpit >= 0)
            {
                airSpit += dt;
                // Guards the division; the air wind-up normally starts only when airWindup is
                // above 0.
                float fs = airSpit / Mathf.Max(0.05f, def.spores.airWindup);
                // releaseAt is a fraction of the wind-up. sporeFired lets it fire once.
                if (!sporeFired && fs >= def.spores.releaseAt)
                {
                    sporeFired = true;
                    if (sporeTarget != null && sporeTarget.mainBody == body && sporeTarget.loaded) FireSpore(sporeTarget);
                }
                // Landing cancels the air wind-up.
                if (fs >= 1f || !airborne) { airSpit = -1f; sporeTarget = null; sporeFired = false; }
                return;
            }

            sporeTick -= dt;
            // The scan timer keeps counting down during cooldown, so a scan follows soon after it
            // ends.
            if (sporeCooldown > 0 || sporeTick > 0 || InAction) return;
            sporeTick = 0.5f;
            SporeInfo sp = def.spores;
            Vector3d me = WorldPos;
            Vessel best = null;
            double bestD = sp.range;
            foreach (Vessel v in FlightGlobals.VesselsLoaded)
            {
                if (v == null || v.mainBody != body || v.vesselType == VesselType.SpaceObject || v.vesselType == VesselType.Flag || v.vesselType == VesselType.Debris) continue;
                if (sp.ignoreLanded && v.LandedOrSplashed) continue;        // sits on the ground
                if (v.srfSpeed > sp.maxTargetSpeed) continue;
                // A negative height from terrain falls back to altitude above the creature's own
                // ground height.
                if (v.heightFromTerrain > sp.maxTargetHeight || (v.heightFromTerrain < 0 && (v.altitude - groundAlt) > sp.maxTargetHeight)) continue;
                double d = (v.GetWorldPos3D() - me).magnitude;
                if (d < sp.minRange || d > bestD) continue;
                bestD = d; best = v;
            }
            if (best == null) return;
            // The cooldown is spent before firing, even if no trajectory is found.
            sporeCooldown = sp.cooldown * Rand(0.8f, 1.25f);
            targetHeading = Geo.Bearing(body, lat, lon, best.latitude, best.longitude);   // faces it
            // On the ground a wind-up state comes first; in the air the air wind-up runs, or the spore goes at once.
            if (sp.windup > 0 && !airborne)
            {
                sporeTarget = best;
                sporeFired = false;
                Enter(CreatureState.Throw, sp.windup);
            }
            else
            {
                if (audio != null) audio.OnState(CreatureState.Throw);
                if (airborne && sp.airWindup > 0)
                {
                    sporeTarget = best;
                    sporeFired = false;
                    airSpit = 0f;
                }
                else FireSpore(best);
            }
        }

        // The ground wind-up: stands still facing the target and fires once the release point is reached.
        // Returns false when there is no target to throw at.
        bool UpdateSporeThrow(float p)
        {
            if (sporeTarget == null) return false;
            targetSpeed = 0;
            if (sporeTarget.mainBody == body) targetHeading = Geo.Bearing(body, lat, lon, sporeTarget.latitude, sporeTarget.longitude);
            if (!sporeFired && p >= def.spores.releaseAt)
            {
                sporeFired = true;
                if (sporeTarget.mainBody == body && sporeTarget.loaded) FireSpore(sporeTarget);
            }
            return true;
        }

        // The wind-up is over: forget the target.
        void EndSporeThrow() { sporeTarget = null; sporeFired = false; }

        // Launches a spore pod at the vessel, leading its motion, and warns the player a few times.
        void FireSpore(Vessel best)
        {
            SporeInfo sp = def.spores;
            Vector3d mePos = WorldPos;
            // from its muzzle transform if it has one, else from above its body
            if (!muzzleLooked) { muzzleLooked = true; if (!string.IsNullOrEmpty(sp.muzzle)) sporeMuzzle = FindChildRecursive(sp.muzzle); }
            Vector3d mouth = sporeMuzzle != null ? (Vector3d)sporeMuzzle.position : mePos + transform.up * Mathf.Max(1.5f, def.size * 0.8f);
            Vector3d spot = best.CoMD + (Vector3d)(UnityEngine.Random.insideUnitSphere * sp.spread);
            Vector3 v;
            // Aims at where the target will be, lead seconds ahead. With no solution no pod is
            // launched.
            if (!Boulder.Solve(body, mouth, spot, best.srf_velocity * sp.lead, sp.launchSpeed, out v)) return;
            SporePod.Launch(body, mouth, v, sp, def.displayName);
            // At most three warnings per creature.
            if (best == FlightGlobals.ActiveVessel && sporeWarnings < 3)
            {
                sporeWarnings++;
                // The bearing runs from the vessel to the creature, telling the player where the
                // shot comes from.
                ScreenMessages.PostScreenMessage(string.Format("<color=#C8E070>Spore launch! A {0} is firing at you, bearing {1:F0}°</color>", def.displayName, Geo.Bearing(body, best.latitude, best.longitude, lat, lon)), 4f, ScreenMessageStyle.UPPER_CENTER);
            }
        }

        // A dead creature's rig is rolled onto its side by the corpse roll.
        Quaternion CorpseRotation(Quaternion rot)
        {
            return health != null && health.Dead ? rot * Quaternion.Euler(0f, 0f, health.CorpseRoll) : rot;
        }

        // Colossus: counts down its grab cooldown and stomps.
        void TickColossus(float dt)
        {
            if (grabCooldown > 0f) grabCooldown -= dt;
            if (def.stomp != null) TickStomp(dt);
        }

        // ---- Colossus stomp ----
        // A foot lands - dust bloom, a heavy thud, crushed parts - the moment a lifted foot comes back down: the lift is
        // tracked against the lowest the foot has reached.
        void TickStomp(float dt)
        {
            StompInfo st = def.stomp;
            // Hidden, flying, or far-LOD creatures don't stomp.
            if (st == null || hidden || airborne || Lod > 1) return;
            if (!stompReady)
            {
                stompReady = true;
                List<Transform> fs = new List<Transform>();
                foreach (string n in st.feet) { Transform t = FindChildRecursive(n); if (t != null) fs.Add(t); }
                // Missing feet are dropped with a warning; with none, it never stomps.
                if (fs.Count < st.feet.Count) XenoLog.Warn(def.name + ": STOMP found " + fs.Count + " of " + st.feet.Count + " feet");
                stompFeet = fs.ToArray();
                footMin = new float[stompFeet.Length];
                footLifted = new bool[stompFeet.Length];
                for (int i = 0; i < footMin.Length; i++) footMin[i] = float.MaxValue;
            }
            if (stompFeet.Length == 0) return;
            var up = Geo.Up(body, WorldPos);
            Vector3 center = transform.position;
            for (int i = 0; i < stompFeet.Length; i++)
            {
                Transform ft = stompFeet[i];
                if (ft == null) continue;
                float h = Vector3.Dot(ft.position - center, up);
                // the lowest the foot has reached, creeping slowly upward so a slope re-zeroes it
                footMin[i] = Mathf.Min(footMin[i] == float.MaxValue ? h : footMin[i] + st.liftHeight * 0.15f * dt, h);
                float lift = h - footMin[i];
                // Hysteresis: a foot must rise above the full lift height to arm, and lands only
                // once it drops back below 30% of it. Small bobbing never fires a stomp, and each
                // lift fires at most one.
                if (lift > st.liftHeight) footLifted[i] = true;
                else if (footLifted[i] && lift < st.liftHeight * 0.3f)
                {
                    footLifted[i] = false;
                    // The impact point is the foot projected down to its lowest recorded height,
                    // not where the foot is now.
                    Footfall(ft.position - up * lift, up);
                }
            }
        }

        void Footfall(Vector3 at, Vector3 up)
        {
            StompInfo st = def.stomp;
            // Dust only within 4 km; shake, sound and damage apply at any distance.
            if (st.dust > 0 && IsNear(4000f))
            {
                float fr = st.crushRadius;
                XenoFx.Burst(at + up * fr * 0.2f, st.dustColor, Mathf.RoundToInt(26 * st.dust), fr * 0.6f, fr * 1.8f, fr * 0.25f, fr * 0.7f, -0.05f);
                Vector3 fw = Vector3.Cross(up, transform.forward).normalized;
                Vector3 fs = Vector3.Cross(fw, up);
                for (int k = 0; k < 6; k++)
                {
                    // Six puffs in a ring, 60° apart.
                    float a = k / 6f * Mathf.PI * 2f;
                    Vector3 dir = fw * Mathf.Cos(a) + fs * Mathf.Sin(a);
                    XenoFx.Burst(at + dir * fr * 0.9f + up * fr * 0.1f, st.dustColor, Mathf.RoundToInt(6 * st.dust), fr * 0.8f, fr * 1.6f, fr * 0.2f, fr * 0.5f, -0.02f);
                }
            }
            XenoShake.Impulse(at, st.shakeRadius, st.shakeStrength);
            if (audio != null && def.sounds != null && !string.IsNullOrEmpty(def.sounds.footstep)) audio.Play(def.sounds.footstep, 0.12f);
            float r = st.crushRadius;
            // Iterates a copy, so the loop is not broken if the loaded list changes while parts
            // are damaged.
            foreach (Vessel v in FlightGlobals.VesselsLoaded.ToArray())
            {
                if (v == null || v.mainBody != body || v.packed) continue;
                // Its rider, the vessel it holds, and anyone riding are spared.
                if (v == rider || v == held || MountController.IsRiding(v)) continue;
                if (v.vesselType == VesselType.Flag || v.vesselType == VesselType.SpaceObject) continue;
                // A coarse reject before checking parts one by one. The vessel's own radius plus 4
                // m keeps large hulls in play.
                if ((v.GetWorldPos3D() - at).magnitude > r + XenoCombat.VesselRadius(v) + 4f) continue;     // the vessel's own size counts
                bool hit = false;
                foreach (Part p in v.parts.ToArray())
                {
                    if (p == null) continue;
                    Vector3 d = p.transform.position - at;
                    float alongUp = Vector3.Dot(d, up);
                    // Parts count only inside a cylinder of crush radius, from half a radius below
                    // the foot to 1.6 radii above it.
                    if (alongUp > r * 1.6f || alongUp < -r * 0.5f) continue;
                    if ((d - up * alongUp).magnitude > r) continue;
                    XenoCombat.DamagePart(p, st.crushDamage, def.displayName);
                    hit = true;
                }
                // then a sideways shove, taken through every part evenly so the hull turns rather than spins
                if (v.parts.Count == 0) continue;
                Vector3 flat = Vector3.ProjectOnPlane(v.transform.position - at, up);
                if (flat.magnitude < r * 2.5f && st.shove > 0)
                {
                    // Lighter hulls get the full shove and heavier ones are scaled by 20/mass,
                    // fading linearly to zero at 2.5 crush radii. Example: shove 10, a 40 t vessel
                    // halfway out gives 10 × 0.5 × 0.5 = 2.5 m/s.
                    float force = st.shove * Mathf.Clamp01(20f / Mathf.Max(1f, (float)v.totalMass)) * (1f - Mathf.Clamp01(flat.magnitude / (r * 2.5f)));
                    // A vessel right over the foot has no horizontal direction, so it is pushed
                    // along the creature's right instead. The upward part is 40% of the force.
                    Vector3 push = ((flat.sqrMagnitude > 0.01f ? flat.normalized : transform.right) * force) + up * force * 0.4f;
                    foreach (Part p in v.parts)
                        if (p != null && p.Rigidbody != null) p.Rigidbody.AddForce(push, ForceMode.VelocityChange);
                }
                // The message needs crushed parts on the active vessel; a shove alone says
                // nothing.
                if (hit && v == FlightGlobals.ActiveVessel)
                    ScreenMessages.PostScreenMessage("<color=#FF7050>" + (string.IsNullOrEmpty(st.message) ? "The " + def.displayName + " stepped on " + v.vesselName + "!" : st.message) + "</color>", 4f, ScreenMessageStyle.UPPER_CENTER);
            }
            // and the creatures it stands on
            XenoSpawner sp = XenoSpawner.Instance;
            if (sp != null && st.creatureDamage > 0)
            {
                foreach (CreatureController o in sp.Creatures.ToArray())
                {
                    if (o == null || o == this || o.airborne) continue;
                    if (o.health == null || o.health.Dead) continue;
                    Vector3 d = o.transform.position - at;
                    // Creatures count within the crush radius plus 0.4 of their size across, and
                    // two radii up or down.
                    if (Vector3.ProjectOnPlane(d, up).magnitude > r + o.def.size * 0.4f || Mathf.Abs(Vector3.Dot(d, up)) > r * 2f) continue;
                    o.health.TakeDamage(st.creatureDamage, o.transform.position, null, true, "stomp");
                }
            }
        }

        // ---- grabbing and carrying ----

        // The vessel this creature is holding (null when not), so mounting can refuse it.
        public Vessel Held { get { return held; } }

        // The point the creature picks a vessel up by: the centre of its grasp transforms, or just ahead of its head.
        Vector3 GraspPoint()
        {
            // Grasp transforms are looked up once; an empty result stays empty and warns only
            // once.
            if (graspT == null)
            {
                List<Transform> ts = new List<Transform>();
                foreach (string n in def.grab.grasp) { Transform t = FindChildRecursive(n); if (t != null) ts.Add(t); }
                graspT = ts.ToArray();
                if (graspT.Length == 0) XenoLog.Warn(def.name + ": GRAB found no grasp transform (" + string.Join(", ", def.grab.grasp.ToArray()) + ")");
            }
            if (graspT.Length == 0) return transform.position + transform.forward * def.size * 0.5f + transform.up * def.size * 0.4f;
            Vector3 p = Vector3.zero;
            foreach (Transform t in graspT) p += t.position;
            return p / graspT.Length;
        }

        // The attitude of the grasp: the first grasp transform, or the creature's own. The carried vessel's pose is this
        // attitude times a fixed relative rotation.
        Quaternion GraspRotation()
        {
            // graspT is still null before the first GraspPoint call.
            return graspT != null && graspT.Length > 0 && graspT[0] != null ? graspT[0].rotation : transform.rotation;
        }

        bool CanGrab(Vessel v)
        {
            GrabInfo gr = def.grab;
            if (gr == null || v == null || !v.loaded || v.packed || v.mainBody != body || v == rider || MountController.IsRiding(v)) return false;
            // Debris under 0.05 t is not worth grabbing.
            if (v.vesselType == VesselType.SpaceObject || v.vesselType == VesselType.Flag || (v.vesselType == VesselType.Debris && v.totalMass < 0.05)) return false; // pennants and splinters aren't worth a lurch
            // A kerbal on EVA ignores the mass limit and depends only on grabKerbals.
            if (v.isEVA) return gr.grabKerbals;
            return v.totalMass <= gr.maxMass;
        }

        bool TryGrab(Vessel v)
        {
            GrabInfo gr = def.grab;
            if (gr == null || grabCooldown > 0 || held != null || InAction || airborne || !CanGrab(v)) return false;
            // Measured from the grasp point to the vessel's edge.
            float d = (float)(v.CoMD - GraspPoint()).magnitude - XenoCombat.VesselRadius(v);
            if (d > gr.range) return false;
            grabTarget = v;
            targetHeading = Geo.Bearing(body, lat, lon, v.latitude, v.longitude);
            Enter(CreatureState.Grab, gr.duration);
            grabCooldown = gr.cooldown * Rand(0.8f, 1.2f);
            return true;
        }

        void UpdateGrab(float p)
        {
            GrabInfo gr = def.grab;
            targetSpeed = 0;
            if (grabTarget != null && grabTarget.mainBody == body) targetHeading = Geo.Bearing(body, lat, lon, grabTarget.latitude, grabTarget.longitude);
            if (!attackHit && p >= gr.hitTime)
            {
                attackHit = true;
                Vector3 snap = GraspPoint();
                Vessel pick = null;
                float pickD = float.MaxValue;
                foreach (Vessel v in FlightGlobals.VesselsLoaded)
                {
                    if (!CanGrab(v)) continue;
                    float pd;
                    Part part = XenoCombat.NearestPart(v, snap, out pd);
                    // Any graspable vessel near the jaws can be caught, not only the target; the
                    // nearest one wins.
                    if (part == null || pd > gr.catchRadius) continue;                   // jaws shut on air
                    if (pd < pickD) { pickD = pd; pick = v; }
                }
                if (pick != null) Catch(pick);
                else if (grabTarget != null && grabTarget.loaded)
                {
                    float pd;
                    Part part = XenoCombat.NearestPart(grabTarget, snap, out pd);        // a miss still bruises
                    // The miss still hurts within 1.6 catch radii, but only with a bite defined.
                    if (part != null && pd < gr.catchRadius * 1.6f && def.attack != null)
                        XenoCombat.DamagePart(part, def.attack.partDamage, def.displayName);
                }
            }
            if (p >= 1f)
            {
                grabTarget = null;
                if (held != null) Enter(CreatureState.Hold, Rand(gr.holdMin, gr.holdMax));
                else { Enter(CreatureState.Alert, 0); stateTimer = Rand(1f, 3f); }
            }
        }

        // Pick a vessel up: remember how it sits in the jaws, ignore collisions with the creature meanwhile.
        void Catch(Vessel v)
        {
            held = v;
            Vector3 grasp = GraspPoint();
            Quaternion rot = GraspRotation();
            // Applying GraspRotation() * heldRel later reproduces the exact pose the vessel had at
            // the catch, however the grasp turns.
            heldRel = Quaternion.Inverse(rot) * v.transform.rotation;       // vessel orientation relative to the creature's grasp attitude, kept all the hold
            heldComLocal = v.transform.InverseTransformPoint(v.CoM);        // its centre of mass, so it draws up to the grasp rather than swinging from its root
            // Health at the catch is the baseline for breaking free.
            holdHp0 = health != null ? health.hp : 0;
            haveLastGrasp = false;
            holdDmgTick = 0.5f;
            ignoredParts.Clear();
            if (health != null)
            {
                foreach (Part part in v.parts)
                    foreach (Collider c in part.GetComponentsInChildren<Collider>(true))
                        if (c != null && !c.isTrigger)
                        {
                            // Hitboxes belong to the health component, so without one nothing is
                            // ignored.
                            foreach (Collider h in health.Hitboxes) Physics.IgnoreCollision(c, h, true);
                            ignoredParts.Add(c);
                        }
            }
            if (v == FlightGlobals.ActiveVessel || IsNear(1500))
                ScreenMessages.PostScreenMessage("<color=#FF6040>" + (string.IsNullOrEmpty(def.grab.message) ? "The " + def.displayName + " has seized " + v.vesselName + "!" : def.grab.message) + "</color>", 5f, ScreenMessageStyle.UPPER_CENTER);
            XenoShake.Impulse(grasp, 300, 0.3f);
        }

        // While holding: the hull is crushed now and then, and the vessel is let go when the hold runs out or the creature
        // has taken enough damage to break its grip.
        void UpdateHold(float p, float dt)
        {
            GrabInfo gr = def.grab;
            targetSpeed = 0f;
            // The hold ends when the vessel is gone, unloaded, packed or empty.
            if (held == null || !held.loaded || held.packed || held.parts.Count == 0) { held = null; Enter(CreatureState.Alert, 0); stateTimer = Rand(1f, 3f); return; }
            holdDmgTick -= dt;
            if (holdDmgTick <= 0 && gr.holdDps > 0)                              // crushes a random part: the hull grinds
            {
                holdDmgTick = 0.5f;
                Part part = held.parts[rng.Next(held.parts.Count)];
                // Half the per-second rate every 0.5 s gives holdDps per second.
                XenoCombat.DamagePart(part, gr.holdDps * 0.5f, def.displayName);
                if (IsNear(600f) && part != null) XenoFx.Burst(part.transform.position, new Color(0.8f, 0.75f, 0.6f, 0.8f), 8, 1f, 5f, 0.06f, 0.2f, 1f);
            }
            // Breaks free once damage taken since the catch exceeds breakFree of max hp. With 1000
            // hp and breakFree 0.25 that is 250.
            bool broke = health != null && (holdHp0 - health.hp) > health.info.hp * gr.breakFree;
            // Only a hold that runs its course ends in a throw; a broken grip just lets go.
            if (broke || p >= 1f) { Release(!broke); Enter(CreatureState.Alert, 0); stateTimer = Rand(2f, 4f); }
        }

        void Release(bool fling)
        {
            Vessel v = held;
            held = null;
            if (v == null) return;
            // Set before the loaded check, so the ignored collisions are restored even when the
            // vessel has unloaded.
            ignoreTimer = 3f;                                                    // collisions stay ignored a while longer, so the vessel clears the jaws
            if (!v.loaded || v.packed) return;
            Vector3 up = Geo.Up(body, WorldPos);
            Vector3 fwd = Vector3.ProjectOnPlane(transform.forward, up).normalized;
            Vector3 sideways = Vector3.Cross(up, fwd) * (rng.NextDouble() < 0.5 ? 1f : -1f);
            Vector3 v0 = graspVel;                                               // inherit the grasp's motion
            // Normalised, this aims about 40° above the horizontal, forward and to a random side,
            // added on top of the grasp's own motion.
            if (fling && def.grab.throwSpeed > 0) v0 += (fwd * 0.55f + sideways * 0.45f + up * 0.6f).normalized * def.grab.throwSpeed;
            try { v.SetWorldVelocity(v0); } catch (Exception e) { XenoLog.Warn("Release: " + e.Message); }
            if (v == FlightGlobals.ActiveVessel || IsNear(1500))
                ScreenMessages.PostScreenMessage(fling ? string.Format("<color=#FFB060>The {0} hurls {1} away!</color>", def.displayName, v.vesselName) : string.Format("<color=#B0FFB0>{0} breaks free!</color>", v.vesselName), 4f, ScreenMessageStyle.UPPER_CENTER);
        }

        // FixedUpdate is where the captured vessel is held: place and orient it, give it the grasp's velocity, spare it the g-forces.
        void FixedUpdate()
        {
            // The countdown runs only while nothing is held, so a new catch pauses the restore.
            if (ignoreTimer > 0 && held == null)
            {
                ignoreTimer -= Time.fixedDeltaTime;
                if (ignoreTimer <= 0) { if (health != null) foreach (Collider c in ignoredParts) if (c != null) foreach (Collider h in health.Hitboxes) if (h != null) Physics.IgnoreCollision(c, h, false); ignoredParts.Clear(); }
            }
            if (held == null) return;
            // Death or a lost vessel drops it without a throw.
            if ((health != null && health.Dead) || !held.loaded || held.packed || held.parts.Count == 0) { Release(false); return; }
            float dt = Time.fixedDeltaTime;
            Vector3 grasp = GraspPoint();
            // Velocity comes from the grasp's frame-to-frame movement and is clamped to 80 m/s.
            // The first step after a catch only records a position, so a stale last grasp can't
            // produce a spike.
            if (haveLastGrasp) graspVel = Vector3.ClampMagnitude((grasp - lastGrasp) / Mathf.Max(0.001f, dt), 80f);
            lastGrasp = grasp;
            haveLastGrasp = true;
            Quaternion rot = GraspRotation() * heldRel;
            try
            {
                held.SetRotation(rot);
                // rot * heldComLocal is the root-to-centre-of-mass offset in world space.
                // Subtracting it puts the centre of mass, not the root, on the grasp.
                held.SetPosition(grasp - rot * heldComLocal);                        // the centre of mass to the grasp, so it doesn't whip through the arc
                held.SetWorldVelocity(graspVel);
                // Spin is zeroed every step so the parts don't rotate away from the pose just set.
                foreach (Part part in held.parts) if (part != null && part.Rigidbody != null) part.Rigidbody.angularVelocity = Vector3.zero;
                // Runs every fixed step so the forced moves don't count as g-load.
                held.IgnoreGForces(2);
            }
            catch (Exception e) { XenoLog.Warn("Hold: " + e.Message); held = null; }
        }

        // ---- aerial harass ----

        void AirHarass(float dt)
        {
            FlightInfo f = def.flight;
            if (!airborne) { targetSpeed = 0; if (!InAction) StartTakeoff(); return; }     // has to be up here to do it
            state = CreatureState.Glide;
            glideTimer = Mathf.Max(glideTimer, 6f);                                        // keeps gliding rather than winding down between passes
            stoopPhase = 0;
            energyFlight = false;
            double bd, bb;
            Geo.Delta(body, lat, lon, provoker.latitude, provoker.longitude, out bd, out bb);
            double d = Math.Sqrt(bd * bd + bb * bb);
            // Example: a spore range of 300 gives 135 m; a range of 50 gives 22.5, raised to 35.
            double standOff = Mathf.Clamp(def.spores.range * 0.45f, 35f, 400f);
            double toward = Math.Atan2(bb, bd) * (180.0 / Math.PI);
            double side = Math.Max(-1, Math.Min(1, (d - standOff) / standOff));
            float sgn = FlankSide >= 0 ? 1f : -1f;
            // side runs from -1 to 1. d at twice the stand-off gives 1, at the stand-off 0, and at
            // zero distance -1.
            targetHeading = toward + sgn * (90 - 70 * side);                               // 20 off when far, broadside at the stand-off, 160 when too close
            // Beyond twice the stand-off it flies at full speed.
            targetSpeed = d > standOff * 2 ? f.maxSpeed : f.cruiseSpeed * 1.15f;           // sprints back in, eases off to spit
            // Holds 0.8 of its cruise height above the target's altitude, but never lower than 15
            // m over the ground beneath itself.
            double ch = Math.Max(provoker.altitude + f.cruiseHeight * 0.8, groundAlt + 15);
            double sLat = lat, sLon = lon;                                                 // sample where it will be, not where it is
            // Samples three seconds ahead along the current heading: cos gives the north offset,
            // sin the east.
            Geo.Offset(body, ref sLat, ref sLon, Math.Cos(heading * Math.PI / 180) * speed * 3, Math.Sin(heading * Math.PI / 180) * speed * 3);
            // On an ocean world the sea surface at 0 is the floor; elsewhere MinValue leaves the
            // terrain as is.
            double ahead = Math.Max(Geo.Terrain(body, sLat, sLon), body.ocean ? 0d : double.MinValue);
            // Terrain ahead within 12 m below it, or above it, forces a full climb. Otherwise it
            // closes 0.35 m/s per metre of error, so 20 m low gives 7 m/s, capped at the climb
            // rate.
            float cvs = ahead > alt - 12 ? f.climbRate : Mathf.Clamp((float)(ch - alt) * 0.35f, -f.sinkRate * 3f, f.climbRate);
            vSpeed = Mathf.MoveTowards(vSpeed, cvs, 3f * dt);
        }

        // Clearance kept above the ground: fixed for a villager, otherwise growing with size.
        double HeadroomM { get { return IsVillager ? 1.6 : 4 + def.size * 0.08; } }

        // Where it is in the world, from its place in its body's frame.
        public Vector3d WorldPos { get { return body.GetWorldSurfacePosition(lat, lon, alt); } }

        public bool Ridden { get { return rider != null; } }                                                    // somebody's mount
        /// <summary>
        /// On an ocean world a seabed below 0 measures from the sea surface.
        /// </summary>
        public double HeightAboveGround { get { return alt - Math.Max(groundAlt, body.ocean ? 0 : groundAlt); } } // over the water's surface where there is sea

        /// <summary>
        /// A zero duration reads as 0, not a division by zero.
        /// </summary>
        public float StateProgress { get { return actionDuration > 0 ? Mathf.Clamp01(actionTimer / actionDuration) : 0f; } }

        public bool IsFlyer { get { return def.habitat == Habitat.Flyer && def.flight != null; } }

        // The depth below sea level that counts as deep water: the def's waterline, or a share of its size when it has none.
        double SwimLine { get { return def.waterline >= 0 ? def.waterline : def.size * 0.3; } }

        // Whether a swimmer is in deep water here: the seabed lies deeper than its waterline.
        bool DeepWater(double terrain) { return def.swims && body.ocean && terrain < -SwimLine; }
    }
}
