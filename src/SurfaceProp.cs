using UnityEngine;

namespace Daltarex
{
    // Displaced ground that sits on the terrain and sinks back after a while. Used for
    // burrow-exit mounds - a built-in primitive with a shared material.
    public class SurfaceProp : MonoBehaviour
    {
        CelestialBody body;
        double lat, lon, alt;
        float life;
        float age;
        Vector3 baseScale;

        // A raised dirt mound where something broke the ground.
        public static void SpawnMound(CelestialBody b, double lat, double lon,
                                      double ground, float radius, Color col, float life)
        {
            var m = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The collider is removed so the mound is visual only.
            Object.Destroy(m.GetComponent<Collider>());
            m.name = "XenoMound";
            m.GetComponent<Renderer>().sharedMaterial = XenoMaterials.Get(col, Color.black);
            var prop = m.AddComponent<SurfaceProp>();
            prop.body = b; prop.lat = lat; prop.lon = lon; prop.alt = ground; prop.life = life;
            // Flattened sphere: radius 2 gives a mound 4.4 m across and 1.4 m tall.
            prop.baseScale = new Vector3(radius * 2.2f, radius * 0.7f, radius * 2.2f);
            m.transform.localScale = prop.baseScale;
            // Placed at once so it is never drawn at the world origin for a frame.
            prop.LateUpdate();
        }

        void LateUpdate()
        {
            if (body == null) { Destroy(gameObject); return; }
            age += Time.deltaTime;
            // A life of zero or less removes the mound on its first frame.
            if (age > life) { Destroy(gameObject); return; }
            // Sink into the ground over the last 30% of its life.
            float settle = Mathf.Clamp01((age - life * 0.7f) / (life * 0.3f));
            // At rest the centre sits a quarter of the height below ground, leaving the top
            // quarter showing. Fully settled it sits three quarters down, with the top buried.
            transform.position = (Vector3)body.GetWorldSurfacePosition(
                lat, lon, alt - baseScale.y * 0.25f - baseScale.y * 0.5f * settle);
            transform.rotation = Quaternion.FromToRotation(Vector3.up, (Vector3)body.GetSurfaceNVector(lat, lon));
        }
    }
}
