/*
 * Places a fossil dig site on a celestial body's surface and builds its visible model. Build makes
 * the model from a prefab, or from coloured primitives when there is no prefab, and adds beacons
 * to it. Init or Pin sets the position and calls Place. LateUpdate keeps calling Place each frame
 * until the site is grounded, is a landmark, or 8 seconds have passed. It then parents the object
 * to the body's terrain frame and disables itself. MarkStudied and AddBeacon both rely on beacons
 * being named "beacon".
 */
using System;
using UnityEngine;

namespace Daltarex
{
    /// A dig site on a body's surface. Can carry its own model.
    public class FossilSite : MonoBehaviour
    {
        public FossilDef def;
        public CelestialBody body;
        public double lat, lon;
        public double alt;
        public bool lairOwned;
        /// Landmark heading, degrees clockwise from north. Negative means none.
        public double heading = -1.0;
        public string siteId;
        public bool studied;
        public bool announced;

        /// <summary>
        /// The ground normal from the raycast, or the radial up from Pin. Place uses it as the
        /// site's up once grounded is true.
        /// </summary>
        Vector3 normal;
        bool grounded;
        /// <summary>
        /// Seconds of LateUpdate spent waiting for ground; after 8 the site is parented anyway.
        /// </summary>
        float glueTimer;

        public Vector3d WorldPos => body.GetWorldSurfacePosition(lat, lon, alt);

        /// Distance to the nearest landmark study point. Shrink-wrapped so a long
        /// ridge doesn't measure from its centre.
        public double DistanceTo(Vector3d p)
        {
            // Non-landmarks, and landmarks without study points, measure a plain straight-line
            // distance from the site origin.
            if (def == null || !def.landmark || def.studyPoints.Count == 0) return (WorldPos - p).magnitude;
            Vector3 up = Geo.Up(body, WorldPos);
            double best = double.MaxValue;
            foreach (Vector3 local in def.studyPoints)
            {
                // Study points are local to this object, so the transform's rotation and scale
                // apply to them.
                var wp = (Vector3d)transform.TransformPoint(local);
                var off = p - wp;
                // Removes the radial component, so height differences don't count; one up vector,
                // taken at the site origin, serves every point.
                off -= (Vector3d)up * Vector3d.Dot(off, (Vector3d)up);
                best = Math.Min(best, off.magnitude);
            }
            // Landmark ranges beyond the global study range widen the catch. For example, with
            // studyRange 50, FossilStudyRange 20 and best 70, the result is 40. Results never go
            // below 0.
            return Math.Max(0.0, best - (def.studyRange - XenoSettings.FossilStudyRange));
        }

        /// Pins the site at a known ground altitude.
        public void Pin(double altitude)
        {
            alt = altitude;
            grounded = true;
            Vector3 east, north;
            // The up vector from Frame goes into normal, so a pinned site stands along the radial
            // up rather than a terrain normal.
            Geo.Frame(body, lat, lon, out normal, out north, out east);
            Place();
        }

        public void Init(FossilDef d, CelestialBody b, double la, double lo, string id, bool isStudied)
        {
            def = d; body = b; lat = la; lon = lo; siteId = id; studied = isStudied;
            // Starts from the terrain height, or 0 without terrain. Place may then refine it with
            // a raycast.
            alt = Geo.Terrain(b, la, lo);
            Place();
        }

        /// Hides the beacons once the site has been studied.
        public void MarkStudied()
        {
            studied = true;
            foreach (var r in GetComponentsInChildren<Renderer>())
                if (r.gameObject.name == "beacon") r.enabled = false;
        }

        void Place()
        {
            if (def.landmark)
            {
                transform.position = (Vector3)WorldPos;
                Geo.Frame(body, lat, lon, out Vector3 lUp, out Vector3 lNorth, out Vector3 lEast);
                // LookRotation aligns local forward with north and local up with radial up, then
                // the heading turns the site about that up.
                transform.rotation = Quaternion.LookRotation(lNorth, lUp)
                                     * Quaternion.Euler(0f, (float)(heading >= 0.0 ? heading : 0.0), 0f);
                return;
            }

            if (!grounded)
            {
                // Casts down from 60 m above alt. On a miss, alt is left as it is and the next
                // LateUpdate tries again.
                double ground = Geo.GroundAltitude(body, lat, lon, alt, out Vector3 hitNormal);
                if (hitNormal != Vector3.zero)
                {
                    // sink slightly into the ground
                    alt = ground - 0.05 * def.size;
                    // For example, a site of size 2 ends up 0.1 m below the hit point.
                    normal = hitNormal;
                    grounded = true;
                }
            }

            transform.position = (Vector3)WorldPos;
            Geo.Frame(body, lat, lon, out Vector3 up, out Vector3 north, out Vector3 east);
            // North is projected onto the tilted plane so LookRotation gets a forward that is
            // perpendicular to siteUp. The yaw comes from siteId, so a given site gets the same
            // spin every time.
            Vector3 siteUp = grounded ? normal : up;
            // deterministic per-site spin
            transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(north, siteUp), siteUp)
                                 * Quaternion.Euler(0f, XenoHash.Hash(siteId) % 360u, 0f);
        }

