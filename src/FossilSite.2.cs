/*
 * Places a fossil site on a body's surface and builds its look. Init stores the site's data, takes
 * a first altitude from the terrain height and calls Place. LateUpdate then calls Place every
 * frame until the site is grounded, is a landmark, or 8 seconds have passed. At that point it
 * parents the object to the terrain and turns itself off. Build is static and makes the geometry,
 * including child spheres named "beacon" that MarkStudied later hides by that name.
 */
using System;
using UnityEngine;

namespace Daltarex
{
    /// <summary>A fossil site on a body's surface: a model or primitive dig. Glues itself
    ///    to the terrain once grounded.</summary>
    public class FossilSite : MonoBehaviour
    {
        public FossilDef def;
        public CelestialBody body;
        public double lat;
        public double lon;
        public double alt;
        public string siteId;
        public bool studied;
        public bool announced; // seen/announced but not yet studied
        /// <summary>
        /// Place reads this only for landmarks, as a yaw about local up, so any negative value
        /// gives a yaw of 0.
        /// </summary>
        public double heading = -1; // degrees, for landmark sites; <0 = none
        /// <summary>
        /// Place, Pin and LateUpdate share these three fields: the ground normal, whether it is
        /// known, and how long the object has tried to settle.
        /// </summary>
        Vector3 normal;
        bool grounded;
        float glueTimer;
        public bool lairOwned;

        public Vector3d WorldPos => body.GetWorldSurfacePosition(lat, lon, alt);

        public void Init(FossilDef d, CelestialBody b, double la, double lo, string id, bool isStudied)
        {
            def = d;
            body = b;
            lat = la;
            lon = lo;
            siteId = id;
            studied = isStudied;
            // This is only a first estimate. On the first Place call, a non-landmark can replace
            // it with the height a raycast hits.
            alt = Geo.Terrain(b, la, lo);
            Place();
        }

        // Horizontal distance (ground-projected) from a world position to the nearest study point,
        // offset by the study zone: 0 inside the zone, the gap length outside it.
        public double DistanceTo(Vector3d p)
        {
            // Non-landmarks, and landmarks with no study points, use plain 3D distance to the site
            // origin with no zone offset.
            if (def == null || !def.landmark || def.studyPoints.Count == 0)
                return (WorldPos - p).magnitude;
            Vector3 up = Geo.Up(body, WorldPos);
            double best = double.MaxValue;
            foreach (Vector3 lp in def.studyPoints)
            {
                // Study points are in local space, so this object's current rotation and scale
                // apply to them.
                Vector3d wp = transform.TransformPoint(lp);
                Vector3d d = p - wp;
                // Removes the part of the offset along local up, leaving only the horizontal gap.
                d -= (Vector3d)up * Vector3d.Dot(d, up);
                best = Math.Min(best, d.magnitude);
            }
            // The landmark's range beyond the global study range shrinks the gap. For example,
            // best 30, studyRange 50 and FossilStudyRange 20 gives 30 - 30 = 0, which is inside
            // the zone; best 40 gives 10.
            return Math.Max(0, best - (def.studyRange - XenoSettings.FossilStudyRange));
        }

        // Re-anchor at a known-good altitude and treat the site as grounded.
        public void Pin(double altitude)
        {
            alt = altitude;
            grounded = true;
            // Only up is kept, as the ground normal, so the Place call below skips the raycast and
            // stands the site upright on the radial axis.
            Geo.Frame(body, lat, lon, out normal, out _, out _);
            Place();
        }

        public void MarkStudied()
        {
            studied = true;
            // This matches the name AddBeacon gives its sphere, so each beacon Build added under
            // this object is hidden.
            foreach (Renderer r in GetComponentsInChildren<Renderer>())
                if (r.gameObject.name == "beacon")
                    r.enabled = false;
        }

        void Place()
        {
            // Landmarks never raycast: they sit at alt and face north, turned by heading.
            if (def.landmark) // rooted to the ground and oriented to the sky
            {
                transform.position = WorldPos;
                Geo.Frame(body, lat, lon, out Vector3 up, out Vector3 n, out _);
                transform.rotation = Quaternion.LookRotation(n, up)
                    * Quaternion.Euler(0, (float)(heading >= 0 ? heading : 0), 0);
                return;
            }
            // Pin onto the ground once a raycast finds the terrain surface.
            if (!grounded)
            {
                // The ray starts 60 m above alt and reaches 200 m down. On a miss the normal comes
                // back zero, so this branch runs again next frame.
                double ground = Geo.GroundAltitude(body, lat, lon, alt, out Vector3 n, 60);
                if (n != Vector3.zero)
                {
                    // Sinks the site by 5% of its size so it beds into the ground. For example,
                    // size 4 puts it 0.2 m below the hit.
                    alt = ground - 0.05 * def.size;
                    normal = n;
                    grounded = true;
                }
            }
            transform.position = WorldPos;
            Geo.Frame(body, lat, lon, out Vector3 up2, out Vector3 north, out _);
            // Until a hit is found, the site is tilted to the body's radial up instead of the
            // terrain slope.
            Vector3 surfaceNormal = grounded ? normal : up2;
            // North is flattened onto the surface plane so LookRotation gets a forward vector at
            // right angles to the normal. The hash gives each siteId its own yaw, which stays the
            // same across sessions.
            transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(north, surfaceNormal), surfaceNormal)
                * Quaternion.Euler(0, XenoHash.Hash(siteId) % 360, 0);
        }

