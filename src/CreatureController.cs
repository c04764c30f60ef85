/*
 * Handles a creature's capture, light-drawn aggression, leaps, rooted burst-and-regrow behaviour
 * and colony floaters, and declares the state fields the rest of the class uses. Nets and darts
 * set countdown timers, and `ThinkCapture` runs them down each tick in a fixed priority: sedation
 * first, then entanglement, then a lure. `ThinkCapture` and `ThinkProvoked` return true when they
 * have set speed, heading and state themselves for that tick. A colony works from both sides: the
 * host grows colonists in `TickColony` and prunes them, while each colonist drives its own perch,
 * sortie, prey and capture cycle in `UpdateColonist`. Positions are body latitude, longitude and
 * altitude, and the colony code offsets them by metres relative to the host.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    public partial class CreatureController : MonoBehaviour
    {
        // --- capture: drugs and nets ---------------------------------------
        public float sedatedTimer;   // dart anesthetic
        /// <summary>
        /// Set by `Net` and counted down in `ThinkCapture`; when it expires the net shroud is
        /// destroyed and the creature bolts.
        /// </summary>
        public float entangledTimer; // thrown net
        public bool Sedated { get { return sedatedTimer > 0f; } }
        public bool Entangled { get { return entangledTimer > 0f; } }
        /// <summary>
        /// Either capture timer is still running.
        /// </summary>
        public bool Subdued { get { return Sedated || Entangled; } }
        /// <summary>
        /// Dart potency added up toward `DosesNeeded`; it is zeroed on a full dose, or when
        /// `sedDoseDecay` lapses so partial doses do not last forever.
        /// </summary>
        float sedDose;
        /// <summary>
        /// A 25 s window restarted by every dart; `ThinkCapture` clears the dose when it reaches
        /// zero.
        /// </summary>
        float sedDoseDecay;
        /// <summary>
        /// Lure countdown and target point, set by `Lure` and followed in `ThinkCapture` only while
        /// the creature is on the ground.
        /// </summary>
        float lureTimer;
        double lureLat, lureLon;
        GameObject netShroud;

        /// <summary>
        /// Compared against `def.size`: bigger kinds are not held by a net.
        /// </summary>
        public const float MaxNetSize = 4.5f;

        // a net drops over the lifeform and holds it still; kinds too big for
        // it shrug it off
        public string Net(Vessel shooter, float seconds)
        {
            // Returns null for a dead creature, so callers get no message; the name stays generic
            // until the kind is discovered.
            if (ZooDead) return null;
            string nm = (XenoScenario.Instance != null && XenoScenario.Instance.IsDiscovered(def))
                ? def.displayName : "lifeform";
            // An oversized creature is not entangled: dangerous kinds turn on the shooter for 15
            // s, and others run the opposite way from their current heading.
            if (def.size > MaxNetSize)
            {
                if (Dangerous && shooter != null) Provoke(shooter, 15f);
                else Startle(heading + 180);
                return "The net is far too small for the " + nm + ". It shrugs it off.";
            }
            // A second net while still entangled only restarts the timer; the existing shroud is
            // reused.
            entangledTimer = seconds;
            if (airborne)
            {
                // An airborne creature stops gliding and is pushed into a descent of at least 4
                // units per second, so it comes down under the net.
                glideTimer = Mathf.Min(glideTimer, 0f);
                vSpeed = Mathf.Min(vSpeed, -4f);
            }
            if (def.habitat == Habitat.Air)
            {
                // Air-habitat kinds are held to a low cruise height, at least 0.5 or half their
                // size, for 5 s past the net.
                cruiseHeight = Mathf.Max(0.5f, def.size * 0.5f);
                cruiseTimer = seconds + 5f;
            }
            if (netShroud == null)
            {
                // a drape of dark mesh over the back, scaled to the body
                netShroud = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // The collider is destroyed so the drape adds no physics contact to the creature.
                Destroy(netShroud.GetComponent<Collider>());
                netShroud.name = "xeno_net";
                netShroud.GetComponent<Renderer>().sharedMaterial =
                    ZooMat.Glass(new Color(0.12f, 0.10f, 0.08f, 0.55f));
                // Parented with `worldPositionStays` false, so the local position and scale below
                // are in the creature's own space and follow it as it moves.
                netShroud.transform.SetParent(transform, false);
                netShroud.transform.localPosition = Vector3.up * def.size * 0.3f;
                netShroud.transform.localScale = new Vector3(
                    def.size * 0.7f, def.size * 0.55f, def.size * 1f);
            }
            // The message rounds the hold time to whole seconds.
            return string.Format("The net wraps the {0}! Held for about {1:F0} s.",
                nm, seconds);
        }

        // a dart of potency per shot; it takes DosesNeeded for a full dose
        public int DosesNeeded { get {
            // One dose for every 3 units of size, rounded up, with a minimum of 1. For example,
            // size 7 needs ceil(2.33) = 3 doses and size 2 needs 1.
            return Mathf.Max(1, Mathf.CeilToInt(def.size / 3f)); } }

        public string Dart(Vessel shooter, float potency)
        {
            if (ZooDead) return null;
            // Each dart adds its potency and restarts the 25 s window; a shot that falls short
            // still counts toward the total.
            sedDose += potency;
            sedDoseDecay = 25f;
            string nm = (XenoScenario.Instance != null && XenoScenario.Instance.IsDiscovered(def))
                ? def.displayName : "lifeform";
            // The 1e-3 margin lets float sums such as three thirds reach a whole dose.
            if (sedDose + 1e-3f >= DosesNeeded)
            {
                // Sedation is 90 / sqrt(size), with size floored at 0.3, clamped to 30–120 s. Size
                // 4 gives 45 s; size 16 gives 22.5, raised to 30; size 0.3 gives about 164, cut to
                // 120.
                float secs = Mathf.Clamp(90f / Mathf.Sqrt(Mathf.Max(0.3f, def.size)),
                    30f, 120f);
                sedatedTimer = secs;
                sedDose = 0f;
                // A sedated flyer in the air drops its glide so it comes down, which lets
                // `ThinkCapture` put it to sleep on the ground.
                if (airborne && IsFlyer) glideTimer = 0f; // lands instead of gliding
                return string.Format("The {0} staggers and lies down. Sedated for about {1:F0} s.",
                    nm, secs);
            }
            // A dart that falls short makes a dangerous kind attack the shooter for 20 s; the
            // accumulated dose is kept.
            if (Dangerous && shooter != null)
            {
                Provoke(shooter, 20f);
                return string.Format("The dart only angers the {0}! ({1:0.#}/{2} doses)",
                    nm, sedDose, DosesNeeded);
            }
            // The bearing is taken from the shooter's position to the creature's, the reverse of
            // the order `ThinkProvoked` uses to aim at its provoker, so the flinch leads away from
            // the shooter. With no shooter the creature turns about.
            Startle(shooter != null
                ? Geo.Bearing(body, shooter.latitude, shooter.longitude, lat, lon)
                : heading + 180);
            return string.Format("The {0} flinches and runs. ({1:0.#}/{2} doses)",
                nm, sedDose, DosesNeeded);
        }

        public bool Dangerous { get { return ZooDefs.Dangerous(def); } }

        // draws a calm lifeform to walk over to a point for a while
        public bool Lure(double la, double lo, float seconds)
        {
            // Lures are refused while sedated, ridden, penned, in a lair, in a caravan, rooted or
            // dead; entanglement does not block them, but `ThinkCapture` handles the net first.
            if (Sedated || Ridden || zooPen != null || lair != null || caravan != null
                || def.sessile || ZooDead)
                return false;
            lureLat = la;
            lureLon = lo;
            lureTimer = seconds;
            // A sleeping creature is woken so it can walk; the walking itself happens in
            // `ThinkCapture`.
            if (state == CreatureState.Sleep) Enter(CreatureState.Idle, 0f);
            return true;
        }

        // -- chemical capture (exogenous lifeforms) --
        bool ThinkCapture(float dt)
        {
            // The dose window runs down on every tick, whatever the capture state.
            if (sedDoseDecay > 0f)
            {
                sedDoseDecay -= dt;
                if (sedDoseDecay <= 0f) sedDose = 0f;
            }
            if (sedatedTimer > 0f)
            {
                sedatedTimer -= dt;
                // While airborne, the sedated creature only has its glide cut; returning false
                // leaves its normal flight code to bring it down.
                if (airborne) { glideTimer = Mathf.Min(glideTimer, 0f); return false; }
                targetSpeed = 0f;
                // On the ground it slows at 4 per second toward a stop and is put to Sleep unless
                // it is mid-landing.
                speed = Mathf.MoveTowards(speed, 0f, 4f * dt);
                if (state != CreatureState.Sleep && state != CreatureState.Landing)
                    Enter(CreatureState.Sleep, 0f);
                // Held at a huge value so the sleep state does not time out before the sedation
                // does.
                stateTimer = 9999f;
                if (sedatedTimer <= 0f)
                {
                    // On waking it stays alert for a random 2–4 s.
                    Enter(CreatureState.Alert, 0f);
                    stateTimer = Rand(2f, 4f);
                }
                return true;
            }
            if (entangledTimer > 0f)
            {
                entangledTimer -= dt;
                if (entangledTimer <= 0f)
                {
                    // When the net expires the shroud is removed and the creature runs off the
                    // other way; returning false lets normal behaviour resume on the same tick.
                    if (netShroud != null) { Destroy(netShroud); netShroud = null; }
                    Startle(heading + 180); // the net lands; it bolts
                    return false;
                }
                if (airborne) { glideTimer = Mathf.Min(glideTimer, 0f); return false; }
                targetSpeed = 0f;
                // A netted creature brakes faster than a sedated one, at 6 per second, and is
                // forced into Alert on every tick rather than left asleep.
                speed = Mathf.MoveTowards(speed, 0f, 6f * dt);
                if (state == CreatureState.Sleep) Enter(CreatureState.Alert, 0f);
                state = CreatureState.Alert;
                // The target heading swings ±25° at 5 rad/s, so the creature struggles in place;
                // the instance id shifts the phase so netted neighbours do not move in step.
                targetHeading = heading + System.Math.Sin(Time.time * 5.0 + GetInstanceID()) * 25;
                return true;
            }
            if (lureTimer > 0f && !airborne)
            {
                lureTimer -= dt;
                // The arrival radius grows with size, 1 + 0.4 × size, so size 5 stops within 3.
                // Once there it stands idle, but the lure keeps control until its timer runs out.
                if (WalkTo(lureLat, lureLon, def.speed, 1.0 + def.size * 0.4))
                {
                    targetSpeed = 0f;
                    state = CreatureState.Idle;
                }
                return true;
            }
            return false;
        }

        public CreatureEffects Effects { get { return effects; } }

        // -- lure / player-provoked aggression -------------------------------
        // e.g. light-lured lifeforms that lash out at the lamp that drew them.

        CreatureEffects effects;
        float provokedTimer;
        Vessel provoker;
        double chaseAlt;
        bool announcedProvoke;

        /// <summary>
        /// Requires a live provoker reference as well as time left; `ThinkProvoked` relies on this
        /// to drop a provoker whose timer has lapsed.
        /// </summary>
        public bool Provoked { get { return provokedTimer > 0f && provoker != null; } }

        public static bool HasLightsOn(Vessel v)
        {
            // Only loaded vessels are inspected.
            if (v == null || !v.loaded) return false;
            KeyValuePair<float, bool> cached;
            // Each vessel's answer is kept for one second, since every light-sensitive creature
            // checks every loaded vessel on every tick.
            if (lightCache.TryGetValue(v.id, out cached)
                && Time.time - cached.Key < 1f)
                return cached.Value;
            bool answer = false;
            // Parts are scanned in order, and the first one that decides ends the scan. An EVA
            // kerbal carrying a lantern-utility item makes the vessel read as unlit, while an EVA
            // lamp or any lit `ModuleLight` makes it lit.
            for (int i = 0; i < v.parts.Count && !answer; i++)
            {
                Part p = v.parts[i];
                KerbalEVA eva = p.FindModuleImplementing<KerbalEVA>();
                if (eva != null && XenoTrade.Has(XenoTrade.Inventory(p), g => g.utility == "lantern"))
                { answer = false; break; }
                if (eva != null && eva.lampOn) { answer = true; break; }
                List<ModuleLight> ls = p.FindModulesImplementing<ModuleLight>();
                for (int j = 0; j < ls.Count; j++)
                    if (ls[j].isOn) { answer = true; break; }
            }
            // Stored with the current time so the one-second check above can expire it.
            lightCache[v.id] = new KeyValuePair<float, bool>(Time.time, answer);
            return answer;
        }

        bool InDarkness()
        {
            // Kinds not limited to the dark count as always in darkness.
            if (!def.light.darkOnly) return true;
            // Dark means deeper than `darkDepth` below the surface (negative altitude) or night at
            // the creature's position.
            return alt < -def.light.darkDepth || !Geo.IsDaylight(body, lat, lon);
        }

        public void Provoke(Vessel v, float seconds)
        {
            if (v == null) return;
            provoker = v;
            // Takes the longer of the current and new provocation, so a short provocation never
            // cuts a longer one.
            provokedTimer = Mathf.Max(provokedTimer, seconds);
            if (state == CreatureState.Sleep) Enter(CreatureState.Alert, 0f);
        }

        bool ThinkProvoked(float dt)
        {
            LightInfo L = def.light;
            // refresh the provocation: the nearest lit vessel in darkness (no torch)
            if (L != null && InDarkness())
            {
                // Starts the search at the light's range, so only lit vessels closer than the
                // range qualify; the nearest one wins. Debris, flags and vessels on other bodies
                // are skipped.
                Vessel lit = null;
                double best = L.range;
                Vector3d me = WorldPos;
                foreach (Vessel v in FlightGlobals.VesselsLoaded)
                {
                    if (v == null || v.mainBody != body || v.vesselType == VesselType.Debris
                        || v.vesselType == VesselType.Flag) continue;
                    double d = (v.GetWorldPos3D() - me).magnitude;
                    if (d < best && HasLightsOn(v)) { best = d; lit = v; }
                }
                if (lit != null)
                {
                    // The screen message is posted at most once per creature, since this flag is
                    // never cleared here, and only when the active vessel is the one that draws
                    // it.
                    if (!Provoked && !announcedProvoke
                        && lit == FlightGlobals.ActiveVessel)
                    {
                        announcedProvoke = true;
                        ScreenMessages.PostScreenMessage(
                            string.IsNullOrEmpty(L.message)
                                ? "<color=#FF7060>Something in the dark is drawn to your lights...</color>"
                                : "<color=#E8D8A0>" + L.message + "</color>",
                            5f, ScreenMessageStyle.UPPER_LEFT);
                    }
                    provoker = lit;
                    // Every tick a lit vessel is in range, the timer is reset to `aggroTime`; this
                    // can shorten a longer timer set by `Provoke`.
                    provokedTimer = L.aggroTime;
                    if (state == CreatureState.Sleep) Enter(CreatureState.Alert, 0f);
                }
            }
            if (provokedTimer > 0f) provokedTimer -= dt;

            if (!Provoked)
            {
                // lights gone or out of reach: drift off as a normal wanderer
                if (provoker != null) { provoker = null; Enter(CreatureState.Wander, 0f); stateTimer = Rand(4f, 8f); }
                return false;
            }

            // Flyers with both flight and spore data harass from the air instead of chasing on
            // foot.
            if (IsFlyer && def.flight != null && def.spores != null)
            {
                AirHarass(dt);
                return true;
            }

            // the reef-bug grapples a bold light-seeker that comes to inspect it
            if (def.grab != null && TryGrab(provoker)) return true;

            // close in on the provoker, flanking while still far off
            double dpos = (provoker.GetWorldPos3D() - WorldPos).magnitude;
            double brg = Geo.Bearing(body, lat, lon, provoker.latitude, provoker.longitude);

            // The chase height follows the provoker's altitude.
            chaseAlt = provoker.altitude;   // aim for vertical center mass, not the base

            // The engagement distance is the attack range, or the larger of 3 and the creature's
            // size for kinds without an attack.
            double targetRange = def.attack != null ? def.attack.range
                                  : Mathf.Max(3f, def.size);
            // Distance left after removing the vessel's radius and 1.5 × the engagement distance;
            // `open` scales it against 6 × range + 25. With range 3, radius 2 and distance 20:
            // 13.5 / 43 = 0.31, an offset of about 19° times `FlankSide`. At 50 m the value clamps
            // to 1, giving the full 60°.
            double dFromCenter = dpos - XenoCombat.VesselRadius(provoker) - targetRange * 1.5;
            float open = Mathf.Clamp01((float)(dFromCenter / (targetRange * 6.0 + 25.0)));
            targetHeading = brg + FlankSide * 60f * open;
            targetSpeed = (L != null && L.chaseSpeed > 0) ? L.chaseSpeed : def.fleeSpeed;
            state = CreatureState.Approach;

            // It attacks once within 0.9 of its attack range of the vessel's hull, slowing to 0.5
            // so it keeps facing the target.
            if (def.attack != null && (dpos - XenoCombat.VesselRadius(provoker)) < def.attack.range * 0.9)
            {
                targetSpeed = 0.5f;
                StartAttack();
            }

            // roar while closing in on the source of light
            if (def.roar != null && roarCooldown <= 0f && dpos < def.roar.range)
            {
                roarCooldown = def.roar.cooldown;
                Enter(CreatureState.Roar, def.roar.duration);
            }

            return true;
        }

        // ------------------------------------------------------------ leap ---
        // leap: burst lift then return, in the air (fish over the surface) or a
        // short hop on land.
        float leapCooldown;
        double leapStartAlt;
        bool leapAbove;
        bool leapGround;

        void StartLeap()
        {
            LeapInfo L = def.leap;
            // Refused without leap data, during cooldown, during another action, or for seafloor
            // kinds.
            if (L == null || leapCooldown > 0f || InAction || def.seafloor) return;
            // Ground kinds, and flyers that are currently landed, hop; water and underwater kinds
            // arc through the surface; anything else gets no leap.
            leapGround = def.habitat == Habitat.Ground
                         || (def.habitat == Habitat.Flyer && !airborne);
            if (!leapGround && def.habitat != Habitat.Water
                            && def.habitat != Habitat.Underwater)
                return;                       // sky flyers take off, they don't hop
            // Swimmers deeper than max(12, 3 × leap height) are too far down to breach.
            if (!leapGround && alt < -Mathf.Max(12f, L.height * 3f)) return;
            // A water leap starts at least 0.2 × size under the surface, so the arc begins
            // submerged.
            leapStartAlt = leapGround ? groundAlt : Math.Min(alt, -def.size * 0.2);
            leapAbove = false;
            Enter(CreatureState.Leap, L.duration);
            // Forward speed covers `L.length` over the leap's duration, with the duration floored
            // at 0.3 s. Length 6 over 1.5 s gives 4.
            speed = L.length / Mathf.Max(0.3f, L.duration);
            leapCooldown = L.cooldown;
        }

        void UpdateLeap(float p)
        {
            // Speed is held at the leap rate on every tick, and the creature wanders for 2–5 s
            // once progress reaches 1.
            targetSpeed = def.leap.length / Mathf.Max(0.3f, def.leap.duration);
            if (p >= 1f)
            {
                Enter(CreatureState.Wander, 0f);
                stateTimer = Rand(2f, 5f);
            }
        }

        void MoveLeap(float dt)
        {
            float p = StateProgress;
            if (leapGround)
            {
                // a hop: a rounded arc up off the ground and back
                double a = leapStartAlt + (groundAlt - leapStartAlt) * p
                    + def.leap.height * 4.0 * p * (1.0 - p);
                // Never goes below the ground, even if the terrain rises during the hop.
                a = Math.Max(a, groundAlt);
                // Vertical speed is derived from this tick's height change, with dt floored to
                // avoid dividing by zero.
                vSpeed = (float)((a - alt) / Math.Max(1e-3, (double)dt));
                alt = a;
                // The leap effect fires once progress reaches 0.98, near touchdown.
                if (p >= 0.98f && effects != null) effects.Fire(EmitWhen.Leap);
                return;
            }
            // an arc out of the water and back down
            double halfArc = def.leap.height + def.size * 0.3;
            // The parabola 4p(1−p) returns to the start depth at p = 0 and p = 1 and reaches
            // `halfArc` at p = 0.5. Height 3 and size 2 give a peak of 3.6.
            double newAlt = leapStartAlt + (halfArc - leapStartAlt) * 4.0 * p * (1.0 - p);
            vSpeed = (float)((newAlt - alt) / Math.Max(1e-3, (double)dt));
            alt = newAlt;
            bool above = alt > 0.0;
            // Crossing the surface either way flips `leapAbove`, so a full leap splashes twice:
            // once on breaching and once on re-entry.
            if (above != leapAbove)                 // breaches the surface / re-enters
            {
                leapAbove = above;
                CreatureEffects.Splash(body, lat, lon, def.size);
                if (effects != null) effects.Fire(EmitWhen.Leap);
            }
        }

        // ------------------------------------------------------ sessile ------
        // rooted/floating lifeforms just pose; a close intruder only sets them off

        void ThinkSessile(float dt, bool threat, double tDist)
        {
            targetSpeed = 0f;
            speed = 0f;
            // While spent, `stateTimer` holds the regrow time set by `UpdateBurst`; when it runs
            // out the creature reappears idle.
            if (state == CreatureState.Spent)
            {
                stateTimer -= dt;
                if (stateTimer <= 0f) { SetHidden(false); Enter(CreatureState.Idle, 0f); }
                return;
            }
            // A burst is triggered by a threat within the trigger range plus half the creature's
            // size.
            if (def.burst != null && threat
                && tDist < def.burst.triggerRange + def.size * 0.5)
            {
                Enter(CreatureState.Burst, def.burst.duration);
                if (effects != null) effects.Fire(EmitWhen.Burst);
                // The message is posted only when the threatening vessel is the active one.
                if (!string.IsNullOrEmpty(def.burst.message)
                    && threatVessel == FlightGlobals.ActiveVessel)
                    ScreenMessages.PostScreenMessage(def.burst.message,
                        4f, ScreenMessageStyle.UPPER_LEFT);
                // a touched colony cascades through its neighbours
                if (XenoSpawner.Instance != null)
                    foreach (var o in XenoSpawner.Instance.Creatures)
                        if (o != null && o != this && o.def == def
                            && o.state == CreatureState.Idle
                            && (o.WorldPos - WorldPos).magnitude < def.size * 4f)
                            o.stateTimer = -1f;
            }
            else
            {
                // Without a burst, a threat inside the larger of `fleeDistance` and 2 × size makes
                // it Flee; `Enter` is called only on a change, so the state timer is not restarted
                // on every tick.
                bool flinch = threat && tDist < Math.Max(def.fleeDistance, def.size * 2.0);
                CreatureState want = flinch ? CreatureState.Flee : CreatureState.Idle;
                if (state != want) Enter(want, 0f);
            }
        }

        void UpdateBurst(float p)
        {
            targetSpeed = 0f;
            if (p >= 1f)
            {
                // After bursting, it hides and waits `regrowTime` in the Spent state, which
                // `ThinkSessile` counts down.
                Enter(CreatureState.Spent, 0f);
                SetHidden(true);
                stateTimer = def.burst.regrowTime;
            }
        }

        // ------------------------------------------------------ colony -------
        // a floater hovering over its sessile host; the host tracks its
        // colonists.
        public CreatureController colonyHost;
        ColonyMode colonyMode;
        float colonyTimer;
        float colonyAngle;
        float colonyAngSpeed;
        float colonyOrbitR;
        float colonyOrbitH;
        float perchYaw;
        Vector3 perchLocal;
        Vector3 preyPoint;
        Vector3 catchFrom;
        float regrowTimer;
        float feedMsgCooldown;
        float swarmCheck;
        bool preyRoll;
        /// <summary>
        /// Held on the host; `TickColony` prunes it against each colonist's `colonyHost`.
        /// </summary>
        public readonly List<CreatureController> colonists = new List<CreatureController>();

        public void AttachToHost(CreatureController host)
        {
            colonyHost = host;
            // Guards against a duplicate entry if it is attached twice.
            if (!host.colonists.Contains(this)) host.colonists.Add(this);
            ColonyInfo c = host.def.colony;
            // Taking the square root of a uniform random number spreads perches evenly over the
            // disc rather than bunching them at the centre.
            float a = Rand(0f, Mathf.PI * 2f), r = c.perchRadius * Mathf.Sqrt(Rand(0f, 1f));
            // The height falls by `perchDrop` × r², so outer perches sit lower, like a dome.
            // Radius 2, height 1 and drop 0.3 put a rim perch at −0.2.
            perchLocal = new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r,
                c.perchHeight - c.perchDrop * r * r);
            perchYaw = Rand(0f, 360f);
            colonyMode = ColonyMode.Perch;
            colonyTimer = Rand(2f, 20f);
            SnapToPerch();
        }

        void TickColony(float dt)
        {
            // Destroyed colonists (Unity null) and ones now attached elsewhere are removed before
            // the count is checked.
            colonists.RemoveAll(c => c == null || c.colonyHost != this);
            if (feedMsgCooldown > 0f) feedMsgCooldown -= dt;

            bool room = colonists.Count < def.colony.max && XenoSpawner.Instance != null;
            // While the colony is full, or there is no spawner, the timer is held at full, so a
            // new colonist comes a whole `regrowTime` after room opens.
            if (!room) { regrowTimer = def.colony.regrowTime; return; }
            regrowTimer -= dt;
            if (regrowTimer <= 0f)
            {
                regrowTimer = def.colony.regrowTime;
                XenoSpawner.Instance.SpawnColonist(this);
            }
        }

        void OnColonistEaten(CreatureController prey)
        {
            colonists.Remove(prey);
            if (feedMsgCooldown > 0f || string.IsNullOrEmpty(def.colony.feedMessage)) return;
            if (FlightGlobals.ActiveVessel == null) return;
            // The feed message is shown only with an active vessel within 600 m, at most once
            // every 90 s, and only if the kind has text for it.
            if ((FlightGlobals.ActiveVessel.GetWorldPos3D() - WorldPos).magnitude > 600.0) return;
            feedMsgCooldown = 90f;
            ScreenMessages.PostScreenMessage("<color=#C8E08A>" + def.colony.feedMessage + "</color>",
                5f, ScreenMessageStyle.UPPER_LEFT);
        }

        bool UpdateColonist(float dt)
        {
            CreatureController host = colonyHost;
            // A lost host detaches the colonist and grounds it; returning false hands it back to
            // normal behaviour.
            if (host == null || host.def == null || host.def.colony == null)
            { colonyHost = null; airborne = false; return false; }

            ColonyInfo c = host.def.colony;
            colonyTimer -= dt;
            swarmCheck -= dt;
            // The timer is only restarted while perched or returning, so in other modes it keeps
            // running down and the check happens on the first tick back.
            if (swarmCheck <= 0f)
            {
                // someone reaching for the weed: the perched and returning swarm out to defend it
                if (colonyMode == ColonyMode.Perch || colonyMode == ColonyMode.Return)
                {
                    swarmCheck = 1f;
                    if (VesselNear(host, c.swarmDistance))
                        StartSortie(c, Rand(15f, 30f), false);
                }
            }

            switch (colonyMode)
            {
                case ColonyMode.Perch:
                    // A perched colonist is re-snapped on every tick, so it moves and turns with
                    // the host.
                    SnapToPerch();
                    if (colonyTimer <= 0f)
                    {
                        if (Rand(0f, 1f) < c.sortieChance) StartSortie(c, Rand(8f, 20f), true);
                        else colonyTimer = Rand(6f, 20f);
                    }
                    break;

                case ColonyMode.Sortie:
                    // The orbit is laid out on the map axes around the host (`hostFrame` false),
                    // so it does not turn with the host's heading.
                    colonyAngle += colonyAngSpeed * dt;
                    Vector3 p = new Vector3(Mathf.Cos(colonyAngle) * colonyOrbitR,
                        Mathf.Sin(colonyAngle) * colonyOrbitR, colonyOrbitH);
                    FlyToward(host, p, false, def.speed, dt);
                    if (colonyTimer <= 0f)
                    {
                        // The prey roll is made when the sortie starts; it sends the floater down
                        // to a point within the tendril radius, 0.8–1.2 × `tendrilDepth` below the
                        // host.
                        if (preyRoll)
                        {
                            float a = Rand(0f, Mathf.PI * 2f);
                            float r = Rand(0.4f, 1f) * c.tendrilRadius;
                            preyPoint = new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r,
                                -c.tendrilDepth * Rand(0.8f, 1.2f));
                            colonyMode = ColonyMode.Prey;
                            colonyTimer = 25f;
                        }
                        else
                        {
                            colonyMode = ColonyMode.Return;
                            colonyTimer = 20f;
                        }
                    }
                    break;

                case ColonyMode.Return:
                    // Returns at 0.7 × speed and perches once within 0.4, or after 20 s
                    // regardless.
                    if (FlyToward(host, perchLocal, true, def.speed * 0.7f, dt) < 0.4
                        || colonyTimer <= 0f)
                    {
                        colonyMode = ColonyMode.Perch;
                        colonyTimer = Rand(8f, 30f);
                    }
                    break;

                case ColonyMode.Prey:
                    // Counts as caught within 1.0 of the prey point, or after 25 s.
                    if (FlyToward(host, preyPoint, false, def.speed * 0.6f, dt) < 1.0
                        || colonyTimer <= 0f)
                    {
                        colonyMode = ColonyMode.Caught;
                        colonyTimer = 7f;
                        catchFrom = preyPoint;
                        Enter(CreatureState.Alert, 0f);
                        speed = 0f;
                    }
                    break;

                case ColonyMode.Caught:
                    // Progress t runs from 0 to 1 over the 7 s hold. The first 15% keeps it at the
                    // catch point, then it is smoothstepped toward `hideAt`. At 3.5 s left, t =
                    // 0.5 and the blend input is 0.41.
                    float t = 1f - Mathf.Clamp01(colonyTimer / 7f);
                    // the tendril reels the floater back in to the body: close to
                    // the host it rises and shrinks into the weed
                    Vector3 hideAt = new Vector3(catchFrom.x * 0.3f, catchFrom.y * 0.3f,
                        -host.def.size * 0.28f);
                    Vector3 pos = Vector3.Lerp(catchFrom, hideAt,
                        Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.15f) / 0.85f)));
                    SetHostPoint(host, pos, false);
                    state = CreatureState.Alert;   // animate the tendril, not a glide
                    airborne = true;
                    speed = 0f;
                    vSpeed = 0f;
                    // Over the last 30% of the reel-in it shrinks from full size down to 0.15.
                    if (t > 0.7f)
                        transform.localScale = Vector3.one
                            * Mathf.Lerp(1f, 0.15f, (t - 0.7f) / 0.3f);
                    if (colonyTimer <= 0f)
                    {
                        // The host is told first so it can drop the colonist from its list and
                        // post the message; then the colonist destroys its own object.
                        host.OnColonistEaten(this);
                        colonyHost = null;
                        Destroy(gameObject);
                    }
                    break;
            }
            return true;
        }

        void StartSortie(ColonyInfo c, float duration, bool mayStray)
        {
            colonyMode = ColonyMode.Sortie;
            colonyTimer = duration;
            colonyOrbitR = c.orbitRadius * Rand(0.7f, 1.3f);
            colonyOrbitH = c.orbitHeight + Rand(-8f, 10f);
            // Angular speed is speed / max(5, radius) rad/s, at least 0.05, with a random
            // direction. Speed 4 and radius 10 give 0.4 rad/s, about 15.7 s per circle.
            colonyAngSpeed = (Rand(0f, 1f) < 0.5f ? -1f : 1f)
                * Mathf.Max(0.05f, def.speed / Mathf.Max(5f, colonyOrbitR));
            colonyAngle = Rand(0f, Mathf.PI * 2f);
            preyRoll = mayStray && Rand(0f, 1f) < c.preyChance;
            Enter(CreatureState.Wander, 0f);
        }

        void SnapToPerch()
        {
            SetHostPoint(colonyHost, perchLocal, true);
            // The perch yaw is kept relative to the host's heading, wrapped to 0–360.
            heading = (colonyHost.heading + perchYaw) % 360.0;
            state = CreatureState.Idle;
            airborne = false;
            speed = 0f;
            vSpeed = 0f;
        }

        static bool VesselNear(CreatureController h, float range)
        {
            Vessel v = FlightGlobals.ActiveVessel;
            // Only the active vessel on the host's body counts.
            return v != null && v.mainBody == h.body
                && (v.GetWorldPos3D() - h.WorldPos).magnitude < range;
        }

        void HostPoint(CreatureController h, Vector3 local, bool hostFrame,
            out double la, out double lo, out double al)
        {
            double x = local.x, y = local.y;
            if (hostFrame)
            {
                // Rotates local (x east, y north) by the host's heading, so local +y points along
                // the host's facing: at heading 90°, (0, 1) becomes 1 m east.
                double hr = h.heading * (Math.PI / 180.0);
                x = local.x * Math.Cos(hr) + local.y * Math.Sin(hr);
                y = -local.x * Math.Sin(hr) + local.y * Math.Cos(hr);
            }
            la = h.lat; lo = h.lon;
            Geo.Offset(body, ref la, ref lo, y, x);    // y north, x east
            // The altitude is the host's altitude plus z; negative z puts the point under the
            // host.
            al = h.alt + local.z;                       // z is depth, negative under
        }

        void SetHostPoint(CreatureController h, Vector3 local, bool hostFrame)
        {
            // Writes straight into this creature's own position fields.
            HostPoint(h, local, hostFrame, out lat, out lon, out alt);
        }

        // fly toward a point, keeping up with the host; returns the distance left
        double FlyToward(CreatureController h, Vector3 local, bool hostFrame,
            float spd, float dt)
        {
            double la, lo, al;
            HostPoint(h, local, hostFrame, out la, out lo, out al);
            double dN, dE;
            Geo.Delta(body, lat, lon, la, lo, out dN, out dE);
            double dVert = al - alt;
            double dist = Math.Sqrt(dN * dN + dE * dE + dVert * dVert);

            // Each call puts the colonist into the airborne glide pose, even when it has already
            // arrived.
            state = CreatureState.Wander;       // glide pose
            airborne = true;
            if (dist < 1e-3) return 0;
            // The step adds the host's own speed to the floater's, so it keeps up with a moving
            // host. With 10 left, speed 3, host speed 1 and dt 0.5, it moves 2 and returns 8.
            double step = Math.Min(dist, (spd + h.speed) * dt);
            double k = step / dist;
            Geo.Offset(body, ref lat, ref lon, dN * k, dE * k);
            alt += dVert * k;
            vSpeed = (float)(dVert * k / Math.Max(1e-3, (double)dt));
            speed = spd;
            // The heading is updated only when more than 0.1 m of horizontal distance remains, so
            // it does not spin on the near-zero offsets at arrival.
            if (dN * dN + dE * dE > 0.01)
                targetHeading = heading =
                    (Math.Atan2(dE, dN) * (180.0 / Math.PI) + 360.0) % 360.0;
            return dist - step;
        }

        // ------------------------------------------------------ state --------
        Transform[] stompFeet;
        float[] footMin;
        bool[] footLifted;
        bool stompReady;

        Transform[] graspT;
        Vessel grabTarget;
        Vessel held;
        float grabCooldown;
        float holdDmgTick;
        float holdHp0;
        float ignoreTimer;
        Vector3 heldComLocal;
        Vector3 lastGrasp;
        Vector3 graspVel;
        Quaternion heldRel;
        bool haveLastGrasp;
        readonly List<Collider> ignoredParts = new List<Collider>();

        public CreatureHealth health;
        float aggroTick;
        float sporeCooldown;
        float sporeTick;
        static int sporeWarnings;
        Transform sporeMuzzle;
        bool muzzleLooked;
        Vessel sporeTarget;
        bool sporeFired;
        float extinctionDeath = -1f;
        float airSpit = -1f;

        public LifeformDef def;
        public CelestialBody body;
        /// <summary>
        /// Position on `body` as latitude and longitude with an altitude, where negative values are
        /// below the surface; heading is in degrees.
        /// </summary>
        public double lat;
        public double lon;
        public double alt;
        public double heading;
        public CreatureController leader;
        public Vector2 groupOffset;
        public bool observed;
        public bool airborne;
        public float vSpeed;
        public Vessel rider;
        public RideInput input;
        public float stamina;
        ICreatureRig rig;
        public float speed;
        /// <summary>
        /// `speed` is eased toward this; the capture code sets it to 0 and slows `speed` by a fixed
        /// rate per second.
        /// </summary>
        float targetSpeed;
        double targetHeading;
        /// <summary>
        /// Countdown for the current state; the sedation code holds it at 9999, and Spent uses it
        /// to time regrowth.
        /// </summary>
        float stateTimer;
        float actionTimer;
        float actionDuration;
        float terrainTimer;
        /// <summary>
        /// The height the ground hop starts from and lands back on.
        /// </summary>
        double groundAlt;
        Vector3 groundNormal;
        /// <summary>
        /// `Net` lowers these for air-habitat kinds while they are held.
        /// </summary>
        float cruiseHeight;
        float cruiseTimer;
        float depth;
        float attackCooldown;
        bool attackHit;
        /// <summary>
        /// The capture code clamps this to zero or below to end a glide.
        /// </summary>
        float glideTimer;
        System.Random rng;
        bool placed;
        Renderer[] renderers;
        bool hidden;
        double flybyTargetLat;
        double flybyTargetLon;
        double flybyTargetAlt;
        bool flybyDone;
        float flybyCooldown;
        CreatureAudio audio;
        public LairInstance lair;
        public LairInstance homeLair;
        public double homeLat;
        public double homeLon;
        public float homeRadius;
        /// <summary>
        /// `ThinkProvoked` roars only when this is at or below zero, then resets it to
        /// `def.roar.cooldown`.
        /// </summary>
        float roarCooldown;
        float throwCooldown;
        bool thrown;
        Vessel threatVessel;
        public float FlapPulse;
        public string AnimOverride;
        public CreatureState state = CreatureState.Idle;
        public string biome = "";
        public string variant = "";

        float dTimer;
        float dBreathCd;
        float dBreathT;
        float dLoseTimer;
        float dTick;
        float dTerrTimer;
        float dRoarCd;
        float dStir;
        double dPerchLat;
        double dPerchLon;
        double dPerchAlt;
        double dLairAlt;
        double dFloorAhead;
        bool dPerchKnown;
        bool dSpotted;
        bool dWokeOnce;
        double dLandFromLat;
        double dLandFromLon;
        double dLandFromAlt;
        double dLandLat;
        double dLandLon;
        double dLandAlt;
        double dPatrolAng;
        Vessel dTarget;
        DragonBreath breath;
        double dWantAlt;
        DMode dNext;
        int dApproachStage;
        DMode dmode = DMode.Start;
        float dragonBank = 30f;
        int dPatrolDir = 1;

        float gamma;
        float fold;
        bool energyFlight;
        int stoopPhase;
        float stoopTimer;
        float streakTimer;
        float ridgeTimer;
        float ridgeV;
        double stoopTop;
        float ridgeTarget;
        int lastEnergyFrame = -10;
        float stoopCooldown = 8f;

        CreatureController huntTarget;
        float eatTimer;
        static float huntMsgCooldownUntil;
        public CreatureController caughtBy;
        float huntCooldown = -1f;
        float eatenTimer = -1f;
        float eatenDuration = 1f;

        float flank;
        float yawRate;
        float sepTimer;
        float whiskerTimer;
        float pauseTimer;
        float pauseCooldown;
        double sepTurn;
        double whiskerTurn;
        float gaitSeed = -1f;
        float speedBias = 1f;

        float lodTimer;
        int lodSlot;
        float pendingDt;
        bool lodHidden;
        bool lodReady;
        SkinnedMeshRenderer[] lodSkins;
        Animation[] lodAnims;
        float probeTimer;
        float airProbeTimer;
        int[] meshLevel;
        int lodMeshMax;
        static int slotCounter;
        float airTerr = float.NaN;

        bool metamorphing;
        float metaTimer;
        float metaCheck = 5f;

        Vessel throwTarget;
        GameObject heldRock;
        int routeStage;
        float blockedTimer;

        Vessel greetTarget;
        float greetTimer;
        float greetCooldown;
        float glanceTimer;
        float glanceCooldown;
        float personalTimer;
        bool leaving;
        double leaveLat;
        double leaveLon;
        float leaveDelay;
        float leaveTimer;
        int villagerKind = -1;

        /// <summary>
        /// A non-null pen makes `Lure` refuse.
        /// </summary>
        public ZooPen zooPen;
        public string zooResidentId;
        public bool zooFeeder;
        CreatureController zooChase;
        CreatureController zooFleeFrom;
        float zooChaseTimer;
        float zooEatTimer;
        float zooStalkTimer;
        float zooAlarmTimer;
        float zooGlassTimer;
        float zooSwimTimer;
        float zooThinkTimer;
        double zooStalkLat;
        double zooStalkLon;
        double zooAlarmBearing;
        double zooSwimY = double.NaN;

        public float convoHold;
        double convoBearing;

        /// <summary>
        /// A non-null caravan also makes `Lure` refuse.
        /// </summary>
        public CaravanRun caravan;
        public double roadS;
        public CreatureController caravanLeader;
        public float caravanGap;
        float roadTimer;
        public int roadDir = 1;
    }
}