        void LateUpdate()
        {
            if (body == null) return;
            Place();
            glueTimer += Time.deltaTime;
            // Landmarks and grounded sites stop at once; others wait up to 8 s for ground
            // colliders to appear.
            if (grounded || def.landmark || glueTimer > 8f)
            {
                // Keeping the world position while reparenting means the site then moves with the
                // terrain instead of being re-placed each frame.
                var frame = body.pqsController != null ? body.pqsController.transform : body.transform;
                transform.SetParent(frame, true);
                enabled = false;
            }
        }

        /// Gives every mesh of the model its own collider on the scenery layer.
        static void AddMeshColliders(GameObject m)
        {
            // Layer 15 matches Geo.SceneryMask. Each collider is a child with an identity local
            // transform, so it follows its mesh. Inactive meshes are included too.
            int n = 0;
            foreach (var mf in m.GetComponentsInChildren<MeshFilter>(true))
                if (mf.sharedMesh != null)
                {
                    var colGo = new GameObject(mf.name + "_collider");
                    colGo.layer = 15;
                    colGo.transform.SetParent(mf.transform, false);
                    colGo.AddComponent<MeshCollider>().sharedMesh = mf.sharedMesh;
                    n++;
                }
            XenoLog.Info($"Fossil model {m.name}: {n} mesh colliders");
        }

        // --------------- model ---------------

