/*
 * Provides three scene objects for creatures: thrown boulders, per-creature sound playback and
 * short-lived surface mounds. A boulder is built by the static Launch call, usually with a
 * velocity from Solve. After that its own FixedUpdate flies it, applying the body's gravity
 * itself. It ends at a terrain-height check (no-damage mode, trigger collider) or through physics
 * contacts (damage mode). Impact can be reached from the ground check, a collision or a trigger
 * hit; it plays a sound and startles nearby creatures through the spawner. CreatureAudio plays
 * nothing until Init runs. Its sibling CreatureController drives idle and footstep timing. Mounds
 * re-anchor to a latitude/longitude every frame and sink before being destroyed.
 */
using System;
using UnityEngine;

namespace Daltarex {

    // A rock thrown by an alien. Ballistic and gravity-affected, sized by its throw settings.
    // Damage is optional.
    public class Boulder : MonoBehaviour {

        CelestialBody body;
        Rigidbody rb;
        ThrowInfo info;
        SoundInfo sounds;
        AudioSource src;
        /// <summary>
        /// Body-relative position from the previous physics step, used to detect and undo sudden
        /// jumps of the world frame.
        /// </summary>
        Vector3d lastRel;
        /// <summary>
        /// Seconds since launch; both lifetime limits in FixedUpdate count from launch, not from
        /// landing.
        /// </summary>
        float life;
        /// <summary>
        /// Guards Impact so sound and startle happen once per rock.
        /// </summary>
        bool impacted;
        /// <summary>
        /// Copied from the settings at launch; selects a solid collider (true) or a trigger
        /// (false).
        /// </summary>
        bool damage;
        /// <summary>
        /// Set when a no-damage rock reaches the ground; it then turns kinematic and gets no more
        /// gravity.
        /// </summary>
        bool stopped;
        string thrower;

        /// <summary>
        /// Builds a collider-less, slightly squashed sphere; the same seed gives the same shape.
        /// Axis scales are x 1–1.25, y 0.8–1.0 and z 1–1.15 times the diameter, so radius 0.5 gives
        /// x between 1 and 1.25 m.
        /// </summary>
        public static GameObject MakeRock(string name, float radius, Color col, int seed) {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = name;
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            System.Random r = new System.Random(seed);
            go.transform.localScale = new Vector3(1f + (float)r.NextDouble() * 0.25f,
                0.8f + (float)r.NextDouble() * 0.2f, 1f + (float)r.NextDouble() * 0.15f) * radius * 2f;
            go.transform.localRotation = Quaternion.Euler((float)r.NextDouble() * 360, (float)r.NextDouble() * 360, 0);
            go.GetComponent<Renderer>().sharedMaterial = XenoMaterials.Get(col, Color.black);
            return go;
        }