        // Re-pin after the terrain object has settled, then stop following.
        void LateUpdate()
        {
            // Body is null until Init runs, so nothing is placed before then.
            if (body == null)
                return;
            Place();
            glueTimer += Time.deltaTime;
            // Each exit condition stops the retries. Landmarks leave on the first frame, and
            // ungrounded sites leave after 8 s at the estimated altitude.
            if (grounded || def.landmark || glueTimer > 8f)
            {
                Transform anchor = body.pqsController != null ? body.pqsController.transform : body.transform;
                // Keeping the world position lets the site ride with the terrain after this.
                // Disabling the component ends the LateUpdate calls.
                transform.SetParent(anchor, true);
                enabled = false;
            }
        }

        /// <summary>Build the geometry: a 3D model when the package has one, otherwise an
        ///    abstract primitive dig.</summary>
        public static GameObject Build(FossilDef def, string objName, bool studied)
        {
            if (def.model != null)
            {
                GameObject prefab = GameDatabase.Instance.GetModelPrefab(def.model.path);
                if (prefab != null)
                {
                    GameObject root = new GameObject(objName);
                    GameObject instance = UnityEngine.Object.Instantiate(prefab);
                    instance.SetActive(true);
                    instance.transform.SetParent(root.transform, false);
                    instance.transform.localPosition = def.model.positionOffset;
                    instance.transform.localRotation = Quaternion.Euler(def.model.rotationOffset);
                    instance.transform.localScale = Vector3.one * def.model.scale;
                    // The model is decorative: never block the science scan ray.
                    foreach (Collider c in instance.GetComponentsInChildren<Collider>(true))
                        UnityEngine.Object.Destroy(c);
                    // The model's own scale and def.size multiply together, and size is not
                    // clamped here.
                    root.transform.localScale = Vector3.one * def.size;
                    // A landmark gets one beacon per study point, raised 4 beacon-sizes above it.
                    // Other models get a single default beacon.
                    if (def.landmark && def.studyPoints.Count > 0)
                        foreach (Vector3 sp in def.studyPoints)
                            AddBeacon(root.transform, studied, sp + Vector3.up * (def.beaconSize * 4), def.beaconSize);
                    else
                        AddBeacon(root.transform, studied);
                    return root;
                }
                XenoLog.Warn("Fossil model not found: " + def.model.path);
            }
            // This is reached when there is no model, and also when the model path failed to load.
            GameObject obj = new GameObject(objName);
            Color stone = new Color(0.42f, 0.38f, 0.34f);
            Color bone = def.color;
            // A shallow pit rim.
            Transform rim = Prim(PrimitiveType.Cube, obj.transform, new Vector3(0, 0.08f, 0),
                new Vector3(1.6f, 0.25f, 1.1f), stone, Color.black);
            // Gives the pit rim a slight tilt.
            rim.localRotation = Quaternion.Euler(4f, 0, -3f);
            switch (def.form)
            {
                case FossilForm.Shell: // an ammonite-like logarithmic spiral
                    // Spheres step 0.55 rad around a radius that grows by e^0.11 each step. At
                    // i=0, r=0.03 and s≈0.044. At i=25 the angle is 13.75 rad (about 2.2 turns),
                    // r≈0.47 and s≈0.24.
                    for (int i = 0; i < 26; i++)
                    {
                        float a = i * 0.55f;
                        float r = 0.03f * Mathf.Exp(0.11f * i);
                        float s = 0.03f + r * 0.45f;
                        Prim(PrimitiveType.Sphere, obj.transform, new Vector3(Mathf.Cos(a) * r, 0.22f, Mathf.Sin(a) * r),
                            new Vector3(s, s * 0.5f, s), bone, Color.black);
                    }
                    break;
                case FossilForm.Bones: // a ribcage and long bones
                    for (int i = 0; i < 9; i++)
                    {
                        // Nine vertebrae run from z=-0.45 to 0.43. Indices 2 to 6 each get a rib
                        // on both sides, 10 ribs in all, and the skull sphere sits beyond them at
                        // z=0.58.
                        float z = -0.45f + i * 0.11f;
                        Prim(PrimitiveType.Sphere, obj.transform, new Vector3(0, 0.22f, z),
                            new Vector3(0.09f, 0.05f, 0.08f), bone, Color.black);
                        if (i > 1 && i < 7)
                            for (int side = -1; side <= 1; side += 2)
                            {
                                Transform rib = Prim(PrimitiveType.Capsule, obj.transform,
                                    new Vector3(side * 0.17f, 0.21f, z), new Vector3(0.03f, 0.14f, 0.03f), bone, Color.black);
                                rib.localRotation = Quaternion.Euler(0, side * 15f, 90);
                            }
                    }
                    Prim(PrimitiveType.Sphere, obj.transform, new Vector3(0, 0.23f, 0.58f),
                        new Vector3(0.22f, 0.09f, 0.26f), bone, Color.black);
                    break;
                case FossilForm.Trackway: // dented tracks in coarse grain
                    // The rim is stretched into a long strip. Seven prints alternate sides every
                    // 0.42 from z=-1.3, and each print has three toes, with the outer ones set
                    // 0.05 back.
                    rim.localScale = new Vector3(1.2f, 0.12f, 3.2f);
                    for (int i = 0; i < 7; i++)
                    {
                        float side = i % 2 == 0 ? -0.22f : 0.22f;
                        float z = -1.3f + i * 0.42f;
                        for (int toe = -1; toe <= 1; toe++)
                            Prim(PrimitiveType.Sphere, obj.transform,
                                new Vector3(side + toe * 0.07f, 0.13f, z + Mathf.Abs(toe) * -0.05f + 0.1f),
                                new Vector3(0.05f, 0.02f, 0.12f), new Color(0.2f, 0.18f, 0.16f), Color.black);
                    }
                    break;
                case FossilForm.Stromatolite: // stacks of layered rock lenses, each with a rounded cap
                    // Stromatolites have no pit, so the rim is removed.
                    UnityEngine.Object.Destroy(rim.gameObject);
                    for (int step = 0; step < 7; step++)
                    {
                        float drift = step * 2.4f;
                        // Step 0 is centred. Later stacks sit 0.45 to 0.65 from the centre,
                        // turning 2.4 rad per step, and their height cycles through four values.
                        float az = step == 0 ? 0 : 0.45f + 0.1f * (step % 3);
                        float bend = 0.35f + 0.12f * (step % 4);
                        for (int lens = 0; lens < 4; lens++)
                        {
                            // Lenses narrow from 0.42 to 0.18 up each stack, and each later stack
                            // is 4% narrower. Bone and stone colours alternate.
                            float lensW = Mathf.Lerp(0.42f, 0.18f, lens / 3f) * (1 - step * 0.04f);
                            Prim(PrimitiveType.Cylinder, obj.transform,
                                new Vector3(Mathf.Cos(drift) * az, bend * lens / 4f + 0.05f, Mathf.Sin(drift) * az),
                                new Vector3(lensW, bend / 8f, lensW), lens % 2 == 0 ? bone : stone, Color.black);
                        }
                        // The cap sits at the top of its stack.
                        Prim(PrimitiveType.Sphere, obj.transform,
                            new Vector3(Mathf.Cos(drift) * az, bend + 0.02f, Mathf.Sin(drift) * az),
                            new Vector3(0.2f, 0.12f, 0.2f), bone, Color.black);
                    }
                    break;
                case FossilForm.Amber: // a glowing amber lump with a dark inclusion
                    Prim(PrimitiveType.Sphere, obj.transform, new Vector3(0, 0.30f, 0),
                        new Vector3(0.45f, 0.3f, 0.38f), new Color(0.9f, 0.55f, 0.1f), new Color(0.35f, 0.18f, 0.02f));
                    Prim(PrimitiveType.Sphere, obj.transform, new Vector3(0.03f, 0.31f, 0),
                        new Vector3(0.12f, 0.05f, 0.08f), new Color(0.1f, 0.07f, 0.05f), Color.black);
                    break;
            }
            // Unlike the model branch, the primitive scale never drops below 0.1.
            obj.transform.localScale = Vector3.one * Mathf.Max(0.1f, def.size);
            AddBeacon(obj.transform, studied);
            return obj;
        }

