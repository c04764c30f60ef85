using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// Low point lights on a ZOO structure, on only while the exhibit lies in darkness (the home world's
    /// night). Built in code at the structure — no asset needed.
    /// </summary>
    public class ZooNightLights : MonoBehaviour
    {
        /// <summary>
        /// Seconds left until the next daylight check; it starts at 0, so the first Update
        /// evaluates at once.
        /// </summary>
        public CelestialBody body;
        public double lat, lon;
        private readonly System.Collections.Generic.List<Light> lights = new System.Collections.Generic.List<Light>();
        private float check;
        /// <summary>
        /// Null until the first check, so that check always writes the light state, even when the
        /// result is "off".
        /// </summary>
        private bool? on;

        public void Add(Vector3 localPos, float range)
        {
            GameObject g = new GameObject("nightLight");
            g.transform.SetParent(transform, false);
            g.transform.localPosition = localPos;
            Light l = g.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = range;
            l.intensity = 1.1f;
            l.color = new Color(1f, 0.82f, 0.58f);
            l.shadows = LightShadows.None;
            l.renderMode = LightRenderMode.ForcePixel;
            l.cullingMask = 229377;
            // Created off; the next periodic check turns it on if the exhibit is in darkness.
            l.enabled = false;
            lights.Add(l);
        }

        private void Update()
        {
            check -= Time.deltaTime;
            if (check > 0f) return;
            check = 8f;                           // cheap re-evaluation: lights flip over a day/night cycle
            bool wantOn = false;
            // Any failure in the daylight test leaves the lights off rather than stopping Update.
            try { wantOn = body != null && !Geo.IsDaylight(body, lat, lon); } catch { }
            // Lights are only touched when the wanted state changes, not on every check.
            if (on == wantOn) return;
            on = wantOn;
            // Skips lights whose objects were destroyed.
            foreach (var l in lights)
                if (l != null) l.enabled = wantOn;
        }
    }

    /// <summary>Subtle breathing animation of a ZOO fountain's spray (rings near the centre). Cheap, local, decorative.</summary>
    public class ZooFountainAnim : MonoBehaviour
    {
        private Transform[] kids;
        private Vector3[] baseScale;
        private float phase;

        private void Start()
        {
            // Children are captured once, so any added after Start are not animated.
            kids = new Transform[transform.childCount];
            baseScale = new Vector3[kids.Length];
            for (int i = 0; i < kids.Length; i++) { kids[i] = transform.GetChild(i); baseScale[i] = kids[i].localScale; }
            // A random phase keeps several fountains from pulsing in step.
            phase = Random.value * 10f;
        }

        private void Update()
        {
            if (kids == null) return;
            float t = Time.time * 2.2f + phase;
            for (int i = 0; i < kids.Length; i++)
            {
                // f swings between 0.88 and 1.12; each ring lags the previous by 0.9 rad, so the
                // pulse travels outward.
                float f = 1f + Mathf.Sin(t + i * 0.9f) * 0.12f;
                // Height and width move oppositely: at f = 1.12, y is ×1.12 while x and z are
                // ×0.88.
                kids[i].localScale = new Vector3(baseScale[i].x * (2f - f), baseScale[i].y * f, baseScale[i].z * (2f - f));
            }
        }
    }
}
