using UnityEngine;

namespace Daltarex
{
    // A biosphere: a whole tree of life on one planet.
    public class BiosphereDef
    {
        public string name;
        public string body;
        public string displayName;
        public string description;
        public string rootClade;           // the clade at the base of the tree
        public string microbeClade;        // where loose microbes hang
        public bool extinct;
        /// <summary>
        /// A spawnDensity of 1 means an unchanged density.
        /// </summary>
        public float spawnDensity = 1f;
        public string url;
    }
}
