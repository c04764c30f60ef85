using System.Linq;
using UnityEngine;

namespace Daltarex
{
    // --- fossils ----------------------------------------------------------------
    public enum FossilForm
    {
        /// <summary>Shelled invertebrates: coiled or ribbed tubes.</summary>
        Shell,
        /// <summary>Exposed vertebrate bony masses: long bones, ribs, a skull block.</summary>
        Bones,
        /// <summary>Walking traces: overlapping track pads in a chain.</summary>
        Trackway,
        /// <summary>Layered microbial domes: simple, common, universal.</summary>
        Stromatolite,
        /// <summary>Resin with a trapped inclusion.</summary>
        Amber,
    }

    /// <summary>Volcanic feature kinds.</summary>
    public enum FeatureKind { Geyser, Fumarole }

    /// <summary>Forest surface vegetation instance. Kind ids match ForestProp.</summary>
    public struct ForestInstance
    {   public int kind;            // ForestProp
        /// <summary>
        /// Selects a recipe within the prop kind.
        /// </summary>
        public int variant;         // species/recipe variant
        /// <summary>
        /// Stored relative to the body centre, not world space.
        /// </summary>
        public float x, y, z;       // position from body centre, metres
        public float scale, yaw, tilt, tiltDir;
    }

    /// <summary>Procedural forest prop kinds.</summary>
    public enum ForestProp
    {   Fern = 0, Shrub = 1, Sapling = 2, Log = 3, Rock = 4, StreamRock = 5,
        /// <summary>
        /// Count is not a prop; it equals the number of kinds and can size per-kind arrays.
        /// </summary>
        Mushroom = 6, Stump = 7, Litter = 8, Reed = 9, Lily = 10, Count
    }
}