        // Ballistic solve. Iterates for target lead so a moving target gets hit; pitch is the
        // lower arc of the range equation since boulders bias toward the ground-hugging throw.
        public static bool Solve(CelestialBody body, Vector3d from, Vector3d target, Vector3d targetVel,
                                 float speed, out Vector3 vel) {
            vel = Vector3.zero;
            Vector3 up = Geo.Up(body, from);
            // Gravity magnitude at the launch point, with 9.81 as a fallback where it is near
            // zero.
            float g = (float)FlightGlobals.getGeeForceAtPosition(from).magnitude;
            if (g < 0.01f)
                g = 9.81f;
            Vector3d aim = target;
            // Three passes: each computes the flight time to the current aim point and moves the
            // aim to where the target will be after that time; the last pass's velocity is the
            // result.
            for (int i = 0; i < 3; i++) {
                Vector3 d = (Vector3)(aim - from);
                // h is the aim's height above the launch point along local up; plane is the
                // horizontal offset.
                float h = Vector3.Dot(d, up);
                Vector3 plane = d - up * h;
                float dist = plane.magnitude;
                // Target almost straight above or below: a vertical toss at 30% speed.
                if (dist < 1f) {
                    vel = up * speed * 0.3f;
                    return true;
                }
                float v2 = speed * speed, v4 = v2 * v2;
                // Discriminant of the range equation tan θ = (v² − √(v⁴ − g(g·x² + 2h·v²))) /
                // (g·x). Example: speed 20, g 9.81, dist 30, h 0 gives disc ≈ 73388, so tan θ ≈
                // 0.439 and pitch ≈ 23.7°, which lands at 400·sin(47.4°)/9.81 ≈ 30 m.
                float disc = v4 - g * (g * dist * dist + 2f * h * v2);
                // A negative discriminant means out of reach; 45° gives the longest flat-ground
                // throw, so the rock lands short instead.
                float pitch = disc < 0f ? 45f * Mathf.Deg2Rad : Mathf.Atan((v2 - Mathf.Sqrt(disc)) / (g * dist));
                Vector3 toward = plane / dist;
                vel = (toward * Mathf.Cos(pitch) + up * Mathf.Sin(pitch)) * speed;
                // Flight time from horizontal speed, with a 1 m/s floor so a near-vertical pitch
                // cannot divide by zero.
                float t = dist / Mathf.Max(1f, speed * Mathf.Cos(pitch));
                aim = target + targetVel * (double)t;
            }
            return true;
        }

        public static Boulder Launch(CelestialBody body, Vector3d from, Vector3 vel, ThrowInfo t, SoundInfo s, CreatureController owner) {
            // Random seed, so each thrown rock has its own shape.
            GameObject go = MakeRock("XenoBoulder", t.radius, t.color, UnityEngine.Random.Range(0, 99999));
            go.transform.position = (Vector3)from;
            SphereCollider col = go.AddComponent<SphereCollider>();
            // Local radius, scaled by the transform to roughly match the rock's size.
            col.radius = 0.5f;

            Boulder b = go.AddComponent<Boulder>();
            b.body = body;
            b.info = t;
            b.sounds = s;
            b.thrower = owner != null ? owner.def.displayName : "something";
            b.damage = XenoSettings.ProjectileDamage;
            // A trigger passes through parts and routes contact to OnTriggerEnter; a solid
            // collider routes it to OnCollisionEnter.
            col.isTrigger = !b.damage;

            b.rb = go.AddComponent<Rigidbody>();
            b.rb.mass = Mathf.Max(0.1f, t.mass);
            // Unity gravity is one fixed vector, so FixedUpdate applies the body's gravity at the
            // rock's position instead.
            b.rb.useGravity = false;
            b.rb.drag = 0f;
            b.rb.angularDrag = 0.3f;
            b.rb.interpolation = RigidbodyInterpolation.Interpolate;
            // Continuous detection keeps a fast rock from passing through thin colliders between
            // steps.
            b.rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            b.rb.velocity = vel;
            b.rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 3f;
            // Seeds the reference that the first FixedUpdate compares against.
            b.lastRel = from - body.position;

            // The audio source exists only when an impact clip is configured; Impact checks src
            // for null.
            if (s != null && !string.IsNullOrEmpty(s.impact)) {
                b.src = go.AddComponent<AudioSource>();
                b.src.spatialBlend = 1f;
                b.src.rolloffMode = AudioRolloffMode.Linear;
                b.src.minDistance = 8f;
                b.src.maxDistance = Mathf.Max(100f, s.range);
                b.src.playOnAwake = false;
            }
            return b;
        }

