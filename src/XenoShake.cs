/*
 * Shakes the flight camera with a decaying noise offset. Impulse adopts an event's falloff-scaled
 * strength if it beats what is left of the current shake. The first call hooks Pre and Post onto
 * the camera callbacks. Pre offsets the camera before culling and Post removes the offset after
 * rendering.
 */
using UnityEngine;

namespace Daltarex
{
    // Camera shake: the flight camera is nudged by a noise offset just before it culls and
    // put back right after it renders, decaying from the strongest impulse felt.
    public static class XenoShake
    {
        static float amp;
        static float t0;
        static bool hooked;
        static Camera shaken;
        static Vector3 applied;

        public static void Impulse(Vector3 at, float radius, float strength)
        {
            Camera cam = Cam();
            if (cam == null || radius <= 0f || strength <= 0f) return;
            float dist = (cam.transform.position - at).magnitude;
            if (dist > radius) return;
            float falloff = 1f - dist / radius;
            // The quadratic falloff works like this: at 450 m inside a 900 m radius, falloff is
            // 0.5, so strength 0.6 becomes 0.15.
            float s = strength * falloff * falloff;
            if (s > Current())
            {
                amp = s;
                t0 = Time.time;
            }
            if (!hooked)
            {
                Camera.onPreCull += Pre;
                Camera.onPostRender += Post;
                hooked = true;
            }
        }

        static Camera Cam()
        {
            return FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
        }

        static float Current()
        {
            // The shake decays by e^-5 per second, so 0.6 drops below Pre's 0.004 cutoff in about
            // one second.
            return amp * Mathf.Exp(-(Time.time - t0) * 5f);
        }

        static void Pre(Camera c)
        {
            // A non-null shaken means an offset is still applied, so a second offset is never
            // stacked on it.
            if (shaken != null || c == null || c != Cam()) return;
            float a = Current();
            if (a < 0.004f || Time.timeScale <= 0f) return;
            // Each axis samples Perlin noise at its own coordinates, scaled to roughly ±a.
            float t = Time.time * 30f;
            applied = new Vector3(
                Mathf.PerlinNoise(t, 0.3f) - 0.5f,
                Mathf.PerlinNoise(0.7f, t) - 0.5f,
                Mathf.PerlinNoise(t, t * 0.5f) - 0.5f) * 2f * a;
            c.transform.position += applied;
            shaken = c;
        }

        static void Post(Camera c)
        {
            if (c == null || c != shaken) return;
            c.transform.position -= applied;
            applied = Vector3.zero;
            shaken = null;
        }
    }
}
