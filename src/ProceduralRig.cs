/*
 * Builds a creature body out of Unity primitive shapes for one of several body plans and animates
 * it procedurally each frame. Build copies the look settings, dispatches to a per-plan builder,
 * then scales the whole root by the creature size, so every builder works in units of the look's
 * own lengths. Builders create empty pivot transforms with primitives hanging under them and
 * record the moving parts in shared lists and fields together with their rest pose. Animate
 * advances one phase value and derives every pose from it and these rest values: legs, wings, body
 * bob, head, tail, spine wave and the floater's bell. The parts each plan creates decide which of
 * these run.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace Daltarex
{
    // Builds a primitive-based creature body per BodyPlan with simple procedural gait.
    public class ProceduralRig : MonoBehaviour, ICreatureRig
    {
        /// <summary>
        /// A swinging part: the pivot t is rotated from its rest rotation by sin(phase + phase
        /// offset) × amp degrees about axis.
        /// </summary>
        class Limb { public Transform t; public float phase; public Vector3 axis; public float amp; public Quaternion rest; }

        /// <summary>
        /// Look settings from the definition; the body plan chosen here decides which builder runs
        /// and which branches of Animate apply.
        /// </summary>
        ProceduralLook look;
        Transform body, head;
        readonly List<Limb> legs = new List<Limb>();
        readonly List<Limb> wings = new List<Limb>();
        /// <summary>
        /// Tail joints or serpent segments, with spineRest at the same index holding Euler angles
        /// for tails and local positions for serpents.
        /// </summary>
        readonly List<Transform> spine = new List<Transform>();
        readonly List<Vector3> spineRest = new List<Vector3>();
        Transform tailFin, bell;
        readonly List<Transform> tentacles = new List<Transform>();
        Vector3 bodyRest, bellScale;
        /// <summary>
        /// Gait phase in radians, shared by every part so limbs stay in step with each other.
        /// </summary>
        float phase;

        public static GameObject Build(LifeformDef def, string objName)
        {
            var root = new GameObject(objName);
            var r = root.AddComponent<ProceduralRig>();
            r.look = def.look;
            r.Construct();
            // Applied after construction so part offsets stay in look units; the 0.05 floor keeps
            // a zero or negative size from collapsing or mirroring the model.
            root.transform.localScale = Vector3.one * Mathf.Max(0.05f, def.size);
            return root;
        }

        Transform Prim(PrimitiveType type, Transform parent, Vector3 pos, Vector3 scale, Color c, Color glow, string n)
        {
            var g = GameObject.CreatePrimitive(type);
            g.name = n;
            // Colliders are removed so the body is visual only.
            var col = g.GetComponent<Collider>(); if (col != null) Destroy(col);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            g.transform.localScale = scale;
            var r = g.GetComponent<Renderer>();
            r.sharedMaterial = XenoMaterials.Get(c, glow);
            r.shadowCastingMode = ShadowCastingMode.On;
            g.layer = 0;
            return g.transform;
        }

        Transform Pivot(Transform parent, Vector3 pos, string n)
        {
            // An empty transform used as a joint, so the mesh can sit offset from the point it
            // rotates about.
            var g = new GameObject(n); g.transform.SetParent(parent, false); g.transform.localPosition = pos; return g.transform;
        }

        void Eyes(Transform h, float r, float forward)
        {
            int n = look.eyes;
            // A glow colour with every channel at or below 0.01 is replaced by black.
            var gl = look.glowColor.maxColorComponent > 0.01f ? look.glowColor : Color.black;
            for (int i = 0; i < n; i++)
            {
                // Eyes are spread evenly across x: with 3 eyes t is -0.5, 0, 0.5, so x is ±0.55r
                // and 0; a single eye sits centered, and 0 eyes builds none.
                float t = n == 1 ? 0f : (float)i / (n - 1) - 0.5f;
                float x = t * r * 1.1f;
                // With more than two eyes, odd-indexed ones are raised by 0.2r so the row
                // staggers.
                float y = r * 0.25f + (i % 2 == 1 && n > 2 ? r * 0.2f : 0f);
                Prim(PrimitiveType.Sphere, h, new Vector3(x, y, forward), Vector3.one * r * 0.28f,
                    new Color(0.05f, 0.05f, 0.05f), gl, "eye" + i);
            }
        }

        void Construct()
        {
            switch (look.bodyPlan)
            {
                case BodyPlan.Quadruped: BuildLegged(4); break;
                case BodyPlan.Hexapod: BuildLegged(6); break;
                case BodyPlan.Serpent: BuildSerpent(); break;
                case BodyPlan.Avian: BuildAvian(); break;
                case BodyPlan.Fish: BuildFish(); break;
                case BodyPlan.Floater: BuildFloater(); break;
                default: BuildBlob(); break;
            }
        }

        void BuildLegged(int legCount)
        {
            float L = look.bodyLength, W = look.bodyWidth, ll = look.legLength, hs = look.headSize;
            // Body height is the leg length plus a share of body width, so the hanging legs
            // roughly reach the ground.
            float rideH = ll + W * 0.35f;
            body = Pivot(transform, new Vector3(0, rideH, 0), "body");
            bodyRest = body.localPosition;

            if (legCount == 6) // arthropod: thorax + abdomen
            {
                Prim(PrimitiveType.Sphere, body, new Vector3(0, 0, L * 0.05f), new Vector3(W, W * 0.7f, L * 0.4f), look.color, Color.black, "thorax");
                Prim(PrimitiveType.Sphere, body, new Vector3(0, W * 0.05f, -L * 0.35f), new Vector3(W * 1.15f, W * 0.8f, L * 0.55f), look.accentColor, look.glowColor * 0.5f, "abdomen");
            }
            else
            {
                Prim(PrimitiveType.Sphere, body, Vector3.zero, new Vector3(W, W * 0.85f, L), look.color, Color.black, "torso");
                Prim(PrimitiveType.Sphere, body, new Vector3(0, W * 0.3f, -L * 0.05f), new Vector3(W * 0.6f, W * 0.4f, L * 0.8f), look.accentColor, look.glowColor * 0.5f, "back");
            }

            head = Pivot(body, new Vector3(0, W * 0.25f, L * 0.5f + hs * 0.3f), "headPivot");
            Prim(PrimitiveType.Sphere, head, Vector3.zero, new Vector3(hs, hs * 0.85f, hs * 1.2f), look.color, Color.black, "head");
            Eyes(head, hs, hs * 0.5f);
            if (legCount == 6)
            {
                for (int s = -1; s <= 1; s += 2)
                {
                    var ant = Pivot(head, new Vector3(s * hs * 0.25f, hs * 0.35f, hs * 0.3f), "antenna");
                    ant.localRotation = Quaternion.Euler(-35f, s * 20f, 0);
                    Prim(PrimitiveType.Cylinder, ant, new Vector3(0, hs * 0.5f, 0), new Vector3(0.04f, hs * 0.5f, 0.04f), look.accentColor, look.glowColor, "stalk");
                    // Antennae go into the legs list so they wiggle with the gait at a small 8°
                    // amplitude.
                    legs.Add(new Limb { t = ant, phase = s * 0.8f, axis = Vector3.right, amp = 8f, rest = ant.localRotation });
                }
            }

            int pairs = legCount / 2;
            for (int i = 0; i < pairs; i++)
            {
                // Leg pairs are spread from +0.32L to -0.32L along the body: three pairs sit at
                // 0.32L, 0 and -0.32L, two pairs at ±0.32L.
                float z = pairs == 1 ? 0f : Mathf.Lerp(L * 0.32f, -L * 0.32f, (float)i / (pairs - 1));
                for (int side = -1; side <= 1; side += 2)
                {
                    var hip = Pivot(body, new Vector3(side * W * 0.42f, -W * 0.15f, z), "hip");
                    if (legCount == 6) hip.localRotation = Quaternion.Euler(0, 0, side * 25f);
                    float thick = Mathf.Max(0.05f, W * (legCount == 6 ? 0.12f : 0.22f));
                    float ln = ll + W * 0.2f;
                    Prim(PrimitiveType.Cylinder, hip, new Vector3(0, -ln * 0.5f, 0), new Vector3(thick, ln * 0.5f, thick), look.accentColor, Color.black, "leg");
                    // The XOR puts diagonal legs in the same phase. For four legs front-left and
                    // rear-right share phase 0, giving a trot; for six, left-front, right-middle
                    // and left-rear share phase 0, giving a tripod gait.
                    float ph = ((i % 2 == 0) ^ (side > 0)) ? 0f : Mathf.PI;
                    legs.Add(new Limb { t = hip, phase = ph, axis = Vector3.right, amp = 28f, rest = hip.localRotation });
                }
            }

            if (look.tailLength > 0.01f)
            {
                var tp = Pivot(body, new Vector3(0, W * 0.1f, -L * 0.5f), "tail");
                int seg = 4;
                for (int s = 0; s < seg; s++)
                {
                    // Segments taper from 0.35W toward 0.1W; since s/seg tops out at 3/4, the last
                    // one is 0.1625W thick.
                    float th = Mathf.Lerp(W * 0.35f, W * 0.1f, (float)s / seg);
                    Prim(PrimitiveType.Sphere, tp, new Vector3(0, 0, -look.tailLength / seg * 0.5f),
                        new Vector3(th, th, look.tailLength / seg * 1.3f), look.color, Color.black, "tailSeg");
                    spine.Add(tp); spineRest.Add(tp.localEulerAngles);
                    // Each joint is a child of the previous one, so yaw applied in Animate adds up
                    // along the tail.
                    if (s < seg - 1) tp = Pivot(tp, new Vector3(0, 0, -look.tailLength / seg), "tailJoint");
                }
            }
        }

        void BuildSerpent()
        {
            float L = look.bodyLength, W = look.bodyWidth, h = look.headSize;
            int n = look.segments;
            // Segments are laid directly under the root from +L/2 backward, one segLength apart.
            float segL = L / n;
            for (int i = 0; i < n; i++)
            {
                float f = (float)i / (n - 1);
                // Thickness tapers with the square of the position, staying close to full width
                // near the head and narrowing to 0.35W at the tail.
                float thick = W * Mathf.Lerp(1f, 0.35f, f * f);
                var s = Pivot(transform, new Vector3(0, W * 0.5f, L * 0.5f - i * segL), "seg" + i);
                Prim(PrimitiveType.Sphere, s, Vector3.zero, new Vector3(thick, thick * 0.8f, segL * 1.6f),
                    i % 2 == 0 ? look.color : look.accentColor, i % 3 == 0 ? look.glowColor : Color.black, "segMesh");
                // Rest positions are stored so Animate can replace only x with the side-to-side
                // wave.
                spine.Add(s); spineRest.Add(s.localPosition);
            }
            // The head hangs off the first segment so it follows that segment's sway.
            head = Pivot(spine[0], new Vector3(0, W * 0.1f, segL * 0.6f + h * 0.4f), "head");
            Prim(PrimitiveType.Sphere, head, Vector3.zero, new Vector3(h * 1.1f, h * 0.7f, h * 1.4f), look.color, Color.black, "headMesh");
            Eyes(head, h, h * 0.55f);
        }

        void BuildAvian()
        {
            float L = look.bodyLength, W = look.bodyWidth, h = look.headSize;
            float ll = look.legLength;
            body = Pivot(transform, new Vector3(0, ll + W * 0.5f, 0), "body");
            bodyRest = body.localPosition;
            Prim(PrimitiveType.Sphere, body, Vector3.zero, new Vector3(W, W * 0.9f, L), look.color, Color.black, "torso");
            head = Pivot(body, new Vector3(0, W * 0.35f, L * 0.5f + h * 0.2f), "head");
            Prim(PrimitiveType.Sphere, head, Vector3.zero, Vector3.one * h, look.color, Color.black, "headMesh");
            Prim(PrimitiveType.Sphere, head, new Vector3(0, -h * 0.1f, h * 0.6f), new Vector3(h * 0.25f, h * 0.2f, h * 0.8f), look.accentColor, Color.black, "beak");
            Eyes(head, h, h * 0.4f);
            float span = look.wingSpan * 0.5f;
            for (int side = -1; side <= 1; side += 2)
            {
                var w = Pivot(body, new Vector3(side * W * 0.4f, W * 0.2f, L * 0.1f), "shoulder");
                Prim(PrimitiveType.Cube, w, new Vector3(side * span * 0.5f, 0, -L * 0.1f), new Vector3(span, 0.03f, L * 0.55f), look.accentColor, look.glowColor * 0.6f, "wing");
                Prim(PrimitiveType.Cube, w, new Vector3(side * span * 0.85f, 0, -L * 0.25f), new Vector3(span * 0.35f, 0.025f, L * 0.4f), look.color, Color.black, "wingtip");
                // The roll axis is mirrored by side, so the same angle lifts or lowers both wings
                // together.
                wings.Add(new Limb { t = w, phase = 0f, axis = Vector3.forward * side, amp = 38f, rest = w.localRotation });
            }
            tailFin = Pivot(body, new Vector3(0, 0, -L * 0.5f), "tail");
            Prim(PrimitiveType.Cube, tailFin, new Vector3(0, 0, -look.tailLength * 0.4f), new Vector3(W * 0.9f, 0.03f, look.tailLength * 0.8f), look.accentColor, Color.black, "tailFan");
            for (int side = -1; side <= 1; side += 2)
            {
                var hip = Pivot(body, new Vector3(side * W * 0.2f, -W * 0.3f, 0), "hip");
                Prim(PrimitiveType.Cylinder, hip, new Vector3(0, -ll * 0.5f, 0), new Vector3(0.05f, ll * 0.5f, 0.05f), look.accentColor, Color.black, "leg");
                // The two legs are half a cycle apart so they alternate.
                legs.Add(new Limb { t = hip, phase = side > 0 ? 0f : Mathf.PI, axis = Vector3.right, amp = 25f, rest = hip.localRotation });
            }
        }

        void BuildFish()
        {
            float L = look.bodyLength, W = look.bodyWidth, h = look.headSize;
            body = Pivot(transform, new Vector3(0, W * 0.5f, 0), "body");
            bodyRest = body.localPosition;
            Prim(PrimitiveType.Sphere, body, Vector3.zero, new Vector3(W * 0.6f, W, L), look.color, Color.black, "torso");
            Prim(PrimitiveType.Sphere, body, new Vector3(0, -W * 0.2f, 0.05f), new Vector3(W * 0.5f, W * 0.6f, L * 0.85f), look.accentColor, look.glowColor, "belly");
            Prim(PrimitiveType.Cube, body, new Vector3(0, W * 0.55f, -L * 0.05f), new Vector3(0.03f, W * 0.5f, L * 0.35f), look.accentColor, Color.black, "dorsal");
            head = Pivot(body, new Vector3(0, 0, L * 0.4f), "head");
            Eyes(head, h, h * 0.1f);
            tailFin = Pivot(body, new Vector3(0, 0, -L * 0.45f), "tailPivot");
            Prim(PrimitiveType.Cube, tailFin, new Vector3(0, 0, -look.tailLength * 0.35f), new Vector3(0.03f, W * 1.1f, look.tailLength * 0.7f), look.accentColor, look.glowColor * 0.5f, "tailFin");
            for (int side = -1; side <= 1; side += 2)
            {
                var pf = Pivot(body, new Vector3(side * W * 0.3f, -W * 0.15f, L * 0.15f), "pectoral");
                Prim(PrimitiveType.Cube, pf, new Vector3(side * W * 0.2f, 0, -0.05f), new Vector3(W * 0.4f, 0.02f, L * 0.15f), look.accentColor, Color.black, "fin");
                // Pectoral fins are driven as wings, with mirrored axes and opposite phases so
                // they paddle alternately.
                wings.Add(new Limb { t = pf, phase = side > 0 ? 0f : Mathf.PI, axis = Vector3.forward * side, amp = 20, rest = pf.localRotation });
            }
        }

        void BuildFloater()
        {
            float r = look.bodyWidth * 2f;
            float len = look.bodyLength;
            bell = Pivot(transform, new Vector3(0, len, 0), "bell");
            Prim(PrimitiveType.Sphere, bell, Vector3.zero, new Vector3(r, r * 0.6f, r), look.color, look.glowColor * 0.6f, "dome");
            Prim(PrimitiveType.Sphere, bell, new Vector3(0, -r * 0.12f, 0), new Vector3(r * 0.7f, r * 0.35f, r * 0.7f), look.accentColor, look.glowColor, "core");
            // Base scale for the pulse in Animate, which scales relative to this value.
            bellScale = bell.localScale;
            // Tentacle count comes from segments but is kept between 3 and 12.
            int n = Mathf.Clamp(look.segments, 3, 12);
            for (int i = 0; i < n; i++)
            {
                float ang = i * Mathf.PI * 2f / n;
                var t = Pivot(bell, new Vector3(Mathf.Cos(ang) * r * 0.35f, -r * 0.2f, Mathf.Sin(ang) * r * 0.35f), "tentacle" + i);
                float tl = len * 0.9f;
                Prim(PrimitiveType.Cylinder, t, new Vector3(0, -tl * 0.5f, 0), new Vector3(0.04f, tl * 0.5f, 0.04f), look.accentColor, look.glowColor, "strand");
                tentacles.Add(t);
            }
            // With eyes the bell doubles as head; Animate skips head turning when head is the
            // bell, so it is not rotated twice.
            if (look.eyes > 0) { head = bell; Eyes(bell, look.headSize, r * 0.45f); }
        }

        void BuildBlob()
        {
            float a = look.bodyWidth * 2f;
            body = Pivot(transform, new Vector3(0, a * 0.4f, 0), "body");
            bodyRest = body.localPosition;
            Prim(PrimitiveType.Sphere, body, Vector3.zero, new Vector3(a, a * 0.8f, a * look.bodyLength), look.color, look.glowColor * 0.4f, "blob");
            // The head is the body itself, so the head-turn step in Animate is skipped and the
            // eyes squash with the body.
            head = body;
            Eyes(body, look.headSize, a * 0.45f * look.bodyLength);
        }

        public void Animate(float dt, float speed, CreatureState state, bool airborne, float actionDuration)
        {
            if (state == CreatureState.Sleep) speed = 0f;
            // Airborne gliding is animated as wandering, which enables the intermittent wing hold
            // below.
            if (airborne && state == CreatureState.Glide) state = CreatureState.Wander;
            // Normalised movement: 0 at rest, reaching 1 at speed 0.5.
            float moving = Mathf.Clamp01(Mathf.Abs(speed) / 0.5f);
            // Gait cycles per second: at speed 0.5 a non-avian gets 1.9; avians use a faster base
            // of 3 that depends little on speed.
            float cycle = 1.2f + speed * 1.4f;
            if (look.bodyPlan == BodyPlan.Avian)
                cycle = 3f + speed * 0.3f;
            // Sleep slows the phase to 8%; an idle ground creature runs at 25% so it keeps
            // breathing motion; floaters and avians always run at full rate.
            float rate = state == CreatureState.Sleep ? 0.08f : (moving > 0.05f || look.bodyPlan == BodyPlan.Floater || look.bodyPlan == BodyPlan.Avian) ? 1f : 0.25f;
            phase += dt * cycle * Mathf.PI * 2 * rate;

            foreach (var l in legs)
            {
                // Swing is scaled by moving, so legs and antennae settle to their rest rotation
                // when stationary.
                float a = Mathf.Sin(phase + l.phase) * l.amp * moving;
                l.t.localRotation = l.rest * Quaternion.AngleAxis(a, l.axis);
            }

            // An avian flies when airborne, taking off, or moving faster than 0.5 in any state
            // other than Idle or Sleep.
            bool flying = look.bodyPlan == BodyPlan.Avian &&
                (airborne || state == CreatureState.Takeoff ||
                 (state != CreatureState.Idle && state != CreatureState.Sleep && speed > 0.5f));
            foreach (var w in wings)
            {
                // A grounded avian's wings only twitch by 4°; fish fins always use their full
                // amplitude.
                float amp = look.bodyPlan == BodyPlan.Avian ? (flying ? w.amp : 4f) : w.amp;
                float glide = look.bodyPlan == BodyPlan.Avian && state == CreatureState.Wander
                    ? Mathf.Clamp01(Mathf.Sin(phase * 0.13f) + 0.3f) : 1f;
                // The -70° offset folds a grounded avian's wings against the body.
                float a = Mathf.Sin(phase + w.phase) * amp * glide + (look.bodyPlan == BodyPlan.Avian && !flying ? -70f : 0f);
                w.t.localRotation = w.rest * Quaternion.AngleAxis(a, w.axis);
            }

            if (body != null && look.bodyPlan != BodyPlan.Floater)
            {
                // abs(sin) gives two bobs per gait cycle of up to 0.03 units, scaled by movement;
                // breathing uses Time.time, so it continues even when the phase barely moves.
                float bob = Mathf.Abs(Mathf.Sin(phase)) * 0.03f * moving;
                float breath = Mathf.Sin(Time.time * 1.7f) * 0.008f;
                body.localPosition = bodyRest + new Vector3(0, bob + breath, 0);
                if (look.bodyPlan == BodyPlan.Fish)
                    body.localRotation = Quaternion.Euler(0, Mathf.Sin(phase) * 6f, 0);
                if (look.bodyPlan == BodyPlan.Blob)
                {
                    // Squash-and-stretch.
                    float sq = 1f + Mathf.Sin(phase * 0.8f) * 0.08f * (0.4f + moving);
                    // x and z scale by 1/sqrt(sq) so the product of the three axes stays 1: sq =
                    // 1.08 gives about 0.962 on x and z.
                    body.localScale = new Vector3(1f / Mathf.Sqrt(sq), sq, 1f / Mathf.Sqrt(sq));
                }
            }

            if (head != null && head != body && head != bell)
            {
                // Idle creatures look around up to ±25° of yaw; Alert pitches the head by -15°;
                // any other state returns the head to straight ahead.
                float look_y = state == CreatureState.Idle ? Mathf.Sin(Time.time * 0.6f + phase * 0.05f) * 25f : 0f;
                float dip = state == CreatureState.Alert ? -15f : 0f;
                head.localRotation = Quaternion.Euler(dip, look_y, 0);
            }
            if (tailFin != null)
            {
                // Fish wag the tail ±30° in yaw; avians tilt the tail fan ±2.4° in pitch.
                float wag = Mathf.Sin(phase) * (look.bodyPlan == BodyPlan.Fish ? 30f : 8f);
                tailFin.localRotation = Quaternion.Euler(look.bodyPlan == BodyPlan.Avian ? wag * 0.3f : 0f,
                    look.bodyPlan == BodyPlan.Fish ? wag : 0f, 0);
            }

            if (look.bodyPlan == BodyPlan.Serpent)
            {
                float amp = look.bodyWidth * (0.6f + moving * 0.8f);
                for (int i = 0; i < spine.Count; i++)
                {
                    // f runs from 0 at the head toward 1 at the tail, so the wave grows from 30%
                    // to full amplitude down the body.
                    float f = (float)i / spine.Count;
                    var p = spineRest[i];
                    // Each segment lags the previous by 0.7 radians, sending the wave backward
                    // along the body; amplitude grows from 0.6W at rest to 1.4W at full movement.
                    p.x = Mathf.Sin(phase - i * 0.7f) * amp * Mathf.Lerp(0.3f, 1f, f);
                    spine[i].localPosition = p;
                }
            }
            else
            {
                // Tail joints keep their rest pitch and sway in yaw by 10° to 20° depending on
                // movement, each joint lagging by 0.6 radians so the sway travels down the tail.
                for (int i = 0; i < spine.Count; i++)
                    spine[i].localRotation = Quaternion.Euler(spineRest[i].x,
                        Mathf.Sin(Time.time * 2f + phase * 0.3f - i * 0.6f) * (10f + 10f * moving), 0);
            }

            if (bell != null)
            {
                float pulse = Mathf.Sin(phase * 0.5f);
                // The bell widens by up to 10% on x and z while flattening by up to 12% on y,
                // pulsing at half the gait rate.
                bell.localScale = new Vector3(bellScale.x * (1f + pulse * 0.1f), bellScale.y * (1f - pulse * 0.12f), bellScale.z * (1f + pulse * 0.1f));
                for (int i = 0; i < tentacles.Count; i++)
                    tentacles[i].localRotation = Quaternion.Euler(Mathf.Sin(phase * 0.5f + i) * 12f + speed * 6f, 0, Mathf.Cos(phase * 0.4f + i * 1.7f) * 10f);
            }
        }
    }
}
