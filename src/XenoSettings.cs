/*
 * Holds the mod's tunable values as static fields with built-in defaults, and Load overwrites them
 * from the last DALTAREX_SETTINGS node in the game database. Key bindings are parsed by name with
 * a fallback to the current value, and the despawn radius is forced to at least 100 m beyond the
 * spawn radius. XenoLog prefixes every Unity log line with the mod tag and drops Dbg messages
 * unless DebugMode is set.
 */
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// Runtime settings - loaded from the DALTAREX_SETTINGS node in the game database so modders
    /// can retune the whole mod (population caps, keys, reveal behaviour) without recompiling.
    /// Every field keeps a sensible default so you can also just delete a line to reset it.
    /// </summary>
    public static class XenoSettings
    {
        // Population
        public static int MaxActiveCreatures = 30;
        public static int MaxCreatureObjects = 60;
        public static float SpawnRadius = 1200f;
        public static float MinSpawnDistance = 150f;
        public static float DespawnRadius = 2000f;    // hysteresis - prevents spawn/despawn flicker at the boundary
        public static float MaxObserverAltitude = 4000f;
        public static float DensityMultiplier = 1f;
        public static float SpawnCheckInterval = 1.5f;
        public static float TerritoryCellKm = 3f;

        // Fossils
        public static int MaxFossilSites = 6;
        public static float FossilSpawnRadius = 900f;
        public static float FossilDensity = 1f;

        // Player
        public static KeyCode ObserveKey = KeyCode.O;
        /// <summary>
        /// No initialiser, so it holds KeyCode.None, the enum's zero value, unless fieldGuideKey is
        /// set.
        /// </summary>
        public static KeyCode FieldGuideKey;
        public static KeyCode DebugKey = KeyCode.F8;
        public static KeyCode MountKey = KeyCode.Y;
        public static KeyCode RideAttackKey = KeyCode.T;
        public static float DefaultObserveRange = 40f;
        public static float FossilStudyRange = 6f;
        public static bool RequireRecoveryForScience = true;

        // Reveal behaviour
        public static bool SpoilerFree = true;
        public static bool ShowUndiscoveredSilhouettes = true;

        // Debugging
        public static bool DebugMode;

        // Combat
        public static bool ProjectileDamage = true;

        // Sensory lairs
        public static bool LairWaypoints = true;

        // Level of detail
        public static bool LodEnabled = true;
        public static float LodNearDistance = 150f;
        public static float LodFarDistance = 450f;
        public static float LodCullDistance = 150f;
        public static float LodCullPerMetre = 120f;
        public static bool CreatureShadows = true;
        public static float ShadowMinSize = 1.2f;

        // Diving and lairs
        public static bool KerbalDiving = true;
        public static float LairLightRange = 250f;

        public static void Load()
        {
            // Take the LAST Daltarex settings node, so a later pack can override settings
            // added by an earlier one instead of being shadowed by it.
            // Keys missing from the last node keep their defaults.
            ConfigNode[] nodes = GameDatabase.Instance.GetConfigNodes("DALTAREX_SETTINGS");
            // With no settings node at all, every field keeps its default and nothing is logged.
            if (nodes == null || nodes.Length == 0) return;
            ConfigNode n = nodes[nodes.Length - 1];

            // The ref targets are the static fields themselves, so a key that is present
            // overwrites its default in place.
            n.TryGetValue("maxActiveCreatures", ref MaxActiveCreatures);
            n.TryGetValue("maxCreatureObjects", ref MaxCreatureObjects);
            n.TryGetValue("spawnRadius", ref SpawnRadius);
            n.TryGetValue("minSpawnDistance", ref MinSpawnDistance);
            n.TryGetValue("despawnRadius", ref DespawnRadius);
            n.TryGetValue("maxObserverAltitude", ref MaxObserverAltitude);
            n.TryGetValue("densityMultiplier", ref DensityMultiplier);
            n.TryGetValue("spawnCheckInterval", ref SpawnCheckInterval);
            n.TryGetValue("territoryCellKm", ref TerritoryCellKm);
            n.TryGetValue("maxFossilSites", ref MaxFossilSites);
            n.TryGetValue("fossilSpawnRadius", ref FossilSpawnRadius);
            n.TryGetValue("fossilDensity", ref FossilDensity);
            n.TryGetValue("defaultObserveRange", ref DefaultObserveRange);
            n.TryGetValue("fossilStudyRange", ref FossilStudyRange);
            n.TryGetValue("requireRecoveryForScience", ref RequireRecoveryForScience);
            n.TryGetValue("spoilerFree", ref SpoilerFree);
            n.TryGetValue("showUndiscoveredSilhouettes", ref ShowUndiscoveredSilhouettes);
            n.TryGetValue("debugMode", ref XenoSettings.DebugMode);
            n.TryGetValue("lodEnabled", ref LodEnabled);
            n.TryGetValue("lodNearDistance", ref LodNearDistance);
            n.TryGetValue("lodFarDistance", ref LodFarDistance);
            n.TryGetValue("lodCullDistance", ref LodCullDistance);
            n.TryGetValue("lodCullPerMetre", ref LodCullPerMetre);
            n.TryGetValue("creatureShadows", ref CreatureShadows);
            n.TryGetValue("shadowMinSize", ref ShadowMinSize);
            n.TryGetValue("lairLightRange", ref LairLightRange);
            n.TryGetValue("kerbalDiving", ref KerbalDiving);

            // ParseKey gets the current value as its fallback, so an absent or unrecognised name
            // keeps the default binding.
            ObserveKey = ParseKey(n.GetValue("observeKey"), ObserveKey);
            FieldGuideKey = ParseKey(n.GetValue("fieldGuideKey"), FieldGuideKey);
            DebugKey = ParseKey(n.GetValue("debugKey"), DebugKey);
            MountKey = ParseKey(n.GetValue("mountKey"), MountKey);
            RideAttackKey = ParseKey(n.GetValue("rideAttackKey"), RideAttackKey);
            n.TryGetValue("projectileDamage", ref ProjectileDamage);
            n.TryGetValue("lairWaypoints", ref LairWaypoints);

            // Applied after all reads so the margin holds for any mix of overrides. Example:
            // spawnRadius 1800 with the default despawnRadius 2000 is below 1900, so the despawn
            // radius becomes 1900.
            if (DespawnRadius < SpawnRadius + 100f) DespawnRadius = SpawnRadius + 100f;

            XenoLog.Info("Settings loaded (maxActive=" + MaxActiveCreatures +
                ", spawnRadius=" + SpawnRadius + ")");
        }

        /// <summary>
        /// Trimmed and case-insensitive, so ' f8 ' parses as F8; Enum.Parse throws on an unknown
        /// name, and the catch turns that into a warning plus the fallback.
        /// </summary>
        static KeyCode ParseKey(string s, KeyCode fallback)
        {
            if (string.IsNullOrEmpty(s)) return fallback;
            try { return (KeyCode)System.Enum.Parse(typeof(KeyCode), s.Trim(), true); }
            catch { XenoLog.Warn("Unknown key '" + s + "', using " + fallback); return fallback; }
        }
    }

    /// <summary>Thin logging wrapper so every message carries the mod prefix.</summary>
    public static class XenoLog
    {
        public static void Info(string m) { Debug.Log("[Daltarex] " + m); }
        public static void Warn(string m) { Debug.LogWarning("[Daltarex] " + m); }
        public static void Error(string m) { Debug.LogError("[Daltarex] " + m); }
        /// <summary>
        /// Debug-only output, written only while DebugMode is set.
        /// </summary>
        public static void Dbg(string m) { if (XenoSettings.DebugMode) Debug.Log("[Daltarex:dbg] " + m); }
    }
}
