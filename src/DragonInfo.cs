/*
 * Holds the dragon's tuning values with their defaults. DragonInfo.Parse overwrites any of them
 * given in config, raises maxSpeed to at least cruiseSpeed and clamps breathAngle to 3–60.
 */
using UnityEngine;

namespace Daltarex {
    // Tuning for the dragon: flight, patrol, breath attack and messages.
    public partial class DragonInfo
    {
        public float cruiseSpeed = 45f, maxSpeed = 125f, attackSpeed = 70f;
        public float accel = 16f, turnRate = 42f, climbRate = 24f, diveRate = 50f;

        public float wakeDistance = 45f, wakeChance = 0.25f;
        /// <summary>
        /// Lower and upper ends filled from a single "perchTime" or "patrolTime" key by Pair, with
        /// the upper end kept at least as large as the lower.
        /// </summary>
        public float perchMin = 40f, perchMax = 140f;
        public float patrolMin = 70f, patrolMax = 170f;

        public float patrolRadius = 1800f, patrolHeight = 260f;
        public float territory = 3500f, leash = 7000f;

        public float maxTargetHeight = 3500f, disengageTime = 25f;

        public float takeoffTime = 2.6f, landTime = 2.4f;
        public float walkSpeed = 4f;

        public float breathRange = 75f;
        public float breathAngle = 18f;
        public float breathTime = 3.2f, breathCooldown = 6f;
        public float breathDps = 160f;
        public float kerbalDps = 70f;
        public float creatureDps = 400f;
        public float heat = 500f;
        public float flameSpeed = 55f;
        public float groundFireTime = 8f, groundFireRadius = 7f, groundFireDps = 35f;
        public string muzzle = "mouth", head = "head";
        public string breathAnim = "breath", airBreathAnim = "airbreath", flapAnim = "flap", glideAnim = "glide", diveAnim = "dive";

        public float massifHeight = 0f, massifRadius = 220f, massifFront = 100f;

        /// <summary>
        /// Empty by default.
        /// </summary>
        public string spotMessage = "", wakeMessage = "", roarMessage = "";
    }
}
