/*
 * Describes one kind of creature: the biomes and body it lives on, how it moves, swims and flies,
 * its look and optional behaviour blocks, and its place in the clade tree and in adult, juvenile
 * and colony links. Each optional block is a reference that stays null unless set. Several
 * properties pick a fallback: DespawnDistance and ObserveRange take a global setting when the own
 * value is not positive, and CapWeight scales a creature by its colony host and group size.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    // A kind of creature: where it lives, how it looks, moves and behaves.
    public class LifeformDef
    {
        public string name;
        public string displayName;
        public string scientificName;
        public string clade;
        public string body;
        public string description;
        public string silhouette;
        public string portrait;
        public string[] biomes = new string[0];
        public Habitat habitat;
        public Temperament temperament;
        public ActivityTime activeTime;
        public float rarity = 1f;
        public float territoryChance = 0.6f;
        public int minGroup = 1;
        /// <summary>
        /// A maxGroup of 8 or more cuts CapWeight from 1 to 0.25.
        /// </summary>
        public int maxGroup = 1;
        public float size = 1f;
        public float speed = 2f;
        public float fleeSpeed = 6f;
        public float fleeDistance = 30f;
        public float alertDistance = 60f;
        /// <summary>
        /// The -1 default is not positive, so ObserveRange returns XenoSettings.DefaultObserveRange
        /// instead.
        /// </summary>
        public float observeRange = -1f;
        public float minAltitude = 10f;
        public float maxAltitude = 80f;
        public float scienceValue = 10f;

        public ProceduralLook look;
        public ModelInfo model;
        public FlightInfo flight;
        public SleepInfo sleep;
        public AttackInfo attack;
        public MountInfo mount;
        public BurrowInfo burrow;
        public FlybyInfo flyby;
        public SoundInfo sounds;
        public ThrowInfo throwing;
        public RoarInfo roar;
        public LightInfo light;
        public LeapInfo leap;
        public BurstInfo burst;
        /// <summary>
        /// The readonly list reference is fixed, but emitters and plumes may still be added to it.
        /// </summary>
        public readonly List<EmitterInfo> emitters = new List<EmitterInfo>();
        public readonly List<PlumeInfo> plumes = new List<PlumeInfo>();

        public bool unique;
        public bool sessile;
        public string guideCategory;
        public bool seafloor;
        public bool amphibious;
        public bool walkOnWater;
        public bool swims;
        public float swimSpeed = -1f;
        public float waterline = -1f;
        public float maxWadeDepth;
        public float groupSpread;
        public float turnRate;
        public float maxClimbRate;
        public bool circling = true;
        public float cruiseChangeMin = 5f;
        public float cruiseChangeMax = 15f;
        public string[] diet = new string[0];

        public string lifeStage = string.Empty;
        /// <summary>
        /// lifeStageOf is the name of a related lifeform; adultDef and juveniles hold the object
        /// links and start null and empty.
        /// </summary>
        public string lifeStageOf;
        public LifeformDef adultDef;
        public readonly List<LifeformDef> juveniles = new List<LifeformDef>();
        public ColonyInfo colony;
        public MetamorphInfo metamorph;
        /// <summary>
        /// A non-null colonyHost sets CapWeight to 0.1 whatever the group size, so a colony member
        /// with maxGroup 20 weighs 0.1, not 0.25.
        /// </summary>
        public LifeformDef colonyHost;

        public float spawnDistanceMin;
        public float spawnDistanceMax;
        /// <summary>
        /// Left at 0, this makes DespawnDistance fall back to XenoSettings.DespawnRadius.
        /// </summary>
        public float despawnDistance;
        public float farSpawnChance = 0.05f;
        public string farSpawnMessage = string.Empty;

        public CladeDef parentClade;
        public CelestialBody celestialBody;

        /// <summary>
        /// Texture caches behind silhouetteTex and portraitTex; a null result from XenoTextures.Get
        /// is looked up again on each access.
        /// </summary>
        private Texture2D silTex;
        private Texture2D porTex;

        public float DespawnDistance { get { return despawnDistance > 0f ? despawnDistance : XenoSettings.DespawnRadius; } }
        // Colony members and big herds count for less against the population cap.
        public float CapWeight { get { return colonyHost != null ? 0.1f : maxGroup >= 8 ? 0.25f : 1f; } }
        public Texture2D silhouetteTex { get { return silTex ?? (silTex = XenoTextures.Get(silhouette)); } }
        public Texture2D portraitTex { get { return porTex ?? (porTex = XenoTextures.Get(portrait)); } }
        /// <summary>
        /// Any value of 0 or below, the -1 default included, falls back to the global observe
        /// range; 45 is used as is.
        /// </summary>
        public float ObserveRange { get { return observeRange > 0f ? observeRange : XenoSettings.DefaultObserveRange; } }

        /// <summary>
        /// Same rule as for fossils: an empty list or an "any" entry matches any biome; otherwise
        /// the normalised name must equal an entry exactly, with case counting.
        /// </summary>
        public bool LivesInBiome(string biome)
        {
            if (biomes.Length == 0) return true;
            string b = XenoDatabase.NormBiome(biome);
            for (int i = 0; i < biomes.Length; i++)
                if (biomes[i] == b || biomes[i] == "any") return true;
            return false;
        }
    }
}