        void FixedUpdate() {
            // Also removes a Boulder that was never set up through Launch.
            if (body == null || rb == null) {
                Destroy(gameObject);
                return;
            }
            float dt = Time.fixedDeltaTime;
            // If the rock's position relative to the body jumped further than its speed allows
            // (the world frame shifted under it), restore it from its last body-relative position.
            Vector3d rel = (Vector3d)rb.position - body.position;
            float speed = rb.velocity.magnitude;
            // Allowed drift is three steps of travel plus 20 m. At 30 m/s with a 0.02 s step that
            // is 21.8 m. The restored position is the last one advanced by one step of velocity.
            if ((rel - lastRel).magnitude > speed * dt * 3f + 20f) {
                rb.position = (Vector3)(body.position + lastRel + (Vector3d)(rb.velocity * dt));
                transform.position = rb.position;
                rel = (Vector3d)rb.position - body.position;
            }
            lastRel = rel;
            // Gravity stops once the rock has come to rest.
            if (!stopped)
                rb.AddForce((Vector3)FlightGlobals.getGeeForceAtPosition((Vector3d)rb.position), ForceMode.Acceleration);
            life += dt;

            if (!damage && !stopped) {
                // Visual rock: no collider round-trip, check terrain height directly.
                double alt = body.GetAltitude((Vector3d)rb.position);
                double la = body.GetLatitude((Vector3d)rb.position);
                double lo = body.GetLongitude((Vector3d)rb.position);
                // On ocean worlds the ground is never below sea level, so a rock stops on the
                // water surface.
                double ground = System.Math.Max(Geo.Terrain(body, la, lo), body.ocean ? 0 : double.MinValue);
                // Lands when its centre drops below 0.6 of its radius above the ground.
                if (alt < ground + info.radius * 0.6) {
                    Impact();
                    stopped = true;
                    rb.isKinematic = true;
                }
            }
            // Removed 30 s after launch, 12 s after launch once stopped, or when more than 50 m
            // below sea-level altitude.
            if (life > 30f || stopped && life > 12f || body.GetAltitude((Vector3d)rb.position) < -50d)
                Destroy(gameObject);
        }

        void Impact() {
            if (impacted)
                return;
            impacted = true;
            if (src != null) {
                // src was only created when sounds.impact is non-empty, so the path is present
                // here.
                AudioClip clip = GameDatabase.Instance.GetAudioClip(sounds.impact);
                if (clip != null) {
                    // Volume follows the game's ship-volume setting, clamped to 0–1.
                    src.volume = Mathf.Clamp01(sounds.volume * GameSettings.SHIP_VOLUME);
                    src.PlayOneShot(clip);
                }
            }
            // Splash: anything nearby reacts.
            XenoSpawner sp = XenoSpawner.Instance;
            if (sp != null) {
                foreach (CreatureController cc in sp.Creatures) {
                    // Creatures in a lair or being ridden ignore the splash.
                    if (cc == null || cc.lair != null || cc.Ridden)
                        continue;
                    // Within 60 m of the rock; Geo.Bearing gets the rock's coordinates first and
                    // the creature's second.
                    if ((cc.WorldPos - (Vector3d)rb.position).magnitude < 60d)
                        cc.Startle(Geo.Bearing(body,
                            body.GetLatitude((Vector3d)rb.position),
                            body.GetLongitude((Vector3d)rb.position), cc.lat, cc.lon));
                }
            }
        }

        void OnCollisionEnter(Collision c) {
            // Contacts under 3 m/s, such as rolling or resting, do nothing.
            if (c.relativeVelocity.magnitude < 3f)
                return;
            Impact();
            Part p = c.collider != null ? c.collider.GetComponentInParent<Part>() : null;
            if (p != null && p.vessel != null && p.vessel.isEVA) {
                Vessel v = p.vessel;
                // Only a kerbal on EVA hit faster than 8 m/s gets the message.
                if (c.relativeVelocity.magnitude > 8f)
                    ScreenMessages.PostScreenMessage("<color=#FFB060>" + v.vesselName +
                        " was flattened by a boulder hurled by the " + thrower + "!</color>", 5f, ScreenMessageStyle.UPPER_CENTER);
            }
        }

