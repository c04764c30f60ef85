/*
 * Describes an authored lair at a fixed spot on a body: its model, resident and surrounding
 * flocks, the ranges at which it loads, discovers and keeps creatures near, plus lighting, sway
 * and science values. Names such as body, resident and flock are strings; the matching object
 * fields beside them start null and stay so until something else resolves them. LairFlock
 * describes one extra group of lifeforms, with its own count range, spread and leash.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    // An authored habitat at a fixed latitude and longitude on a body, with its resident and flock.
    public class LairDef
    {
        public string name;
        public string displayName;
        public string body;
        public string description;

        public string model;
        public string resident;
        public double latitude;
        public double longitude;
        /// <summary>
        /// The default flock size runs from 3 to 5 members.
        /// </summary>
        public int flockMin = 3;
        public int flockMax = 5;
        public string flock;
        public bool underwater = false;

        public float searchRadius = 6000f;
        public float minAltitude = 50f;
        public float maxAltitude = 3000f;
        public float surveyRadius;
        public float footprint = 70f;
        public float sink = 0.6f;
        public float heading = -1f;

        public bool waypoint = true;
        public float loadRange = 12000f;
        public float residentRange = 3500f;
        public float discoverRange = 30000f;
        public float leash = 450f;

        /// <summary>
        /// Default names for the door animations and the entrance, den and pen points.
        /// </summary>
        public string doorOpenAnim = "open";
        public string doorCloseAnim = "close";
        public string entrance = "entrance";
        public string den = "den";
        public string pen = "pen";

        public float scienceValue = 40f;
        public string surveyText = string.Empty;
        public string discoverMessage = string.Empty;
        public bool anomaly = true;

        public bool lightsNightOnly = false;
        public float dayGlow = 1f;
        public float swayAngle = 4f;

        /// <summary>
        /// These start at zero or false until a config gives them a value.
        /// </summary>
        public float glowPulse = 0f;
        public float detailRange = 0f;
        public float detailRangeSmall = 0f;
        public float scatterClearRadius = 0f;
        public bool clearScatters = true;
        public float catalogueScience = 0f;

        public ForestDef forest;

        public CelestialBody celestialBody;
        public LifeformDef residentDef;
        public LifeformDef flockDef;
        /// <summary>
        /// A list of extra groups, kept beside the single flock name and flockDef; the list itself
        /// can't be replaced, only filled.
        /// </summary>
        public readonly List<LairFlock> flocks = new List<LairFlock>();
    }

    // A group of members living around a lair.
    public class LairFlock
    {
        /// <summary>
        /// Holds the lifeform name; def starts null beside it.
        /// </summary>
        public string lifeform;
        public LifeformDef def;              // what lifeform resolves to
        /// <summary>
        /// By default a group holds 1 to 3 members within a spread of 30.
        /// </summary>
        public int min = 1;
        public int max = 3;
        public float spread = 30f;
        public string at;
        public float leash;
    }
}