        /// <summary>The marker above a site — hidden once the site is studied.</summary>
        static void AddBeacon(Transform root, bool studied, Vector3? pos = null, float size = 0.12f)
        {
            // The position is in root-local space, so the default height of 1.4 scales with the
            // root.
            Transform beacon = Prim(PrimitiveType.Sphere, root, pos ?? new Vector3(0, 1.4f, 0), Vector3.one * size,
                new Color(0.5f, 1f, 0.7f), new Color(0.3f, 0.9f, 0.5f));
            beacon.gameObject.name = "beacon";
            // A site that is already studied is built with its beacon hidden.
            beacon.GetComponent<Renderer>().enabled = !studied;
        }

        /// <summary>A collider-less primitive using a shared material of the given colour and glow.</summary>
        static Transform Prim(PrimitiveType t, Transform parent, Vector3 pos, Vector3 scale, Color c, Color glow)
        {
            GameObject o = GameObject.CreatePrimitive(t);
            // Removing the collider keeps the primitives in line with the model branch, which
            // strips colliders so the scan ray is not blocked.
            Collider col = o.GetComponent<Collider>();
            if (col != null)
                UnityEngine.Object.Destroy(col);
            o.transform.SetParent(parent, false);
            o.transform.localPosition = pos;
            o.transform.localScale = scale;
            // All primitives with the same colour and glow share one material from XenoMaterials.
            o.GetComponent<Renderer>().sharedMaterial = XenoMaterials.Get(c, glow);
            return o.transform;
        }
    }
}