        /// Builds the site's model from its file, or a primitive stand-in when there is none.
        public static GameObject Build(FossilDef def, string objName, bool studied)
        {
            if (def.model != null)
            {
                var prefab = GameDatabase.Instance.GetModelPrefab(def.model.path);
                if (prefab != null)
                {
                    var holder = new GameObject(objName);
                    var m = UnityEngine.Object.Instantiate(prefab);
                    m.SetActive(true);
                    m.transform.SetParent(holder.transform, false);
                    m.transform.localPosition = def.model.positionOffset;
                    m.transform.localRotation = Quaternion.Euler(def.model.rotationOffset);
                    m.transform.localScale = Vector3.one * def.model.scale;
                    // Colliders that come with the prefab are removed, so the only colliders left
                    // are the mesh colliders added when collide is set.
                    foreach (var c in m.GetComponentsInChildren<Collider>(true)) Destroy(c);
                    if (def.model.collide) AddMeshColliders(m);
                    // The final size is def.size on the holder times model.scale on the child.
                    // Study-point beacons sit in holder space, so they scale with it.
                    holder.transform.localScale = Vector3.one * def.size;
                    // Landmarks get a beacon over each study point.
                    if (def.landmark && def.studyPoints.Count > 0)
                        foreach (var sp in def.studyPoints)
                            AddBeacon(holder.transform, studied,
                                      sp + Vector3.up * (def.beaconSize * 4f), def.beaconSize);
                    else
                        AddBeacon(holder.transform, studied);
                    return holder;
                }
                // When the prefab is missing, the code falls through to the primitive model below.
                XenoLog.Warn($"Fossil model not found: {def.model.path}");
            }

            var go = new GameObject(objName);

            // ground/matrix block
            var rock = new Color(0.42f, 0.38f, 0.34f);
            var fill = def.color;
            // Every form except Stromatolite keeps this tilted base block; Trackway reshapes it.
            var blk = Prim(PrimitiveType.Cube, go.transform,
                           new Vector3(0f, 0.08f, 0f), new Vector3(1.6f, 0.25f, 1.1f), rock, Color.black);
            blk.localRotation = Quaternion.Euler(4f, 0f, -3f);

            switch (def.form)
            {
                case FossilForm.Shell:
                {
                    // ammonite: coiled chambers, dark fill
                    for (int i = 0; i < 26; i++)
                    {
                        // Chambers step 0.55 rad around a spiral whose radius grows exponentially.
                        // At i = 25, r is about 0.47 and the chamber width k is about 0.24.
                        float a = i * 0.55f;
                        float r = 0.03f * Mathf.Exp(0.11f * i);
                        float k = 0.03f + r * 0.45f;
                        Prim(PrimitiveType.Sphere, go.transform,
                             new Vector3(Mathf.Cos(a) * r, 0.22f, Mathf.Sin(a) * r),
                             new Vector3(k, k * 0.5f, k), fill, Color.black);
                    }
                    break;
                }
                case FossilForm.Bones:
                {
                    // spine + ribs + skull
                    for (int i = 0; i < 9; i++)
                    {
                        // Nine vertebrae run along z from -0.45 to 0.43. Vertebrae 2 to 6 each get
                        // a rib on both sides, which makes ten ribs.
                        float x = -0.45f + i * 0.11f;
                        Prim(PrimitiveType.Sphere, go.transform, new Vector3(0f, 0.22f, x),
                             new Vector3(0.09f, 0.05f, 0.08f), fill, Color.black);
                        if (i > 1 && i < 7)
                            for (int s = -1; s <= 1; s += 2)
                            {
                                var rib = Prim(PrimitiveType.Capsule, go.transform,
                                               new Vector3(s * 0.17f, 0.21f, x),
                                               new Vector3(0.03f, 0.14f, 0.03f), fill, Color.black);
                                rib.localRotation = Quaternion.Euler(0f, s * 15f, 90f);
                            }
                    }
                    // The skull sits just past the last vertebra.
                    Prim(PrimitiveType.Sphere, go.transform, new Vector3(0f, 0.23f, 0.58f),
                         new Vector3(0.22f, 0.09f, 0.26f), fill, Color.black);
                    break;
                }
                case FossilForm.Trackway:
                {
                    // prints pressed into the block: three toes each, alternating strides
                    blk.localScale = new Vector3(1.2f, 0.12f, 3.2f);
                    for (int i = 0; i < 7; i++)
                    {
                        // Prints alternate left and right, seven strides from z -1.3 to 1.22.
                        float side = i % 2 == 0 ? -0.22f : 0.22f;
                        float z = -1.3f + i * 0.42f;
                        for (int toe = -1; toe <= 1; toe++)
                            Prim(PrimitiveType.Sphere, go.transform,
                                 new Vector3(side + toe * 0.07f, 0.13f, z + Mathf.Abs(toe) * -0.05f + 0.10f),
                                 new Vector3(0.05f, 0.02f, 0.12f), new Color(0.2f, 0.18f, 0.16f), Color.black);
                    }
                    break;
                }
                case FossilForm.Stromatolite:
                {
                    // Stromatolites stand on bare ground, so the block is removed.
                    UnityEngine.Object.Destroy(blk.gameObject);
                    for (int b = 0; b < 7; b++)
                    {
                        // Mound 0 sits at the centre. The others step 2.4 rad around it at radii
                        // cycling 0.45, 0.55, 0.65, and their heights cycle through 0.35 + 0.12·(b
                        // mod 4).
                        float a = b * 2.4f;
                        float off = b == 0 ? 0f : 0.45f + (b % 3) * 0.10f;
                        int levels = 4;
                        float h = 0.35f + (b % 4) * 0.12f;
                        for (int l = 0; l < levels; l++)
                        {
                            // Layer radius tapers from 0.42 at the base to 0.18 at the top,
                            // shrinks 4% per mound, and alternates fill and rock colours.
                            float f = Mathf.Lerp(0.42f, 0.18f, l / (float)(levels - 1));
                            float rad = f * (1f - b * 0.04f);
                            Prim(PrimitiveType.Cylinder, go.transform,
                                 new Vector3(Mathf.Cos(a) * off, h * l / (float)levels + 0.05f, Mathf.Sin(a) * off),
                                 new Vector3(rad, h / 8f, rad),
                                 l % 2 == 0 ? fill : rock, Color.black);
                        }
                        // domed cap on top
                        Prim(PrimitiveType.Sphere, go.transform,
                             new Vector3(Mathf.Cos(a) * off, h + 0.02f, Mathf.Sin(a) * off),
                             new Vector3(0.2f, 0.12f, 0.2f), fill, Color.black);
                    }
                    break;
                }
                case FossilForm.Amber:
                {
                    // resin with a dark inclusion
                    Prim(PrimitiveType.Sphere, go.transform, new Vector3(0, 0.3f, 0),
                         new Vector3(0.45f, 0.3f, 0.38f), new Color(0.9f, 0.55f, 0.1f), new Color(0.35f, 0.18f, 0.02f));
                    Prim(PrimitiveType.Sphere, go.transform, new Vector3(0.03f, 0.31f, 0),
                         new Vector3(0.12f, 0.05f, 0.08f), new Color(0.1f, 0.07f, 0.05f), Color.black);
                    break;
                }
            }

            // Unlike the prefab path, this path clamps the scale to at least 0.1.
            go.transform.localScale = Vector3.one * Mathf.Max(0.1f, def.size);
            AddBeacon(go.transform, studied);
            return go;
        }

        static void AddBeacon(Transform root, bool studied, Vector3? pos = null, float size = 0.12f)
        {
            // glowing marker above the site, hidden once studied
            var b = Prim(PrimitiveType.Sphere, root, pos ?? new Vector3(0, 1.4f, 0),
                         Vector3.one * size, new Color(0.5f, 1f, 0.7f), new Color(0.3f, 0.9f, 0.5f));
            b.gameObject.name = "beacon";          // MarkStudied finds it by this name
            // Beacons start hidden if the site is already studied, which matches what MarkStudied
            // would do later.
            b.GetComponent<Renderer>().enabled = !studied;
        }

        static Transform Prim(PrimitiveType t, Transform parent, Vector3 pos, Vector3 scale,
                              Color c, Color glow)
        {
            var go = GameObject.CreatePrimitive(t);
            var col = go.GetComponent<Collider>(); if (col != null) Destroy(col);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            // Each part's material is taken from XenoMaterials for its colour and glow pair.
            go.GetComponent<Renderer>().sharedMaterial = XenoMaterials.Get(c, glow);
            return go.transform;
        }
    }
}