        // Without damage, contact with a vessel gives it a heavy shove (and a message for a
        // crew member on EVA) rather than harming it.
        void OnTriggerEnter(Collider other) {
            // Only trigger-mode rocks still in flight shove vessels.
            if (damage || stopped)
                return;
            Part p = other.GetComponentInParent<Part>();
            if (p == null || p.vessel == null)
                return;
            Impact();
            Vector3 dir = rb.velocity.normalized;
            // Velocity change of 0.35 × rock speed, capped at 12 m/s: 20 m/s gives 7 m/s, 40 m/s
            // gives 12.
            float kick = Mathf.Min(12f, rb.velocity.magnitude * 0.35f);
            // Every part gets the same velocity change, so the vessel moves as one.
            foreach (Part part in p.vessel.parts)
                if (part.Rigidbody != null)
                    part.Rigidbody.AddForce(dir * kick, ForceMode.VelocityChange);
            // The rock keeps 30% of its speed and continues on past the vessel.
            rb.velocity *= 0.3f;
            if (p.vessel.isEVA)
                ScreenMessages.PostScreenMessage("<color=#FFB060>" + p.vessel.vesselName +
                    " was bowled over by a boulder!</color>", 4f, ScreenMessageStyle.UPPER_CENTER);
        }
    }

    // Plays the configured sounds at a creature.
    public class CreatureAudio : MonoBehaviour {

        SoundInfo info;
        AudioSource src;
        /// <summary>
        /// Seeded per creature, so pitch jitter and idle timing repeat for the same seed.
        /// </summary>
        System.Random rng;
        float idleTimer;
        float stepTimer;
        /// <summary>
        /// Looked up lazily in Update from the same GameObject.
        /// </summary>
        CreatureController cc;

        public void Init(SoundInfo s, int seed) {
            info = s;
            rng = new System.Random(seed ^ 24301);
            src = gameObject.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 4f;
            src.maxDistance = Mathf.Max(10f, s.range);
            src.dopplerLevel = 1f;
            // The first idle call comes at a random point within one interval.
            idleTimer = (float)(rng.NextDouble() * s.idleInterval);
        }

        /// <summary>
        /// Returns null for an empty path; logs a warning on every call whose configured clip is
        /// missing.
        /// </summary>
        AudioClip Clip(string path) {
            if (string.IsNullOrEmpty(path))
                return null;
            AudioClip c = GameDatabase.Instance.GetAudioClip(path);
            if (c == null)
                XenoLog.Warn("Sound not found: " + path);
            return c;
        }

        public void Play(string path, float pitchJitter = 0.08f) {
            AudioClip c = Clip(path);
            if (c == null || src == null)
                return;
            // Pitch is the base times 1 ± jitter; the default 0.08 gives 0.92–1.08 of the base.
            src.pitch = info.pitch * (1f + (((float)rng.NextDouble() * 2f - 1f) * pitchJitter));
            src.volume = Mathf.Clamp01(info.volume * GameSettings.SHIP_VOLUME);
            src.PlayOneShot(c);
        }

        /// <summary>
        /// States without a case play nothing; Screech uses the flyby clip with wider jitter.
        /// </summary>
        public void OnState(CreatureState s) {
            switch (s) {
            case CreatureState.Alert:
                Play(info.alert);
                break;
            case CreatureState.Attack:
                Play(info.attack);
                break;
            case CreatureState.Flee:
                Play(info.flee);
                break;
            case CreatureState.Screech:
                Play(info.flyby, 0.12f);
                break;
            case CreatureState.Burrow:
                Play(info.dig);
                break;
            case CreatureState.Roar:
                Play(info.roar, 0.05f);
                break;
            }
        }

