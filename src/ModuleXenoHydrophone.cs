/*
 * Listens for aquatic life each scanInterval seconds, provided the hydrophone is switched on, the
 * body has an ocean and the part sits at least minDepth below sea level. Each scan first pays the
 * EC for the whole interval, then calls Listen. Listen gathers live water creatures within range,
 * plus spawner candidates sampled on staggered rings over water deeper than 2 m, and Add keeps the
 * nearest contact per species. Update shows the nearest contact, naming it only once it is
 * discovered. For each species and biome pair not yet in the heard set, it records an observation
 * and collects science.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// Hydrophone: listens for aquatic life while submerged below a minimum depth. Water creatures
    /// within range, and likely ones sampled on rings of bearings around the vessel, become
    /// acoustic contacts; each species/biome pair is recorded once per flight.
    /// </summary>
    public class ModuleXenoHydrophone : PartModule
    {
        /// <summary>
        /// Limits both live creatures and the outermost sampling ring, in metres.
        /// </summary>
        [KSPField]
        public float range = 4000f;                 // m

        [KSPField]
        public float minDepth = 1.5f;               // m below the surface before it hears anything

        [KSPField]
        public float ecPerSecond = 0.12f;

        /// <summary>
        /// Seconds between scans; each scan draws EC for this many seconds up front.
        /// </summary>
        [KSPField]
        public float scanInterval = 6f;

        [KSPField]
        public int bearings = 16;                   // samples per ring

        /// <summary>
        /// The first ring sits at half a step, so with the defaults rings fall at 250, 750, ...,
        /// 3750 m: 8 rings of 16 samples, 128 in all.
        /// </summary>
        [KSPField]
        public float ringStep = 500f;               // m between rings

        /// <summary>
        /// Fraction of a lifeform's scienceValue collected per new recording.
        /// </summary>
        [KSPField]
        public float scienceMultiplier = 0.5f;

        [KSPField]
        public string experimentID = "xenoHydrophone";

        [KSPField]
        public string lightTransform = "status_light";

        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Listening")]
        [UI_Toggle(disabledText = "Off", enabledText = "On")]
        public bool listening = true;

        [KSPField(guiActive = true, guiName = "Hydrophone")]
        public string status = "dry";

        [KSPField(guiActive = true, guiName = "Strongest contact")]
        public string contact = "—";

        private float timer;
        private Transform light;
        /// <summary>
        /// Keys of the form "species|biome", kept only in memory, so they start empty each time the
        /// module is created.
        /// </summary>
        private readonly HashSet<string> heard = new HashSet<string>();

        private struct Contact
        {
            public LifeformDef def;
            public double dist;
            public double bearing;
            public string biome;
        }

        public override void OnStart(StartState state)
        {
            // The light may stay null if the model has no such transform; Update checks for that.
            light = part.FindModelTransform(lightTransform);
            // The first scan comes about one second after start rather than a full interval.
            timer = 1f;
        }

        public override string GetInfo()
        {
            return string.Format("Listens for aquatic life while submerged.\n<b>Range:</b> {0:F1} km\n<b>Minimum depth:</b> {1:F1} m\n<b>Power:</b> {2:F2} EC/s\n<b>Science:</b> {3:P0} of field notes",
                range / 1000f, minDepth, ecPerSecond, scienceMultiplier);
        }

        public void Update()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null || !vessel.loaded) return;

            var cb = vessel.mainBody;
            // Depth is negative altitude, so values below zero mean the part is above sea level.
            double depth = -cb.GetAltitude(part.transform.position);
            bool submerged = cb.ocean && depth >= minDepth;

            // status light blinks while it is listening under water
            if (light != null)
                light.gameObject.SetActive(submerged && listening && Mathf.Repeat(Time.time, 2f) < 0.25f);

            timer -= Time.deltaTime;
            if (timer > 0f) return;
            timer = scanInterval;

            if (!listening) { status = "off"; return; }
            if (!cb.ocean) { status = "no ocean here"; return; }
            if (!submerged)
            {
                status = depth > 0.0 ? string.Format("too shallow ({0:F1} m)", depth) : "out of the water";
                return;
            }
            // When the draw fails the scan is skipped and the timer still resets, so the next try
            // comes a full interval later.
            if (!PartUtil.DrawEC(part, ecPerSecond, scanInterval)) { status = "no power"; return; }

            List<Contact> contacts = Listen(cb);
            status = contacts.Count == 0
                ? "listening, no contacts"
                : contacts.Count + " acoustic contact" + (contacts.Count == 1 ? "" : "s");
            if (contacts.Count == 0)
            {
                contact = "—";
                return;
            }

            // Ring contacts use the ring radius as their distance, so the nearest is approximate
            // for sampled candidates.
            Contact nearest = contacts.OrderBy(c => c.dist).First();
            bool known = XenoScenario.Instance != null && XenoScenario.Instance.IsDiscovered(nearest.def);
            contact = string.Format("{0}, {1:F1} km {2}",
                known ? nearest.def.displayName : "unknown signature",
                nearest.dist / 1000.0,
                Geo.CompassName(nearest.bearing));

            foreach (Contact c in contacts)
            {
                string key = c.def.name + "|" + c.biome;
                if (heard.Contains(key)) continue;
                heard.Add(key);

                // Observations are credited to the vessel name and its current crew.
                bool recorded = XenoScenario.Instance != null
                    && XenoScenario.Instance.RecordObservation(c.def, vessel.vesselName + " (hydrophone)", ScienceUtil.GetBiomedisplayName(cb, c.biome), vessel.GetVesselCrew());
                // The hydrophone's own screen message appears only when no observation was
                // recorded.
                if (!recorded)
                {
                    ScreenMessages.PostScreenMessage(string.Format("Hydrophone: {0}, {1:F1} km {2}", c.def.displayName, c.dist / 1000.0, Geo.CompassName(c.bearing)),
                        4f, ScreenMessageStyle.UPPER_CENTER);
                }
                // Science is collected for every new pair, whether or not an observation was
                // recorded.
                XenoScience.Collect(this, experimentID, c.def.name, c.def.displayName, c.def.scienceValue * scienceMultiplier, c.biome,
                    "Hydrophone recordings of " + c.def.displayName + ". " + c.def.description, "Recording stored");
            }
        }

        /// <summary>Nearest contact per species: live water creatures in range, then candidates on rings around the vessel.</summary>
        private List<Contact> Listen(CelestialBody body)
        {
            // Keyed by lifeform name, so each species keeps at most one contact.
            var found = new Dictionary<string, Contact>();
            double lat = vessel.latitude;
            double lon = vessel.longitude;
            XenoSpawner spawner = XenoSpawner.Instance;

            if (spawner != null)
            {
                foreach (CreatureController creature in spawner.Creatures)
                {
                    if (creature == null || creature.body != body) continue;
                    if (creature.def.habitat != Habitat.Water && creature.def.habitat != Habitat.Underwater) continue;

                    double north, east;
                    Geo.Delta(body, lat, lon, creature.lat, creature.lon, out north, out east);
                    // Distance is taken on the local north/east plane from Geo.Delta.
                    double dist = Math.Sqrt(north * north + east * east);
                    if (dist > range) continue;

                    Add(found, new Contact
                    {
                        def = creature.def,
                        dist = dist,
                        bearing = Geo.Bearing(body, lat, lon, creature.lat, creature.lon),
                        biome = creature.biome
                    });
                }
            }

            if (spawner != null)
            {
                double radius = ringStep * 0.5;
                while (radius <= range)
                {
                    for (int i = 0; i < bearings; i++)
                    {
                        // each ring is staggered a little against the one inside it
                        double angle = (i + radius / ringStep * 0.5) / bearings * Math.PI * 2.0;
                        double sampleLat = lat;
                        double sampleLon = lon;
                        Geo.Offset(body, ref sampleLat, ref sampleLon, Math.Cos(angle) * radius, Math.Sin(angle) * radius);
                        // Only points where the terrain lies more than 2 m below sea level are
                        // sampled.
                        if (Geo.Terrain(body, sampleLat, sampleLon) > -2.0) continue;

                        foreach (LifeformDef def in spawner.CandidatesAt(body, sampleLat, sampleLon))
                        {
                            if (def.habitat != Habitat.Water && def.habitat != Habitat.Underwater) continue;
                            Add(found, new Contact
                            {
                                def = def,
                                dist = radius,
                                bearing = angle * (180.0 / Math.PI),
                                biome = Geo.Biome(body, sampleLat, sampleLon)
                            });
                        }
                    }
                    radius += ringStep;
                }
            }

            return found.Values.ToList();
        }

        private static void Add(Dictionary<string, Contact> found, Contact c)
        {
            Contact existing;
            // A contact replaces the stored one only when strictly closer, so on a tie the live
            // creatures, added first, win over ring candidates.
            if (!found.TryGetValue(c.def.name, out existing) || c.dist < existing.dist)
                found[c.def.name] = c;
        }
    }
}
