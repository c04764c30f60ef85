using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    // A ground feature registered with its body's surface objects so that it shows
    // up as a named point of interest.
    public class XenoAnomaly : PQSSurfaceObject
    {
        /// <summary>
        /// Keyed by id and kept across scene loads, so re-registering reuses the same object.
        /// </summary>
        private static readonly Dictionary<string, XenoAnomaly> all = new Dictionary<string, XenoAnomaly>();

        public string objectName;
        public string displayName;
        public CelestialBody body;
        public double lat;
        public double lon;
        public double alt;

        public override string SurfaceObjectName { get { return objectName; } }
        public override string DisplaySurfaceObjectName { get { return displayName; } }
        /// <summary>
        /// Surface position depends on body; reading it before Register sets body fails.
        /// </summary>
        public override Vector3d PlanetRelativePosition { get { return body.GetRelSurfaceNVector(lat, lon) * (body.Radius + alt); } }

        // Adds the anomaly to the body's surface-object list, reusing the object
        // already made for this id and replacing any earlier entry of the same name.
        public static void Register(CelestialBody b, string id, string display, double lat, double lon)
        {
            // Nothing is registered for a null body; any other failure is logged and swallowed.
            if (b == null) return;
            try
            {
                XenoAnomaly a;
                // A stored entry whose object was destroyed compares equal to null and is rebuilt.
                if (!all.TryGetValue(id, out a) || a == null)
                {
                    var go = new GameObject(id);
                    DontDestroyOnLoad(go);
                    a = go.AddComponent<XenoAnomaly>();
                    a.objectName = id;
                    all[id] = a;
                }

                a.displayName = display;
                a.body = b;
                a.lat = lat;
                a.lon = lon;
                // Two metres above the terrain.
                a.alt = Geo.Terrain(b, lat, lon) + 2.0;

                // Detach, place in world space, then parent to the body keeping
                // the world position.
                a.transform.SetParent(null, false);
                a.transform.position = b.GetWorldSurfacePosition(lat, lon, a.alt);
                // Parented to the body so it rotates with it; keeping world position preserves the
                // placement.
                a.transform.SetParent(b.bodyTransform != null ? b.bodyTransform : b.transform, true);

                var list = new List<PQSSurfaceObject>();
                // The array is rebuilt without this object or anything else of the same name, so
                // repeated calls never duplicate it.
                if (b.pqsSurfaceObjects != null)
                    foreach (PQSSurfaceObject o in b.pqsSurfaceObjects)
                        if (o != null && o != (PQSSurfaceObject)a && o.SurfaceObjectName != id)
                            list.Add(o);
                list.Add(a);
                b.pqsSurfaceObjects = list.ToArray();
            }
            catch (System.Exception ex) { XenoLog.Warn("Could not register anomaly " + id + ": " + ex.Message); }
        }
    }
}
