/*
 * Steers, throttles and scripts each creature: heading and pace get Perlin-noise variation,
 * short-range separation and slope "whisker" probes, and rate-limited turning. It also covers
 * distance-based LOD for shadows, skinning, mesh variants, tick rate and terrain probing, plus
 * metamorphosis, lair-resident and villager behaviour, and rock throwing. SteerHeading turns
 * targetHeading into a steer value that TurnToward then chases, and the avoidance offsets are
 * refreshed on their own timers only at LOD 0–1. SetLod, ApplyVisibility and MeshLevelFor share
 * Lod, lodHidden, hidden and meshLevel, so visibility always follows the current LOD. A throw runs
 * StartThrow, then UpdateThrow with rising progress, then EndThrow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Daltarex
{
    public partial class CreatureController : MonoBehaviour
    {
        // ---- Natural steering -------------------------------------------------
        // Living things are biased systems wearing a noise costume: birds overshoot and come
        // back, insects stutter in bursts, walkers put a foreleg down before committing.

        double SteerHeading(float dt)
        {
            // A negative gaitSeed marks the gait as not yet set up, so InitGait runs lazily on the
            // first steer.
            if (gaitSeed < 0f) InitGait();
            // With natural steering off the creature aims straight at targetHeading, and both
            // avoidance offsets are zeroed so stale values cannot be added later.
            if (!NaturalSteering) { sepTurn = whiskerTurn = 0; return targetHeading; }
            float t = Time.time;
            float meander; // degrees
            switch (state)
            {
                // Meander amplitude in degrees for each state; states not listed get 8°.
                case CreatureState.Wander:  meander = 26f; break;
                case CreatureState.Follow:  meander = 16f; break;
                case CreatureState.Flee:    meander = 14f; break;
                case CreatureState.Approach:meander = 12f; break;
                default:                    meander = 8f;  break;
            }
            // Applied after the switch, so being provoked replaces the state's value rather than
            // scaling it.
            if (Provoked) meander = 11f;   // it knows what it wants; less dithering
            // A negative def.meander keeps the state default; otherwise it rescales against 26,
            // e.g. def.meander 13 turns Wander's 26° into 13° and Follow's 16° into 8°.
            if (def.meander >= 0f) meander *= def.meander / 26f; // birds sail straight
            if (def.swarm) meander *= 1.35f;                     // a swarm orbits its centre
            // Noise frequency is 0.5 for insects and 0.16 otherwise, times 2.5/size clamped to
            // 0.5–2.2, so small animals jitter faster: a size-1 walker gets 0.16×2.2=0.352, a
            // size-5 one 0.16×0.5=0.08; the 0.3 size floor keeps the division finite.
            float f = (Insectlike ? 0.5f : 0.16f) * Mathf.Clamp(2.5f / Mathf.Max(0.3f, def.size), 0.5f, 2.2f);
            // two foraging-path layers: the slow one is the free-ranging meander
            float wander = (Mathf.PerlinNoise(gaitSeed, t * f) - 0.5f) * 2f
                         + 0.4f * (Mathf.PerlinNoise(gaitSeed + 37.1f, t * f * 3.1f) - 0.5f) * 2f;
            // Each Perlin layer is mapped to about −1..1; the faster layer runs at 3.1× frequency
            // with 0.4 weight, so raw swings up to roughly ±1.4×meander degrees around
            // targetHeading.
            double raw = targetHeading + wander * meander;
            // Separation and whiskers only run at LOD 0 and 1; farther creatures drop both
            // offsets.
            if (Lod <= 1)
            {
                sepTimer -= dt;
                // Separation refreshes every 0.25–0.35 s at LOD 0 (the random part staggers
                // creatures) and every 0.6 s at LOD 1; between refreshes the last sepTurn is
                // reused.
                if (sepTimer <= 0f) { sepTimer = Lod == 0 ? 0.25f + Rand(0f, 0.1f) : 0.6f; UpdateSeparation(); }
                if (!Swimming)
                {
                    whiskerTimer -= dt;
                    // Whisker probes refresh every 0.35–0.45 s at LOD 0 or 0.9 s at LOD 1;
                    // swimmers skip slope probing entirely.
                    if (whiskerTimer <= 0f) { whiskerTimer = Lod == 0 ? 0.35f + Rand(0f, 0.1f) : 0.9f; UpdateWhiskers(); }
                }
                else whiskerTurn = 0;
            }
            else { sepTurn = 0; whiskerTurn = 0; }
            // avoidance acts around the wander, not against its running tally — otherwise a
            // pack of eight keeps accumulating turns and sails off heading the wrong way
            return raw + sepTurn + whiskerTurn;
        }

        /// <summary>
        /// Speed multiplier: speedBias wobbles ±12% on slow noise; insects that aren't fleeing also
        /// stop and start, returning 8% of the pace during a pause, and the cooldown does not run
        /// while paused.
        /// </summary>
        float PaceFactor(float dt)
        {
            if (!NaturalSteering) return 1f;
            float t = Time.time;
            float f = speedBias * (1f + 0.12f * (Mathf.PerlinNoise(gaitSeed + 91.3f, t * 0.35f) - 0.5f) * 2f);
            if (Insectlike && state != CreatureState.Flee)
            {
                if (pauseTimer > 0f) { pauseTimer -= dt; return f * 0.08f; }
                pauseCooldown -= dt;
                if (pauseCooldown <= 0f)
                {
                    // When the cooldown runs out, a 0.12–0.45 s pause is scheduled and takes
                    // effect on the next call; provoked insects wait less before the following
                    // one.
                    pauseTimer = Rand(0.12f, 0.45f);
                    pauseCooldown = Provoked ? Rand(1.2f, 3f) : Rand(1.5f, 5f);
                }
                else if (pauseCooldown < 0.4f) f *= 1.25f; // furtive starts after a pause
            }
            // The 25% boost above applies while less than 0.4 s of cooldown remains.
            return f;
        }

        /// <summary>
        /// Recomputes sepTurn: nearby creatures on the same body push this one away, weighted by
        /// closeness; the summed push becomes a turn toward the push direction, clamped to ±75°.
        /// </summary>
        void UpdateSeparation()
        {
            sepTurn = 0;
            XenoSpawner sp = XenoSpawner.Instance;
            if (sp == null) return;
            // Personal radius, e.g. size 1: max(1.7, 1.5)=1.7 m alone, but max(1.7, 3.0)=3.0 m in
            // a swarm.
            float r = Mathf.Max(def.size * 1.7f, def.swarm ? def.size * 2.2f + 0.8f : 1.5f);
            Vector3 myPos = transform.position;
            double ax = 0, ay = 0;
            int n = 0;

            var list = sp.Creatures;
            for (int ci = 0; ci < list.Count; ci++)
            {
                var o = list[ci];
                // Airborne neighbours are ignored, but this creature's own airborne flag is not
                // checked.
                if (o == null || o == this || o.body != body || o.airborne) continue;
                // A large neighbour widens the radius to 1.2× its own size, so small animals give
                // big ones more room.
                float pr = Mathf.Max(r, o.def.size * 1.2f);
                if ((o.transform.position - myPos).sqrMagnitude > pr * pr) continue;
                if (o.health != null && o.health.Dead) continue;
                Geo.Delta(body, lat, lon, o.lat, o.lon, out double dx, out double dy);
                double d = Math.Sqrt(dx * dx + dy * dy);
                // Coincident creatures get a random unit-ish direction with d=1, which avoids
                // dividing by zero and splits them apart.
                if (d < 1e-3) { dx = Rand(-1f, 1f); dy = Rand(-1f, 1f); d = 1; }
                // Quadratic falloff: with pr 2 and d 0.5, w=(0.75)²=0.5625; at d=pr it reaches 0.
                double w = 1 - d / pr; w *= w;
                ax -= dx / d * w;
                ay -= dy / d * w;
                // At most eight neighbours count, taken in list order rather than nearest first.
                if (++n >= 8) break;
            }
            if (n == 0) return;
            double mag = Math.Sqrt(ax * ax + ay * ay);
            if (mag < 1e-3) return; // perfectly balanced: carry on and orbit
            double push = Math.Atan2(ay, ax) * (180 / Math.PI);
            double diff = Mathf.DeltaAngle((float)heading, (float)push);
            // Turn scales with the angle to the push and its strength, e.g. 60° off with magnitude
            // 0.5 gives 60×0.5×0.7=21°.
            sepTurn = Math.Max(-75, Math.Min(75, diff * Math.Min(1, mag) * 0.7));
        }

        /// Largest surface gradient a few metres ahead on a given heading.
        double SlopeAhead(double hdg, double dist)
        {
            // Offsets along hdg (cos to the first Geo.Offset component, sin to the second) and
            // returns |height difference|/dist, so drops count like climbs: 3 m of change 10 m
            // ahead gives 0.3.
            double la = lat, lo = lon;
            Geo.Offset(body, ref la, ref lo, Math.Cos(hdg * (Math.PI / 180)) * dist, Math.Sin(hdg * (Math.PI / 180)) * dist);
            return Math.Abs(Geo.Terrain(body, la, lo) - groundAlt) / dist;
        }

        /// Whiskers: where the legs would walk into a wall, turn to find a way round liking
        /// one side. Only used in NaturalSteering mode.
        void UpdateWhiskers()
        {
            // While nearly stationary the existing turn halves each update instead of snapping
            // off.
            if (speed < 0.3f) { whiskerTurn *= 0.5; return; }
            // Look-ahead grows with speed and size, clamped to 3–30 m, e.g. speed 5, size 1 gives
            // 9 m.
            double look = Mathf.Clamp(speed * 1.6f + def.size, 3f, 30f);
            double max = def.maxSlope > 0 ? def.maxSlope : 1.4; // 1.4 ≈ the 55° wall threshold
            double slope = SlopeAhead(heading, look);
            // Clear ahead: the turn decays by half per update and is dropped once under 1°.
            if (slope <= max)
            {
                whiskerTurn *= 0.5;
                if (Math.Abs(whiskerTurn) < 1) whiskerTurn = 0;
                return;
            }
            // outer whiskers sample 40° to either side
            double l = SlopeAhead(heading - 40, look);
            double r = SlopeAhead(heading + 40, look);
            // Turn grows with how far the slope exceeds the limit: 0.2 over gives 60×0.8=48°,
            // saturating at 90° once 0.9 over.
            double turn = 60 * Math.Min(1.5, 0.6 + (slope - max));
            if (l > max && r > max) turn = 120; // dead end: turn hard
            // Turns toward the gentler side; a tie goes negative, toward the heading−40 probe, and
            // the 120° dead-end turn follows the same rule.
            whiskerTurn = l <= r ? -turn : turn;
        }

        /// <summary>
        /// Without natural steering, heading steps straight toward steer by at most turnRate·dt.
        /// With it, the desired yaw rate is 2.2×the remaining angle (10° off with turnRate 90 wants
        /// 22°/s), and yawRate accelerates toward that at 4×turnRate per second (8× for insects),
        /// giving overshoot and ease-in.
        /// </summary>
        void TurnToward(double steer, float turnRate, float dt)
        {
            double diff = Mathf.DeltaAngle((float)heading, (float)steer);
            if (!NaturalSteering)
            {
                yawRate = 0;
                // Adding 360 before the modulo keeps heading in 0–360 when the step is negative.
                heading = (heading + Mathf.Clamp((float)diff, -turnRate * dt, turnRate * dt) + 360) % 360;
                return;
            }
            // aim at a rate proportional to the remaining angle, then accelerate toward it —
            // gulls bank in, slugs pivot, dogs build up.
            float want = Mathf.Clamp((float)diff * 2.2f, -turnRate, turnRate);
            yawRate = Mathf.MoveTowards(yawRate, want, turnRate * (Insectlike ? 8f : 4f) * dt);
            heading = (heading + yawRate * dt + 360) % 360;
        }

        // ---- LOD --------------------------------------------------------------

        public int Lod { get; private set; }

        /// <summary>
        /// Gathers skins and animations including inactive children, assigns a slot 0–7 from a
        /// shared counter, and staggers the first LOD check by 0, 0.12, 0.24 or 0.36 s.
        /// MeshLevelFor treats Lod −1 like 0, so SetLod(0) won't refresh mesh visibility itself;
        /// hence the explicit ApplyVisibility.
        /// </summary>
        void InitLod()
        {
            lodSkins = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            lodAnims = GetComponentsInChildren<Animation>(true);
            lodSlot = slotCounter++ & 7;
            InitMeshLods();
            lodTimer = (lodSlot & 3) * 0.12f;
            Lod = -1;
            lodReady = true;
            SetLod(0);
            if (meshLevel != null) ApplyVisibility();
        }

        /// Per-creature distances: smaller animals fade sooner — by the time they are this far
        /// away most of what is used to recognise them is gone anyway.
        float LodNear => XenoSettings.LodNearDistance + def.size * 10;
        float LodFar => XenoSettings.LodFarDistance + def.size * 25;
        float LodCull => XenoSettings.LodCullDistance + def.size * XenoSettings.LodCullPerMetre;

        /// <summary>
        /// Recomputes the wanted level every 0.5 s after the staggered first check; ridden
        /// creatures, or LOD disabled, stay at 0.
        /// </summary>
        void UpdateLod(float dt)
        {
            if (!lodReady) InitLod();
            lodTimer -= dt;
            if (lodTimer > 0) return;
            lodTimer = 0.5f;

            int want;
            if (Ridden || !XenoSettings.LodEnabled) want = 0;
            else
            {
                Vector3d cam = CameraPos();
                double d = (WorldPos - cam).magnitude;
                // Thresholds are checked farthest first, so a creature beyond LodCull is 3 even if
                // the other settings overlap.
                want = d > LodCull ? 3 : d > LodFar ? 2 : d > LodNear ? 1 : 0;
                // anything doing something visible stays implemented a little longer
                if (want == 3 && (InAction || state == CreatureState.Flee) && d < LodCull * 1.5)
                    want = 2;
            }
            if (want != Lod) SetLod(want);
        }

        static Vector3d CameraPos()
        {
            // Distance is measured from the flight camera, then the active vessel, then the world
            // origin if neither exists.
            if (FlightCamera.fetch != null && FlightCamera.fetch.mainCamera != null)
                return FlightCamera.fetch.mainCamera.transform.position;
            return FlightGlobals.ActiveVessel != null ? FlightGlobals.ActiveVessel.GetWorldPos3D() : (Vector3d)Vector3.zero;
        }

        void SetLod(int l)
        {
            int prev = Lod;
            Lod = l;

            // Shadows only at level 0, and only when enabled and the creature is at least
            // ShadowMinSize.
            bool shadows = l == 0 && XenoSettings.CreatureShadows && def.size >= XenoSettings.ShadowMinSize;
            if (renderers != null)
                foreach (var r in renderers)
                    if (r != null) r.shadowCastingMode = shadows
                        ? UnityEngine.Rendering.ShadowCastingMode.On
                        : UnityEngine.Rendering.ShadowCastingMode.Off;

            // Skin weights drop from Auto to two bones at level 1 and one bone at levels 2–3.
            if (lodSkins != null)
                foreach (var sk in lodSkins)
                    if (sk != null) sk.quality = l == 0 ? SkinQuality.Auto
                                              : l == 1 ? SkinQuality.Bone2 : SkinQuality.Bone1;

            bool hide = l == 3;
            // When the hidden state is unchanged but the selected mesh variant differs, visibility
            // is refreshed here; a hidden-state change is refreshed below instead, so it never
            // runs twice.
            if (meshLevel != null && hide == lodHidden && MeshLevelFor(l) != MeshLevelFor(prev))
                ApplyVisibility();
            if (hide != lodHidden)
            {
                lodHidden = hide;
                ApplyVisibility();
                if (lodAnims != null)
                    foreach (var a in lodAnims)
                        if (a != null) a.enabled = !hide;
                // coming back from a distance the scene above may have shifted underneath
                if (!hide && prev == 3) Place();
            }

            // pendingDt only builds up while TickThisFrame throttles levels 2–3.
            if (prev >= 2 && l < 2) pendingDt = 0; // don't lump a backlog onto the next step
        }

        // ---- LOD mesh sets ----------------------------------------------------

        void InitMeshLods()
        {
            // Tags each renderer: "_lod1"→1, "_lod2"→2, a name whose "_lod1"/"_lod2" sibling
            // exists→0, anything else −1 (always shown). For "Body", "Body_lod1", "Horn" that
            // gives 0, 1, −1 with lodMeshMax 1; meshLevel stays null when no suffix is found.
            lodMeshMax = 0;
            meshLevel = null;
            if (renderers == null) return;

            var names = new HashSet<string>();
            foreach (var r in renderers)
                if (r != null) names.Add(r.name);

            var level = new int[renderers.Length];
            for (int i = 0; i < renderers.Length; i++)
            {
                var r = renderers[i];
                level[i] = -1;
                if (r == null) continue;
                if (r.name.EndsWith("_lod1"))
                { level[i] = 1; lodMeshMax = Math.Max(lodMeshMax, 1); }
                else if (r.name.EndsWith("_lod2"))
                { level[i] = 2; lodMeshMax = Math.Max(lodMeshMax, 2); }
                else if (names.Contains(r.name + "_lod1") || names.Contains(r.name + "_lod2"))
                    level[i] = 0; // has a cheaper variant elsewhere; this is the full-detail one
            }
            if (lodMeshMax > 0) meshLevel = level;
        }

        int MeshLevelFor(int l)
        {
            // Clamps the LOD to what the asset offers: Lod 3 with lodMeshMax 2 selects 2.
            int lv = Math.Min(Math.Max(l, 0), lodMeshMax);
            // lod1 is only used when the asset provides one
            if (lv == 1 && meshLevel != null && Array.IndexOf(meshLevel, 1) < 0) lv = 0;
            return lv;
        }

        void ApplyVisibility()
        {
            if (renderers == null) return;
            // A renderer shows only when neither hide flag is set and it is untagged (−1) or
            // tagged with the selected level.
            bool on = !hidden && !lodHidden;
            int lv = meshLevel != null ? MeshLevelFor(Lod) : 0;
            for (int i = 0; i < renderers.Length; i++)
            {
                var r = renderers[i];
                if (r == null) continue;
                int mine = meshLevel != null ? meshLevel[i] : -1;
                r.enabled = on && (mine < 0 || mine == lv);
            }
        }

        /// Out-of-range animals are stepped at a divisor instead of every frame. The skipped
        /// time is handed to the controller in one step so integrators that care about real
        /// seconds stay correct — only tick *rate* changes, not travel.
        bool TickThisFrame(float dt, out float tickDt)
        {
            // LOD 0–1 tick every frame with real dt.
            tickDt = dt;
            if (Lod < 2) return true;
            // Level 2 ticks every 3rd frame, level 3 every 8th, phase-shifted by lodSlot so
            // throttled creatures spread across frames.
            int div = Lod == 2 ? 3 : 8;
            pendingDt += dt;
            if ((Time.frameCount + lodSlot) % div != 0) return false;
            // The backlog is capped at 0.5 s, and any excess is dropped; at 60 fps level 2 gets
            // about 0.05 s per tick.
            tickDt = Mathf.Min(pendingDt, 0.5f);
            pendingDt = 0;
            return true;
        }

        /// Where the creature's feet are for this step. Unless a full probe is due, the answer
        /// comes from the last probe rather than being re-asked each tick.
        double ProbeTerrain(double nl, double no, bool flying, out Vector3 nrm, out bool fresh)
        {
            // nrm stays zero whenever no fresh ground probe ran, so callers should check fresh
            // before using it.
            nrm = Vector3.zero;
            fresh = false;
            if (flying)
            {
                // NaN airTerr means never probed; a flier re-probes every 0.1 s at LOD 0,
                // otherwise 0.25 s, once airProbeTimer runs out.
                if (airProbeTimer <= 0 || float.IsNaN(airTerr))
                {
                    airTerr = (float)XenoForest.Floor(body, nl, no, Geo.Terrain(body, nl, no));
                    airProbeTimer = Lod == 0 ? 0.1f : 0.25f;
                    fresh = true;
                }
                return airTerr;
            }
            // Ground creatures at LOD 0 (unless Air habitat) probe every call; others wait for
            // probeTimer, reset to 0.2 s at LOD 0–1 or 0.5 s beyond.
            if ((Lod == 0 && def.habitat != Habitat.Air) || probeTimer <= 0)
            {
                probeTimer = Lod <= 1 ? 0.2f : 0.5f;
                fresh = true;
                double open = Geo.GroundAltitude(body, nl, no, groundAlt, out nrm, HeadroomM);
                // A zero normal means GroundAltitude found no surface, so the forest floor over
                // raw terrain is used instead.
                if (nrm == Vector3.zero)
                    open = XenoForest.Floor(body, nl, no, Geo.Terrain(body, nl, no));
                return open;
            }
            return groundAlt; // hold height between probes; surface ahead ≈ surface beneath
        }

        // ---- metamorphosis ----------------------------------------------------

        void CheckMetamorph(float dt)
        {
            var m = def.metamorph;
            // Checks pause while busy or fleeing and resume afterward.
            if (InAction || state == CreatureState.Flee) return; // not while busy or fleeing
            metaCheck -= dt;
            if (metaCheck > 0) return;
            metaCheck = 5f;
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null || v.mainBody != body) return;
            if ((v.GetWorldPos3D() - WorldPos).magnitude > m.watchRange) return;
            // chance per check; expected total per 60 s = chance
            if (rng.NextDouble() > m.chance * (5.0 / 60.0)) return;
            StartMetamorph(v);
        }

        public void StartMetamorph(Vessel watcher = null)
        {
            // Ignored with no metamorph definition or while one is already running.
            if (def.metamorph == null || metamorphing) return;
            metamorphing = true;
            metaTimer = 0;
            speed = 0; targetSpeed = 0;
            leader = null;
            Enter(CreatureState.Alert, 0);
            if (watcher == null) watcher = FlightGlobals.ActiveVessel;
            // The message only shows when the watcher is within 800 m.
            if (!string.IsNullOrEmpty(def.metamorph.message) && watcher != null &&
                (watcher.GetWorldPos3D() - WorldPos).magnitude < 800)
                ScreenMessages.PostScreenMessage("<color=#B8E8FF>" + def.metamorph.message + "</color>",
                                                 6f, ScreenMessageStyle.UPPER_LEFT);
        }

        /// <summary>
        /// Runs each frame while metamorphing: holds the creature in Alert, swells it over
        /// swellTime (floored at 0.1 s to avoid dividing by zero), then lifts it with rise speed
        /// ramping up over 4 s while it spins 12°/s. Once it clears the threshold it splashes,
        /// spawns the intoDef form with the same heading, and destroys itself.
        /// </summary>
        void UpdateMetamorph(float dt)
        {
            var m = def.metamorph;
            metaTimer += dt;
            speed = 0; state = CreatureState.Alert;
            // swell the whole body
            float swell = Mathf.SmoothStep(0, 1, Mathf.Clamp01(metaTimer / Mathf.Max(0.1f, m.swellTime)));
            transform.localScale = Vector3.one * Mathf.Lerp(1f, m.swellScale, swell);
            if (metaTimer < m.swellTime) return;
            // lift off
            float f = Mathf.Clamp01((metaTimer - m.swellTime) / 4f);
            alt += m.riseSpeed * f * dt;
            heading = (heading + dt * 12) % 360; // tumbling upward
            vSpeed = m.riseSpeed * f;
            // Threshold scales with swollen size, e.g. size 2, swellScale 3 needs alt ≥ −0.9.
            if (alt < -def.size * m.swellScale * 0.15) return; // hasn't cleared the water yet
            // emerge
            CreatureEffects.Splash(body, lat, lon, def.size * m.swellScale);
            if (m.intoDef != null && XenoSpawner.Instance != null)
            {
                var into = XenoSpawner.Instance.Spawn(m.intoDef, body, lat, lon);
                if (into != null) into.EmergeAtSurface(heading);
            }
            metamorphing = false;
            Destroy(gameObject);
        }

        public void EmergeAtSurface(double hdg)
        {
            heading = targetHeading = hdg;
            // Altitude starts 0.2 above the ground, never below 0.2.
            alt = Math.Max(groundAlt, 0) + 0.2;
            cruiseHeight = Rand(def.minAltitude, def.maxAltitude);
            cruiseTimer = Rand(def.cruiseChangeMin, def.cruiseChangeMax);
            Place();
        }

        // ---- residents: sleep and lair ---------------------------------------

        double DistTo(double la, double lo) { Geo.Delta(body, lat, lon, la, lo, out double e, out double n); return Math.Sqrt(e * e + n * n); }
        double BearingTo(double la, double lo) => Geo.Bearing(body, lat, lon, la, lo);

        /// Walk until within `arrive` metres of the point. Returns true on arrival.
        bool WalkTo(double la, double lo, float spd, double arrive)
        {
            // Slows to 60% inside three arrival radii, e.g. arrive 10 at 25 m away; forces Wander
            // so the locomotion moves it.
            double d = DistTo(la, lo);
            if (d <= arrive) { targetSpeed = 0; return true; }
            targetHeading = BearingTo(la, lo);
            targetSpeed = d < arrive * 3 ? spd * 0.6f : spd;
            if (state != CreatureState.Wander) state = CreatureState.Wander;
            return false;
        }

        /// <summary>
        /// Priority order each think: sleeping, provoked memory, villager reactions, threat
        /// response, bedtime route, leaving the lair on waking, then pen roaming; each branch
        /// returns once it has decided.
        /// </summary>
        void ThinkResident(float dt)
        {
            var lr = lair;
            double td; double tb;
            bool threat = NearestThreat(out td, out tb);
            stateTimer -= dt;

            bool sleepTime = IsSleepTime();
            bool isHome = lr.Inside(lat, lon);

            // ---- asleep ----
            if (state == CreatureState.Sleep)
            {
                targetSpeed = 0;
                var s = def.sleep;
                // Wake chance is per second scaled by dt: wakeChance 0.5 at dt 0.02 is 1% per
                // frame.
                bool startled = threat && s != null && td < s.wakeDistance && rng.NextDouble() < s.wakeChance * dt;
                if (!sleepTime || startled)
                {
                    Enter(CreatureState.Alert, 0);
                    stateTimer = Rand(2f, 4f);
                    routeStage = 0;
                    // Only a natural wake opens the door; a startled creature leaves it shut.
                    if (!sleepTime) lr.SetDoor(true);
                    if (startled) targetHeading = tb; // fully awake: it can see what woke it
                }
                return;
            }

            // ---- provoked: it remembers who started this ----
            if (provokedTimer > 0 && ThinkProvoked(dt)) return;

            // ---- villager: it knows the town ----
            if (IsVillager)
            {
                if (VillagerReact(dt, threat, td, tb)) return;
                // For villagers, a threat not handled by VillagerReact is dropped so the
                // lair-guard logic below won't fire.
                threat = false;
            }

            // ---- awake ----
            float scareRange = def.roar != null ? Mathf.Max(def.roar.range, def.alertDistance) : def.alertDistance;
            if (threat && td < scareRange && threatVessel != null)
            {
                // inside the lair only a close vessel rouses it
                bool stepOutside = !isHome || td < 60;
                if (stepOutside)
                {
                    targetHeading = tb;
                    double vLat = threatVessel.latitude, vLon = threatVessel.longitude;
                    double dFromEntrance = lr.DistFromEntrance(vLat, vLon);

                    // ---- roar ----
                    if (def.roar != null && roarCooldown <= 0)
                    {
                        Enter(CreatureState.Roar, def.roar.duration);
                        roarCooldown = def.roar.cooldown;
                        ScareWildlife(def.roar.scareRadius);
                        if (td < 1500) ScreenMessages.PostScreenMessage(
                            "<color=#FF9050>A bellow shakes the hills...</color>", 3f, ScreenMessageStyle.UPPER_LEFT);
                        return;
                    }
                    if (def.attack != null && !def.attack.onlyWhenProvoked && td < def.attack.range)
                    {
                        // Attacks only when facing within 40°; if StartAttack did not enter
                        // Attack, it falls through to the other options.
                        if (Mathf.Abs(Mathf.DeltaAngle((float)heading, (float)tb)) < 40) StartAttack();
                        if (state == CreatureState.Attack) return;
                    }
                    // Throws need the target inside the min–max range and the creature facing
                    // within 30°.
                    if (def.throwing != null && throwCooldown <= 0 &&
                        td >= def.throwing.minRange && td <= def.throwing.maxRange &&
                        Mathf.Abs(Mathf.DeltaAngle((float)heading, (float)tb)) < 30)
                    { StartThrow(threatVessel); return; }

                    bool inDanger = def.attack != null && td < def.attack.range * 0.8;
                    // Approaches only while outside 80% of attack range and both the vessel and
                    // the creature are within the leash of the entrance; otherwise holds still in
                    // Alert. It charges at fleeSpeed inside 120 m.
                    if (!inDanger && (dFromEntrance < lr.def.leash) && (lr.DistFromEntrance(lat, lon) < lr.def.leash))
                    { state = CreatureState.Approach; targetSpeed = td < 120 ? def.fleeSpeed : def.speed; }
                    else { state = CreatureState.Alert; targetSpeed = 0; }
                    return;
                }
            }

            // routeStage 0 means walking to the entrance from outside, 1 means heading for the
            // den; once inside, stage 1 is set directly.
            if (sleepTime)
            {
                if (!isHome && routeStage == 0)
                {
                    if (WalkTo(lr.entranceLat, lr.entranceLon, def.speed, 10)) routeStage = 1;
                    return;
                }
                routeStage = 1;
                if (WalkTo(lr.denLat, lr.denLon, def.speed * 0.8f, 5))
                {
                    targetHeading = BearingTo(lr.entranceLat, lr.entranceLon);
                    // It sleeps only once facing the entrance within 15°; until then it idles with
                    // targetHeading toward the entrance. stateTimer 9999 leaves waking to bedtime
                    // ending or a startle.
                    if (Mathf.Abs(Mathf.DeltaAngle((float)heading, (float)targetHeading)) < 15f)
                    {
                        Enter(CreatureState.Sleep, 0);
                        stateTimer = 9999;
                        lr.SetDoor(false);
                    }
                    else state = CreatureState.Idle;
                }
                return;
            }

            // waking up: open the shutter, then come out
            lr.SetDoor(true);
            if (isHome)
            {
                // Awake inside the lair: head out, and reset routeStage for the next bedtime.
                WalkTo(lr.entranceLat, lr.entranceLon, def.speed * 0.8f, 6);
                routeStage = 0;
                return;
            }

            // outside and awake: pen behaviour
            if (state == CreatureState.Alert && stateTimer > 0) { targetSpeed = 0; return; }

            // Beyond the leash it walks back to the pen centre, then gets 4–8 s before choosing
            // again.
            if (lr.DistFromEntrance(lat, lon) > lr.def.leash)
            {
                WalkTo(lr.penLat, lr.penLon, def.speed, 20);
                stateTimer = Rand(4f, 8f);
                return;
            }

            // A new choice is made when the timer expires or when leaving Alert or Approach: 40%
            // rest for 6–16 s, otherwise wander for 8–20 s.
            if (stateTimer <= 0 || state == CreatureState.Alert || state == CreatureState.Approach)
            {
                bool rest = rng.NextDouble() < 0.4;
                state = rest ? CreatureState.Idle : CreatureState.Wander;
                stateTimer = rest ? Rand(6f, 16f) : Rand(8f, 20f);
                if (!rest)
                {
                    // pick a random spot within the pen
                    double tl = lr.penLat, tn = lr.penLon;
                    // Square root of a uniform draw spreads targets evenly over a disc of radius
                    // 0.55×leash, rather than bunching them at the centre.
                    float d = lr.def.leash * 0.55f * Mathf.Sqrt((float)rng.NextDouble());
                    float a = Rand(0f, 2f * Mathf.PI);
                    Geo.Offset(body, ref tl, ref tn, Math.Cos(a) * d, Math.Sin(a) * d);
                    targetHeading = BearingTo(tl, tn);
                }
            }
            targetSpeed = state == CreatureState.Idle ? 0 : def.speed * 0.7f;
        }

        /// A roar startles nearby wildlife that is neither ridden nor bound to a lair.
        void ScareWildlife(float radius)
        {
            // Startles creatures within the radius, measured in world space, passing each the
            // bearing from the roarer to them; ridden and lair-bound creatures are skipped.
            XenoSpawner sp = XenoSpawner.Instance;
            if (sp == null) return;
            Vector3d wp = WorldPos;
            foreach (var c in sp.Creatures)
                if (c != null && c != this && !c.Ridden && c.lair == null &&
                    (c.WorldPos - wp).magnitude < radius)
                    c.Startle(Geo.Bearing(body, lat, lon, c.lat, c.lon));
        }

        /// <summary>
        /// Enters Throw and starts the cooldown at once; any previous held rock is destroyed. The
        /// new rock is parented to the hand bone at releaseOffset and stays inactive until
        /// UpdateThrow shows it; if no hand is found, no rock is held.
        /// </summary>
        void StartThrow(Vessel target)
        {
            var th = def.throwing;
            throwTarget = target;
            Enter(CreatureState.Throw, th.duration);
            throwCooldown = th.cooldown;
            thrown = false;
            // a held rock until release
            if (heldRock != null) Destroy(heldRock);
            Transform hand = FindChildRecursive(th.hand);
            if (hand != null)
            {
                heldRock = Boulder.MakeRock("XenoHeldRock", th.radius, th.color, rng.Next());
                heldRock.transform.SetParent(hand, false);
                heldRock.transform.localPosition = th.releaseOffset;
                heldRock.SetActive(false);
            }
        }

        /// <summary>
        /// p is throw progress on the same scale as releaseTime; the creature keeps turning toward
        /// the target until release.
        /// </summary>
        void UpdateThrow(float p)
        {
            // spore species reuse this state for their not-quite-a-throw
            if (UpdateSporeThrow(p)) return;
            ThrowInfo th = def.throwing;
            if (throwTarget != null)
                targetHeading = Geo.Bearing(body, lat, lon, throwTarget.latitude, throwTarget.longitude);

            // rock appears as the arm rises, and swells from nothing so it reads as
            // being gathered rather than conjured. Scale is set in world dimensions.
            if (heldRock != null && !heldRock.activeSelf && p > th.releaseTime * 0.35f)
            {
                heldRock.SetActive(true);
                var ls = heldRock.transform.lossyScale;
                // Rescales by lossyScale so the world diameter is 2×radius: lossyScale.x 0.5 with
                // radius 0.3 multiplies localScale by 1.2.
                if (ls.x > 1e-4f) heldRock.transform.localScale
                    = heldRock.transform.localScale * (th.radius * 2f / ls.x);
            }
            // Release happens once per throw, on the first update at or past releaseTime.
            if (thrown || p < th.releaseTime) return;
            thrown = true;

            // release
            Vector3d from = heldRock != null
                ? (Vector3d)heldRock.transform.position
                : WorldPos + transform.up * (def.size * 0.85f);
            if (heldRock != null) { Destroy(heldRock); heldRock = null; }
            // With no target or a target on another body, the rock is already gone and nothing is
            // launched.
            if (throwTarget == null || throwTarget.mainBody != body) return;

            if (audio != null && def.sounds != null) audio.Play(def.sounds.throwSound, 0.08f);

            // Ballistic solve around the body's real gravity, lead-aware and accuracy-limited.
            Vector3d aim = throwTarget.CoM;
            double tf;
            Vector3 vel;
            // The target's surface velocity times lead is handed to the solver as target motion; a
            // false result launches nothing.
            if (!Boulder.Solve(body, from, aim, throwTarget.srf_velocity * th.lead, th.launchSpeed, out vel))
                return; // out of range
            Vector3 up = Geo.Up(body, from);
            Vector3 side = Vector3.Cross(up, vel).normalized;
            // tf estimates flight time as distance over speed (speed floored at 1), so the random
            // sideways velocity spread/tf moves the landing point about ±spread regardless of
            // range.
            tf = (aim - from).magnitude / Math.Max(1, vel.magnitude);
            vel += side * Rand(-th.spread, th.spread) / Mathf.Max(1f, (float)tf);

            Boulder.Launch(body, from, vel, th, def.sounds, this);
        }

        void EndThrow()
        {
            // Clears spore state, any held rock and the target, so an interrupted throw leaves
            // nothing behind.
            EndSporeThrow();
            if (heldRock != null) { Destroy(heldRock); heldRock = null; }
            throwTarget = null;
        }

        void OnDestroy()
        {
            if (heldRock != null) Destroy(heldRock);
        }

        /// Scenery wall between here and the next step, felt at knee and chest height.
        bool WallAhead(double nl, double no, double step)
        {
            // Projects the step onto the local horizontal plane and casts at 0.5 m and 1.3 m above
            // the feet, reaching the step length plus 0.45 m; a zero-length step never counts as
            // blocked.
            Vector3d pos = WorldPos;
            Vector3 up = Geo.Up(body, pos);
            Vector3d next = body.GetWorldSurfacePosition(nl, no, alt);
            Vector3 dir = Vector3.ProjectOnPlane((Vector3)(next - pos), up);
            if (dir.sqrMagnitude < 1e-8f) return false;
            dir.Normalize();
            foreach (float h in new[] { 0.5f, 1.3f })
                if (Geo.RaycastScenery((Vector3)pos + up * h, dir, out RaycastHit hit, (float)Math.Abs(step) + 0.45f)
                    && Vector3.Dot(hit.normal, up) < 0.6f)
                    return true;
            return false;
        }

        /// <summary>
        /// Snaps onto an indoor floor found by probing down from the forest floor; with no hit,
        /// altitude and normal stay as they were.
        /// </summary>
        public void SettleIndoors()
        {
            double floor = XenoForest.Floor(body, lat, lon, Geo.Terrain(body, lat, lon));
            double ground = Geo.GroundAltitude(body, lat, lon, floor, out Vector3 nrm, HeadroomM);
            if (nrm != Vector3.zero)
            {
                groundAlt = ground;
                alt = ground;
                groundNormal = nrm;
            }
        }

        // ---- villagers --------------------------------------------------------

        public bool IsVillager
        {
            get
            {
                // Only creatures with a home lair or lair can be villagers; villagerKind caches
                // the language check (−1 means not computed yet).
                if (homeLair == null && lair == null) return false;
                if (villagerKind < 0)
                    villagerKind = XenoLanguages.All.Values.Any(d => d.SpokenBy(def)) ? 1 : 0;
                return villagerKind == 1;
            }
        }

        bool Stationed => Is("merchant") || Is("warden");
        public string VariantName => variant;
        public bool AtWork => state != CreatureState.Sleep && !leaving;
        public double GroundGap => alt - Geo.Terrain(body, lat, lon);
        bool EagerGreeter => lair != null || Is("astronomer");

        /// <summary>
        /// Variant names compare case-insensitively.
        /// </summary>
        bool Is(string v) => string.Equals(variant, v, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Counts creatures other than except that are greeting v, leaving out eager greeters.
        /// </summary>
        static int Greeters(Vessel v, CreatureController except)
        {
            XenoSpawner sp = XenoSpawner.Instance;
            if (sp == null || v == null) return 0;
            int n = 0;
            foreach (var c in sp.Creatures)
                if (c != null && c != except && c.greetTarget == v && !c.EagerGreeter)
                    n++;
            return n;
        }

        /// <summary>
        /// Only sets up the departure; ThinkVillager waits out delay, then walks to the point.
        /// </summary>
        public void LeaveTown(double la, double lo, float delay)
        {
            leaving = true;
            leaveLat = la;
            leaveLon = lo;
            leaveDelay = delay;
            leaveTimer = 0;
            greetTarget = null;
        }

        void Vanish()
        {
            XenoSpawner sp = XenoSpawner.Instance;
            // Removing from the spawner list first stops later iterations of the list from finding
            // this creature.
            if (sp != null) sp.Creatures.Remove(this);
            Destroy(gameObject);
        }

        void ThinkVillager(float dt, bool threat, double tDist, double tBearing)
        {
            // During the delay, leaving falls through to normal villager behaviour; afterwards it
            // walks to the point, vanishing within 3 m or after 180 s. homeRadius 0 frees it from
            // its home area.
            if (leaving)
            {
                if (leaveDelay > 0) leaveDelay -= dt;
                else
                {
                    leaveTimer += dt;
                    if (state == CreatureState.Sleep) Enter(CreatureState.Idle, 0);
                    double d = DistTo(leaveLat, leaveLon);
                    if (d < 3 || leaveTimer > 180) { Vanish(); return; }
                    state = CreatureState.Wander;
                    targetHeading = Geo.Bearing(body, lat, lon, leaveLat, leaveLon);
                    targetSpeed = def.speed;
                    homeRadius = 0;
                    return;
                }
            }
            if (state == CreatureState.Sleep)
            {
                targetSpeed = 0;
                // A timer above 5000, such as the 9999 lair sleep, is treated as expired, so a
                // villager wakes once it is no longer sleep time.
                if ((stateTimer <= 0 || stateTimer > 5000) && !IsSleepTime())
                {
                    Enter(CreatureState.Idle, 0);
                    stateTimer = Rand(2f, 5f);
                }
                return;
            }
            if (VillagerReact(dt, threat, tDist, tBearing)) return;
            VillagerDay(dt);
        }
    }
}
