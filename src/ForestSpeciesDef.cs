/*
 * Extends ForestSpecies with a model, a lifeform link and trunk dimensions.
 */
using UnityEngine;

namespace Daltarex
{
    public class ForestSpeciesDef : ForestSpecies
    {
        public string model, lifeform;
        public LifeformDef def;
        public float trunkRadius = 0.3f, trunkHeight = 5f;
    }
}
