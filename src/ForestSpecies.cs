/*
 * Plain data holder for one species' settings; unset fields default to zero, others to the listed
 * values.
 */
using UnityEngine;

namespace Daltarex
{
    public class ForestSpecies
    {
        public string name;
        public float wet, high, edge, pathside, weight = 1f;
        public float cluster = 1f, minScale = 0.85f, maxScale = 1.2f, footprint = 1f;
        public int variants = 3;
    }
}