        void Update() {
            if (info == null)
                return;
            if (cc == null)
                cc = GetComponent<CreatureController>();
            Footsteps();
            // Footsteps run even when idle sounds are disabled.
            if (string.IsNullOrEmpty(info.idle) || info.idleInterval <= 0f)
                return;
            idleTimer -= Time.deltaTime;
            if (idleTimer > 0f)
                return;
            // Next interval is 0.5–1.5 × idleInterval. It is reset even while asleep, so a
            // sleeping creature skips that call rather than queuing it.
            idleTimer = info.idleInterval * (0.5f + (float)rng.NextDouble());
            if (cc != null && (cc.state == CreatureState.Sleep || cc.state == CreatureState.Underground))
                return;
            Play(info.idle);
        }

        // Stride cadence follows ground speed, relative to the move-anim calibration when a model
        // supplies one (so walking and sprinting clips step at their matching rates).
        void Footsteps() {
            if (string.IsNullOrEmpty(info.footstep) || info.stepInterval <= 0f || cc == null || cc.def == null)
                return;
            float sp = Mathf.Abs(cc.speed);
            if (cc.airborne || sp < 0.3f || cc.state == CreatureState.Underground) {
                // While not walking, the timer is capped at 30% of an interval, so the first step
                // after moving again comes soon.
                stepTimer = Mathf.Min(stepTimer, info.stepInterval * 0.3f);
                return;
            }
            float calib = cc.def.model != null && cc.def.model.moveAnimSpeed > 0f
                ? cc.def.model.moveAnimSpeed : Mathf.Max(0.5f, cc.def.speed);
            // Rate factor clamped to 0.3–2.5. With calib 4 and speed 8 the factor is 2, so a 0.5 s
            // stepInterval steps every 0.25 s.
            stepTimer -= Time.deltaTime * Mathf.Clamp(sp / calib, 0.3f, 2.5f);
            if (stepTimer > 0f)
                return;
            stepTimer = info.stepInterval;
            Play(info.footstep, 0.1f);
        }
    }

    // Short-lived surface mound left by a burrower; sits on the ground and fades away.
    public class SurfaceProp : MonoBehaviour {

        CelestialBody body;
        /// <summary>
        /// Surface anchor; alt is the ground height passed in by the caller.
        /// </summary>
        double lat, lon, alt;
        /// <summary>
        /// life is total seconds before removal; age is seconds elapsed.
        /// </summary>
        float life, age;
        Vector3 baseScale;

        public static void SpawnMound(CelestialBody b, double lat, double lon, double ground,
                                      float radius, Color col, float life) {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            go.name = "XenoMound";
            go.GetComponent<Renderer>().sharedMaterial = XenoMaterials.Get(col, Color.black);
            SurfaceProp p = go.AddComponent<SurfaceProp>();
            p.body = b;
            p.lat = lat;
            p.lon = lon;
            p.alt = ground;
            p.life = life;
            // A flat dome 2.2 radii wide and 0.7 radii tall.
            p.baseScale = new Vector3(radius * 2.2f, radius * 0.7f, radius * 2.2f);
            go.transform.localScale = p.baseScale;
            // Places the mound at once so it never renders at the origin; this also adds one frame
            // to age.
            p.LateUpdate();
        }

        void LateUpdate() {
            if (body == null) {
                Destroy(gameObject);
                return;
            }
            age += Time.deltaTime;
            if (age > life) {
                Destroy(gameObject);
                return;
            }
            // k stays 0 for the first 70% of life, then rises to 1 at the end.
            float k = Mathf.Clamp01((age - life * 0.7f) / (life * 0.3f));
            // Always sunk a quarter of its height, plus up to half its height more as k rises. For
            // radius 1 (height 0.7) it starts 0.175 m down and ends 0.525 m down.
            transform.position = (Vector3)body.GetWorldSurfacePosition(lat, lon, alt - baseScale.y * 0.25f - baseScale.y * 0.5f * k);
            // Recomputed each frame because the body's world position and rotation change.
            transform.rotation = Quaternion.FromToRotation(Vector3.up, (Vector3)body.GetSurfaceNVector(lat, lon));
        }
    }
}
